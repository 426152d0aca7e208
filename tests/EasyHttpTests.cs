/*
 * EasyHttp is tested against an HttpListener on a free loopback port that answers each request
 * with a JSON echo of its method, path with query, lower-cased headers and body. The path selects
 * extra behaviour: /slow waits 3 s, /redirect and /relative answer 302, and /missing answers 404.
 * Each theory runs once per backing, HttpClient and HttpWebRequest, either through the default
 * backing or by building that backing directly in Query. Tests that change EasyHttp's static
 * settings (default backing, rewriters, DNS provider, auto redirect, failure handler) restore them
 * in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Xunit;

// L11: EasyHttp through both backings against a server on 127.0.0.1 that echoes each request as JSON.
public class EasyHttpTests : IDisposable
{
	readonly HttpListener _server = new HttpListener();
	readonly string _url;

	public EasyHttpTests()
	{
		_url = $"http://127.0.0.1:{ProgramHost.FreePort()}/";
		_server.Prefixes.Add(_url);
		// The localhost prefix lets requests sent by host name, as in the redirect test, reach the
		// same listener.
		_server.Prefixes.Add(_url.Replace("127.0.0.1", "localhost"));
		_server.Start();
		Task.Run(async () => {
			while (_server.IsListening) {
				var context = await _server.GetContextAsync();
				// Each request is answered on its own task, so /slow does not hold up the others.
				_ = Task.Run(() => Answer(context));
			}
		});
	}

	public void Dispose() => _server.Close();

	static async Task Answer(HttpListenerContext context)
	{
		var req = context.Request;
		var resp = context.Response;
		// 3 s is well past the 300 ms timeout and cancel delay used below.
		if (req.Url.AbsolutePath == "/slow") await Task.Delay(3000);
		if (req.Url.AbsolutePath == "/redirect") {
			resp.StatusCode = 302;
			// The absolute redirect is built from the Host header, so a client that came in as
			// localhost is sent back to localhost.
			resp.RedirectLocation = $"http://{req.UserHostName}/echo?from=redirect";
		}
		if (req.Url.AbsolutePath == "/relative") {
			resp.StatusCode = 302;
			// A relative Location, which the client must resolve against the request's URL.
			resp.RedirectLocation = "echo?from=relative";
		}
		// The 404 still carries the echo body.
		if (req.Url.AbsolutePath == "/missing") resp.StatusCode = 404;
		var echo = new Dictionary<string, object> {
			["method"] = req.HttpMethod,
			["path"] = req.Url.PathAndQuery,
			["headers"] = req.Headers.AllKeys.ToDictionary(k => k.ToLowerInvariant(), k => req.Headers[k]),
			["body"] = new StreamReader(req.InputStream).ReadToEnd(),
		};
		var bytes = JsonSerializer.SerializeToUtf8Bytes(echo);
		// The client may already have given up on /slow, so a failed write is ignored.
		try {
			await resp.OutputStream.WriteAsync(bytes);
			resp.Close();
		} catch {
		}
	}

	/// <summary>
	/// Builds the chosen backing directly rather than going through the default backing.
	/// </summary>
	static Task<IHttpResult> Query(EasyHttp.BackingApi api, HttpMethod method, EasyHttp.Params p, CancellationToken ct = default, EasyHttp.IAuthProvider auth = null)
	{
		return api == EasyHttp.BackingApi.HttpClient
			? new EasyHttp.HttpClientEasyHttp().QueryAsync(method, p, ct, auth)
			: new EasyHttp.HttpWebRequestEasyHttp().QueryAsync(method, p, ct, auth);
	}

	static Dictionary<object, object> Headers(JDictionary echo) => (JDictionary)echo["headers"];

	[Theory]
	[InlineData(EasyHttp.BackingApi.HttpClient)]
	[InlineData(EasyHttp.BackingApi.HttpWebRequest)]
	public async Task L11_GetWithQueryString_PostJsonReadBack_ThroughTheDefaultBacking(EasyHttp.BackingApi api)
	{
		// GetAsync and PostAsync use the default backing; it is put back to HttpClient in finally.
		EasyHttp.SetDefaultBackingApi(api);
		try {
			// The extra parameters are appended to the existing "?a=1" with "&", percent-encoded
			// (space to %20, & to %26), and the pair with a null value is left out.
			var p = new EasyHttp.Params { Url = _url + "echo?a=1", UrlQueryString = new Dictionary<string, string> { { "q", "x y&z" }, { "skip", null } } };
			using (var get = await EasyHttp.GetAsync(p)) {
				Assert.Equal(200, get.StatusCode);
				var echo = await get.GetJDictionaryAsync();
				Assert.Equal("GET", echo["method"]);
				Assert.Equal("/echo?a=1&q=x%20y%26z", echo["path"]);
			}
			var body = new JDictionary { { "name", "RAAT" }, { "n", 2 } };
			// ContentFromJSON sends the object as JSON with the application/json content type.
			using (var post = await EasyHttp.PostAsync(new EasyHttp.Params { Url = _url + "echo", Content = EasyHttp.ContentFromJSON(body) })) {
				var echo = await post.GetJDictionaryAsync();
				Assert.Equal("POST", echo["method"]);
				Assert.Equal("application/json", Headers(echo)["content-type"]);
				var sent = (JDictionary)JSON.JsonDecode((string)echo["body"]);
				Assert.Equal("RAAT", sent["name"]);
				// The int 2 comes back as 2L after JSON decoding.
				Assert.Equal(2L, sent["n"]);
			}
		} finally {
			EasyHttp.SetDefaultBackingApi(EasyHttp.BackingApi.HttpClient);
		}
	}

	[Theory]
	[InlineData(EasyHttp.BackingApi.HttpClient)]
	[InlineData(EasyHttp.BackingApi.HttpWebRequest)]
	public async Task L11_RequestParamsAreSent(EasyHttp.BackingApi api)
	{
		// KeepAlive false is sent as "Connection: close" and StartOffset 5 as the Range header
		// "bytes=5-".
		var p = new EasyHttp.Params {
			Url = _url + "echo",
			Headers = new Dictionary<string, string> { { "X-Custom", "yes" } },
			UserAgent = "raat-test",
			AcceptType = "application/json",
			Authorization = "Bearer token",
			KeepAlive = false,
			StartOffset = 5,
		};
		using var result = await Query(api, HttpMethod.Get, p);
		var headers = Headers(await result.GetJDictionaryAsync());
		Assert.Equal("yes", headers["x-custom"]);
		Assert.Equal("raat-test", headers["user-agent"]);
		Assert.Equal("application/json", headers["accept"]);
		Assert.Equal("Bearer token", headers["authorization"]);
		Assert.Equal("close", headers["connection"]);
		Assert.Equal("bytes=5-", headers["range"]);
	}

	[Theory]
	[InlineData(EasyHttp.BackingApi.HttpClient)]
	[InlineData(EasyHttp.BackingApi.HttpWebRequest)]
	public async Task L11_ContentsAreSentWithTheirTypes(EasyHttp.BackingApi api)
	{
		async Task<JDictionary> Post(EasyHttp.Content content)
		{
			using var result = await Query(api, HttpMethod.Post, new EasyHttp.Params { Url = _url + "echo", Content = content });
			return await result.GetJDictionaryAsync();
		}

		// Arguments alternate key and value; the key whose value is null is dropped, and spaces
		// encode as %20, not "+".
		var form = await Post(EasyHttp.ContentFromPostForm("a b", "1&2", "dropped", null));
		Assert.Equal("a%20b=1%262", form["body"]);
		Assert.Equal("application/x-www-form-urlencoded", Headers(form)["content-type"]);

		// Offset 2 and count 4 of "xxpartyy" send "part", with a Content-Length of 4.
		var bytes = await Post(EasyHttp.ContentFromBytes(Encoding.ASCII.GetBytes("xxpartyy"), 2, 4, "text/plain"));
		Assert.Equal("part", bytes["body"]);
		Assert.Equal("4", Headers(bytes)["content-length"]);
		// With only an offset, the rest of the array is sent.
		Assert.Equal("tail", (await Post(EasyHttp.ContentFromBytes(Encoding.ASCII.GetBytes("xxtail"), 2)))["body"]);

		var stream = await Post(EasyHttp.ContentFromStream(new CommonTests.UnseekableStream(Encoding.ASCII.GetBytes("streamed")), "text/plain"));
		Assert.Equal("streamed", stream["body"]);

		var multipart = new EasyHttp.MultiPartFormContent();
		multipart.Add(EasyHttp.ContentFromString("first", "text/plain"), "one");
		multipart.Add(EasyHttp.ContentFromString("second"), "two", "two.txt");
		var parts = await Post(multipart);
		Assert.StartsWith("multipart/form-data; boundary=", (string)Headers(parts)["content-type"]);
		var body = (string)parts["body"];
		// A part with a type lists Content-Type, Content-Length and Content-Disposition in that
		// order.
		Assert.Contains("\r\nContent-Type: text/plain\r\nContent-Length: 5\r\nContent-Disposition: form-data; name=\"one\"\r\n\r\nfirst\r\n--", body);
		Assert.Contains("\r\nContent-Disposition: form-data; name=\"two\"; filename=\"two.txt\"\r\n\r\nsecond\r\n--", body);
		// The body ends with the closing boundary's trailing "--".
		Assert.EndsWith("--\r\n", body);
	}

	[Theory]
	[InlineData(EasyHttp.BackingApi.HttpClient)]
	[InlineData(EasyHttp.BackingApi.HttpWebRequest)]
	public async Task L11_ResultsReadAsStreamBufferStringAndList_AnyStatusIsAResult(EasyHttp.BackingApi api)
	{
		var p = new EasyHttp.Params { Url = _url + "missing" };
		using (var missing = await Query(api, HttpMethod.Get, p)) {
			// Any HTTP status comes back as a result rather than an exception; the server sets no
			// content type here.
			Assert.Equal(404, missing.StatusCode);
			Assert.True(string.IsNullOrEmpty(missing.ContentType));
			Assert.Contains("\"path\":\"/missing\"", await missing.GetStringAsync());
		}
		// Each query gets a fresh response, so the same URL can be read as a buffer and then as a
		// stream.
		using (var buffer = await Query(api, HttpMethod.Get, p)) {
			Assert.StartsWith("{\"method\":\"GET\"", (await buffer.GetByteBufferAsync()).ToString(Encoding.UTF8));
		}
		using (var stream = await Query(api, HttpMethod.Get, p)) {
			Assert.StartsWith("{", new StreamReader(stream.GetStream()).ReadToEnd());
		}
		using (var list = await Query(api, HttpMethod.Post, new EasyHttp.Params { Url = _url + "echo" })) {
			// The echo is a JSON object, so reading it as a list throws FormatException.
			await Assert.ThrowsAsync<FormatException>(() => list.GetJListAsync());
		}
	}

	[Theory]
	[InlineData(EasyHttp.BackingApi.HttpClient)]
	[InlineData(EasyHttp.BackingApi.HttpWebRequest)]
	public async Task L11_TimeoutGives998_RefusedGives999AndNotifies_CancelThrows(EasyHttp.BackingApi api)
	{
		using (var slow = await Query(api, HttpMethod.Get, new EasyHttp.Params { Url = _url + "slow", TimeOut = TimeSpan.FromMilliseconds(300) })) {
			// A timeout yields the status 998 with no content length or type, and GetStringAsync
			// returns a text message.
			Assert.Equal(998, slow.StatusCode);
			Assert.Equal(0, slow.ContentLength);
			Assert.Null(slow.ContentType);
			Assert.Equal("Request canceled due to timeout", await slow.GetStringAsync());
		}

		string failed = null;
		// RequestFailure reports the URL of a request that failed to connect; the handler is
		// removed in finally because the event is static.
		HttpFailure.RequestFailureDelegate onFailure = (url, e) => failed = url;
		HttpFailure.RequestFailure += onFailure;
		try {
			// Nothing listens on a second free port, so the connection is refused, giving 999 and
			// a message mentioning "refused".
			var refused = $"http://127.0.0.1:{ProgramHost.FreePort()}/nothing";
			using var result = await Query(api, HttpMethod.Get, new EasyHttp.Params { Url = refused });
			Assert.Equal(999, result.StatusCode);
			Assert.Contains("refused", await result.GetStringAsync(), StringComparison.OrdinalIgnoreCase);
			Assert.Equal(refused, failed);
		} finally {
			HttpFailure.RequestFailure -= onFailure;
		}

		using var cancel = new CancellationTokenSource(300);
		// A cancelled token, unlike TimeOut, throws instead of returning a result.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Query(api, HttpMethod.Get, new EasyHttp.Params { Url = _url + "slow" }, cancel.Token));
	}

	class Rewriter : EasyHttp.IUrlRewriter
	{
		public string Target;
		public bool Rewrite(string url, out string rewritten_url)
		{
			// Returns true only when the prefix was actually replaced.
			rewritten_url = url.Replace("http://rewrite.me/", Target);
			return url != rewritten_url;
		}
	}

	class Dns : EasyHttp.IDnsProvider
	{
		/// <summary>
		/// Records each host name asked for and resolves every name to loopback.
		/// </summary>
		public List<string> Asked = new List<string>();
		public Task<EasyHttp.DnsResult> Query(string hostname, CancellationToken canceltoken = default)
		{
			Asked.Add(hostname);
			return Task.FromResult(new EasyHttp.DnsResult { IsSuccess = true, Address = IPAddress.Loopback });
		}
	}

	class Auth : EasyHttp.IAuthProvider
	{
		/// <summary>
		/// The content hash is "len" plus the body's length, so the signed header shows what was
		/// hashed.
		/// </summary>
		public string GetContentHash(Stream s) => "len" + s.Length;
		public bool Authorize(string method, string url, string contenthash, string contenttype, Action<string, string> set_header)
		{
			// Authorize adds the header through set_header; returning true lets the request go
			// ahead.
			set_header("X-Signed", $"{method} {contenthash} {contenttype}");
			return true;
		}
	}

	[Theory]
	[InlineData(EasyHttp.BackingApi.HttpClient)]
	[InlineData(EasyHttp.BackingApi.HttpWebRequest)]
	public async Task L11_RewritersDnsAuthAndManualRedirects(EasyHttp.BackingApi api)
	{
		var rewriter = new Rewriter { Target = _url };
		EasyHttp.UrlRewriters.Add(rewriter);
		var dns = new Dns();
		EasyHttp.DnsProvider = dns;
		// With the backing's automatic redirects off, redirects are still followed, as the
		// /redirect and /relative cases show.
		EasyHttp.DisableAutoRedirect = true;
		try {
			using (var rewritten = await Query(api, HttpMethod.Post, new EasyHttp.Params { Url = "http://rewrite.me/echo", Content = EasyHttp.ContentFromString("abc", "text/plain") }, auth: new Auth())) {
				var echo = await rewritten.GetJDictionaryAsync();
				Assert.Equal("/echo", echo["path"]);
				// "abc" is 3 bytes, so the hash is "len3".
				Assert.Equal("POST len3 text/plain", Headers(echo)["x-signed"]);
			}
			var port = new Uri(_url).Port;
			// a stream handed in part-way is sent from there, to the redirect too
			var partial = new MemoryStream(Encoding.ASCII.GetBytes("skipsent")) { Position = 4 };
			// RewriteUrl false skips the rewriter; the host name localhost goes to the DNS
			// provider.
			using (var resolved = await Query(api, HttpMethod.Post, new EasyHttp.Params { Url = $"http://localhost:{port}/redirect", RewriteUrl = false, Content = EasyHttp.ContentFromStream(partial) })) {
				var echo = await resolved.GetJDictionaryAsync();
				// The provider is asked twice, once for the first request and once for the
				// redirect target.
				Assert.Equal(new[] { "localhost", "localhost" }, dns.Asked);
				// The Host header keeps the name and port even though the connection used the
				// resolved address.
				Assert.Equal($"localhost:{port}", Headers(echo)["host"]);
				Assert.Equal("/echo?from=redirect", echo["path"]);
				// The body is sent from the stream's position 4, to the redirect as well.
				Assert.Equal("sent", echo["body"]);
			}
			using (var relative = await Query(api, HttpMethod.Get, new EasyHttp.Params { Url = _url + "relative" }))
				Assert.Equal("/echo?from=relative", (await relative.GetJDictionaryAsync())["path"]);
		} finally {
			// The static settings are restored so other tests see the defaults again.
			EasyHttp.UrlRewriters.Remove(rewriter);
			EasyHttp.DnsProvider = null;
			EasyHttp.DisableAutoRedirect = false;
		}
	}
}

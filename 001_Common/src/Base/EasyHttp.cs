/*
 * Provides a static HTTP front end over two interchangeable backings, one built on HttpClient and
 * one on HttpWebRequest, held as one shared instance. Static QueryAsync, GetAsync and PostAsync
 * run the current instance's QueryAsyncInternal on the thread pool. Each backing calls
 * BeginRequest, ParseUrl and ResolveHostAsync in that order, then sends the request and passes the
 * result to FollowRedirectAsync, which may call QueryAsyncInternal again one level deeper. The
 * ContentFrom helpers build request bodies, and SetDefaultBackingApi swaps the shared instance
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Base
{
	public partial class EasyHttp : IDisposable
	{
		/// <summary>
		/// Selects which backing Create builds; HttpClient is 0, which is also the enum's default
		/// value.
		/// </summary>
		public enum BackingApi
		{
			HttpClient = 0,
			HttpWebRequest = 1,
		}

		public static bool DebugLoggingEnabled { get; set; }
		/// <summary>
		/// Redirect depth bound checked by FollowRedirectAsync; see the trace there.
		/// </summary>
		private const int _NestedRequestLimit = 5;
		public static string DefaultUserAgent = "Zalsabex";

		static object _lock = new object();
		/// <summary>
		/// Filled by Create when the type initializes; because HttpClient is the enum's zero value,
		/// this yields an HttpClientEasyHttp even if DefaultBackingApi's own initializer has not
		/// run yet.
		/// </summary>
		static EasyHttp __instance = Create();
		/// <summary>
		/// Optional; when null, ResolveHostAsync leaves host lookup to the backing itself.
		/// </summary>
		public static EasyHttp.IDnsProvider DnsProvider { get; set; }

		/// <summary>
		/// When true, both backings turn off their built-in redirect handling and
		/// FollowRedirectAsync follows redirects instead.
		/// </summary>
		public static bool DisableAutoRedirect { get; set; }
		public static BackingApi DefaultBackingApi = BackingApi.HttpClient;

		/// <summary>
		/// Builds the new instance before swapping, so QueryAsync never finds the field empty, then
		/// disposes the old instance, which can end requests still running on it. Passing the
		/// current value does nothing.
		/// </summary>
		public static void SetDefaultBackingApi(BackingApi new_type)
		{
			lock (_lock)
			{
				if (DefaultBackingApi == new_type)
					return;

				Log.WriteDebug("[easyhttp] default backing API {0} -> {1}. This may cancel all in progress http requests", DefaultBackingApi, new_type);
				DefaultBackingApi = new_type;

				var new_instance = Create();
				var old_instance = __instance;
				__instance = new_instance;
				old_instance.Dispose();
			}
		}

		/// <summary>
		/// Reads DefaultBackingApi at call time; a value outside the enum throws
		/// NotImplementedException.
		/// </summary>
		public static EasyHttp Create()
		{
			if (DefaultBackingApi == BackingApi.HttpClient)
			{
				return new HttpClientEasyHttp();
			}
			else if (DefaultBackingApi == BackingApi.HttpWebRequest)
			{
				return new HttpWebRequestEasyHttp();
			}
			throw new NotImplementedException($"{DefaultBackingApi} is not supported");
		}

		/// <summary>
		/// Reads the shared instance when the task starts, so a request started after a swap uses
		/// the new backing. Nesting depth starts at 0.
		/// </summary>
		public static Task<IHttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
		{
			return System.Threading.Tasks.Task.Run(() => __instance.QueryAsyncInternal(method, p, canceltoken, auth, 0));
		}


		/// <summary>
		/// Shared by both backings; Interlocked.Increment in BeginRequest makes ids unique,
		/// counting up from 1.
		/// </summary>
		static long _request_id = 0;

		/// <summary>
		/// Each backing overrides this; the base only throws.
		/// </summary>
		protected virtual Task<IHttpResult> QueryAsyncInternal(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null, int nestedrequestcount = 0)
		{
			throw new NotImplementedException();
		}

		// Steps both backings take: the request's id and timeout, its URL (rewritten, with its query string),
		// its host looked up through the DNS provider, and redirects followed by hand.

		protected static long BeginRequest(HttpMethod method, Params p, out TimeSpan effective_timeout)
		{
			var request_id = System.Threading.Interlocked.Increment(ref _request_id);
			if (DebugLoggingEnabled)
				Log.WriteDebug($"[easyhttp] [{request_id}] beginning {method.ToString()} request to {p.Url}");

			// POST and PUT get 600 seconds and every other method 120; a non-null p.TimeOut
			// replaces either.
			TimeSpan default_timeout = (method == HttpMethod.Post || method == HttpMethod.Put)
				? TimeSpan.FromSeconds(600)
				: TimeSpan.FromSeconds(120);

			effective_timeout = p.TimeOut ?? default_timeout;
			return request_id;
		}

		protected static Uri ParseUrl(Params p, out string url)
		{
			url = p.Url;

			if (p.RewriteUrl)
			{
				// Rewriters run in list order and each sees the previous one's output, so a later
				// rewriter works on a URL an earlier one already changed.
				foreach (var rewriter in UrlRewriters)
				{
					if (rewriter.Rewrite(url, out var new_url))
					{
						url = new_url;
					}
				}
			}

			if (p.UrlQueryString != null)
			{
				// Pairs with a null key or value are dropped; if none remain, the URL is left as
				// it is.
				var args = p.UrlQueryString.Where(x => x.Key != null && x.Value != null).ToList();
				if (args.Count > 0)
				{
					if (url.IndexOf("?") >= 0)
						url += "&";
					else
						url += "?";
					url += String.Join("&", args.Select(x => String.Format("{0}={1}",
							 Utils.UrlEncode(x.Key), Utils.UrlEncode(x.Value))));
				}
			}
			try
			{
				return new Uri(url);
			}
			catch (Exception e)
			{
				if (p.Trace)
					Log.WriteError("[easyhttp] error parsing url: {0}\n{1}", url, e);
				// url has already reached the caller through the out parameter, so callers can log
				// the URL that failed.
				throw;
			}
		}

		// If a DNS provider was set and the host is not already a IP address, use it to query the IP,
		// set it as the host header and replace the Authority of the Uri to the IP.
		protected static async Task<(Uri uri, string overrideHost)> ResolveHostAsync(Uri uri, CancellationToken token)
		{
			string overrideHost = null;
			if (DnsProvider != null && !IPAddress.TryParse(uri.Host, out var ip))
			{
				var dns_result = await DnsProvider.Query(uri.Host, token);
				if (dns_result.IsSuccess)
				{
					// Authority keeps a non-default port, e.g. host:8080, so the Host header still
					// names the original target.
					overrideHost = uri.Authority;
					UriBuilder updated_uri = new UriBuilder(uri);
					updated_uri.Host = dns_result.Address.ToString();
					uri = updated_uri.Uri;
				}
			}
			// With no provider, an IP literal host, or a failed lookup, the uri comes back
			// unchanged with a null overrideHost.
			return (uri, overrideHost);
		}

		protected async Task<IHttpResult> FollowRedirectAsync(long request_id, HttpMethod method, Params p, IHttpResult result, CancellationToken token, IAuthProvider auth, int nestedrequestcount)
		{
			int[] REDIRECT_STATUS_CODES = { (int)System.Net.HttpStatusCode.TemporaryRedirect,
											(int)System.Net.HttpStatusCode.PermanentRedirect,
											(int)System.Net.HttpStatusCode.Moved,
											(int)System.Net.HttpStatusCode.Redirect};

			// Follows only when automatic redirects are off, the status is 307, 308, 301 or 302, a
			// Location header exists, and the depth is at most 5. Depths 0 through 5 each allow
			// one more hop, so up to six redirects are followed and a response at depth 6 is
			// returned as is.
			if (DisableAutoRedirect && Array.IndexOf(REDIRECT_STATUS_CODES, result.StatusCode) >= 0 && result.Headers["Location"] != null && nestedrequestcount <= _NestedRequestLimit)
			{
				// The copy shares Headers, Content and the cookie jar with p; a relative Location
				// is resolved against p.Url, and the query dictionary is cleared so only the
				// Location URL's own query is sent.
				var nested_params = p.ShallowCopy();

				nested_params.Url = new Uri(new Uri(p.Url), result.Headers["Location"]).ToString();
				nested_params.UrlQueryString = null;
				nestedrequestcount++;
				if (p.Trace)
					Log.WriteDebug($"[easyhttp] [{request_id}] redirect detected, status code: {result.StatusCode}, redirect url: {nested_params.Url}, depth: {nestedrequestcount}");
				// Re-enters the backing with the same method and body; StreamContent rewinds after
				// each copy so its body can be sent again.
				result = await QueryAsyncInternal(method, nested_params, token, auth, nestedrequestcount);
			}
			return result;
		}




		/// <summary>
		/// Divides by 1024 with integer truncation while the size is 1024 or more: 1536 gives 1 KB,
		/// 1048575 gives 1023 KB. Null or non-positive sizes print 0 B, and 1024^5 or more print
		/// the invalid message.
		/// </summary>
		static string GetReadableByteSize(long? byteSize)
		{
			if (byteSize == null || byteSize <= 0)
				return $"0 B";

			string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
			long? size = byteSize;
			int order = 0;
			while (size >= 1024)
			{
				size /= 1024;
				order++;
			}
			if (order >= suffixes.Length)
			{
				return $"invalid byte size {byteSize}";
			}

			return $"{size} {suffixes[order]}";
		}

		public static async Task<IHttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
		{
			return await QueryAsync(HttpMethod.Get, p, token, auth);
		}

		public static async Task<IHttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
		{
			return await QueryAsync(HttpMethod.Post, p, token, auth);
		}

		/// <summary>
		/// A count of -1 means the rest of the buffer from offset: a 10-byte buffer with offset 4
		/// sends 6 bytes.
		/// </summary>
		public static Content ContentFromBytes(byte[] buf, int offset = 0, int count = -1, string contenttype = null)
		{
			if (count == -1)
				count = buf.Length - offset;
			return new BytesContent(buf, offset, count, contenttype);
		}
		public static Content ContentFromString(string str, string contenttype = null)
		{
			return ContentFromBytes(Encoding.UTF8.GetBytes(str), contenttype: contenttype);
		}
		public static Content ContentFromStream(Stream s, string contenttype = null)
		{
			return new StreamContent(s, contenttype: contenttype);
		}
		/// <summary>
		/// Keys and values are escaped with Uri.EscapeDataString and joined with &amp;: the pair
		/// (a, "x y") gives a=x%20y.
		/// </summary>
		public static Content ContentFromPostForm(IEnumerable<KeyValuePair<string, string>> vals)
		{
			var sb = new StringBuilder();
			foreach (var val in vals)
			{
				if (sb.Length > 0)
					sb.Append('&');
				sb.AppendFormat("{0}={1}", Uri.EscapeDataString(val.Key), Uri.EscapeDataString(val.Value));
			}
			return EasyHttp.ContentFromString(sb.ToString(), "application/x-www-form-urlencoded");
		}
		/// <summary>
		/// Takes alternating keys and values; pairs with a null on either side are skipped, and an
		/// odd argument count throws.
		/// </summary>
		public static Content ContentFromPostForm(params string[] p)
		{
			if (p.Length % 2 != 0)
				throw new Exception("passed odd number of args");
			var list = new List<KeyValuePair<string, string>>();
			for (int i = 0; i < p.Length; i += 2)
			{
				if (p[i] != null && p[i + 1] != null)
					list.Add(new KeyValuePair<string, string>(p[i], p[i + 1]));
			}
			return ContentFromPostForm(list);
		}
		public static Content ContentFromJSON(JDictionary j)
		{
			return EasyHttp.ContentFromString(j.ToOneLine(), "application/json");
		}
		/// <summary>
		/// The base holds nothing to release; HttpClientEasyHttp overrides this to dispose its
		/// clients.
		/// </summary>
		public virtual void Dispose()
		{

		}
	}
}

/*
 * Implements the HttpWebRequest backing. QueryAsyncInternal configures an HttpWebRequest from
 * Params and buffers the body in memory so the auth provider can hash it and its length is known.
 * It then uploads the body and awaits the response, with the request aborted when the linked
 * cancellation token fires. Error responses count as results. Exception filters sort failures:
 * caller cancellation is rethrown, a timeout returns status 998, and anything else returns 999.
 * Results then go through FollowRedirectAsync as in the HttpClient backing.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Base
{
	public partial class EasyHttp
	{
		public class HttpWebRequestEasyHttp : EasyHttp
		{
			/// <summary>
			/// Runs on the thread pool against this instance, starting at nesting depth 0.
			/// </summary>
			public Task<IHttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
			{
				return System.Threading.Tasks.Task.Run(() => QueryAsyncInternal(method, p , canceltoken, auth, 0));
			}


			public async Task<IHttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
			{
				return await this.QueryAsync(HttpMethod.Get, p, token, auth);
			}

			public async Task<IHttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
			{
				return await this.QueryAsync(HttpMethod.Post, p, token, auth);
			}

			protected override async Task<IHttpResult> QueryAsyncInternal(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null, int nestedrequestcount = 0)
			{
				var request_id = BeginRequest(method, p, out var effective_timeout);
				string url = "<<Unassigned>>";
				var timer = System.Diagnostics.Stopwatch.StartNew();

				// Fires on caller cancel or when the effective timeout elapses; the filters below
				// tell which by checking canceltoken first.
				using (var timeout_cts = CancellationTokenSource.CreateLinkedTokenSource(canceltoken))
				{
					timeout_cts.CancelAfter(effective_timeout);
					try
					{
						Uri uri = ParseUrl(p, out url);
						var (resolved_uri, overrideHost) = await ResolveHostAsync(uri, timeout_cts.Token);

						var req = WebRequest.CreateHttp(resolved_uri);
						req.Method = method.Method;
						// The request's own timeout is off, so only the linked token decides when
						// to give up.
						req.Timeout = Timeout.Infinite;
						req.AllowAutoRedirect = !DisableAutoRedirect;
						req.AutomaticDecompression = p.AllowGzipCompression ? DecompressionMethods.GZip : DecompressionMethods.None;
						// A null Proxy makes the request connect directly.
						if (p.DisableProxy)
							req.Proxy = null;
						if (p.CookieJar != null)
							req.CookieContainer = p.CookieJar;
						if (p.CachePolicy != null)
							req.CachePolicy = p.CachePolicy;
						// When the request goes to a resolved IP, Host carries the original
						// authority.
						if (overrideHost != null)
							req.Host = overrideHost;
						req.KeepAlive = p.KeepAlive;
						req.UserAgent = p.UserAgent ?? DefaultUserAgent;
						if (p.Authorization != null)
							req.Headers["Authorization"] = p.Authorization;
						if (p.Date != null)
							req.Date = p.Date.Value;
						if (p.AcceptType != null)
							req.Accept = p.AcceptType;
						// Adds an open-ended range from StartOffset, e.g. bytes=100-.
						if (p.StartOffset >= 0)
							req.AddRange(p.StartOffset);
						if (p.Headers != null)
						{
							foreach (var header in p.Headers)
							{
								if (header.Key != null && header.Value != null)
									req.Headers[header.Key] = header.Value;
							}
						}

						// Always created, so the auth hash and the logged size work without a
						// body; with none, its length is 0.
						var ms = new MemoryStream();
						if (p.Content != null)
						{
							await p.Content.CopyToStreamAsync(ms);
							ms.Position = 0;
							foreach (var header in p.Content.Headers)
							{
								if (header.Key == null || header.Value == null)
									continue;
								var k = header.Key.ToLower();
								// Content-Type goes through the ContentType property, and
								// Content-Length is skipped because ContentLength is set from the
								// buffered length below.
								if (k == "content-type")
									req.ContentType = header.Value;
								else if (k != "content-length")
									req.Headers[header.Key] = header.Value;
							}
						}

						// If a middleware auth gateway provider was given, invoke now.
						if (auth != null)
						{
							// Runs after the headers are set, so req.ContentType already reflects
							// the body's type; the rewind lets the upload send the whole body.
							var hash = auth.GetContentHash(ms);
							ms.Position = 0;
							auth.Authorize(method.ToString().ToUpperInvariant(), url, hash, req.ContentType ?? "", (hdr, val) => req.Headers.Add(hdr, val));
						}

						if (p.Content != null)
						{
							// Set before the request stream is opened; with no Content, no body is
							// written.
							req.ContentLength = ms.Length;
							using (var body = await req.GetRequestStreamAsync())
								await ms.CopyToAsync(body, 81920, timeout_cts.Token);
						}

						timeout_cts.Token.ThrowIfCancellationRequested();

						HttpWebResponse resp;
						// Aborting on cancel makes the pending GetResponseAsync fail, and the
						// catch filters then classify the failure by which token fired; the
						// registration ends once the response arrives.
						using (timeout_cts.Token.Register(req.Abort))
						{
							try
							{
								resp = (HttpWebResponse)await req.GetResponseAsync();
							}
							catch (WebException e) when (e.Response is HttpWebResponse error_resp)
							{
								// any HTTP status is a result
								resp = error_resp;
							}
						}

						IHttpResult result = new HttpResult(resp);
						timer.Stop();
						if (p.Trace)
						{
							Log.WriteDebug(
								"[easyhttp] [{0}] {1} to {2} returned after {3} ms, status code: {4}, request body size: {5}",
								request_id, req.Method, url, timer.ElapsedMilliseconds, result.StatusCode, GetReadableByteSize(ms.Length));
						}
						return await FollowRedirectAsync(request_id, method, p, result, timeout_cts.Token, auth, nestedrequestcount);
					}
					catch (Exception e) when (canceltoken.IsCancellationRequested)
					{
						HttpFailure.Notify(url, e);
						if (p.Trace)
							Log.WriteDebug("[easyhttp] [{3}] {0} to {1} canceled after {2} ms", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
						throw e as OperationCanceledException ?? new OperationCanceledException(e.Message, e, canceltoken);
					}
					catch (Exception) when (timeout_cts.IsCancellationRequested)
					{
						if (p.Trace)
							Log.WriteDebug("[easyhttp] [{3}] {0} to {1} timed out after {2} ms", method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
						return new HttpResult("Request canceled due to timeout", 998);
					}
					catch (Exception e)
					{
						if (p.Trace)
							Log.WriteWarning($"[easyhttp] [{request_id}] {method.ToString()} {url} exception: {e.Message} {e.InnerException?.Message}");
						HttpFailure.Notify(url, e);
						return new HttpResult(e.ToString(), 999);
					}
				}
			}

			class HttpResult : IHttpResult
			{
				HttpWebResponse _resp;
				Stream _stream;
				public int StatusCode { get; private set; }
				public Uri ResponseUri { get { return _resp?.ResponseUri; } }
				public System.Net.WebHeaderCollection Headers { get { return _resp?.Headers; } }
				public long ContentLength { get { return _resp?.ContentLength ?? 0; } }
				public string ContentType { get { return _resp?.ContentType; } }
				/// <summary>
				/// Opens the response stream at construction, so Dispose releases it even if the
				/// body is never read.
				/// </summary>
				public HttpResult(HttpWebResponse resp)
				{
					StatusCode = (int)resp.StatusCode;
					_resp = resp;
					_stream = resp.GetResponseStream();
				}

				/// <summary>
				/// Synthetic result: a UTF-8 text body, null Headers, ResponseUri and ContentType,
				/// and ContentLength 0.
				/// </summary>
				public HttpResult(string content, int statuscode)
				{
					StatusCode = statuscode;
					_resp = null;
					_stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content));
				}
				/// <summary>
				/// For a live response, asks the response for its stream on each call instead of
				/// returning the one kept from construction.
				/// </summary>
				public Stream GetStream()
				{
					if (_resp != null)
						return _resp.GetResponseStream();

					return _stream;
				}

				public async Task<ByteBuffer> GetByteBufferAsync(CancellationToken ct = default(CancellationToken))
				{
					try
					{
						return await Task.Run(() => ByteBuffer.FromStream(GetStream()));
					}
					catch (Exception e)
					{
						throw new System.IO.IOException("Failed while reading web response stream", e);
					}
				}
				public async Task<String> GetStringAsync()
				{
					try
					{
						// The reader disposes the stream it reads when it finishes.
						using (var sr = new StreamReader(GetStream()))
						{
							return await sr.ReadToEndAsync();
						}
					}
					catch (Exception e)
					{
						throw new System.IO.IOException("Failed while reading web response stream", e);
					}
				}

				public async Task<JDictionary> GetJDictionaryAsync()
				{
					string ret = await this.GetStringAsync();
					try
					{
						return (JDictionary)JSON.JsonDecode(ret);
					}
					catch (Exception e)
					{
						throw new System.FormatException("Failed while parsing JDictionary from web response stream", e);
					}
				}
				public async Task<JList> GetJListAsync()
				{
					string ret = await this.GetStringAsync();
					try
					{
						return (JList)JSON.JsonDecode(ret);
					}
					catch (Exception e)
					{
						throw new System.FormatException("Failed while parsing JList from web response stream", e);
					}
				}

				/// <summary>
				/// Exchange makes each object's disposal run once across repeated or concurrent
				/// calls; errors from disposal are ignored.
				/// </summary>
				public void Dispose()
				{
					var stream = Interlocked.Exchange(ref _stream, null);
					var resp = Interlocked.Exchange(ref _resp, null);
					if (resp != null)
					{
						try { resp.Dispose(); } catch { }
					}
					if (stream != null)
					{
						try { stream.Dispose(); } catch { }
					}
				}
			}

		}
	}
}

/*
 * Defines the request-side types used by both backings (the Params options, the body Content
 * classes, and the auth, DNS and URL-rewriter hooks) along with the backing built on HttpClient.
 * Its QueryAsyncInternal buffers the body in memory, lets an auth provider hash and sign it, and
 * builds an HttpRequestMessage from Params. It then sends the request, returning as soon as
 * headers arrive. The response is wrapped in an HttpResult whose body is opened lazily, and that
 * result then goes through FollowRedirectAsync. Timeouts become a result with status 998 and most
 * other failures status 999, while cancellation by the caller is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Base
{
	public partial class EasyHttp
	{
		/// <summary>
		/// Returns true with a replacement URL; false leaves the URL as it was for the next
		/// rewriter.
		/// </summary>
		public interface IUrlRewriter
		{
			bool Rewrite(string url, out string rewritten_url);
		}

		public static IList<IUrlRewriter> UrlRewriters { get; set; } = new List<IUrlRewriter>();
		/// <summary>
		/// Options for one request; by default gzip is allowed, keep-alive is on, tracing is on,
		/// URL rewriting is on, and no Range header is sent.
		/// </summary>
		public class Params
		{
			public string Url { get; set; }
			public Dictionary<string, string> UrlQueryString { get; set; }
			public Dictionary<string, string> Headers { get; set; }
			public Content Content { get; set; }
			public string AcceptType { get; set; }
			public string Authorization { get; set; }
			public DateTime? Date { get; set; }
			public string UserAgent { get; set; }
			public CookieContainer CookieJar { get; set; }
			
			public TimeSpan? TimeOut { get; set; }
			
			public bool AllowGzipCompression { get; set; } = true;
			public bool KeepAlive { get; set; } = true;
			public bool Trace { get; set; }
			public bool DisableProxy { get; set; }
			public RequestCachePolicy CachePolicy { get; set; }
			public int? MinConnectionLimit { get; set; }
			/// <summary>
			/// Values of 0 or more send an open-ended Range, e.g. 100 becomes bytes=100-; the
			/// default -1 sends none.
			/// </summary>
			public long StartOffset { get; set; } = -1;

			public bool RewriteUrl { get; set; } = true;

			public Params()
			{
				Trace = true;
			}

			/// <summary>
			/// MemberwiseClone copies references, so the copy shares the dictionaries, Content and
			/// cookie jar with the original.
			/// </summary>
			public Params ShallowCopy()
			{
				return (Params)MemberwiseClone();
			}

		}


		public interface IAuthProvider
		{
			/// <summary>
			/// Called once per request with the upper-case method, the URL after rewriting, the
			/// body hash and the content type; it adds headers through set_header.
			/// </summary>
			bool Authorize(string method, string url, string contenthash, string contenttype, Action<string, string> set_header);
			/// <summary>
			/// Receives the buffered body at position 0; callers rewind afterwards, so the provider
			/// may read it to the end.
			/// </summary>
			string GetContentHash(Stream s);
		}

		public sealed class DnsResult
		{
			public bool IsSuccess { get; set; }
			public System.Net.IPAddress Address { get; set; }
			public DateTime Expiration { get; set; }
			public string Info { get; set; }
			/// <summary>
			/// A shared instance with IsSuccess false and no address.
			/// </summary>
			public static readonly DnsResult Failure = new DnsResult();
		}
		public interface IDnsProvider
		{
			Task<DnsResult> Query(string hostname, CancellationToken canceltoken = default(CancellationToken));
		}

		public abstract class Content
		{
			long? _contentlength;
			/// <summary>
			/// The setter keeps the Content-Length header in step: a value writes it, and null
			/// removes it.
			/// </summary>
			public long? ContentLength
			{
				get
				{
					return _contentlength;
				}
				protected set
				{
					_contentlength = value;
					if (_contentlength.HasValue)
						Headers["Content-Length"] = _contentlength.Value.ToString();
					else
						Headers.Remove("Content-Length");
				}
			}
			public Dictionary<string, string> Headers { get; set; }
			public abstract Task CopyToStreamAsync(Stream dest);


			/// <summary>
			/// Headers is created here, before any derived constructor runs, so derived
			/// constructors can already set ContentLength and headers.
			/// </summary>
			protected Content(string contenttype = null)
			{
				Headers = new Dictionary<string, string>();

				if (contenttype != null)
					Headers["Content-Type"] = contenttype;
			}
		}

		/// <summary>
		/// Joins parts with a random boundary; each part's own Headers are written before its body.
		/// ContentLength is never set, so no Content-Length header is added for the whole.
		/// </summary>
		public class MultiPartContent : Content, System.Collections.Generic.IEnumerable<Content>
		{
			string _boundary;
			System.Collections.Generic.List<Content> _contents = new System.Collections.Generic.List<Content>();
			/// <summary>
			/// The content type is not passed to the base; the header is built here with the
			/// boundary parameter, e.g. multipart/mixed; boundary="&lt;32 hex digits&gt;".
			/// </summary>
			public MultiPartContent(string contenttype = null) : base()
			{
				_boundary = Guid.NewGuid().ToString("N");
				Headers["Content-Type"] = String.Format("{0}; boundary=\"{1}\"",
					 contenttype ?? "multipart/mixed", _boundary);
			}

			public void Add(Content content)
			{
				_contents.Add(content);
			}
			public void Remove(Content content)
			{
				_contents.Remove(content);
			}
			public void RemoveAt(int idx)
			{
				_contents.RemoveAt(idx);
			}
			public Content this[int idx]
			{
				get { return _contents[idx]; }
			}

			#region IEnumerable<Content> Members
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}
			public System.Collections.Generic.IEnumerator<Content> GetEnumerator()
			{
				return this._contents.GetEnumerator();
			}
			#endregion

			/// <summary>
			/// For each part writes CRLF, --boundary, CRLF, its headers one per line, a blank line,
			/// then its body; it ends with CRLF--boundary--CRLF. An empty part list writes only the
			/// closing line.
			/// </summary>
			public override async Task CopyToStreamAsync(Stream dest)
			{
				var sb = new StringBuilder();
				foreach (var content in _contents)
				{
					sb.AppendFormat("\r\n--{0}\r\n", _boundary);
					foreach (var header in content.Headers)
					{
						sb.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
					}
					sb.AppendFormat("\r\n");
					var bytes = Encoding.UTF8.GetBytes(sb.ToString());
					await dest.WriteAsync(bytes, 0, bytes.Length);
					await content.CopyToStreamAsync(dest);
					sb.Clear();
				}
				sb.AppendFormat("\r\n--{0}--\r\n", _boundary);
				var closeBytes = Encoding.UTF8.GetBytes(sb.ToString());
				await dest.WriteAsync(closeBytes, 0, closeBytes.Length);
				sb.Clear();
			}
		}
		public class MultiPartFormContent : MultiPartContent
		{
			public MultiPartFormContent(string contenttype = "multipart/form-data") : base(contenttype)
			{
			}

			/// <summary>
			/// Sets Content-Disposition on the part object itself, replacing any earlier value;
			/// name and filename are placed inside quotes as given.
			/// </summary>
			public void Add(Content content, string name, string filename = null)
			{
				if (filename == null)
				{
					content.Headers["Content-Disposition"] =
						String.Format("form-data; name=\"{0}\"", name);
				}
				else
				{
					content.Headers["Content-Disposition"] =
						String.Format("form-data; name=\"{0}\"; filename=\"{1}\"", name, filename);
				}
				Add(content);
			}
		}
		class StreamContent : Content
		{
			Stream _stream;
			long _start;
			protected StreamContent()
				: base()
			{
			}

			/// <summary>
			/// For a seekable stream, the length is what remains from the current position, and
			/// that position is kept for rewinding; a non-seekable stream has no length and is
			/// consumed by the first copy.
			/// </summary>
			public StreamContent(Stream stream, string contenttype = null)
				: base(contenttype)
			{
				_stream = stream;
				if (stream.CanSeek)
				{
					ContentLength = stream.Length - stream.Position;
					_start = stream.Position;
				}
			}

			public override async Task CopyToStreamAsync(Stream dest)
			{
				await _stream.CopyToAsync(dest);
				if (_stream.CanSeek)
					_stream.Position = _start; //without this, redirects will break
			}
		}

		class BytesContent : Content
		{
			byte[] _data;
			int _offset;
			int _length;
			protected BytesContent()
				: base()
			{
			}
			/// <summary>
			/// Sends the slice of data starting at offset with the given length, and sets
			/// ContentLength to that length.
			/// </summary>
			public BytesContent(byte[] data, int offset, int length, string contenttype = null)
				: base(contenttype)
			{
				_data = data;
				_offset = offset;
				_length = length;
				ContentLength = _length;
			}

			public override async Task CopyToStreamAsync(Stream dest)
			{
				await dest.WriteAsync(_data, _offset, _length);
			}
		}

		/// <summary>
		/// Keeps one lazily created HttpClient per combination of gzip and proxy settings, reused
		/// across requests; requests with a cookie jar get a client of their own.
		/// </summary>
		public class HttpClientEasyHttp : EasyHttp
		{
			Lazy<HttpClient> _yes_gz_yes_proxy_client = new Lazy<HttpClient>(() => CreateHttpClient(true, true, null));
			Lazy<HttpClient> _yes_gz_no_proxy_client = new Lazy<HttpClient>(() => CreateHttpClient(true, false, null));
			Lazy<HttpClient> _no_gz_yes_proxy_client = new Lazy<HttpClient>(() => CreateHttpClient(false, true, null));
			Lazy<HttpClient> _no_gz_no_proxy_client = new Lazy<HttpClient>(() => CreateHttpClient(false, false, null));

			/// <summary>
			/// With a cookie jar, a new client is built around it and dispose_required tells the
			/// caller to dispose it after the request; otherwise one of the four shared clients is
			/// returned, which the caller must not dispose.
			/// </summary>
			HttpClient GetHttpClient(bool allow_gzip, bool use_proxy, CookieContainer cookiejar, out bool dispose_required)
			{
				if (cookiejar != null)
				{
					dispose_required = true;
					return CreateHttpClient(allow_gzip, use_proxy, cookiejar);
				}

				dispose_required = false;

				if (allow_gzip && use_proxy)
					return _yes_gz_yes_proxy_client.Value;
				else if (allow_gzip && !use_proxy)
					return _yes_gz_no_proxy_client.Value;
				else if (!allow_gzip && use_proxy)
					return _no_gz_yes_proxy_client.Value;
				else
					return _no_gz_no_proxy_client.Value;
			}

			/// <summary>
			/// Handler settings are fixed at creation, including DisableAutoRedirect, which is read
			/// once here; a shared client keeps the value it was created with.
			/// </summary>
			static HttpClient CreateHttpClient(bool allow_gzip, bool use_proxy, CookieContainer cookiejar)
			{
				var handler = new System.Net.Http.SocketsHttpHandler();

				var client = new HttpClient(handler);
				handler.AutomaticDecompression = allow_gzip ? DecompressionMethods.GZip : DecompressionMethods.None;
				handler.UseProxy = use_proxy;
				handler.AllowAutoRedirect = !DisableAutoRedirect;

				// Up to 32 connections per server; a pooled connection closes after 30 seconds
				// idle and is replaced after 300 seconds of life.
				handler.MaxConnectionsPerServer = 32;
					
				handler.PooledConnectionIdleTimeout = TimeSpan.FromSeconds( 30);
				handler.PooledConnectionLifetime = TimeSpan.FromSeconds(300);
				// Accepts a server certificate only when the policy check reports no errors.
				handler.SslOptions.RemoteCertificateValidationCallback = (sender, cert, chain, errors) => { return errors == System.Net.Security.SslPolicyErrors.None; };


				// HttpClient's own timeout is off; QueryAsyncInternal enforces the per-request
				// timeout with a linked cancellation source so it can tell a timeout from a caller
				// cancel.
				client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

				client.DefaultRequestHeaders.Remove("Expect");
				if (cookiejar != null)
				{
					handler.CookieContainer = cookiejar;
				}
				else
				{
					// Without a jar, the handler neither stores nor sends cookies, so shared
					// clients carry no cookies between requests.
					handler.UseCookies = false;
				}
				return client;
			}

			/// <summary>
			/// Same as the static QueryAsync, but bound to this instance rather than the shared
			/// one.
			/// </summary>
			public Task<IHttpResult> QueryAsync(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null)
			{
				return System.Threading.Tasks.Task.Run(() => QueryAsyncInternal(method, p, canceltoken, auth, 0));
			}

			protected override async Task<IHttpResult> QueryAsyncInternal(HttpMethod method, Params p, CancellationToken canceltoken = default(CancellationToken), IAuthProvider auth = null, int nestedrequestcount = 0)
			{

				var request_id = BeginRequest(method, p, out var effective_timeout);

				// Declared outside the try so the catch blocks and finally can inspect and dispose
				// them.
				CancellationTokenSource timeout_cts = null;
				bool dispose_required = false;
				HttpClient client = null;
				// Placeholder that is logged only if a failure occurs before ParseUrl assigns the
				// URL.
				string url = "<<Unassigned>>";

				var timer = new System.Diagnostics.Stopwatch();
				timer.Start();

				try
				{
					// Fires on caller cancel or when the timeout elapses; the catch blocks compare
					// it with canceltoken to tell which.
					timeout_cts = CancellationTokenSource.CreateLinkedTokenSource(canceltoken);
					timeout_cts.CancelAfter(effective_timeout);

					Uri uri = ParseUrl(p, out url);

					// The request goes to the resolved uri; the original authority, if any, is set
					// as the Host header further down.
					var (resolved_uri, overrideHost) = await ResolveHostAsync(uri, timeout_cts.Token);
					uri = resolved_uri;

					client = GetHttpClient(p.AllowGzipCompression, !p.DisableProxy, p.CookieJar, out dispose_required);

					timeout_cts.Token.ThrowIfCancellationRequested();

					// Always created; with no body it stays empty but still feeds the auth hash.
					var ms = new System.IO.MemoryStream();

					using (var content = new System.Net.Http.StreamContent(ms))
					{
						using (var req = new System.Net.Http.HttpRequestMessage(method, uri))
						{
							// Copy the content into the memorystream, and use that as our content.
							if (p.Content != null)
							{
								// Buffering lets the body be hashed and measured; the rewind puts
								// the stream back to the start before anything reads it.
								await p.Content.CopyToStreamAsync(ms);
								ms.Position = 0;
							}



							// If a middleware auth gateway provider was given, invoke now. Make sure
							// to rewind the stream for content upload.
							if (auth != null)
							{
								// An absent Content-Type reaches Authorize as an empty string.
								var content_type = "";
								if (p.Content != null && p.Content.Headers.TryGetValue("Content-Type", out var header_content_type))
									content_type = header_content_type ?? "";

								// The stream is rewound after hashing so the whole body is sent.
								var hash = auth.GetContentHash(ms);
								ms.Position = 0;
								auth.Authorize(method.ToString().ToUpperInvariant(), 
									url, 
									hash, 
									content_type, 
									(hdr, val) =>
								{
									req.Headers.Add(hdr, val);
								});
							}

							if (p.KeepAlive)
                            {
								req.Headers.Connection.Add("Keep-Alive");
							}
                            else
                            {
								req.Headers.ConnectionClose = true;
							}

							if (p.CachePolicy != null)
							{
								AddCacheHeaders(req, p.CachePolicy);
							}

							// When the request goes to a resolved IP, Host carries the original
							// authority.
							if (overrideHost != null)
								req.Headers.Host = overrideHost;

							// Finally, configure the request itself.
							req.Headers.Remove("User-Agent");
							// TryAddWithoutValidation takes the value as given, so user agents
							// that HttpClient's parser would reject are still sent.
							req.Headers.TryAddWithoutValidation("User-Agent", p.UserAgent ?? DefaultUserAgent);
							if (p.Authorization != null)
								req.Headers.Add("Authorization", p.Authorization);
							if (p.Date != null)
								req.Headers.Date = new DateTimeOffset(p.Date.Value);
							if (p.AcceptType != null)
							{
								req.Headers.Remove("Accept");
								req.Headers.Add("Accept", p.AcceptType);
							}
							if (p.StartOffset >= 0)
							{
								req.Headers.Range = new RangeHeaderValue(p.StartOffset, null);
							}
							// Caller headers are added after the built-in ones; entries with a
							// null key or value are skipped.
							if (p.Headers != null)
							{
								foreach (var header in p.Headers)
								{
									if (header.Key != null && header.Value != null)
										req.Headers.TryAddWithoutValidation(header.Key, header.Value);
								}
							}
							if (p.Content != null)
							{
								if (p.Content.Headers != null)
								{
									foreach (var header in p.Content.Headers)
									{
										if (header.Key != null && header.Value != null)
										{
											// Names are compared case-insensitively: Content-Type
											// and Content-Length go on the body's headers, where
											// HttpClient keeps them, and any other content header
											// goes on the request.
											var k = header.Key.ToLower();
											if (k == "content-type")
												content.Headers.TryAddWithoutValidation("Content-Type", header.Value);
											else if (k == "content-length")
												content.Headers.ContentLength = Convert.ToInt64(header.Value);
											else
												req.Headers.TryAddWithoutValidation(header.Key, header.Value);
										}
									}
								}
								req.Content = content;
							}
							else if (method == HttpMethod.Post || method == HttpMethod.Put)
                            {
								// POST and PUT without Content are sent with no body.
								req.Content = null;
							}

							timeout_cts.Token.ThrowIfCancellationRequested();

							// ResponseHeadersRead returns once headers arrive; the body stays on
							// the connection until the HttpResult reads it or is disposed.
							IHttpResult result = new HttpResult(await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout_cts.Token));
							timer.Stop();
							if (p.Trace)
							{
								Log.WriteDebug(
									"[easyhttp] [{0}] {1} to {2} returned after {3} ms, status code: {4}, request body size: {5}",
									request_id,
									req.Method,
									url,
									timer.ElapsedMilliseconds,
									result.StatusCode,
									GetReadableByteSize(req?.Content?.Headers?.ContentLength));
							}

							// A nested request builds its own request and body buffer from
							// p.Content.
							result = await FollowRedirectAsync(request_id, method, p, result, timeout_cts.Token, auth, nestedrequestcount);
							return result;
						}
					}
				}
				//HttpClient will throw a TaskCanceledException in some cases that we don't
				//distinguish from a true timeout.
				//So we need our own timeout handling to get a consistent timeout result
				catch (OperationCanceledException e)
				{
					// A timeout fires only timeout_cts; if the caller's token fired as well, the
					// cancellation is rethrown instead of becoming a result.
					if (timeout_cts.IsCancellationRequested && !canceltoken.IsCancellationRequested)
					{
						if (p.Trace)
						{
							Log.WriteDebug("[easyhttp] [{3}] {0} to {1} timed out after {2} ms", 
								method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
						}

						// 998 is this code's status for a timeout result; the body holds the
						// message text.
						return new HttpResult("Request canceled due to timeout", 998);
					}
					else
					{
						HttpFailure.Notify(url, e);
						throw;
					}
				}

				catch (System.Net.Http.HttpRequestException e)
				{
					// Stays -1 when the base exception is not a SocketException, since the failed
					// cast is caught and ignored.
					System.Net.Sockets.SocketError socket_err = (System.Net.Sockets.SocketError)(-1);
					try
					{
						socket_err = ((System.Net.Sockets.SocketException)e.GetBaseException()).SocketErrorCode;
					}
					catch { }

					// Caller cancellation is checked first, so when both tokens fired the caller
					// gets an OperationCanceledException rather than a 998 result.
					if (canceltoken.IsCancellationRequested)
					{
						HttpFailure.Notify(url, e);
						if (p.Trace)
						{
							Log.WriteDebug("[easyhttp] [{3}] {0} to {1} canceled after {2} ms",
								method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
						}

						// There's no reason to return a fake result to the user to handle, since they requested halt
						throw new OperationCanceledException(e.Message, e, canceltoken);
					}
					else if (timeout_cts.IsCancellationRequested)
					{
						HttpFailure.Notify(url, e);
						if (p.Trace)
						{
							Log.WriteDebug("[easyhttp] [{3}] {0} to {1} timed out after {2} ms",
								method.ToString().ToUpper(), url, timer.ElapsedMilliseconds, request_id);
						}

						return new HttpResult("Request canceled due to timeout", 998);
					}
					else
					{
						// An unreachable network or host returns 999 without notifying
						// HttpFailure; other request errors notify it before returning 999.
						if (socket_err == System.Net.Sockets.SocketError.NetworkUnreachable || socket_err == System.Net.Sockets.SocketError.HostUnreachable)
						{
							if (p.Trace)
							{
								Log.WriteWarning($"[easyhttp] [{request_id}] {method.ToString()} {url} check network configuration: socketerr ({socket_err}): {e.Message}");
							}

							return new HttpResult(e.ToString(), 999);
						}

						HttpFailure.Notify(url, e);
						if (p.Trace)
						{
							Log.WriteWarning($"[easyhttp] [{request_id}] {method.ToString()} {url} web exception without response: socketmsg ({socket_err}):  {e.Message} {e.InnerException?.Message}");
						}

						return new HttpResult(e.ToString(), 999);
					}
				}

				catch (Exception e)
				{
					if (p.Trace)
						Log.WriteWarning($"[easyhttp] {method.ToString()} {url} exception: {e.Message} {e.StackTrace}");

					HttpFailure.Notify(url, e);
					return new HttpResult(e.ToString(), 999);
				}
				finally
				{
					if (timeout_cts != null)
						timeout_cts.Dispose();

					// The HttpClient is expensive to create. Don't do this unless the user
					// explicitly asked to use a cookie jar, which we need to bake into each HttpClient per
					// connection.
					if (client != null && dispose_required)
						client.Dispose();
				}
			}

			public async Task<IHttpResult> GetAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
			{
				return await this.QueryAsync(HttpMethod.Get, p, token, auth);
			}

			public async Task<IHttpResult> PostAsync(Params p, CancellationToken token = default(CancellationToken), IAuthProvider auth = null)
			{
				return await this.QueryAsync(HttpMethod.Post, p, token, auth);
			}
			/// <summary>
			/// Maps a cache policy onto a Cache-Control header; BypassCache, and any level without
			/// a case below, adds no header.
			/// </summary>
			private void AddCacheHeaders(HttpRequestMessage req, RequestCachePolicy policy)
			{

				if (policy != null && policy.Level != RequestCacheLevel.BypassCache)
				{
					CacheControlHeaderValue cc = null;

					var http_policy = policy as HttpRequestCachePolicy;
					if (http_policy != null)
					{
						// NoCacheNoStore maps to no-cache, no-store; Reload to no-cache;
						// CacheOrNextCacheOnly to only-if-cached; Refresh to max-age=0; Default to
						// whichever limits the policy sets.
						switch (http_policy.Level)
						{
							case HttpRequestCacheLevel.NoCacheNoStore:
								cc = new CacheControlHeaderValue() { NoCache = true, NoStore = true };
								break;
							case HttpRequestCacheLevel.Reload:
								cc = new CacheControlHeaderValue() { NoCache = true };
								break;
							case HttpRequestCacheLevel.CacheOrNextCacheOnly:
								cc = new CacheControlHeaderValue() { OnlyIfCached = true };
								break;
							case HttpRequestCacheLevel.Default:
								cc = new CacheControlHeaderValue();
								// Only set limits are sent: MinFresh and MaxStale above zero, and
								// MaxAge unless it is TimeSpan.MaxValue. A policy with only MaxAge
								// of 60 seconds gives max-age=60.
								if (http_policy.MinFresh > TimeSpan.Zero)
									cc.MinFresh = http_policy.MinFresh;

								if (http_policy.MaxAge != TimeSpan.MaxValue)
									cc.MaxAge = http_policy.MaxAge;

								if (http_policy.MaxStale > TimeSpan.Zero)
								{
									cc.MaxStale = true;
									cc.MaxStaleLimit = http_policy.MaxStale;
								}
								break;
							case HttpRequestCacheLevel.Refresh:
								cc = new CacheControlHeaderValue() { MaxAge = TimeSpan.Zero };
								break;
						}
					}
					else
					{
						// A plain RequestCachePolicy maps only NoCacheNoStore and Reload.
						switch (policy.Level)
						{
							case RequestCacheLevel.NoCacheNoStore:
								cc = new CacheControlHeaderValue() { NoCache = true, NoStore = true };
								break;
							case RequestCacheLevel.Reload:
								cc = new CacheControlHeaderValue() { NoCache = true };
								break;
						}
					}

					if (cc != null)
						req.Headers.CacheControl = cc;
				}

			}

			/// <summary>
			/// Only clients already created are disposed, since reading Value on an uncreated Lazy
			/// would build a client just to dispose it. Cookie-jar clients are disposed by
			/// QueryAsyncInternal instead.
			/// </summary>
			public override void Dispose()
			{
				if (_yes_gz_yes_proxy_client.IsValueCreated)
					_yes_gz_yes_proxy_client.Value.Dispose();
				if (_yes_gz_no_proxy_client.IsValueCreated)
					_yes_gz_no_proxy_client.Value.Dispose();
				if (_no_gz_yes_proxy_client.IsValueCreated)
					_no_gz_yes_proxy_client.Value.Dispose();
				if (_no_gz_no_proxy_client.IsValueCreated)
					_no_gz_no_proxy_client.Value.Dispose();
			}

			/// <summary>
			/// Wraps either a live HttpResponseMessage or a synthetic failure that has a text body.
			/// </summary>
			class HttpResult : IHttpResult
			{
				HttpResponseMessage _resp;
				Stream _stream;
				System.Net.WebHeaderCollection _headers;
				public int StatusCode { get; private set; }
				public Uri ResponseUri { get { return _resp?.RequestMessage.RequestUri; } }
				public System.Net.WebHeaderCollection Headers { get { return _headers; } }
				public long ContentLength { get { return (_resp?.Content.Headers.ContentLength).GetValueOrDefault(0);
					}
				}
				public string ContentType { get { return _resp?.Content.Headers.ContentType?.ToString(); } }
				/// <summary>
				/// Merges response headers and content headers into one WebHeaderCollection, so
				/// Content-Type appears next to headers such as Location.
				/// </summary>
				public HttpResult(HttpResponseMessage resp)
				{
					StatusCode = (int)resp.StatusCode;
					_resp = resp;
					_stream = null;
					_headers = new System.Net.WebHeaderCollection();
					foreach (var m in _resp.Headers)
					{
						foreach (var v in m.Value)
						{
							_headers.Add(m.Key, v);
						}
					}
					foreach (var m in _resp.Content.Headers)
					{
						foreach (var v in m.Value)
						{
							_headers.Add(m.Key, v);
						}
					}
				}

				/// <summary>
				/// Synthetic result: the message becomes a UTF-8 body, Headers, ResponseUri and
				/// ContentType are null, and ContentLength is 0.
				/// </summary>
				public HttpResult(string content, int statuscode)
				{
					StatusCode = statuscode;
					_resp = null;
					_stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content));
				}
				object _stream_lock = new object();
				/// <summary>
				/// Opens the response body on the first call and returns the same stream
				/// afterwards; the lock stops two first calls from opening it twice.
				/// ReadAsStreamAsync is started on the default scheduler and waited on
				/// synchronously.
				/// </summary>
				public Stream GetStream()
				{
					if (_resp != null)
					{
						lock (_stream_lock)
						{
							if (_stream == null)
								_stream = System.Threading.Tasks.Task.Factory.StartNew(_resp.Content.ReadAsStreamAsync, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).Unwrap().GetAwaiter().GetResult();
						}
					}

					return _stream;
				}

				public async Task<ByteBuffer> GetByteBufferAsync(CancellationToken ct = default(CancellationToken))
				{
					try
					{
						// Reading runs on the thread pool; any failure, including one in
						// GetStream, is wrapped in an IOException.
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
						// The reader disposes the stream when done, so the body can be read only
						// once; a later read fails with an IOException.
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
					// Read errors surface as IOException; only decoding and the cast are wrapped
					// in FormatException, so a JSON array here fails the cast.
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
				/// Interlocked.Exchange hands each object to a single caller, so repeated or
				/// concurrent Dispose calls release each one once; errors from disposal are
				/// ignored.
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

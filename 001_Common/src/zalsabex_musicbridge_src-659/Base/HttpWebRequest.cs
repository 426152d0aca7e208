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

			class HttpResult : IHttpResult
			{
				HttpWebResponse _resp;
				Stream _stream;
				public int StatusCode { get; private set; }
				public Uri ResponseUri { get { return _resp.ResponseUri; } }
				public System.Net.WebHeaderCollection Headers { get { return _resp.Headers; } }
				public long ContentLength { get { return _resp.ContentLength; } }
				public string ContentType { get { return _resp.ContentType; } }
				public HttpResult(HttpWebResponse resp)
				{
					StatusCode = (int)resp.StatusCode;
					_resp = resp;
					_stream = resp.GetResponseStream();
				}

				public HttpResult(string content, int statuscode)
				{
					StatusCode = statuscode;
					_resp = null;
					_stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(content));
				}
				object _stream_lock = new object();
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

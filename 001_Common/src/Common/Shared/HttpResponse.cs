using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

namespace Base
{
	/// <summary>
	/// An IHttpResult is the result of a web request to some URL.
	/// 
	/// Effectively, it is a wrapper around an HttpWebResponse, but sometimes
	/// the HttpWebResponse inside this object came from the cache, in which
	/// case we only have the content of the response available.
	/// 
	/// This type is also used to represent a cached web response if the user of this
	/// API returns a cache result.
	/// </summary>
	public interface IHttpResult:IDisposable
	{
		/// <summary>
		/// Per the type's summary, a result served from the cache may only have its content
		/// available, so status, URI and headers may not describe a live response.
		/// </summary>
		int StatusCode{ get; }

		Uri ResponseUri{ get; }

		WebHeaderCollection Headers { get; }

		/// <summary>
		/// Return the content length of the result. This might be reported by
		/// the remote service, so not every web service will actually respond with
		/// this value.
		/// </summary>
		long ContentLength { get; }

		string ContentType { get; }

		/// <summary>
		/// The response body can be read only once. Use either this stream or one of the
		/// Get...Async helpers, not both.
		/// </summary>
		Stream GetStream ();

		/// <summary>
		/// Convenience to dump the contents of a HTTP response into a ByteBuffer. The
		/// response can only be read once, so while this API provides a way to read
		/// the contents of the result normally, it can only be done once.
		/// </summary>
		Task<ByteBuffer> GetByteBufferAsync (CancellationToken ct = default(CancellationToken));

		/// <summary>
		/// Convenience to dump the contents of a HTTP response into a String.
		/// </summary>
		Task<String> GetStringAsync ();

		/// <summary>
		/// Convenience to decode a result that is encoded as JSON.
		/// </summary>
		Task<JDictionary> GetJDictionaryAsync ();

		/// <summary>
		/// Convenience to decode a result that is encoded as JSON.
		/// </summary>
		Task<JList> GetJListAsync ();
	}
}

using System;

namespace Base
{
	/// <summary>
	/// HttpCache - A storage API to persist HTTP requests to avoid repeated
	/// requests to the same URL. This interface also provides for support for the
	/// ETag and max_age HTTP headers.
	/// </summary>
	/// <remarks>
	/// The HTTP caching API is an optional crutch that can be plugged into
	/// Base.Http which will do the right thing when caching requests locally.
	/// </remarks>
	public interface IHttpCache
	{
		bool TryGetCachedRequest (string url, out string etag, out ByteBuffer content);

		/// <summary>
		/// max_age is nullable so an entry can be stored without a max-age. etag is stored
		/// alongside content for later conditional requests.
		/// </summary>
		void PutCachedRequest (string url, string etag, TimeSpan? max_age, ByteBuffer content);
	}
}

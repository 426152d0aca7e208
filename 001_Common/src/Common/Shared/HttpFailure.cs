using System;

namespace Base
{
	/// <summary>
	/// Statically registered to all new HttpClient objects, to report HTTP
	/// failures into a generic event.
	/// </summary>
	public static class HttpFailure
	{
		public delegate void RequestFailureDelegate(string url, System.Exception e);

		/// <summary>
		/// Report HTTP failures and exceptions. For anything that interacts
		/// with web services, this type of activity logging can be very useful.
		/// </summary>
		public static event RequestFailureDelegate RequestFailure;

		/// <summary>
		/// The delegate is copied to a local so an unsubscribe between the null check and the call
		/// can't null it. A throwing handler is logged, not rethrown, and it stops any later
		/// subscribers in the invocation list.
		/// </summary>
		public static void Notify (string url, Exception e)
		{
			try {
				RequestFailureDelegate handler = RequestFailure;
				if (handler != null)
					handler (url, e);
			} catch (Exception e2) {
				Log.WriteException ("http failure", e2);
			}
		}
	}
}

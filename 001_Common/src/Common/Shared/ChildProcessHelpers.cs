using System;
using Base;

namespace Base
{
	public class NullProcessReaper:IProcessReaper
	{
		private class _Disposable:IDisposable
		{

			public void Dispose ()
			{
			}
		}

		/// <summary>
		/// Returns a fresh no-op IDisposable, so disposing it never cancels anything.
		/// </summary>
		public IDisposable ReapProcess (int parentpid, int childpid)
		{
			// We don't actually care about parentpid here.  We just assume that the caller is the parent
			// process.
			return new _Disposable ();
		}
	}
}

using System;
using System.Threading;
using System.Threading.Tasks;

namespace Eldelin
{
	/// <summary>Timers for the calling thread's work; they fire on a pool thread, so the calling thread may block.</summary>
	public class CallingThread
	{
		[ThreadStatic] private static CallingThread _current;

		public static CallingThread Current { get { return _current ?? (_current = new CallingThread()); } }

		/// <summary>Runs action once after ms milliseconds; name labels it in the log if it throws.</summary>
		public void AddOneShotTimer(int ms, Action action, string name)
		{
			Task.Delay(ms).ContinueWith(t => {
				try {
					action();
				} catch (Exception e) {
					Base.Log.WriteException("[CallingThread] timer " + (name ?? "") + " failed", e);
				}
			});
		}
	}
}

using System;
using System.Diagnostics;
using System.Threading;

namespace Eldelin
{
	/// <summary>
	/// Raises DidWake after the machine wakes from sleep: the monotonic clock stops during sleep,
	/// so wall-clock time then jumps ahead of it.
	/// </summary>
	public class SystemNotification
	{
		public static SystemNotification Instance { get; } = new SystemNotification();

		public event Action DidWake;

		private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(2);
		private static readonly TimeSpan SleepThreshold = TimeSpan.FromSeconds(5);

		private SystemNotification()
		{
			new Thread(Watch) { IsBackground = true, Name = "SystemNotification" }.Start();
		}

		private void Watch()
		{
			DateTime wall = DateTime.UtcNow;
			Stopwatch mono = Stopwatch.StartNew();
			while (true) {
				Thread.Sleep(CheckInterval);
				TimeSpan slept = (DateTime.UtcNow - wall) - mono.Elapsed;
				wall = DateTime.UtcNow;
				mono.Restart();
				if (slept > SleepThreshold) {
					Debug.WriteTrace("[SystemNotification] woke after {0:0} s asleep", slept.TotalSeconds);
					DidWake?.Invoke();
				}
			}
		}
	}
}

// Stand-in for the ThrottleDebounce package (not served by the NuGet feed here): only the
// Debounce call that FileSystemWatcherHandler makes.
using System;
using System.Threading;

namespace ThrottleDebounce
{
	public sealed class Debouncer
	{
		private readonly Timer _timer;
		private readonly TimeSpan _wait;

		private Debouncer(Action action, TimeSpan wait)
		{
			_wait = wait;
			_timer = new Timer(_ => action(), null, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Each Invoke of the result restarts the wait; the action runs once the wait passes with no new Invoke.
		/// </summary>
		public static Debouncer Debounce(Action action, TimeSpan wait) => new Debouncer(action, wait);

		public void Invoke() => _timer.Change(_wait, Timeout.InfiniteTimeSpan);
	}
}

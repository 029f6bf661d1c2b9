using System;
using System.Threading;
using CommonExtensions;

namespace CT
{
	/// <summary>Utilities for clock callbacks.</summary>
	public static class Clock
	{
		static Timer hourchime = null;
		static OneShotEvent hourtasks = new OneShotEvent();

		/// <summary>Use this to do some things that need to be done at the start of every hour.  Actions will be run on a Worker Thread.</summary>
		public static void OnTheHour(Action a)
		{
			if (a == null) return;
			// Timer construction is raced through CompareExchange rather than a lock, so only one
			// timer is ever installed.
			if (hourchime == null)
			{
				Timer t = new Timer(HourChime);
				if (Interlocked.CompareExchange<Timer>(ref hourchime, t, null) == null)
				{
					HourChime(null);
				}
				else
					t.Dispose();
			}
			lock (hourtasks)
				hourtasks.AddFast(a);
		}

		static void HourChime(object ign)
		{
			hourtasks.FireFast();
			DateTime now = DateTime.Now;
			// Sets the timer to the next whole local hour, for example 10:20 gives a 40-minute
			// delay, and then repeats every hour.
			TimeSpan firstintv = now.Date.AddHours(now.Hour + 1) - now;
			hourchime.Change(firstintv, new TimeSpan(1, 0, 0));
		}
	}
}

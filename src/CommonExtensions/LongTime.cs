/*
 * Converts between DateTime and whole seconds since the Unix epoch.
 */
using System;

namespace CommonExtensions
{
	using Math = System.Math;
	public static class LongTime
	{
		/// <summary>
		/// UTC epoch shared by both directions, so FromLong(ToLongTime(dt)) returns dt as UTC, to
		/// the second.
		/// </summary>
		internal static DateTime Baseline = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static long ToLongTime(this DateTime dt)
		{
			dt = dt.ToUniversalTime();
			var ts = dt - Baseline;
			// Half seconds round away from zero, so 00:00:01.5 UTC becomes 2.
			var total = Math.Round(ts.TotalSeconds, MidpointRounding.AwayFromZero);
			// Times before the epoch give -1.
			if (total > Convert.ToDouble(long.MaxValue) || total < 0) return -1;
			return Convert.ToInt64(total);
		}

		public static DateTime FromLong(this long l)
		{
			if (l < 0) return DateTime.MinValue;     // easier to deal with than -1 returned for convenience
			return Baseline.AddSeconds(l);
		}
	}
}

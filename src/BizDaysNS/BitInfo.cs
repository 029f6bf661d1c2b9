/*
 * Answers day counts and offsets from a bit array indexed by days since start, where a set bit
 * marks a non-business day. Each query returns a stored failure first, an Exception for dates
 * outside start..end or past the bits, and otherwise the value, so callers test the result's type.
 */
using System;
using System.Collections;
using System.Linq;
using CT;
using BriveRex;



namespace BizDaysNS
{
	using Math = System.Math;
	public class BitInfo
	{
		public BitArray mybits;
		public Exception failed;
		public DateTime start;  // In the first case, as stored, the start and end date combine
		public DateTime end; // to give a date range. However, we will also use this class to manage cases where the bits
							 // are explicitly provided as part of the DOScript program.

		public bool Loaded { get; protected set; } = false;
		/// <summary>
		/// Whole days rounded down: 1.5 gives 1, -0.5 gives -1.
		/// </summary>
		public static int DayDex(DateTime a, DateTime b)
		{
			return Convert.ToInt32(Math.Floor((b - a).TotalDays)); // days
		}

		public object DaysBetween(DateTime a, DateTime b)
		{
			if (failed != null) return failed;
			int da, db;
			if (a > b) { var x = a; a = b; b = x; }
			if (a < start || a > end) return new Exception("Start date out of range");
			if (b < start || b > end) return new Exception("End date out of range");
			da = DayDex(start, a);
			db = DayDex(start, b);
			if (db >= mybits.Length) return new Exception("Insufficient data available");
			db -= da;
			// Counts business days from a inclusive to b exclusive; with weekend bits 0000011
			// repeating from a Monday, Monday to the next Monday gives 5.
			return mybits.OfType<bool>().Skip(da).Take(db).Count(d => !d);
		}

		public object IsBusinessDay(DateTime a)
		{
			if (failed != null) return failed;
			if (a < start || a > end) return new Exception("Date out of range");
			int dx = DayDex(start, a);
			if (dx >= mybits.Length) return new Exception("Insufficient data available");
			return !mybits[dx];
		}

		public object DaysLater(DateTime a, int delta)
		{
			if (failed != null) return failed;
			if (a < start || a > end) return new Exception("Date out of range");
			int dx = DayDex(start, a);
			// Each pass counts business days in the next delta days, jumps past them and keeps the
			// shortfall: Thursday (index 3) plus 3 counts Thu–Sat as 2, then Sunday as 0, then
			// Monday as 1, ending on Tuesday.
			while (delta > 0 && dx + delta < mybits.Length)
			{
				var nb = mybits.OfType<bool>().Skip(dx).Take(delta).Count(b => !b);
				dx = dx + delta;
				delta = delta - nb;
			}
			if (delta > 0)
				return new Exception("Insufficient data available");
			var dt = start.AddDays(dx); // This is a yyyy-mm-dd start datetime (with any hours, miuntes) much be midnight
			for (;;)
			{
				var rb = IsBusinessDay(dt);
				if (rb is Exception) return rb;
				if (rb is bool && (bool)rb) return midday(dt);
				dt = dt.AddDays(1);
			}
		}

		/// <summary>
		/// Keeps the time when the hour is 10 to 12, else uses noon of that date.
		/// </summary>
		internal DateTime midday(DateTime d) => d.Hour <= 12 && d.Hour > 9 ? d : new DateTime(d.Year, d.Month, d.Day, 12, 0, 0);

		public object DaysEarlier(DateTime a, int delta)
		{
			if (failed != null) return failed;
			if (a < start || a > end) return new Exception("Date out of range");
			int dx = DayDex(start, a);
			// Windows end just before dx, so the start day itself is not counted: Monday back 1
			// skips Sunday and Saturday and lands on Friday.
			while (delta > 0 && dx - delta >= 0)
			{
				var nb = mybits.OfType<bool>().Skip(dx - delta).Take(delta).Count(b => !b);
				dx = dx - delta;
				delta = delta - nb;
			}
			if (delta > 0)
				return new Exception("Insufficient data available");
			var dt = start.AddDays(dx);
			for (;;)
			{
				var rb = IsBusinessDay(dt);
				if (rb is Exception) return rb;
				if (rb is bool && (bool)rb) return midday(dt);
				dt = dt.AddDays(-1);
			}
		}
	}
}

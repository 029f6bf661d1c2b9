using System;
using CT;

namespace BriveRex
{
	using Math = System.Math;
	/// <summary>
	/// The calendar used when no company calendar answers: Monday to Friday are business days,
	/// with no holidays. Counting follows BitInfo: from a inclusive to b exclusive, by date.
	/// </summary>
	public class NoCalendar : IBizCalendar
	{
		public static readonly NoCalendar Calendar = new NoCalendar();

		public bool IsBizDay(IHandle onch, DateTime d)
		{
			return d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday;
		}
		/// <summary>
		/// Negative when b is before a.
		/// </summary>
		public int BizDaysBetween(IHandle onch, DateTime a, DateTime b)
		{
			if (b.Date < a.Date) return -BizDaysBetween(onch, b, a);
			int n = 0;
			for (DateTime d = a.Date; d < b.Date; d = d.AddDays(1))
				if (IsBizDay(onch, d)) n++;
			return n;
		}
		/// <summary>
		/// Like BitInfo.DaysLater/DaysEarlier: passes the given number of business days (a counted
		/// first) and lands on the first business day from there, keeping a's time of day.
		/// </summary>
		public DateTime AddBizDays(IHandle onch, DateTime a, int days)
		{
			int step = days < 0 ? -1 : 1;
			int left = Math.Abs(days);
			DateTime d = a;
			if (step < 0) d = d.AddDays(-1);
			while (left > 0) {
				if (IsBizDay(onch, d)) left--;
				d = d.AddDays(step);
			}
			if (step < 0) d = d.AddDays(1);
			while (!IsBizDay(onch, d)) d = d.AddDays(step);
			return d;
		}
	}
}

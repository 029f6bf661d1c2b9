// 009_ExtendedDataSpace jobs that build so far: the root solver behind MathLib "Root" and the
// business-day calendars.
using System;
using System.Linq;
using BelroRel;
using BizDays;
using Xunit;

namespace MelneFen.Tests
{
	public class DataSpaceTests
	{
		// MathLib "Root": C0 + v^(U+1) * (c0 + c1 v + ...) = 0 for the discount factor v; a level
		// payment loan is -amount + payment * (v + v^2 + ... + v^n).
		[Fact]
		public void RootFindsTheRateOfALevelPaymentLoan()
		{
			var poly = new roots.DecimalPoly { C0 = -100000M, U = 0 };
			poly.coeffs.AddRange(Enumerable.Repeat(599.55M, 360));
			decimal v = roots.Method.FindRootZeroOne(poly.F);
			Assert.InRange(1M / v - 1M, 0.00499M, 0.00501M);
		}

		[Fact]
		public void RootGivesZeroWhenNoRateFits()
		{
			// payments that never repay the amount: no sign change between 0 and 1
			var poly = new roots.DecimalPoly { C0 = -100000M, U = 0 };
			poly.coeffs.AddRange(Enumerable.Repeat(100M, 12));
			Assert.Equal(0M, roots.Method.FindRootZeroOne(poly.F));
		}

		// Without a company the calendar falls back to weekdays only.
		[Fact]
		public void CompanyCalendarWithoutACompanyCountsWeekdays()
		{
			var cal = new CompanyCalendar(a => null);
			var fri = new DateTime(2024, 3, 1, 10, 0, 0);
			var mon = new DateTime(2024, 3, 4, 10, 0, 0);
			Assert.Equal(1, cal.BizDaysBetween(null, fri, mon));
			Assert.Equal(-1, cal.BizDaysBetween(null, mon, fri));
			Assert.Equal(mon, cal.AddBizDays(null, fri, 1));
			Assert.Equal(fri, cal.AddBizDays(null, mon, -1));
			Assert.True(cal.IsBizDay(null, fri.AddDays(1)));
		}

		[Fact]
		public void BusinessDaysWithoutACompanyIsAnError()
		{
			var r = Manager.BusinessDaysBetween(null, "", DateTime.Today, DateTime.Today.AddDays(3));
			Assert.IsType<Exception>(r);
		}
	}
}

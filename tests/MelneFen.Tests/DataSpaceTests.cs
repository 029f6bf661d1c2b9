// 009_ExtendedDataSpace jobs: the folder database, scripts over a folder, LocalHost temp files, the root
// solver behind MathLib "Root" and the business-day calendars.
using System;
using System.Linq;
using BelroRel;
using BizDays;
using BriveRex;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	[Collection("ServicePath")] // the dictionary lookups stand in the process repository
	public class DataSpaceTests
	{
		// A folder dictionary: the main folder type is the one type derived from 51.$$.
		const string FolderDict =
			"<?xml version='1.0'?><datadictionary>" +
			"<section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/><q id='40' description='Type' type='C' length='20'/></t>" +
			"<t id='2' description='Root'/><t id='51' description='Folder'/></section>" +
			"<section ext='AB' description='Loans'>" +
			"<t id='1' description='Loan'><inherit id='51' ext='$$'/>" +
			"<q id='1' description='Amount' type='$' length='12' precision='2'/>" +
			"<q id='2' description='Name' type='C' length='40'/>" +
			"<q id='3' description='Closing' type='D'/></t></section></datadictionary>";

		static NORBELORFactory Factory()
		{
			var p = new Platform("eds");
			p.LoadXml(FolderDict);
			// the lookups as CTPlatform.DictManager installs them; the data core's resolver asks the process
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
			var r = new Repository();
			r.SetValue("TargetInfo", r);
			r.SetValue("Platform", p);
			return new NORBELORFactory { Session = r };
		}

		// Job 1: a new folder takes values on its dictionary's paths, and its xml loads back into the same values.
		[Fact]
		public void FolderDatabaseKeepsValuesThroughItsXml()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			Assert.Same(db, db.SetValueOf("AB1", 250000.5M));
			db.SetValueOf("AB2", "Ann Lee");
			db.SetValueOf("AB3", new DateTime(2024, 5, 1));
			Assert.Equal(250000.5M, Convert.ToDecimal(db.GetValueOf("AB1")));
			var xml = f.Container.AsXml(false);
			Assert.NotNull(xml);
			var g = Factory();
			g.LoadXml(xml, NORBELORFactory.LoadFlags.LoadNormal);
			var db2 = g.Container.MainFolder;
			Assert.Equal(f.UUID, g.UUID);
			Assert.Equal(250000.5M, Convert.ToDecimal(db2.GetValueOf("AB1")));
			Assert.Equal("Ann Lee", Convert.ToString(db2.GetValueOf("AB2")));
			Assert.Equal(new DateTime(2024, 5, 1), Convert.ToDateTime(db2.GetValueOf("AB3")).Date);
		}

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

		// Job 2: a script over a folder: variables, a loop, a condition, a folder value and built-ins.
		[Fact]
		public void ScriptRunsOverAFolder()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB2", "Ann Lee");
			var r = DoScript.Environment.RunScript(null, db,
				"n = 0 s = \"\"\n while LessThan(n 3) { n = Add(n 1) s = s + n }\n" +
				"if Equal(GetV(\"AB2\") \"Ann Lee\") Return(Concat(s \"-\" MakeUpper(\"ok\")))");
			Assert.Equal("123-OK", r);
			Assert.StartsWith("Undefined function: NoSuch", DoScript.Environment.RunScript(null, db, "n = NoSuch(1)"));
		}

		// Job 8: a temp file written for a guid is found again; the cleaner leaves a new one alone.
		[Fact]
		public void LocalHostWritesAndFindsTempFiles()
		{
			var g = Guid.NewGuid();
			var path = DoScript.LocalHost.CreateLocalUri(new byte[] { 65, 66 }, ".txt", g, true);
			Assert.EndsWith("dynamicdata", System.IO.Path.GetDirectoryName(path.Replace('\\', '/')));
			Assert.EndsWith(g.ToString("N").ToUpper() + ".TXT", DoScript.LocalHost.PeekLocalUri(g, true));
			Assert.True(DoScript.LocalHost._CleanFiles());
			Assert.Equal("AB", System.IO.File.ReadAllText(path));
			System.IO.File.Delete(path);
			Assert.Null(DoScript.LocalHost.PeekLocalUri(g, true));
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

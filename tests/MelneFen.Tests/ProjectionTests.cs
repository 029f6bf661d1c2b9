// 009 ExtendedDataSpace: SpecialProjection.CallProjection runs a projection engine over a folder's loan data or escrow
// items, and a write through the stick: data space makes the folder's Issue Data record it names.
using System;
using System.Linq;
using System.Threading;
using BelroRel;
using BriveRex;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	[Collection("ServicePath")] // the dictionary lookups stand in the process repository
	public class ProjectionTests
	{
		const string Sys =
			"<?xml version='1.0'?><datadictionary>" +
			"<section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/><q id='40' description='Type' type='C' length='20'/></t>" +
			"<t id='2' description='Root'/><t id='51' description='Folder'/>" +
			"<t id='152' description='Issue Data'><q id='147' description='Issue' type='C' length='32'/><q id='150' description='Kind' type='C' length='20'/>" +
			"<q id='151' description='Attached to' type='T'><tags id='51' ext='$$'/></q></t></section>" +
			"<section ext='RT' description='Run time'><t id='1' description='Note'><q id='1' description='Ref' type='C' length='20'/><q id='153' description='Comment' type='C' length='80'/></t></section>";

		// A loan folder with the fields MortState reads; the rows (554.CT) tag the projection's header (555.CT) through CT8162.
		const string LoanDict = Sys +
			"<section ext='CT' description='Loan'>" +
			"<t id='1' description='Loan'><inherit id='51' ext='$$'/><q id='1' description='Ref' type='C' length='20'/><q id='90' description='Amount' type='$' length='12' precision='2'/>" +
			"<q id='91' description='Rate' type='%' length='8' precision='4'/><q id='92' description='Per year' type='#' length='3'/>" +
			"<q id='94' description='Term' type='#' length='4'/><q id='95' description='Payment' type='$' length='12' precision='2'/><q id='702' description='First payment' type='D'/>" +
			"<q id='8343' description='Escrow from' type='D'/></t>" +
			"<t id='555' description='Projection'/>" +
			"<t id='554' description='Row'><q id='8162' description='Projection' type='T'><tags id='555' ext='CT'/></q><q id='8155' description='Interest' type='$' length='12' precision='2'/><q id='8160' description='Balance' type='$' length='12' precision='2'/></t>" +
			"<t id='312' description='Escrow'><q id='3090' description='Loan' type='T'><tags id='1' ext='CT'/></q><q id='3501' description='Impound' type='$' length='12' precision='2'/>" +
			"<q id='3980' description='Disbursement' type='$' length='12' precision='2'/><q id='14666' description='Disbursed in' type='D'/></t></section></datadictionary>";

		static CTDataProviderBase NewLoan()
		{
			var p = new Platform("loan");
			p.LoadXml(LoanDict);
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
			var r = new Repository();
			r.SetValue("TargetInfo", r);
			r.SetValue("Platform", p);
			var f = new NORBELORFactory { Session = r };
			Assert.True(f.New());
			return f.Container.MainFolder;
		}

		[Fact]
		public void MortEngineProjectsTheLoanSchedule()
		{
			var db = NewLoan();
			db.SetValueOf("CT90", 100000M);
			db.SetValueOf("CT91", 6M);
			db.SetValueOf("CT92", 12M);
			db.SetValueOf("CT94", 360M);
			db.SetValueOf("CT95", 599.55M);
			db.SetValueOf("CT702", new DateTime(2025, 2, 1));
			// the engine computes in the background; a script's handle waits for the settled value
			var top = new SyncEval<object>(h => new DoScript.Environment { Context = db, Allhandles = h }.EvaluateScript("Return(CallProjection(\"MortEngine\"))", 'o'))
				.Provide(TimeSpan.FromSeconds(10)) as CTDataProviderBase;
			Assert.NotNull(top);
			var first = top.ConvertToList(top.GetValueOf("*CT8162")).First();
			// 100,000 at 6%/12 = 0.5% a month: 500.00 interest, 99.55 principal, 99,900.45 left
			Assert.Equal(500M, Convert.ToDecimal(first.GetValueOf("CT8155")));
			Assert.Equal(99900.45M, Convert.ToDecimal(first.GetValueOf("CT8160")));
		}

		// An ARM in history mode: the start rate 4 (index 3 + margin 2, less 1) moves with the first historical
		// index, 3.5, to 4.5; the change, 0.5, is the discount.
		[Fact]
		public void HistoricalAdjustMovesTheStartRateWithTheIndex()
		{
			var arm = new Mort.ArmInfo { hppy = 12, Index = 3M, Margin = 2M };
			arm.HistoryIndex.Add(new Mort.DecimalDate { d = 3.5M });
			var begin = new Sim.XDate(0);
			decimal rate = 4M;
			Assert.Equal(0.5M, arm.HistoricalAdjust(ref begin, ref rate));
			Assert.Equal(4.5M, rate);
		}

		// A rate change to the rate already in force (no US rule) leaves the annual rate as it was.
		[Fact]
		public void APeriodicRateSetAgainKeepsTheAnnualRate()
		{
			var state = new Mort.MortState { FPPY = 12 };
			state.SetPeriodicRate(0.5M);
			var annual = state.yearlyRate;
			state.SetPeriodicRate(0.5M);
			Assert.Equal(annual, state.yearlyRate);
			Assert.Equal(0.005M, state.rate);
		}

		// The escrow engine lists the folder's escrow items (312.CT on CT3090) through a formula computed in the
		// background, so a folder's first projection reads that list unsettled: the settled read must wait for it.
		[Fact]
		public void EscrowEngineWaitsForTheEscrowItems()
		{
			var wasmain = TrackedJob.IsInMainThread;
			var ui = Thread.CurrentThread;
			TrackedJob.IsInMainThread = () => Thread.CurrentThread == ui; // as the WPF dispatcher answers it: else a folder's SetAccessedDate
			// (left by earlier classes) requeues itself for good on the pool and starves the projection's job
			try
			{
				for (int k = 0; k < 8; k++) // a new folder each pass: the empty read lost or won a race with the list's computation
				{
					var db = NewLoan();
					db.SetValueOf("CT92", 12M);
					db.SetValueOf("CT8343", new DateTime(2025, 2, 1));
					var tax = db.MyContainer.CreateOne(db.LookupTran("312.CT"));
					tax.SetValueOf("CT3501", 200M);
					tax.SetValueOf("CT3980", 2400M);
					tax.SetValueOf("CT14666", new DateTime(2025, 11, 1));
					tax.SetValueOf("CT3090", db);
					var top = new SyncEval<object>(h => new DoScript.Environment { Context = db, Allhandles = h }.EvaluateScript("Return(CallProjection(\"EscrowEngine\" this))", 'o'))
						.Provide(TimeSpan.FromSeconds(20)) as Escrow.EscrowTop;
					Assert.Equal(12, top.Events.Count); // 200 impounded each month from February
					Assert.Equal(-400M, top.LowestBalance); // ten impounds less the 2,400 paid in November
				}
			}
			finally { TrackedJob.IsInMainThread = wasmain; }
		}

		// CT8032 counts the disbursements a year: twelve (monthly) steps one month, one (yearly) twelve.
		[Fact]
		public void EscrowRegularScheduleStepsTwelveOverTheCount()
		{
			var y = new Escrow.YCalendar(new DateTime(2025, 3, 10));
			int day;
			Assert.Equal(1, new Escrow.EscrowDef { irregular = 12 }.ToNextDisbursement(y, true, out day));
			Assert.Equal(12, new Escrow.EscrowDef { irregular = 1 }.ToNextDisbursement(y, true, out day));
		}

		// stick:<uuid>.comment writes *$$151[$$150='Issue Data'][$$147=uuid][position()='0']/RT153: the record is made on the way.
		[Fact]
		public void StickWriteMakesTheIssueDataRecord()
		{
			var db = NewLoan();
			var g = Guid.NewGuid();
			Assert.IsNotType<Exception>(db.SetValueOf("stick:" + g + ".comment", "hi"));
			Assert.Equal("hi", db.GetValueOf("stick:" + g + ".comment"));
			Assert.IsType<Exception>(db.SetValueOf("*$$151[$$147='x']/RT153", "no", SetFlags.NoAutoCreate));
		}
	}
}

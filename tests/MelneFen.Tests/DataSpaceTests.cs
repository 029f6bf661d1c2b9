// 009 ExtendedDataSpace jobs: the folder database, scripts over a folder, LocalHost temp files, the root
// solver behind MathLib "Root" and the business-day calendars.
using System;
using System.Linq;
using System.Xml.Linq;
using BelroRel;
using BizDays;
using BriveRex;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	[Collection("ServicePath")] // the dictionary lookups stand in the process repository
	public class DataSpaceTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public DataSpaceTests(LocalServerFixture f) { fx = f; Values.EditPoint.ServicePath = f.Server.ServicePath; }

		// A folder dictionary: the main folder type is the one type derived from 51.$$.
		const string FolderDict =
			"<?xml version='1.0'?><datadictionary>" +
			"<section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/><q id='40' description='Type' type='C' length='20'/></t>" +
			"<t id='2' description='Root'/><t id='51' description='Folder'/>" +
			"<t id='152' description='Issue Data'><q id='147' description='Issue' type='C' length='32'/><q id='150' description='Kind' type='C' length='20'/>" +
			"<q id='151' description='Attached to' type='T'><tags id='51' ext='$$'/></q><q id='149' description='Form' type='C' length='10'/><q id='153' description='Data' type='x'/></t></section>" +
			"<section ext='RT' description='Issues'><t id='1' description='Note'><inherit id='152' ext='$$'/><q id='153' description='Comment' type='C' length='80'/></t></section>" +
			"<section ext='AB' description='Loans'>" +
			"<t id='1' description='Loan'><inherit id='51' ext='$$'/>" +
			"<q id='1' description='Amount' type='$' length='12' precision='2'/>" +
			"<q id='2' description='Name' type='C' length='40'/>" +
			"<q id='3' description='Closing' type='D'/><q id='4' description='Borrowers' type='T'><tags id='2' ext='AB'/></q><q id='6' description='Debts' type='T'><tags id='1' ext='CT'/></q></t>" +
			"<t id='2' description='Borrower'><q id='5' description='First' type='C' length='40'/></t></section>" +
			"<section ext='CT' description='Credit'><t id='1' description='Liability'><q id='1' description='Ref' type='C' length='20'/>" +
			"<q id='4101' description='Debt type' type='C' length='40'/><q id='491' description='Balance' type='$' length='12' precision='2'/></t>" +
			"<t id='2' description='Credit record'><q id='14406' description='Report' type='x'/><q id='7396' description='Lines' type='T'><tags id='2' ext='AB'/></q></t></section></datadictionary>";

		internal static T Until<T>(Func<T> f, Func<T, bool> done)
		{
			var v = f();
			for (int i = 0; i < 100 && !done(v); i++) { System.Threading.Thread.Sleep(50); v = f(); }
			return v;
		}

		internal static NORBELORFactory Factory(string dict = FolderDict)
		{
			var p = new Platform("eds");
			p.LoadXml(dict);
			// the lookups as CTPlatform.DictManager installs them; the data core's resolver asks the process
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
			var r = new Repository();
			r.SetValue("TargetInfo", r);
			r.SetValue("Platform", p);
			return new NORBELORFactory { Session = r };
		}

		// A new folder takes values on its dictionary's paths, and its xml loads back into the same values.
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

		// A folder's xml node replaced by one whose name another child of its parent already has is refused,
		// and the node it was to replace stays in place.
		[Fact]
		public void ReplacingANodeByATakenNameKeepsTheOldNode()
		{
			var parent = new XElement("folder", new XElement("a", "1"), new XElement("b", "2"));
			var node = new Norbelor.ElemAttr(parent.Element("a"));
			Assert.ThrowsAny<Exception>(() => node.ReplaceWith(new Norbelor.ElemAttr(new XElement("b", "3"))));
			Assert.Equal("<folder><a>1</a><b>2</b></folder>", parent.ToString(SaveOptions.DisableFormatting));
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

		// A script over a folder: variables, a loop, a condition, a folder value and built-ins.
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

		// RequestWeb takes only an absolute web address: a relative one is the script's error, not a throw.
		[Fact]
		public void RequestWebRefusesARelativeAddress()
		{
			var f = Factory();
			Assert.True(f.New());
			Assert.Equal("arg1 must be an absolute web-based address", DoScript.Environment.RunScript(null, f.Container.MainFolder, "Return(RequestWeb(\"no/such\"))"));
		}

		// A temp file written for a guid is found again; the cleaner leaves a new one alone.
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

		// The other built-in groups, and the script handler the folder registers.
		[Fact]
		public void BuiltInsAndTheScriptHandlerRunOverAFolder()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB2", "Ann Lee");
			Assert.Equal("Public 1000012345678901236 5493001KJTIIGC8Y1R12LOAN12337 yes LOAN123 ab", DoScript.Environment.RunScript(null, db,
				"<OnXMLBeginTag env=\"n\">acc = acc + arg1</OnXMLBeginTag> acc = \"\" ParseXML(\"<a><b x='1'/></a>\")\n" +
				"n = NameParse(\"John Q Public\") u = ULI(\"5493001KJTIIGC8Y1R12\" \"LOAN123\") d = DecodeULI(u)\n" +
				"Return(Concat(n.Last \" \" MERSCheckDigit(\"100001234567890123\") \" \" u \" \" d.Valid \" \" d.LoanNumber \" \" acc))"));
			Assert.Equal("xAnn Lee", db.Scripter.Execute("t", db, "Return(Concat(arg1 GetV(\"AB2\")))", "x"));
			Assert.IsType<Norbelor.ScriptManager>(Repository.InProcess.Get<IScriptHandler>("ScriptHandler"));
			new DoScript.BusinessRule(new Policy.BizRule { script = "SetValueOf(\"AB2\" Concat(\"Bo \" newvalue))", src = "t" }, db, db.MyResolver as Resolver, new Op[] { new StringOp("Lee") }).DoIt();
			Assert.Equal("Bo Lee", db.GetValueOf("AB2"));
		}

		// With the registration in place a script reads the data spaces of its folder.
		[Fact]
		public void ScriptsReadTheDataSpaces()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB2", "Ann Lee");
			db.SetValueOf("AB3", new DateTime(2024, 3, 5));
			f.Session.SetFunc<IMarkDirty, string>("LoginName", m => "ann@gmail.com");
			new ExtendedDataSpace.PresentationDS { SessionInfo = f.Session };
			// the user name is pulled in the background: read again until it has come
			Assert.Equal("Tue Mar 5, 2024|eds|1|v1|Ann Lee|ann@gmail.com", Until(() => DoScript.Environment.RunScript(null, db,
				"SetValueOf(\"shared:k\" \"v1\")\nReturn(Concat(GetV(\"datestring:AB3\") \"|\" GetV(\"session:Target\") \"|\" GetV(\"settable:AB2\") \"|\" " +
				"GetV(\"shared:k\") \"|\" GetV(\"folderDS:AB2\") \"|\" GetV(\"presentationDS:UserName\")))"), r => !r.EndsWith("|")));
			Assert.Equal("Unknown namespace: 'nosuch'", DoScript.Environment.RunScript(null, db, "Return(GetV(\"nosuch:AB2\"))"));
		}

		// The other data spaces: list: (the target's lists.xml through the session's ScopedListResolver,
		// the company its owner; B is stored and offered, so not deprecated), profile: (the focus settings
		// of a CompanyFocusSource on the session, as Setup makes one) and stick: (a folder's Issue Data record).
		[Fact]
		public void ScriptsReadTheListProfileAndStickDataSpaces()
		{
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(fx.Root, "eds"));
			new XElement("lists", new XElement("list", new XAttribute("path", "AB2"), new XElement("item", new XAttribute("key", "A")), new XElement("item", new XAttribute("key", "B"))))
				.Save(System.IO.Path.Combine(fx.Root, "eds", "lists.xml"));
			new XElement("focussettings", new XElement("focus", new XAttribute("setting", "Verb"), new XAttribute("profileposition", "1"), new XAttribute("path", "AB2")))
				.Save(System.IO.Path.Combine(fx.Root, "eds", "focussettings.xml"));
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB2", "B");
			var owner = new User(12, XElement.Parse("<user username='acme'/>"), null);
			f.Session.SetGenerator<User>("OwnerObject", m => owner);
			f.Session.SetValue("Target", "eds"); // as Setup gives its session the target
			var was = System.Net.WebRequest.DefaultWebProxy;
			System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://" + fx.Server.ServicePath, true); // static.example
			try
			{
				new CompanyFocusSource { Session = f.Session };
				Assert.Equal("AB2|no|B|AB2", Until(() => DoScript.Environment.RunScript(null, db,
					"Return(Concat(GetV(\"list:AB2.Path\") \"|\" GetV(\"list:AB2.Deprecated\") \"|\" GetV(\"profile:Verb\") \"|\" GetV(\"profile:Verb-path\")))"), r => r.Contains("|no|") && !r.Contains("||")));
			}
			finally { System.Net.WebRequest.DefaultWebProxy = was; }
			var g = Guid.NewGuid();
			var note = f.Container.CreateOne(db.LookupTran("1.RT")); // an Issue Data record attached to the folder
			note.SetValueOf("$$150", "Issue Data");
			note.SetValueOf("$$147", g.ToString("N"));
			note.SetValueOf("RT153", "hi");
			note.SetValueOf("$$151", db);
			Assert.Equal("hi", DoScript.Environment.RunScript(null, db, "Return(GetV(\"stick:" + g + ".comment\"))"));
		}

		// Form data (forms:) and a sticky note (stick:) are written into an Issue Data record
		// of the folder, with a dictionary whose note type (1.RT, not persistable) inherits Issue Data.
		[Fact]
		public void FormAndStickyNoteDataAreWritten()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			var g = Guid.NewGuid();
			Assert.IsNotType<Exception>(db.SetValueOf("forms:12/1/3", "Yes"));
			Assert.IsNotType<Exception>(db.SetValueOf("stick:" + g + ".comment", "hi"));
			Assert.Equal("Yes", db.GetValueOf("forms:12/1/3"));
			Assert.Equal("hi", db.GetValueOf("stick:" + g + ".comment"));
		}

		// A record of the folder asks the form list (forms:Direct) of the main folder, with the whole command.
		[Fact]
		public void ARecordAsksTheMainFoldersFormListWithTheWholeCommand()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("forms:1/1/startupform", "12");
			db.SetValueOf("forms:1/1/AddedForms", "14 15");
			var note = f.Container.CreateOne(db.LookupTran("1.RT"));
			Assert.Equal(14, note.GetValueOf("forms:Direct.nextafter(12).Number"));
		}

		// DataH's presets on a form (as DataHMonitor sets forms: keys) are judged per field: after
		// the user typed a, a blank preset clears the preset b and the preset c applies; a preset over a is refused.
		[Fact]
		public void FormPresetsAreRefusedOnlyOnTheFieldTheUserTyped()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			const SetFlags preset = SetFlags.EvalShortCircuitFailures | SetFlags.EvalOnFailure;
			db.SetMainValueOf("forms:14/1/b", "old", preset);
			db.SetMainValueOf("forms:14/1/a", "typed", SetFlags.DefaultNoSignals); // as the input's binding sets it

			db.SetMainValueOf("forms:14/1/b", "", preset);
			db.SetMainValueOf("forms:14/1/c", "new", preset);
			Assert.IsType<HumanScentException>(db.SetMainValueOf("forms:14/1/a", "preset", preset));
			Assert.Equal(new[] { "typed", "", "new" }, new[] { "a", "b", "c" }.Select(k => db.GetValueOf("forms:14/1/" + k)));
		}

		// The level payment of 100,000 over 360 periods at 0.5% a period; the average balance of a short loan.
		[Fact]
		public void PaymentAndAverageBalance()
		{
			Assert.Equal(599.55, System.Math.Round(SuperPayment.Generate.Payment(100000, 0, "360@0.5", "", null, 0, false, 0m), 2));
			// 200, then 200 + 2.00 - 101 = 101, then 101 + 1.01 - 101 = 1.01: (200 + 101 + 1.01) / 3
			Assert.Equal(100.67M, SuperPayment.Related.AvgBalance(200M, 101M, 0.01M, 2, false));
		}

		// SpecialProjection scans the assembly for its engines: under Mono (no WPF) the scan takes the loadable types.
		[Fact]
		public void CallProjectionScansTheEnginesUnderMono()
		{
			var f = Factory();
			Assert.True(f.New());
			Assert.Equal("", DoScript.Environment.RunScript(null, f.Container.MainFolder, "Return(CallProjection(\"EscrowEngine\"))"));
		}

		// A <logical> document creates a loan with a linked borrower; a label nobody carries is refused.
		[Fact]
		public void ImporterCreatesLinkedRecords()
		{
			var f = Factory();
			Assert.True(f.New());
			var imp = new DataImport.Importer(f.Container.MainFolder);
			var r = imp.Import(XElement.Parse("<logical><clan><obj type='1.AB' label='l'><q id='AB2' v='Cy'/><q id='AB4' xref='b'/></obj>" +
				"<obj type='2.AB' label='b'><q id='AB5' v='Di'/></obj></clan></logical>"));
			var loan = Assert.IsAssignableFrom<System.Collections.Generic.List<CTDataProviderBase>>(r).Single();
			Assert.Equal("Cy", loan.GetValueOf("AB2"));
			Assert.Equal("Di", loan.ConvertToList(loan.GetValueOf("AB4")).Single().GetValueOf("AB5"));
			var bad = imp.Import(XElement.Parse("<logical><clan><obj type='1.AB' label='l'><q id='AB4' xref='nobody'/></obj></clan></logical>"));
			Assert.Equal("Unable to resolve a cross-reference to a label of 'nobody'", Assert.IsType<Exception>(bad).Message);
		}

		// A label list naming an obj of another clan links once every clan is made, not while its own clan is.
		[Fact]
		public void ImporterLinksALabelInAnotherClan()
		{
			var f = Factory();
			Assert.True(f.New());
			var r = new DataImport.Importer(f.Container.MainFolder).Import(XElement.Parse("<logical><clan><obj type='1.AB' label='l'><q id='AB2' v='Cy'/><q id='AB4' xref='b'/></obj></clan>" +
				"<clan><obj type='2.AB' label='b'><q id='AB5' v='Di'/></obj></clan></logical>"));
			var loan = Assert.IsAssignableFrom<System.Collections.Generic.List<CTDataProviderBase>>(r).First();
			Assert.Equal("Di", loan.ConvertToList(loan.GetValueOf("AB4")).Single().GetValueOf("AB5"));
		}

		// A template filled from a folder, and credit report liabilities read as data objects.
		[Fact]
		public void XodFillsATemplateAndMismoLiabilitiesReadAsData()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB2", "Ann Lee");
			var x = Xod.XodProcessor.Process(null, "<loan xmlns:d='doscript' name='@GetV(\"AB2\")'><d:if test='Return(\"yes\")'><ok/></d:if><d:if test='Return(\"no\")'><no/></d:if></loan>", db, true);
			Assert.Equal("<loan name=\"Ann Lee\"><ok /></loan>", x.ToString(SaveOptions.DisableFormatting));
			var rep = XElement.Parse("<RESPONSE><CREDIT_LIABILITY _AccountType='Revolving' _UnpaidBalanceAmount='1200.50'/><CREDIT_LIABILITY _UnpaidBalanceAmount='0'/></RESPONSE>");
			Mismo.Mapper.ReconstructReferences(db, "CT14406", new XmlOp(rep), s => null);
			var liab = rep.Elements().First().Annotation<Mismo.MismoWrapper>();
			Assert.Equal("Revolving Debt", liab.GetValueOf(null, "CT4101"));
			Assert.Equal(1200.50M, Convert.ToDecimal(liab.GetValueOf(null, "CT491")));
			Assert.Null(rep.Elements().Last().Annotation<Mismo.MismoWrapper>()); // no balance, no liability
		}

		// The folder's known contacts and the mail to the selected one.
		[Fact]
		public void EmailMonitorListsContactsAndBuildsTheBody()
		{
			var f = Factory();
			Assert.True(f.New());
			f.Session.SetFunc<IMarkDirty, string>("LoginName", m => "ann@gmail.com");
			new ExtendedDataSpace.PresentationDS { SessionInfo = f.Session };
			var mon = new CTData.EmailMonitor();
			mon.SetSession(f.Session);
			// the contacts are the user (presentationDS:UserName), the folder's creator and its email objects;
			// an unknown creator ("Creator unknown") is no address
			var all = Until(() => CoreTests.Settle(m => mon.pull_precurrent.Get(m)).ToList(), l => l.Any(k => k.Address == "ann@gmail.com"));
			Assert.Equal(new[] { "ann@gmail.com" }, all.Select(k => k.Address));
			var ann = all.Single();
			ann.Selected = true;
			Assert.Equal("ann@gmail.com", Until(() => mon.SendList, l => l == "ann@gmail.com"));
			Assert.StartsWith("----To----\r\nann@gmail.com\r\n----Subject----\r\nYour assistance is requested.", Until(() => mon.Body, b => b != null));
		}

		// The company calendar from the server (datahws2.aspx GetScopedData <company>.bizdays):
		// March 2024 with its weekends and Monday the 4th closed.
		[Fact]
		public void BusinessDaysFollowTheCompanyCalendar()
		{
			var start = new DateTime(2024, 3, 1);
			var bits = new System.Collections.BitArray(Enumerable.Range(0, 31).Select(i => start.AddDays(i)).Select(d => d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday || d.Day == 4).ToArray());
			var bytes = new byte[4];
			bits.CopyTo(bytes, 0);
			var set = new CT.Net.WebManager { Url = fx.Https("datahws2.aspx") };
			set.SetParam("method", "SetScopedData");
			set.AppendData("changeto=" + new XElement("bizdays", new XAttribute("target", "loan"), new XAttribute("company", "acme.bizdays"),
				new XAttribute("start", "2024-03-01"), new XAttribute("end", "2024-03-31"), Convert.ToBase64String(bytes)));
			set.FetchOrThrow();
			Assert.Equal(false, Until(() => Manager.IsBusinessDay(null, "acme", new DateTime(2024, 3, 4)), r => r is bool));
			Assert.Equal(true, Manager.IsBusinessDay(null, "acme", new DateTime(2024, 3, 5)));
			Assert.Equal(2, Manager.BusinessDaysBetween(null, "acme", new DateTime(2024, 3, 1), new DateTime(2024, 3, 6)));
			Assert.Equal(new DateTime(2024, 3, 6), ((DateTime)Manager.BusinessDayAfter(null, "acme", new DateTime(2024, 3, 1), 2)).Date);
			Assert.IsType<Exception>(Manager.IsBusinessDay(null, "acme", new DateTime(2024, 4, 1))); // out of range
		}

		// The totals of a folder as the target's reporting.xsd maps them.
		[Fact]
		public void TotalsGeneratorMapsFolderValues()
		{
			var f = Factory();
			Assert.True(f.New());
			f.Container.MainFolder.SetValueOf("AB1", 250000.5M);
			f.Container.MainFolder.SetValueOf("AB2", "Ann Lee");
			f.Session.SetValue("Target", "loan");
			System.IO.Directory.CreateDirectory(System.IO.Path.Combine(fx.Root, "loan"));
			XNamespace xs = "http://www.w3.org/2001/XMLSchema", m = "http://www.melnefen.net/corereporting.xsd";
			new XElement(xs + "schema", new XAttribute(XNamespace.Xmlns + "m", m),
				new XElement(xs + "attribute", new XAttribute("name", "Amount"), new XAttribute("type", "xs:decimal"), new XAttribute(m + "data", "AB1")),
				new XElement(xs + "attribute", new XAttribute("name", "Borrower"), new XAttribute(m + "data", "AB2")),
				new XElement(xs + "attribute", new XAttribute("name", "Closing"), new XAttribute("type", "xs:dateTime"), new XAttribute(m + "data", "AB3")))
				.Save(System.IO.Path.Combine(fx.Root, "loan", "reporting.xsd"));
			var was = System.Net.WebRequest.DefaultWebProxy;
			System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://" + fx.Server.ServicePath, true); // static.example
			XElement t;
			var gen = new Reporting.TotalsGenerator(f.Session);
			try { t = Until(() => gen.ReportData, x => x.Attribute("UUID") != null); }
			finally { System.Net.WebRequest.DefaultWebProxy = was; }
			Assert.Equal(f.UUID.ToString("N"), (string)t.Attribute("UUID"));
			Assert.Equal("250000.5", (string)t.Attribute("Amount"));
			Assert.Equal("Ann Lee", (string)t.Attribute("Borrower"));
			Assert.Null(t.Attribute("Closing")); // no date: left out
		}

		[Fact]
		public void BusinessDaysWithoutACompanyIsAnError()
		{
			var r = Manager.BusinessDaysBetween(null, "", DateTime.Today, DateTime.Today.AddDays(3));
			Assert.IsType<Exception>(r);
		}

		// A loan, first in the file, referring to its credit record's liability ("OB..mismo.L0") loads, and writable.
		[Fact]
		public void FolderLoadsALoanReferringToItsCreditRecordsLiability()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			var cr = f.Container.CreateOne(db.LookupTran("2.CT"));
			cr.SetValueOf("CT7396", f.Container.CreateOne(db.LookupTran("2.AB")));
			cr.SetValueOf("CT14406", new XmlOp(XElement.Parse("<RESPONSE><CREDIT_LIABILITY _AccountType='Revolving' _UnpaidBalanceAmount='1200.50'/></RESPONSE>")));
			db.SetValueOf("AB6", Mismo.Mapper.MapOne(cr, 0));
			var g = Factory();
			g.LoadXml(f.Container.AsXml(false), NORBELORFactory.LoadFlags.LoadNormal);
			Assert.False(g.Container.IsReadOnly);
			var liab = g.Container.MainFolder.ConvertToList(g.Container.MainFolder.GetValueOf("AB6")).Single();
			Assert.Equal(1200.50M, Convert.ToDecimal(liab.GetValueOf("CT491")));
		}

		// The new-folder label asker (AgentView) asks for the name the folder proposes: none without CT13391.
		[Fact]
		public void FolderNameIsEmptyWithoutTheNameField()
		{
			var f = Factory();
			Assert.True(f.New());
			Assert.Equal("", f.UseFolderName(null, f.Container.MainFolder, true));
		}

		// A record matched by its search value ('s') takes the value flagged 'm'; nothing new is made.
		[Fact]
		public void ImporterChangesTheMatchedRecord()
		{
			var f = Factory();
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB2", "Ann Lee");
			db.SetValueOf("AB1", 250000M);
			var r = new DataImport.Importer(db).Import(XElement.Parse("<logical><clan><obj type='1.AB' label='l'><q id='AB2' v='Ann Lee' flag='s'/><q id='AB1' v='300000' flag='m'/></obj></clan></logical>"));
			Assert.Same(db, Assert.IsAssignableFrom<System.Collections.Generic.List<CTDataProviderBase>>(r).Single());
			Assert.Equal(300000M, Convert.ToDecimal(db.GetValueOf("AB1")));
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BelroRel;
using BriveRex;
using CommonExtensions;
using CT;
using CTData;
using DoScript;
using ExtendedDataSpace;
using TorraVio;
using Xunit;

namespace MelneFen.Tests
{
	public class DataProviderTests
	{
		[Fact]
		public void FormsReferenceIsBoundToItsFormAndPageAndReadsBack()
		{
			// Walker rebinds "forms:a" inside form 12, page 3; a full reference stays as written.
			var bound = new FormPageOrd("a", 12, 3, "x");
			Assert.Equal("12/3/a", bound.ToString());
			Assert.True(new FormPageOrd(bound.ToString(), 0, 0, null).SameAs(bound));
			Assert.Equal("5/2/b", new FormPageOrd("5/2/b", 12, 3, "x").ToString());
		}

		[Fact]
		public void FillFromLeftReadsFormThenPage()
		{
			// DnaDocument.Refresh("binding=12") doubts a whole form; IssuesDS falls back the same way.
			var form = new FormPageOrd("12", 0, 0, FormPageOrd.FillFromLeft);
			Assert.True(form.Empty);
			Assert.Equal(12, form.f);
			Assert.Equal(0, form.p);
			var page = new FormPageOrd("12/1", 0, 0, FormPageOrd.FillFromLeft);
			Assert.Equal(1, page.p);
			Assert.Null(page.ord);
			Assert.Null(FormPageOrd.NewToSet("abc"));
			// a part that does not parse leaves no address at all
			var bad = new FormPageOrd("x/1/a", 0, 0, null);
			Assert.Null(bad.ord);
			Assert.Equal(0, bad.f);
		}

		[Fact]
		public void BlockAddressKeepsSlashesOfItsDisplacement()
		{
			// MiniForm's address of a control in an input block (form -11, page 1).
			var fpo = new FormPageOrd(null, -11, 1, "block(items/0/\\blk)c");
			var back = new FormPageOrd(fpo.ToString(), 0, 0, null);
			Assert.False(back.Empty);
			Assert.True(back.BlockBased);
			Assert.Equal("items/0/", back.Displacement);
			Assert.Equal("blk", back.BlockName);
			Assert.Equal("c", back.OrdInBlock);
		}

		[Fact]
		public void IssueSpotsMatchIgnoringTheEventAndThePageWildcard()
		{
			// IssuesDS filters issues with FormPageOrd.ICompareIgnIndex (CursoredDate's FPOCompare).
			var about = new[] { new FormPageOrd("12[2]/1/x", 0, 0, null), new FormPageOrd("7/1/$", 0, 0, null) };
			Assert.Contains(new FormPageOrd("12/1/x", 0, 0, null), about, FormPageOrd.ICompareIgnIndex);
			Assert.Contains(new FormPageOrd("7/1/$exists", 0, 0, null), about, FormPageOrd.ICompareIgnIndex);
			Assert.DoesNotContain(new FormPageOrd("12/1/y", 0, 0, null), about, FormPageOrd.ICompareIgnIndex);
			Assert.DoesNotContain(new FormPageOrd("12/1/x", 0, 0, null), about); // plain equality keeps the event
		}

		[Fact]
		public void StaticConvertToListTakesOnlyObjects()
		{
			var n = new Nothing();
			Assert.Equal(new CTDataProviderBase[] { n }, CTDataProviderBase.StaticConvertToList(n));
			Assert.Empty(CTDataProviderBase.StaticConvertToList(IndeterminateValue.Value));
			Assert.Null(CTDataProviderBase.StaticConvertToList("OB20"));
			Assert.Null(CTDataProviderBase.StaticConvertToList(new object[] { n, "x" }));
			Assert.Null(n.ConvertToList("OB20")); // serials need a container to be looked up in
		}

		class MapProvider : TestProvider
		{
			public override ISymbol LookupSymbol(IHandle h, string s) { return s.StartsWith("CT") ? new ContainerDS.Sym(this) { nm = s } : null; }
			public override string Target { get { return string.Empty; } }
		}

		[Fact]
		public void PathIsWalkedThroughAWrapper()
		{
			var root = new MapProvider();
			var child = new MapProvider();
			root.data["CT1"] = new CTDataProviderBase[] { child };
			child.data["CT2"] = "v";
			var wrapper = new CTDataProviderWrapper(root);
			Assert.Equal("v", wrapper.GetValueOf("CT1/CT2"));
			Assert.Same(child, wrapper.SetValueOf("CT1/CT2", "w", SetFlags.Dispatch));
			Assert.Equal("w", child.data["CT2"]);
			Assert.IsType<Exception>(wrapper.GetValueOf("CT1/ZZ"));
			Assert.IsType<Exception>(root.GetValueOf("zz:CT2")); // no container, so no namespaces
			Assert.IsType<Exception>(root.SetValueOf("CT9/CT2", "x", SetFlags.Dispatch));
		}

		[Fact]
		public void SynchronousResultWaitsOutIndeterminacyAndNamesTheJobOnTimeout()
		{
			int calls = 0;
			int got = CTDataProviderBase.GetSynchronousAndDeterminate<int>(h =>
			{
				if (++calls > 1) return 42;
				h.Indeterminate = true;
				var changed = h.Changed;
				Task.Delay(50).ContinueWith(t => changed());
				return 0;
			}, TimeSpan.FromSeconds(5), "test");
			Assert.Equal(42, got);
			var ex = Assert.Throws<TimeoutException>(() => CTDataProviderBase.GetSynchronousAndDeterminate<int>(h =>
			{
				h.Indeterminate = true;
				return 0;
			}, TimeSpan.FromMilliseconds(200), "CreatePath"));
			Assert.StartsWith("CreatePath", ex.Message);
		}
	}

	/// <summary>
	/// Jobs on a folder of the folder database (NORBELORFactory) as the program runs them: a typed
	/// input's set (the BriveRex binding's flags), the DataH presets, data-init's path, a liability's
	/// override, the CIF look-up and update they start, and the input outline of a form's key text.
	/// </summary>
	[Collection("ServicePath")] // the dictionary lookups stand in the process repository; the web proxy
	public class FolderJobTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public FolderJobTests(LocalServerFixture f) { fx = f; Values.EditPoint.ServicePath = f.Server.ServicePath; }

		// A loan (1.CT) with its borrowers (CT12, 2.CT) and the declarations' records (3.CT) the CIF map's paths cross.
		const string Dict = "<?xml version='1.0'?><datadictionary><section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/>" +
			"<q id='40' description='Type' type='C' length='20'/></t><t id='2' description='Root'/><t id='51' description='Folder'/></section><section ext='CT' description='Loan'>" +
			"<t id='1' description='Loan'><inherit id='51' ext='$$'/><q id='1' description='Ref' type='C' length='20'/><q id='7' description='Program' type='C' length='20'/>" +
			"<q id='8' description='Fee' type='C' length='20'/><q id='12' description='Borrowers' type='T' length='10'><tags id='2' ext='CT'/></q>" +
			"<q id='14406' description='Credit report' type='x'/><q id='4101' description='Debt type' type='C' length='40'/><q id='491' description='Balance' type='$' length='12' precision='2'/></t>" +
			"<t id='2' description='Borrower'><q id='1935' description='SSN' type='C' length='11'/><q id='1932' description='First' type='C' length='40'/>" +
			"<q id='1933' description='Middle' type='C' length='40'/><q id='1934' description='Last' type='C' length='40'/></t><t id='3' description='Declaration'>" +
			"<q id='8184' description='Spouse' type='T' length='1'><tags id='2' ext='CT'/></q><q id='14675' description='Partner' type='T' length='1'><tags id='2' ext='CT'/></q>" +
			"<q id='2282' description='Person' type='T' length='1'><tags id='2' ext='CT'/></q><q id='2263' description='Supervisor' type='T' length='1'><tags id='2' ext='CT'/></q>" +
			"<q id='9207' description='Job' type='T' length='1'><tags id='3' ext='CT'/></q><q id='2278' description='Employee' type='T' length='1'><tags id='2' ext='CT'/></q></t>" +
			"</section></datadictionary>";

		static NORBELORFactory Factory(Repository r = null)
		{
			var p = new Platform("loan");
			p.LoadXml(Dict);
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
			r = r ?? new Repository();
			r.SetValue("Target", "loan");
			r.SetValue("TargetInfo", r);
			r.SetValue("Platform", p);
			return new NORBELORFactory { Session = r };
		}

		/// <summary>A loan officer's session (roles as CoreTests builds them) of company ann, with its presentationDS.</summary>
		static Repository EmployeeSession()
		{
			var r = new Repository();
			r.SetGenerator<XElement>("FocusSettingsXml", m => XElement.Parse("<settings><focus setting='Role'><choice value='Loan Officer'><alias>lo</alias></choice></focus></settings>"));
			r.SetValue("TargetInfo", r);
			new RoleChManager(r);
			var owner = new User(12, XElement.Parse("<user name='Ann' username='ann'/>"), null);
			r.SetGenerator<User>("OwnerObject", m => owner);
			r.SetGenerator<List<ProposedRole>>("ProposedRoles", m => new List<ProposedRole> { new ProposedRole { sname = "lo", companyid = 12 } });
			r.SetFunc<IMarkDirty, string, bool>("IsRoleSelected", (m, k) => true);
			r.SetFunc<string, bool, bool>("ChangeRoleSelected", (k, on) => false);
			using (new MTWaits()) // the roles chosen, as the program has them long before any input
				Assert.NotEmpty(new RolesPresentation(r).GetChosen((IMarkDirty)null));
			new PresentationDS().SessionInfo = r;
			return r;
		}

		/// <summary>Fixed outside hosts (static.example, cif-service.example) are sent to the local server.</summary>
		T ThroughLocalServer<T>(Func<T> f)
		{
			var was = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
			try { return f(); } finally { WebRequest.DefaultWebProxy = was; }
		}
		// DataH's presets probe first, then set as presets: what the user typed stays, a
		// preset through an empty list makes its record, and the journal tells presets from the user.
		[Fact]
		public void DataHPresetsLeaveTheUsersValueAndJournalAsPresets()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan"));
			Func<string, string, XElement> preset = (u, v) => new XElement("Scope", new XElement("u", new XAttribute("q", u), v));
			new XElement("datah", preset("CT7", "standard"), preset("CT8", "10"), preset("CT12/CT1933", "Q")).Save(Path.Combine(fx.Root, "loan", "datah.xml"));
			var f = Factory(EmployeeSession()); // the company's presets are looked for too
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetMainValueOf("CT7", "mine", SetFlags.DefaultNoSignals); // as the input's binding sets it
			DataHMonitor.RetardExecution = false;

			Assert.True(ThroughLocalServer(() => { new DataHMonitor(f.Container, false); return FormsTests.WaitFor(() => Convert.ToString(db.GetValueOf("CT12/CT1933")) == "Q"); }));
			Assert.Equal("mine", db.GetValueOf("CT7"));
			Assert.Equal("10", db.GetValueOf("CT8"));
			Assert.Null(db.GetAuditRecords(null, "CT7").Single().Who); // the user's
			Assert.Equal("preset", db.GetAuditRecords(null, "CT8").Single().Who);
			Assert.Equal("preset", db.GetAuditRecords(null, "CT12").Single().Who); // the record is made by the preset's set, not by its probe
		}

		// A preset whose scope never matched is written blank; through a list that finds nothing
		// (CT12 of a folder outside the scope) that makes no record and is no error.
		[Fact]
		public void APresetOutsideItsScopeMakesNoBlankRecord()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan"));
			new XElement("datah", new XElement("Scope", new XElement("when", new XAttribute("q", "CT7"), new XAttribute("v", "jumbo")), new XElement("u", new XAttribute("q", "CT12/CT1932"), "Ann")),
				new XElement("Scope", new XElement("u", new XAttribute("q", "CT8"), "10"))).Save(Path.Combine(fx.Root, "loan", "datah.xml"));
			var f = Factory(EmployeeSession());
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			DataHMonitor.RetardExecution = false;
			DataHMonitor mon = null;

			Assert.True(ThroughLocalServer(() => { mon = new DataHMonitor(f.Container, false); return FormsTests.WaitFor(() => Convert.ToString(db.GetValueOf("CT8")) == "10"); }));
			Assert.Empty(db.ConvertToList(db.GetValueOf("CT12")));
			var blank = mon.GetDump().Descendants("u").Single(u => (string)u.Attribute("q") == "CT12/CT1932");
			Assert.Equal("", blank.Value);
			Assert.Null(blank.Attribute("error"));
		}

		// Overriding a liability's balance (MismoWrapper CT491) keeps the folder's stored credit report.
		[Fact]
		public void OverridingALiabilityBalanceKeepsTheStoredCreditReport()
		{
			var f = Factory();
			Assert.True(f.New());
			f.Container.MainFolder.SetValueOf("CT14406", XElement.Parse("<RESPONSE><CREDIT_LIABILITY _AccountType='Revolving' _UnpaidBalanceAmount='1200.50'/></RESPONSE>"));
			var g = Factory(); // the folder opened: its report's liabilities are made on loading
			g.LoadXml(f.Container.AsXml(false), NORBELORFactory.LoadFlags.LoadNormal);
			var db = g.Container.MainFolder;
			var liab = ((XFrag)db.GetValueOf("CT14406")).Container.Descendants("CREDIT_LIABILITY").Single().Annotation<Mismo.MismoWrapper>();

			liab.SetValueOf("CT491", 900M, SetFlags.DefaultNoSignals);
			var report = db.GetValueOf("CT14406") as XFrag;
			Assert.NotNull(report);
			Assert.Equal("900", report.Container.Descendants("_Text").Single().Value);

			// taken off its report, as expressions delete entries, it has no key and its path refuses a simulated set
			liab.UnWrap<XElement>().Remove();
			Assert.Null(liab.serialize());
			CTDataProviderBase start = liab;
			Assert.IsType<NotSupportedException>(liab.PathCreator.SimulateSetFinal(ref start, null, null));
		}

		// Data-init writes a scheme's dna node under the init case's list (CT12/N31) of a new
		// folder: the plain list step that finds nothing makes its record; NoAutoCreate opts out.
		[Fact]
		public void AWriteThroughAnEmptyListStepMakesItsRecord()
		{
			var f = Factory();
			new DnaDocument { TargetRepository = f.Session, Doc = new XDocument(new XElement("dna", new XElement("main", new XElement("i", new XAttribute("id", 31), new XAttribute("dpoint", "CT1934"))))) };
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			Assert.IsType<Exception>(db.SetValueOf("CT12/CT1932", "Ann", SetFlags.NoAutoCreate));

			Assert.IsNotType<Exception>(db.SetValueOf("CT12/N31", "Lee", SetFlags.Force));
			Assert.Equal("Lee", db.GetValueOf("CT12/CT1934"));
			Assert.IsNotType<Exception>(db.SetValueOf("CT12/CT1932", "Ann", SetFlags.CreatePath));
			Assert.Single(db.ConvertToList(db.GetValueOf("CT12")));
		}

		// The SSN the user types into a borrower fills its record from the company's CIF record;
		// the fields the record lacks are cleared, which makes no records.
		[Fact]
		public void ATypedCustomerKeyFillsItsRecordFromTheCif()
		{
			fx.Server.Cif.Put("ann", new XElement("cif", new XAttribute("key", "123456789"), new XAttribute("First", "Jo"), new XAttribute("Last", "Doe")));
			var f = Factory(EmployeeSession());
			Assert.True(f.New());
			var b = (CTDataProviderBase)f.Container.MainFolder.SetValueOf("CT12/CT1933", "Q");

			Assert.True(ThroughLocalServer(() => { b.SetValueOf("CT1935", "123456789", SetFlags.DefaultNoSignals); return FormsTests.WaitFor(() => Convert.ToString(b.GetValueOf("CT1934")) == "Doe"); }));
			Assert.Equal("Jo", b.GetValueOf("CT1932"));
			Assert.True(FormsTests.WaitFor(() => Convert.ToString(b.GetValueOf("CT1933")) == string.Empty)); // a field the record lacks is cleared
			Assert.Empty(b.ConvertToList(b.GetValueOf("*CT2282"))); // and clearing makes no record (no declaration, no spouse)
		}

		// A name the user changes goes to the CIF record of the borrower's key (paths of
		// the map that find nothing, as *CT8184/CT2282 on a borrower with no spouse, fire nothing).
		[Fact]
		public void AUsersChangeUpdatesTheCifRecord()
		{
			fx.Server.Cif.Put("ann", new XElement("cif", new XAttribute("key", "987654321"), new XAttribute("First", "Jo")));
			var f = Factory(EmployeeSession());
			Assert.True(f.New());
			var b = (CTDataProviderBase)f.Container.MainFolder.SetValueOf("CT12/CT1935", "987654321");

			Assert.True(ThroughLocalServer(() => { b.SetValueOf("CT1932", "Joan", SetFlags.DefaultNoSignals); return FormsTests.WaitFor(() => (string)fx.Server.Cif.Get("ann", "987654321").Attribute("First") == "Joan"); }));
		}

		// AgentView's outline of a form's key text (GetInputs unflattened, from the dna's main
		// node, which has no id) is written as markers, and the markers stand for the dna's inputs again (Render).
		[Fact]
		public void AKeyTextsInputsMakeAMarkerOutlineOfTheDnasInputs()
		{
			var f = Factory();
			var dd = new DnaDocument { TargetRepository = f.Session, Doc = new XDocument(new XElement("dna", new XAttribute("version", "3"), new XElement("main",
				new XElement("i", new XAttribute("id", 6), new XAttribute("dpoint", "CT7"), new XAttribute("prompt", "Program")), new XElement("i", new XAttribute("id", 7), new XAttribute("dpoint", "CT8"))))) };
			var inputs = DnaDocument.GetInputs("n = GetV(\"CT7\")", f.Session.Get<Platform>("Platform").LookupTran("1.CT"), dd, null, true, false, false, 15);

			var outline = dd.Serialize(inputs).Serialize();
			Assert.Equal("<dna version=\"3\"><N6 /></dna>", outline.ToString(SaveOptions.DisableFormatting));
			Assert.Equal("Program", (string)dd.Deserialize(dd.DeserializeList(outline)).Single().X.Attribute("prompt"));
		}
	}
}

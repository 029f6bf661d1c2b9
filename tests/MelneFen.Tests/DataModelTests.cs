/*
 * Tests the data model around a folder: preset evaluation, list definitions, policy input points,
 * DNA documents, issues, geographic and zip lookups, data init and smart data. Most tests first
 * write a file under the shared local server's root. They then call the code inside
 * ThroughLocalServer, which briefly routes outside hosts to that server, and poll with WaitFor or
 * Settled because loads run in the background. A Folder/FolderContainer pair stands in for a real
 * folder: values live in a dictionary, every symbol is editable, and objects by serial come from
 * another dictionary. Tests that need a real dictionary use PlatformTarget, which also registers
 * process-wide lookup functions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using BriveRex;
using CT;
using CTData;
using ExtendedDataSpace;
using Policy;
using Newtonsoft.Json.Linq;
using TorraVio;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>The data model of 006 BriveRex and 012 TorraVio: presets, issues, DNA.</summary>
	[Collection("ServicePath")] // sets the process-wide DefaultWebProxy
	public class DataModelTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		/// <summary>
		/// EditPoint's service path is static, so every test instance points it at the shared
		/// server.
		/// </summary>
		public DataModelTests(LocalServerFixture f) { fx = f; Values.EditPoint.ServicePath = f.Server.ServicePath; }

		/// <summary>A folder object of a test container: fields by symbol name, every symbol editable.</summary>
		class Folder : TestProvider
		{
			public FolderContainer container;
			/// <summary>
			/// Every name resolves to a new symbol bound to this folder, so any field can be read
			/// and written without a data dictionary.
			/// </summary>
			public override ISymbol LookupSymbol(IHandle h, string s) { return new ContainerDS.Sym(this) { nm = s }; }
			/// <summary>
			/// Values stored in data win; any other path falls back to the base lookup.
			/// </summary>
			public override object GetValueOf(IHandle h, string path) { object v; return data.TryGetValue(path, out v) ? v : base.GetValueOf(h, path); }
			public override IDataContainer MyContainer { get { return container; } }
		}

		/// <summary>The container: a session repository (owner ann) and objects by serial.</summary>
		class FolderContainer : TestContainer<Folder>
		{
			/// <summary>
			/// Objects that Deserialize returns, keyed by serial label such as OB21 or OB7; an
			/// unknown label gives an empty array.
			/// </summary>
			public Dictionary<string, CTDataProviderBase> serials = new Dictionary<string, CTDataProviderBase>();
			readonly Dictionary<string, object> assoc = new Dictionary<string, object>();
			public FolderContainer() { var owner = new User(12, XElement.Parse("<user username='ann'/>"), null); Session.SetGenerator<User>("OwnerObject", m => owner); }
			public override CTDataProviderBase[] Deserialize(string label) { CTDataProviderBase d; return serials.TryGetValue(label, out d) ? new[] { d } : new CTDataProviderBase[0]; }
			public override object GetAssoc(IHandle h, string nm) { object v; return assoc.TryGetValue(nm, out v) ? v : null; }
			/// <summary>
			/// This overload ignores its argument and reads the same dictionary.
			/// </summary>
			public override object GetAssoc(IMarkDirty m, string nm) { return GetAssoc((IHandle)null, nm); }
			public override object SetAssoc(string nm, object v) { return assoc[nm] = v; }
			public override CTDataProviderBase MainFolder { get { return Root; } }
		}

		static Folder NewFolder()
		{
			var c = new FolderContainer();
			// Root is set on the container, and the folder keeps a reference back to it so
			// MyContainer answers.
			return (Folder)(c.Root = new Folder { container = c });
		}

		/// <summary>Fixed outside hosts (static.example, cif-service.example) are sent to the local server.</summary>
		T ThroughLocalServer<T>(Func<T> f)
		{
			// Swaps the process-wide proxy for the duration of f and restores it even if f throws.
			// With bypass-on-local set, local addresses are reached directly while outside hosts
			// go through the server.
			var was = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
			try { return f(); } finally { WebRequest.DefaultWebProxy = was; }
		}

		/// <summary>Puts a file under the local server's root (the static host).</summary>
		void Serve(string path, XElement x)
		{
			// Creates any missing parent directory first, so nested paths such as
			// resource/counties.xml work.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(fx.Root, path)));
			x.Save(Path.Combine(fx.Root, path));
		}
		/// <summary>
		/// A repository holding only the target name, "loan", which matches the loan/ directory the
		/// tests serve files from.
		/// </summary>
		static Repository TargetInfo()
		{
			var t = new Repository();
			t.SetValue("Target", "loan");
			return t;
		}

		/// <summary>A target repository with its platform: one loan type (1.AB) derived from the folder type 51.$$.</summary>
		static Repository PlatformTarget()
		{
			// The dictionary holds a system section and loan type 1.AB, which inherits folder
			// 51.$$ and adds fields AB1 (Amount, money) and AB2 (Name).
			var p = new Platform("data");
			p.LoadXml("<?xml version='1.0'?><datadictionary><section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/>" +
				"<q id='40' description='Type' type='C' length='20'/></t><t id='2' description='Root'/><t id='51' description='Folder'/></section><section ext='AB' description='Loans'>" +
				"<t id='1' description='Loan'><inherit id='51' ext='$$'/><q id='1' description='Amount' type='$' length='12' precision='2'/><q id='2' description='Name' type='C' length='40'/></t></section></datadictionary>");
			// Process-wide registrations, so code that resolves a question or transaction by id
			// reaches this platform; each PlatformTarget call replaces them.
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
			var t = TargetInfo();
			// The repository stores itself under TargetInfo, so a TargetInfo lookup on it yields
			// the repository itself.
			t.SetValue("TargetInfo", t);
			t.SetValue("Platform", p);
			return t;
		}

		static bool WaitFor(Func<bool> done)
		{
			// Polls every 50 ms for up to 200 tries (about 10 s) and returns the final check, so a
			// condition that turns true at the last moment still passes.
			for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
			return done();
		}
		/// <summary>Reads through a fresh handle until the answer is no longer indeterminate.</summary>
		static T Settled<T>(Func<Handle, T> f)
		{
			// Each try uses a new handle with no-op dirty and ready callbacks. If the read is
			// still waiting on background work, the handle is indeterminate and the loop retries,
			// up to 200 times 50 ms apart, before throwing.
			for (int i = 0; i < 200; i++)
			{
				var h = new Handle(MarkDirty.DoNothing) { Ready = MarkDirty.DoNothing };
				var v = f(h);
				if (!h.Indeterminate) return v;
				Thread.Sleep(50);
			}
			throw new TimeoutException();
		}
		static XElement Preset(string u, string v, params XElement[] whens)
		{
			// A preset scope: its when conditions, followed by one u element that sets question u
			// to value v.
			return new XElement("Scope", whens, new XElement("u", new XAttribute("q", u), v));
		}
		static XElement When(string q, string v, string cmp = null)
		{
			// cmp is added only when given; the tests use ANY, GT, LT and EQS.
			var w = new XElement("when", new XAttribute("q", q), new XAttribute("v", v));
			if (cmp != null) w.SetAttributeValue("cmp", cmp);
			return w;
		}

		[Fact]
		public void EffectivePresetsFeedBackUntilSettled()
		{
			// Worked case: NV is in ",CA,NV" under ANY and Loan 150 exceeds 100, so Tier becomes
			// big, overriding the incoming small. With Tier big, the first Fee preset gives 10.
			// The second Fee preset needs Tier small and Loan under 100, and fails on both.
			var raw = new XElement("datah",
				Preset("Tier", "big", When("State", ",CA,NV", "ANY"), When("Loan", "100", "GT")),
				Preset("Fee", "10", When("Tier", "big")),
				Preset("Fee", "99", When("Tier", "small"), When("Loan", "100", "LT")));
			var scope = new XElement("Scope", When("State", "NV"), When("Loan", "150"), When("Tier", "small"));

			// The derived Tier must be fed back into the scope before Fee can take the big branch,
			// which is what the assertions check.
			var res = DHServer.EffectivePresets(raw, "loan", "acme", scope, true);

			var got = res.Element("Scope").Elements("u").ToDictionary(u => u.Attribute("q").Value, u => u.Value);
			Assert.Equal("big", got["Tier"]);
			Assert.Equal("10", got["Fee"]);
			Assert.Empty(res.Element("Scope").Elements("error"));
		}

		[Fact]
		public void DataHMonitorWritesTheFetchedPresetsIntoTheFolder()
		{
			// The standard layer served from the static host sets CT7, while the company's scoped
			// data sets CT7 and CT8. CT7 therefore shows which layer wins, and CT8 shows that the
			// company layer was read.
			Serve("loan/datah.xml", new XElement("datah", Preset("CT7", "standard")));
			new DataHClient().SetScopedData(new XElement("datah", new XAttribute("target", "loan"), new XAttribute("company", "ann"), Preset("CT7", "company"), Preset("CT8", "company")));
			var folder = NewFolder();
			folder.container.serials["OB21"] = folder; // the general presets' context
			folder.container.Session.SetValue("TargetInfo", TargetInfo());

			DataHMonitor.RetardExecution = false; // each pass reads one more of its sources: 300 ms apart rather than 1500

			// The monitor starts working from its constructor; the wait ends once CT8, which only
			// the company layer supplies, is written.
			Assert.True(ThroughLocalServer(() => { new DataHMonitor(folder.container, false); return WaitFor(() => folder.data.ContainsKey("CT8")); }));
			Assert.Equal("standard", folder.data["CT7"]); // the standard layer stands above the company's
			Assert.Equal("company", folder.data["CT8"]);
		}

		[Fact]
		public void EffectivePresetsReportACircleThatNeverSettles()
		{
			// Each preset needs the other's outcome: small yields big and big yields small, so the
			// scope flips on every pass and never settles.
			var raw = new XElement("datah", Preset("Tier", "big", When("Tier", "small")), Preset("Tier", "small", When("Tier", "big")));
			var scope = new XElement("Scope", When("Tier", "small"));

			var res = DHServer.EffectivePresets(raw, "loan", "acme", scope, true);

			Assert.Equal("Suspicion of scope circularity", res.Element("Scope").Element("error").Attribute("msg").Value);
		}

		[Fact]
		public void PresetsMatchAStringEqualityAgainstItsText()
		{
			// u and q name the element and attribute that carry a setting, matching what Preset
			// builds.
			var presets = new DHCSet("u", "q", false);
			presets.AddLayerLowToHigh(new XElement("datah", Preset("Fee", "10", When("Program", "FHA", "EQS"))));

			// EQS compares the answer's text v with the condition value; FHA equals FHA, so Fee is
			// 10.
			var res = presets.Evaluate(DHCSet.GeneralFrameSet, new FlatSheet { ["Program"] = new StateItem { v = "FHA" } });

			Assert.Equal("10", res["Fee"].outcome);
		}

		[Fact]
		public void TiedPresetsTakeTheCaseThatNeedsNoDegradedAnswer()
		{
			var presets = new DHCSet("u", "q", false);
			// Each preset matches on one condition, but the Program answer is marked degraded, so
			// the State preset's 20 wins the tie.
			presets.AddLayerLowToHigh(new XElement("datah", Preset("Fee", "10", When("Program", "FHA")), Preset("Fee", "20", When("State", "NV"))));
			var answers = new FlatSheet { ["Program"] = new StateItem { v = "FHA", degraded = true }, ["State"] = new StateItem { v = "NV" } };

			Assert.Equal("20", presets.Evaluate(DHCSet.GeneralFrameSet, answers)["Fee"].outcome);
		}
	
		[Fact]
		public void CifLookupAppliesTheRecordThroughItsDownloadBindings()
		{
			// The bindings for CT1935 map record attributes to folder fields; First goes to
			// CT1932.
			var bindings = CIFUpdating.GetDownloadBindings("CT1935");
			Assert.Contains(bindings, b => b.Source == "First" && b.Target == "CT1932");
			// The local server's CIF store holds the record under the owner's name, keyed by the
			// SSN the lookup passes.
			fx.Server.Cif.Put("ann", new XElement("cif", new XAttribute("key", "123-45-6789"), new XAttribute("First", "Jo"), new XAttribute("Last", "Doe")));
			var folder = NewFolder();
			folder.data["presentationDS:IsEmployee"] = "yes";
			folder.data["CT1933"] = "old middle";

			Assert.True(ThroughLocalServer(() =>
			{
				// ExecuteLookup returns before the record is applied, hence the wait on CT1932.
				CIFManager.ExecuteLookup("123-45-6789", folder, "", bindings);
				return WaitFor(() => folder.data.ContainsKey("CT1932"));
			}));
			Assert.Equal("Jo", folder.data["CT1932"]);
			Assert.Equal("Doe", folder.data["CT1934"]);
			Assert.Null(folder.data["CT1933"]); // a field the record lacks is cleared
		}

		[Fact]
		public void ListDefsReadTheTargetsListsOnEditableFields()
		{
			Serve("loan/lists.xml", new XElement("lists",
				new XElement("list", new XAttribute("path", "AB2"), new XElement("item", new XAttribute("key", "A")), new XElement("item", new XAttribute("key", "B"))),
				new XElement("list", new XAttribute("path", "AB9"), new XElement("item", new XAttribute("key", "A")))));

			// ListDefs starts loading on construction, and pullf_alldefs answers null until the
			// load is done.
			var defs = ThroughLocalServer(() => { var d = new ListDefs("loan", PlatformTarget()); WaitFor(() => d.pullf_alldefs.Get(null) != null); return d; });
			var all = defs.pullf_alldefs.Get(null);
			Assert.Equal(new[] { "AB2" }, all.Keys); // AB9 is no field of the dictionary
			Assert.Equal(new[] { "A", "B" }, all["AB2"].fixed_instances.Select(x => (string)x.Attribute("key")));
		}

		[Fact]
		public void PolicyDictionaryLoadsTheTargetsInputPoints()
		{
			// The file must use the namespace BareInputPoints reads.
			XNamespace ns = BareInputPoints.ipns;
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan"));
			new XElement(ns + "inputpoints",
				new XElement(ns + "triggers", new XElement(ns + "trigger", new XAttribute("name", "OnSave"), "SetV('CT1','x')")),
				new XElement(ns + "strings", new XElement(ns + "string", new XAttribute("name", "hello"), "Hello")))
				.Save(Path.Combine(fx.Root, "loan", "inputpoints.xml"));
			var repo = new Repository();
			repo.SetValue("Target", "loan");
			var policy = new BasePolicyDict();

			var points = ThroughLocalServer(() =>
			{
				// Setting TargetRepository starts the load and registers the dictionary and its
				// rule lookup on the repository, as the assertions below check; it runs inside
				// ThroughLocalServer so the fetch reaches the local server.
				policy.TargetRepository = repo;
				WaitFor(() => policy.InputPoints?.IsLoaded == true);
				return policy.InputPoints;
			});
			Assert.Same(policy, repo.Get<BasePolicyDict>("PolicyDictionary"));
			Assert.Equal("Hello", points.strings["hello"]);
			// Rules are found by trigger name; a trigger with no entry, such as OnLoad, yields an
			// empty array rather than null.
			var rules = repo.Call<string, BizRule[]>("GetAttachedBusinessRules", "OnSave");
			Assert.Equal("SetV('CT1','x')", rules.Single().script);
			Assert.Empty(repo.Call<string, BizRule[]>("GetAttachedBusinessRules", "OnLoad"));
		}

		[Fact]
		public void ESignIsAllowedToTheOneIdentityOfTheSignRecord()
		{
			var folder = NewFolder();
			var person = new Folder { container = folder.container };
			var login = new Folder { container = folder.container };
			// The person links to a login record through FA5982, and the login's CT9485 holds the
			// identity name.
			person.data["FA5982"] = new CTDataProviderBase[] { login };
			login.data["CT9485"] = "jdoe";
			folder.container.serials["OB7"] = person;

			// The identity attribute is a serial resolved through the container's Deserialize; the
			// linked login's name is the one allowed to sign.
			Assert.Equal("jdoe", Signing.AllowESignBy(null, XElement.Parse("<sign identity='OB7'/>"), folder));
			Assert.Null(Signing.AllowESignBy(null, XElement.Parse("<sign identity='OB8'/>"), folder)); // no such signer
			Assert.Null(Signing.AllowESignBy(null, XElement.Parse("<sign/>"), folder));
		}

		[Fact]
		public void DnaIsLoadedFromTheStaticHostAndLookedUp()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan"));
			// Input 6 sits in an o group with a prompt; input 7 sits under DNU, which Usable is
			// expected to reject.
			new XElement("dna", new XElement("o", new XAttribute("id", 5), new XElement("i", new XAttribute("id", 6), new XAttribute("prompt", "Name"))),
				new XElement("DNU", new XElement("i", new XAttribute("id", 7))))
				.Save(Path.Combine(fx.Root, "loan", "dna.xml"));
			var repo = new Repository();
			repo.SetValue("Target", "loan");
			var dna = new TorraVio.DnaDocument { TargetRepository = repo };

			// Restart starts the load and returns true; the wait covers the background fetch.
			Assert.True(ThroughLocalServer(() => dna.Restart() && WaitFor(() => dna.Lookup(6) != null)));
			Assert.Equal("Name", (string)dna.Lookup(6).Attribute("prompt"));
			Assert.Null(dna.Lookup(8));
			Assert.False(TorraVio.DnaDocument.Usable(dna.Lookup(7)));
		}

		[Fact]
		public void DnaOpinionsOfTheCompanyAnswerGetOpinion()
		{
			// Opinions are stored as scoped data whose company is the owner's name followed by
			// ".dna.opinions".
			new DataHClient().SetScopedData(new XElement("datah", new XAttribute("target", "loan"), new XAttribute("company", "ann.dna.opinions"),
				new XElement("op", new XAttribute("id", 6), new XAttribute("prefer", "12"))));
			var folder = NewFolder();
			folder.container.Session.SetValue("TargetInfo", TargetInfo());

			// The context is passed as a hashtable with the folder under DB. Both calls go through
			// Settled because they answer indeterminately until the data arrives.
			var ops = Settled(h => OpinionSupport.GetDnaOpinions(h, new System.Collections.Hashtable { ["DB"] = folder }));
			Assert.Equal("12", (string)Settled(h => ops.GetOpinion(h, folder, 6)).Attribute("prefer"));
			Assert.Null(Settled(h => ops.GetOpinion(h, folder, 7)));
		}

		/// <summary>A dna of two inputs on the loan's name and amount, loaded for the target.</summary>
		DnaDocument LoadedDna(Repository target)
		{
			// Input 6 points at AB2 (Name) and input 7 at AB1 (Amount); both must be fields of the
			// PlatformTarget dictionary.
			Serve("loan/dna.xml", new XElement("dna", new XElement("main", new XElement("i", new XAttribute("id", 6), new XAttribute("dpoint", "AB2"), new XAttribute("prompt", "Name")),
				new XElement("i", new XAttribute("id", 7), new XAttribute("dpoint", "AB1"), new XAttribute("prompt", "Amount")))));
			var dna = new DnaDocument { TargetRepository = target };
			Assert.True(ThroughLocalServer(() => dna.Restart() && WaitFor(() => dna.Lookup(6) != null)));
			return dna;
		}

		[Fact]
		public void OutputScriptsTurnIntoTheInputsTheyRead()
		{
			// The script reads AB2, the field behind input 6, so only that input is found.
			var inputs = DnaDocument.GetInputs("n = GetV(\"AB2\")", null, LoadedDna(PlatformTarget()), null, true, true);
			Assert.Equal(new int?[] { 6 }, inputs.Select(w => w.Id));
		}

		[Fact]
		public void TheDnasInputsEndWhenTheLastWakeComesBeforeTheWorksEnd()
		{
			var g = new DnaDocument.InputGetter("n = GetV(\"AB2\")", null, LoadedDna(PlatformTarget()));
			// the work's thread, leaving the work's context after its last word, is held before the work counts as done
			var hold = new AsyncLocal<object>(a => { if (a.ThreadContextChanged && a.CurrentValue == null) Thread.Sleep(300); }) { Value = "" };
			// Drives the getter step by step until Continue returns null.
			Func<System.Threading.Tasks.Task> all = async () => { for (var s = await g.BeginTaskAsync(); s != null; s = await g.Continue()) { } };
			// The 20 s bound turns a hang into a failed assertion rather than a stuck run.
			var done = all().Wait(TimeSpan.FromSeconds(20));
			hold.Value = null;
			Assert.True(done);
			Assert.Equal(new int?[] { 6 }, DnaDocument.PartialFlatten(g.Result).Select(w => w.Id));
		}

		[Fact]
		public void AFormsInputsAreGroupedFromItsBindings()
		{
			// Forms 12 and 13 get the same page 1 binding for dna key 1.
			Serve("loan/bindings.xml", new XElement("bindings", new[] { 12, 13 }.Select(n => new XElement("dna", new XAttribute("key", "1"), new XAttribute("form", n), new XAttribute("page", 1), new XElement("N7")))));
			Serve("loan/smartdata.xml", new XElement("smartdata"));
			// Only the session is needed here, and its TargetInfo must carry a platform so that
			// inputs resolve against the dictionary.
			var session = NewFolder().container.Session;
			session.SetValue("TargetInfo", PlatformTarget());
			var dna = LoadedDna(session.Get<Repository>("TargetInfo"));

			var groups = ThroughLocalServer(() => FormBased.GetInputGroups(session, 12, 1, null).Result);
			// The binding resolves to the Amount input only.
			Assert.Equal(new[] { "Amount" }, groups.SelectMany(g => g).Select(i => i.prompt));
			// as the issues of several forms ask theirs at once
			var both = ThroughLocalServer(() => dna.CollectDNA("loan", new List<FormPageOrd> { new FormPageOrd(null, 12, 1, null), new FormPageOrd(null, 13, 1, null) }).Result);
			// Two form pages are asked for and two results come back.
			Assert.Equal(2, both.Count);
		}

		[Fact]
		public void IssuesTroubleTheirFormsAndMakeTheFoldersTodo()
		{
			var folder = NewFolder();
			folder.data["CT5"] = "";
			// One required issue about the empty CT5 field, attached to form 12 page 1 and
			// described as Name.
			folder.container.SetAssoc("issues", new XElement("issues", new XElement("issue", new XAttribute("uuid", Guid.NewGuid().ToString("N")),
				new XAttribute("about", "CT5"), new XAttribute("required", "True"), new XAttribute("forms", "12/1/x"), new XAttribute("description", "Name"))));
			Serve("loan/smartdata.xml", new XElement("smartdata"));
			folder.container.Session.SetValue("TargetInfo", TargetInfo());
			var im = new IssuesManager { MyContainer = folder.container };

			// Form 12 carries the unmet issue and so reports Error; form 13 has no issue and
			// reports None.
			Assert.Equal(TroubleCode.Error, ThroughLocalServer(() => Settled(h => im.Interrogate(h, folder, 12))));
			Assert.Equal(TroubleCode.None, Settled(h => im.Interrogate(h, folder, 13)));

			// CreateNewIssue returns a task; taking Result makes sure the issue exists before
			// forms are queried.
			var made = im.CreateNewIssue("forms:14/1/y", "Sign the form", null).Result;
			// an issue's sync accessors answer the last computed value, so a fresh issue shows on a later call
			Assert.True(WaitFor(() => im.ConnectedToForm(14, 0, null).Result.SequenceEqual(new[] { made })));

			// The stored issue comes first, with its description and an empty comment; the new
			// issue has no description and its text as its comment.
			var todo = Settled(h => im.TodoJSON(h, Guid.NewGuid(), "loan"));
			Assert.Equal("ann", todo.company);
			Assert.Equal(new[] { "Name", null }, todo.issues.Select(i => i.description));
			Assert.Equal(new[] { "", "Sign the form" }, todo.issues.Select(i => i.comment));
		}

		[Fact]
		public void AFolderWithoutIssuesHasNoneConnectedToAForm()
		{
			var folder = NewFolder();
			// An issues element with no children; the answer is an empty list rather than null.
			folder.container.SetAssoc("issues", new XElement("issues"));
			Serve("loan/smartdata.xml", new XElement("smartdata"));
			folder.container.Session.SetValue("TargetInfo", TargetInfo());
			var im = new IssuesManager { MyContainer = folder.container };

			Assert.Empty(ThroughLocalServer(() => im.ConnectedToForm(12, 0, null).Result));
		}

		[Fact]
		public void GeoKnowsStatesAndCountiesAndAZipLookupAddsItsCity()
		{
			// Guam has no counties, which the GetStates assertion below depends on.
			Serve("resource/counties.xml", new XElement("states",
				new XElement("state", new XAttribute("abbrev", "NV"), new XAttribute("full", "Nevada"), new XElement("c", "Washoe"), new XElement("c", "Clark")),
				new XElement("state", new XAttribute("abbrev", "GU"), new XAttribute("full", "Guam"))));
			Serve("zips.xml", new XElement("zips", new XElement("zip", new XAttribute("code", "89501"), new XAttribute("State", "NV"), new XAttribute("City", "RENO"), new XAttribute("County", "WASHOE"))));

			// Geo data loads in the background, and GetStates stays empty until it has arrived.
			Assert.True(ThroughLocalServer(() => WaitFor(() => Geo.GeoInfo.GetStates(null).Any())));
			Assert.Equal(new[] { "NV" }, Geo.GeoInfo.GetStates(null)); // a state without counties is named but not offered
			Assert.Equal("Guam", Geo.GeoInfo.GetFullStateName(null, "GU"));
			Assert.Equal(new[] { "Washoe", "Clark" }, Geo.GeoInfo.CountiesFor(null, "NV"));

			var told = new ManualResetEventSlim();
			Assert.Null(ZipCodes.ZipStore.FindZip(told.Set, 89501)); // asked of the zip service after 300 ms
			Assert.True(told.Wait(TimeSpan.FromSeconds(10)));
			var ccs = ZipCodes.ZipStore.FindZip(null, 89501);
			// The reply's upper-case city and county come back in title case.
			Assert.Equal(new[] { "NV", "Reno", "Washoe" }, new[] { ccs.State, ccs.City, ccs.County });
			Assert.True(WaitFor(() => Geo.GeoInfo.CitiesFor("NV").Contains("Reno")), "the city comes with the looked-up zip");
		}

		[Fact]
		public void AZipThatTheReplyLeavesOutIsAnsweredWithAnError()
		{
			var told = new ManualResetEventSlim();
			// A pending entry is planted directly so OnGotReply can be handed a reply that leaves
			// it out.
			var info = new ZipCodes.ZipInfo { zip = 89599, pending = new OneShotEvent() };
			info.pending.Add(told.Set);
			// The store's KnownZips map is written under its own lock, as FindZip reads it.
			lock (ZipCodes.ZipStore.KnownZips) ZipCodes.ZipStore.KnownZips[info.zip] = info;

			// The empty reply omits 89599, so its waiter is released and the entry is left with an
			// error.
			ZipCodes.ZipStore.OnGotReply("<zips/>", new List<ZipCodes.ZipInfo> { info });

			Assert.True(told.IsSet);
			Assert.NotNull(ZipCodes.ZipStore.FindZip(null, 89599)?.Error);
		}

		[Fact]
		public void DataInitIsLoadedOnceForTheTarget()
		{
			// Two init cases: one titled Agents, and one without a title.
			Serve("loan/datainit.xml", new XElement("datainit", new XElement("init", new XAttribute("path", "MF1/*CT20"), new XAttribute("title", "Agents")),
				new XElement("init", new XAttribute("path", "MF1/CT30"))));
			var folder = NewFolder();
			folder.container.Session.SetValue("TargetInfo", TargetInfo());

			var di = ThroughLocalServer(() =>
			{
				// FindOrCreateDataInit must return the same object for the same folder, so the
				// file is loaded only once.
				var d = DataInit.FindOrCreateDataInit(null, folder);
				WaitFor(() => d.Loaded);
				return d;
			});
			Assert.Same(di, DataInit.FindOrCreateDataInit(null, folder));
			Assert.Equal("MF1/*CT20", di.bytitle["Agents"].Path);
			Assert.Equal("MF1/CT30", di.bytitle["MF1/CT30"].Title); // a case without a title goes by its path
		}

		[Fact]
		public void ANewSmartItemIsFoundDeepForTheCompany()
		{
			// as the host registers them (015 App.xaml.cs)
			Repository.InProcess.SetFunc<IDataContainer, string>("SerializeSmartContainer", SmartDataDS.SerializeSmartContainer);
			Repository.InProcess.SetFunc<Repository, object, IDataContainer>("BuildSmartContainer", SmartDataDS.BuildSmartContainer);
			Repository.InProcess.SetFunc<CTDataProviderBase, CTDataProviderBase, string, bool>("OverlaySmartData", SmartDataDS.OverlaySmartData);
			// A fresh scheme id per run, mapped to item type 1.AB by the smartdata file served
			// below.
			var scheme = Guid.NewGuid();
			Serve("loan/smartdata.xml", new XElement("smartdata", new XElement("Scope", new XElement("scheme", new XAttribute("id", scheme), new XAttribute("itemtype", "1.AB")))));
			// The factory's session is a platform target, so the new container knows type 1.AB.
			var f = new BelroRel.NORBELORFactory { Session = PlatformTarget() };
			Assert.True(f.New());
			var master = f.Container.MainFolder;

			// FindSmart is settled first so the smart data configuration is loaded before New
			// creates an item for the scheme.
			var made = ThroughLocalServer(() => { Settled(h => smartdata.FindSmart(h, master)); return SmartItems.New(scheme, "ann", master); });
			// The new item's container holds an OB21 object of the scheme's type.
			Assert.Equal("1.AB", made.MyContainer.Deserialize("OB21").Single().MyType.ToString());
			var found = ThroughLocalServer(() => Settled(h => SmartItems.LookupDeep(h, scheme, "ann", master)));
			// Compared by item key, because the found item need not be the same object as the one
			// created.
			Assert.Equal(SmartItems.GetItemKey(made), SmartItems.GetItemKey(found.Single()));
		}

		[Fact]
		public void SmartDataOfASchemeIsLookedUpForTheCompany()
		{
			Guid scheme = Guid.NewGuid(), item = Guid.NewGuid(), old = Guid.NewGuid(), other = Guid.NewGuid();
			// Builds one entry in the JSON shape the local server serves; begin is fixed in the
			// past and only end varies.
			Func<Guid, string, DateTime, JObject> entry = (id, owner, end) => new JObject { ["uuid"] = id.ToString(), ["scheme"] = scheme.ToString(), ["owner"] = owner,
				["descr"] = "entry " + id, ["begin"] = "2001-01-02T00:00:00", ["end"] = end.ToString("s"), ["blob"] = "<cvagent/>" };
			// Three entries: the owner's, in effect for another year; the owner's, which ended two
			// days ago; and another owner's, still in effect.
			File.WriteAllText(Path.Combine(fx.Root, "smartdata.json"), new JArray(entry(item, "ann", DateTime.Now.AddYears(1)), entry(old, "ann", DateTime.Now.AddDays(-2)),
				entry(other, "bob", DateTime.Now.AddYears(1))).ToString());

			var found = ThroughLocalServer(() => Settled(h => SmartItems.LookupShallow(h, new List<Guid> { scheme }, "ann")));
			Assert.Equal(new[] { item }, found.Select(i => i.uuid)); // in effect and the company's own
			// With the last argument false, the ended entry is counted too, giving two.
			Assert.Equal(2, SmartItems.LookupShallow(null, new List<Guid> { scheme }, "ann", false).Count);
		}
	}
}

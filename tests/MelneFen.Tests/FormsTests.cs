using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using BriveRex;
using CT;
using Exchangers;
using FormClass;
using LoanProspector;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>Forms (019) and Loan Prospector (022): form definitions, rights, the LP exchange.</summary>
	[Collection("ServicePath")] // sets ServicePath and the process-wide repository's functions
	public class FormsTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public FormsTests(LocalServerFixture f) { fx = f; }

		/// <summary>A folder: values by path, a container with a storage key.</summary>
		class Folder : TestProvider
		{
			public Container container = new Container();
			public Folder() { container.Root = this; }
			protected override object _GetStep(IHandle n, ISymbol s) { return null; }
			public override object SetStep(ISymbol s, object val, SetFlags flgs) { return this; }
			public override object GetValueOf(IHandle h, string path) { object v; return data.TryGetValue(path, out v) ? v : path.StartsWith("*") ? new CTDataProviderBase[0] : null; }
			public override object SetValueOf(string path, object val, SetFlags flgs) { data[path] = val; return this; }
			public override IDataContainer MyContainer { get { return container; } }
		}

		class Container : TestContainer<Folder>
		{
			public long Key = 42;
			public override object GetKey(Type keytype) { return Key; }
		}

		internal static FormsDictionaryT Dictionary(string target)
		{
			var r = new Repository();
			r.SetValue("Target", target);
			return new FormsDictionaryT(r);
		}

		static T Settle<T>(Func<IMarkDirty, T> pull) { return CoreTests.Settle(pull); }

		internal static bool WaitFor(Func<bool> done)
		{
			for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
			return done();
		}

		const string FormXml = @"<Form Number='7' Name='Loan Estimate for {Borrower}'>
			<Page/><Page><Skip>x</Skip></Page>
			<focus setting='Role'><choice value='Loan Officer'/></focus>
			<focus setting='VRole'><choice value='Processor'/></focus>
			<focus setting='Type' OptOut='True'><notchoice value='FHA'/></focus>
			<focus setting='Task'><choice value='Apply'/><choice value='Close'/></focus>
			<workflow><prepare role='Loan Officer'/><prepare role='Processor' denyskip='True'/><guest path='Agent' canedit='True' cansign='True'/></workflow>
			</Form>";

		[Fact]
		public void FormReadsItsXml()
		{
			var fd = Dictionary("loan");
			var f = fd.FindOrAdd("loan", XElement.Parse(FormXml));
			Assert.True(f.IsLoaded);
			Assert.Equal(2, Settle(f.pull_pages.Get));
			Assert.Equal(new string[] { null, "x" }, Settle(f.pull_pageskipscripts.Get));
			Assert.Equal("WRPK", Settle(m => f.RightsTo(m, "Loan Officer")));
			Assert.Equal("RP", Settle(m => f.RightsTo(m, "Processor")));
			Assert.Equal("", Settle(m => f.RightsTo(m, "Clerk")));
			Assert.True(Settle(m => f.IsInProfile(m, new List<string> { "Type=VA" })));
			Assert.False(Settle(m => f.IsInProfile(m, new List<string> { "Type=FHA" })));
			Assert.False(Settle(m => f.IsInProfile(m, new List<string> { "State=CA" })));
			var second = new Form(f, 1); // the copy for the second Task step
			Assert.True(WaitFor(() => second.Step == "Close"));
			var b = new Folder();
			b.data["Borrower"] = "Ann Lee";
			Assert.Equal("Loan Estimate for Ann Lee", Settle(m => Form.EvaluateFormTitle(m, f.pull_name.Get(m), b)));
		}

		// A profile check that reads a new form's content while its first computation is still under way (FormSource's
		// lists computing on several threads) gets the <uninit/> stand-in: it waits, and keeps no empty focus sets.
		[Fact]
		public void AProfileCheckWaitsForTheFormsContent()
		{
			var f = Dictionary("loan").FindOrAdd("loan", XElement.Parse(FormXml));
			var keys = new List<string> { "Type=VA" };
			var h = MarkDirty.GetResponsiveHandle(null); // answered later: the content computes on a job
			Assert.False(f.IsInProfile(h, keys));
			Assert.True(h.Indeterminate);
			Assert.True(Settle(m => f.IsInProfile(m, keys)));
		}

		[Fact]
		public void RequestFormBatchesAndLoadsFromTheServer()
		{
			File.WriteAllText(Path.Combine(fx.Root, "forms", "forms7.xml"), new XElement("forms", XElement.Parse(FormXml)).ToString());
			Values.EditPoint.ServicePath = fx.Server.ServicePath + "/";
			var fd = Dictionary("forms7");
			var h = new Handle();
			Form f = fd.RequestForm(h, 7);
			Assert.True(h.Indeterminate);
			Assert.Same(f, Settle(m => fd.RequestForm(MarkDirty.GetHandle(m), 7)));
			Assert.Equal("Loan Estimate for {Borrower}", Settle(f.pull_name.Get));
		}

		[Fact]
		public void RightsComeFromGuestsAndAccessIsAnsweredByFormSource()
		{
			var f = Dictionary("loan").FindOrAdd("loan", XElement.Parse(FormXml));
			var b = new Folder();
			b.data["Agent"] = "ann";
			// the session's LoginName is a pull over the signed-in account (001 session.cs): a change marks readers dirty
			var login = new PullField<string>("ann");
			b.container.Session.SetGenerator<string>("LoginName", login.Get);
			var ifc = new FormSource.PseudoFormInContext(b, f);
			// ComputeRights reads f.IsWorksheet without a marker, so Settle can't wait for it: that read answers
			// the cache, true while the form's content is still <uninit/>. Wait for the settled flag first.
			Settle(f.pull_isworksheet.Get);
			Assert.Equal("RSW", new string(Settle(m => ifc.ComputeRights(m)).OrderBy(c => c).ToArray()));
			Assert.True(Settle(m => ifc.SignPermission(m)));
			new FormSource(new Repository());
			var access = Repository.InProcess.Get<Func<IMarkDirty, IPullPropertySource, string, bool>>("HasAccessToForm");
			Assert.True(Settle(m => access(m, ifc, "ann")));
			Assert.False(Settle(m => access(m, ifc, "bob")));
			login.Set("bob");
			Assert.Equal("", Settle(m => ifc.ComputeRights(m)));
		}

		// The anonymous login, not referred (a form with no later step), takes no guest's rights: only its role rights.
		[Fact]
		public void AnonymousUnreferredTakesNoGuestRights()
		{
			var f = Dictionary("loan").FindOrAdd("loan", XElement.Parse("<Form Number='8' Name='Disclosure'><Page/><workflow><guest path='Agent' canedit='True' cansign='True'/></workflow></Form>"));
			var b = new Folder();
			b.data["Agent"] = "anonymous";
			b.container.Session.SetGenerator<string>("LoginName", new PullField<string>("anonymous").Get);
			Settle(f.pull_isworksheet.Get);
			Assert.Equal("", Settle(m => new FormSource.PseudoFormInContext(b, f).ComputeRights(m)));
		}

		// The session's forms list as the program joins it (016 AgentView: new FormSource(session), the
		// session its own TargetInfo as 015 App sets it): the startup form 3 and the forms of the profile
		// serving the state (4, 5; 9 is unknown, so deprecated) make the master list, the profile keeps 3 and 4,
		// and priority sorts them.
		/// <summary>
		/// A folder (TY VA, ST CA, Agent ann) in a session of target, whose forms are the startup form 3
		/// and 4 (VA), 5 (FHA); the profile serving CA lists 4, 5 and the unknown 9.
		/// </summary>
		Folder FormsFolder(string target)
		{
			Values.EditPoint.ServicePath = fx.Server.ServicePath + "/";
			Directory.CreateDirectory(Path.Combine(fx.Root, target));
			new XElement("focussettings", new XElement("focus", new XAttribute("setting", "Type"), new XAttribute("profileposition", "1"), new XAttribute("path", "TY")),
				new XElement("focus", new XAttribute("setting", "State"), new XAttribute("path", "ST"))).Save(Path.Combine(fx.Root, target, "focussettings.xml"));
			Func<int, string, string, XElement> form = (n, prio, type) => XElement.Parse("<Form Number='" + n + "' priority='" + prio + "'" + (n == 3 ? " startup='True'>" : ">") +
				"<focus setting='State' OptOut='True'/><focus setting='Type'" + (type == null ? " OptOut='True'/>" : "><choice value='" + type + "'/></focus>") +
				"<workflow><guest path='Agent' canedit='True'/></workflow></Form>");
			new XElement("forms", form(3, "2", null), form(4, "1", "VA"), form(5, "0", "FHA")).Save(Path.Combine(fx.Root, "forms", target + ".xml"));
			new DataHClient().SetScopedData(XElement.Parse("<datah target='" + target + "' company='acme'><pr states='CA'>VA<f n='4'/><f n='5'/><f n='9'/></pr></datah>"));
			var b = new Folder();
			b.data["TY"] = "VA";
			b.data["ST"] = "CA";
			b.data["Agent"] = "ann";
			var s = b.container.Session;
			var owner = new User(12, XElement.Parse("<user username='acme'/>"), null);
			s.SetGenerator<User>("OwnerObject", m => owner);
			s.SetValue("Target", target);
			s.SetValue("TargetInfo", s);
			s.SetValue("DB", b);
			return b;
		}

		[Fact]
		public void FormSourceBuildsTheSessionsFormsList()
		{
			var b = FormsFolder("fsrc");
			var s = b.container.Session;
			var was = System.Net.WebRequest.DefaultWebProxy;
			System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://" + fx.Server.ServicePath, true); // static.example
			try
			{
				new FormSource(s);
				Assert.True(WaitFor(() => s.Get<FormSource>("FormSource") != null));
				Func<string, int[]> numbers = k => Settle(m => s.Pull<IEnumerable<Form>>(m, k)).Select(f => f.Number).ToArray();
				Assert.Equal(new[] { 3, 4, 5 }, numbers("MasterFormsList"));
				Assert.Equal(new[] { 3, 4 }, numbers("FilteredFormsList"));
				Assert.Equal(new[] { 4, 3 }, numbers("SortedForms"));
			}
			finally { System.Net.WebRequest.DefaultWebProxy = was; }
			// as 009 KnownEmail asks it: the guest of form 4 is the folder's Agent
			var ifc = new FormSource.PseudoFormInContext(b, Settle(m => s.Pull<IEnumerable<Form>>(m, "SortedForms")).First());
			Func<string, bool> access = who => Settle(m => Repository.InProcess.Call<IMarkDirty, IPullPropertySource, string, bool>("HasAccessToForm", m, ifc, who));
			Assert.True(access("ann"));
			Assert.False(access("bob"));
		}

		[Fact]
		public void StaticProfStatesLoadsTheProfilesByStateFromTheServer()
		{
			Values.EditPoint.ServicePath = fx.Server.ServicePath + "/";
			new DataHClient().SetScopedData(new XElement("datah", new XAttribute("target", "profs"), new XAttribute("company", "ann"),
				new XElement("pr", new XAttribute("states", "CA,TX"), "va.buy"), new XElement("pr", new XAttribute("states", "TX"), "fha.buy")));
			var ps = new FormSetup.StaticProfStates { target = "profs", company = "ann" };
			ps.Load();
			Assert.True(WaitFor(() => ps.AllStates.Count > 0));
			Assert.Equal(new[] { "CA", "TX" }, ps.AllStates);
			Assert.Equal(new List<string> { "fha.buy", "va.buy" }, ps.ProfilesForState("TX"));
			Assert.Equal(new List<string> { "va.buy" }, ps.ProfilesForState("CA"));
		}

		// Form 5 (FHA), which the profile lists, switched on by hand stays in the filtered list.
		[Fact]
		public void AHandAddedFormStaysInTheFilteredList()
		{
			var s = FormsFolder("fsrc2").container.Session;
			var was = System.Net.WebRequest.DefaultWebProxy;
			System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://" + fx.Server.ServicePath, true); // static.example
			try
			{
				var fs = new FormSource(s);
				Assert.True(WaitFor(() => s.Get<FormSource>("FormSource") != null));
				Func<int[]> filtered = () => Settle(m => s.Pull<IEnumerable<Form>>(m, "FilteredFormsList")).Select(f => f.Number).ToArray();
				Assert.Equal(new[] { 3, 4 }, filtered());
				fs.DirectlyActivate(5, true);
				Assert.True(WaitFor(() => filtered().Contains(5)));
			}
			finally { System.Net.WebRequest.DefaultWebProxy = was; }
		}

		// The form usage of a state settles (empty) when GetFormUsage fails, and a restart asks again.
		[Fact]
		public void FormUsageSettlesAfterAFailedLookup()
		{
			Values.EditPoint.ServicePath = fx.Server.ServicePath + "/";
			new DataHClient().SetScopedData(XElement.Parse("<datah target='fsrc3' company='acme'><pr states='CA'>VA<f n='4'/></pr></datah>"));
			var notes = new List<string>();
			var wasnote = ErrorManagement.DoMessageNotification;
			ErrorManagement.DoMessageNotification = n => { lock (notes) notes.Add(n); };
			try
			{
				Values.EditPoint.ServicePath = "127.0.0.1:1/"; // nothing answers
				var usage = new FormSource.MasterFN("fsrc3", "acme", "VA", "CA");
				Assert.Equal("", Settle(usage.Fullfill));
				Assert.StartsWith("Unable to retrieve form numbers", notes.Single());
				Values.EditPoint.ServicePath = fx.Server.ServicePath + "/";
				usage.Restart();
				Assert.True(WaitFor(() => usage.Result == "4"));
			}
			finally { ErrorManagement.DoMessageNotification = wasnote; Values.EditPoint.ServicePath = fx.Server.ServicePath + "/"; }
		}

		class Borrower : Folder { public override object serialize() { return "OB7"; } }

		// A form stored with its context (2005@AB4) names the object it is about.
		[Fact]
		public void AFormsContextResolvesToItsObject()
		{
			var b = new Folder();
			b.data["AB4"] = new CTDataProviderBase[] { new Borrower() };
			Assert.Equal("OB7", ExtendedDataSpace.QuickFICExtender.Property(QuickFIC.FromObject("2005@AB4"), null, b, "SafeContext", null));
		}

		const string Reply = "<LOAN_FEEDBACK><TRANSACTION LoanProspectorKeyIdentifier='K77' LoanProspectorTransactionIdentifier='T9' LoanProspectorLoanIdentifier='L5' LenderRegistrationIdentifier='R1'/></LOAN_FEEDBACK>";

		[Fact]
		public void LoanProspectorUploadAndFeedbackOverTheBrowser()
		{
			var notes = new List<string>();
			var was = ErrorManagement.DoMessageNotification;
			ErrorManagement.DoMessageNotification = s => { lock (notes) notes.Add(s); };
			try
			{
				var lp = new LoanProspectorXChange();
				string up = lp.PrepareUpload("<LOAN_APPLICATION><A/></LOAN_APPLICATION>");
				Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<!DOCTYPE LOAN_APPLICATION SYSTEM \"file:///R:/MS%26P?LP.com%20XML%20Option/LOANPROSPECTOR_REQUEST.4.0.DTD\">", up);
				Assert.Null(lp.PrepareUpload("<not xml"));
				Assert.StartsWith("LoanProspectorXChange: Error parsing upload data", notes.Single());
				notes.Clear();
				Assert.Equal("a+b%2F%26c.d_e-f", LoanProspectorXChange.URLEncodeFreddieStyle("a b/&c.d_e-f"));

				// the view page answers with the feedback form, which the browser stand-in reads
				Directory.CreateDirectory(Path.Combine(fx.Root, "lp"));
				File.WriteAllText(Path.Combine(fx.Root, "lp", "IndexServlet"), "<html><body><form name=\"dataForm\" method=\"post\">" +
					"<textarea name=\"responseData\">" + System.Net.WebUtility.HtmlEncode(Reply) + "</textarea><input type=\"hidden\" name=\"LOSAppNum\" value=\"A-100\"></form></body></html>");
				lp.BaseUrl = fx.Http("lp/IndexServlet");
				lp.GoTransaction("T9");
				Assert.True(WaitFor(() => { lock (notes) return notes.Any(); }));
				Assert.Equal("A-100", lp.LoanAppNum);
				Assert.Equal("K77", lp.lpiKey);
				Assert.Equal("T9", lp.lpiTran);
				Assert.Equal("L5", lp.lpiLoanIdentifier);
				// no folder lookup is registered in this process: the feedback says so
				Assert.Contains("contains the Key value K77, but there is no method", notes.Single());
			}
			finally { ErrorManagement.DoMessageNotification = was; }
		}

		// A send from the UI thread goes out on a job; Loan Prospector's feedback page comes back and,
		// past the question "apply feedback to it?" (a WPF message box), its key is assigned to the folder, the agent
		// service taking the alias (AgentView's AssignAlias).
		[Fact]
		public void LoanProspectorSendComesBackWithAKeyTheFolderTakes()
		{
			var notes = new List<string>();
			var was = ErrorManagement.DoMessageNotification;
			var wasmain = TrackedJob.IsInMainThread;
			var ui = Thread.CurrentThread;
			ErrorManagement.DoMessageNotification = s => { lock (notes) notes.Add(s); };
			TrackedJob.IsInMainThread = () => Thread.CurrentThread == ui; // as the WPF dispatcher answers it
			CT.Values.EditPoint.ServicePath = fx.Server.ServicePath;
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "ann@example.com"))
				fx.Server.AgentData.AddUser("ann@example.com", "secret", 7, "processor");
			var agent = new AgentData.AgentDataClient();
			agent.Login2("ann@example.com", "secret");
			Repository.InProcess.SetFunc<string, int, string>("AssignAlias", (a, k) => agent.AssignAlias(a, k, null));
			try
			{
				var lp = new LoanProspectorXChange { BaseUrl = fx.Http("lp-credit/IndexServlet") };
				lp.SendExternal(lp.PrepareUpload("<LOAN_APPLICATION><MORTGAGE_TERMS LenderCaseIdentifier='WBB12'/></LOAN_APPLICATION>"));
				Assert.True(WaitFor(() => { lock (notes) return notes.Any(); }));
				Assert.Equal("WBB12", lp.LoanAppNum);
				var msg = new LoanProspectorXChange.FeedBackMessage { LOSAppNum = lp.LoanAppNum };
				msg.Consume(lp.XmlReply);
				var b = new Folder();
				typeof(LoanProspectorXChange).GetMethod("ApplyFeedback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { msg, b });
				Assert.Equal(lp.lpiKey, b.data["FA3100/CT8441"]);
				Assert.Equal(42, fx.Server.AgentData.LookupAlias("lpkey:" + lp.lpiKey));
			}
			finally { ErrorManagement.DoMessageNotification = was; TrackedJob.IsInMainThread = wasmain; Repository.InProcess.SetValue("AssignAlias", null); }
		}

		[Fact]
		public void PostProcessAppliesTheReplyToAFolder()
		{
			var pp = new PostProcess(null);
			pp.Consume(XElement.Parse(Reply));
			Assert.Equal("T9", pp.TransactionId);
			var aliases = new List<string>();
			Repository.InProcess.SetFunc<string, int, string>("AssignAlias", (a, k) => { aliases.Add(a + "@" + k); return "OK"; });
			Repository.InProcess.SetFunc<XElement, string, Guid>("SaveXmlBlob", (x, n) => new Guid("00000000-0000-0000-0000-000000000009"));
			var b = new Folder();
			try { pp.ApplyTo(b); }
			finally { Repository.InProcess.SetValue("AssignAlias", null); Repository.InProcess.SetValue("SaveXmlBlob", null); }
			Assert.Equal(new[] { "lpkey:K77@42" }, aliases);
			Assert.Equal("K77", b.data["FA3100/CT8441"]);
			Assert.Equal("L5", b.data["FA3100/CT13916"]);
			Assert.Equal("00000000000000000000000000000009", b.data["*CT13511[CT13512='T9']/CT13513"]);

			// a folder holding another key takes nothing
			var other = new Folder();
			other.data["FA3100/CT8441"] = "K1";
			pp.ApplyTo(other);
			Assert.Single(other.data);
		}
	}
}

/*
 * These tests start one local replacement server per test class on a temporary folder and drive
 * the program's network clients against it: raw WebManager calls, the MeldeTro-dispatched focus,
 * agent, xdict and data-h services, pub/sub, and the bankbox portal session. A module initializer
 * runs before any test to point user settings at a private folder and to raise the thread pool's
 * minimum. The fixture writes the served files before starting the server, then accepts that
 * server's certificate by thumbprint. The process-wide EditPoint.ServicePath, web proxy and
 * certificate callback are shared, which is why parallel test runs are switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using CT.Net;
using MeldeTro;
using MelneFenServer;
using Xunit;
// The program keeps process-wide state (ServicePath, the web proxy, the repository, MTWaits): test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { } }

namespace MelneFen.Tests
{
	/// <summary>
	/// Runs once when the test assembly loads, before any test. It gives the run an empty
	/// user-settings folder next to the test binaries, so saved settings never leak in from earlier
	/// runs or other checkouts. It also raises the thread pool minimum to 64 worker and 64 I/O
	/// threads, so the in-process server can still answer while tests block waiting for it.
	/// </summary>
	static class TestProcess
	{
		/// <summary>Setting EditPoint.ServicePath saves the user settings, which Mono keeps under $XDG_DATA_HOME
		/// (else ~/.local/share, shared by every checkout on the machine): each run starts on an empty
		/// folder beside the test assembly instead.</summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void OwnUserSettings()
		{
			string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "usersettings");
			// The folder may not exist yet on the first run, so any delete failure is ignored.
			try { Directory.Delete(dir, true); } catch { }
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
			// the local server answers on pool threads while the tests' blocking calls hold others:
			// on a machine of one or two cores the pool's slow growth would starve the server
			System.Threading.ThreadPool.SetMinThreads(64, 64);
		}
	}
}

namespace MelneFen.Tests
{
	/// <summary>The local replacement server on a temporary folder, trusted by its certificate.</summary>
	public class LocalServerFixture : IDisposable
	{
		public readonly LocalServer Server;
		/// <summary>
		/// The GUID makes each fixture's root unique, so parallel or leftover runs never share
		/// served files.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "melnefen-net-" + Guid.NewGuid().ToString("N"));

		public LocalServerFixture()
		{
			Directory.CreateDirectory(Path.Combine(Root, "forms"));
			File.WriteAllText(Path.Combine(Root, "hello.txt"), "hello from the local server");
			// Two forms for target "loan": form 10 is a startup form requiring Type choice FHA,
			// and form 11 opts out with a notchoice of FHA; the form-set and focus-search tests
			// rely on exactly these.
			new XElement("forms",
				new XElement("Form", new XAttribute("number", 10), new XAttribute("startup", "True"), new XElement("focus", new XAttribute("setting", "Type"), new XElement("choice", new XAttribute("value", "FHA")))),
				new XElement("Form", new XAttribute("number", 11), new XElement("focus", new XAttribute("setting", "Type"), new XAttribute("OptOut", "True"), new XElement("notchoice", new XAttribute("value", "FHA")))))
				.Save(Path.Combine(Root, "forms", "loan.xml"));
			// The served folder is fully written before the server is started.
			Server = LocalServer.Start(Root);
			string thumb = Server.Certificate.Thumbprint;
			// A process-wide callback: a certificate passes when it has no policy errors, or when
			// its thumbprint equals the local server's self-issued one.
			ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, err) => err == System.Net.Security.SslPolicyErrors.None || new System.Security.Cryptography.X509Certificates.X509Certificate2(cert).Thumbprint == thumb;
		}

		/// <summary>
		/// Both helpers build URLs on the server's ServicePath, which is a host and port with no
		/// scheme.
		/// </summary>
		public string Http(string page) { return "http://" + Server.ServicePath + "/" + page; }
		public string Https(string page) { return "https://" + Server.ServicePath + "/" + page; }

		/// <summary>
		/// Leftover files that cannot be deleted are ignored so that disposal never throws.
		/// </summary>
		public void Dispose() { Server.Stop(); try { Directory.Delete(Root, true); } catch { } }
	}

	public class NetTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public NetTests(LocalServerFixture f) { fx = f; }

		[Fact]
		public void WebManagerGetsAFileAndPostsACall()
		{
			var get = new WebManager("get") { Url = fx.Http("hello.txt") };
			Assert.Equal("hello from the local server", get.FetchOrThrow());
			Assert.StartsWith("200", get.Status);

			var post = new WebManager("post") { Url = fx.Http("xdict.aspx") };
			post.AppendData("method=GetSimpleSchema&list=" + Uri.EscapeDataString("amount:decimal,name"));
			XElement schema = post.FetchXmlOrThrow();
			// The first two element descendants are skipped, leaving the element entries for the
			// requested list's names in order.
			Assert.Equal(new[] { "amount", "name" }, schema.Descendants().Where(e => e.Name.LocalName == "element").Select(e => (string)e.Attribute("name")).Skip(2));
		}

		[Fact]
		public void WebManagerReportsTheServersErrorAfterItsRetries()
		{
			int errors = 0;
			// OnEveryError is static, so only calls to focussupport are counted, and the handler
			// is cleared in finally so other tests are unaffected.
			WebManager.OnEveryError = (ex, canretry, man) => { if (man.Url.Contains("focussupport")) Interlocked.Increment(ref errors); };
			try
			{
				var wm = new WebManager("bad call") { Url = fx.Http("focussupport.aspx"), RetryCount = 1 };
				wm.SetParam("method", "NoSuchMethod");
				wm.Fetch(out Exception ex);
				Assert.IsType<WebException>(ex);
				Assert.Equal("Unknown method: NoSuchMethod", ex.Message);
				// RetryCount 1 means the first attempt plus one retry, so the handler sees two
				// errors before Fetch gives up.
				Assert.Equal(2, errors);
			}
			finally { WebManager.OnEveryError = null; }
		}

		[Fact]
		public void CallMethodRoundTripsThroughTheMeldeTroDispatch()
		{
			var ws = new FocusSupportClient.ClientWS("http://" + fx.Server.ServicePath + "/");
			XElement set = ws.GetFormSetForTarget("loan", true, "11,99");
			// Requested form 11 comes first, then startup form 10; the unknown number 99 comes
			// back in a notfound element.
			Assert.Equal(new[] { "11", "10" }, set.Elements("Form").Select(f => (string)f.Attribute("number")));
			Assert.Equal("99", (string)set.Element("notfound").Attribute("Number"));

			var q = new XElement("query", new XAttribute("target", "loan"), new XElement("focus", new XAttribute("setting", "Type"), new XElement("choice", new XAttribute("value", "VA"))));
			// A query for Type VA returns only form 11, whose rule is a notchoice of FHA; form 10
			// requires FHA.
			Assert.Equal(new[] { "11" }, ws.FindFocusForms(q).Elements("Form").Select(f => (string)f.Attribute("number")));
		}

		[Fact]
		public void ADispatchedValueConvertsToANullableParameter()
		{
			// The dispatched text "12" must become a boxed int for an int? parameter.
			Assert.Equal(12, HandlerArg.ConversionFromValue("12", typeof(int?)));
		}

		[Fact]
		public void BeginCallDeliversAndCancelEndsWithCancelException()
		{
			var ws = new FocusSupportClient.ClientWS("http://" + fx.Server.ServicePath + "/");
			var done = new ManualResetEventSlim();
			XElement got = null;
			ws.BeginGetFormSetForTarget(new AsyncScope<XElement>(x => { got = x; done.Set(); }), "loan", false, "10");
			// The callback runs on another thread, so the test waits up to 20 seconds for it.
			Assert.True(done.Wait(20000));
			Assert.Equal("10", (string)got.Element("Form").Attribute("number"));

			var cancelled = new ManualResetEventSlim();
			Exception err = null;
			bool delivered = false;
			ReplyHandler h = ws.BeginGetFormSetForTarget(new AsyncScope<XElement>(x => delivered = true) { OnException = e => { err = e; cancelled.Set(); } }, "loan", false, "10");
			// Cancelling at once routes the call to OnException with a CancelException, and the
			// success callback must never run.
			h.Cancel();
			Assert.True(cancelled.Wait(20000));
			Assert.IsType<CancelException>(err);
			Assert.False(delivered);
		}

		[Fact]
		public void AuthenticatedMethodRefusesMissingOrWrongCredentialsAndMetaDocuments()
		{
			var none = new WebManager { Url = fx.Https("agentdata.aspx") };
			none.SetParam("method", "GetMyUserInfo");
			none.Fetch(out Exception ex);
			// With no credentials, the server rejects the call because the user parameter is
			// missing.
			Assert.Equal("Required parameter not found: user", ex?.Message);

			var wrong = new WebManager { Url = fx.Https("agentdata.aspx") };
			wrong.SetParam("method", "GetMyUserInfo");
			// Credentials travel as CT-PARAM- headers; an unknown user with a bad token gets
			// "permission denied".
			wrong.SetHeader("CT-PARAM-user", "nobody@example.com");
			wrong.SetHeader("CT-PARAM-password", "not-a-token");
			wrong.Fetch(out ex);
			Assert.Equal("permission denied", ex?.Message);

			var meta = new WebManager { Url = fx.Http("xdict.aspx") };
			meta.SetParam("method", "meta");
			// The meta method describes each method of xdict; Lookup should carry one XML comment
			// and exactly one parameter flagged getsBig, named list.
			XElement lookup = meta.FetchXmlOrThrow().Elements("method").Single(m => (string)m.Attribute("name") == "Lookup");
			Assert.Contains("Lookup form/page/ordinal", lookup.Nodes().OfType<XComment>().Single().Value);
			Assert.Equal("list", (string)lookup.Elements("parameter").Single(p => (bool?)p.Attribute("getsBig") == true).Attribute("name"));
		}
	}
}

namespace MelneFen.Tests
{
	/// <summary>The agent service's jobs through AgentDataClient, with ServicePath on the local server.</summary>
	[Collection("ServicePath")]
	public class AgentDataTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public AgentDataTests(LocalServerFixture f)
		{
			fx = f;
			// xUnit builds a new instance of this class for each test while the fixture is shared,
			// so the user is added only if missing.
			CT.Values.EditPoint.ServicePath = fx.Server.ServicePath;
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "ann@example.com"))
				fx.Server.AgentData.AddUser("ann@example.com", "secret", 7, "processor");
		}

		[Fact]
		public void Login2GetsATokenAndAWrongPasswordGetsTheRefusal()
		{
			var c = new AgentData.AgentDataClient();
			XElement ok = c.Login2("ann@example.com", "secret");
			// A successful Login2 stores the token from the reply's token attribute on the client.
			Assert.False(string.IsNullOrEmpty(c.AuthenticationToken));
			Assert.Equal((string)ok.Attribute("token"), c.AuthenticationToken);
			Assert.Equal("ann@example.com", (string)c.GetMyUserInfo().Attribute("username"));

			var bad = new AgentData.AgentDataClient();
			XElement no = bad.Login2("ann@example.com", "wrong");
			Assert.Equal("error", no.Name.LocalName);
			Assert.Equal("Login refused: unknown login name or wrong password", no.Value);
			// A refused login comes back as an error element instead of an exception, and leaves
			// no token set.
			Assert.Null(bad.AuthenticationToken);
		}

		[Fact]
		public void XDictLookupAnswersTheEntriesTheServerHolds()
		{
			// The xdict file is written under the fixture root during the test; the prefix
			// loan:1003/1/ matches only the first entry.
			Directory.CreateDirectory(Path.Combine(fx.Root, "xdict"));
			new XElement("xdict", new XElement("e", new XAttribute("key", "loan:1003/1/5"), new XAttribute("box", "CT9813")), new XElement("e", new XAttribute("key", "loan:1003/2/1")))
				.Save(Path.Combine(fx.Root, "xdict", "loan.xml"));
			XElement found = new xdict.XDirenleVex().Lookup("loan:1003/1/");
			Assert.Equal("CT9813", (string)found.Elements("e").Single().Attribute("box"));
		}

		[Fact]
		public void PostedAttachmentAndItsPartComeBackTheSame()
		{
			var c = new AgentData.AgentDataClient();
			c.Login2("ann@example.com", "secret");
			var part = System.Text.Encoding.UTF8.GetBytes("<snapshot a=\"1\"/>");
			var ms = new MemoryStream();
			using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
			using (var s = zip.CreateEntry("Documents/1/DataSnapshot.xml").Open()) s.Write(part, 0, part.Length);
			byte[] package = ms.ToArray();
			Guid key = Guid.NewGuid();
			// The package is a zip whose single entry is the part, so RetrievePart with the entry
			// path (with a leading slash) must return the same bytes.
			Assert.True(c.PostAttachment(key, package, "snapshot", "xps", 1, 3, Guid.Empty, null));
			Assert.Equal(package, c.RetrieveAttachment(key));
			Assert.Equal(part, c.RetrievePart(key, "/Documents/1/DataSnapshot.xml"));
		}

		[Fact]
		public void SearchAssistFindsAControlOfAPageAndFlagsARepeatedOrdinal()
		{
			XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
			// A XAML page whose x:Name values act as ordinals; ordinal 4 is used twice on purpose.
			var page = new XElement("Canvas", new XAttribute(XNamespace.Xmlns + "x", x),
				new XElement("Grid", new XAttribute(x + "Name", "0")),
				new XElement("Output", new XAttribute(x + "Name", "1"), new XAttribute("Prompt", "Borrower"), new XAttribute("Width", "90")),
				new XElement("Blue", new XAttribute(x + "Name", "2"), new XAttribute("Global", "3")),
				new XElement("Output", new XAttribute(x + "Name", "4")), new XElement("Output", new XAttribute(x + "Name", "4")));
			var sa = new xdict.SearchAssist(page);
			// Finding ordinal 2 reports its Global, ordinal, editability and element name as
			// attributes in that order.
			XElement e = sa.Find("2", 1003, 1, out int glob);
			Assert.Equal(new[] { "Global=3", "po=2", "canedit=True", "controltype=Blue" }, e.Attributes().Select(a => a.Name + "=" + a.Value));
			Assert.Equal("Borrower", (string)sa.Find("1", 1003, 1, out glob).Attribute("Prompt"));
			// g(3) searches by Global 3 and answers with that control's ordinal, 2.
			Assert.Equal("2", sa.Find("g(3)", 1003, 1, out glob).Value);
			Assert.Equal("ordinal repeated more than once", (string)sa.Find("4", 1003, 1, out glob).Attribute("error"));
		}

		[Fact]
		public void PublishedMessageReachesTheTypedHandlerUntilUnsubscribed()
		{
			// PubSub.Notifs is static: its keys are set before any subscribe or publish.
			PubSub.Notifs.publishkey = "pub"; PubSub.Notifs.subscribekey = "sub";
			var got = new System.Collections.Concurrent.BlockingCollection<int>();
			Action<Dictionary<string, int>, string, long> h = (d, ch, t) => got.Add(d["n"]);
			PubSub.Notifs.subscribe("to#ann", h, true);
			PubSub.Notifs.publish("to#ann", new Dictionary<string, int> { { "n", 5 } });
			// Delivery is asynchronous, so the test waits up to 20 seconds for the value.
			Assert.True(got.TryTake(out int n, 20000));
			Assert.Equal(5, n);
			PubSub.Notifs.unsubscribe("to#ann", h, true);
			PubSub.Notifs.publish("to#ann", new Dictionary<string, int> { { "n", 6 } });
			// After unsubscribing, nothing may arrive within one second.
			Assert.False(got.TryTake(out n, 1000));
		}
	}
}

namespace MelneFen.Tests
{
	using BankBoxPortal;

	/// <summary>The portal session (bankbox) on the local server: folders, totals and todos, profile history.</summary>
	[Collection("ServicePath")]
	public class SessionTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public SessionTests(LocalServerFixture f)
		{
			fx = f;
			CT.Values.EditPoint.ServicePath = fx.Server.ServicePath;
			// Sessions create their collections through this static hook; here each one becomes a
			// SimpleListOf of the requested type.
			CT.MarkDirty.CreateCollection = t => Activator.CreateInstance(typeof(CT.SimpleListOf<>).MakeGenericType(t));
		}

		/// <summary>A new session signed in as the first window does it: on its session repository (info), then Login.</summary>
		bankbox LoggedIn(string login, CT.Repository info = null)
		{
			// Each login is created once with password pw; the 9 given here is what the hats test
			// reads back.
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == login)) fx.Server.AgentData.AddUser(login, "pw", 9);
			var bb = new bankbox { SessionInfo = info };
			Assert.Equal("login", bb.Login(login, "pw").Name.LocalName);
			return bb;
		}

		static T Until<T>(Func<T> get, Func<T, bool> done)
		{
			T v = get();
			// Polls every 100 ms for up to 20 seconds and returns the last value even when not
			// done, so the assertion shows what was last seen.
			for (var end = DateTime.Now.AddSeconds(20); !done(v) && DateTime.Now < end; v = get()) Thread.Sleep(100);
			return v;
		}

		static XElement Cv(Guid g) { return new XElement("cvagent", new XAttribute("uuid", g.ToString("N")), new XElement("fields")); }
		/// <summary>The session's folder count and its filtered folders' names, as settled values (the
		/// filtered list's pull is private: FilteredFolders is only its presentation copy).</summary>
		static string Names(bankbox bb)
		{
			// pull_filteredfolders is private on session, so it is read by reflection.
			var filtered = (CT.PullCollection<Folder>)typeof(session).GetField("pull_filteredfolders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(bb);
			int count = new CT.SyncEvalPull<List<Folder>>(m => bb.pull_folders.Get(m)).Provide(TimeSpan.FromSeconds(5)).Count;
			// A null filtered list counts as empty; names are sorted so the expected string does
			// not depend on server order.
			return count + ":" + string.Join(",", (new CT.SyncEvalPull<List<Folder>>(m => filtered.Get(m)).Provide(TimeSpan.FromSeconds(5)) ?? new List<Folder>()).Select(f => f.Name).OrderBy(n => n));
		}

		[Fact]
		public async System.Threading.Tasks.Task SessionListsPostedFoldersThroughItsFiltersAndMovesTheirState()
		{
			bankbox bb = LoggedIn("dan@example.com");
			var srv = fx.Server.AgentData;
			Folder adams = bb.NewFolder(0, Guid.NewGuid());
			adams.pullf_name.Set("Adams");
			adams.Data = Cv(adams.UUIDAbs);
			await adams.PostTaskAsync(false, false);
			var stored = srv.Folders.Single(f => f.uuid == adams.UUIDAbs);
			Assert.Equal(adams.IdSync, stored.id);
			// Baker is made non-viable, Cole 30 days old, and Seedling is posted with the first
			// flag true, which the JustSeeds filter selects.
			bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Baker", false, false);
			srv.Folders.Last().viable = false;
			bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Cole", false, false);
			srv.Folders.Last().createdon = DateTime.UtcNow.AddDays(-30);
			bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Seedling", true, false);

			bb.StartSession();
			// The count and the unfiltered names include Adams, Baker and Cole, but not Seedling.
			Assert.Equal("3:Adams,Baker,Cole", Until(() => Names(bb), n => n == "3:Adams,Baker,Cole"));
			bb.ViableOnly = true;
			bb.AgeLimitDays = 7;
			// Viable-only drops Baker and the seven-day age limit drops Cole, leaving Adams.
			Assert.Equal("3:Adams", Until(() => Names(bb), n => n == "3:Adams"));
			bb.JustSeeds = true;
			Assert.Equal("1:Seedling", Until(() => Names(bb), n => n == "1:Seedling"));

			// FinishCheckout sets Data before Loaded and CheckedOutBy, then raises DataReady: wait for that.
			var ready = new ManualResetEventSlim();
			// The handler is attached before CheckOut so that a fast DataReady is not missed.
			adams.DataReady += x => ready.Set();
			bb.CheckOut(adams, false);
			Assert.True(ready.Wait(20000));
			Assert.Equal(srv.Accounts.Single(a => a.login == "dan@example.com").id, stored.checkedOutBy);
			adams.Data.Element("fields").SetAttributeValue("CT9813", "720");
			// The attribute written into the checked-out data must reach the server on check-in,
			// and the check-out must be cleared.
			await adams.CheckInTaskAsync(true);
			Assert.Equal(0, stored.checkedOutBy);
			Assert.Equal("720", (string)stored.data.Element("fields").Attribute("CT9813"));

			await adams.CheckOutTaskAsync(false);
			bb.UndoCheckout(adams);
			// After undoing a fresh check-out, the server status settles back to normal.
			Assert.Equal("normal", Until(() => stored.status, s => s == "normal"));
		}

		[Fact]
		public void SavedTotalsAreStoredAndTheTodoReachesTheNotifiedLogin()
		{
			var proxy = WebRequest.DefaultWebProxy;
			// Calls are sent through a proxy at the local server's port with local bypass; the
			// previous proxy is restored in finally.
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", fx.Server.Port) { BypassProxyOnLocal = true };
			try
			{
				bankbox bb = LoggedIn("eve@example.com");
				Guid g = Guid.NewGuid();
				int id = bb.CTWebClient.PostNew(Cv(g), "Fisher", false, false);
				Folder f = bb.NewFolder(id, g);
				var todo = new CT.foldertodo { folder = g, target = "loan", company = "9" };
				todo.issues.Add(new CT.issuetodo { uuid = Guid.NewGuid(), serial = "1", description = "Appraisal", comment = "order it", satisfied = false, noticed = DateTime.Now, notify = new List<string> { "email!fay@example.com" } });
				f.SaveTotals(new XElement("totals", new XAttribute("loan", 1000)), "1", todo);
				// Waits until the session has no data saves pending, so the stored totals can be
				// read.
				Until(() => bb.HasDataSavesPending, p => !p);
				Assert.Equal("1000", (string)fx.Server.AgentData.Folders.Single(x => x.id == id).totals.Attribute("loan"));

				bankbox fay = LoggedIn("fay@example.com");
				var got = Until(() => fay.GetTodos(null, g), l => l != null);
				Assert.Equal("Appraisal", got.Single().Description);
				Assert.False(got.Single().Satisfied);
				Assert.Null(LoggedIn("gus@example.com").GetTodos(null, g));
			}
			finally { WebRequest.DefaultWebProxy = proxy; }
		}

		[Fact]
		public void HistoryKeepsTheLast25AndComesBackWithTheProfile()
		{
			bankbox bb = LoggedIn("hal@example.com");
			var loan = new CT.Repository();
			loan.SetValue("Target", "loan");
			bb.SessionInfo = loan;
			// Thirty entries with ids 1 to 30; only the last 25 are kept, so ids 6 to 30 come
			// back.
			for (int i = 1; i <= 30; i++) bb.SetHistory(i, new DateTime(2024, 1, i));
			bb.SaveHistory(true);
			XElement got = null;
			bb.FetchProfile("focus.history", "loan", x => got = x);
			var ids = Until(() => got, x => x != null).Elements("h").Select(h => (int)h.Attribute("id")).ToList();
			Assert.Equal(Enumerable.Range(6, 25), ids.OrderBy(i => i));

			bankbox again = LoggedIn("hal@example.com");
			again.SessionInfo = loan;
			again.StartSession();
			Assert.Equal(new DateTime(2024, 1, 30), Until(() => again.GetHistory(null, 30), d => d != DateTime.MinValue));
			// Id 5 was dropped, so the new session has no date for it.
			Assert.Equal(DateTime.MinValue, again.GetHistory(null, 5));
		}

		[Fact]
		public void ScopedDataSetByHandIsWhatTheDataHClientReads()
		{
			var set = new WebManager { Url = "https://" + fx.Server.ServicePath + "/datahws2.aspx" };
			set.SetParam("method", "SetScopedData");
			set.AppendData("changeto=" + new XElement("datah", new XAttribute("target", "loan"), new XAttribute("company", "9.bizdays"), new XElement("closed", "2024-12-25")));
			string version = set.FetchOrThrow();

			var done = new ManualResetEventSlim();
			XElement got = null;
			new BriveRex.DataHClient().BeginGetScopedData(new AsyncScope<XElement>(x => { got = x; done.Set(); }), "loan", "9.bizdays");
			Assert.True(done.Wait(20000));
			Assert.Equal("2024-12-25", (string)got.Element("closed"));
			// The set call's reply text is "New version:" followed by the version the data-h
			// client later reads.
			Assert.Equal("New version:" + (string)got.Attribute("version"), version);
		}

		static CT.Repository Loan() { var r = new CT.Repository(); r.SetValue("Target", "loan"); return r; }

		// The program stores its default target as none (Folder.target, PostNewTaskAsync); the drawer's query names "loan"
		[Fact]
		public async System.Threading.Tasks.Task FoldersOfTheDefaultTargetAreListed()
		{
			bankbox bb = LoggedIn("ida@example.com");
			Folder ives = bb.NewFolder(0, Guid.NewGuid());
			ives.pullf_name.Set("Ives");
			ives.Data = Cv(ives.UUIDAbs);
			await ives.PostTaskAsync(false, false);
			var query = new session.jsonquerynoseed { target = "loan", createdAfter = DateTime.Now.AddDays(-90) };
			// The default-target folder must be matched by a query naming loan; the reply is the
			// matching id as text.
			Assert.Equal(ives.IdSync.ToString(), bb.CTWebClient.Query(Newtonsoft.Json.JsonConvert.SerializeObject(query)));
		}

		// The report (ReportManager's __RunBack) queries {date, meta, who}: who its target, date the creation minimum
		[Fact]
		public void AReportsQueryListsItsTargetsFoldersMadeAfterItsDate()
		{
			bankbox bb = LoggedIn("mae@example.com");
			int mason = bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Mason", false, false);
			bb.CTWebClient.PostNew(new XElement("cvagent", new XAttribute("uuid", Guid.NewGuid().ToString("N")), new XAttribute("target", "heloc")), "Hale", false, false);
			bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Old", false, false);
			fx.Server.AgentData.Folders.Last().createdon = DateTime.UtcNow.AddDays(-30);
			string query = Newtonsoft.Json.JsonConvert.SerializeObject(new { date = DateTime.Today.AddDays(-7), meta = true, who = "loan" });
			// Hale has another target and Old is 30 days old, so only Mason is listed.
			Assert.Equal(mason.ToString(), bb.CTWebClient.Query(query));
		}

		// The report's date is the program's local time without a zone (ReportManager.mindate parses its parameter);
		// createdon is kept in UTC: a folder made before the cut is not listed where local time is not UTC
		[Fact]
		public void AReportsDateIsTheSameInstantInAnyTimeZone()
		{
			bankbox bb = LoggedIn("ned@example.com");
			bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Early", false, false);
			fx.Server.AgentData.Folders.Last().createdon = DateTime.UtcNow.AddMinutes(-1);
			string tz = Environment.GetEnvironmentVariable("TZ");
			// TZ is forced to a non-UTC zone, and the cached zone data is cleared so DateTime.Now
			// uses the new zone.
			Environment.SetEnvironmentVariable("TZ", "America/Chicago");
			TimeZoneInfo.ClearCachedData();
			try
			{
				// Round-tripping through the "s" format drops the zone, giving a local time
				// without a kind like the report's parameter.
				DateTime cut = DateTime.Parse(DateTime.Now.ToString("s"));
				int late = bb.CTWebClient.PostNew(Cv(Guid.NewGuid()), "Late", false, false);
				// Early was created a minute before the cut, so only Late must be listed.
				Assert.Equal(late.ToString(), bb.CTWebClient.Query(Newtonsoft.Json.JsonConvert.SerializeObject(new { date = cut, meta = true, who = "loan" })));
			}
			finally { Environment.SetEnvironmentVariable("TZ", tz); TimeZoneInfo.ClearCachedData(); }
		}

		// AgentView.OnUndoCheckout sends no session id (Folder.Unload of a folder not loaded: UndoCheckoutTaskAsync);
		// the account's own check-out is undone
		[Fact]
		public async System.Threading.Tasks.Task UndoCheckoutWithoutTheSessionIdIsDone()
		{
			bankbox bb = LoggedIn("jon@example.com");
			Guid g = Guid.NewGuid();
			Folder f = bb.NewFolder(bb.CTWebClient.PostNew(Cv(g), "Jones", false, true), g);
			// The flag is reset in finally so that later calls on this client send the session id
			// again.
			bb.CTWebClient.SuppressSessionId = true;
			try { await bb.UndoCheckoutTaskAsync(f); }
			finally { bb.CTWebClient.SuppressSessionId = false; }
			Assert.Equal(0, fx.Server.AgentData.Folders.Single(x => x.uuid == g).checkedOutBy);
		}

		// A new session starts with the stored history (else its first fetch saves an empty one over it)
		[Fact]
		public void NewSessionStartsWithTheStoredHistory()
		{
			bankbox first = LoggedIn("kim@example.com", Loan());
			for (int i = 1; i <= 4; i++) first.SetHistory(100 + i, new DateTime(2024, 2, i));
			first.SaveHistory(true);
			bankbox next = LoggedIn("kim@example.com", Loan());
			Assert.Equal(new DateTime(2024, 2, 4), Until(() => next.GetHistory(null, 104), d => d != DateTime.MinValue));
		}

		// UserManagement asks GetHats with the account id alone; the contract's other arguments are optional
		[Fact]
		public void HatsAreAnsweredForTheAccountIdAlone()
		{
			bankbox bb = LoggedIn("lee@example.com");
			fx.Server.AgentData.Accounts.Single(a => a.login == "lee@example.com").roles.Add("Processor");
			var done = new ManualResetEventSlim();
			string hats = null;
			// Failures are written into hats, so a wrong answer shows in the assertion instead of
			// a timeout.
			bb.CTWebClient.BeginGetHats(new MeldeTro.AsyncScope<string>(s => { hats = s; done.Set(); }) { OnException = ex => { hats = ex.Message; done.Set(); } }, bb.AccountIdSync);
			Assert.True(done.Wait(20000));
			// The expected reply pairs the 9 given to AddUser with the added role.
			Assert.Equal("9,Processor", hats);
		}
	}
}

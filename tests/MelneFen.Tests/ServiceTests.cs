/*
 * Runs the program's own service clients against the shared local server fixture and checks what
 * each one sends or gets back. The constructor points the process-wide service path at the
 * fixture's server and adds the login account only if it is missing. The ServicePath collection
 * keeps this class from running alongside the other classes that set the same path. Each test sets
 * up data on disk or through one client, calls a client as its view would, and then reads the
 * result back through another client or the saved file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>The program's own clients against the local server: the exporter's xdict look-up, the folder cache,
	/// the REST signature, the presets and form setup saves; the report's dataset in the Excel stand-in.</summary>
	[Collection("ServicePath")]
	public class ServiceTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public ServiceTests(LocalServerFixture f)
		{
			fx = f;
			// Set again for each test instance, because the path is process-wide and other classes
			// in the collection set it too.
			Values.EditPoint.ServicePath = fx.Server.ServicePath;
			// Guarded because xUnit builds a new instance for each test while the fixture and its
			// account list persist.
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "ann@example.com"))
				fx.Server.AgentData.AddUser("ann@example.com", "secret", 7, "processor");
		}

		static string Post(string method, string data, params string[] more)
		{
			var wm = new CT.Net.WebManager { Url = Values.SecureWebCall("datahws2.aspx") };
			wm.SetParam("method", method);
			// Extra parameters come in name/value pairs; with more = {"a","1","b"} only a=1 is
			// set, since the loop needs i + 1 < Length.
			for (int i = 0; i + 1 < more.Length; i += 2) wm.SetParam(more[i], more[i + 1]);
			// The body goes out as given, so callers supply the "data=" prefix themselves.
			wm.AppendData(data);
			return wm.FetchOrThrow();
		}

		[Fact]
		public void TheExportersSpaceSeparatedLookupFindsEveryPage()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "xdict"));
			new XElement("xdict", new XElement("e", new XAttribute("key", "loan:12/1/AB1")), new XElement("e", new XAttribute("key", "loan:12/2/CD2")))
				.Save(Path.Combine(fx.Root, "xdict", "exporter.xml"));
			var ex = new FormDataExporting.Exporter { Form = 12, Target = "loan" };
			// as FinishLoad gathers the pages it has no local definition of
			string tds = " " + ex.RemoteLookupSpec(1) + " " + ex.RemoteLookupSpec(2);
			// Both space-separated specs must resolve to the two entries saved above, in that
			// order.
			Assert.Equal(new[] { "loan:12/1/AB1", "loan:12/2/CD2" }, new xdict.XDirenleVex().Lookup(tds).Elements().Select(e => (string)e.Attribute("key")));
		}

		[Fact]
		public void FolderCacheFindsAPostedFolderByItsId()
		{
			var c = new AgentData.AgentDataClient();
			c.Login2("ann@example.com", "secret");
			// PostNew returns the new folder's id, and the name given here is what the cache must
			// report.
			int id = c.PostNew(new XElement("cvagent", new XAttribute("uuid", Guid.NewGuid().ToString("N")), new XElement("fields")), "Adams", false, false);
			var fi = new BankBoxPortal.FolderCache().Find(new Handle(MarkDirty.DoNothing), (long)id);
			// Find returns before its pull completes, so this polls every 50 ms for up to 200
			// rounds (about 10 s) while the indeterminate flag is up.
			for (int i = 0; i < 200 && fi.pullf_indeterminate.Look; i++) Thread.Sleep(50);
			Assert.Null(fi.Error);
			Assert.Equal("Adams", fi.FolderName);
		}

		[Fact]
		public void TheCifClientSignsAsTheFirstCommitsSignerAndTheServiceAnswers()
		{
			var cif = new BriveRex.CIFClient();
			var tab = new TabIndexClient();
			// Reflection copies the CIF client's private code into the TabIndexClient so both sign
			// with the same code; the joined header lists must then match.
			typeof(TabIndexClient).GetField("authenticationCode", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tab, cif.authenticationCode);
			CT.Net.WebManager a = new CT.Net.WebManager(), b = new CT.Net.WebManager();
			cif.SignRequest(a, "ann123");
			tab.SignRequestHex(b, "ann123");
			FieldInfo headers = typeof(CT.Net.WebManager).GetField("headers", BindingFlags.NonPublic | BindingFlags.Instance);
			Assert.Equal(string.Join(";", (System.Collections.IEnumerable)headers.GetValue(b)), string.Join(";", (System.Collections.IEnumerable)headers.GetValue(a)));

			fx.Server.Cif.Put("ann", new XElement("cif", new XAttribute("key", "123"), new XAttribute("Last", "Doe")));
			var was = WebRequest.DefaultWebProxy;
			// Lookup's request is routed through the default proxy aimed at the local server, and
			// the finally block restores it so later requests are not redirected.
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
			try { Assert.Equal("Doe", (string)cif.Lookup("ann", "123").Attribute("Last")); }
			finally { WebRequest.DefaultWebProxy = was; }
		}

		[Fact]
		public void ThePresetsEditorsUpdateAddsChangesAndDeletesValuesOfAScope()
		{
			// DHDataSource's incremental post (its save can't run under Mono: it names the WPF Message.Show)
			Func<string, string, string> scope = (u, v) => new XElement("datah", new XAttribute("target", "loan"), new XAttribute("company", "7.presets"),
				new XElement("Scope", new XElement("when", new XAttribute("q", "AB40"), new XAttribute("v", "FHA")), new XElement("u", new XAttribute("q", "AB1"), "1000"), new XElement("u", new XAttribute("q", u), v))).ToString();
			// The first update sets AB1 to 1000 and AB2 to x under the AB40 condition; the text
			// after the 12-character "New version:" marker must equal the stored version.
			string reply = Post("Update", "data=" + scope("AB2", "x"));
			var stored = new BriveRex.DataHClient().GetScopedData("loan", "7.presets");
			Assert.Equal(reply.Substring(reply.IndexOf("New version:") + 12), (string)stored.Attribute("version"));
			Assert.Equal("1000,x", string.Join(",", stored.Element("Scope").Elements("u").Select(u => u.Value)));

			// scope("AB2", null) yields an empty <u q="AB2" />, which the Replace turns into a
			// delete flag while 1000 becomes 2000, so only "2000" remains.
			Post("Update", "data=" + scope("AB2", null).Replace("<u q=\"AB2\" />", "<u q=\"AB2\" delete=\"True\" />").Replace("1000", "2000"));
			Assert.Equal("2000", string.Join(",", new BriveRex.DataHClient().GetScopedData("loan", "7.presets").Element("Scope").Elements("u").Select(u => u.Value)));
		}

		[Fact]
		public void TheFormSetupsSaveChangesTheFormsOfOneStatesProfile()
		{
			// Seeds one VA profile shared by CA and TX with forms 4 and 5.
			new BriveRex.DataHClient().SetScopedData(XElement.Parse("<datah target='loan' company='7'><pr states='CA,TX'>VA<f n='4'/><f n='5'/></pr></datah>"));
			var c = new AgentData.AgentDataClient();
			c.Login2("ann@example.com", "secret");
			// as FormSetupView's Save posts it
			var wg = new CT.Net.WebManager { Url = Values.SecureWebCall("datahws2.aspx") };
			wg.SetParam("target", "loan"); wg.SetParam("company", "7"); wg.SetParam("method", "GenSetFormUsage");
			wg.SetHeader("CT-PARAM-token", c.AuthenticationToken);
			// Adds form 12 and, through the "remove" namespace, drops form 4 for CA only; TX must
			// still read 4,5 afterwards.
			wg.AppendData("request=<request xmlns:r='remove'><st abbrev='CA'><pr v='VA'><f n='12'/><r:f n='4'/></pr></st></request>");
			var reply = wg.FetchXmlOrThrow().Element("st").Element("pr");
			Assert.Equal(new[] { "5", "12" }, reply.Elements("f").Select(f => (string)f.Attribute("n")));
			// The dropped form is echoed back in the remove namespace.
			Assert.Equal("4", (string)reply.Element(XName.Get("f", "remove")).Attribute("n"));
			var h = new BriveRex.DataHClient();
			Assert.Equal(new[] { "5", "12" }, h.GetFormUsage("loan", "7", "CA", "VA").Elements("f").Select(f => (string)f.Attribute("n")));
			Assert.Equal(new[] { "4", "5" }, h.GetFormUsage("loan", "7", "TX", "VA").Elements("f").Select(f => (string)f.Attribute("n")));
		}

		// FormSetupView's StartCaching asks each form's usage (BeginGetOneFormUsage; ProcessFormUsage reads formnumber, pr states)
		[Fact]
		public void OneFormsUsageNamesTheProfilesAndStatesUsingIt()
		{
			new BriveRex.DataHClient().SetScopedData(XElement.Parse("<datah target='loan' company='8'><pr states='CA,TX'>VA<f n='4'/><f n='5'/></pr><pr states='NY'>FHA<f n='5'/></pr><pr states='NV'>USDA<f n='6'/></pr></datah>"));
			// Form 5 belongs to VA and FHA but not USDA, so exactly those two profiles come back,
			// in document order.
			XElement got = new BriveRex.DataHClient().GetOneFormUsage("loan", "8", 5);
			Assert.Equal("5", (string)got.Attribute("formnumber"));
			Assert.Equal(new[] { "VA:CA,TX", "FHA:NY" }, got.Elements("pr").Select(p => p.Value + ":" + (string)p.Attribute("states")));
		}

		// The presets editor's save (DHDataSource's Update) posts "data=" and the document as it is
		[Fact]
		public async System.Threading.Tasks.Task APresetHoldingAnAmpersandIsSavedWhole()
		{
			var dh = new BriveRex.DataHClient().GetScopedData("loan", "8.presets");
			var presets = new CTData.DHDataSource(dh);
			// The Scope is added to the same element the data source wraps, so the save picks up
			// this edit.
			dh.Add(new XElement("Scope", new XElement("when", new XAttribute("q", "AB40"), new XAttribute("v", "VA")), new XElement("u", new XAttribute("q", "AB7"), "Smith & Sons")));
			Assert.True(await presets.DoSave());
			// Read back through a fresh client to show the ampersand survived the form-encoded
			// body.
			Assert.Equal("Smith & Sons", new BriveRex.DataHClient().GetScopedData("loan", "8.presets").Element("Scope").Element("u").Value);
		}

		[Fact]
		public void TheReportsDatasetFillsTheSavedWorkbook()
		{
			// the report manager's dataset file: one row a folder (or issue), its columns as attributes
			string ins = "http://reportdata.example/image", file = Path.Combine(fx.Root, "dataset.xml"), book = Path.Combine(fx.Root, "report.xlsx");
			// One namespaced image row whose three attributes become the columns.
			new XElement(XName.Get("dataset", ins), new XElement(XName.Get("image", ins), new XAttribute("folderUUID", "R1"), new XAttribute("Name", "Adams"), new XAttribute("description", "Sign"))).Save(file);
			var xl = FocusReporting.Exporting.GetExcelApp().NewBook();
			// Finds or creates the DataSet sheet; the test expects the import to return null.
			Assert.Null((xl.FindSheet("DataSet") ?? xl.CreateSheet("DataSet")).ImportXmlFile(file));
			Assert.True(xl.SaveAs(book));
			// The saved book is read as XML, mapping each cell's r reference to its text.
			var cells = XElement.Load(book).Elements("sheet").Single(s => (string)s.Attribute("name") == "DataSet").Elements("c").ToDictionary(x => (string)x.Attribute("r"), x => x.Value);
			// Row 1 holds attribute names and row 2 their values; description is the third
			// attribute, so it lands in column C.
			Assert.Equal("description", cells["C1"]);
			Assert.Equal("Sign", cells["C2"]);
		}
	}
}

/*
 * Exercises the credit-ordering code against a local server. A class fixture writes a vendor
 * catalogue under the server root and routes requests for static.example through that server with
 * a process-wide proxy. It also swaps the profile manager's delegates for in-memory ones that hand
 * out one shared element. The tests read the catalogue through a credit data space, call each
 * vendor's hooks to build addresses and bodies, and read and write vendor settings in that
 * element. They also post a full request to the bureau route and check the reply against a credit
 * file placed under the root. The proxy and profile delegates are static, so the tests rely on the
 * fixture living for the whole class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using BriveRex;
using CreditReport;
using MelneFenServer;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>
	/// The local server with the credit bureau route, the vendor catalogue as a static file (the
	/// static host reached through a proxy that sends only static.example there), the profile held
	/// in memory, and one credit file.
	/// </summary>
	public class CreditFixture : IDisposable
	{
		/// <summary>
		/// Started in the constructor and stopped in Dispose; its ServicePath (host and port)
		/// builds both the proxy address and the bureau base URL.
		/// </summary>
		public readonly LocalServer Server;
		/// <summary>
		/// A fresh temporary directory per fixture; the server serves files from it, so a file
		/// written here, such as loan/creditvendors.xml, becomes an address on the static host.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "melnefen-credit-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Random on every run, so assertions compare against these fields rather than literals;
		/// each one keys a catalogue entry and, in its 32-digit N form, a profile entry.
		/// </summary>
		public readonly Guid Plain = Guid.NewGuid(), Cbc = Guid.NewGuid(), DataQuick = Guid.NewGuid(), Factual = Guid.NewGuid(), IR = Guid.NewGuid(), Equifax = Guid.NewGuid();
		/// <summary>
		/// Handed to every RetrieveProfile call, so vendor setters change this same element and
		/// tests can inspect it directly.
		/// </summary>
		public XElement Profile;
		/// <summary>
		/// Incremented with Interlocked because UpdateProfile may be called from other threads;
		/// tests compare it before and after a write.
		/// </summary>
		public int Updates;

		/// <summary>
		/// Sends only static.example through Via; every other host is bypassed, so the bureau route
		/// on the local server is reached directly.
		/// </summary>
		class StaticHostProxy : IWebProxy
		{
			public Uri Via;
			public ICredentials Credentials { get; set; }
			public Uri GetProxy(Uri u) { return IsBypassed(u) ? u : Via; }
			public bool IsBypassed(Uri u) { return u.Host != "static.example"; }
		}

		public CreditFixture()
		{
			// The server must start first: the proxy and bureau addresses below are built from its
			// ServicePath.
			Server = LocalServer.Start(Root);
			// A process-wide setting, which is why the test class sits in the ServicePath
			// collection and Dispose resets it to null.
			WebRequest.DefaultWebProxy = new StaticHostProxy { Via = new Uri("http://" + Server.ServicePath + "/") };
			string bureau = "http://" + Server.ServicePath + "/bureau/";
			// Builds one catalogue entry. hooks is a flat name/value list, so hooks must have an
			// even length: each even index becomes an attribute name with the next item as its
			// value, and odd indices map to null, which XElement skips. For example, { "PostData",
			// "X" } yields PostData="X".
			Func<string, string, Guid, string, string[], XElement> v = (b, n, id, url, hooks) => new XElement("vendor", new XAttribute("base", b), new XAttribute("Name", n), new XAttribute("Id", id), new XAttribute("URL", url),
				hooks.Select((h, i) => i % 2 == 0 ? new XAttribute(h, hooks[i + 1]) : null));
			Directory.CreateDirectory(Path.Combine(Root, "loan"));
			// Eight entries: six usable vendors, one with a base class the loader does not know
			// (MismoV9) and one naming a hook that does not exist; the first test expects the last
			// two as error entries.
			new XElement("creditvendors",
				v("MismoV2_3", "Local Bureau", Plain, bureau + "plain", new string[0]),
				v("MismoV2_1", "CBC", Cbc, bureau + "cbc?ver=2", new[] { "SendUri", "CBC_SendUri", "SpecialPreparation", "IncreaseTimeout" }),
				v("MismoV2_3", "DataQuick", DataQuick, bureau + "dq", new[] { "PostData", "DataQuick_PostData" }),
				v("MismoV2_1", "FactualData", Factual, bureau + "fd", new[] { "PostData", "FactualData_PostData" }),
				v("MismoV2_3", "IR", IR, bureau + "ir", new[] { "PostData", "IR_PostData" }),
				v("MismoV2_3", "Equifax", Equifax, bureau + "eq", new[] { "PostData", "Equifax_PostData", "SpecialPreparation", "Equifax_SpecialPreparation" }),
				v("MismoV9", "Future", Guid.NewGuid(), bureau, new string[0]),
				v("MismoV2_3", "Broken", Guid.NewGuid(), bureau, new[] { "SendUri", "NoSuchHook" }))
				.Save(Path.Combine(Root, "loan", "creditvendors.xml"));

			// Profile entries are keyed either by a vendor guid in N form or by a vendor name. The
			// entry with subkey West is expected to show up as a second list entry, named "Local
			// Bureau (West)".
			Profile = new XElement("profile",
				new XElement("vendor", new XAttribute("key", Cbc.ToString("N")), new XAttribute("LoginAccountIdentifier", "ann"), new XAttribute("LoginAccountPassword", "p w"), new XAttribute("preferredformat", "PDF")),
				new XElement("vendor", new XAttribute("key", DataQuick.ToString("N")), new XAttribute("LoginAccountIdentifier", "ann&co"), new XAttribute("LoginAccountPassword", "x")),
				new XElement("vendor", new XAttribute("key", Equifax.ToString("N")), new XAttribute("LoginAccountIdentifier", "eq1"), new XAttribute("LoginAccountPassword", "eqpw")),
				new XElement("vendor", new XAttribute("key", "Local Bureau"), new XAttribute("LenderBranchIdentifier", "B7")),
				new XElement("vendor", new XAttribute("key", Plain.ToString("N")), new XAttribute("subkey", "West"), new XAttribute("create", "True")));
			// Answers synchronously by passing the shared element to the setter, whatever the
			// fresh flag says.
			ProfileManager.RetrieveProfile = (fresh, set) => set(Profile);
			// Saves nothing; it only counts calls, so tests can see that a write asked for the
			// profile to be stored.
			ProfileManager.UpdateProfile = x => Interlocked.Increment(ref Updates);
			// Machine preferences are stubbed: reads find nothing and writes report success.
			ProfileManager.GetMachinePreference = p => null;
			ProfileManager.SetMachinePreference = (p, val) => true;
		}

		/// <summary>The vendor list once the catalogue has been read (a credit data space fills it).</summary>
		public AllVendorList Vendors(CreditDS ds = null)
		{
			// Reading AllVendors through a data space starts the catalogue load; the handle passed
			// is null.
			var all = (AllVendorList)(ds ?? new CreditDS(null)).GetValueOf(null, "AllVendors");
			// The list fills in the background, so this polls every 50 ms for up to 400 tries
			// (about 20 s) until nine entries are present: six vendors, the subkey entry and two
			// errors. On timeout it returns the partial list and the assertions report it.
			for (int i = 0; i < 400 && all.Count < 9; i++) Thread.Sleep(50);
			return all;
		}

		/// <summary>
		/// OfType keeps only ProfileBound entries, and the SubKey check skips the subkey variant
		/// that shares the same UUID.
		/// </summary>
		public ProfileBound Vendor(Guid id) { return Vendors().OfType<ProfileBound>().First(x => x.UUID == id && x.SubKey == null); }

		/// <summary>
		/// Failures deleting the temporary root are swallowed, so disposal always finishes after
		/// the server is stopped and the proxy cleared.
		/// </summary>
		public void Dispose() { Server.Stop(); WebRequest.DefaultWebProxy = null; try { Directory.Delete(Root, true); } catch { } }
	}

	[Collection("ServicePath")] // sets the process-wide DefaultWebProxy
	public class CreditTests : IClassFixture<CreditFixture>
	{
		readonly CreditFixture fx;
		public CreditTests(CreditFixture f) { fx = f; }

		[Fact]
		public void CatalogueFromTheStaticHostAnsweredByTheCreditDataSpace()
		{
			// A fresh data space is used so that the lookups by name and by guid below are checked
			// against the same instance.
			var ds = new CreditDS(null);
			var all = fx.Vendors(ds);
			// The first seven entries are the usable vendors in name order, with the subkey entry
			// directly after its parent.
			Assert.Equal(new[] { "CBC", "DataQuick", "Equifax", "FactualData", "IR", "Local Bureau", "Local Bureau (West)" }, all.Take(7).Select(x => x.ToString()));
			// Unknown base class and unknown hook: error entries, sorted last.
			Assert.Equal(new[] { "No such credit vendor base class: 'MismoV9'", "Cannot Find the SendUri code-behind for Broken" }.OrderBy(s => s), all.Skip(7).OfType<ErrorVendor>().Select(x => x.Name).OrderBy(s => s));
			// A guid in its default hyphenated form and, on the next line, in N form both return
			// the very element held in the list; Guid.Empty matches nothing and gives null.
			Assert.Same(all.First(x => x.Name == "CBC"), ds.GetValueOf(null, fx.Cbc.ToString()));
			Assert.Same(all.First(x => x.ExtendedName == "Local Bureau"), ds.GetValueOf(null, fx.Plain.ToString("N")));
			Assert.Null(ds.GetValueOf(null, Guid.Empty.ToString()));
		}

		[Fact]
		public void EachVendorHookGivesTheAddressOrBody()
		{
			// Hook bodies are byte arrays; ASCII decoding is enough because the hooks
			// percent-encode anything beyond ASCII, as the next test shows.
			string ascii(byte[] b) => Encoding.ASCII.GetString(b);
			// The catalogue URL already carries ?ver=2, so login, password and options are
			// appended with &. The space in "p w" becomes +, and the = signs inside the options
			// value become %3D.
			string cbc = fx.Vendor(fx.Cbc).SendUri("<R/>").AbsoluteUri;
			Assert.Contains("/bureau/cbc?ver=2&logid=ann&pw=p+w&options=ORD%3DIN+PA%3DXM", cbc);
			// Checked on its own because its place within the options value is not fixed by the
			// assertion above.
			Assert.Contains("PS%3DA", cbc);
			// The request is never sent; it is only inspected after each preparation hook runs.
			var hreq = (HttpWebRequest)WebRequest.Create("http://127.0.0.1/");
			fx.Vendor(fx.Cbc).SpecialPreparation(hreq);
			// The catalogue maps this vendor's SpecialPreparation to IncreaseTimeout, which leaves
			// a 60000 ms timeout.
			Assert.Equal(60000, hreq.Timeout);

			// A form-encoded body: the & in the login becomes %26 so it cannot split a field, and
			// the whole request XML is escaped into RequestData.
			Assert.Equal("LoginAccountIdentifier=ann%26co&LoginAccountPassword=x&RequestData=%3CR%2F%3E", ascii(fx.Vendor(fx.DataQuick).PostData("<R/>")));
			// Only the tail is asserted: the client code, then the escaped request after a field
			// name that contains parentheses.
			Assert.EndsWith("&ClientCode=YOUR_CLIENT_CODE&ELENDING(MISMO2.1(=%3CR%2F%3E", ascii(fx.Vendor(fx.Factual).PostData("<R/>")));
			// This body is XML. The first child of REQUEST is no longer <X/> but an element whose
			// _Name is irRequestSource.
			var ir = XElement.Parse(ascii(fx.Vendor(fx.IR).PostData("<REQUEST_GROUP><REQUEST a=\"1\"><X/></REQUEST></REQUEST_GROUP>")));
			Assert.Equal("irRequestSource", (string)ir.Element("REQUEST").Elements().First().Attribute("_Name"));

			// action_type echoes the request's CreditReportRequestActionType attribute
			// ("Retrieve"), and the body begins with "?&" in query-string form.
			string eq = ascii(fx.Vendor(fx.Equifax).PostData("<R><D CreditReportRequestActionType=\"Retrieve\"/></R>"));
			Assert.StartsWith("?&acct_no=eq1&passwd=eqpw&req_type=99", eq);
			Assert.Contains("&action_type=Retrieve&ordertxt=%3CR%3E", eq);
			// The same request object is reused; this vendor's preparation sets a Cookie header.
			fx.Vendor(fx.Equifax).SpecialPreparation(hreq);
			Assert.Equal("HTTP_COOKIE=", hreq.Headers[HttpRequestHeader.Cookie]);
		}

		// A borrower's accented name and a typographic apostrophe reach the bureau as UTF-8 escapes.
		[Fact]
		public void VendorBodyEncodesNamesBeyondAscii()
		{
			// The attribute holds a non-ASCII letter and a right single quotation mark.
			string body = Encoding.ASCII.GetString(fx.Vendor(fx.DataQuick).PostData("<R n=\"Zoë O’Neil\"/>"));
			// The letter ë is sent as its two UTF-8 bytes, %C3%AB, and the quotation mark as
			// three, %E2%80%99; spaces still become +.
			Assert.EndsWith("&RequestData=%3CR+n%3D%22Zo%C3%AB+O%E2%80%99Neil%22%2F%3E", body);
		}

		[Fact]
		public void VendorSettingsReadAndWriteTheProfile()
		{
			// This vendor has profile entries under its N-form guid and under its name; the branch
			// value exists only in the name entry.
			var plain = fx.Vendor(fx.Plain);
			Assert.Equal("B7", plain.LenderBranchIdentifier); // an entry under the old name key
			Assert.False(plain.Locked);
			// A snapshot, so the assertion counts only the updates caused by this setter.
			int before = fx.Updates;
			// The setter writes into the shared element, so the read-back and the attribute scan
			// below see the value at once.
			plain.LoginAccountPassword = "s3";
			Assert.Equal("s3", plain.LoginAccountPassword);
			// Written under both keys, the guid and the name; the subkey entry is left alone.
			Assert.Equal(new[] { fx.Plain.ToString("N"), "Local Bureau" }.OrderBy(s => s),
				fx.Profile.Elements("vendor").Where(e => (string)e.Attribute("LoginAccountPassword") == "s3").Select(e => (string)e.Attribute("key")).OrderBy(s => s));
			// Only growth is asserted, not an exact number of saves.
			Assert.True(fx.Updates > before);
		}

		[Fact]
		public void SimpleUpdaterRaisesItsEventsThroughTheHooks()
		{
			// HookedUpdater overrides Check and Reboot to raise the two events directly.
			var up = new HookedUpdater();
			var got = new List<string>();
			// One signal per event, since the events may arrive on other threads; the list is
			// locked for the same reason.
			var done = new CountdownEvent(2);
			up.DownloadReady += (s, e) => { lock (got) got.Add("download"); done.Signal(); };
			up.RestartReady += (s, e) => { lock (got) got.Add("restart"); done.Signal(); };
			up.ManualCheck();
			up.Reboot();
			Assert.True(done.Wait(10000));
			// Sorted before comparing because the arrival order is not fixed.
			Assert.Equal(new[] { "download", "restart" }, got.OrderBy(s => s));
		}

		/// <summary>
		/// A minimal data dictionary. Section $$ gives Created and Type (q 40) fields and folder
		/// type 51. Section FA gives a loan type inheriting that folder, with a Lender list FA5502
		/// tagged FA2 and an Orders list FA1 tagged CT1, plus a lender type with Name FA4. Section
		/// CT gives an order type with a Ref field.
		/// </summary>
		const string LoanOrders = "<?xml version='1.0'?><datadictionary>" +
			"<section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/><q id='40' description='Type' type='C' length='20'/></t>" +
			"<t id='2' description='Root'/><t id='51' description='Folder'/></section>" +
			"<section ext='FA' description='Loans'><t id='1' description='Loan'><inherit id='51' ext='$$'/>" +
			"<q id='5502' description='Lender' type='T' length='1'><tags id='2' ext='FA'/></q><q id='1' description='Orders' type='T' length='4'><tags id='1' ext='CT'/></q></t>" +
			"<t id='2' description='Lender'><q id='4' description='Name' type='C' length='40'/></t></section>" +
			"<section ext='CT' description='Credit'><t id='1' description='Order'><q id='1' description='Ref' type='C' length='20'/></t></section></datadictionary>";

		// An order record reads its lender from its folder (CreditDS.cs's MF1/FA5502), as ReadyToSubmit asks for it.
		[Fact]
		public void OrderFindsItsFoldersLender()
		{
			// The factory builds a container from the dictionary; New must succeed before
			// MainFolder exists.
			var f = DataSpaceTests.Factory(LoanOrders);
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			// SetValueOf creates the lender record selected by the predicate and returns the
			// object that received the value, the lender itself.
			var lender = db.SetValueOf("FA5502[FA4='Acme']/FA4", "Acme");
			// Returns the new order record holding CT1, cast so OrderObject can wrap it.
			var order = db.SetValueOf("FA1[CT1='o1']/CT1", "o1") as CTDataProviderBase;
			Assert.NotNull(order);
			// The order holds no lender of its own, so a match proves the lookup went through its
			// folder.
			Assert.Same(lender, new OrderObject(order, null).Lender);
		}

		// A record writes its folder's data through MF1 (as 024's UCDViews writes MF1/dna:...), the way it reads it.
		[Fact]
		public void ARecordWritesItsFoldersDataThroughMF1()
		{
			var f = DataSpaceTests.Factory(LoanOrders);
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			var order = (CTDataProviderBase)db.SetValueOf("FA1[CT1='o1']/CT1", "o1");
			// SetValueOf returns the object that received the value: here the folder reached
			// through MF1, not the order.
			Assert.Same(db, order.SetValueOf("MF1/$$40", "Refi"));
			Assert.Equal("Refi", db.GetValueOf("$$40"));
		}

		/// <summary>
		/// Raises both events synchronously from the overridden methods, with nothing downloaded or
		/// restarted.
		/// </summary>
		class HookedUpdater : UpdateManager.SimpleUpdater
		{
			public override void Check() { RaiseDownloadReady(); }
			public override void Reboot() { RaiseRestartReady(); }
		}

		[Fact]
		public void OrderStepsFetchTheUploadAndDtdAndTheBureauAnswersFromItsFiles()
		{
			// These directories sit under the server root, so the vendor's script and DTD fetches
			// and the bureau's credit-file lookup resolve into them.
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan-scripts"));
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan-dtd"));
			Directory.CreateDirectory(Path.Combine(fx.Root, "credit"));
			File.WriteAllText(Path.Combine(fx.Root, "loan-scripts", "16972.txt"), "upload script");
			File.WriteAllText(Path.Combine(fx.Root, "loan-dtd", "credit_request_v2_3.dtd"), "<!ELEMENT REQUEST_GROUP ANY>");
			// The bureau answers from this file for the borrower whose SSN digits name it. The
			// second borrower's SSN has no file, and the reply carries an error message for that
			// borrower instead.
			new XElement("credit",
				new XElement("CREDIT_FILE", new XAttribute("CreditRepositorySourceType", "Equifax")),
				new XElement("CREDIT_SCORE", new XAttribute("CreditRepositorySourceType", "Equifax"), new XAttribute("_Value", "712"), new XElement("_FACTOR", new XAttribute("_Code", "5"), new XAttribute("_Text", "Too many inquiries"))),
				new XElement("CREDIT_SCORE", new XAttribute("CreditRepositorySourceType", "TransUnion"), new XAttribute("_Value", "705")))
				.Save(Path.Combine(fx.Root, "credit", "123456789.xml"));

			// Submit's first steps: the vendor's upload script and DTD from the static host.
			var v = fx.Vendor(fx.DataQuick);
			// Both fetches run in the background: the first calls return null and invoke their
			// callback once the file has arrived.
			var fetched = new CountdownEvent(2);
			Assert.Null(v.GetUpload("loan", () => fetched.Signal()));
			Assert.Null(v.GetDtd("loan", () => fetched.Signal()));
			Assert.True(fetched.Wait(10000));
			// Once cached, the content comes back at once, and a null callback is accepted.
			Assert.Equal("upload script", v.GetUpload("loan", null));
			Assert.Equal("<!ELEMENT REQUEST_GROUP ANY>", v.GetDtd("loan", null));

			// What the script makes of the loan, sent as RequestReadyToSend sends it.
			string request = new XElement("REQUEST_GROUP", new XAttribute("MISMOVersionID", "2.3.1"), new XElement("REQUEST", new XElement("REQUEST_DATA",
				new XElement("CREDIT_REQUEST", new XAttribute("MISMOVersionID", "2.3.1"),
					new XElement("CREDIT_REQUEST_DATA", new XAttribute("CreditReportRequestActionType", "Submit"), new XAttribute("CreditReportType", "Merge"),
						new XElement("CREDIT_REPOSITORY_INCLUDED", new XAttribute("_EquifaxIndicator", "Y"), new XAttribute("_ExperianIndicator", "Y"), new XAttribute("_TransUnionIndicator", "N"))),
					new XElement("LOAN_APPLICATION",
						new XElement("BORROWER", new XAttribute("BorrowerID", "B1"), new XAttribute("_FirstName", "Ann"), new XAttribute("_LastName", "Lee"), new XAttribute("_SSN", "123-45-6789")),
						new XElement("BORROWER", new XAttribute("BorrowerID", "B2"), new XAttribute("_FirstName", "Bob"), new XAttribute("_LastName", "Lee"), new XAttribute("_SSN", "987654321"))))))).ToString();
			// The request is shaped only by the vendor's hooks, in order: address, preparation,
			// body, method and MIME type. The body is written last because headers can no longer
			// change once the request stream is open.
			var connect = (HttpWebRequest)WebRequest.Create(v.SendUri(request));
			v.SpecialPreparation(connect);
			byte[] post = v.PostData(request);
			connect.Method = "POST";
			connect.ContentType = v.SendMIME;
			using (var s = connect.GetRequestStream()) s.Write(post, 0, post.Length);
			XElement reply;
			using (var r = connect.GetResponse())
			using (var sr = new StreamReader(r.GetResponseStream())) reply = XElement.Parse(sr.ReadToEnd());

			// Single fails the test if the reply holds zero or several responses.
			var cr = reply.Descendants("CREDIT_RESPONSE").Single();
			Assert.False(string.IsNullOrEmpty((string)cr.Attribute("CreditReportIdentifier")));
			var score = cr.Elements("CREDIT_SCORE").Single(); // TransUnion was not asked for
			// The score keeps its source and value from the file and gains the requesting
			// borrower's ID.
			Assert.Equal(new[] { "B1", "Equifax", "712" }, new[] { "BorrowerID", "CreditRepositorySourceType", "_Value" }.Select(a => (string)score.Attribute(a)));
			// The SSN is echoed in the dashed form in which it was sent.
			Assert.Equal("123-45-6789", (string)cr.Elements("BORROWER").Single(b => (string)b.Attribute("BorrowerID") == "B1").Attribute("_SSN"));
			Assert.Equal("B2", (string)cr.Element("CREDIT_ERROR_MESSAGE").Attribute("BorrowerID"));
		}
	}
}

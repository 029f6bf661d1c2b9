using System;
using System.Collections.Specialized;
using System.IO;
using FocusReporting;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace MelneFen.Tests
{
	/// <summary>017's Excel exporter, reached as the report manager reaches it (Exporting.GetExporter), over the Excel stand-in.</summary>
	public class ExcelExporterTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
		/// deletes it with everything in it.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "melnefen-xl-" + Guid.NewGuid().ToString("N"));
		public ExcelExporterTests() { Directory.CreateDirectory(dir); }
		public void Dispose() { Directory.Delete(dir, true); }

		/// <summary>
		/// The second Folder has no Amount, so the two rows do not carry the same columns.
		/// </summary>
		const string Rows = "<Folders><Folder><Name>Smith</Name><Amount>250000</Amount></Folder><Folder><Name>Jones</Name></Folder></Folders>";

		[Fact]
		public void ExportToExcelMakesANewWorkbookThatCopySheetThenFinds()
		{
			var file = Path.Combine(dir, "report.xlsx");
			var exporter = Exporting.GetExporter();
			// Failures come back as text, not exceptions, so success is checked as the string "OK"
			// and then by the file being on disk.
			Assert.Equal("OK", exporter.ExportToExcel(file, "DataSet", Rows));
			Assert.True(File.Exists(file));
			// CopySheet has to find the "DataSet" sheet that ExportToExcel just wrote; the
			// collection maps cell A1 to the text "Client".
			Assert.Equal("OK", exporter.CopySheet(file, "DataSet", "Copy", new NameValueCollection { { "A1", "Client" } }));
			// An unknown source sheet yields this exact error text.
			Assert.Equal("ERROR: unable to locate source sheet", exporter.CopySheet(file, "Nope", "Copy", null));
		}

		[Fact]
		public void ExportToExcelReportsANewWorkbookThatCannotBeSaved()
		{
			// The "nofolder" directory is never created, so the save must fail, and the message
			// names the full path.
			var file = Path.Combine(dir, "nofolder", "report.xlsx");
			Assert.Equal("ERROR: Unable to save workbook: " + file, Exporting.GetExporter().ExportToExcel(file, "DataSet", Rows));
			Assert.False(File.Exists(file));
		}

		[Fact]
		public void GetParametersReadsOnlyTheNamedParameterCells()
		{
			var file = Path.Combine(dir, "template.xlsx");
			var app = new Excel.Application();
			var book = app.Workbooks.Add(Type.Missing);
			var sh = (Excel._Worksheet)book.Worksheets.Add(null, null, null, null);
			sh.Name = "Parameters";
			sh.Range["FolderCreationDateMinimum", Type.Missing].Value2 = "01/01/2020";
			sh.Range["Form3", Type.Missing].Value2 = "1003";
			sh.Range["Form11", Type.Missing].Value2 = "ignored";
			sh.Range["ViabilityFilter", Type.Missing].Value2 = "";
			book.SaveAs(file, null, null, null, null, null, Excel.XlSaveAsAccessMode.xlNoChange, null, null, null, null, null);

			var p = Exporting.GetExporter().GetParameters(file);
			// Only these two keys come back, in this order: Form11 and the empty ViabilityFilter
			// are left out.
			Assert.Equal(new[] { "FolderCreationDateMinimum", "Form3" }, p.AllKeys);
			Assert.Equal("1003", p["Form3"]);
			// A file that does not exist gives an empty collection rather than an exception.
			Assert.Empty(Exporting.GetExporter().GetParameters(Path.Combine(dir, "missing.xlsx")));
		}

		[Fact]
		public void ExportErrorsComeBackAsText()
		{
			var e = new ExporterClass();
			// Malformed XML is reported as "ERROR: " text, and no file is left behind.
			Assert.StartsWith("ERROR: ", e.ExportToExcel(Path.Combine(dir, "bad.xlsx"), "DataSet", "<not xml"));
			Assert.False(File.Exists(Path.Combine(dir, "bad.xlsx")));
			// "Data" and "data" count as the same sheet, so the names are compared without regard
			// to case.
			Assert.Equal("ERROR: source and target cannot be the same", e.CopySheet(Path.Combine(dir, "x.xlsx"), "Data", "data", null));
		}
	}
}

namespace MelneFen.Tests
{
	/// <summary>The issue rules the form manager's prepare step (PrepareItem.AssertIssues) rests on.</summary>
	public class FormWorkflowIssueTests
	{
		[Fact]
		public void OnlyUnresolvedIssuesHoldAFormBackAndDifferencesAreToldApart()
		{
			// The satisfied "diff:" issue reads true on all three pulls; the required, noprep
			// "forms:" issue reads false on all three.
			var done = new BriveRex.Issue(null, System.Xml.Linq.XElement.Parse("<issue about='diff:12' satisfied='true'/>"));
			var open = new BriveRex.Issue(null, System.Xml.Linq.XElement.Parse("<issue about='forms:12/1/x' required='true' noprep='true'/>"));
			Assert.Equal(new[] { true, true, true }, Settled(h => new[] { done.pull_dismissed.Get(h), done.pull_isdifference.Get(h), done.pull_allowprep.Get(h) }));
			Assert.Equal(new[] { false, false, false }, Settled(h => new[] { open.pull_dismissed.Get(h), open.pull_isdifference.Get(h), open.pull_allowprep.Get(h) }));
		}

		static T Settled<T>(Func<CT.Handle, T> f)
		{
			// It makes at most 200 tries, 50 ms apart (about ten seconds), each with a new Handle,
			// then throws TimeoutException.
			for (int i = 0; i < 200; i++)
			{
				var h = new CT.Handle(CT.MarkDirty.DoNothing) { Ready = CT.MarkDirty.DoNothing };
				T v;
				using (new CT.MTWaits()) v = f(h); // the reads compute at once, not behind other tests' pool work
				// An indeterminate handle means some value it read was still pending, so v is not
				// final yet.
				if (!h.Indeterminate) return v;
				System.Threading.Thread.Sleep(50);
			}
			throw new TimeoutException();
		}
	}
}

namespace MelneFen.Tests
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Xml.Linq;
	using BriveRex;
	using CT;

	/// <summary>016's tooltip client, issue editor rows and focus data space.</summary>
	[Collection("ServicePath")] // sets the process-wide DefaultWebProxy and repository
	public class AppScreensTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public AppScreensTests(LocalServerFixture f) { fx = f; }

		[Fact]
		public void TooltipsSavedByTheServiceClientComeBackAndAForgedSaveIsRefused()
		{
			var was = WebRequest.DefaultWebProxy;
			// The tooltip client reaches ToolTipService.svc through this proxy; the old proxy is
			// restored in finally because the setting is process-wide.
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
			try
			{
				var tt = new ToolTipService.TTService { Target = "tipstest" };
				var tips = XElement.Parse("<tooltips><tooltip id='t1'>Loan amount</tooltip><tooltip id='t2'>Rate, in percent</tooltip></tooltips>");
				// The client signs with its default code, which matches the store's AuthCode, so
				// the list is replaced.
				Assert.Equal("OK", tt.Update(tips));
				Assert.Equal(new[] { "t1", "t2" }, tt.GetToolTips().Elements("tooltip").Select(t => (string)t.Attribute("id")));
				Assert.Equal("Rate, in percent", tt.Get("t2").Value);

				var forger = new ToolTipService.TTService { Target = "tipstest", authenticationCode = "guess" };
				// A wrong code gives a signature mismatch: the server answers 403, and the list
				// keeps both tooltips.
				Assert.NotEqual("OK", forger.Update(new XElement("tooltips")));
				Assert.Equal(2, tt.GetToolTips().Elements("tooltip").Count());
			}
			finally { WebRequest.DefaultWebProxy = was; }
		}

		[Fact]
		public void AFlagClearedInTheIssueEditorLeavesTheIssueAndDismissingWaivesIt()
		{
			var x = XElement.Parse("<issue about='CT1' required='True' needsattach='True'/>");
			var i = new Issue(null, x);
			Assert.True(Settled(h => i.pull_required.Get(h)));
			// Setting the property to false removes the attribute instead of writing "false".
			new MelneFenView.IssueProperty(Issue._required, x, false).propertybool = false;
			Assert.Null(x.Attribute("required"));
			Assert.False(Settled(h => i.pull_required.Get(h)));

			// MissingAttachment is read after the pull, and it turns false once Attachment holds a
			// Guid.
			Assert.True(Settled(h => { i.pull_needsattach.Get(h); return i.MissingAttachment; }));
			i.Attachment = Guid.NewGuid();
			Assert.False(Settled(h => { i.pull_attachmentold.Get(h); return i.MissingAttachment; }));

			// A non-null DismissedData counts as dismissed; clearing it undoes the dismissal.
			i.DismissedData = "ann;2024-01-02T03:04:05";
			Assert.True(Settled(h => i.pull_dismissed.Get(h)));
			i.DismissedData = null;
			Assert.False(Settled(h => i.pull_dismissed.Get(h)));
		}

		class Folder : TestProvider
		{
			protected override object _GetStep(IHandle n, ISymbol s) { return null; }
			public override object SetStep(ISymbol s, object val, SetFlags flgs) { return this; }
			/// <summary>
			/// Values are kept by path in the provider's data dictionary; a path never set reads as
			/// null.
			/// </summary>
			public override object GetValueOf(IHandle h, string path) { object v; return data.TryGetValue(path, out v) ? v : null; }
			public override object SetValueOf(string path, object val, SetFlags flgs) { data[path] = val; return this; }
		}

		[Fact]
		public void TheFocusDataSpaceReadsSettingsThroughTheirPaths()
		{
			// The "Program" setting names path CT100, so its value is read from the folder's data
			// rather than from a choice index.
			Repository.InProcess.SetGenerator<XElement>("FocusSettingsXml", m => XElement.Parse(
				"<settings><focus setting='Task'><choice value='Gather'/><choice value='Review'/></focus>" +
				"<focus setting='Program' path='CT100'><choice value='FHA'/></focus></settings>"));
			var folder = new Folder();
			folder.data["CT100"] = "FHA";
			var ds = ExtendedDataSpace.FocusDS.mkfocusds(folder, null);
			Assert.Equal(new[] { "Gather", "Review" }, (string[])Settled(h => ds.GetValueOf(h, "Steps")));
			Assert.Equal("Gather", Settled(h => ds.GetValueOf(h, "Step"))); // no presenter: step 0
			Assert.Equal("FHA", Settled(h => ds.GetValueOf(h, "Program")));
			// An unknown setting comes back as an Exception value, while a null handle makes the
			// read throw.
			Assert.IsType<Exception>(Settled(h => ds.GetValueOf(h, "Nonesuch")));
			Assert.Throws<Exception>(() => ds.GetValueOf(null, "Task"));
		}

		/// <summary>
		/// The same polling as FormWorkflowIssueTests.Settled, but without MTWaits.
		/// </summary>
		static T Settled<T>(Func<Handle, T> f)
		{
			for (int n = 0; n < 200; n++)
			{
				var h = new Handle(MarkDirty.DoNothing) { Ready = MarkDirty.DoNothing };
				var v = f(h);
				if (!h.Indeterminate) return v;
				System.Threading.Thread.Sleep(50);
			}
			throw new TimeoutException();
		}
	}
}

namespace MelneFen.Tests
{
	/// <summary>016 FormDataExporting.Exporter: a form's data capture turned into XML, before its definitions are loaded.</summary>
	public class FormDataExporterTests
	{
		[Fact]
		public void DataCaptureBecomesOneElementAFieldNamedByFormPageAndName()
		{
			var ex = new FormDataExporting.Exporter { Form = 12, Target = "US" };
			// For example, page 2's _amt becomes f12_2_amt and page 3's who becomes f12_3_who; the
			// empty attribute gives no element.
			var x = ex.GenerateBestXml(System.Xml.Linq.XElement.Parse(
				"<form uuid='abc' created='2024-03-05T10:00:00'><page number='2' _amt='250,000' empty='' bad.name='1'/><page number='3' who='Smith'/></form>"));
			Assert.Equal("<folder><f12_target>US</f12_target><f12_uuid>abc</f12_uuid><f12_created>2024-03-05T10:00:00</f12_created>"
				+ "<f12_2_amt>250,000</f12_2_amt><f12_2_bad.name>1</f12_2_bad.name><f12_3_who>Smith</f12_3_who></folder>", x.ToString(System.Xml.Linq.SaveOptions.DisableFormatting));
			// Null input gives null rather than an empty folder.
			Assert.Null(ex.GenerateBestXml(null));
		}

		[Fact]
		public void WithoutDefinitionsTheFlatTextJoinsThePgValues()
		{
			var ex = new FormDataExporting.Exporter { Form = 1 };
			// Only pg elements count: "a" and "b" are joined in order, and the page element's "c"
			// is ignored.
			Assert.Equal("ab", ex.GenerateFlat(System.Xml.Linq.XElement.Parse("<form><pg number='1' x='a'/><pg number='2' y='b'/><page number='3' z='c'/></form>")));
		}

		[Fact]
		public void TheScriptObjectsPrepareOnlyPassIsTheManagersTestOnlyPass()
		{
			var f = CreateAttachmentFlags.PrepareOnly | CreateAttachmentFlags.DoNotStore;
			// PrepareOnly combined with DoNotStore has to include the TestOnly bit.
			Assert.NotEqual(CreateAttachmentFlags.None, f & CreateAttachmentFlags.TestOnly);
			Assert.Equal(CreateAttachmentFlags.Asynchronous, CreateAttachmentFlags.AsyncMakeEventObject & CreateAttachmentFlags.Asynchronous);
		}
	}
}

namespace MelneFen.Tests
{
	using System.Collections.Generic;
	using BriveRex;
	using CT;

	/// <summary>016 FormManager's workflow records (WFAction, Revocation) over a form step's data object.</summary>
	public class WorkflowRecordTests
	{
		class Step : TestProvider
		{
			/// <summary>
			/// Every symbol wraps this same step, so paths such as $$137 resolve against its data
			/// dictionary.
			/// </summary>
			public override ISymbol LookupSymbol(IHandle h, string s) { return new ExtendedDataSpace.ContainerDS.Sym(this) { nm = s }; }
			public override object GetValueOf(IHandle h, string path) { object v; return data.TryGetValue(path, out v) ? v : null; }
		}

		[Fact]
		public void AnActionReadsItsAssignmentAndActorAndIsTheSameAsAnotherOverTheSameStep()
		{
			var g = Guid.NewGuid();
			var step = new Step();
			step.data["$$137"] = g.ToString();
			step.data["$$146"] = "ann";
			var a = new FormManager.WFAction(step);
			Assert.Equal(g, a.AssignedUUID);
			Assert.Equal("ann", a.Actor);
			// The field is read again on each access: once the value stops parsing as a Guid,
			// AssignedUUID becomes Guid.Empty.
			step.data["$$137"] = "not a guid";
			Assert.Equal(Guid.Empty, a.AssignedUUID);
			// Two actions over the same step are equal; an action over a different step is not.
			Assert.Equal(a, new FormManager.WFAction(step));
			Assert.NotEqual(a, new FormManager.WFAction(new Step()));
		}
	}
}

namespace MelneFen.Tests
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Xml.Linq;
	using CT;
	using CT.Net;
	using MelneFenView;

	/// <summary>016's folder, binding and diagnostics clients against the local server (outside hosts through its proxy side).</summary>
	[Collection("ServicePath")] // sets the process-wide ServicePath and DefaultWebProxy
	public class AppClientsTests : IClassFixture<LocalServerFixture>, IDisposable
	{
		readonly LocalServerFixture fx;
		/// <summary>
		/// The field is set before the constructor replaces the proxy, so Dispose restores the
		/// value that was there before each test.
		/// </summary>
		readonly IWebProxy was = WebRequest.DefaultWebProxy;
		public AppClientsTests(LocalServerFixture f)
		{
			fx = f;
			Values.EditPoint.ServicePath = f.Server.ServicePath;
			WebRequest.DefaultWebProxy = new WebProxy("http://" + f.Server.ServicePath, true);
		}
		public void Dispose() { WebRequest.DefaultWebProxy = was; }

		[Fact]
		public void TheFolderClientsReloadIsTakenOnceSignedAndItsNoteReachesTheSession()
		{
			new MeldeTro.FocusFolderClient().AskReload("US:dna:binding=3/1/a");
			// AskReload returns before the server has stored the reload, so the test polls up to
			// 100 times, 50 ms apart, then checks that exactly one was recorded.
			for (int n = 0; n < 100 && !fx.Server.Folders.Reloads.Contains("US:dna:binding=3/1/a"); n++) System.Threading.Thread.Sleep(50);
			Assert.Equal(new[] { "US:dna:binding=3/1/a" }, fx.Server.Folders.Reloads);
			// A wrong code makes the server refuse the call, and it surfaces as a WebException
			// with "bad authentication" in the message.
			var forged = Assert.Throws<WebException>(() => new MeldeTro.FocusFolderClient().Reload("US:dna", Guid.NewGuid(), DateTime.UtcNow.AddSeconds(30), "guess"));
			Assert.Contains("bad authentication", forged.Message);

			var session = Guid.NewGuid();
			Assert.Equal("OK", new MeldeTro.FocusFolderClient().SendNote(session, "Folder posted"));
			Assert.Equal(new[] { "Folder posted" }, fx.Server.Folders.Notes[session]);
		}

		[Fact]
		public void ABindingPostedAsTheDnaEditorPostsItIsWhatGetDnaAnswersAndAWrongSignatureStoresNothing()
		{
			var dna = new XElement("dna", new XAttribute("version", "v1"), new XElement("m", new XAttribute("p", "AB2")));
			var items = new List<XElement> { new XElement("binding", new XAttribute("form", 3), new XAttribute("page", 1), new XAttribute("key", "a"), dna) };
			Exception err = null;
			// Bind reports success by its return value and leaves err untouched.
			Assert.True(new TabIndexClient().Bind(0, "bindtest", items, e => err = e));
			Assert.Null(err);
			Func<XElement> getDna = () =>
			{
				var wm = new WebManager { Url = Values.PublicWebCall("bindings.aspx") };
				wm.SetParam("method", "GetDNA");
				wm.SetParam("spec", "bindtest:3/1");
				return wm.FetchXmlOrThrow().Elements("dna").Single();
			};
			// GetDNA returns the stored dna with the binding's form, page and key added as
			// attributes.
			Assert.Equal("<dna version=\"v1\" form=\"3\" page=\"1\" key=\"a\"><m p=\"AB2\" /></dna>", getDna().ToString(SaveOptions.DisableFormatting));

			// With the server's code changed, the client's signature no longer matches; finally
			// puts the default code back for the other tests.
			fx.Server.Bindings.AuthCode = "another";
			try
			{
				dna.SetAttributeValue("version", "v2");
				Assert.False(new TabIndexClient().Bind(0, "bindtest", items, e => err = e));
				Assert.IsType<WebException>(err);
				// The refused post changed nothing: the stored version is still v1.
				Assert.Equal("v1", (string)getDna().Attribute("version"));
			}
			finally { fx.Server.Bindings.AuthCode = "YOUR_AUTHENTICATION_CODE"; }
		}

		[Fact]
		public void TheDiagnosticPlanTestsEachEntryAndSummarizesTheFailures()
		{
			// The fixture's server serves these files from fx.Root.
			File.WriteAllText(Path.Combine(fx.Root, "crossdomain.xml"), "<cross-domain-policy/>");
			Directory.CreateDirectory(Path.Combine(fx.Root, "loan"));
			File.WriteAllText(Path.Combine(fx.Root, "loan", "creditvendors.xml"), "<vendors><vendor Name='Acme' URL='http://acme.example/bureau/order'/></vendors>");
			var vendors = WebDiagnostics.GetCreditReportEntries();
			// The description is the vendor's Name followed by " credit reporting".
			Assert.Equal("Acme credit reporting", vendors.Single().Description);

			var entries = new[] { WebDiagnostics.testlist[0], WebDiagnostics.testlist.Single(e => e.Url.EndsWith("REST.aspx")), vendors[0] };
			var plan = new WebDiagnostics.TestPlan { AllItems = entries.Select(e => new WebDiagnostics.TestItem { From = e, post = e.post }).ToArray() };
			plan.CarryOut();
			Assert.True(plan.TestFinished);
			// Of the three entries, only the unreachable acme.example vendor fails.
			Assert.Equal(new bool?[] { true, true, false }, plan.AllItems.Select(i => i.passed));
			Assert.EndsWith("3 item(s) tested\r\n1 item(s) FAILED.\r\n".Replace("\r\n", System.Environment.NewLine), plan.Summary());
			// The failure line gives the host, the method and the description.
			Assert.StartsWith("FAILED  http://acme.example,  POST  (Acme credit reporting)", plan.Summary().Split('\n')[2]);
		}
	}
}

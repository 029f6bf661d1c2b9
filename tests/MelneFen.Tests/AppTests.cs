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
		readonly string dir = Path.Combine(Path.GetTempPath(), "melnefen-xl-" + Guid.NewGuid().ToString("N"));
		public ExcelExporterTests() { Directory.CreateDirectory(dir); }
		public void Dispose() { Directory.Delete(dir, true); }

		const string Rows = "<Folders><Folder><Name>Smith</Name><Amount>250000</Amount></Folder><Folder><Name>Jones</Name></Folder></Folders>";

		[Fact]
		public void ExportToExcelMakesANewWorkbookThatCopySheetThenFinds()
		{
			var file = Path.Combine(dir, "report.xlsx");
			var exporter = Exporting.GetExporter();
			Assert.Equal("OK", exporter.ExportToExcel(file, "DataSet", Rows));
			Assert.True(File.Exists(file));
			Assert.Equal("OK", exporter.CopySheet(file, "DataSet", "Copy", new NameValueCollection { { "A1", "Client" } }));
			Assert.Equal("ERROR: unable to locate source sheet", exporter.CopySheet(file, "Nope", "Copy", null));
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
			Assert.Equal(new[] { "FolderCreationDateMinimum", "Form3" }, p.AllKeys);
			Assert.Equal("1003", p["Form3"]);
			Assert.Empty(Exporting.GetExporter().GetParameters(Path.Combine(dir, "missing.xlsx")));
		}

		[Fact]
		public void ExportErrorsComeBackAsText()
		{
			var e = new ExporterClass();
			Assert.StartsWith("ERROR: ", e.ExportToExcel(Path.Combine(dir, "bad.xlsx"), "DataSet", "<not xml"));
			Assert.False(File.Exists(Path.Combine(dir, "bad.xlsx")));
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
			var done = new BriveRex.Issue(null, System.Xml.Linq.XElement.Parse("<issue about='diff:12' satisfied='true'/>"));
			var open = new BriveRex.Issue(null, System.Xml.Linq.XElement.Parse("<issue about='forms:12/1/x' required='true' noprep='true'/>"));
			Assert.Equal(new[] { true, true, true }, Settled(h => new[] { done.pull_dismissed.Get(h), done.pull_isdifference.Get(h), done.pull_allowprep.Get(h) }));
			Assert.Equal(new[] { false, false, false }, Settled(h => new[] { open.pull_dismissed.Get(h), open.pull_isdifference.Get(h), open.pull_allowprep.Get(h) }));
		}

		static T Settled<T>(Func<CT.Handle, T> f)
		{
			for (int i = 0; i < 200; i++)
			{
				var h = new CT.Handle(CT.MarkDirty.DoNothing) { Ready = CT.MarkDirty.DoNothing };
				var v = f(h);
				if (!h.Indeterminate) return v;
				System.Threading.Thread.Sleep(50);
			}
			throw new TimeoutException();
		}
	}
}

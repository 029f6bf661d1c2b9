using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using CT;
using Policy;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>023 FocusInputDesign's input mappings and 024 DralaLio's plain printing logic.</summary>
	[Collection("ServicePath")] // sets the process-wide DefaultWebProxy
	public class InputPrintTests : IClassFixture<LocalServerFixture>, IDisposable
	{
		readonly LocalServerFixture fx;
		readonly IWebProxy was = WebRequest.DefaultWebProxy;
		public InputPrintTests(LocalServerFixture f)
		{
			fx = f;
			// storage.example and tooltips.example are fixed outside hosts: sent to the local server.
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
		}
		public void Dispose() { WebRequest.DefaultWebProxy = was; }

		static bool WaitFor(Func<bool> done)
		{
			for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
			return done();
		}

		/// <summary>Job: Populate downloads the tree map, Direct answers an entry; AddGlobalDirect posts one that the next download holds.</summary>
		[Fact]
		public void InputMappingsDownloadAndPostTreeMaps()
		{
			fx.Server.InputMaps.Map("im1").Add(new XElement("treemap", new XAttribute("global", 5), new XAttribute("ver", 3), new XElement("v", "Borrower")));
			var maps = new InputMappings { Target = "im1" };
			maps.Populate();
			Assert.True(WaitFor(() => maps.Direct(null, 5) != null));
			Assert.Equal("Borrower", maps.Direct(null, 5).Value);
			Assert.Null(maps.Direct(null, "nokey"));

			Exception err = null;
			maps.AddGlobalDirect(7, new XElement("v", "CoBorrower"), "tester", ex => err = ex);
			Assert.True(WaitFor(() => fx.Server.InputMaps.Map("im1").Elements().Count() == 2));
			var again = new InputMappings { Target = "im1" };
			again.Populate();
			Assert.True(WaitFor(() => again.Direct(null, 7) != null));
			Assert.Equal("CoBorrower", again.Direct(null, 7).Value);
			Assert.Equal("tester", (string)fx.Server.InputMaps.Map("im1").Elements().Last().Attribute("modby"));
			Assert.Null(err);
		}

		/// <summary>An edit made on an older version is refused by the service, and the refusal reaches onexception.</summary>
		[Fact]
		public void InputMappingsReportARefusedEdit()
		{
			fx.Server.InputMaps.Map("im2").Add(new XElement("treemap", new XAttribute("fpo", "1003.1.2"), new XAttribute("ver", 2), new XElement("v", "Old")));
			var stale = new InputMappings { Target = "im2" };
			Exception err = null;
			stale.AddGlobalDirect("1003.1.2", new XElement("x", new XElement("v", "New")), "tester", ex => err = ex);
			Assert.True(WaitFor(() => err != null));
			Assert.Contains("Version 2", err.Message);
			Assert.Equal("Old", fx.Server.InputMaps.Map("im2").Element("treemap").Value);
		}

		/// <summary>
		/// A UCD submission's print details (DralaLio.r, as UCDPrinter.AllDetails gives them) go into
		/// the audit record as JSON whose Item3/Item4 the record's view (Printing.UCDMore) shows.
		/// </summary>
		[Fact]
		public void UcdPrintDetailsReadBackFromTheAuditRecord()
		{
			var id = Guid.NewGuid().ToString();
			var text = CTJSON.JSONSerialization.Serialize(new Tuple<string, string, string, bool>("FannieMae UCD Service", "submitted", id, true));
			var back = (System.Collections.Generic.Dictionary<string, object>)CTJSON.JSONParsing.Parse(text);
			Assert.Equal("FannieMae UCD Service", back["Item1"]);
			Assert.Equal(id, back["Item3"]);
			Assert.Equal(true, back["Item4"]);
		}

		/// <summary>
		/// Job: a step group of the batch print list (as PackageDetails builds it) shows its items'
		/// selection as true, false or mixed (null), and the group toggle (GroupPrint) sets every item.
		/// </summary>
		[Fact]
		public void PrintGroupShowsMixedSelectionAndTogglesEveryItem()
		{
			var items = new[] { new PullField<bool>(true), new PullField<bool>(false) };
			var g = new DralaLio.ChoosingGrouper<PullField<bool>> { Name = "Step 1", ItemGet = (i, m) => i.Get(m), ItemSet = (i, v) => i.Set(v) };
			foreach (var i in items) { i.MainThreadNotify = MarkDirty.DoNothing; g.Add(i); }
			Assert.Null(g.PrintSelected);
			g.PrintSelected = g.PrintSelected != true;
			Assert.True(items.All(i => i.Look));
			Assert.True(WaitFor(() => g.PrintSelected == true));
			g.PrintSelected = null;
			Assert.True(items.All(i => !i.Look));
			Assert.True(WaitFor(() => g.PrintSelected == false));
		}
	}
}

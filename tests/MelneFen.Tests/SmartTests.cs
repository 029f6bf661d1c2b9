// 006 smart data: a smart item overlays its values onto a folder, as the program joins it.
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using BelroRel;
using BriveRex;
using CT;
using CTData;
using ExtendedDataSpace;
using Newtonsoft.Json.Linq;
using TorraVio;
using Xunit;

namespace MelneFen.Tests
{
	[Collection("ServicePath")] // sets the process-wide lookups and service path
	public class SmartTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public SmartTests(LocalServerFixture f) { fx = f; Values.EditPoint.ServicePath = f.Server.ServicePath; }

		[Fact]
		public void ASmartItemOverlaysAFolderOnItsSchemesDnaNodes()
		{
			var p = new Platform("smart");
			p.LoadXml("<?xml version='1.0'?><datadictionary><section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/><q id='40' description='Type' type='C' length='20'/></t>" +
				"<t id='2' description='Root'/><t id='51' description='Folder'/></section><section ext='AB' description='Loans'><t id='1' description='Loan'><inherit id='51' ext='$$'/>" +
				"<q id='1' description='Amount' type='$' length='12' precision='2'/><q id='2' description='Name' type='C' length='40'/></t></section></datadictionary>");
			Repository.InProcess.SetFunc<Action, string, SymbolInfo>("OnLookupQuestion", (a, id) => p.LookupSymbol(null, id) as SymbolInfo);
			Repository.InProcess.SetFunc<string, Tran>("OnLookupTran", id => p.LookupTran(id) as Tran);
			// as the host registers them (015 App.xaml.cs)
			Repository.InProcess.SetFunc<Repository, object, IDataContainer>("BuildSmartContainer", SmartDataDS.BuildSmartContainer);
			Repository.InProcess.SetFunc<CTDataProviderBase, CTDataProviderBase, string, bool>("OverlaySmartData", SmartDataDS.OverlaySmartData);
			var target = new Repository();
			target.SetValue("TargetInfo", target);
			target.SetValue("Platform", p);
			// the scheme copies dna node 6 (the name) and not node 7 (the amount)
			var scheme = Guid.NewGuid();
			new smartdata { TargetRepository = target, Doc = new XDocument(new XElement("smartdata", new XElement("Scope", new XElement("scheme", new XAttribute("id", scheme),
				new XElement("dna", new XElement("N6"), new XElement("N7", new XAttribute("transfer", "False"))))))) };
			new DnaDocument { TargetRepository = target, Doc = new XDocument(new XElement("dna", new XElement("main",
				new XElement("i", new XAttribute("id", 6), new XAttribute("dpoint", "AB2")), new XElement("i", new XAttribute("id", 7), new XAttribute("dpoint", "AB1"))))) };

			var saved = new NORBELORFactory { Session = target };
			Assert.True(saved.New());
			saved.Container.MainFolder.SetValueOf("AB2", "Ann Lee");
			saved.Container.MainFolder.SetValueOf("AB1", 1000M);
			File.WriteAllText(Path.Combine(fx.Root, "smartdata.json"), new JArray(new JObject { ["uuid"] = saved.UUID.ToString(), ["scheme"] = scheme.ToString(), ["owner"] = "ann",
				["descr"] = "Ann", ["begin"] = "2001-01-02T00:00:00", ["end"] = "2099-01-01T00:00:00", ["blob"] = saved.Container.AsXml(false).ToString() }).ToString());
			var f = new NORBELORFactory { Session = target };
			Assert.True(f.New());
			var folder = f.Container.MainFolder;

			CTDataProviderBase item = null;
			for (int i = 0; i < 200 && item == null; i++, Thread.Sleep(50))
				item = SmartItems.GetSmartItem(null, folder, saved.UUID);
			Assert.True(SmartItems.Overlay(folder, null, item));
			Assert.Equal("Ann Lee", folder.GetValueOf("AB2"));
			Assert.Equal(string.Empty, Convert.ToString(folder.GetValueOf("AB1"))); // not transferred
		}

		// A reader (a folder's store, through IssuesManager's ghosts) that comes while another thread
		// makes the target's smart data is told it is not yet known, and is woken once the smart data is there.
		[Fact]
		public void SmartDataBeingMadeIsWaitedFor()
		{
			var target = new Repository();
			target.SetValue(smartdata.atom, new Repository.Intend<smartdata>()); // as GetOrCreate leaves it while its creator runs
			var woken = new ManualResetEventSlim();
			var h = new SyncEvalHandle(woken.Set);
			Assert.Null(smartdata.FindSmart(h, target));
			Assert.True(h.Indeterminate);
			var sd = new smartdata { TargetRepository = target, Doc = new XDocument(new XElement("smartdata")) };
			Assert.True(woken.Wait(5000));
			Assert.Same(sd, smartdata.FindSmart(new SyncEvalHandle(() => { }), target));
		}
	}
}

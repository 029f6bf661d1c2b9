using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CT;
using FormManager;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>016 AgentView's form navigation and issue answering, where it is plain logic.</summary>
	[Collection("ServicePath")] // sets the process-wide DefaultWebProxy and repository
	public class AgentFormsTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public AgentFormsTests(LocalServerFixture f) { fx = f; }

		[Fact]
		public void TheKeyTextOfASpotIsFoundByItsFormPartAndOrdinal()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "keys"));
			new XElement("KeysByForm",
				new XElement("row", new XAttribute("KeyForm", 3), new XAttribute("KeyPart", 1), new XAttribute("KeyOrdinal", "_12"), new XAttribute("Key", "Return(MF1.AB1)")),
				new XElement("row", new XAttribute("KeyForm", 3), new XAttribute("KeyPart", 2), new XAttribute("KeyOrdinal", "_12"), new XAttribute("Key", "Return(MF1.AB2)")))
				.Save(Path.Combine(fx.Root, "keys", "keysbyform.xml"));
			var was = WebRequest.DefaultWebProxy;
			var wastarget = Repository.InProcess.Get<string>("Target");
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);
			Repository.InProcess.SetValue("Target", "keys");
			try
			{
				// as AgentView.BoundInput.cs asks for the key text of a spot (form, page, ord)
				var cols = new[] { "KeyForm", "KeyPart", "KeyOrdinal" };
				Assert.Equal("Return(MF1.AB2)", Repo.Data.Select("KeysByForm", "Key", cols, new object[] { 3, 2, "_12" }).FirstOrDefault()?.FirstOrDefault() as string);
				Assert.Null(Repo.Data.Select("KeysByForm", "Key", cols, new object[] { 3, 1, "_13" }).FirstOrDefault()?.FirstOrDefault());
			}
			finally { WebRequest.DefaultWebProxy = was; Repository.InProcess.SetValue("Target", wastarget); }
		}

		// Folder > Export issues: the view's IssueExportManager fetches the filtered folders one after the other
		// through its one scope. It stops at the second here: its file's end (DoFinal) shows a WPF message box.
		[Fact]
		public void IssueExportFetchesEachFolderInTurn()
		{
			Values.EditPoint.ServicePath = fx.Server.ServicePath;
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "kim@example.com"))
				fx.Server.AgentData.AddUser("kim@example.com", "pw", 7, "processor");
			var uuids = new System.Collections.Generic.List<System.Guid> { System.Guid.NewGuid(), System.Guid.NewGuid() };
			foreach (var u in uuids)
				fx.Server.AgentData.Folders.Add(new MelneFenServer.AgentDataService.StoredFolder { id = fx.Server.AgentData.Folders.Count + 1, uuid = u, target = "loan",
					data = new XElement("norbelor", new XAttribute("uuid", u.ToString("N"))) });
			var cli = new AgentData.AgentDataClient();
			cli.Login2("kim@example.com", "pw");
			var mgr = (IssueExportManager)System.Activator.CreateInstance(typeof(IssueExportManager), true);
			int done = 0;
			mgr.oncompleted = n => { done = n; return n < 2; };
			mgr.Init("loan", uuids, cli, Path.Combine(fx.Root, "issues.xml"));
			for (int i = 0; i < 100 && done < 2; i++) System.Threading.Thread.Sleep(50);
			Assert.Equal(2, done);
		}

		// A form waiting for its first prepare (InWork) passes the state check that Prepare
		// (PrepareItem.CompleteMe) and Skip share; here the forms list's Skip makes its record. Prepare itself stops
		// under Mono at AssertIssues, which names 024's DeemedNecessary window.
		[Fact]
		public void AFormWaitingForItsFirstPrepareIsSkipped()
		{
			var f = DataSpaceTests.Factory("<?xml version='1.0'?><datadictionary><section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/></t>" +
				"<t id='2' description='Root'/><t id='51' description='Folder'/><t id='48' description='Action'><q id='137' description='Signet' type='C' length='32'/><q id='146' description='By' type='C' length='40'/>" +
				"<q id='148' description='When' type='D'/><q id='149' description='Form' type='C' length='10'/><q id='150' description='Verb' type='C' length='20'/><q id='151' description='Of' type='T'><tags id='51' ext='$$'/></q></t></section>" +
				"<section ext='AB' description='Loans'><t id='1' description='Loan'><inherit id='51' ext='$$'/><q id='1' description='Agent' type='C' length='40'/></t></section></datadictionary>");
			Assert.True(f.New());
			var db = f.Container.MainFolder;
			db.SetValueOf("AB1", "ann");
			f.Session.SetGenerator<string>("LoginName", m => "ann");
			var form = FormsTests.Dictionary("loan").FindOrAdd("loan", XElement.Parse("<Form Number='7'><workflow><prepare role='Loan Officer'/><guest path='AB1' canprepare='True'/></workflow></Form>"));
			Repository.InProcess.SetGenerator<bool>("HasEditAuthority", m => true);
			try
			{
				var fic = (FormInContext)Activator.CreateInstance(typeof(FormInContext), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new object[] { form, db, new FocusForms() }, null);
				Assert.Equal("InWork", CoreTests.Settle(m => fic.Pull(m, "State")));
				Assert.True(fic.Prepare.Single().Skip());
				Assert.Equal("Skip", CoreTests.Settle(m => fic.Pull(m, "State")));
			}
			finally { Repository.InProcess.SetValue("HasEditAuthority", null); }
		}

		// Form > Signatures lists the rows of the image's signature shot (Attachment.pull_signshot),
		// read from the data snapshot of the image the portal session fetches.
		[Fact]
		public void SignaturesListTheSpotsOfTheStoredImage()
		{
			var g = Guid.NewGuid();
			WithStoredImage(g, () =>
			{
				var atta = new AttachmentManager.Attachment(7, "Form 7", new AttachmentManager.AttachmentManager(new Repository())) { UUID = g, Status = "NeedSig" };
				Assert.True(FormsTests.WaitFor(() => CoreTests.Settle(atta.pull_signshot.Get)?.Elements("sign").Count() == 2));
			});
		}

		// The package print lays signature ink over a stored image's pages only when the image has
		// signature spots, and waits while HasCertInk is null: an image without signatures prints at once.
		[Fact]
		public void AStoredImagesSignatureInkIsKnownAtOnce()
		{
			var am = new AttachmentManager.AttachmentManager(new Repository());
			Assert.Equal(false, new AttachmentManager.Attachment(7, "Form 7", am).HasCertInk);
			Assert.Equal(true, new AttachmentManager.Attachment(7, "Form 7", am) { Status = "NeedSig" }.HasCertInk);
		}

		/// <summary>Runs the body with the image posted under g by a signed-in portal session, registered as App does.</summary>
		void WithStoredImage(Guid g, Action body)
		{
			Values.EditPoint.ServicePath = fx.Server.ServicePath;
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "sig@example.com"))
				fx.Server.AgentData.AddUser("sig@example.com", "pw", 7, "processor");
			var bb = new BankBoxPortal.bankbox();
			bb.Login("sig@example.com", "pw");
			bb.CTWebClient.PostAttachment(g, SignedImage(), "Form 7", "xps", 1, 42, Guid.Empty, null);
			Repository.InProcess.SetValue("BankBoxPortal", bb);
			var ui = System.Threading.Thread.CurrentThread;
			var wasmain = TrackedJob.IsInMainThread;
			TrackedJob.IsInMainThread = () => System.Threading.Thread.CurrentThread == ui; // as the WPF dispatcher answers it
			try { body(); }
			finally { Repository.InProcess.SetValue("BankBoxPortal", null); TrackedJob.IsInMainThread = wasmain; }
		}

		/// <summary>A stored image's package: its data snapshot with two signature spots.</summary>
		static byte[] SignedImage()
		{
			var ms = new MemoryStream();
			using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
			{
				using (var w = new StreamWriter(zip.CreateEntry("[Content_Types].xml").Open()))
					w.Write("<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'><Default Extension='xml' ContentType='text/xml'/></Types>");
				using (var w = new StreamWriter(zip.CreateEntry("Documents/1/DataSnapshot.xml").Open()))
					w.Write("<datasnapshot><page number='1'><sign ord='_1'/><sign ord='_2'/></page></datasnapshot>");
			}
			return ms.ToArray();
		}

		// A stored image is read through the image cache's hooks (PackageReader): the image an
		// archive job just stored there (PreStoreWebBankBoxData) is read without a fetch, and one fetched is stored
		// there, once. The hooks hold a dictionary here, in place of AgentView's %TEMP%\images (a WPF view).
		[Fact]
		public void StoredImagesAreReadThroughTheImageCache()
		{
			var made = Guid.NewGuid(); var posted = Guid.NewGuid();
			var cache = new System.Collections.Concurrent.ConcurrentDictionary<Guid, byte[]>();
			var waspeek = BriveRex.PackageReader.PeekWebBankBoxData; var wasstore = BriveRex.PackageReader.PreStoreWebBankBoxData;
			var fetches = 0; var peeked = new System.Threading.ManualResetEventSlim();
			BriveRex.PackageReader.PeekWebBankBoxData = (g, t) =>
			{
				var hit = cache.TryGetValue(g, out var b) ? b : null;
				if (g == posted && !peeked.IsSet) { peeked.Set(); System.Threading.Thread.Sleep(300); } // the fetch is under way
				return hit;
			};
			BriveRex.PackageReader.PreStoreWebBankBoxData = (g, t, b) => { if (g == posted) fetches++; cache[g] = b; };
			try
			{
				WithStoredImage(posted, () =>
				{
					BriveRex.PackageReader.PreStoreWebBankBoxData(made, 42, SignedImage()); // as ArchiveJob stores the image it made
					var am = new AttachmentManager.AttachmentManager(new Repository());
					var fresh = new AttachmentManager.Attachment(7, "Form 7", am) { UUID = made, TimeStamp = 42 };
					var fetched = new AttachmentManager.Attachment(7, "Form 7", am) { UUID = posted, TimeStamp = 42 };
					fresh.GetXps(); fetched.GetXps();
					Assert.True(peeked.Wait(5000));
					fetched.GetXps(); // asked again while it is fetched, as the package print loop does
					Assert.True(FormsTests.WaitFor(() => fresh.Snapshot != null && fetched.Snapshot != null));
					System.Threading.Thread.Sleep(500);
					Assert.Equal(1, fetches);
				});
			}
			finally { BriveRex.PackageReader.PeekWebBankBoxData = waspeek; BriveRex.PackageReader.PreStoreWebBankBoxData = wasstore; }
		}
	}
}

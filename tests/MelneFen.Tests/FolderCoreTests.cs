using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using BankBoxPortal;
using CT;
using Xunit;

namespace MelneFen.Tests
{
	public class FolderCoreTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public FolderCoreTests(LocalServerFixture f)
		{
			fx = f;
			CT.Values.EditPoint.ServicePath = fx.Server.ServicePath;
		}

		/// <summary>
		/// Undo Checkout sets SuppressSessionId around its calls: while set, the server gets them
		/// without this process's session, as the account's; cleared, the session goes again.
		/// </summary>
		[Fact]
		public void SuppressedSessionIdLeavesTheSessionOffTheCall()
		{
			fx.Server.AgentData.AddUser("eve@example.com", "pw", 9);
			var bb = new bankbox();
			Assert.Equal("login", bb.Login("eve@example.com", "pw").Name.LocalName);
			var srv = fx.Server.AgentData;
			Func<string, string> postCheckedOut = label =>
			{
				var g = Guid.NewGuid();
				bb.CTWebClient.PostNew(new XElement("cvagent", new XAttribute("uuid", g.ToString("N")), new XElement("fields")), label, false, true);
				return srv.Folders.Single(f => f.uuid == g).checkedOutBySession;
			};
			bb.CTWebClient.SuppressSessionId = true;
			Assert.Null(postCheckedOut("Quiet"));
			bb.CTWebClient.SuppressSessionId = false;
			Assert.Equal(MeldeTro.CTWebClient.GetUniformSessionId(), postCheckedOut("Plain"));
		}

		/// <summary>
		/// Storing a new folder: CreateNew makes the login's account the folder's creator; who's who
		/// reads the creator's name (container:creator) among the accounts stored with the folder, through the portal
		/// session as App registers it. Unsettled, PostFolderDetails timed out before posting. Posted and kept checked
		/// out, the folder gives the container its keys and creator (the poster's account), which stays the account.
		/// </summary>
		[Fact]
		public async System.Threading.Tasks.Task ANewFoldersCreatorIsTheLoggedInAccount()
		{
			fx.Server.AgentData.AddUser("kim@example.com", "pw", 9);
			var bb = new bankbox { SessionInfo = Repository.InProcess };
			try
			{
				bb.Login("kim@example.com", "pw");
				var f = DataSpaceTests.Factory();
				Assert.True(f.New());
				UserManagement.Instance = new UserManagement(); // the accounts' client and look-ups of an earlier class's server
				f.Container.SetAssoc("creatorid", bb.AccountIdSync);
				// "Creator unknown" until the account's look-up answers
				Assert.Equal("kim@example.com", new SyncEvalPull<object>(m => f.Container.GetAssoc(m, "creator")) { Disallow = new object[] { "Creator unknown" } }.Provide(TimeSpan.FromSeconds(10)));
				// Folder > Save keeping it checked out: the view sets the container's key from the posted folder
				var folder = bb.NewFolder(0, Guid.NewGuid());
				folder.pullf_name.Set("Kim's");
				folder.Data = new XElement("cvagent", new XAttribute("uuid", folder.UUIDAbs.ToString("N")), new XElement("fields"));
				await folder.PostTaskAsync(false, true);
				f.Container.SetKey(folder);
				Assert.Equal("kim@example.com", new SyncEvalPull<object>(m => f.Container.GetAssoc(m, "creator")) { Disallow = new object[] { "Creator unknown" } }.Provide(TimeSpan.FromSeconds(10)));
			}
			finally { foreach (var k in new[] { "BankBoxPortal", "AgentDataClient", "LoginName", "AuthenticationToken", "ProposedRoles", "TranslateCompanyToName", "LookupFolder" }) Repository.InProcess.SetValue(k, null); }
		}

		/// <summary>
		/// The main window chooses the target after App made the dictionaries' manager: once the
		/// repository's "Target" appears the manager registers "&lt;target&gt;.TargetInfo" (read by the
		/// hub's "notify" to restart a resource such as the dna) and loads the target's dictionaries.
		/// </summary>
		[Fact]
		public void ATargetChosenAfterStartLoadsItsDictionaries()
		{
			Directory.CreateDirectory(Path.Combine(fx.Root, "fjobs"));
			using (var gz = new GZipStream(File.Create(Path.Combine(fx.Root, "fjobs", "dictinfo.xml.gz")), CompressionMode.Compress))
			using (var w = new StreamWriter(gz))
				w.Write("<?xml version='1.0'?><datadictionary><section ext='$$' description='System'><t id='1' description='Any'><q id='1' description='Created' type='D'/></t></section></datadictionary>");
			var scope = new Repository();
			new CTPlatform.DictManager(scope);
			var was = WebRequest.DefaultWebProxy;
			WebRequest.DefaultWebProxy = new WebProxy("http://" + fx.Server.ServicePath, true);	// static.example to the local server
			try
			{
				scope.SetValue("Target", "fjobs");
				for (int i = 0; i < 200 && scope.Get<Platform>("Platform") == null; i++) Thread.Sleep(50);
			}
			finally { WebRequest.DefaultWebProxy = was; }
			Assert.Same(scope, Repository.InProcess.Get<Repository>("fjobs.TargetInfo"));
			Assert.NotNull(scope.Get<Platform>("Platform").LookupSymbol(null, "$$1"));
		}
	}
}

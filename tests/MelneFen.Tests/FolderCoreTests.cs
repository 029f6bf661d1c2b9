using System;
using System.Linq;
using System.Xml.Linq;
using BankBoxPortal;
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
	}
}

using System.Linq;
using Policy;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>The main window's plain pieces: Go-to's number reading, and a password changed through the agent service.</summary>
	[Collection("ServicePath")]
	public class AgentWindowTests : IClassFixture<LocalServerFixture>
	{
		readonly LocalServerFixture fx;
		public AgentWindowTests(LocalServerFixture f)
		{
			fx = f;
			CT.Values.EditPoint.ServicePath = fx.Server.ServicePath;
		}

		[Fact]
		public void OrdsAndPagesReadAsNumbersAndTextThatIsNoneGivesZero()
		{
			Assert.Equal(2.5m, "_2.5".TrimStart('_').ToDecimal());
			Assert.Equal(0m, "b".ToDecimal());
			Assert.Equal(12, ((object)12.9m).ToInt());
			Assert.Equal(7, ((object)"7").ToInt());
			Assert.Equal(int.MaxValue, ((object)1e12).ToInt());
			Assert.Equal(0, ((object)null).ToInt());
		}

		[Fact]
		public void ChangedPasswordIsTheOneTheNextLoginNeeds()
		{
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "pat@example.com"))
				fx.Server.AgentData.AddUser("pat@example.com", "old", 7, "processor");
			var c = new AgentData.AgentDataClient();
			c.Login2("pat@example.com", "old");
			Assert.True(c.ChangePassword("n3w pw"));
			Assert.Equal("pat@example.com", (string)c.GetMyUserInfo().Attribute("username"));
			Assert.Equal("error", new AgentData.AgentDataClient().Login2("pat@example.com", "old").Name.LocalName);
			Assert.Equal("login", new AgentData.AgentDataClient().Login2("pat@example.com", "n3w pw").Name.LocalName);
		}
	}
}

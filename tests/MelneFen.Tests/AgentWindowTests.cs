using System.Linq;
using Policy;
using Xunit;

namespace MelneFen.Tests
{
	/// <summary>The main window's plain pieces: Go-to's number reading, a password changed through the portal session, the abort/retry questions handed to the window layer.</summary>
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

		// Job: a form's or script's presentationDS:Password reaches the view's ChangePassword (PresentationDS.PasswordSetter),
		// which changes it through the portal session: the kept credentials (AdminDesk's login) carry the new one.
		[Fact]
		public void ChangedPasswordIsTheOneTheNextLoginNeeds()
		{
			if (!fx.Server.AgentData.Accounts.Any(a => a.login == "pat@example.com"))
				fx.Server.AgentData.AddUser("pat@example.com", "old", 7, "processor");
			CT.MarkDirty.CreateCollection = t => System.Activator.CreateInstance(typeof(CT.SimpleListOf<>).MakeGenericType(t));
			var bb = new BankBoxPortal.bankbox();
			bb.Login("pat@example.com", "old");
			Assert.True(bb.ChangePassword("n3w pw"));
			Assert.Equal("n3w pw", bb.CredentialProvider.Password);
			Assert.Equal("pat@example.com", (string)bb.CTWebClient.GetMyUserInfo().Attribute("username"));
			Assert.Equal("error", new AgentData.AgentDataClient().Login2("pat@example.com", "old").Name.LocalName);
			Assert.Equal("login", new AgentData.AgentDataClient().Login2("pat@example.com", "n3w pw").Name.LocalName);
		}

		// Job: a target's focus settings that can't be fetched (CursoredDate.cs's FocusSettingSource, AbortOrRetry) ask
		// the window layer's question, which App hands to 007's ErrorManager, not a message box of CT's own.
		[Fact]
		public void AnAbortOrRetryQuestionIsHandedToTheWindowLayer()
		{
			string asked = null;
			var done = new System.Threading.ManualResetEventSlim();
			var was = System.Net.WebRequest.DefaultWebProxy;
			System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://" + fx.Server.ServicePath, true); // static.example
			CT.ErrorManagement.OnAbortOrRetry = (action, err, retry, ignore) => { asked = action; done.Set(); };
			try
			{
				var r = new CT.Repository();
				r.SetValue("Target", "nosettings");
				CT.FocusSettingSource.FromRepository(r);
				Assert.True(done.Wait(System.TimeSpan.FromSeconds(20)));
				Assert.Equal("Looking up focus settings", asked);
			}
			finally { CT.ErrorManagement.OnAbortOrRetry = null; System.Net.WebRequest.DefaultWebProxy = was; }
		}
	}
}

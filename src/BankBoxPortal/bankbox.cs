namespace BankBoxPortal
{
	using System;
	using System.ComponentModel;
	using System.Net;
	using System.Xml.Linq;

	using AgentData;
	using CT;

	/// <summary>
	/// The program's portal session (for the App and its views): the session on one AgentDataClient,
	/// its target taken from the session repository's "Target", and the login that fills in
	/// the account. Setting SessionInfo registers it there as "BankBoxPortal".
	/// </summary>
	public class bankbox : session
	{
		readonly AgentDataClient client = new AgentDataClient();
		public override AgentDataClient CTWebClient { get { return client; } }

		/// <summary>The login name and password of the last successful login.</summary>
		public NetworkCredential CredentialProvider { get; private set; } = new NetworkCredential();
		public event EventHandler LoginSucceeded;

		string email;
		public override string EmailAddress { get { return email; } internal set { email = value; _Raise("EmailAddress"); } }

		protected override string compute_target (IMarkDirty m) {
			var r = SessionInfo;
			return r == null ? null : r.Get<string>(MarkDirty.GetHandle(m), "Target");
		}
		public override string Target { get { return TargetSync; } }

		/// <summary>
		/// Logs in through the agent service (Login2). On success the account id and e-mail come
		/// from the reply, the credentials are kept, the todo list is fetched (and its changes
		/// followed), the session starts (its folders and the stored history) and LoginSucceeded
		/// is raised; a refusal comes
		/// back as the client reports it (an "error" element) and changes nothing.
		/// </summary>
		public XElement Login (string username, string password) {
			XElement r = client.Login2(username, password);
			if (string.IsNullOrEmpty(client.AuthenticationToken)) return r;
			CredentialProvider = new NetworkCredential(username, password);
			EmailAddress = (string)r.Attribute("email") ?? username;
			AccountId = (int)r.Attribute("id");
			GetTodos();
			StartSession();
			LoginSucceeded?.Invoke(this, EventArgs.Empty);
			return r;
		}

		/// <summary>Changes the signed-in account's password; on success the kept credentials carry the new one.</summary>
		public bool ChangePassword (string newpassword) {
			if (!client.ChangePassword(newpassword)) return false;
			CredentialProvider = new NetworkCredential(CredentialProvider.UserName, newpassword);
			return true;
		}

		public override event PropertyChangedEventHandler PropertyChanged;
		public override void _Raise (string s) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s)); }
	}
}

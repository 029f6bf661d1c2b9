namespace MelneFen
{
	// the part of the main window that needs the AgentView (016)
	public partial class choosetarget
	{
		partial void HostAgentView(App app)
		{
			var view = new AgentView { Within = this, SigningInterface = (login, title, form, sigdata, findpage) => signatures.EditSignatures(login, title, form, sigdata, this, findpage) };
			ViewHost.Content = view;
			// the exit checks, in order: the loaded folder saved or unloaded, the data saves sent, the health check stopped
			RegisteredTerminations.Add(new AgentView.AgentView_Closing(view));
			RegisteredTerminations.Add(new AgentView.PushOutCommunications { aview = view });
			RegisteredTerminations.Add(new AgentView.StopPingPong(view.Ping.Halt));
		}
	}
}

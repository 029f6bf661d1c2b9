namespace MelneFen
{
	// the part of the main window that needs the AgentView (016)
	public partial class choosetarget
	{
		partial void HostAgentView(App app)
		{
			var view = new AgentView { Within = this, SigningInterface = (login, title, form, sigdata, findpage) => signatures.EditSignatures(login, title, form, sigdata, this, findpage) };
			ViewHost.Content = view;
		}
	}
}

namespace BriveRex
{
	/// <summary>
	/// AgentView's tab-order setting state (its resource "ShowModeSelector1"): the spot last
	/// clicked, the next tab index to give, and whether proposed tab indexes wait to be saved, on
	/// which page.
	/// </summary>
	public class ShowModeSelector
	{
		public IDocSpot OnSpot { get; set; }
		public int NextTabIndex { get; set; }
		public bool MustShowLive { get; set; }
		public bool DirtyTabs { get; set; }
		public IDocPage TabContainer { get; set; }
	}
}

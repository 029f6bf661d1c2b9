namespace BriveRex
{
	/// <summary>
	/// The arguments of one request for the administration view of a stored value
	/// (AdminDesk.PrepareLaunchAdmin): its path, the data it is in, whether it names an issue, and
	/// the spot and input it was asked from.
	/// </summary>
	public class AdminCall
	{
		public string bindingpath;
		public CTDataProviderBase DB;
		public bool asissue;
		public IDocSpot from;
		public IDataBound inputter;
		public Issue issue;

		public void Launch()
		{
			AdminDesk.PrepareLaunchAdmin(this);
		}
	}
}

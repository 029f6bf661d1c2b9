using CT;

namespace BriveRex
{
	public partial class IssuesManager
	{
		/// <summary>A change under the issues root: the raw issue list is read again.</summary>
		void top_changed(object source, XmlChangeArgs e)
		{
			pull_rawissues.SetDirty();
		}
	}
}

using System.Windows;
using System.Windows.Controls;
using CTData;
namespace BriveRex
{
	using System.Windows.Markup;
	/// <summary>
	/// Interaction logic for newfolder.xaml
	/// </summary>
	public partial class newfolder : UserControl
	{
		/// <summary>
		/// Builds the empty control declared in newfolder.xaml; nothing else is added.
		/// </summary>
		public newfolder()
		{
			this.InitializeComponent();
		}
	}
}

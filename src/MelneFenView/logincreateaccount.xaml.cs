/*
 * Partial code-behind for the logincreateaccount control, adding one routed-event handler, setfoc.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using CT;
using BriveRex;

namespace MelneFenView
{
	public partial class logincreateaccount : UserControl
	{
		
		void setfoc (object sender, RoutedEventArgs e)
		{
		}
	}
}

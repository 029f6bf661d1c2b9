/*
 * GridViewColumn subclass adding CName, which the issue panel matches to pin or trim columns, and
 * a NoSort flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using CT;
using BriveRex;

namespace MelneFenView
{
	public class MyGridViewColumn : GridViewColumn
	{
        public string CName { get; set; }
        public bool NoSort { get; set; }
	}
}

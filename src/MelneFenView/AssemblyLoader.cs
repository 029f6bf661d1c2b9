/*
 * Declares one static entry point, Load, whose body is empty, so calling it changes nothing.
 */
using System.Windows.Markup;
using System.Windows;
using System.Windows.Controls;
using CT;
using CTData;
using System.IO.Compression;
using CommonExtensions;
using BriveRex;
using AttachmentManager;

namespace MelneFenView
{
	public static class AssemblyLoader
	{
		public static void Load()
		{
		}
	}
}

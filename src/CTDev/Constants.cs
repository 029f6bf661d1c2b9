/*
 * XML names for XAML: a String element in the mscorlib System namespace and the x:Key attribute.
 */
using System;
using System.Xml.Linq;
using System.Xaml;

namespace CTDev
{
	public static class Constants
	{
		public const string StringType = "String";
		public static XName SysString=XName.Get(StringType, "clr-namespace:System;assembly=mscorlib");
		public static XName xKey = XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml");
	}
}

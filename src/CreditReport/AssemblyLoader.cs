/*
 * Statics creates one certificate collection and one vendor list during type initialization, and
 * every user shares them; Load has an empty body.
 */
using System.Net.Security;
using System.Xml.XPath;
using System.Xml.Schema;
using System.Windows;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Security.Permissions;

using BriveRex;
using CT;

namespace CreditReport
{
	public static class AssemblyLoader
	{
		public static void Load() { }
	}

 
	public static class Statics
	{
		public static AllCertificates allcert = new CreditReport.AllCertificates();
		/// <summary>
		/// The same vendor list is filled by each CreditDS constructor and searched by its
		/// GetValueOf.
		/// </summary>
		internal static AllVendorList allvendors = new CreditReport.AllVendorList();
	}
}

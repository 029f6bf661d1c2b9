using CT;
using CT.Net;
using CTData;
using FormClass;
using System;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;

namespace DralaLio
{
	/// <summary>
	/// The class handles the printing of the UCD form, taking the data from the UCD
	/// and passing it through an UCD submission service to obtain the respective XML.
	/// This version just extract the XML.
	/// </summary>
	public class UCDExtractor : UCDFullExtractor
	{
		public UCDExtractor() {
			Name = "UCD Extraction Tool(partial)";		// see comment in Printer2.CompareDriversNames !
			Key = Name;
			DriverDefective = false;
			// Replaces the base handler, so this driver writes the XML already parsed during
			// PrePrintPass and makes no submission call.
			HandleXps = MyPartialHandler;
		}

		/// <summary> Handles the XPS spool file for this particular driver.</summary>
		/// <param name="filename">The path to the temporary spool file to be handled - must not be null.</param>
		/// <param name="pack">The package in which the XPS will be contained.</param>
		internal async Task<bool> MyPartialHandler(string filename, PackageDetails pack)
		{
			File.Delete(filename);
			// This yields once, so the method stays asynchronous even though all its work runs
			// synchronously.
			await Task.Delay(1);
			// Null when the final pre-print pass did not succeed in parsing the UCD_XML value.
			if (this.ucd_xmlx == null)
			{
				if (pack != null)
					pack.AppendLog("Error: no extracted xml found.");
				return false;
			}
			try
			{
				ucd_xml_file = InDocsDir("UCD_XML.xml");
				pack.AppendLog("Writing the extracted XML to '" + ucd_xml_file + "'...");
				// The XML is written again from the parsed element, so its formatting may differ
				// from the stored text.
				File.WriteAllText(ucd_xml_file, ucd_xmlx.ToString());	// doesn't throw if it exists
				System.Diagnostics.Process.Start(ucd_xml_file);
			}
			catch (Exception ex)
			{
				pack.AppendLog("Unable to save the extracted XML: " + ex.Message);
				return false;
			}
			return true;
		}

	}
}

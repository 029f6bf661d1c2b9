using CT;
using CT.Net;
using CTData;
using FormClass;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.Xml.Linq;

namespace DralaLio
{
	using Math = System.Math;
	/// <summary>
	/// The class handles the printing of the UCD form, taking the data from the UCD
	/// and passing it through an UCD submission service to obtain the respective XML.
	/// This version extract both XML and PDF.
	/// </summary>
	public class UCDFullExtractor : WorkingPrinter
	{
		/// <summary>
		/// These fields carry state from PrePrintPass to the spool handler, so one instance serves
		/// one job at a time; a second job started between the two steps would overwrite them.
		/// </summary>
		protected string token = null;
		protected Guid? processUUID = null;
		protected string ucd_xml_file = null;
		protected XElement ucd_xmlx = null;

		/// <summary>Creates this instance, setting the HandleXps function to MyHandler.</summary>
		public UCDFullExtractor()
			: base(null, null)
		{
			Name = "UCD Extraction Tool (with PDF)";		// see comment in Printer2.CompareDriversNames !
			Key = Name;
			DriverDefective = false;
			// The spool file is never printed; the handler discards it and does the submission
			// instead.
			HandleXps = MyFullHandler;
		}

		/// <summary>
		/// gets the path to the user's Documents folder, with the additional filename.
		/// </summary>
		public static string InDocsDir(string filename)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), filename);
		}

		/// <summary> Handles the XPS spool file for this particular driver: takes the spool file from the system, removes it, and calls the UCD mini service.</summary>
		/// <param name="filename">The path to the temporary spool file to be handled - must not be null.</param>
		/// <param name="pack">The package in which the XPS will be contained, can be null.</param>
		internal async Task<bool> MyFullHandler(string filename, PackageDetails pack)
		{
			// The spool output is not used, so it is deleted before any early return to avoid
			// leaving temporary files behind.
			File.Delete(filename);
			// Clearing this stops the partial handler of a later job from reusing XML parsed for
			// an earlier one.
			this.ucd_xmlx = null;
			// A null package means there is no log to report to, so the job is treated as done
			// without submitting.
			if (pack == null) return true;
			if (!processUUID.HasValue)
			{
				pack.AppendLog("No image UUID available for submission to the UCD service.");
				return false;
			}
			if (processUUID.Value == Guid.Empty)
			{
				pack.AppendLog("The image UUID is empty.");
				return false;
			}

			// The token is cached for the life of the instance; an empty string means a previous
			// lookup failed, and it is not retried.
			await GetToken();
			if (string.IsNullOrWhiteSpace(token))
			{
				pack.AppendLog("Unable to retrieve credentials for calling the submission service.");
				return false;
			}
			WebManager man = new WebManager() { Url = Values.SecureWebCall("UCD"), TimeOut = TimeSpan.FromSeconds(60) };
			man.SetParam("destination", "Extract");
			man.SetParam("response", "download");
			man.SetParam("imageuuid", processUUID.Value.ToString());
			man.SetHeader("Authorization", "Bearer " + token);

			// The body is a placeholder so the request has content; the service works only from
			// the query parameters.
			man.AppendData("no content will be read");
			pack.AppendLog("Submitting to the web service. Please wait...");
			byte[] result = null;
			try
			{
				result = await man.FetchBytesTaskAsync();
			}
			catch (Exception ex)
			{
				pack.AppendLog("Exception calling UCD Web Service: " + ex.Message);
				string errx = ErrorManagement.GetContentError(ex);
				if (!string.IsNullOrWhiteSpace(errx)) pack.AppendLog("Additional info: " + errx);
				return false;
			}
			// A reply under 100 bytes cannot hold the XML+PDF result and is treated as an error
			// rather than saved.
			if (result == null || result.Length < 100)
			{
				pack.AppendLog("The reply from the submission service was empty or abnormally small.");
				return false;
			}
			try
			{
				// This local hides the field of the same name, so the field is left unchanged
				// here.
				string ucd_xml_file = InDocsDir("UCD_WithPDF.xml");
				pack.AppendLog("Writing the result to '" + ucd_xml_file + "'...");
				// An existing file from an earlier run is overwritten.
				File.WriteAllBytes(ucd_xml_file, result);	// WriteAllBytes throws no exception if the file exists
				System.Diagnostics.Process.Start(ucd_xml_file);
			}
			catch (Exception ex)
			{
				pack.AppendLog("Unable to save the extracted XML+PDF: " + ex.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Intercepts the outgoing document from the base method, determines supportablility and goes off to find the UCD data as needed.
		/// </summary>
		/// <returns>True if the base operation and our own modifications (if any) were successful.</returns>
		public async override Task<bool> PrePrintPass(PackageDetails pack, List<ChoosableAttachment> choices, bool final)
		{
			// Reset first so that a rejected or non-final pass never leaves an earlier UUID for
			// the handler to submit.
			this.processUUID = null;
			if (pack == null) return true;
			if (choices == null) return true;
			if (!choices.Any()) return true;
			if (choices.Count > 1)
			{
				pack.AppendLog("This printer supports only printing one document at a time.");
				return false;
			}
			var catt = choices.First();
			// Only form 26328 (the Closing Disclosure) is accepted.
			if (catt.Number != 26328)
			{
				pack.AppendLog("Printing Form " + catt.Number + " is not supported for this printer. Only the Closing Disclosure is eligible.");
				return false;
			}
			IFormInContext fvv = catt.pullf_ver2print.Look;
			if (fvv == null)
			{
				pack.AppendLog("Unable to determine the version selected for printing.");
				return false;
			}
			// The service returns a single result per image, so multiple copies or duplexing are
			// refused, not ignored.
			if (pack.pullf_numcopies.Look > 1 || catt.pullf_doccopies.Look > 1)
			{
				pack.AppendLog("Number of copies must be set to 1 on both the document and the overall job.");
				return false;
			}
			// The sides setting is waited on for at most one second.
			Duplexing dup = await new SyncEvalPull<Duplexing>(catt.pull_effectivesides.Get).Get(TimeSpan.FromSeconds(1));
			if (dup == Duplexing.TwoSidedLongEdge || dup == Duplexing.TwoSidedShortEdge)
			{
				pack.AppendLog("Duplexing must be set to None (One-Sided).");
				return false;
			}
			// Non-final passes only validate settings; the UUID is set and the data capture
			// fetched only on the final pass.
			if (!final) return true;
			// Only a stored image has a data capture; a live evaluation copy has nothing to fetch.
			if (fvv.IsAttachment == false)
			{
				pack.AppendLog("Printing an evaluation copy of the Closing Disclosure to this printer is not supported. Instead, print a new current image (or re-print a previous image) of this form.");
				return false;
			}
			Guid uu = fvv.UUID;
			if (uu == Guid.Empty)
			{
				pack.AppendLog("Unable to get a valid, non-empty UUID for the image.");
				return false;
			}
			this.processUUID = uu;
			this.ucd_xmlx = null;
			this.ucd_xml_file = null;
			return await TestDataCapture(uu, pack);
		}

		/// <summary>Obtains the token from the session in the revisioned repository service.</summary>
		protected async Task GetToken()
		{
			if (token != null) return;
			// The repository lookup is waited on for at most two seconds; a null result becomes
			// the empty string.
			token = await new SyncEval<string>(ih => Repository.InProcess.Pull<string>(ih, "AuthenticationToken")).Get(TimeSpan.FromSeconds(2));
			if (token == null) token = string.Empty;
		}

		/// <summary>Gets the data capture and obtains the UCD_XML, and puts it into the field ucd_xmlx.</summary>
		private async Task<bool> TestDataCapture(Guid uu, PackageDetails pack)
		{
			await GetToken();
			if (string.IsNullOrWhiteSpace(token))
			{
				pack.AppendLog("Unable to obtain an authorization token, which is required for further processing.");
				return false;
			}

			// datacapture is by request only, and worse, it is protected so we need a token out of the system/agent explicitly
			// Values.WebCall is not appropriate, because TLS is always desirable when exchanging the revisioned session token
			WebManager partman = new WebManager("Retrieving datacapture from UCD submission") { Url = Values.SecureWebCall("agentdata.aspx") };
			partman.SetParam("method", "RetrievePartTLS");
			partman.SetParam("id", uu.ToString());
			// The revisioned session token goes in a header over TLS; the user header is sent
			// empty.
			partman.SetParam("uri", Values.SnapShotUri.ToString());
			partman.SetHeader("CT-PARAM-user", "");
			partman.SetHeader("CT-PARAM-token", token);

			byte[] dcap;
			try
			{
				dcap = await partman.FetchBytesTaskAsync();
				if (dcap == null || dcap.Length == 0) throw new Exception("GetPartTLS returned a null or empty array.");
				// A reply under 100 bytes is taken to be an error message from the server, so it
				// is decoded and shown.
				if (dcap.Length < 100)
				{
					string msg = Encoding.UTF8.GetString(dcap);
					throw new Exception("GetPartTLS returned an unexpectedly short result: " + msg);
				}
			}
			catch (Exception ex)
			{
				pack.AppendLog("Exception retrieving data capture: " + ex.Message);
				return false;
			}

			// cast it to an xml, we don't want to mandate validation here
			XElement dcapx;
			try
			{
				using (MemoryStream mem = new MemoryStream(dcap))
				{
					dcapx = XElement.Load(mem);
				}
			}
			catch (Exception ex)
			{
				pack.AppendLog("Exception: data capture not valid xml: " + ex.Message);
				return false;
			}
			// get page 1
			var p1 = dcapx.Elements("page").Attributes("number").Where(n => n.Value == "1").Select(pa => pa.Parent).FirstOrDefault();
			if (p1 == null)
			{
				pack.AppendLog("The data capture does not contain info for page 1.");
				return false;
			}

			var asattr = p1.Attribute("UCD_XML");
			var aselem = p1.Element(XName.Get("UCD_XML", "big"));
			// The value may be stored either as an attribute or as a child element in the "big"
			// namespace; the attribute wins when both exist.
			if ((asattr == null) && (aselem == null))
			{
				pack.AppendLog("The data capture for page 1 does not contain a 'UCD_XML' instance.");
				return false;
			}
			string ucd_xml = asattr?.Value ?? aselem?.Value;
			if (string.IsNullOrWhiteSpace(ucd_xml))
			{
				pack.AppendLog("The data capture for 1/UCD_XML is blank.");
				return false;
			}
			// "n/a" is a marker recorded when UCD submission was declined, not a malformed value.
			if (ucd_xml == "n/a")
			{
				pack.AppendLog("The data capture for 1/UCD_XML indicates that, at the time the closing disclosure was prepared, the operator opted-out of making UCD submissions from it.");
				return false;
			}
			try
			{
				// On success the parsed XML is kept for MyPartialHandler; the full extractor only
				// uses success as a gate.
				ucd_xmlx = XElement.Parse(ucd_xml);
				return ucd_xmlx != null;
			}
			catch
			{
				pack.AppendLog("The data capture for 1/UCD_XML is not valid XML.");
				pack.AppendLog("Attempting to put the content of this control in the file 'UCD_XML.txt' in your Documents directory...");
				try
				{
					// The unparseable content is saved as text so the user can inspect it; on
					// failure the field is reset so it is not opened.
					ucd_xml_file = InDocsDir("UCD_XML.txt");
					File.WriteAllText(ucd_xml_file, ucd_xml);
					pack.AppendLog("Saved.");
				}
				catch (Exception mex)
				{
					this.ucd_xml_file = null;
					pack.AppendLog("Unable to save the control content: " + mex.Message);
				}
				pack.AppendLog("The following is a partial rendering of the content:");
				// The log shows only the first 1000 characters, e.g. 1000 of a 5000-character
				// value.
				pack.AppendLog(ucd_xml.Substring(0, Math.Min(ucd_xml.Length, 1000)));
				if (this.ucd_xml_file != null) System.Diagnostics.Process.Start(ucd_xml_file);
				return false;
			}
		}

	}
}

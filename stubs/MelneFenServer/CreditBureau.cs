// Part of the local replacement server: the credit bureaus (outside services that can't be had).
// Any request under /bureau (the URL a vendor entry of creditvendors.xml names) is a credit
// order: the MISMO 2.x CREDIT_REQUEST is read from the body (raw XML, or the form field that
// holds it, as the 003 hooks send it) or from the query of a GET. Each BORROWER it names is
// looked up by SSN (digits only) in root/credit/<ssn>.xml, whose child elements (CREDIT_FILE,
// CREDIT_SCORE, CREDIT_LIABILITY ..., each with CreditRepositorySourceType) are that borrower's
// credit; those of the repositories the request includes come back in a MISMO CREDIT_RESPONSE
// under the request's BorrowerID. A borrower with no file gets a CREDIT_ERROR_MESSAGE.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace MelneFenServer
{
	public static class CreditBureau
	{
		public static bool Serves(Request r) { return r.Path.StartsWith("/bureau", StringComparison.OrdinalIgnoreCase); }

		public static Reply Answer(string root, Request r)
		{
			XElement req = FindRequest(Encoding.UTF8.GetString(r.Body)) ?? FindRequest(r.Query);
			var cr = req?.DescendantsAndSelf("CREDIT_REQUEST").FirstOrDefault();
			if (cr == null) return Reply.Text("No MISMO CREDIT_REQUEST found in the request", code: 400);
			var data = cr.Element("CREDIT_REQUEST_DATA");
			var inc = data?.Element("CREDIT_REPOSITORY_INCLUDED");
			string[] repos = new[] { "Equifax", "Experian", "TransUnion" }.Where(n => inc == null || (string)inc.Attribute("_" + n + "Indicator") == "Y").ToArray();
			string id = (string)data?.Attribute("CreditReportIdentifier");
			if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();

			var resp = new XElement("CREDIT_RESPONSE", new XAttribute("MISMOVersionID", (string)cr.Attribute("MISMOVersionID") ?? "2.3.1"),
				new XAttribute("CreditReportIdentifier", id), new XAttribute("CreditReportFirstIssuedDate", DateTime.Today.ToString("yyyy-MM-dd")),
				new XAttribute("CreditReportType", (string)data?.Attribute("CreditReportType") ?? "Merge"));
			var found = new XElement("found");
			foreach (var b in cr.Descendants("BORROWER"))
			{
				string bid = (string)b.Attribute("BorrowerID");
				string ssn = new string(((string)b.Attribute("_SSN") ?? string.Empty).Where(char.IsDigit).ToArray());
				resp.Add(new XElement("BORROWER", b.Attributes()));
				string file = Path.Combine(root ?? ".", "credit", ssn + ".xml");
				if (ssn.Length == 0 || !File.Exists(file))
				{
					resp.Add(new XElement("CREDIT_ERROR_MESSAGE", new XAttribute("BorrowerID", bid ?? string.Empty),
						new XElement("_Text", "No credit file found for " + b.Attribute("_FirstName")?.Value + " " + b.Attribute("_LastName")?.Value)));
					continue;
				}
				foreach (var e in XElement.Load(file).Elements().Where(e => e.Attribute("CreditRepositorySourceType") == null || repos.Contains((string)e.Attribute("CreditRepositorySourceType"))))
				{
					var c = new XElement(e);
					c.SetAttributeValue("BorrowerID", bid);
					found.Add(c);
				}
			}
			// MISMO order: files, then liabilities and the rest, then scores.
			resp.Add(found.Elements().OrderBy(e => e.Name.LocalName == "CREDIT_FILE" ? 0 : e.Name.LocalName == "CREDIT_SCORE" ? 2 : 1));
			var group = new XElement("RESPONSE_GROUP", new XAttribute("MISMOVersionID", (string)cr.Attribute("MISMOVersionID") ?? "2.3.1"),
				new XElement("RESPONDING_PARTY", new XAttribute("_Name", "Local credit bureau")),
				new XElement("RESPONSE", new XAttribute("ResponseDateTime", DateTime.Now.ToString("s")), new XElement("RESPONSE_DATA", resp)));
			return Reply.Text(group.ToString(), "text/xml; charset=utf-8");
		}

		/// <summary>The XML itself, or the first form field whose value is XML.</summary>
		static XElement FindRequest(string text)
		{
			text = (text ?? string.Empty).Trim();
			if (!text.StartsWith("<"))
			{
				var form = HttpUtility.ParseQueryString(text.TrimStart('?'));
				text = form.AllKeys.Select(k => form[k]).FirstOrDefault(v => v != null && v.TrimStart().StartsWith("<"));
			}
			if (string.IsNullOrEmpty(text)) return null;
			try { return XDocument.Parse(text).Root; } catch { return null; }
		}
	}
}

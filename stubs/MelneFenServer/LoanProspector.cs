// Part of the local replacement server: Loan Prospector (an outside service), as 022's LoanProspectorXChange
// drives it through the browser. A send POSTs requestData (the loan application, XML) to an .../IndexServlet
// address; the answer is the feedback page 022 reads: form dataForm, its responseData a LOAN_FEEDBACK whose
// TRANSACTION names the loan's LP key, a new transaction, the loan identifier and the registration, and the hidden
// LOSAppNum: the lender's loan number the application carries (its LenderCaseIdentifier). A send naming a loan
// this server made (lplid in the query) is a new transaction on it, with the loan's key and registration again;
// any other send makes a new loan. Loans are kept in memory. A view (GET) is left to the static files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace MelneFenServer
{
	public static class LoanProspector
	{
		static int serial;
		static readonly Dictionary<string, string[]> loans = new Dictionary<string, string[]>(); // loan id: key, registration

		public static bool Serves(Request r) { return r.Method == "POST" && r.Path.EndsWith("/IndexServlet", StringComparison.OrdinalIgnoreCase); }

		public static Reply Answer(Request r)
		{
			XDocument app;
			try { app = XDocument.Parse(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(r.Body))["requestData"] ?? string.Empty); }
			catch (Exception) { return Reply.Text("<html><body>The requestData is not a loan application</body></html>", "text/html; charset=utf-8", 400); }
			string loan = HttpUtility.ParseQueryString(r.Query)["lplid"], tran;
			string[] kept;
			lock (loans)
			{
				string n = (++serial).ToString("D6");
				tran = "T" + n;
				if (string.IsNullOrEmpty(loan) || !loans.TryGetValue(loan, out kept))
					loans[loan = "L" + n] = kept = new[] { "K" + n, "R" + n };
			}
			string appnum = app.Descendants().Attributes("LenderCaseIdentifier").Select(a => a.Value).FirstOrDefault();
			var feedback = new XElement("LOAN_FEEDBACK", new XElement("TRANSACTION", new XAttribute("LoanProspectorKeyIdentifier", kept[0]),
				new XAttribute("FRELoanProspectorTransactionIdentifier", tran), new XAttribute("LoanProspectorLoanIdentifier", loan),
				new XAttribute("LenderRegistrationIdentifier", kept[1])));
			return Reply.Text("<html><body><form name=\"dataForm\" method=\"post\"><textarea name=\"responseData\">" + WebUtility.HtmlEncode(feedback.ToString()) +
				"</textarea><input type=\"hidden\" name=\"LOSAppNum\" value=\"" + WebUtility.HtmlEncode(appnum) + "\"></form></body></html>", "text/html; charset=utf-8");
		}
	}
}

/*
 * Handlers that each receive a shared dictionary and wrap it in ProfileBound for typed access.
 * Each one builds a request Uri, builds a post body as bytes, or changes settings on the
 * HttpWebRequest stored under "hreq". Results are not returned from the methods;
 * ProfileBound.Return stores them under the dictionary's "return" key. Query and body fragments
 * are built from "&name=value" pieces made by Report.additionalNameValue, which URL-encodes values
 * through the Helpers.UrlEncode extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Net;

namespace creditvendors
{
    public class CodeBehind
    {
        public void CBC_SendUri(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            StringBuilder URL = new StringBuilder(d.URL);
            // Each appended fragment begins with "&", so the pieces join directly onto the text of
            // d.URL.
            URL.Append(Report.additionalNameValue("logid", d.LoginAccountIdentifier));
            URL.Append(Report.additionalNameValue("pw", d.LoginAccountPassword));
            String PreferredType = "H";
            // PreferredType is "H" unless PreferredFormat starts with an uppercase "P"; for
            // example, "PDF" gives "A", while "pdf" or a null format keeps "H".
            if (d.PreferredFormat != null && d.PreferredFormat.StartsWith("P")) PreferredType = "A";
            // The whole options string is encoded as one value, so its spaces become "+" and each
            // "=" becomes "%3D".
            URL.Append(Report.additionalNameValue("options", "ORD=IN PA=XM REVL=Y REVF=X2 TEXT=N PS=" + PreferredType + " SENDDATA=N software=CT"));
            URL.Append(Report.additionalNameValue("optcommands", "combine"));
            d.Return(new Uri(URL.ToString()));
        }

        public void FactualData_PostData(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            // Only uploaddata is URL-encoded here; the field names and values before it are sent
            // exactly as written.
            string data = "UserName=YOUR_USERNAME&Password=YOUR_PASSWORD&OfficeCode=YOUR_OFFICE_CODE&ClientCode=YOUR_CLIENT_CODE&ELENDING(MISMO2.1(=" + d.uploaddata.UrlEncode();
            d.Return(Encoding.ASCII.GetBytes(data));
        }

        public void DataQuick_PostData(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            string data = "LoginAccountIdentifier=" + d.LoginAccountIdentifier.UrlEncode() + "&LoginAccountPassword=" + d.LoginAccountPassword.UrlEncode();
            // The Has check is needed because Lookup throws on a missing key; a key that is
            // present but null or empty adds nothing.
            if (d.HasLenderBranchIdentifier && !String.IsNullOrEmpty(d.LenderBranchIdentifier)) data += "&LenderBranchIdentifier=" + d.LenderBranchIdentifier.UrlEncode();
            if (d.HasInternalAccountIdentifier && !String.IsNullOrEmpty(d.InternalAccountIdentifier)) data += "&InternalAccountIdentifier=" + d.InternalAccountIdentifier.UrlEncode();
            data += "&RequestData=" + d.uploaddata.UrlEncode();
            d.Return(Encoding.ASCII.GetBytes(data));
        }

        public void IR_PostData(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            string data = d.uploaddata;
            // If uploaddata is not valid XML, or has no REQUEST element below the root, the
            // original text is sent unchanged.
            try
            {
                XElement req = XElement.Parse(d.uploaddata);
                var reqnode = req.Descendants("REQUEST").FirstOrDefault();
                if (reqnode != null)
                {
                    // The KEY element becomes the first child of the first REQUEST descendant; a
                    // root element that is itself REQUEST is not matched by Descendants.
                    reqnode.AddFirst(
                        new XElement("KEY",
                            new XAttribute("_Name", "irRequestSource"),
                            new XAttribute("_Value", "1000099")
                        ));
                    data = req.ToString();
                }
            }
            catch { }
            // UTF-8 is used here because the XML is not URL-encoded and may contain non-ASCII
            // characters.
            d.Return(Encoding.UTF8.GetBytes(data));
        }

        public void Equifax_PostData(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            // Unlike the XML handler above, this parse is not guarded, so malformed upload data
            // throws to the caller.
            XElement doc = XElement.Parse(d.uploaddata);
            // This is true if any element anywhere carries
            // CreditReportRequestActionType="Retrieve".
            Boolean IsEmbeddedRetrieve = doc.Descendants().Attributes("CreditReportRequestActionType").Any(a => a.Value == "Retrieve");
            doc = null;
            
            StringBuilder pco = new StringBuilder("?&acct_no=");
            // Account and password are URL encoded, like the values passed through
            // additionalNameValue.
            pco.Append(d.LoginAccountIdentifier.UrlEncode());
            pco.Append("&passwd=");
            pco.Append(d.LoginAccountPassword.UrlEncode());
            pco.Append("&req_type=99&resp_req=1&spr=&lop=SampleOriginator");
            pco.Append(Report.additionalNameValue("lopver", "5.0.0.2"));
            pco.Append("&ssn=query");
            if (IsEmbeddedRetrieve) pco.Append("&action_type=Retrieve");
            // The full upload text is sent URL-encoded as ordertxt, followed by an empty
            // ordertxtend field.
            pco.Append(Report.additionalNameValue("ordertxt", d.uploaddata));
            pco.Append("&ordertxtend=");
            string data = pco.ToString();
            d.Return(Encoding.ASCII.GetBytes(data));
        }

        public void Equifax_SpecialPreparation(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            // Headers on an HttpWebRequest can only be changed before the request is started, so
            // this must run before sending.
            d.hreq.Headers.Add(HttpRequestHeader.Cookie, "HTTP_COOKIE=");
        }

        public void IncreaseTimeout(Dictionary<string, object> o)
        {
            ProfileBound d = new ProfileBound(o);
            // Timeout is in milliseconds, so this allows 60 seconds.
            d.hreq.Timeout = 60000;
        }

        public class Report
        {
            public static string additionalNameValue(string nm, string value)
            {
                // A null name yields no fragment, and a null or empty value yields "&nm=" with
                // nothing after it; the name itself is never encoded.
                if (nm == null) return String.Empty;
                if (String.IsNullOrEmpty(value))
                    return "&" + nm + "=";
                return "&" + nm + "=" + value.UrlEncode();
            }
        }
    }
}

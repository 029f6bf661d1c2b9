/*
 * Talks to the bindings.aspx service. Reads go to the public URL with caching bypassed and one
 * retry, and writes go to the secure URL. A write wraps binding elements in a bindings container
 * and signs the container text with HMAC-SHA256, keyed by the configured authentication code. It
 * then posts that text and treats an empty reply, "OK", or an XML element whose value is "OK" as
 * success.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using CT;
using CT.Net;
using System.Windows;

namespace MelneFen
{
    public class TabIndexClient
    {
        private string url;  
        private string modifyurl; 

        private string authenticationCode = MelneFenView.Properties.Settings.Default.BindingsAuthenticationCode;
        private string signaturelabel = "auth"; 

        public TabIndexClient()
        {
            url = CT.Values.PublicWebCall("bindings.aspx");
            modifyurl = CT.Values.SecureWebCall("bindings.aspx"); 
        }

        /// <summary>
        /// Returns either the fetched XML or the Exception object itself, so callers must test the
        /// runtime type of the result.
        /// </summary>
        public object GetBindings(string target, int form, int page, string? key)
        {
            var wm = new WebManager() { Url = url, RetryCount = 1, CacheLevel = System.Net.Cache.RequestCacheLevel.BypassCache}; 
            wm.SetParam("method", "Get");
            wm.SetParam("target", target);
            wm.SetParam("form", form.ToString());
            wm.SetParam("page", page.ToString());
            if (!string.IsNullOrEmpty(key)) wm.SetParam("key", key!);

            Exception? ex = null; 

            var res = wm.FetchXml(ref ex);
            if (ex != null) return ex; 
            return res;
        }

        public void GetBindings(string target, int form, int page, string? key, string? attrib, string? elem, Action<Exception, Uri> OnError, Action<System.Xml.Linq.XElement> OnSuccess)
        {
            // Null callbacks become no-ops so the code below can invoke them without checks.
            if (OnError == null) OnError = (ex, ur) => { }; 
            if (OnSuccess == null) OnSuccess = (xx) => { };

            var wm = new WebManager() { Url = url, RetryCount = 1, CacheLevel = System.Net.Cache.RequestCacheLevel.BypassCache }; 
            wm.SetParam("method", "Get");
            wm.SetParam("target", target);
            wm.SetParam("form", form.ToString());
            wm.SetParam("page", page.ToString());
            if (!string.IsNullOrEmpty(key)) wm.SetParam("key", key!);
            if (!string.IsNullOrEmpty(attrib)) wm.SetParam("attrib", attrib!);
            if (!string.IsNullOrEmpty(elem)) wm.SetParam("elem", elem!);

            // Cancellations are dropped silently; other errors reach OnError together with the
            // full request URL.
            wm.OnError = (exx) =>
            {
                if (exx is CancelException) return;
                OnError(exx, new Uri(wm.FullUrl, UriKind.Absolute));
            };
            wm.FetchXml(OnSuccess);
        }

        /// <summary>
        /// Only levels 1 and 2 are written; any other value leaves the container without a level
        /// attribute.
        /// </summary>
        public XElement PrepareBindContainer(byte level, string target)
        {
            var x = new XElement("bindings", new XAttribute("target", target));
            if (level == 1) x.SetAttributeValue("level", "1");
            else if (level == 2) x.SetAttributeValue("level", "2");

            return x;
        }

        public static XElement PrepareBinditem(FormPageOrd fpo, int val)
        {
            return new XElement("binding", new XAttribute("form", fpo.f), new XAttribute("page", fpo.p), new XAttribute("key", fpo.ord), new XAttribute("TabIndex", val));
        }

        /// <summary>
        /// A general binding uses form 0 and page 0, and each key of nvc becomes an attribute,
        /// replacing form, page or key when the names match.
        /// </summary>
        public static XElement PrepareBindItem(string generalkey, NameValueCollection? nvc)
        {
            var x = new XElement("binding", new XAttribute("form", 0), new XAttribute("page", 0), new XAttribute("key", generalkey));
            if (nvc != null)
            {
                var keys = nvc.AllKeys;
                foreach (var k in keys) x.SetAttributeValue(k!, nvc[k]);
            }

            return x;
        }

        public void SignRequestHex(WebManager into, object? obj)
        {
            // When obj or the authentication code is null the request goes out without a signature
            // header.
            if (obj == null) return; 
            if (authenticationCode == null) return; 

            byte[] hashValue = null;
            using (HMAC hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(authenticationCode)))
            {
                var bobj = Encoding.UTF8.GetBytes(obj.ToString()); 
                hashValue = hmac.ComputeHash(bobj);
            }

            // Each hash byte becomes two lowercase hex digits, so the 32-byte SHA-256 result gives
            // 64 characters.
            var result = hashValue.Aggregate(string.Empty, (accum, byt) => accum + byt.ToString("x2"));

            // With the default label the header is "CT-PARAM-auth".
            into.SetHeader("CT-PARAM-" + signaturelabel, result);
        }


        public bool Bind(byte level, string target, List<System.Xml.Linq.XElement>? binditems, Action<Exception> OnError)
        {
            // A null or empty list counts as success without sending anything.
            if (binditems == null || !binditems.Any()) return true; 
            if (OnError == null) OnError = (ex) => { };

            var wm = new WebManager() { Url = modifyurl }; 

            wm.SetParam("method", "Set"); 
            var x = PrepareBindContainer(level, target);
            x.Add(binditems);

            // The signed text and the posted text must match exactly, so one string is used for
            // both.
            var newdata = x.ToString(); //for signing

            SignRequestHex(wm, newdata); //auth signature for modifying server

            wm.AppendData("newdata=" + newdata, "text/plain");

            Exception? exres = null; 

            var st = wm.Fetch(ref exres);
            if (exres != null)
            {
                OnError(exres);
                return false;
            }

            if (string.IsNullOrEmpty(st)) st = null;
            else if (string.Equals(st, "OK")) st = null;
            else
            {
                // A reply that does not parse as XML, or whose value is not "OK", is kept as the
                // error text passed to OnError.
                try
                {
                    var xelm = XElement.Parse(st);
                    if (xelm.Value == "OK") st = null;
                }
                catch { }
            }

            if (st == null) return true;
            OnError(new Exception(st));
            return false; 
        }

    }
}

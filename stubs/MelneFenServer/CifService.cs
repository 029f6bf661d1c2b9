// Part of the local replacement server: the Central Information (CIF) REST service that 006
// CIFClient calls at .../cif/lookup/<company>/<key> and .../cif/update/<company> (reached through
// the server's proxy side, over https only, as the one-time key travels in them). Requests carry the HMAC-SHA256 header CT-PARAM-auth (lowercase hex) keyed by the
// client's code; replies are encrypted with the one-time key the client sends (priv), as
// RESTHelper.Privatize does. Records are kept in memory, one <cif key=...> element per company
// and key, and an update merges its attributes into the record.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace MelneFenServer
{
	public class CifService
	{
		/// <summary>The code the clients sign with (CIFClient's authenticationCode).</summary>
		public string AuthCode = "AUTH_CODE_PLACEHOLDER";
		readonly Dictionary<string, XElement> records = new Dictionary<string, XElement>();

		/// <summary>Stores (or replaces) a company's record, a &lt;cif key=...&gt; element.</summary>
		public void Put(string company, XElement cif) { lock (records) records[company + "\n" + (string)cif.Attribute("key")] = new XElement(cif); }

		public XElement Get(string company, string key) { lock (records) { XElement r; return records.TryGetValue(company + "\n" + key, out r) ? new XElement(r) : null; } }

		public Reply Handle(Request r)
		{
			var parts = r.Path.Split('/').SkipWhile(p => p != "cif").Skip(1).ToArray();
			if (parts.Length < 2) return Reply.Text("not found", code: 404);
			if (!r.Secure) return Reply.Text("<exception>Secure transport required</exception>", "text/xml", 403);
			string company = parts[1];
			if (parts[0] == "lookup" && parts.Length == 3)
			{
				if (!Signed(r, company + parts[2])) return Reply.Text("<exception>Bad signature</exception>", "text/xml", 403);
				var rec = Get(company, parts[2]);
				if (rec == null) return Reply.Text("<exception/>", "text/xml");
				string priv = HttpUtility.ParseQueryString(r.Query)["priv"];
				return Reply.Text(new XElement("s", Convert.ToBase64String(Crypt(priv, Encoding.UTF8.GetBytes(rec.ToString()), true))).ToString(), "text/xml");
			}
			if (parts[0] == "update" && r.Method == "POST")
			{
				string text = Encoding.UTF8.GetString(r.Body);
				if (!Signed(r, company + text)) return Reply.Text("<string>Bad signature</string>", "text/xml", 403);
				var s = XElement.Parse(text);
				var cif = XElement.Parse(Encoding.ASCII.GetString(Crypt((string)s.Attribute("priv"), Convert.FromBase64String(s.Value), false)));
				lock (records)
				{
					var rec = Get(company, (string)cif.Attribute("key")) ?? new XElement("cif");
					foreach (var a in cif.Attributes()) rec.SetAttributeValue(a.Name, a.Value);
					Put(company, rec);
				}
				return Reply.Text("<string>OK</string>", "text/xml");
			}
			return Reply.Text("not found", code: 404);
		}

		bool Signed(Request r, string text)
		{
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AuthCode)))
				return r.Headers["CT-PARAM-auth"] == string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}

		static byte[] Crypt(string keycode, byte[] raw, bool encrypt)
		{
			byte[] k = Convert.FromBase64String(keycode);
			using (var aes = Aes.Create())
			{
				aes.Key = k.Take(32).ToArray();
				aes.IV = k.Skip(32).Take(16).ToArray();
				using (var t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
					return t.TransformFinalBlock(raw, 0, raw.Length);
			}
		}
	}
}

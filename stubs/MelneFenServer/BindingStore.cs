// Part of the local replacement server: bindings.aspx?method=Set, where 016's TabIndexClient.Bind
// writes input bindings (over https). The body is newdata=<bindings target level><binding form page
// key ...>[<dna .../>]</binding>...</bindings>, signed with HMAC-SHA256 as lowercase hex (header
// CT-PARAM-auth) keyed by the client's code. Each binding is kept in root/<target>/bindings.xml: its
// dna child when it has one (what GetDNA then answers, see DataModelServices), else the binding
// itself, under its form, page, key and (1 or 2) level, in place of the earlier one.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace MelneFenServer
{
	public class BindingStore
	{
		/// <summary>The code the clients sign with (TabIndexClient's authenticationCode).</summary>
		public string AuthCode = "YOUR_AUTHENTICATION_CODE";
		readonly object gate = new object();

		public static bool Serves(Request r)
		{
			return r.Path.EndsWith("bindings.aspx", StringComparison.OrdinalIgnoreCase) && HttpUtility.ParseQueryString(r.Query)["method"] == "Set";
		}

		public Reply Handle(string root, Request r)
		{
			if (!r.Secure) return Reply.Text("Set requires secure transport", code: 403);
			string text = Encoding.UTF8.GetString(r.Body);
			if (text.StartsWith("newdata=")) text = text.Substring(8);
			string sig;
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AuthCode)))
				sig = string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
			if (r.Headers["CT-PARAM-auth"] != sig) return Reply.Text("Bad signature", code: 403);
			var sent = XElement.Parse(text);
			string target = (string)sent.Attribute("target");
			if (string.IsNullOrEmpty(target) || target.StartsWith(".") || target.IndexOfAny(new[] { '/', '\\' }) >= 0) return Reply.Text("A valid target is required", code: 400);
			string file = Path.Combine(root, target, "bindings.xml");
			lock (gate)
			{
				var all = File.Exists(file) ? XElement.Load(file) : new XElement("bindings");
				foreach (var b in sent.Elements("binding"))
				{
					var keep = new XElement(b.Element("dna") ?? b);
					foreach (string a in new[] { "form", "page", "key" }) keep.SetAttributeValue(a, (string)b.Attribute(a));
					keep.SetAttributeValue("level", (string)sent.Attribute("level"));
					all.Elements(keep.Name).Where(e => new[] { "form", "page", "key", "level" }.All(a => (string)e.Attribute(a) == (string)keep.Attribute(a))).Remove();
					all.Add(keep);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				all.Save(file);
			}
			return Reply.Text("OK");
		}
	}
}

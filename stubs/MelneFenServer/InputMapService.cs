// Part of the local replacement server: the input-mapping half of the tooltip service that 023
// InputMapClient posts to (.../ToolTipService.svc/<target>/setinputmap, reached through the
// server's proxy side) and the per-target tree map that InputMappings downloads
// (.../<target>/treemap.xml). A posted <treemap global=...|fpo=... ver=...> replaces the entry of
// that key when its ver is one above the stored one (0 when there is none); any other version is
// refused with the reason in the reply. Bodies are signed with HMAC-SHA256 (header CT-PARAM-auth, lowercase hex)
// keyed by the client's code. Kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace MelneFenServer
{
	public class InputMapService
	{
		/// <summary>The code the clients sign with (InputMapClient's authenticationCode).</summary>
		public string AuthCode = "YOUR_AUTHENTICATION_CODE";
		readonly Dictionary<string, XElement> maps = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

		public static bool Serves(Request r) { return r.Path.EndsWith("/setinputmap") || r.Path.EndsWith("/treemap.xml"); }

		/// <summary>A target's tree map document (an empty one when nothing was stored).</summary>
		public XElement Map(string target)
		{
			lock (maps)
			{
				XElement m;
				if (!maps.TryGetValue(target, out m)) maps[target] = m = new XElement("treemaps");
				return m;
			}
		}

		public Reply Handle(Request r)
		{
			var parts = r.Path.Trim('/').Split('/');
			string target = parts.Length > 1 ? parts[parts.Length - 2] : string.Empty;
			if (r.Path.EndsWith("/treemap.xml"))
				lock (maps) return Reply.Text(Map(target).ToString(), "text/xml; charset=utf-8");
			if (r.Method != "POST") return Reply.Text("not found", code: 404);
			string text = Encoding.UTF8.GetString(r.Body);
			if (!Signed(r, text)) return Reply.Text("<string>Bad signature</string>", "text/xml", 403);
			var sent = XElement.Parse(text);
			if (sent.Name != "treemap") return Reply.Text("<string>Only tree maps are kept here</string>", "text/xml");
			string attr = sent.Attribute("global") != null ? "global" : "fpo";
			lock (maps)
			{
				var map = Map(target);
				var old = map.Elements("treemap").FirstOrDefault(e => (string)e.Attribute(attr) == (string)sent.Attribute(attr));
				int was = old == null ? 0 : (int)old.Attribute("ver");
				if ((int)sent.Attribute("ver") != was + 1)
					return Reply.Text(new XElement("string", "Version " + was + " is stored; the edit was made on an older one").ToString(), "text/xml");
				old?.Remove();
				map.Add(sent);
			}
			return Reply.Text(string.Empty, "text/xml");
		}

		bool Signed(Request r, string text)
		{
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AuthCode)))
				return r.Headers["CT-PARAM-auth"] == string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}
	}
}

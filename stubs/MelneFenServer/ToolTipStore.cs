// Part of the local replacement server: the tooltip half of the tooltip service that 016's
// ToolTipService.TTService and 007's Tip.RefreshToolTips call (.../ToolTipService.svc/<target>,
// reached through the server's proxy side). GET gives the target's <tooltips> list (an empty one
// when nothing was stored), or with ?id= that one <tooltip> (404 when absent). POST to <target>
// replaces the list; POST to <target>/setglobal?timestamp=... keeps the posted global data. Bodies
// are signed with HMAC-SHA256 (header CT-PARAM-auth, lowercase hex) keyed by the client's code, the global one
// over the timestamp followed by the body. Kept in memory.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace MelneFenServer
{
	public class ToolTipStore
	{
		/// <summary>The code the clients sign with (TTService's authenticationCode).</summary>
		public string AuthCode = "YOUR_AUTHENTICATION_CODE";
		readonly Dictionary<string, XElement> lists = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
		/// <summary>The last global data posted, by target.</summary>
		public readonly Dictionary<string, XElement> Globals = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

		public static bool Serves(Request r) { return r.Path.Contains("/ToolTipService.svc/"); }

		public Reply Handle(Request r)
		{
			var parts = r.Path.Substring(r.Path.IndexOf("/ToolTipService.svc/") + 20).Trim('/').Split('/');
			string target = parts[0];
			NameValueCollection q = HttpUtility.ParseQueryString(r.Query ?? string.Empty);
			lock (lists)
			{
				XElement list;
				if (!lists.TryGetValue(target, out list)) list = new XElement("tooltips");
				if (r.Method == "GET")
				{
					if (q["id"] == null) return Reply.Text(list.ToString(), "text/xml; charset=utf-8");
					var one = list.Elements("tooltip").FirstOrDefault(t => (string)t.Attribute("id") == q["id"]);
					return one == null ? Reply.Text("not found", code: 404) : Reply.Text(one.ToString(), "text/xml; charset=utf-8");
				}
				string text = Encoding.UTF8.GetString(r.Body);
				bool global = parts.Length > 1 && parts[1] == "setglobal";
				if (!Signed(r, global ? q["timestamp"] + text : text)) return Reply.Text("Bad signature", code: 403);
				var sent = XElement.Parse(text);
				if (global) Globals[target] = sent;
				else lists[target] = sent;
				return Reply.Text("OK");
			}
		}

		bool Signed(Request r, string text)
		{
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(AuthCode)))
				return r.Headers["CT-PARAM-auth"] == string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
		}
	}
}

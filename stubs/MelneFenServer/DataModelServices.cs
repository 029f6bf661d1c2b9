// Part of the local replacement server: the data-model services 006 calls.
// zip.aspx?method=ZipLookups&codes=a,b (ZipStore) answers <zips><zip code State City County
// AlternateCity/></zips> from the zip elements of root/zips.xml; a code not there gets an error
// attribute. /smartdata (SmartItems) keeps the smart data entries in root/smartdata.json, a JSON
// array of {uuid, scheme, owner, descr, begin, end, blob}: GET answers those of the schemes and
// owner asked (schemes, owner) or of the ids (uuid, uuidlist); POST adds the entry sent and
// answers its uuid; PUT merges the fields sent into the entry of that guid and answers the count.
// bindings.aspx?method=GetDNA (DnaDocument.CollectDNA) answers <bindings> with the <dna key form page>
// elements of root/<target>/bindings.xml whose form (and page, when asked) the spec names
// ('target:f/p' items, in the spec parameter or a spec=[...] body), leaving out the level 1 and 2
// ones (BindingStore keeps those too).
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace MelneFenServer
{
	public static class DataModelServices
	{
		static readonly object gate = new object();

		public static bool Serves(Request r)
		{
			string page = r.Path.TrimEnd('/').Split('/').Last();
			return page.Equals("zip.aspx", StringComparison.OrdinalIgnoreCase) || page.Equals("smartdata", StringComparison.OrdinalIgnoreCase) || page.Equals("bindings.aspx", StringComparison.OrdinalIgnoreCase);
		}

		public static Reply Answer(string root, Request r)
		{
			var q = HttpUtility.ParseQueryString(r.Query);
			if (r.Path.EndsWith("zip.aspx", StringComparison.OrdinalIgnoreCase)) return Zips(root, q["codes"] ?? string.Empty);
			if (r.Path.EndsWith("bindings.aspx", StringComparison.OrdinalIgnoreCase)) return Bindings(root, q["spec"] ?? HttpUtility.UrlDecode(Encoding.UTF8.GetString(r.Body)));
			string file = Path.Combine(root, "smartdata.json");
			lock (gate)
			{
				var all = File.Exists(file) ? JArray.Parse(File.ReadAllText(file)) : new JArray();
				if (r.Method == "GET")
				{
					var ids = (q["uuidlist"] ?? q["uuid"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
					var schemes = (q["schemes"] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();
					return Reply.Text(new JArray(all.Where(e => ids.Contains(Id(e, "uuid")) || (schemes.Contains(Id(e, "scheme")) && (string)e["owner"] == q["owner"]))).ToString(), "application/json");
				}
				var sent = JObject.Parse(Encoding.UTF8.GetString(r.Body));
				if (r.Method == "POST")
				{
					if (all.Any(e => Id(e, "uuid") == Id(sent, "uuid"))) return Reply.Text("uuid already exists", code: 409);
					all.Add(sent);
				}
				else
				{
					var entry = all.FirstOrDefault(e => Id(e, "uuid") == Id(sent, "guid")) as JObject;
					if (entry == null) return Reply.Text("0", "application/json");
					foreach (var p in sent.Properties().Where(p => p.Name != "guid")) entry[p.Name] = p.Value;
				}
				File.WriteAllText(file, all.ToString());
				return Reply.Text(r.Method == "POST" ? Id(sent, "uuid").ToString() : "1", "application/json");
			}
		}

		static Guid Id(JToken e, string name) { Guid g; return Guid.TryParse((string)e[name], out g) ? g : Guid.Empty; }

		static Reply Bindings(string root, string spec)
		{
			var ret = new XElement("bindings");
			foreach (var item in spec.Replace("spec=", "").Trim('[', ']').Split(',').Select(i => i.Trim('\'', ' ').Split(':')).Where(i => i.Length == 2))
			{
				string file = Path.Combine(root, item[0], "bindings.xml");
				var fp = item[1].Split('/');
				if (File.Exists(file))
					ret.Add(XElement.Load(file).Elements("dna").Where(d => d.Attribute("level") == null && (string)d.Attribute("form") == fp[0] && (fp.Length < 2 || (string)d.Attribute("page") == fp[1])));
			}
			return Reply.Text(ret.ToString(), "text/xml; charset=utf-8");
		}

		static Reply Zips(string root, string codes)
		{
			string file = Path.Combine(root, "zips.xml");
			var known = File.Exists(file) ? XElement.Load(file).Elements("zip").ToList() : new System.Collections.Generic.List<XElement>();
			return Reply.Text(new XElement("zips", codes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c =>
				known.FirstOrDefault(z => (string)z.Attribute("code") == c) ?? new XElement("zip", new XAttribute("code", c), new XAttribute("error", "unknown zip code " + c)))).ToString(), "text/xml; charset=utf-8");
		}
	}
}

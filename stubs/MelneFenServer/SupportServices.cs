// Part of the local replacement server: xdict.aspx (IXDict), focussupport.aspx
// (IFocusSupportWS) and datahws2.aspx (IDataH: scoped data, kept in memory, the profiles by state it holds, the forms (f n=) under each, the profiles using one form, and clock sync;
// its other methods are not offered here; IDataHEdits: the presets editor's Update and the form setup's GenSetFormUsage, on that scoped data), answering from the data files under the server's Root:
// xdict/*.xml hold entries with a key attribute "target:form/page/ord";
// forms/<target>.xml hold <Form number=...> elements with their <focus setting OptOut> choices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using MeldeTro;

namespace MelneFenServer
{
	public class XDictService
	{
		readonly LocalServer server;
		public XDictService(LocalServer s) { server = s; }

		XElement[] Entries()
		{
			string dir = Path.Combine(server.Root, "xdict");
			if (!Directory.Exists(dir)) return new XElement[0];
			return Directory.GetFiles(dir, "*.xml").SelectMany(f => XElement.Load(f).Elements()).Where(e => e.Attribute("key") != null).ToArray();
		}

		/// <summary>list: keys or key prefixes, separated by commas (009 OutputDS) or spaces (016 Exporter); the matching entries, in an &lt;xdict&gt;.</summary>
		public XElement Lookup(string list)
		{
			var want = list.Split(new[] { ',', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			return new XElement("xdict", Entries().Where(e => want.Any(w => ((string)e.Attribute("key")).StartsWith(w))));
		}

		/// <summary>list: comma-separated column names, each optionally name:type (xs type names); an
		/// import schema of rows of those columns.</summary>
		public XElement GetSimpleSchema(string list)
		{
			XNamespace xs = "http://www.w3.org/2001/XMLSchema";
			var cols = list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => s.Split(':'));
			return new XElement(xs + "schema", new XAttribute(XNamespace.Xmlns + "xs", xs),
				new XElement(xs + "element", new XAttribute("name", "data"), new XElement(xs + "complexType", new XElement(xs + "sequence",
					new XElement(xs + "element", new XAttribute("name", "row"), new XAttribute("minOccurs", 0), new XAttribute("maxOccurs", "unbounded"),
						new XElement(xs + "complexType", new XElement(xs + "sequence",
							cols.Select(c => new XElement(xs + "element", new XAttribute("name", XmlConvertName(c[0])), new XAttribute("type", "xs:" + (c.Length > 1 ? c[1] : "string")))))))))));
		}

		static string XmlConvertName(string s) { return System.Xml.XmlConvert.EncodeLocalName(s); }
	}

	public class FocusSupportService
	{
		readonly LocalServer server;
		public FocusSupportService(LocalServer s) { server = s; }

		XElement[] Forms(string target)
		{
			string file = Path.Combine(server.Root, "forms", target + ".xml");
			return File.Exists(file) ? XElement.Load(file).Elements("Form").ToArray() : new XElement[0];
		}

		/// <summary>A form fits one focus of the query when its focus of that setting allows one of the choices.</summary>
		static bool Fits(XElement form, XElement focus)
		{
			var choices = focus.Elements("choice").Select(c => (string)c.Attribute("value")).ToList();
			var mine = form.Elements("focus").FirstOrDefault(f => (string)f.Attribute("setting") == (string)focus.Attribute("setting"));
			if (mine == null) return false;
			if ((string)mine.Attribute("OptOut") == "True")
				return choices.Any(c => !mine.Elements("notchoice").Any(n => (string)n.Attribute("value") == c));
			return choices.Any(c => mine.Elements("choice").Any(n => (string)n.Attribute("value") == c));
		}

		public XElement FindFocusForms(XElement criteria)
		{
			return new XElement("found", criteria, Forms((string)criteria.Attribute("target")).Where(f => criteria.Elements("focus").All(q => Fits(f, q))));
		}
		public XElement FindForms(XElement criteria) { return FindFocusForms(criteria); }

		/// <summary>The forms of the number list (a notfound for each missing one), plus the startup forms when asked.</summary>
		public XElement GetFormSetForTarget(string target, bool includeStartup, string numbers)
		{
			var forms = Forms(target);
			var nums = (numbers ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			var ret = new XElement("forms", new XAttribute("target", target));
			foreach (string n in nums)
				ret.Add(forms.FirstOrDefault(f => (string)(f.Attribute("Number") ?? f.Attribute("number")) == n) ?? new XElement("notfound", new XAttribute("Number", n)));
			if (includeStartup)
				ret.Add(forms.Where(f => (string)f.Attribute("startup") == "True" && !nums.Contains((string)f.Attribute("number"))));
			return ret;
		}
	}

	/// <summary>The datahws2.aspx methods the program posts by hand, beside IDataH: the presets editor's
	/// Save (DHDataSource, method=Update with the changes as data) and the form setup screen's Save
	/// (FormSetupView, GenSetFormUsage with the signed-in token and the request of forms to add or remove).</summary>
	public interface IDataHEdits
	{
		[WebMethod(Documentation = "Apply the changed, new and deleted (delete=True) u values of each Scope sent (matched by its when conditions) to the scoped data of its target and company; answers the new version", Group = "Scoped")]
		string Update([GetsBig] XElement data);

		[WebMethod(Documentation = "Add the f and remove the r:f (xmlns:r=remove) forms of each st abbrev / pr v of the request to the profile's forms in that state; answers the forms each now has and those removed", Group = "Forms")]
		XElement GenSetFormUsage(string target, string company, string token, [GetsBig] XElement request);
	}

	public class DataHService
	{
		readonly LocalServer server;
		public DataHService(LocalServer s) { server = s; }
		readonly Dictionary<string, XElement> scoped = new Dictionary<string, XElement>();

		/// <summary>The stored document of the target and company, or an empty one (version 0) when none was set.</summary>
		public XElement GetScopedData(string target, string company)
		{
			lock (scoped)
				return scoped.TryGetValue(target + "|" + company, out var x) ? x : new XElement("datah", new XAttribute("target", target), new XAttribute("company", company), new XAttribute("version", "0"));
		}

		/// <summary>Stores the document under its target and company attributes with a new version (base64).</summary>
		public string SetScopedData(XElement changeto)
		{
			string target = (string)changeto.Attribute("target"), company = (string)changeto.Attribute("company");
			if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(company)) throw new ServiceException("ERROR: the datah document must name its target and company");
			string version = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
			changeto.SetAttributeValue("version", version);
			lock (scoped) scoped[target + "|" + company] = changeto;
			return "New version:" + version;
		}

		/// <summary>The "pr" elements (text: profile, states: comma list) of the stored document of the target and company; "**" for every state.</summary>
		public XElement GetProfilesByState(string target, string company, string state)
		{
			return new XElement("profiles", GetScopedData(target, company).Elements("pr").Where(p => state == "**" || ((string)p.Attribute("states") ?? "").Split(',').Contains(state)));
		}

		/// <summary>The "f" elements (n: form number) under the stored "pr" of the profile that serves the state.</summary>
		public XElement GetFormUsage(string target, string company, string state, string profile)
		{
			return new XElement("usage", GetProfilesByState(target, company, state).Elements("pr").Where(p => (string)p == profile).Elements("f"));
		}

		/// <summary>The stored "pr" elements (text: profile, states: comma list) whose forms hold the form, under its formnumber.</summary>
		public XElement GetOneFormUsage(string target, string company, int formnumber)
		{
			return new XElement("usage", new XAttribute("formnumber", formnumber), GetProfilesByState(target, company, "**").Elements("pr").Where(p => p.Elements("f").Any(f => (string)f.Attribute("n") == formnumber.ToString())));
		}

		public string Update(XElement data)
		{
			lock (scoped)
			{
				var doc = new XElement(GetScopedData((string)data.Attribute("target"), (string)data.Attribute("company")));
				foreach (var sc in data.Elements("Scope"))
				{
					var mine = doc.Elements("Scope").FirstOrDefault(s => CTData.DHDataSource.whenset(s) == CTData.DHDataSource.whenset(sc));
					if (mine == null) doc.Add(mine = new XElement("Scope", sc.Elements("when")));
					foreach (var u in sc.Elements("u"))
					{
						mine.Elements("u").Where(o => (string)o.Attribute("q") == (string)u.Attribute("q")).Remove();
						if ((string)u.Attribute("delete") != "True") mine.Add(u);
					}
					if (!mine.Elements("u").Any()) mine.Remove();
				}
				// DHDataSource reads the version after "New version:"
				return "Updated. " + SetScopedData(doc);
			}
		}

		/// <summary>Each state's profile is a "pr" of its own (split off from a pr serving other states too).</summary>
		public XElement GenSetFormUsage(string target, string company, string token, XElement request)
		{
			if (server.AgentData.LoginOfToken(token) == null) throw new ServiceException("ERROR: not signed in");
			XNamespace remove = "remove";
			var reply = new XElement("request", new XAttribute(XNamespace.Xmlns + "r", remove));
			lock (scoped)
			{
				var doc = new XElement(GetScopedData(target, company));
				foreach (var pr in request.Elements("st").Elements("pr"))
				{
					string state = (string)pr.Parent.Attribute("abbrev"), profile = (string)pr.Attribute("v");
					Func<XElement, string[]> states = p => ((string)p.Attribute("states") ?? "").Split(',');
					var mine = doc.Elements("pr").FirstOrDefault(p => (string)p == profile && states(p).Contains(state));
					var forms = (mine?.Elements("f") ?? Enumerable.Empty<XElement>()).Concat(pr.Elements("f")).Select(f => (string)f.Attribute("n"))
						.Except(pr.Elements(remove + "f").Select(f => (string)f.Attribute("n"))).ToList();
					if (mine != null && states(mine).Length > 1) { mine.SetAttributeValue("states", string.Join(",", states(mine).Where(s => s != state))); mine = null; }
					if (mine == null) doc.Add(mine = new XElement("pr", new XAttribute("states", state), profile));
					mine.Elements("f").Remove();
					mine.Add(forms.Select(n => new XElement("f", new XAttribute("n", n))));
					reply.Add(new XElement("st", new XAttribute("abbrev", state), new XElement("pr", new XAttribute("v", profile), mine.Elements("f"), pr.Elements(remove + "f"))));
				}
				SetScopedData(doc);
			}
			return reply;
		}

		public int SyncUTC(DateTime utcsent) { return (int)System.Math.Round((DateTime.UtcNow - utcsent.ToUniversalTime()).TotalSeconds); }
	}
}

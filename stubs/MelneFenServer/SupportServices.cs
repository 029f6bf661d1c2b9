// Part of the local replacement server: xdict.aspx (IXDict), focussupport.aspx
// (IFocusSupportWS) and datahws2.aspx (IDataH: scoped data, kept in memory, the profiles by state it holds, the forms (f n=) under each, and clock sync;
// its other methods are not offered here), answering from the data files under the server's Root:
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

		/// <summary>list: comma-separated keys or key prefixes; the matching entries, in an &lt;xdict&gt;.</summary>
		public XElement Lookup(string list)
		{
			var want = list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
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

	public class DataHService
	{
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

		public int SyncUTC(DateTime utcsent) { return (int)System.Math.Round((DateTime.UtcNow - utcsent.ToUniversalTime()).TotalSeconds); }
	}
}

/*
 * Sorts XML elements by name into structural, item and leftover groups, looks up child elements in
 * whatever namespace their parent uses, and filters a slash-separated path down to the numbers
 * found in a set of keys. Each name set lists every entry twice, once unqualified and once in the
 * dna namespace, so documents match with or without that namespace.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace TorraVio {
	public static class dnascheme {
		public const string dnanamespace = "http://oedna/DNASchema.xsd";

		public static bool NotStructContent(XElement x) {
			return !structcontent.Contains(x.Name);
		}

		/// <summary>
		/// For example, remove and add give true, header and prompt give false, and any name
		/// outside both sets gives true.
		/// </summary>
		public static bool UselessProp(XElement x) {
			return deprecated.Contains(x.Name) || (!structcontent.Contains(x.Name) && !allitems.Contains(x.Name));
		}

		static readonly HashSet<XName> deprecated = new HashSet<XName>(new[]{
			XName.Get("remove"), XName.Get("remove", dnanamespace),
			XName.Get("add"), XName.Get("add", dnanamespace)
		});

		static readonly HashSet<XName> allitems = new HashSet<XName>(new[]{
			XName.Get("prompt"), XName.Get("prompt", dnanamespace)
		});

		static readonly HashSet<XName> structcontent = new HashSet<XName>(new[]{
			XName.Get("remove"),XName.Get("remove", dnanamespace),
			XName.Get("add"),XName.Get("add", dnanamespace),
			XName.Get("itemheader"),XName.Get("itemheader", dnanamespace),
			XName.Get("header"),XName.Get("header", dnanamespace),
			XName.Get("oninsert"),XName.Get("oninsert", dnanamespace),
			XName.Get("beforeinsert"),XName.Get("beforeinsert", dnanamespace)
		});
	}

	public static class ExtendXmlLinq {
		public static IEnumerable<XElement> nsDescendants(this XElement c, string simplename) {
			return c.Descendants(nsXName(c, simplename));
		}

		public static XElement nsElement(this XElement c, string simplename) {
			return c.Element(nsXName(c, simplename));
		}

		public static IEnumerable<XElement> nsElements(this XElement c, string simplename) {
			return c.Elements(nsXName(c, simplename));
		}

		public static IEnumerable<XElement> nsDescendantsAndSelf(this XElement c, string simplename) {
			return c.DescendantsAndSelf(nsXName(c, simplename));
		}

		/// <summary>
		/// With a null element or an element that has no namespace, the name stays unqualified;
		/// otherwise it takes the element's namespace.
		/// </summary>
		public static XName nsXName(this XElement x, string simplename) {
			if (x == null) return XName.Get(simplename);
			var ns = x.Name.NamespaceName;
			if (string.IsNullOrEmpty(ns)) return XName.Get(simplename);
			return XName.Get(simplename, ns);
		}
	}

	public class dnaHelper {
		public HashSet<int> opinionized;
		public HashSet<int> keyancestors;
		public HashSet<int> forsearch;
		public string AncestorHits(string from) {
			// Gives null rather than an empty string when there is no key set or the input is
			// blank.
			if (keyancestors == null || string.IsNullOrWhiteSpace(from)) return null;
			// For example, "12/x/7" with keys {7,12} gives "12/7" in input order; "x" becomes 0,
			// so it is kept only if 0 is a key.
			return string.Join("/", from.Split('/').Select(MakeInt).Where(keyancestors.Contains).ToArray());
		}

		static int MakeInt(string s) {
			if (string.IsNullOrEmpty(s)) return 0;
			int i;
			if (int.TryParse(s, out i)) return i;
			return 0;
		}
	}
}

using System;

using System.Linq;
using CT;
using CTData;
using System.Xml.Linq;
using System.Windows;

namespace MelneFen {
    /// <summary>
    /// Wraps one issue-list element; W falls back to Q when no symbol name was found.
    /// </summary>
    public class TNBO : IKeyedForCollection {
        private XElement x;
        private string _w;
        public string W { get { return string.IsNullOrEmpty(_w) ? Q : _w; } set { _w = value; } }
		public TNBO(XElement xi)
		{
			x = xi;
			// see if we can use the inherited annotation to provide for lookups
			ILookupSymbol ls = xi.Annotation<ILookupSymbol>();
			// The lookup comes from the element itself or else from its document; with neither, W
			// stays Q.
			if (ls == null)
			{
				var doc = xi.Document;
				if (doc != null) ls = doc.Annotation<ILookupSymbol>();
				if (ls == null) return;
			}

			// find the unqualified symbol name
			string q = Q;

			ISymbol ss = null;
			// When the name holds "forms:", the lookup uses the text from that prefix on.
			int qq = q.IndexOf("forms:");
			if (qq >= 0)
			{
				ss = ls.SymbolFor(null, q.Substring(qq));
			}
			else ss = ls.SymbolFor(null, q);

			if (ss != null) W = ss.SName;
		}
		public bool History { get { return x.Name.LocalName == "e"; } }
		public bool Header { get { return x.Name.LocalName == "h"; } }
		public bool Import { get { return x.Name.LocalName == "i"; } }

		/// <summary>
		/// Falls back to the parent's t; throws if neither element has it.
		/// </summary>
		public string T { get { return (x.Attribute("t") ?? x.Parent.Attribute("t")).Value; } }
		public string N { get { return x.Attribute("n").Value; } }
		/// <summary>
		/// Picks the first non-empty of own b, parent n, parent b.
		/// </summary>
		public string B { get { return new string[] { "b", "n", "b" }.Select((attr, i) => i > 0 ? x.Parent.Attribute(attr) : x.Attribute(attr)).Where(j => j != null).Select(j => j.Value).Where(j => !string.IsNullOrEmpty(j)).FirstOrDefault(); }}
		public string O { get { var x1 = x.Attribute("o"); return x1 == null ? null : x1.Value; }}
		/// <summary>
		/// Throws when the element has no q attribute.
		/// </summary>
		public string Q { get { return x.Attribute("q").Value; }}
        // Most lists instances have Key as the unique identifier, but for TNBOs we need to manufacture a unique
        // key out of some combination of name and position/location, because when cross-checking the horizontal variant we will get multiple rows
        // where two of more are the same causing an ArgumentException about duplicate Keys to be thrown
        public object Key { get { return x; } }

		public string Context { get {
			string q = Q;
			if (string.IsNullOrEmpty(q)) return null;
			// Only the part before the first slash counts, e.g. "OB21/x" becomes "Main".
			q = q.Split('/').First();
			if (q == "OB21") return "Main";
			return q;
		} }

        /// <summary>
        /// Shortens o and n to 300 characters when longer, changing the underlying element in
        /// place.
        /// </summary>
        public void LimitAlphas()
        {
            XAttribute xa;
            xa = x.Attribute("o");
            if (xa != null && xa.Value.Length > 300)
            {
                xa.Value = Norbelor.DataCore.RewriteLimited(xa.Value, 300);
            }

            xa = x.Attribute("n");
            if (xa != null && xa.Value.Length > 300)
            {
                xa.Value = Norbelor.DataCore.RewriteLimited(xa.Value, 300);
            }

        }

    }

}

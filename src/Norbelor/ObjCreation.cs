using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using BriveRex;

namespace Norbelor
{
    /// <summary>
    /// Records how a linked object was created: the source serial, the link tag, the position N (-1
    /// means none) and any filter criteria.
    /// </summary>
    public class ObjCreation
    {
        public string source = null;
        public string tag = null;
        public int N = -1;
        public List<string> othercriteria = null;
        protected ObjCreation() { }
        internal static ObjCreation Create(XElement obc)
        {
            if (obc == null) return null;
            // The attribute name "souce" must match what Xml writes, or round-tripping loses the
            // source.
            string sor = obc.Attributes("souce").Select(va => va.Value).FirstOrDefault();
            string stag = obc.Attributes("tag").Select(va => va.Value).FirstOrDefault();
            ObjCreation result = Create(sor, stag);
            if (result == null) return result;
            if (obc.Attributes("N").Any())
            {
                int n = result.N;
                string c = obc.Attribute("N").Value;
                // A non-numeric N keeps the previous value of -1.
                if (int.TryParse(c, out n)) result.N = n;
            }
            // Find the first few criteria elements
            // If we ever have a real selection critiera 
            // parser we would give it access to the whole
            // thing here.  Right now we simply encode the criteria into a string
            List<string> otherc = obc.Elements("crit").Where(c => !c.HasElements).Select(c => c.Value).ToList();
            result.othercriteria = otherc;
            return result;
        }
        internal static ObjCreation Create(string a, string b)
        {
            ObjCreation rv = new ObjCreation();
            rv.source = a;
            rv.tag = b;
            // An object without both a source and a tag is never returned.
            if (rv.Useless) return null;
            return rv;
        }
        internal static ObjCreation Create(ObjNode from, IStep how)
        {
            if (from == null || how == null || !how.Chains || how.In == null)
                return null;
            // First fill in the basic string parts
            ObjCreation cc = new ObjCreation();
            string p = cc.source = from.SafeSerial;
            if (p == null) return null;         
            string tagname = how.In.OneString();
            //  following is for legacy dictionaries
            tagname = tagname.Replace("Follow","");
            tagname = tagname.Replace("Back","*");
            cc.tag = tagname;
            cc.N = how.Position;
            List<IListExpr> others = how.Other;
            if (others != null) foreach (IListExpr e in others)
                {
                    if (!e.IsFilter()) continue;
                    // other criteria will be translated for now only from 
                    //   Filter?tag>N
                    // to 
                    //   counterpart tag[tag>N]
                    // that is, just copied verbatim to the linkage expresion in LQB
                    // which needs to support this already (although we don't implement other operators now)
                    string x = e.OneString();
                    if (x.StartsWith("Filter")) x = x.Substring(6);
                    // The split is at the first operator character. Left-hand sides shorter than 3
                    // characters, and operators other than "=" or "<=>", are dropped.
                    string[] tooldsplit = x.Split(new char[] { '<', '=', '>', '|' }, 2);
                    if (tooldsplit.Length < 2) continue;
                    string lhs = tooldsplit[0];
                    if (lhs.Length < 3) continue;
                    string oper = new string(x.Substring(lhs.Length).TakeWhile(c => "<=>|".Contains(c)).ToArray());
                    if (oper != "=" && oper != "<=>") continue;
                    // For example, "Filter?tag=5" with lhs "?tag" yields "[?tag='5']", with the
                    // right side slash-encoded.
                    string rhs = x.Substring(lhs.Length + oper.Length);
                    rhs = CommonExtensions.StringExtensions.SlashEncode(rhs); 
                    string newc = "[" + lhs + oper + "'" + rhs + "']";
                    (cc.othercriteria ?? (cc.othercriteria = new List<string>())).Add(newc);
                }
            if (cc.Useless) return null;
            return cc;
        }
        public bool Useless
        {
            get
            {
                if (string.IsNullOrEmpty(source)) return true;
                if (string.IsNullOrEmpty(tag)) return true;
                return false;
            }
        }
        public XElement Xml
        {
            get
            {
                if (Useless) return null;
                XElement rv = new XElement("obj.created",
                            new XAttribute("souce", source),
                            new XAttribute("tag", tag));
                if (N >= 0) rv.SetAttributeValue("N", N.ToString());
                if (othercriteria != null && othercriteria.Any())
                {
                    rv.Add(othercriteria.Select(a => new XElement("crit", a)));
                }
                return rv;
            }
        }
    }
}

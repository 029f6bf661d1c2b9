/*
 * Locates the CREDIT_LIABILITY entries inside a MISMO credit file held by a data provider and
 * exposes each one as a MismoWrapper. Each wrapper is attached to its XML element as an
 * annotation, so repeated scans return the same instance. MapLiabilities checks provider values
 * before Liabilities scans the container. Deserialize turns a letter-plus-index string back into
 * one wrapper view through MapOne. ReconstructReferences re-registers back references that
 * wrappers stored as space-separated serials in coded comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using BriveRex;
using System.Xml.Linq;
using DictManager;
using CommonExtensions;

namespace Mismo
{
    public static class Mapper
    {
        /// <summary>
        /// Expects exactly one detail such as "V3": the first character picks the view and the rest
        /// is a non-negative index, so "V3" maps the fourth liability and returns its verified
        /// view. An empty detail, an unparsable or negative index, or an unknown letter yields
        /// null.
        /// </summary>
        public static CTDataProviderBase Deserialize(CTDataProviderBase rdata, string[] details)
        {
            // we expect: a single string: <serial of raw data embedded in mismo format>
            if (details.Length != 1)
                return null;
            string s = details[0];
            if (string.IsNullOrEmpty(s))
                return null;
            char prefix = s[0];
            s = s.Substring(1);
            int list = 0;
            if (!int.TryParse(s, out list))
                return null;
            if (list < 0)
                return null;
            var one = MapOne(rdata, list);
            if (one == null || prefix=='L')
                return one;
            if (prefix == 'C')
                return one.ascompany;
            if (prefix == 'V')
                return one.asverified;
            if (prefix == 'A')
                return one.asaddress;
            return null;
        }

        /// <summary>
        /// MapLiabilities runs first so the annotations exist. The index counts every
        /// CREDIT_LIABILITY descendant, including entries Liabilities skipped for lacking a
        /// positive balance; such an entry has no annotation and gives null.
        /// </summary>
        public static MismoWrapper MapOne(CTDataProviderBase source, int n)
        {
            XElement top = null;
            MapLiabilities(null, source, out top);
            var one = top?.Descendants("CREDIT_LIABILITY")?.Skip(n)?.FirstOrDefault();
            if (one==null)
                return null;
            return one.Annotation<MismoWrapper>();
        }

        /// <summary>
        /// Returns null, with ctain null, unless CT14404 is empty, non-numeric or zero, CT14406
        /// holds an XFrag, and CT7396 converts to a list of one or two entries.
        /// </summary>
        public static List<CTDataProviderBase> MapLiabilities(Handle han, CTDataProviderBase source, out XElement ctain)
        {
            ctain = null;
            List<CTDataProviderBase> liabs = null;
            string badness = source.GetValueOf(han, "CT14404")?.ToString()??"";
            int b = 0;
            if (int.TryParse(badness, out b) && b != 0)
                return liabs;
            var page = source.GetValueOf(han, "CT14406");
            if (page == null)
                return liabs;
            XFrag xf = null;
            if (page is XFrag)
                xf = page as XFrag;
            if (xf == null)
                return liabs;
            // We need to find two pieces of the MISMO file.  The top that details How import should proceed -- that's xf.Container
            // and xent, all the CREDIT_LIABILITY datum
            var ents = source.ConvertToList(source.GetValueOf(han, "CT7396"));
            if (ents == null || ents.Length<1 || ents.Length>2)
                return liabs;
            ctain = xf.Container;
            return Liabilities(source, ctain);
        }

        /// <summary>
        /// Acts only for CT14406. Each coded comment whose code names a list symbol has its text
        /// split on spaces, and each token is mapped to a provider and told the wrapper refers to
        /// it via that symbol, reversing the joining MismoWrapper.SetStep does for CT494.
        /// </summary>
        public static void ReconstructReferences(CTDataProviderBase source, string srcpt, XmlOp xval, Func<string, CTDataProviderBase>mapper)
        {
            if (xval == null)
                return;
            if (!string.Equals(srcpt, "CT14406"))
                return;
            XElement top = xval.GetContainer();
            if (top == null)
                return;
            var many = Liabilities(source, top);
            foreach (MismoWrapper mw in many.OfType<MismoWrapper>())
            {
                var comments = from c in mw.wrap.Descendants("CREDIT_COMMENT")
                               where !string.IsNullOrEmpty(c.AttributeVal("_Code")) && c.Elements("_Text").Any()
                               select c;
                foreach (var c in comments)
                {
                    var dz = source.SymbolFor(c.AttributeVal("_Code"));
                    if (dz == null || !dz.islist)
                        continue;
                    string s = c.Element("_Text").Value;
                    if (string.IsNullOrEmpty(s))
                        continue;
                        
                    string[] sr = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var s2 in sr)
                    {
                        var talk = mapper(s2);
                        if (talk == null)
                            continue;
                        talk.AddReferredToBy(mw, dz, null);
                    }
                }
            }
        }

        private static List<CTDataProviderBase> Liabilities(CTDataProviderBase source, XElement ctain)
        {
            List<CTDataProviderBase> li = new List<CTDataProviderBase>();
            var many = ctain.Descendants("CREDIT_LIABILITY");
            
            foreach (var entry in many)
            {
                // An element that already carries a wrapper stays in the list even if its balance
                // has since dropped to zero.
                MismoWrapper q = entry.Annotation<MismoWrapper>();
                if (q == null)
                {
                    var ba = entry.AttributeVal("_UnpaidBalanceAmount");
                    decimal bz;
                    // A missing, unparsable, zero or negative balance skips the entry unwrapped.
                    if (!decimal.TryParse(ba, out bz) || bz<=0)
                        continue; // zero balance or no balance
                    q = new MismoWrapper(source, entry);
                    entry.AddAnnotation(q);
                }
                if (li == null)
                    li = new List<CTDataProviderBase>();
                li.Add(q);
            }
            return li;
        }
    }
}

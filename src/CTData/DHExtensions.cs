/*
 * Extension helpers that parse a GUID with Guid.Empty as the fallback, write answer sheets as
 * Scope elements of when entries, and compare two string-keyed dictionaries by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ZipCodes;
using CT;

namespace CTData
{
    public static class AssemblyLoader
    {
        public static void Load()
        {
        }
    }

    public static class DHExtensions
    {
        public static Guid GUIDFromString(this String s)
        {
            // Null and unparsable input both yield Guid.Empty, so callers cannot tell them from an
            // explicit empty GUID.
            if (s == null)
                return Guid.Empty;
            Guid g;
            if( ! Guid.TryParse(s, out g))
                return Guid.Empty;
            return g;
        }

        public static XElement SubXML(this FlatSheet newscope)
        {
            XElement scope = new XElement("Scope");
            foreach (KeyValuePair<String, StateItem> kvp in newscope)
            {
                // A null value becomes the text "~null~", and human and degraded appear only when
                // true, e.g. key "x", value "1", human set gives <when q="x" v="1" human="True"
                // />.
                String datum = kvp.Value.v ?? "~null~";
                XElement w = new XElement("when", new XAttribute("q", kvp.Key), new XAttribute("v", datum));
                if (kvp.Value.human)
                    w.SetAttributeValue("human", "True");
                if (kvp.Value.degraded)
                    w.SetAttributeValue("degraded", "True");
                scope.Add(w);
            }
            return scope;
        }

        public static XElement AsXml(this AnswerSheet newscope)
        {
            XElement scope = new XElement("Answers");
            // The sheet's own entries come first as an unlabelled Scope, then one Scope per
            // alternate FlatSheet, tagged with its key in the ob attribute.
            scope.Add(newscope.SubXML());
            foreach (NSheets alt in newscope.alts.Values)
            {
                foreach (KeyValuePair<String, FlatSheet> k2v in alt)
                {
                    XElement nscope = k2v.Value.SubXML();
                    nscope.SetAttributeValue("ob", k2v.Key);
                    scope.Add(nscope);
                }
            }
            return scope;
        }

        public class Pair<T> where T : IEquatable<T>
        {   public T a, b;
            /// <summary>
            /// Same compares with a.Equals(b); CoerceFail is true only when a implements
            /// IFastEqualCheck&lt;T&gt; and FastNotEqual(b) returns true.
            /// </summary>
            public bool Same()
            {
                if (a.Equals(b))
                    return true;
                return false;
            }
            public bool CoerceFail()
            {
                var c = a as IFastEqualCheck<T>;
                if (c == null)
                    return false;
                var d = c.FastNotEqual(b);
                if (d == true)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// The cheap checks run first: same reference, either dictionary null, differing counts,
        /// then both empty. After that, every key must exist in both, identical references are
        /// skipped, a null on one side fails, and the remaining pairs must all pass Equals; e.g.
        /// {"a": x} against {"b": x} fails on the missing key.
        /// </summary>
        public static bool SameStringDict<T>(this Dictionary<String, T> newscope, Dictionary<String, T> scopenow) where T : IEquatable<T>
        {
            if (newscope == scopenow)
                return true;
            if (scopenow == null || newscope == null)
                return false;
            if (newscope.Count != scopenow.Count)
                return false;
            if (newscope.Count == 0)
                return true;
            List<Pair<T>> stuff = new List<Pair<T>>();
            foreach (KeyValuePair<String, T> kvp in newscope)
            {
                T on;
                if (!scopenow.TryGetValue(kvp.Key, out on))
                    return false;
                if (Object.ReferenceEquals(on, kvp.Value))
                    continue;
                if (on == null || kvp.Value == null)
                    return false;
                stuff.Add(new Pair<T>()
                {
                    a = on,
                    b = kvp.Value
                });
            }
            if (stuff.Any() && stuff.First() is IFastEqualCheck<T>)
            {
                if (stuff.Any(t => t.CoerceFail()))
                    return false;
            }
            if( stuff.All(p => p.Same()))
                return true;
            return false;
        }
    }
}

/*
 * Works out the signature value for a signing record: AllowESignBy reads the record's "identity"
 * attribute, deserializes it through the provider's container and requires exactly one user, then
 * reads a joined path from that user, adding one more leading step when the user's type matches
 * t61. Missing input, anything but one user, an indeterminate read, or a null or Exception result
 * all give null. The remaining classes are small name holders and two ISpecialMatch matchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using CT;

namespace BriveRex
{
    public static class Signing
    {
        public static CTTranRef t61 = new CTTranRef("61.CT");

        public static string AllowESignBy(IMarkDirty m, XElement signrec, CTDataProviderBase g)
        {
            if (g == null) return null;
            IDataContainer target = g.MyContainer;
            if (target == null) return null;
            if (signrec == null) return null;
            string userset = (from a in signrec.Attributes("identity") select a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(userset)) return null;

            CTDataProviderBase[] users = target.Deserialize(userset);

            if ((users == null) || (users.Length != 1)) return null;

            CTDataProviderBase oneuser = users.First();

            if (oneuser == null) return null;

            Handle h = MarkDirty.GetHandle(m);

            object s = null;

            if (t61.Is(oneuser.MyType)) s = oneuser.GetValueOf(h, CTDatRef.Join("CT2263", "FA5982", "CT9485"));
            else s = oneuser.GetValueOf(h, CTDatRef.Join("FA5982", "CT9485"));

            // The handle is passed to the read and inspected afterwards; a read it marks
            // Indeterminate gives null even if a value came back.
            if ((h != null) && h.Indeterminate) return null;

            if ((s == null) || s is Exception) return null;

            return s.ToString();
            
        }
    }
    public class ConcealClass
    {
        /// <summary>
        /// Name returned by ToString; null after the parameterless constructor.
        /// </summary>
        string n;

        public ConcealClass() { }

        public ConcealClass(string ni)
        {
            n = ni;
        }

        public override string ToString()
        {
            return n;
        }
    }

    public class DisableClass
    {
        string n;

        public DisableClass() { }

        public DisableClass(string ni)
        {
            n = ni;
        }

        public override string ToString()
        {
            return n;
        }
    }

    public class DefaultClass
    {
        public DefaultClass() { }

        public override string ToString()
        {
            return null;
        }
    }

    public class AnyOf : ISpecialMatch
    {
        HashSet<string> li;

        public AnyOf(IEnumerable<string> ling)
        {
            li = new HashSet<string>(ling ?? new string[0]);
        }

        public override string ToString()
        {
            return CTJSON.JSONSerialization.Serialize(li.ToArray());
        }

        /// <summary>
        /// Null matches only an empty set, another AnyOf needs the same members in any order, and a
        /// string must be in the set; for example {"a","b"} matches "b" and {"b","a"} but not
        /// {"a"}.
        /// </summary>
        public bool Matches(object obj)
        {
            if (this == obj) return true;

            if (obj == null)
                return !li.Any();

            AnyOf x = obj as AnyOf;

            if (x != null)
                return ((li.Count == x.li.Count) && (!li.Except(x.li).Any()));

            string y = obj as string;

            if (y == null) return false;

            return li.Contains(y);
        }
    }

    public class CapturedIdentity : ISpecialMatch
    {
        string n;

        public CapturedIdentity(string ni)
        {
            n = ni;
        }

        public override string ToString()
        {
            return n;
        }

        public bool Matches(object obj)
        {
            if (this == obj) return true;

            if (obj == null)
                return string.IsNullOrEmpty(n);

            CapturedIdentity x = obj as CapturedIdentity;

            if (x != null)
                return x.n == n;

            string y = obj as string;

            if (y == null) return false;

            // A string matches on blankness alone: with n = "x", any non-blank string matches
            // while "" or whitespace does not.
            return string.IsNullOrWhiteSpace(y) == string.IsNullOrWhiteSpace(n);
        }
    }
}

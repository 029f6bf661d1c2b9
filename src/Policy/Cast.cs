/*
 * Converts loosely typed values to string, decimal, DateTime, bool or an arbitrary type. For
 * common failures it falls back to empty string, zero, DateTime.MinValue, false or null instead of
 * throwing. ToType dispatches to the specific converters, and ToDate relies on
 * DataStandards.DateFormat and DateOp.minimumYear.
 */
using CT;
using CTJSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Policy
{
    public class Cast
    {
       
        public static string ToString(object o)
        {
            if (o == null) return string.Empty;
            if (o is string) return o as string;
            return o.ToString();
        }

        /// <summary>
        /// Null, empty text and unparseable values give 0. Strings and non-IConvertible objects are
        /// parsed from their text with NumberStyles.Any and the current culture, so currency
        /// symbols, grouping and parentheses are accepted; for example, "(12)" gives -12.
        /// </summary>
        public static decimal ToDecimal(object o)
        {
            if (o == null ) return (decimal)0;
            if (o is decimal) return (decimal)o;
            IConvertible con;
            if (o is string || !(o is IConvertible))
            {
                if (o.ToString().Length == 0) return (decimal)0;
                decimal d;
                if (!decimal.TryParse(o.ToString(), System.Globalization.NumberStyles.Any, null, out d)) d = default(decimal);
                return d;                
            }
            con = o as IConvertible;
            try
            {
                return con.ToDecimal(null);
            }
            catch
            {
                return default(decimal);
            }

        }

        /// <summary>
        /// Tries each step in order: null or Exception, DateTime, ICTDate, empty string,
        /// IConvertible conversion for non-strings, and an exact UTC parse with the standard date
        /// format. If aggressively is set, it then tries the format's first 8, 6 and 4 characters,
        /// and finally a general parse. Failure gives DateTime.MinValue.
        /// </summary>
        public static DateTime ToDate(object o, bool aggressively)
        {
            DateTime dt;
            if (o == null) return DateTime.MinValue;
            if (o is Exception) return DateTime.MinValue;
            if (o is DateTime) return (DateTime)o;
            if (o is DateTime?) return (o as DateTime?).Value;
            ICTDate icd = o as ICTDate;
            if (icd != null)
            {
                var od = icd.GetDate();
                if (od.HasValue) return od.Value;
                return DateTime.MinValue;
            }
            if (o is string && o.ToString().Length == 0) return DateTime.MinValue;
            IConvertible con;
            // Types such as int do not convert to DateTime and throw; the catch lets them fall
            // through to parsing their ToString text.
            if (!(o is string) && o is IConvertible)
            {
                con = o as IConvertible;
                try
                {
                    return con.ToDateTime(null);
                }
                catch
                {
                }
            }
            string useformat = DataStandards.DateFormat;
            if (DateTime.TryParseExact(o.ToString(), useformat, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
            {
                return dt;
            }
            if (aggressively)
            {
                // Each Substring shortens the already shortened format, which still yields the
                // original's prefixes; the format must be at least 8 characters long.
                foreach (int subs in new int[] { 8, 6, 4 })
                {
                    useformat = useformat.Substring(0, subs);
                    if (DateTime.TryParseExact(o.ToString(), useformat, null, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt)) return dt;
                }
            }
            // Dates with a year below DateOp.minimumYear are treated as no date.
            if (!DateTime.TryParse(o.ToString(), null, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out dt) || dt.Year < DateOp.minimumYear) dt = DateTime.MinValue;
            return dt;
        }

        public static DateTime ToDate(object o)
        {
            return ToDate(o, false);
        }

        /// <summary>
        /// Strings are judged by their first character: Y or T is true, N or F is false, and
        /// anything else is read as a number, so "1" is true and "abc" is false. Non-string
        /// sequences are true when non-empty, and other values are true when they convert to a
        /// nonzero decimal.
        /// </summary>
        public static bool GetBoolean(object o)
        {
            if (o == null) return false;
            if (o is bool) return (bool)o;
            if (o is bool?) return (o as bool?).GetValueOrDefault();
            if (o is string)
            {
                string ss = o as string;
                if (ss.Length == 0) return false;
                char cc = ss[0];
                if ("YyTt".IndexOf(cc) >= 0) return true;
                if ("NnFf".IndexOf(cc) >= 0) return false;
            }
            else if (o is System.Collections.IEnumerable) 
                return (o as System.Collections.IEnumerable).OfType<object>().Any();
            decimal d = ToDecimal(o);
            return d != (decimal)0;
        }

        /// <summary>
        /// Returns whether the attribute exists and parses as true or false; b is false whenever
        /// the result is false.
        /// </summary>
        public static bool GetBool(XNode n, string attrname, out bool b)
        {
            b = false;
            XElement m = n as XElement;
            if (m == null) return false;
            var attr = m.Attribute(attrname);
            if (attr == null) return false;
            try
            {
                b = Convert.ToBoolean(attr.Value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Enum names are matched case-sensitively, and a failed enum parse falls through to
        /// ChangeType. Nullable targets convert to their underlying type, so int? with "42" gives
        /// 42. Returns null on failure.
        /// </summary>
        public static object ObtainPropertyValue(Type t, string v)
        {
            if (v == null || t == null) return null;

            if (t.IsEnum)
            {
                try
                {
                    return Enum.Parse(t, v, false);
                }
                catch
                {
                }
            }
            try
            {
                return Convert.ChangeType(v, Nullable.GetUnderlyingType(t) ?? t, null);
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Returns values already of the target type unchanged. String, decimal, DateTime and bool
        /// targets use the lenient converters above. Other string inputs go through
        /// ObtainPropertyValue, so a failed parse gives null, and everything else uses
        /// Convert.ChangeType.
        /// </summary>
        public static object ToType(object o, Type t)
        {
            if (t == null) return o;
            if (o != null && t.IsAssignableFrom(o.GetType())) return o;
            if (t == typeof(object)) return o;
            if (t == typeof(string)) return ToString(o);
            if (t == typeof(decimal)) return ToDecimal(o);
            if (t == typeof(DateTime)) return ToDate(o);
            if (t == typeof(bool)) return GetBoolean(o);
            if (o == null)
            {
                // A null value for a reference type stays null.
                if (t.IsClass) return null;
            }
            else if (o is string) return ObtainPropertyValue(t, o as string);
            return Convert.ChangeType(o, t);
        }
    }
}

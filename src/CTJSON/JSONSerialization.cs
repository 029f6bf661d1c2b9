/*
 * Turns an object graph into JSON text. Strings are escaped and numeric types are written through
 * decimal. Bools, Guids and DateTimes get fixed textual forms, and sequences of reference types
 * become arrays. Any other object is written as its public readable properties followed by its
 * public instance fields, with each value passed back through Serialize.
 */
using Policy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CTJSON
{
    public static class JSONSerialization
    {
        /// <summary>
        /// Extension method usable on any object, including null, which is written as the literal
        /// null.
        /// </summary>
        public static string Serialize(this object a)
        {
            if (a == null) return "null";

            string rstr = a as string;
            if (rstr != null)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('"');
                foreach (char c in rstr)
                {
                    if (c == '"') sb.Append("\\\"");
                    else if (c == '\r') sb.Append("\\r");
                    else if (c == '\n') sb.Append("\\n");
                    else if (c == '\\') sb.Append("\\\\");
                    else if (c == '\t') sb.Append("\\t");
                    else if (c == '\b') sb.Append("\\b");
                    else if (c == '\f') sb.Append("\\f");
                    else if (c > 127 || c < ' ')
                    {
                        sb.Append("\\u");
                        sb.Append(Convert.ToInt32(c).ToString("x4"));
                    }
                    else sb.Append(c);
                }
                sb.Append('"');
                return sb.ToString();
            }
            if (a is decimal || a is int || a is uint || a is long || a is ulong || a is float || a is double
                || a is byte || a is sbyte || a is short || a is ushort)
            {
                // Every listed numeric type goes through decimal with the invariant culture, so
                // 1.5f is written as 1.5 and never in exponent form.
                return Convert.ToDecimal(a).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (a is bool)
            {
                return ((bool)a) ? "true" : "false";
            }
            if (a is Guid)
            {
                return "\"" + a.ToString() + "\"";
            }
            if (a is DateTime)
            {
                DateTime d = ((DateTime)a).ToUniversalTime();
                // The value is converted to UTC first, then written with four fractional digits
                // and a Z suffix.
                return "\"" + d.ToString(@"yyyy-MM-dd\THH:mm:ss.ffff", System.Globalization.CultureInfo.InvariantCulture) + "Z\"";
            }
            // The cast relies on interface covariance. Arrays and lists of reference types match,
            // while sequences of value types such as int[] do not and fall through to the
            // reflection branch.
            IEnumerable<object> list = a as IEnumerable<object>;
            if (list != null)
            {
                StringBuilder b = new StringBuilder();
                bool afteritem = false;
                b.Append("[");
                foreach (object o in list)
                {
                    if (afteritem) b.Append(",");
                    afteritem = true;
                    b.Append(Serialize(o));
                }
                b.Append("]");
                // Each array's text ends with a line break after the closing bracket.
                b.AppendLine();
                return b.ToString();
            }
            StringBuilder x = new StringBuilder();
            x.Append("{");
            bool aftermember = false;
            Type t = a.GetType();
            var pp = t.GetProperties();
            foreach (var p in pp)
            {
                if (!p.CanRead)
                {
                    continue;
                }
                // Indexers are skipped because they cannot be read without arguments.
                var ctx = p.GetIndexParameters();
                if (ctx != null && ctx.Any())
                {
                    continue;
                }
                if (aftermember) x.Append(",");
                aftermember = true;
                x.Append(Serialize(p.Name));
                x.Append(":");
                x.Append(Serialize(p.GetValue(a)));
            }
            var fi = t.GetFields();
            foreach (var f in fi)
            {
                if (f.IsStatic) continue;
                // Fields marked [NonSerialized] are left out, as are static and non-public fields.
                if (f.IsNotSerialized) continue;
                if (f.IsPrivate) continue;
                if (!f.IsPublic) continue;
                if (aftermember) x.Append(",");
                aftermember = true;
                x.Append(Serialize(f.Name));
                x.Append(":");
                x.Append(Serialize(f.GetValue(a)));
            }
            x.Append("}");
            return x.ToString();
        }
    }
}

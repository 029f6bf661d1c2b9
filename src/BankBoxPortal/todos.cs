using System;
using System.Linq;
using CT;
using System.Xml.Linq;

namespace BankBoxPortal
{
	using Math = System.Math;
    public class TodoItem : ITodo
    {
        XElement x;
        public TodoItem(XElement xi)
        {
            x = xi;
        }
        public string Description
        {
            get
            {
                // With no element, the text properties give null and Satisfied gives false.
                return x == null ? null : x.AttributeVal("description");
            }
        }
        public string Comment
        {
            get
            {
                return x == null ? null :x.AttributeVal("comment");
            }
        }
        public bool Satisfied
        {
            get
            {
                // Only the exact value "true" counts, so text such as "True" or "1" leaves the
                // item open.
                return x != null && x.AttributeVal("satisfied") == "true";
            }
        }
        public DateTime? Noticed
        {
            get
            {
                XAttribute xa = x.Attribute("noticed");
                if (xa == null)
                    return null;
                string tempdt = xa.Value;
                DateTime dt = DateTime.MinValue;
                // Empty or unparseable text gives null instead of throwing.
                if (string.IsNullOrEmpty(tempdt)
                    || !DateTime.TryParse(tempdt, out dt))
                    return null;
                return dt;
            }
        }
        public string Age
        {
            get
            {
                return ITodoExtension.ageof(this);
            }
        }
    }
    public static class ITodoExtension
    {
        /// <summary>
        /// Returns a human-readable string representing the delay, e.g. 4 days ago, tomorrow, or 4 days from now
        /// </summary>
        public static string GetRelative(DateTime m)
        {
            // trim minutes and seconds etc
            m = m.AddMilliseconds(0-m.Millisecond);
            m = m.AddSeconds(0-m.Second);
            m = m.AddMinutes(0-m.Minute);
            m = m.AddHours(0-m.Hour);

            // Both times are cut to midnight so that their difference is whole days. For example,
            // 23:00 yesterday against 01:00 now gives -1 ("yesterday"), where the raw two-hour gap
            // would truncate to 0 ("today").
            DateTime n = DateTime.Now;
            n = n.AddMilliseconds(0 - n.Millisecond);
            n = n.AddSeconds(0 - n.Second);
            n = n.AddMinutes(0 - n.Minute);
            n = n.AddHours(0 - n.Hour);

            TimeSpan ts = m - n;
            int days = (int)(Math.Truncate(ts.TotalDays));
            // For example, days = -4 gives "4 days ago", and days = 3 gives "in 3 days".
            if (days < -1)
                return (0-days).ToString() + " days ago";
            if (days == -1)
                return "yesterday";
            if (days == 0)
                return "today";
            if (days == 1)
                return "tomorrow";
            return "in " + days + " days";
        }
        public static string ageof(this ITodo itd)
        {
            // An open item with no noticed time gives null, while a satisfied item gives an empty
            // string, so callers can tell the two apart.
            if (!itd.Satisfied)
            {
                DateTime? mom = itd.Noticed;
                if (!mom.HasValue)
                    return null;
                return GetRelative(mom.Value);
            }
            return string.Empty;
        }
    }
}

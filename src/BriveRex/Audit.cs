/*
 * Reads audit details from an XML element: When parses the "t" attribute as a date and time, while
 * Who and N return the first "b" and "n" attribute values. A null element makes every property
 * null.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CT;

namespace BriveRex
{
    public class Audit : CT.IAudit
    {
        XElement x;

        public Audit(XElement xi)
        {
            x = xi;
        }

        public DateTime? When
        {
            get
            {
                if (x == null) return null;
                XAttribute a = x.Attribute("t");
                if (a == null) return null;
                DateTime result;
                // A missing or unparsable timestamp gives null rather than an exception, so
                // callers must handle an absent time.
                if (!DateTime.TryParse(a.Value, out result)) return null;
                return result;
            }
        }

        public string Who
        {
            get
            {
                if (x == null) return null;
                return (from b in x.Attributes("b") select b.Value).FirstOrDefault();
            }
        }

        public string N
        {
            get
            {
                if (x == null) return null;
                return (from b in x.Attributes("n") select b.Value).FirstOrDefault();
            }
        }
    }
}

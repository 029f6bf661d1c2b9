/*
 * Extension helpers that return a default instead of throwing when a dictionary key or XML
 * attribute is missing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;

using Newtonsoft.Json;

namespace BankBoxPortal
{
    public static class DictExtender
    {
        public static TResult LookupOrDefault<Key, TResult>(this Dictionary<Key, TResult> dict, Key v)
        {
            TResult res;
            if (dict.TryGetValue(v, out res))
                return res;
            // Callers can't tell a missing key from a stored default value.
            return default(TResult);
        }
    }

    // mapping extensions to handle 'missing' xml attributes
    public static class XmlExtender
    {
        public static string AttributeVal(this XElement x, XName xn)
        {
            // Null when the element lacks the attribute.
            return x.Attributes(xn).Select(n => n.Value).FirstOrDefault();
        }
    }
}

/*
 * Deserializes a JSON result into a requested type, but first reads its ClassName property. A name
 * ending in "Exception" makes the JSON be rebuilt as that exception type, or as Exception if the
 * name cannot be found, and thrown to the caller.
 */
using System;

namespace BankBoxPortal
{
    public class namedJSON
    {
        public string ClassName { get; set; }
        public bool IsException()
        {
            if (string.IsNullOrEmpty(ClassName))
                return false;
            return ClassName.EndsWith("Exception");
        }

        public static T ScanFor<T>(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                throw new Exception("Result is invalid JSON: Null or blank string not allowed.");
            Exception serverException = null;
            try
            {
                var m2 = Newtonsoft.Json.JsonConvert.DeserializeObject<namedJSON>(s);
                if (m2.IsException())
                {
                    // An unknown or unqualified name makes Type.GetType return null, so the base
                    // Exception type is used instead.
                    Type x = Type.GetType(m2.ClassName);
                    if (x == null)
                        x = typeof(Exception);
                    serverException = Newtonsoft.Json.JsonConvert.DeserializeObject(s, x) as Exception;
                    if (serverException == null)
                        throw new Exception();
                }
            }
            catch { throw new Exception("Unable to parse result as JSON: " + s); }
            // This throw sits outside the try so that the catch-all cannot swap the server's
            // exception for the parse message.
            if (serverException != null)
                throw serverException;
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(s);
        }
    }
}

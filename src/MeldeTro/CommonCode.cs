/*
 * Holds the shared request-parameter names, a way to write a symmetric key as XML, and HandlerArg,
 * which describes one handler argument. For each call, HandlerArg._Get picks the argument from
 * exactly one of the query string, the posted-data dictionary or a "CT-PARAM-" header. It enforces
 * the private and required rules, then converts the raw value with ConversionFromValue. Handler
 * and ReflectionData build HandlerArg sets. Handler reads them to order arguments, check
 * signatures and describe methods as XML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Linq;
using System.Xml.Linq;

using CT.Net;

namespace MeldeTro
{
    /// <summary>
    /// Reserved argument names that Handler and AuthenticatedHandler add to every handler's
    /// argument set. A method parameter with the same name replaces the built-in entry.
    /// </summary>
    public class Labels
    {
        public const string PrivateKeyParam = "privatekeyin";
        public const string UserParam = "user";
        public const string PasswordParam = "password";
        public const string SessionParam = "sessioninfo";
        public const string NonceParam = "nonce";
        public const string NonceExpiresParam = "nonceExpires";
        public const string SignatureParam = "signature";
    }

    public static class CryptoExtensions
    {
        /// <summary>
        /// Serializes the key information from this crypto service provider, including the private key, in plaintext.
        /// Should only be used when a private connection is available and is known to be safe.
        /// </summary>
        public static XElement GetXml(this Aes rc)
        {
            return GetXml(rc, "AES");
        }

        /// <summary>
        /// Writes block size, key size, padding and mode as attributes, then the IV and key as
        /// Base64, so everything needed to rebuild the algorithm sits on one "privatekey" element.
        /// </summary>
        public static XElement GetXml(this SymmetricAlgorithm rc, string name)
        {
            XElement ret = new XElement("privatekey");
            ret.SetAttributeValue("alg", name);
            ret.SetAttributeValue("BlockSize", rc.BlockSize);
            ret.SetAttributeValue("KeySize", rc.KeySize);
            ret.SetAttributeValue("Padding", rc.Padding);
            ret.SetAttributeValue("Mode", rc.Mode);

            ret.SetAttributeValue("IV", Convert.ToBase64String(rc.IV));
            ret.SetAttributeValue("Key", Convert.ToBase64String(rc.Key));

            return ret;
        }
    }


    /// <summary>
    /// Describes one named argument. Position is the index in the target method's parameter list,
    /// or -1 for built-in arguments that StandardCall never passes to the method.
    /// </summary>
    public class HandlerArg
    {
        public string name;
        public int Position = -1;
        public string documentation = null;
        public bool required = true;
        public bool favorHeader = false;
        public bool keepPrivate = false;
        public bool getsBig = false;
        public Type convertTo = typeof(string);
        /// <summary>
        /// When true, the argument's value is part of the data whose signature Handler.CallThrough
        /// checks. Examine sets it unless the parameter has NoSign or GetsBig.
        /// </summary>
        public bool hashed = false;

        /// <summary>
        /// Writes the argument as a "parameter" element. Optional attributes appear only when set,
        /// and "noSign" is written when the argument is not hashed.
        /// </summary>
        public XElement itsxdoc()
        {
            XElement __x = new XElement("parameter");
            __x.SetAttributeValue("name", name);
            __x.SetAttributeValue("type", (convertTo == null) ? typeof(string).ToString() : convertTo.ToString());
            __x.SetAttributeValue("required", required);
            __x.SetAttributeValue("keepPrivate", keepPrivate);

            if (!String.IsNullOrEmpty(documentation))
                __x.SetAttributeValue("documentation", documentation);

            if (getsBig)
                __x.SetAttributeValue("getsBig", true);

            if (!hashed)
                __x.SetAttributeValue("noSign", true);

            if (favorHeader)
                __x.SetAttributeValue("favorHeader", true);

            return __x;
        }

        public HandlerArg(string n)
        {
            this.name = n;
        }



        /// <summary>
        /// Converts a raw value (string, UTF-8 bytes or an already typed object) to type t. A null
        /// t is treated as string. A null value gives null, or the default for a non-nullable value
        /// type, so a null for int gives 0.
        /// </summary>
        public static object ConversionFromValue(object orig, Type t)
        {
            if (orig == null)
            {
                if (t == null) return null;
                if (t.IsValueType && Nullable.GetUnderlyingType(t) == null) return Activator.CreateInstance(t);
                return null;
            }

            // might work already
            if (t == null)
                t = typeof(string); // ... seems reasonable, 
            // A value that already has the target type is returned as is, so a string wanted as
            // string never reaches the parsing below.
            if (t.IsInstanceOfType(orig))
                return orig;// nothing needed; this happens a lot for XElements that are passed in, etc.

            string odata = null;
            if (orig is string)
            {
                odata = orig as string;
            }
            if (orig is byte[])
            {
                byte[] data = orig as byte[];
                // The bytes are decoded as UTF-8, and orig is replaced too, so the final
                // Convert.ChangeType also receives text.
                orig = odata = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            }

            if (odata == null || odata.Length == 0)// what is input is null
            {
                // An empty value becomes an empty array for byte[] and null for classes and
                // Nullable types. For a non-nullable value type, such as an empty string wanted as
                // int, it falls through to Convert.ChangeType below.
                if (t == typeof(byte[])) return new byte[0];
                else if (t.IsClass) return null;
                else if (t.Name.StartsWith("Nullable`")) return null;

                // it's a value type and it's not nullable - this is a problem so we should just let the CC catch it.

            }
            else
            {
                // Nullable types are unwrapped first, so "5" wanted as int? parses as int;
                // Convert.ChangeType cannot target Nullable<T> directly.
                t = Nullable.GetUnderlyingType(t) ?? t;
                if (t == typeof(XElement)) return XElement.Parse(odata);
                else if (t == typeof(XDocument)) return XDocument.Parse(odata);
                else if (t == typeof(Guid)) return new Guid(odata);
                else if (t == typeof(byte[])) return Convert.FromBase64String(odata);
                else if (t == typeof(DateTime)) // depending on how .net converts it (or external converts it) sometimes a date comes through with an incorrect timezone, maybe
                {
                    // Only text ending in "Z" is parsed here, as UTC and kept in UTC. Other text,
                    // or text that fails TryParse, falls through to Convert.ChangeType.
                    if (odata.EndsWith("Z"))
                    {
                        DateTime td;
                        if (System.DateTime.TryParse(odata, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out td)) return td;
                    }
                }

            }
            return Convert.ChangeType(orig, t, null);
        }

        public object Get(System.Collections.Specialized.NameValueCollection from, Dictionary<string, object> fromstream, System.Collections.Specialized.NameValueCollection headers)
        {
            return _Get(name, from, fromstream, headers, keepPrivate, required, convertTo);
        }

        /// <summary>
        /// The query collection and the posted-data dictionary must be non-null; headers may be
        /// null. The connection counts as secure only when the posted data holds "request_protocol"
        /// equal to "secure".
        /// </summary>
        public static object _Get(string name, System.Collections.Specialized.NameValueCollection from, Dictionary<string, object> fromstream, System.Collections.Specialized.NameValueCollection headers, bool keepPrivate, bool required, Type convertTo)
        {
            string fromquery = from[name];
            object fromdatum = null;
            fromstream.TryGetValue(name, out fromdatum);
            object fromhdr = null;
            if (headers != null)
                fromhdr = headers["CT-PARAM-" + name];

            // never more than one query arg-carrier - thrown an exception
            bool secure = fromstream.ContainsKey("request_protocol") && Equals(fromstream["request_protocol"], "secure");
            // Counts the channels that hold a value. For example, the same name in the query
            // string and in a header gives a count of 2, which throws.
            if (new object[] { fromquery, fromdatum, fromhdr }.Count(j => j != null) > 1)
            {
                throw new Exception("Parameter passed via more than one channel. Use only header, post data, or url param to pass: " + name);
            }

            // Over an insecure connection, a private argument may arrive only in the posted data.
            // It must be there if required, and a copy in the query string or a header is refused.
            if (keepPrivate && !secure)
            {
                if (fromdatum == null && required)
                    throw new Exception("Required private parameter not found in input stream: " + name);
                if (fromquery != null || fromhdr != null)
                    throw new Exception("Private parameter not allowed to be passed in the clear: " + name);
            }

            if (required && fromquery == null && fromdatum == null && fromhdr == null)
            {
                // On a secure connection a missing private key argument is accepted. Every other
                // required argument that is missing throws.
                if (secure && name == Labels.PrivateKeyParam)
                {
                    // then private/secure is satisfied in an alternate way
                }
                else
                    throw new Exception("Required parameter not found: " + name);
            }

            // At most one of the three can be non-null here. A missing optional argument therefore
            // reaches the conversion as null.
            object ret = fromdatum ?? fromhdr ?? (object)fromquery;
            return ConversionFromValue(ret, convertTo);

        }
    }


}

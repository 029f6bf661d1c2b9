/*
 * Gives typed, named access to a string-keyed dictionary shared with the caller. Each property
 * reads one key through Lookup or checks for one with hasproperty. Return writes a handler's
 * result back into the same dictionary object, so the caller sees it after the handler returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace creditvendors
{
    public class ProfileBound
    {
        public void SetDict(Dictionary<string, object> d) { o = d; }
        /// <summary>
        /// The constructor replaces this initial dictionary with the caller's own instance, so
        /// reads and writes go to the shared object.
        /// </summary>
        private Dictionary<string, object> o = new Dictionary<string, object>();
        public ProfileBound(Dictionary<string, object> o)
        {
            SetDict(o);
        }

        /// <summary>
        /// A missing key throws, and a key holding a value of another type throws. A key whose
        /// value is null returns null.
        /// </summary>
        public T Lookup<T>(string s) where T : class
        {
            if (o == null || s == null) throw new Exception("No lookup of ProfileBound properties: dictionary does not exist or key is null");
            if (!o.ContainsKey(s)) throw new Exception("No such property in ProfileBound: " + s);
            object v = o[s];
            T t = v as T;
            if (v == null) return t;
            if (t == null) throw new Exception("Property " + s + " in ProfileBound not of expected type " + typeof(T).Name);
            return t;
        }

        /// <summary>
        /// Unlike Lookup, this never throws; a null dictionary or key simply gives false.
        /// </summary>
        public bool hasproperty(string key)
        {
            if (o == null || key == null) return false;
            return o.ContainsKey(key);
        }

        public string uploaddata { get { return Lookup<string>("uploaddata"); } }
        public HttpWebRequest hreq { get { return Lookup<HttpWebRequest>("hreq"); } }
        public string URL { get { return Lookup<string>("URL"); } }
        public string LoginAccountIdentifier { get { return Lookup<string>("LoginAccountIdentifier"); } }
        public string LoginAccountPassword { get { return Lookup<string>("LoginAccountPassword"); } }
        public String PreferredFormat { get { return Lookup<string>("PreferredFormat"); } }
        public string LenderBranchIdentifier { get { return Lookup<string>("LenderBranchIdentifier"); } }
        public bool HasLenderBranchIdentifier { get { return hasproperty("LenderBranchIdentifier"); } }
        public string InternalAccountIdentifier { get { return Lookup<string>("InternalAccountIdentifier"); } }
        public bool HasInternalAccountIdentifier { get { return hasproperty("InternalAccountIdentifier"); } }
        public Func<string, byte[]> SimplePostData { get { return Lookup<Func<string, byte[]>>("SimplePostData"); } }

        /// <summary>
        /// This overwrites any earlier result, so only the last call made by a handler remains.
        /// </summary>
        public void Return(object r) { o["return"] = r; }
    }
}

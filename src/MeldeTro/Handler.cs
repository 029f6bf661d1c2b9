/*
 * Turns one service method into a callable handler with named arguments, optional nonce and
 * signature checks, and an XML description. CallThrough runs the checks in order: nonce, then
 * signature, then the Call delegate. Call is set by SetImplementation to StandardCall, which
 * places named values into positional arguments by HandlerArg.Position. Failures come back as
 * returned Exception objects, not thrown ones. AuthenticatedHandler first checks a user and
 * password, and can set a session, before the base checks.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace MeldeTro
{
    public class Handler
    {
        /// <summary>
        /// These static arrays are injected into every nonced or signed handler, so their
        /// HandlerArg objects are shared by all those handlers. Changing a flag on one changes it
        /// everywhere.
        /// </summary>
        public static HandlerArg[] usingNonce = new HandlerArg[] {
                new HandlerArg(Labels.NonceParam) { keepPrivate = true, convertTo = typeof(Guid), hashed = true },
                new HandlerArg(Labels.NonceExpiresParam) { keepPrivate = true, convertTo = typeof(DateTime) }
};
         public static HandlerArg[] usingNonceClear = new HandlerArg[] {
                new HandlerArg(Labels.NonceParam) { keepPrivate = false, convertTo = typeof(Guid), hashed = true },
                new HandlerArg(Labels.NonceExpiresParam) { keepPrivate = false, convertTo = typeof(DateTime) }
};
        public static HandlerArg[] usingSignature = new HandlerArg[] {
                new HandlerArg(Labels.SignatureParam)
            };

        public string name;
        /// <summary>
        /// Keyed by name, so a later argument with an existing name replaces the earlier one. The
        /// derived constructor and Examine depend on this to override the defaults.
        /// </summary>
        private void Inject(IEnumerable<HandlerArg> lis)
        {
            foreach (HandlerArg ha in lis)
                myargs[ha.name] = ha;
        }
        /// <summary>
        /// Write-only; each assignment merges into myargs and does not clear it.
        /// </summary>
        public IEnumerable<HandlerArg> assignargs
        {
            set
            {
                Inject(value);
            }
        }

        public INonceDetector nonceDetect = null;
        public ISignatureAuthorizer sigAuth = null;

        public bool PrivateOutput = false;
        public TimeSpan SyncTimeout = TimeSpan.FromSeconds(30);
        public string returns = typeof(string).ToString();
        public string documentation = null;
        public string group = null;
        public bool SecureTransport = false;

        private MethodBase codemethod = null;
        private object codemethodobj = null;

        public Dictionary<string, HandlerArg> myargs = new Dictionary<string, HandlerArg>();
        /// <summary>
        /// Under secure transport no private key is needed. Otherwise one is needed when the output
        /// is private or any argument is private, such as the user and password of an authenticated
        /// handler.
        /// </summary>
        public bool NeedsPrivateKey { get { if (SecureTransport) return false; return PrivateOutput || myargs.Any(a => a.Value.keepPrivate); } }

        public Func<Dictionary<string, Object>, Object> Call = null;

        public Handler(string n)
        {
            this.name = n;
            assignargs = new HandlerArg[] {
                    new HandlerArg(Labels.PrivateKeyParam) { required = false},
                    new HandlerArg(Labels.SessionParam) { required = false}
                };
        }

        /// <summary>
        /// If either value is null nothing changes, so Call stays null and CallThrough returns
        /// null.
        /// </summary>
        public void SetImplementation(MethodBase cm, object cmo)
        {
            if (cm == null || cmo == null) return;
            codemethod = cm;
            codemethodobj = cmo;
            Call = StandardCall;
        }

        /// <summary>
        /// The argument array is sized by the highest Position plus one. Built-in arguments with
        /// Position -1 are skipped. If only built-ins exist, the max is -1 and the method gets zero
        /// arguments.
        /// </summary>
        public object StandardCall(Dictionary<string, Object> named)
        {
            int nargs = 0;
            if (myargs.Any())
                nargs = myargs.Values.Max(ar => ar.Position) + 1;
            object[] argslist = new object[nargs];
            for (int i = 0; i < nargs; i++)
                argslist[i] = null;
            foreach (KeyValuePair<string, HandlerArg> kvp in myargs)
            {
                HandlerArg ha = kvp.Value;
                if (ha.Position < 0)
                    continue;
                argslist[ha.Position] = named[ha.name];
            }
            try
            {
                return codemethod.Invoke(codemethodobj, argslist);
            }
            catch (Exception ex)
            {
                // Reflection wraps an exception thrown by the target method, so the inner
                // exception is returned when present. Exceptions are returned as the call's
                // result, not rethrown.
                if (ex.InnerException != null)
                    return ex.InnerException;
                else
                    return ex;
            }
        }

        public virtual object CallThrough(Dictionary<string, Object> args)
        {

            Guid? nonce = null; DateTime nonceexp;
            if (nonceDetect != null)
            {
                try
                {
                    // A missing key or a value of the wrong type throws here and is turned into a
                    // returned Exception.
                    nonce = (Guid)args[Labels.NonceParam];
                    nonceexp = (DateTime)args[Labels.NonceExpiresParam];
                }
                catch
                {
                    return new Exception("Invalid or missing arguments for nonce detection");
                }

                // A non-null result from the detector rejects the call, and that Exception is
                // returned.
                Exception ex = nonceDetect.Accept(nonce.Value, nonceexp);
                if (ex != null)
                {
                    return ex;
                }
            }

            if (sigAuth != null)
            {
                string sig;
                try
                {
                    sig = args[Labels.SignatureParam] as string;
                }
                catch
                {
                    return new Exception("Invalid or missing argument for signature");
                }
                // The signed data is the nonce text first, when present, then each hashed argument
                // with a method position, in parameter order. Null or absent values are skipped.
                // For example, hashed arguments at positions 1 and 0 are added as position 0, then
                // 1.
                List<string> sigdata = new List<string>();
                if (nonce != null)
                    sigdata.Add(nonce.Value.ToString());
                foreach (string s in myargs.Where(ma => ma.Value.hashed && ma.Value.Position >=0 ).OrderBy(ma => ma.Value.Position).Select( k => k.Key))
                {
                    object value = null;
                    if (args.TryGetValue(s, out value) && value != null)
                        sigdata.Add(value.ToString());
                }
                string hashMe = sigAuth.GetSignatureFor(sigdata);

                // An ordinal, exact comparison; a missing signature (null) fails unless the
                // authorizer also returns null.
                if (string.Equals(hashMe, sig) == false)
                {
                    return new Exception("Request authorization failed: signature not correct");
                }
            }

            return Call == null ? null : Call(args);
        }



        /// <summary>
        /// Describes the method as a "method" element with its return type, marker elements, the
        /// documentation as an XML comment, and one "parameter" element per argument, including the
        /// built-in ones.
        /// </summary>
        public XElement itsxdoc()
        {
            XAttribute a = new XAttribute("name", name);
            XElement x = new XElement("method");
            x.Add(a);
            XElement ret = new XElement("returns", returns);
            x.Add(ret);

            if (SecureTransport)
                x.Add(new XElement("secureTransport"));

            if (PrivateOutput)
                x.Add(new XElement("keepPrivate"));

            if (!String.IsNullOrEmpty(documentation))
            {
                x.Add(new XComment(documentation));
            }
            foreach (KeyValuePair<string, HandlerArg> arg in myargs)
                x.Add(arg.Value.itsxdoc());
            return x;
        }
    }

    /// <summary>
    /// Adds user and password, both private and header-favoured, plus a required private key,
    /// replacing the base constructor's optional private key entry.
    /// </summary>
    public class AuthenticatedHandler:Handler
    {
        private IAuthenticator within = null;
        public AuthenticatedHandler(string n, IAuthenticator w):base (n) 
        {
            within = w;
            assignargs = new HandlerArg[] {
                    new HandlerArg(Labels.UserParam) { keepPrivate = true, favorHeader = true },
                    new HandlerArg(Labels.PasswordParam) { keepPrivate = true, favorHeader = true },
                    new HandlerArg(Labels.PrivateKeyParam),
                    new HandlerArg(Labels.SessionParam) { required = false }
                };
        }

        /// <summary>
        /// Authentication runs before the base nonce and signature checks. A failed login returns
        /// "permission denied" without reaching them.
        /// </summary>
        public override object CallThrough(Dictionary<string, Object> args)
        {
            if (within == null) return new Exception("unable to authenticate");
            string u = args[Labels.UserParam] as string;
            string p = args[Labels.PasswordParam] as string;

            if (within.Authenticate(u, p, false) == false)
            {
                return new Exception("permission denied");
            }

            // The session is passed to the authenticator only when the key is present, and the
            // value may be null.
            if (args.ContainsKey(Labels.SessionParam))
            {
                string s = args[Labels.SessionParam] as string;
                within.SetSession(s);
            }
            return base.CallThrough(args);
        }
    }
}

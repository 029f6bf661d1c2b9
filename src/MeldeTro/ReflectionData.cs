/*
 * Builds one Handler for each public member of a type that carries exactly one WebMethodAttribute,
 * bound to a given instance. Method flags choose the handler kind and require the instance to
 * implement the matching interface. They also add nonce or signature arguments and reject
 * contradictory combinations. Each method parameter becomes a HandlerArg shaped by its WebArg
 * attributes. Only after all arguments exist is the private key requirement settled.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

using CT.Net;

namespace MeldeTro
{
    public static class ReflectionData
    {
        public static List<Handler> Examine(Type face, object instance)
        {
            List<Handler> ret = new List<Handler>();

            foreach (MemberInfo f in face.GetMembers())
            {
                object[] rrect = f.GetCustomAttributes(typeof(WebMethodAttribute), true);
                if (rrect == null || rrect.Length != 1) continue;
                WebMethodAttribute wma = rrect[0] as WebMethodAttribute;

                string n = f.Name;
                Handler h = null;
                if (wma.Authenticated)
                {
                    // Authenticated members need the instance itself to be the IAuthenticator;
                    // otherwise the whole examination throws.
                    IAuthenticator ia = instance as IAuthenticator;
                    if (ia == null)
                        throw new Exception("Service member "+f.Name+" cannot be created on instance of type "+instance.GetType()+":  This class lacks an IAuthenticator interface");
                    h = new AuthenticatedHandler(n, ia);
                }
                else
                    h = new Handler(n);

                // SecureTransport cannot be combined with KeepPrivate or Nonced. Either pairing
                // throws, not just skips the member.
                if (wma.SecureTransport)
                {
                    if (wma.KeepPrivate)
                        throw new Exception("Service member " + f.Name + " has both SecureTransport and KeepPrivate designations. At most one of these is allowed.");
                    if (wma.Nonced)
                        throw new Exception("Service member " + f.Name + " does not benefit from Nonce protection if it already requires Secure Transport.");

                    h.SecureTransport = true;

                }

                if (wma.Nonced)
                {
                    INonceDetector ind = instance as INonceDetector;
                    if (ind == null)
                        throw new Exception("Service member " + f.Name + " cannot be created on instance of type " + instance.GetType() + ": This class lacks an INonceDetector interface");
                    h.nonceDetect = ind;

                    // With signing, the nonce arguments are not private, so they may come over any
                    // channel. Without signing they must arrive privately unless the connection is
                    // secure.
                    if (wma.Signed)
                        h.assignargs = Handler.usingNonceClear;
                    else
                        h.assignargs = Handler.usingNonce;
                }

                if (wma.Signed)
                {
                    ISignatureAuthorizer isa = instance as ISignatureAuthorizer;
                    if (isa == null)
                        throw new Exception("Service member " + f.Name + " cannt be created on instance of type " + instance.GetType() + ":  This class lacks an ISignatureAuthroizer interface");
                    h.sigAuth = isa;
                    // Adds a required "signature" argument that is not hashed and has no position.
                    h.assignargs = Handler.usingSignature;
                }

                h.documentation = wma.Documentation;
                h.group = wma.Group;
                
                // A method's ToString starts with its return type, so "System.String Foo(Int32)"
                // gives "System.String".
                h.returns = f.ToString().Split(' ').First();
                h.PrivateOutput = wma.KeepPrivate;
                h.SyncTimeout = wma.TimeAllowed;

                MethodBase mb = f as MethodBase;
                ParameterInfo[] pi = mb.GetParameters();

                foreach(ParameterInfo p in pi)
                {
                    HandlerArg ha = new HandlerArg(p.Name);
                    ha.convertTo = p.ParameterType;
                    ha.Position = p.Position;
                    // Each parameter starts with the method's KeepPrivate setting. KeepPrivate on
                    // the parameter wins over KeepPublic when both are present.
                    ha.keepPrivate = h.PrivateOutput;

                    IEnumerable<WebArgAttribute> argatts = p.GetCustomAttributes(typeof(WebArgAttribute), true).OfType<WebArgAttribute>();
                    KeepPrivateAttribute private_att = argatts.OfType<KeepPrivateAttribute>().FirstOrDefault();
                    KeepPublicAttribute public_att = argatts.OfType<KeepPublicAttribute>().FirstOrDefault();
                    DocumentationAttribute doc_att = argatts.OfType<DocumentationAttribute>().FirstOrDefault();
                    GetsBigAttribute bigdata_att = argatts.OfType<GetsBigAttribute>().FirstOrDefault();
                    NoSignAttribute skiphash_att = argatts.OfType<NoSignAttribute>().FirstOrDefault();
                    OptionalAttribute optional_att = argatts.OfType<OptionalAttribute>().FirstOrDefault();
                    FavorHeaderAttribute favor_header_att = argatts.OfType<FavorHeaderAttribute>().FirstOrDefault();

                    if (private_att != null)
                        ha.keepPrivate = true;
                    else if (public_att != null)
                        ha.keepPrivate = false;

                    if (bigdata_att != null)
                        ha.getsBig = true;

                    if (doc_att != null)
                        ha.documentation = doc_att.Text;

                    // Because GetsBigAttribute derives from NoSignAttribute, a GetsBig parameter
                    // is also left unhashed.
                    if (skiphash_att == null)
                        ha.hashed = true;

                    // An argument the contract leaves optional (a C# default or [Optional]) need not be sent.
                    if (optional_att != null || p.IsOptional)
                        ha.required = false;

                    if (favor_header_att != null)
                        ha.favorHeader = true;

                    // Injecting by name means a parameter called, for example, "user" replaces the
                    // built-in argument of that name.
                    h.assignargs = new HandlerArg[] { ha };
                }
                h.SetImplementation(mb, instance);

                // This must run after every parameter is added, because NeedsPrivateKey reads
                // their keepPrivate flags. The entry always exists, since the Handler constructor
                // injects it.
                h.myargs[Labels.PrivateKeyParam].required = h.NeedsPrivateKey;
                
                ret.Add(h);
            }

            return ret;
        }
    }

}

/*
 * Client proxy that implements IXDict on top of CTWebClient. The constructor points URL at the
 * public xdict.aspx call. Each supported member wraps its arguments in an object array and passes
 * them to CallMethod under the matching contract name, then casts the reply. Lookup, NotifyForm,
 * GetSignatures and GetSimpleSchema also have Begin variants that go through CallMethodAsync with
 * an AsyncScope typed like the synchronous return value. Peek, NotifyGlobal, GetSchema, both
 * CheckForms overloads, Nonce and PeekSignatures throw NotSupportedException, so callers can use
 * only the forwarded members.
 */
using System;
using System.Xml.Linq;
using MeldeTro;
using CT.Net;

namespace xdict
{
    public class XDirenleVex : CTWebClient, IXDict {
    
        public XDirenleVex() {
            // URL is set before any call, so every call made through a new instance goes to this
            // endpoint.
            URL=CT.Values.PublicWebCall("xdict.aspx");
        }
    	
        public System.Xml.Linq.XElement Lookup(string list) {
            // The as cast gives null instead of throwing if the reply is not an XElement.
            return CallMethod("Lookup",new object[]{list}) as System.Xml.Linq.XElement;
        }
    	
        public ReplyHandler BeginLookup(MeldeTro.AsyncScope<System.Xml.Linq.XElement> scope,string list) {
            // The scope's type argument matches the return type of the synchronous Lookup, so the
            // async reply can be cast the same way.
            return CallMethodAsync(scope,"Lookup",new object[]{list});
        }
    
        public System.Xml.Linq.XElement Peek(string list) {
            throw new NotSupportedException();
        }
    	
        public bool NotifyForm(int form,int page,string target) {
            // This direct cast throws if the reply is null or not a bool, unlike the as casts used
            // by the XElement and string members.
            return (bool)CallMethod("NotifyForm",new object[]{form,page,target});
        }
    	
        public ReplyHandler BeginNotifyForm(MeldeTro.AsyncScope<bool> scope,int form,int page,string target) {
            return CallMethodAsync(scope,"NotifyForm",new object[]{form,page,target});
        }
    
        public bool NotifyGlobal(int global,string target) {
            throw new NotSupportedException();
        }
    
        /// <summary>
        /// This one-argument overload is not part of IXDict, and it throws just like the
        /// three-argument contract member.
        /// </summary>
        public string CheckForms(System.DateTime modafter) {
            throw new NotSupportedException();
        }
    
        public System.Xml.Linq.XElement GetSchema(string target,string list) {
            throw new NotSupportedException();
        }
    
        public string CheckForms(System.DateTime modafter,long requested,string auth) {
            throw new NotSupportedException();
        }
    
        public string Nonce() {
            throw new NotSupportedException();
        }
    
        public System.Xml.Linq.XElement PeekSignatures(string list) {
            throw new NotSupportedException();
        }
    	
        public System.Xml.Linq.XElement GetSignatures(string list) {
            // The call name must stay identical to the IXDict member name, because that name is
            // what the service dispatches on.
            return CallMethod("GetSignatures",new object[]{list}) as System.Xml.Linq.XElement;
        }
    	
        public ReplyHandler BeginGetSignatures(MeldeTro.AsyncScope<System.Xml.Linq.XElement> scope,string list) {
            return CallMethodAsync(scope,"GetSignatures",new object[]{list});
        }
    	
        public System.Xml.Linq.XElement GetSimpleSchema(string list) {
            return CallMethod("GetSimpleSchema",new object[]{list}) as System.Xml.Linq.XElement;
        }
    	
        public ReplyHandler BeginGetSimpleSchema(MeldeTro.AsyncScope<System.Xml.Linq.XElement> scope,string list) {
            return CallMethodAsync(scope,"GetSimpleSchema",new object[]{list});
        }
    	
        public string GetBackgroundPath(string spec) {
            // GetBackgroundPath has no Begin variant, and a reply that is not a string comes back
            // as null.
            return CallMethod("GetBackgroundPath",new object[]{spec}) as string;
        }
    }
}

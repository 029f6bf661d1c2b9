/*
 * Builds vendor hooks that call methods of a CodeBehind instance by name through reflection. Each
 * hook puts its arguments and a snapshot of the vendor's settings into a string-keyed dictionary
 * and invokes the method with it. The SendUri and PostData hooks then read their result from the
 * dictionary's return entry. The returned delegates fit ProfileBound's senduri, specialprep and
 * postdata fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using CreditReport;

using creditvendors;
using System.Net;
using System.Reflection;
using System.Windows;

namespace CreditReport
{
    public class VendorCodeBehinds
    {
        /// <summary>
        /// One shared instance serves every generated hook.
        /// </summary>
        static CodeBehind cbehind = new CodeBehind();

        // stash these for vendors' misc code to pick up
        static public void TransferProfile(ProfileBound pf, Dictionary<string, object> d)
        {
            // Reading these properties has side effects. The profile getters register the vendor's
            // Ding callback, CertificateName reads machine preferences, and Name throws when the
            // vendor has no name.
            d["AlternateName"] = pf.AlternateName;
            d["CertificateName"] = pf.CertificateName;
            d["City"] = pf.City;
            d["DtdFile"] = pf.DtdFile;
            d["InternalAccountIdentifier"] = pf.InternalAccountIdentifier;
            d["LenderBranchIdentifier"] = pf.LenderBranchIdentifier;
            d["LoginAccountIdentifier"] = pf.LoginAccountIdentifier;
            d["LoginAccountPassword"] = pf.LoginAccountPassword;
            d["MismoVersion"] = pf.MismoVersion;
            d["Name"] = pf.Name;
            d["PostalCode"] = pf.PostalCode;
            d["PreferredFormat"] = pf.PreferredFormat;
            d["RequireInternalAccountIdentifier"] = pf.RequireInternalAccountIdentifier;
            d["UseAlternateName"] = pf.UseAlternateName;
            d["SendMIME"] = pf.SendMIME;
            d["State"] = pf.State;
            d["StreetAddress"] = pf.StreetAddress;
            d["UploadRequired"] = pf.UploadRequired;
            d["UploadType"] = pf.UploadType;
            d["URL"] = pf.URL;
            d["UseCertificate"] = pf.UseCertificate;
            d["UseEquifax"] = pf.UseEquifax;
            d["UseExperian"] = pf.UseExperian;
            d["UseTransUnion"] = pf.UseTransUnion;

            // Scripts can fall back to the default UTF-8 encoding through this delegate.
            Func<string, byte[]> postthunk = (upd) => ProfileBound.SimplePostData(pf, upd);
            // Stored as a delegate, so the called method can pass in just the upload text.
            d["SimplePostData"] = postthunk;
        }

        // produce a function to call a codebinhind that sets one var in a dict
        static public Func<ProfileBound, string, Uri> GetSendUri(string name)
        {
            if (cbehind == null)
                return null;
            Type cbehindtype = cbehind.GetType();
            // Only a public method that takes exactly one Dictionary<string, object> qualifies.
            // When none is found, null is returned instead of a hook.
            MethodInfo mi = cbehindtype.GetMethod(name, new Type[] { typeof(Dictionary<string, object>) });
            if (mi == null)
                return null;

            // setup calls the call-behind and elicits data back from it
            Func<ProfileBound, string, Uri> f = (pf, ud) =>
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["uploaddata"] = ud;
                TransferProfile(pf, d);
                mi.Invoke(cbehind, new object[] { d });
                // A missing return entry, or one of another type through as, gives null.
                // Exceptions thrown by the called method surface wrapped in
                // TargetInvocationException.
                if (d.ContainsKey("return"))
                    return d["return"] as Uri;
                return null;
            };
            // return the delegate
            return f;
        }

        static public Action<ProfileBound, HttpWebRequest> GetSpecialPrep(string name)
        {
            if (cbehind == null)
                return null;
            Type cbehindtype = cbehind.GetType();
            MethodInfo mi = cbehindtype.GetMethod(name, new Type[]{typeof(Dictionary<string, object>)});
            if (mi == null)
                return null;

            // setup calls the call-behind and elicits data back from it
            Action<ProfileBound, HttpWebRequest> f = (pf, hreq) =>
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                // Only the request is passed in and nothing is read back, so the called method
                // acts on the request object itself.
                d["hreq"] = hreq;
                TransferProfile(pf, d);
                mi.Invoke(cbehind, new object[] { d });
            };
            // return the delegate
            return f;
        }

        static public Func<ProfileBound, string, byte[]> GetPostData(string name)
        {
            if (cbehind == null)
                return null;
            Type cbehindtype = cbehind.GetType();
            MethodInfo mi = cbehindtype.GetMethod(name, new Type[] { typeof(Dictionary<string, object>) });
            if (mi == null)
                return null;

            // setup calls the call-behind and elicits data back from it
            Func<ProfileBound, string, byte[]> f = (pf, ud) =>
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["uploaddata"] = ud;
                TransferProfile(pf, d);
                mi.Invoke(cbehind, new object[] { d });
                // Same return convention as the SendUri hook, here expecting a byte array.
                if (d.ContainsKey("return"))
                    return d["return"] as byte[];
                return null;
            };
            // return the delegate
            return f;
        }
    }
}

/*
 * Declares the remote dictionary operations that both the service and the XDirenleVex client
 * implement. Each member is a web method whose name is used directly as the call name. Most
 * operations come in pairs that differ only in whether missing data may be assembled: Lookup
 * against Peek, and GetSignatures against PeekSignatures. Schema, notification and nonce calls are
 * separate single operations.
 */
using System;
using System.Xml.Linq;
using MeldeTro;

namespace xdict {

    /// <summary>
    /// Contract shared by the service and XDirenleVex; method names here are the names sent over
    /// the wire.
    /// </summary>
    public interface IXDict {
        /// <summary>
        /// A caller can probe with Peek first and send only the reported misses to Lookup, because
        /// both take the same list format.
        /// </summary>
        [WebMethod(Documentation="Lookup form/page/ordinal(s) in target(s), assembling and caching results if necessary")]
        XElement Lookup([GetsBig]string list);
        [WebMethod(Documentation="Lookup form/page/ordinal(s) in target(s), report misses without invoking assembly of missing data")]
        XElement Peek([GetsBig]string list);
    	
        [WebMethod(Documentation="Notify service that a given form/page in a target has changed")]
        bool NotifyForm(int form,int page,string target);
        [WebMethod(Documentation="Notify service that a given global in a target has changed")]
        bool NotifyGlobal(int global,string target);
        /// <summary>
        /// Unlike NotifyForm and NotifyGlobal, CheckForms returns a string rather than a bool.
        /// </summary>
        [WebMethod(Documentation="Do conditional NotifyForm on any target/form/page referred to by a cache entry, using supplied date as modify-date cutoff.")]
        string CheckForms(DateTime modafter,long requested,string auth);
        [WebMethod(Documentation="Assemble and return an xml schema that can be used by Microsoft Excel to import general report data. The schema is made directly from the given column names and type information.")]
        XElement GetSimpleSchema([GetsBig]string list);
        /// <summary>
        /// This schema call takes a target because it describes form image data, while
        /// GetSimpleSchema builds its schema only from the supplied column names and types.
        /// </summary>
        [WebMethod(Documentation="Assemble and return an xml schema that can be used by Microsoft Excel to import form image data")]
        XElement GetSchema(string target,[GetsBig]string list);
        [WebMethod(Documentation="Return a nonce value to be used with the next method requesting a persitent change (CheckForm,etc)")]
        string Nonce();
    	
        /// <summary>
        /// This call reads only cached signatures, while GetSignatures may load forms to fill the
        /// cache.
        /// </summary>
        [WebMethod(Documentation="Find any cached values for signatures of page xmls or backgrounds. Do not launch form retrievals.")]
        XElement PeekSignatures([GetsBig]string list);
        [WebMethod(Documentation="Lookup signatures for a form page xmls or backgrounds, loading these forms as needed to fulfill the cache.")]
        XElement GetSignatures([GetsBig]string list);
        /// <summary>
        /// Resolves one form spec per call rather than a list; the page and ordinal parts of the
        /// spec are optional.
        /// </summary>
        [WebMethod(Documentation="Lookup background path for a xaml form. Spec should be targ:formNumber/pgoptional/ordoptional")]
        string GetBackgroundPath(string spec);
    }
}

/*
 * Declares the operations of the form-support service, each tagged with WebMethod and a
 * Documentation text, and ClientWS implements it on the client side. Several parameters are marked
 * GetsBig, and the XElement methods exchange their criteria, requests and results as XML.
 */
using System;
using System.Xml.Linq;
using MeldeTro;

namespace FocusSupportWS
{
    internal interface IFocusSupportWS
    {
        [WebMethod(Documentation = "Find forms matching a given set of criteria, including target limitations")]
        XElement FindForms([GetsBig]XElement criteria);

        [WebMethod(Documentation = "Find forms matching a given set of criteria. The criteria must be standard focus settings and/or target limitations, but OptOut conditions are handled.")]
        XElement FindFocusForms([GetsBig] XElement criteria);

        /// <summary>
        /// ClientWS throws NotSupportedException for this target-less version, so callers of that
        /// client must use GetFormSetForTarget.
        /// </summary>
        [WebMethod(Documentation = "Fetch loan target forms as indicated by a form number list, optionally including all opt-out forms or limiting to locked forms. See target specific version GetFormSetForTarget")]
        XElement GetFormSet(bool includeStartup, [GetsBig]string numbers);

        [WebMethod(Documentation = "Fetch a target's forms as indicated by a form number list, optionally including all opt-out forms or limiting to locked forms")]
        XElement GetFormSetForTarget(string target, bool includeStartup, [GetsBig] string numbers);

        /// <summary>
        /// Although documented as deprecated, ClientWS still forwards calls to it and unboxes the
        /// int reply.
        /// </summary>
        [WebMethod(Documentation = "Change the usage of a form(s) by a compan(y/ies). DEPRECATED!")]
        int FormUsage(XElement request);     

        /// <summary>
        /// Both revision-date operations take a hash next to the request, and ClientWS throws
        /// NotSupportedException for each of them.
        /// </summary>
        [WebMethod(Documentation = "Change the revision date on a form in a given target")]
        string SetRevisionDate(string target, int number, DateTime revised, string hash);

        [WebMethod(Documentation = "Change the revision dates on any number of forms in a given target")]
        XElement SetRevisionDates([GetsBig] XElement request, string hash);
    }
}

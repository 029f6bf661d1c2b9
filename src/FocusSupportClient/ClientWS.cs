/*
 * Client-side proxy for the form-support web service. Each synchronous method passes its remote
 * method name and arguments to the inherited CallMethod and converts the result. Each Begin method
 * passes the caller's AsyncScope handler to CallMethodAsync and returns its ReplyHandler.
 * GetFormSet, SetRevisionDate and SetRevisionDates throw NotSupportedException instead of calling
 * the service.
 */
using System;
using System.Xml.Linq;
using MeldeTro;
using CT.Net;
using FocusSupportWS;

namespace FocusSupportClient
{
    public class ClientWS : CTWebClient, IFocusSupportWS
    {
        public ClientWS(string path)
        {
            // The path is joined without adding a separator, so it must end with one: "/app/"
            // gives "/app/focussupport.aspx", while "/app" gives "/appfocussupport.aspx".
            URL = path + "focussupport.aspx";
        }

        public XElement FindForms(XElement criteria)
        {
            // The string names the remote method and must match the interface member name; the as
            // cast yields null rather than throwing when the result is not an XElement.
            return CallMethod("FindForms", criteria) as XElement;
        }

        public ReplyHandler BeginFindForms(AsyncScope<XElement> handler, XElement criteria)
        {
            return CallMethodAsync(handler, "FindForms", criteria);
        }

        public int FormUsage(XElement request)
        {
            // Unlike the as casts elsewhere, this unboxing cast throws if the result is null or
            // not a boxed int.
            return (int)CallMethod("FormUsage", request);
        }

        public ReplyHandler BeginFormUsage(AsyncScope<int> handler, XElement request)
        {
            return CallMethodAsync(handler, "FormUsage", request);
        }

        public XElement FindFocusForms(XElement criteria)
        {
            return CallMethod("FindFocusForms", criteria) as XElement;
        }

        public ReplyHandler BeginFindFocusForms(AsyncScope<XElement> handler, XElement criteria)
        {
            return CallMethodAsync(handler, "FindFocusForms", criteria);
        }

        public XElement GetFormSet(bool includeStartup, string numbers)
        {
            // Only the target-specific GetFormSetForTarget is reachable through this client.
            throw new NotSupportedException();
        }

        public XElement GetFormSetForTarget(string target, bool includeStartup, string numbers)
        {
            return CallMethod("GetFormSetForTarget", target, includeStartup, numbers) as XElement;
        }

        public ReplyHandler BeginGetFormSetForTarget(AsyncScope<XElement> handler,
                                string target, bool includeStartup, string numbers)
        {
            return CallMethodAsync(handler, "GetFormSetForTarget",
                                                    target, includeStartup, numbers);
        }

        public string SetRevisionDate(string target, int number, DateTime revised, string hash)
        {
            throw new NotSupportedException();
        }

        public XElement SetRevisionDates(XElement request, string hash)
        {
            throw new NotSupportedException();
        }
    }
}

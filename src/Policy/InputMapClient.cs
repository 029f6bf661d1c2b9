/*
 * Builds XML bodies for the "setinputmap" operation on the current Target, passes each body to
 * SignRequest, then appends it as text/xml and sends it. AddMapping waits for the reply and
 * returns it, or on failure shows the error and returns its message. AddTreeMapping and
 * SetGMapping report through the after callback: a reply string, or an exception from OnError or
 * from a throwing Fetch. A null callback becomes a no-op. Whether g is an int decides if it is
 * written as the global or the fpo attribute.
 */
using System;
using System.Xml.Linq;
using CT;
using CT.Net;

namespace Policy
{
	public class InputMapClient : RESTHelper
	{
		/// <summary>
		/// Passed to Prepare with each request; InputMappings sets it to its own Target.
		/// </summary>
		public string Target = "loan";

		public InputMapClient()
		{
			BaseAddress = "http://tooltips.example/ToolTipService.svc/";

			authenticationCode = "YOUR_AUTHENTICATION_CODE";
		}

		public string AddMapping(string endswith, string replacewith, int lastver)
		{
			var request = Prepare(Target, "setinputmap");

			// The version sent is one past lastver, e.g. lastver 4 sends ver="5".
			var putdata = new XElement("inputmap",
				new XAttribute("ver", lastver + 1),
				new XAttribute("endswith", endswith),
				new XAttribute("replacewith", replacewith)).ToString();

			SignRequest(request, putdata);

			request.AppendData(putdata, "text/xml");

			Exception ex = null;
			var res = request.Fetch(out ex);
			if (ex == null)
				return res;

			ErrorManagement.DoMessageNotification("Error adding input mapping: " + ex.Message);
			// On failure the caller gets the exception message in place of the response text.
			return ex.Message;
		}

		public void AddTreeMapping(
			object g, XElement val,
			int ver, string by, Action<object> after)
		{
			if (after == null)
				after = ign => { };
			var request = Prepare(Target, "setinputmap");

			// A supplied element is renamed and given attributes in place, so the caller's own
			// element changes too.
			if (val == null)
				val = new XElement("treemap");
			else
				val.Name = XName.Get("treemap");

			val.SetAttributeValue("ver", ver);
			// Local time in the sortable "s" pattern, yyyy-MM-ddTHH:mm:ss.
			val.SetAttributeValue("mod", DateTime.Now.ToLocalTime().ToString("s"));
			val.SetAttributeValue("modby", by);
			// Setting an attribute to null removes it, so exactly one of global or fpo remains,
			// even on a reused element.
			if (g is int)
			{
				val.SetAttributeValue("global", g);
				val.SetAttributeValue("fpo", null);
			}
			else
			{
				val.SetAttributeValue("fpo", g);
				val.SetAttributeValue("global", null);
			}

			var putdata = val.ToString();

			SignRequest(request, putdata);

			request.AppendData(putdata, "text/xml");

			// Errors and successful replies reach the same callback, so after must check the
			// object's type.
			request.OnError =
					exx =>
					after(exx);

			try
			{
				request.Fetch(str => after(str));
			}
			catch (Exception e)
			{
				after(e);
				return;
			}
		}

		public void SetGMapping(object g, string val, int ver, Action<object> after)
		{
			if (after == null)
				after = ign => { };
			var request = Prepare(Target, "setinputmap");

			// A null val is sent as an empty blockname, and ver is sent as given, not incremented.
			var data = new XElement("inputmap", new XAttribute("ver", ver), new XAttribute("blockname", val ?? string.Empty));
			if (g is int)
				data.SetAttributeValue("global", g);
			else
				data.SetAttributeValue("fpo", g);

			var putdata = data.ToString();

			SignRequest(request, putdata);

			request.AppendData(putdata, "text/xml");

			request.OnError =
				exx =>
				after(exx);

			try
			{
				request.Fetch( str => after(str) );
			}
			catch (Exception e)
			{
				after(e);
				return;
			}
		}
	}


}

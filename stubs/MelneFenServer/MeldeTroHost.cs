// Part of the local replacement server: the page that MeldeTro's server half needs around it.
// ReflectionData.Examine turns the contract into Handlers (the contract's attributes decide how
// each argument is read: HandlerArg from query, form body or CT-PARAM- header); each Handler is
// bound to the service object's method of the same name and run through CallThrough
// (AuthenticatedHandler checks user and password first). method=meta answers the documentation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;

using MeldeTro;

namespace MelneFenServer
{
	public class MeldeTroHost
	{
		readonly Dictionary<string, Handler> handlers;

		/// <summary>more: further contracts the same service answers on this page.</summary>
		public MeldeTroHost(Type contract, object service, params Type[] more)
		{
			handlers = new[] { contract }.Concat(more).SelectMany(c => ReflectionData.Examine(c, service)).ToDictionary(h => h.name);
			foreach (Handler h in handlers.Values)
			{
				var m = service.GetType().GetMethod(h.name);
				if (m != null) h.SetImplementation(m, service);
				else h.Call = a => new ServiceException(h.name + " is not offered by the local server");
			}
		}

		public Reply Handle(Request r)
		{
			var query = HttpUtility.ParseQueryString(r.Query);
			var body = new Dictionary<string, object>();
			if ((r.Headers["Content-Type"] ?? string.Empty).StartsWith("application/x-www-form-urlencoded"))
			{
				string text = Encoding.UTF8.GetString(r.Body);
				int eq = text.IndexOf('=');
				// the hand posts (data=, changeto=, request=) send "name=" and the XML as it is, unescaped: the field is the rest of the body
				if (eq > 0 && text.Substring(eq + 1).StartsWith("<")) body[text.Substring(0, eq)] = text.Substring(eq + 1);
				else { var form = HttpUtility.ParseQueryString(text); foreach (string k in form.AllKeys.Where(k => k != null)) body[k] = form[k]; }
			}
			if (r.Secure) body["request_protocol"] = "secure";
			string method = query["method"] ?? body.Where(kv => kv.Key == "method").Select(kv => kv.Value as string).FirstOrDefault();
			if (method == "meta")
				return Reply.Text(new XElement("methods", handlers.Values.Select(h => h.itsxdoc())).ToString(), "text/xml; charset=utf-8");
			Handler handler;
			if (method == null || !handlers.TryGetValue(method, out handler))
				return Reply.Error(new ServiceException("Unknown method: " + method), 404);
			if (handler.SecureTransport && !r.Secure)
				return Reply.Error(new ServiceException(method + " requires secure transport"), 403);
			var args = new Dictionary<string, object>();
			try
			{
				foreach (HandlerArg a in handler.myargs.Values)
					args[a.name] = a.Get(query, body, r.Headers);
			}
			catch (Exception ex) { return Reply.Error(ex, 400); }
			object res = handler.CallThrough(args);
			if (res is Exception) return Reply.Error((Exception)res);
			if (res is XElement) return Reply.Text(((XElement)res).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
			if (res is byte[]) return new Reply { Type = "application/octet-stream", Body = (byte[])res };
			if (res is WebAttachment) return new Reply { Type = ((WebAttachment)res).MIME ?? "application/octet-stream", Body = ((WebAttachment)res).bray };
			return Reply.Text(Convert.ToString(res, System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}

using System;
using System.Linq;
using System.Text;
using CT.Net;
using System.Xml.Linq;
using System.Xml;
using CT;
using System.IO;



namespace BriveRex
{
	public class CIFClient : RESTHelper
	{
		public CIFClient()
		{
			BaseAddress = "https://cif-service.example/ToolTipService.svc/cif/";
			signaturelabel = "auth";
			authenticationCode = "AUTH_CODE_PLACEHOLDER";
		}
		public XElement Lookup(string company, string key)
		{
			var mgr = Prepare("lookup", company, key);
			base.SignRequest(mgr, company + key);
			// Next we want to push our private (and otherwise unknown) key, sent over the TLS connection only, so it can be used to encrypt the response.
			// We send the decoder, invoker will do the encoding lookup core service will do the same before encrypting.
			string priv = getkeycode();
			mgr.SetParam("priv", priv);
			return ProcessReply(mgr.FetchOrThrow(), priv);
		}
		public void LookupAsync(Action<XElement> cb, string company, string key)
		{
			if (cb == null) return;
			var mgr = Prepare("lookup", company, key);
			base.SignRequest(mgr, company + key);
			// Next we want to push our private (and otherwise unknown) key, sent over the TLS connection only, so it can be used to encrypt the response.
			// We send the decoder, invoker will do the encoding lookup core service will do the same before encrypting.
			string priv = getkeycode();
			mgr.SetParam("priv", priv);
			mgr.OnError = exx =>
				{
					if (exx is CT.Net.CancelException)
					{
						cb(new XElement("cancelled"));
					}
					else
						cb(new XElement("exception", exx.Message));
				};
			mgr.Fetch(str=>cb(ProcessReply(str, priv)));
		}
		private XElement ProcessReply(string reply, string privatekey)
		{
			try
			{
				XElement ret = XElement.Parse(reply);
				if (ret.Name.LocalName != "s") return ret;
				// Needs conversion;  A new private key will be explcitly included in the output (encrypted with the old one).
				string core = ret.Value;
				byte[] raw = Convert.FromBase64String(core);
				raw = Privatize(privatekey, raw, false);

				using (MemoryStream ms = new MemoryStream(raw))
				{
					using (StreamReader sr = new StreamReader(ms, Encoding.UTF8, true))
					{
						return XElement.Load(sr);
					}
				}
			}
			catch (Exception exx)
			{
				return new XElement("exception", "Error processing reply: " + exx.Message);
			}
		}
		public string UpdateCIF(string company, XElement core)
		{
			byte[] raw = Encoding.ASCII.GetBytes(core.ToString());
			// Write out the new private key, so it can be used to encrypt the response.
			// We send the decoder, invoker will do the encoding lookup core service will do the same before encrypting.
			string priv = getkeycode();
			raw = Privatize(priv, raw, true);
			core = new XElement("s", Convert.ToBase64String(raw));
			core.SetAttributeValue("priv", priv);
			// CIF should store the attachment (or at least append it to the log)
			string xmlText = core.ToString();
			var mgr = Prepare("update", company);
			base.SignRequest(mgr, company + xmlText);
			mgr.AppendData(xmlText, "text/xml");
			Exception exx = null;
			string reply = mgr.Fetch(ref exx);
			String result = Deserialize(reply);
			if (result == "OK") return null;
			if (string.IsNullOrEmpty(result)) return "Unknown Error in CIF update";
			return result;
		}
		private static String Deserialize(String reply)
		{
			reply = reply ?? string.Empty;
			if (reply.Length == 0) return reply;
			try
			{
				XElement retXel = XElement.Parse(reply);
				if (retXel.Name.LocalName == "string")
				{
					return retXel.Value;
				}
			}
			catch (XmlException)
			{
				// Not an error, just a bad body
			}
			catch (Exception xlast)
			{
				return xlast.Message;
			}
			return reply;
		}
		public string UpdateCIF(String company, String key, String attrib, Object val, bool async)
		{
			if (val == null) val = String.Empty;
			else if (val is DateTime) val = ((DateTime)val).ToString("u");
			XElement core = new XElement("cif", new XAttribute("key", key), new XAttribute(attrib, val));
			if (async) return UpdateCIFAsync(company, core);
			return UpdateCIF(company, core);
		}

		public string UpdateCIFAsync(string company, XElement core)
		{
			byte[] raw = Encoding.ASCII.GetBytes(core.ToString());
			// Write out the new private key, so it can be used to encrypt the response.
			// We send the decoder, invoker will do the encoding lookup core service will do the same before encrypting.
			string priv = getkeycode();
			raw = Privatize(priv, raw, true);
			core = new XElement("s", Convert.ToBase64String(raw));
			core.SetAttributeValue("priv", priv);
			// CIF should store the attachment (or at least append it to the log)
			string xmlText = core.ToString();
			var mgr = Prepare("update", company);
			base.SignRequest(mgr, company+xmlText);
			mgr.AppendData(xmlText, "text/xml");
			mgr.OnError = exx=>ErrorManagement.WriteToLog("Unable to update CIF data: " + exx.Message + "\r\n");
			mgr.Fetch(str =>
				{
					String result = Deserialize(str);
					if (result == "OK") return;
					if (string.IsNullOrEmpty(result)) return;
					ErrorManagement.WriteToLog("CIF update completed: " + result + "\r\n");
				});
			return null;
		}
	}
}

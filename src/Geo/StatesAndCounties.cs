/*
 * Loads state abbreviations, full names and county lists from a static XML resource and publishes
 * them through two pull fields that start out empty. The constructor starts the fetch at once.
 * OnXmlData builds new dictionaries and sets them only after they are complete.
 */
using System;
using CT;
using CT.Net;
using CommonExtensions;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace Geo
{
	public class StatesAndCounties
	{
		public PullField<Dictionary<string, string>> pullf_statefull = new PullField<Dictionary<string, string>>(new Dictionary<string, string>()) { MainThreadNotify = MarkDirty.DoSynchronous };
		public PullField<Dictionary<string, List<string>>> pullf_statecounties = new PullField<Dictionary<string, List<string>>>(new Dictionary<string, List<string>>()) { MainThreadNotify = MarkDirty.DoSynchronous };
		string url;
		public StatesAndCounties()
		{
			url = null;
			var wm = new WebManager("looking up counties/states") { RetryCount = 2, OnError = LogError };
			// url is kept so that LogError can name the resource that failed.
			wm.Url = url = Values.StaticResource(null, "resource/counties.xml");
			wm.FetchXml(OnXmlData);
		}

		private void LogError(Exception ex)
		{
			ErrorManagement.DoMessageNotification("Unable to look up " + url + ": " + ex.Message);
		}

		private void OnXmlData(XElement all)
		{
			var sf = new Dictionary<string, string>();
			var cs = new Dictionary<string, List<string>>();
			foreach (XElement sel in all.Elements("state"))
			{
				string sa = sel.AttributeVal("abbrev");
				if (string.IsNullOrEmpty(sa))
					continue;
				string sn = sel.AttributeVal("full");
				if (!string.IsNullOrEmpty(sn))
				{
					sf[sa] = sn;
					// Both directions are stored. A full name that matches another state's
					// abbreviation overwrites that entry.
					sf[sn] = sa;
				}
				List<string> cl = sel.Elements("c").Select(c => c.Value).ToList();
				// A state with no <c> children is left out of the county map but stays in the name
				// map.
				if (!cl.Any())
					continue;
				cs[sa] = cl;
			}
			pullf_statecounties.Set(cs);
			pullf_statefull.Set(sf);
		}
	}
}

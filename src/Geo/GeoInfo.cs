/*
 * Provides state, county and city lookups. State and county data come from one StatesAndCounties
 * instance kept in the in-process repository under "StatesAndCounties". City lists live in a
 * static map that is filled asynchronously for one target/company pair at a time. InitCompany
 * records the pair, cancels any earlier request and starts a new one. OnCityInfo and the error
 * handler act only while their pair still matches the recorded one, so late replies are dropped.
 * state_cities is both the city map and the lock that guards it and the recorded pair.
 */
using System;
using CT;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using CT.Net;
using MeldeTro;
using BriveRex;

namespace Geo
{
	public static class GeoInfo
	{
		public static StatesAndCounties SnC(IHandle h)
		{
			return Repository.InProcess.GetOrCreate(h, "StatesAndCounties", () => new Geo.StatesAndCounties());
		}
		public static List<string> GetStates(IHandle h)
		{
			// A missing instance or missing data gives an empty list, never null.
			var snc = SnC(h);
			if (snc == null)
				return new List<string>();
			var cs = snc.pullf_statecounties.Get(h);
			if (cs == null)
				return new List<string>();
			// Keys are state abbreviations, and only states that have at least one county appear.
			return cs.Keys.ToList();
		}
		public static string GetFullStateName(IHandle h, string abbrev)
		{
			if (abbrev == null) return null;
			var d = SnC(h).pullf_statefull.Get(h);
			string s;
			// statefull is keyed both ways, so "TX" gives "Texas" and "Texas" gives "TX".
			if (!d.TryGetValue(abbrev, out s))
				s = null;
			return s;
		}

		public static List<string> CountiesFor(IHandle h, string state)
		{
			if (state == null)
				return new List<string>();
			var scs = SnC(h).pullf_statecounties.Get(h);
			List<string> cs;
			// A state that is not listed returns null, but a null state returns an empty list.
			if (!scs.TryGetValue(state, out cs))
				cs = null;
			return cs;
		}

		/// <summary>
		/// Entirely cached locally in the client -- so fast.
		/// </summary>
		public static List<string> StatesWithCounty(IHandle h, string county)
		{
			if (string.IsNullOrEmpty(county))
				return new List<string>();
			var scs = SnC(h).pullf_statecounties.Get(h);
			// Scans every state, and county matching is exact and case-sensitive.
			return scs.Where(kv => kv.Value.Contains(county)).Select(kv => kv.Key).ToList();
		}

		/// <summary>
		/// Expects &lt;c v="STATE"&gt;&lt;v&gt;city&lt;/v&gt;…&lt;/c&gt;. Entries with an empty or
		/// missing v are skipped, empty city values are dropped, and a repeated state overwrites
		/// the earlier one.
		/// </summary>
		public static void OnCityInfo(XElement all, string targ, string c)
		{
			inprogress = null;
			lock (state_cities)
			{
				// Drops a reply for a pair that InitCompany has since replaced or cleared.
				if (targ != lastvalidtarg || c != lastvalidcompany)
					return;
				state_cities.Clear();
				var cs = all.Elements("c").Where(ct => ct.Attribute("v") != null && !string.IsNullOrEmpty(ct.Attribute("v").Value)).ToList();
				foreach (var co in cs)
				{
					var s = co.Attribute("v").Value;
					var cis = co.Elements("v").Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => v.Value).ToList();
					state_cities[s] = cis;
				}
			}
		}

		public static bool BadCompany(string c)
		{
			if (string.IsNullOrWhiteSpace(c)) return true;
			if (c.IndexOfAny(new char[] { ' ', '\'', '"', ',' }) >= 0) // no spaces or ' or " or , in our company
				return true;
			return false;
		}

		public static bool BadTarget(string targ)
		{
			if (string.IsNullOrWhiteSpace(targ)) return true;
			// Unlike a company, a target may contain spaces and commas.
			if (targ.IndexOfAny(new char[] { '\'', '"' }) >= 0)
				return true;
			return false;
		}

		static ReplyHandler inprogress = null;

		public static void InitCompany(string targ, string c)
		{
			lock (state_cities)
			{
				// Invalid input clears the recorded pair, so any reply still pending is ignored
				// when it arrives.
				if (BadCompany(c) || BadTarget(targ))
				{
					lastvalidcompany = null;
					lastvalidtarg = null;
					state_cities.Clear();
					return;
				}
				// Calling again with the same pair keeps the cached cities and sends no request.
				if (c == lastvalidcompany && targ == lastvalidtarg)
					return; // already initialized for this company/target

				lastvalidcompany = c;
				lastvalidtarg = targ;
			}
			if (inprogress != null)
			{
				// The cancelled request's OnException sees a CancelException and returns without
				// clearing the cache.
				inprogress.Cancel();
				inprogress = null;
			}
			var icsr = new DataHClient();
			inprogress = icsr.BeginCorrelate(new AsyncScope<XElement>(xx => OnCityInfo(xx, targ, c))
			{
				OnException = Exception =>
				{
					inprogress = null;
					if (Exception is CT.Net.CancelException) return;
					lock (state_cities)
					{
						// Only a failure for the current pair clears the cache and is logged.
						if (targ != lastvalidtarg || c != lastvalidcompany)
							return;
						state_cities.Clear();
					}
					ErrorManagement.WriteToLog("ERROR processing city/state correlation for target " + targ + ", company " + c + "\r\n");
					ErrorManagement.ReportException(Exception);
				}
			},
				   targ, c, "/CT20", "/CT19");
		}
		private static Dictionary<string, List<string>> state_cities = new Dictionary<string, List<string>>();
		static string lastvalidtarg = null;
		static string lastvalidcompany = null;

		public static List<string> CitiesFor(string state)
		{
			List<string> cl = new List<string>();
			if (state == null) return cl;
			lock (state_cities)
			{
				// Returns the stored list itself, so changes made by the caller change the cache.
				// An unknown state gets a fresh empty list.
				if (!state_cities.TryGetValue(state, out cl))
					cl = new List<string>();
			}
			return cl;
		}
		/// <summary>
		/// Return true if the city was new
		/// </summary>
		public static bool AddCity(string state, string city)
		{
			// The state must exist in the county data and the city must be non-empty. The
			// duplicate check is case-sensitive, so calling AddCity("TX","Austin") twice returns
			// true and then false.
			if (string.IsNullOrEmpty(state)) return false;
			var scs = SnC(null).pullf_statecounties.Get();
			if (!scs.ContainsKey(state)) return false;
			if (string.IsNullOrEmpty(city)) return false;
			lock (state_cities)
			{
				List<string> l;
				if (!state_cities.TryGetValue(state, out l))
				{
					l = new List<string>();
					state_cities[state] = l;
				}
				if (l.Contains(city))
					return false;
				l.Add(city);
				return true;
			}
		}
	}
}

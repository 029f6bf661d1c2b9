/*
 * Answers business-day questions for a company from a downloaded calendar held as one bit per day.
 * Manager keeps a CliBits per company in the in-process repository. CliBits fetches the calendar
 * over the web, reloads it on a pub/sub notification for that company, and fires its one-shot
 * event when a result or error arrives. CompanyCalendar finds the company through a callback and
 * asks Manager, falling back to NoCalendar when the answer is not of the expected type.
 */
using System;
using System.Collections;
using CT;
using BriveRex;
using BizDaysNS;
using CommonExtensions; // Use the static extension classes


namespace BizDays
{
	public static class Manager
	{
		/// <summary>
		/// Cached under "bizcalendar." plus the company name; the handle is passed to the CliBits
		/// constructor, which registers it on the load event.
		/// </summary>
		private static BitInfo GetBits(IHandle cb, string company)
		{
			if (string.IsNullOrEmpty(company)) return null;
			return Repository.InProcess.GetOrCreate<CliBits>(cb, "bizcalendar." + company, () => new CliBits(cb, company));
		}

		public static object BusinessDaysBetween(IHandle retry, string company, DateTime a, DateTime b)
		{
			if (string.IsNullOrEmpty(company)) return retry.Indet<object>(new Exception("No business calendar - unknown company"));
			var cb = GetBits(retry, company);
			if (cb == null) return retry.Indet<object>(null);
			// The query still runs on whatever bits are present; marking the handle indeterminate
			// flags that the calendar is still loading.
			if (!cb.Loaded && retry!=null) retry.Indeterminate = true;
			return cb.DaysBetween(a, b);
		}
		public static object BusinessDayAfter(IHandle retry, string c, DateTime dm, int days)
		{
			if (string.IsNullOrEmpty(c)) return retry.Indet<object>(new Exception("No business calendar - unknown company"));
			var cb = GetBits(retry, c);
			if (cb == null) return retry.Indet<object>(null);
			if (!cb.Loaded && retry != null) retry.Indeterminate = true;
			// A negative count goes backwards, so -3 calls DaysEarlier(dm, 3); zero returns the
			// first business day on or after dm.
			if (days < 0)
				return cb.DaysEarlier(dm, 0 - days);
			return cb.DaysLater(dm, days);
		}
		public static object IsBusinessDay(IHandle retry, string c, DateTime d)
		{
			if (string.IsNullOrEmpty(c)) return retry.Indet<object>(new Exception("No business calendar - unknown company"));
			var cb = GetBits(retry, c);
			if (cb == null) return retry.Indet<object>(null);
			if (!cb.Loaded && retry != null) retry.Indeterminate = true;
			return cb.IsBusinessDay(d);
		}

		public class CliBits : BitInfo, IRestartableResource
		{
			private string company;
			public OneShotEvent ev = new OneShotEvent();
			public CliBits(IHandle whenloaded, string c)
			{
				company = c;
				ev.Add(whenloaded);
				Restart();
				var pubsub = Repository.InProcess.Get<IPubSub>("IPubSub");
				// Any message on the company's bizdays channel triggers a reload through OnPubSub.
				if (pubsub != null)
					pubsub.Subscribe<string>("dh#loan#" + company + ".bizdays", OnPubSub);
			}

			private void OnPubSub(string recvd, string channel, long tmstamp)
			{
				Loaded = false; // restart the query
				ErrorManagement.WriteToLog("$$$$$ notified of business days policy change, company " + company + ". Reloading...$$$$$\r\n");
				Restart();
			}

			public string Source => Values.PublicWebCall("datahws2.aspx") + "{ target:loan, company:" + company + ".bizdays }";

			/// <summary>
			/// Both the error and the success callback go to ActOnResult; until it runs, Loaded
			/// stays false while the previous fields remain in place.
			/// </summary>
			public bool Restart()
			{
				Loaded = false;
				var wm = new CT.Net.WebManager("Looking up business calendar")
				{
					Url = Values.PublicWebCall("datahws2.aspx"),
					RetryCount = 1,
				};
				wm.SetParam("method", "GetScopedData");
				wm.SetParam("target", "loan");
				wm.SetParam("company", company + ".bizdays");
				wm.OnError = err => ActOnResult(err);
				wm.Fetch(str => ActOnResult(str));
				return true;
			}

			public bool Refresh(string subcomponent)
			{
				return false;
			}

			public string InspectItem(string subcomponent)
			{
				return "No subitems available";
			}

			public string Inspect()
			{
				return "Not inspectable";
			}

			/// <summary>
			/// A null result only sets Loaded, without firing the event. A stored exception is
			/// returned first by every BitInfo query, so any earlier bits are ignored while it is
			/// set.
			/// </summary>
			private void ActOnResult(object obj)
			{
				if (obj == null) Loaded = true;
				else if (obj is Exception)
				{
					failed = obj as Exception;
					Loaded = true;
					ev.Fire();
				}
				else if (obj is string)
				{
					DateTime st;
					DateTime en;
					BitArray bb = null;
					Exception err = null;
					try
					{
						var ore = System.Xml.Linq.XElement.Parse(obj as string);
						// The reply is an XML element with start and end attributes and base64
						// text holding the day bits; a missing date or bad XML leaves bits null,
						// both dates at MinValue and the error recorded.
						if (!DateTime.TryParse(ore.AttributeVal("start"), out st)) { err = new Exception("no start date"); st = en = DateTime.MinValue; }
						else if (!DateTime.TryParse(ore.AttributeVal("end"), out en)) { err = new Exception("no end date"); st = en = DateTime.MinValue; }
						else bb = new BitArray(Convert.FromBase64String(ore.Value));
					}
					catch (Exception ex)
					{
						err = ex;
						st = en = DateTime.MinValue;
					}
					// A successful reload clears any earlier failure here, before Loaded is set
					// and the event fires.
					start = st; end = en; failed = err; mybits = bb;
					Loaded = true;
					ev.Fire();
				}
			}
		}
	}

	/// <summary>
	/// The company is resolved once and cached; any result that is not the expected type, such as a
	/// returned exception, falls back to NoCalendar, or to true in IsBizDay.
	/// </summary>
	public class CompanyCalendar : IBizCalendar
	{
		string company = null;
		Func<Action, string> getcompany = null;

		public CompanyCalendar(Func<Action, string> igetcompany)
		{
			getcompany = igetcompany;
		}

		/// <summary>
		/// Tries the handle's FastChanged, Changed and Ready callbacks in that order and keeps the
		/// first non-empty name getcompany returns; a null handle calls getcompany with null.
		/// </summary>
		internal bool GetCompany(IHandle a)
		{
			if (!string.IsNullOrEmpty(company)) return true;
			if (getcompany == null) return false;
			if (a == null)
				company = getcompany(null); // assume it is always available, immediately
			else
			{
				// Use the first component that is loaded. We don't want to invoke any of these callbacks later when the bit array is available.
				if (a.FastChanged != null) company = getcompany(a.FastChanged);
				if (string.IsNullOrEmpty(company))
				{
					if (a.Changed != null) company = getcompany(a.Changed);
				}
				if (string.IsNullOrEmpty(company))
				{
					if (a.Ready != null) company = getcompany(a.Ready);
				}
			}
			// One we have found a callback with data, we return... it doesn't matter if subsequence components in the list fail
			if (string.IsNullOrEmpty(company)) return a.Indet<bool>(false);
			return true;
		}

		public DateTime AddBizDays(IHandle onch, DateTime a, int days)
		{
			if (GetCompany(onch))
			{
				var r = BizDays.Manager.BusinessDayAfter(onch, company, a, days);
				if (r != null && r is DateTime) return (DateTime)r;
			}
			return NoCalendar.Calendar.AddBizDays(null, a, days);
		}

		public int BizDaysBetween(IHandle onch, DateTime a, DateTime b)
		{
			if (GetCompany(onch))
			{
				var r = BizDays.Manager.BusinessDaysBetween(onch, company, a, b);
				if (r != null && r is int) return (int)r;
			}
			return NoCalendar.Calendar.BizDaysBetween(null, a, b);
		}

		public bool IsBizDay(IHandle onch, DateTime d)
		{
			if (GetCompany(onch))
			{
				var r = BizDays.Manager.IsBusinessDay(onch, company, d);
				if (r != null && r is bool) return (bool)r;
			}
			return true;
		}
	}
}

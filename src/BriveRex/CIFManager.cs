/*
 * Copies data from a central information lookup into fields of a data provider, and pushes field
 * edits back to that service. ExecuteLookup keeps only valid bindings whose target symbols can be
 * edited, then either clears those fields (empty key) or starts a LookupJob. LookupJob checks the
 * IsEmployee value, gets the company, and calls CIFClient.LookupAsync. Each branch of its callback
 * ends with KillJob. ExtractBySource resolves slash-separated source paths by following key
 * attributes across the returned XML, and CIFUpdateRule sends asynchronous updates only for
 * employee or developer sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Xml.Linq;
using CTData;


namespace BriveRex
{
	public static class CIFManager
	{
		public static String join(String a, String b)
		{
			if (string.IsNullOrEmpty(a)) return b; else return a + '/' + b;
		}
		/// <summary>
		/// Returns null for an empty date or one whose year is at or below the minimum year, so
		/// placeholder dates clear the field instead of being stored.
		/// </summary>
		private static String ctdate(string date)
		{
			if (string.IsNullOrEmpty(date)) return null;
			DateTime dt = Policy.Cast.ToDate(date);
			if (dt.Year <= DataStandards.MinimumYear) return null;
			return dt.ToString(DataStandards.NineAMFormat);
		}
		/// <summary>
		/// With a null record, ExtractBySource yields null for every binding, so each bound field
		/// is set to null; ExecuteLookup relies on this to clear fields.
		/// </summary>
		public static void ApplyRecord(XElement record, CTDataProviderBase x, string keypath, List<CIFBinding> bindings)
		{
			foreach (var b in bindings)
			{
				string value = ExtractBySource(record, b.Source);
				if (x.SymbolFor(b.Target).isdate)
				{
					value = ctdate(value);
				}
				string actualfield = join(keypath, b.Target);
				x.SetValueOf(actualfield, value, SetFlags.Quiet);
			}
		}
		public static void LogSS(string s)
		{
			ErrorManagement.WriteToLog("SSNumber: " + s + "\r\n");
		}

		/// <summary>
		/// When dispatching is possible, the call is re-posted to the main thread before any
		/// notification is touched. A null argument ends the timed notification, an Exception ends
		/// it and shows its message, and anything else is shown as a timed notification.
		/// </summary>
		public static void LookupMsg(object s)
		{
			if (CT.TrackedJob.CanDispatch)
			{
				if (!TrackedJob.IsInMainThread())
				{
					TrackedJob.InMainThread(() => LookupMsg(s));
					return;
				}
			}
			if (s == null) ErrorManagement.EndTimedNotification();
			else if (s is Exception)
			{
				ErrorManagement.EndTimedNotification();
				ErrorManagement.DoMessageNotification((s as Exception).Message);
			}
			else
				ErrorManagement.DoTimedNotification(s.ToString(), 10);
		}
		public static void ExecuteLookup(string key, CTDataProviderBase x, string keypath, List<CIFBinding> bindings)
		{
			if (x == null || bindings == null || !bindings.Any()) return;
			// Where().ToList() builds a new list, so the RemoveAll below never alters the caller's
			// list.
			bindings = bindings.Where(b => b.Valid).ToList();
			bindings.RemoveAll(b =>
			{
				ISymbol sym = x.SymbolFor(b.Target);
				return sym == null || !sym.CanEdit;
			});
			if (!bindings.Any())
			{
				LogSS("new SS# " + (key ?? string.Empty) + ": no CIF elements have editable symbols.");
			}
			else if (string.IsNullOrEmpty(key))
			{
				LookupMsg("Clearing fields associated with Centeral Information lookup...");
				try
				{
					ApplyRecord(null, x, keypath, bindings);
				}
				finally
				{
					LookupMsg(null);
				}
			}
			else
			{
				LookupJob job = new LookupJob { bindings = bindings, x = x, keypath = keypath, key = key };
				job.Go();
			}
		}
		public class LookupJob
		{
			public CTDataProviderBase x;
			public string keypath;
			public List<CIFBinding> bindings;
			public string key;
			private void KillJob()
			{
				x = null;
				bindings = null;
				keypath = null;
				cli = null;
			}
			private CIFClient cli = null;
			public void Go()
			{
				if (x == null) return;
				// A non-null client means a lookup has already been started, so repeated calls to
				// Go do not send a second request.
				if (cli != null) return;
				// The handle wraps Go itself; if IsEmployee is not yet determinate, Go returns
				// without KillJob, so the job stays usable for a later call.
				Handle cb = new Handle(Go);
				// First we need to see if this is allowed at all
				{ // IsEmployee
					{
						string yesno = Policy.Cast.ToString(x.GetValueOf(cb, "presentationDS:IsEmployee"));
						if (cb.Indeterminate) { return; }
						if (yesno != "yes")
						{
							KillJob();
							return;
						}
					}
					{
						{ // get company
							string company = x.getcompany(null);
							if (!string.IsNullOrEmpty(company))
							{
								cli = new CIFClient();
								LookupMsg("Please wait while Central Information records are consulted...");
								cli.LookupAsync(xel =>
								{
									if (xel.Name.LocalName == "cancelled")
									{
										LookupMsg(null);
										KillJob();
									}
									else if (xel.Name.LocalName == "exception")
									{
										if (!String.IsNullOrEmpty(xel.Value))
											LookupMsg(new Exception(xel.Value));
										else
											LookupMsg(null);
										KillJob();
									}
									else
									{
										LookupMsg("A matching Central Information record was found. Copying data ...");
										ApplyRecord(xel, x, keypath, bindings);
										LookupMsg(null);
										KillJob();
									}
								}, company, key);
							}
							else // unable to get company; indeterminate return
							{
								LogSS("new SS# " + key + ": unable to retrieve company for CIF lookup.");
								KillJob();
							}
						}
					}
				}
			}
		} // -- class LookupJob

		private static XElement FindRef(XElement within, string key)
		{
			// Climbs to the root so a key reference can match any element in the whole reply, not
			// only descendants of the current one.
			for (; within.Parent != null; within = within.Parent) ;
			return within.DescendantsAndSelf().FirstOrDefault(nd => nd.Attributes("key").Any(aNd => aNd.Value == key));
		}


		/// <summary>
		/// Every part except the last names an attribute whose value is a key to jump to. For
		/// "owner/name", the owner attribute (say "p7") leads to the element with key="p7", and
		/// that element's name attribute is returned. Any missing attribute, empty key or unmatched
		/// key gives null.
		/// </summary>
		public static string ExtractBySource(XElement from, string srcpath)
		{
			if (from == null) return null;
			string[] parts = srcpath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			int stop = parts.Length - 1;
			int x = 0;
			for (; x < stop; x++)
			{
				XAttribute att = from.Attribute(parts[x]);
				if (att == null) return null;
				string value = att.Value;
				if (string.IsNullOrEmpty(value)) return null;
				from = FindRef(from, value);
				if (from == null) return null;
			}
			{
				XAttribute att = from.Attribute(parts[x]);
				if (att == null) return null;
				return att.Value;
			}
		}

		/// <summary>
		/// Use to push updates into the CIF
		/// </summary>
		/// <param name="b"></param>
		/// <param name="field"></param>
		/// <param name="newfieldvalue"></param>
		public static void CIFUpdateRule(CTDataProviderBase b, string field, string newfieldvalue)
		{
			if (b == null || b.Session == null) return;
			if (string.IsNullOrEmpty(field)) return;
			if (string.IsNullOrEmpty(newfieldvalue)) return;
			// First need to know company name.
			string companyname = b.getcompany(null);
			if (string.IsNullOrEmpty(companyname)) return;
			// Next need to know if the session is one of employee or SS supervised.
			{
				RolesPresentation roles = b.Session.Get<RolesPresentation>("RoleCh");
				if (roles == null) return;
				List<RoleCh> chosen = roles.GetChosen(ForceWait.Handle);
				// Updates are sent only if a chosen role is an employee or developer role.
				if (chosen == null || !chosen.Any(r => r.employee || r.IsDeveloper)) return;
			}
			var updates = CIFUpdating.GetImpliedUpdates(b, field);
			if (updates == null || !updates.Any()) return;
			CIFClient cif = new CIFClient();
			foreach (var k in updates)
			{
				// With async set, UpdateCIF returns null at once, and failures are only written to
				// the log.
				cif.UpdateCIF(companyname, k.key, k.fieldname, newfieldvalue, async: true);
			}
		}

	}
}

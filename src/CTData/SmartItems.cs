/*
 * Caches smart data items fetched from a web service and keeps them in step with server-side
 * changes. Single items live in knownsmarties, keyed by their Guid. Per company and schematic
 * lists of shallow records live in bycompanyitems. Lookups return what is cached, register the
 * caller's IHandle on a OneShotEvent and mark the result indeterminate through Indet while a
 * request is outstanding. Replies and errors arrive through ProcessI, ProcessE, OnReplyByCompany
 * and OnErrorByCompany, which fill the caches and fire the events so callers rerun. Local edits
 * are pushed back with a PUT, and pub/sub notifications from other senders patch or evict cached
 * entries.
 */
using CT;
using CT.Net;
using BriveRex;
using CTJSON;
using Deadlock;
using TorraVio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Cache;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace CTData
{
	public static class SmartItems
	{
		/// <summary>
		/// Upper bound that GC trims knownsmarties down to; Dc_OnAltered also passes this same
		/// value as the delay for its deferred update.
		/// </summary>
		const int maxentries = 2000;

		/// <summary>
		/// Registered as a container's "VoidObject" association by MakeSmartItem. Ends the item's
		/// effective period by moving its end date to one day before now. The new date is posted to
		/// the server first, and only then are the local container and the linked shallow record
		/// updated. Failures are returned as Exception objects rather than thrown. The original
		/// item is returned on success and when nothing needs changing.
		/// </summary>
		static object VoidSmartItem(CTDataProviderBase b)
		{
			var guid = GetItemKey(b);
			if (guid.GetValueOrDefault() == Guid.Empty)
			{
				ErrorManagement.WriteToLog("VOIDING smartitem:  key is empty.\r\n");
				return new Exception("VoidSmartItem: Unable to get the item id for smart item.");
			}
			var schematic = GetScheme(b);
			if (schematic.GetValueOrDefault() == Guid.Empty)
			{
				ErrorManagement.WriteToLog("VOIDING smartitem: schematicid not found in container for item " + guid + "\r\n");
				return new Exception("VoidSmartItem: Unable to retrieve schematic id for smart item " + guid + ".");
			}

			// Despite its name this holds the moment one day ago, which becomes the new end date.
			DateTime today = DateTime.Now.AddDays(-1);
			var eff_end = GetSmartEnd(null, b);
			// A missing end date reads as DateTime.MinValue here, so an item without one is
			// treated as already ended and left unchanged.
			if (eff_end.GetValueOrDefault() <= today)
			{
				ErrorManagement.WriteToLog("VOIDING smartitem: container " + guid + ": end date already past (" + today + " )\r\n");
				return b;
			}
			var eff_start = GetSmartBegin(null, b);
			// A missing begin date makes this comparison false, so the end stays at one day ago; a
			// begin of tomorrow moves the end to tomorrow instead.
			if (today < eff_start)
				today = eff_start.Value; // don't make zero-length durarion, that will cause it to be purged from the database.

			// The local end date changes only after the server accepts it, so a failed post leaves
			// the cache matching the server.
			if (!PostChanges(guid.Value, new { guid = guid  , end = today }))
			{
				ErrorManagement.WriteToLog("VOIDING smartitem: container " + guid + ": web call failed.\r\n");
				return new Exception("VoidSmartItem: failed to post new effective end date for smart item " + guid + ".");
			}
			SetSmartEnd(b, today);
			FindSmart(guid.Value)?.UpdateLink();
			return b;
		}

		/// <summary>
		/// Builds a smart item container from the given record, wrapping it when the schematic defines pre-qualified values.
		/// </summary>
		/// <param name="master"></param>
		/// <param name="from"></param>
		/// <returns></returns>
		static CTDataProviderBase MakeSmartItem(CTDataProviderBase master, i from)
		{
			// Turns a shallow record into a live item. The repository builds a container from the
			// record's blob. The container then gets the schematic id, the void handler, the
			// description and the dates as associations, plus a change handler that pushes later
			// edits to the server. The record's begin and end must both have values, since .Value
			// is read on each. When the schematic has pre-qualified values, the main folder is
			// wrapped in a SmartItm so those values override the container's own.
			if (master == null || from == null)
				return null;

			var str = Repository.InProcess.Call<Repository, object, IDataContainer>("BuildSmartContainer", master.Session, from.blob);
			if (str == null)
				return null;
			str.SetAssoc("schematic", from.scheme);
			str.SetAssoc("VoidObject", new Func<CTDataProviderBase, object>(VoidSmartItem));
			SetSmartDescription(str, from.descr);
			SetSmartBegin(str, from.begin.Value);
			SetSmartEnd(str, from.end.Value);
			// Every built container gets this handler, so any alteration queues a deferred
			// UpdateSmartItem.
			str.OnAltered += Dc_OnAltered;

			var intercepts = smartdata.FindSchematicPreQuals(null, master, from.scheme);
			if (intercepts == null) // nothing to override.
				return str.MainFolder;
			return new SmartItm(str.MainFolder, intercepts);
		}

		/// <summary>
		/// Both overloads read the "schematic" association stored by MakeSmartItem and yield null
		/// when the item or its container is missing.
		/// </summary>
		public static Guid? GetScheme(CTDataProviderBase b)
		{
			return GetScheme(b?.MyContainer);
		}

		public static Guid? GetScheme(IDataContainer dc)
		{
			return dc?.Get<Guid>("schematic");
		}
		public static Guid? GetItemKey(CTDataProviderBase b)
		{
			return b?.MyContainer?.GetKey<Guid>();
		}
		/// <summary>
		/// An item counts as smart only when it carries a non-empty schematic id.
		/// </summary>
		public static bool IsSmart(CTDataProviderBase b)
		{
			var sc = GetScheme(b);
			return sc.HasValue && sc.Value != Guid.Empty;
		}
		/// <summary>
		/// Returns the stored description, prefixed with "WRONGTYPE/" when the item's type does not
		/// derive from the item type the schematic allows. The check runs once and its result is
		/// cached on the container as "schematic_TypeCheck", so later calls reuse it. An item with
		/// no schematic, or whose schematic has no item type, is judged the wrong type.
		/// </summary>
		public static string GetSmartDescription(IHandle h, CTDataProviderBase b)
		{
			var dc = b?.MyContainer;
			if (dc == null)
				return null;
			var typecheck = dc.Get<bool?>(h, "schematic_TypeCheck");
			if (!typecheck.HasValue)
			{   // populate it with current information.
				bool ty = false;
				var sci = GetScheme(b);
				if (sci.HasValue)
				{   // is the current item type as defined by the schematic (through it's itemtype)
					// such that our itemtype derrives from the schematic's approved type?
					var smary = smartdata.FindSchematicItemType(b, sci.Value);
					if (smary != null && b.MyType.DerivedFrom(smary))
						ty = true;
				}
				dc.SetAssoc("schematic_TypeCheck", ty);
				typecheck = ty;
			}
			var desc = dc.Get<string>(h, "schematic_Description");
			if (!typecheck.Value)
				desc = "WRONGTYPE/" + desc;
			return desc;
		}

		/// <summary>
		/// This function sets the smart description to the supplisd value.
		/// </summary>
		/// <param name="dc">target container</param>
		/// <param name="descr">proposed new description</param>
		public static void SetSmartDescription(IDataContainer dc, object descr)
		{
			if (dc == null)
				return;
			dc.SetAssoc("schematic_Description", descr);
		}
		/// <summary>
		/// Null or empty descriptions are ignored here, unlike the container overload, which stores
		/// whatever it is given.
		/// </summary>
		public static void SetSmartDescription(CTDataProviderBase b, string descr)
		{
			if (string.IsNullOrEmpty(descr))
				return;
			SetSmartDescription(b?.MyContainer, descr);
		}
		/// <summary>
		/// Reads the association set by MakeSmartItem or the setters below; null results when the
		/// item or its container is missing.
		/// </summary>
		public static DateTime? GetSmartBegin(IHandle h, CTDataProviderBase b)
		{
			return b?.MyContainer?.Get<DateTime>(h, "schematic_Begin");
		}
		public static void SetSmartBegin(IDataContainer dc, DateTime begin)
		{
			if (dc == null)
				return;
			dc.SetAssoc("schematic_Begin", begin);
		}
		public static void SetSmartBegin(CTDataProviderBase b, DateTime begin)
		{
			SetSmartBegin(b?.MyContainer, begin);
		}

		public static DateTime? GetSmartEnd(IHandle h, CTDataProviderBase b)
		{
			return b?.MyContainer?.Get<DateTime>(h, "schematic_End");
		}
		public static void SetSmartEnd(IDataContainer dc, DateTime end)
		{
			if (dc == null)
				return;
			dc.SetAssoc("schematic_End", end);
		}
		public static void SetSmartEnd(CTDataProviderBase b, DateTime end)
		{
			SetSmartEnd(b?.MyContainer, end);
		}

		/// <summary>
		/// Debounces pushes to the server. One Action per container is created on first use and
		/// stored as "schematic_update", so later alterations find the same delegate. While that
		/// delegate is still pending, a further alteration adds nothing; otherwise it is scheduled
		/// with maxentries as the delay. Containers without a schematic are ignored.
		/// </summary>
		private static void Dc_OnAltered(object sender, EventArgs e)
		{
			if (!(sender is IDataContainer dc))
				return;
			var scheme = GetScheme(dc);
			if (!scheme.HasValue || scheme.Value == Guid.Empty)
				return;

			Action goforit = () => UpdateSmartItem(dc);
			var wait = dc.GetOrCreate<Action>("schematic_update", () => goforit);
			if (TrackedJob.IsPending(wait))
				return;

			TrackedJob.RunDelayed(wait, maxentries);
		}
		/// <summary>
		/// Pushes a changed container to the server. The description is recomputed by evaluating
		/// the "smart:" path for the schematic on the main folder, waiting up to four seconds. The
		/// repository serializes the container, and both values go out in one PUT. Only when the
		/// post succeeds is the container marked Accepted and the linked shallow record refreshed;
		/// a failure leaves its modification status unchanged.
		/// </summary>
		static private void UpdateSmartItem(IDataContainer d)
		{
			if (d == null)
				return;
			var guid = d.GetKey<Guid>();
			if (guid == Guid.Empty)
				return;
			var scheme = GetScheme(d);
			if (!scheme.HasValue || scheme.Value == Guid.Empty)
				return;
			var f = d.MainFolder;
			var descr = new SyncEval<object>(ih => f.GetValueOf(ih, "smart:" + scheme)).Provide(TimeSpan.FromSeconds(4));
			var blob = Repository.InProcess.Call<IDataContainer, string>("SerializeSmartContainer", d);
			// The description is stored locally before the post, so it changes even if the post
			// then fails.
			SetSmartDescription(d, descr);
			if (!PostChanges(guid, new { guid = guid, blob = blob, descr = descr }))
				return;
			d.Modifications = ModifyStatus.Accepted;
			FindSmart(guid)?.UpdateLink();
		}

		/// <summary>
		/// Sends one PUT of the serialized changes to the secure smartdata endpoint, tagged with
		/// senderidentity so this process can ignore its own pub/sub notifications. Success needs
		/// both no exception and a reply that parses as an integer. Any other reply is shown to the
		/// user and counts as failure.
		/// </summary>
		static bool PostChanges(Guid g, object changes)
		{
			var wm = new WebManager("Updating smart data entry " + g)
			{
				Url = Values.SecureWebCall("smartdata"),
			};
			wm.SetParam("sender", senderidentity);
			var json = changes.Serialize();
			wm.AppendData(json, "application/json");
			wm.Verb = "PUT";
			Exception ex = null;
			string result = wm.Fetch(ref ex);
			if (ex != null) // possible collision in Uuid already exists., or collision on key+owner+scheme.
			{
				ErrorManagement.ReportException(ex);
				ErrorManagement.DoMessageNotification("Error updating smart data entry\r\nSee Diagnostic Log");
				return false;
			}
			int changed;
			if (!int.TryParse(result, out changed))
			{
				ErrorManagement.DoMessageNotification("Error updating smart data entry\r\n" + result);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Converts a parsed JSON map, or an object[] of maps, into smart item records.
		/// </summary>
		/// <param name="error"></param>
		/// <param name="ray"></param>
		/// <returns></returns>
		private static List<i> ToIList(ref string error, object ray)
		{
			// Accepts a single map or an object[] of maps and returns one record per valid map.
			// Invalid entries are skipped and their messages concatenated into error. For example,
			// two maps where the second lacks "descr" give a one-item list and the error "'descr'
			// missing.". Scheme is optional and becomes Guid.Empty when it is missing, unparsable
			// or empty. The "blob" key must be present, but its value may be null.
			error = null;
			var result = new List<i>();
			if (ray == null)
			{
				error = "No data provided.";
				return result;
			}
			if (!(ray is object[]))
				ray = new object[] { ray };
			// From here an empty string means every entry converted.
			error = "";

			foreach (var item in (object[])ray)
			{
				var m = item as Dictionary<string, object>;
				if (m == null)
				{
					error += "Object not a map(string,object).";
					continue;
				}
				object oguuid;
				Guid? scheme = null;
				if (m.TryGetValue("scheme", out oguuid) && oguuid != null)
				{
					Guid tempo_guid;
					if (Guid.TryParse(oguuid.ToString(), out tempo_guid))
						if (tempo_guid != Guid.Empty)
							scheme = tempo_guid;
				}
				if (!m.TryGetValue("uuid", out oguuid) || oguuid == null)
				{
					error += "'uuid' missing.";
					continue;
				}
				object odescr;
				if (!m.TryGetValue("descr", out odescr) || odescr == null)
				{
					error += "'descr' missing.";
					continue;
				}
				object obegin;
				if (!m.TryGetValue("begin", out obegin) || obegin == null)
				{
					error += "'begin' missing.";
					continue;
				}
				object oend;
				if (!m.TryGetValue("end", out oend) || oend == null)
				{
					error += "'end' missing.";
					continue;
				}
				object oblob;
				if (!m.TryGetValue("blob", out oblob))
				{
					error += "'blob' missing.";
					continue;
				}

				var sguuid = oguuid.ToString();
				var sdescr = odescr.ToString();
				var sbegin = obegin.ToString();
				var send = oend.ToString();
				var sblob = oblob?.ToString();
				// Rejects the entry when any of uuid, descr, begin or end is blank after
				// conversion to text.
				if (!(!string.IsNullOrWhiteSpace(sguuid) && !string.IsNullOrWhiteSpace(sdescr) && !string.IsNullOrWhiteSpace(sbegin)) || string.IsNullOrWhiteSpace(send))
				{
					error += "blank data in one of the required fields.";
					continue;
				}

				Guid uguuid;
				if (!Guid.TryParse(sguuid, out uguuid))
				{
					error += "bad uuid string: " + sguuid + ".";
					continue;
				}
				DateTime begin;
				if (!DateTime.TryParse(sbegin, out begin))
				{
					error += "bad begin date: " + sbegin + ".";
					continue;
				}
				DateTime end;
				if (!DateTime.TryParse(send, out end))
				{
					error += "bad end date: " + send + ".";
					continue;
				}

				result.Add(new i
				{
					descr = sdescr,
					uuid = uguuid,
					begin = begin,
					end = end,
					blob = sblob,
					scheme = scheme.GetValueOrDefault(),
				});
			}

			return result;
		}


		static void fetchSmartItem(CTDataProviderBase master, Guid uuid)
		{
			fetchSmartItems(master, TheOne(uuid));
		}

		/// <summary>
		/// Requests one or more items from the public smartdata endpoint in a single call. One id
		/// uses the "uuid" parameter and several use a comma-joined "uuidlist", both in the
		/// 32-digit "N" format. The reply goes to ProcessI and request errors go to ProcessE. An
		/// exception while setting up the call is also routed to ProcessE, so the waiting cache
		/// entries are told of the failure.
		/// </summary>
		static void fetchSmartItems(CTDataProviderBase master, IEnumerable<Guid> uuids)
		{
			if (master == null || uuids == null || !uuids.Any())
				return;
			var luuids = uuids.ToList();
			var wm = new WebManager("Fetching smart data item(s)")
			{
				Url = Values.PublicWebCall("smartdata"),
				RetryCount = 1,
				CacheLevel = RequestCacheLevel.NoCacheNoStore,
			};
			try
			{
				if (luuids.Count == 1)
					wm.SetParam("uuid", luuids.First().ToString("N"));
				else
					wm.SetParam("uuidlist", string.Join(",", uuids.Select(aa => aa.ToString("N"))));
				wm.SetParam("ignoreDates", "True");
				wm.SetParam("includeAll", "True");
				wm.OnError = (err) => ProcessE(uuids, err);
				wm.Fetch((str) => ProcessI(master, luuids, str));
				return;
			}
			catch (Exception ex)
			{
				ProcessE(uuids, ex);
			}
		}

		/// <summary>
		/// This goes through to the list and fires events for all pending, agregating results.
		/// This function is part of both error and specific record not found error handling
		/// </summary>
		/// <param name="gs"></param>
		/// <param name="ex"></param>
		private static void ProcessE(IEnumerable<Guid> gs, Exception ex)
		{
			// Marks every cached entry in gs as failed with ex and fires all their waitfor events
			// through one combined event. Each waiting caller then reruns once and sees the error;
			// GetSmartItem, for example, rethrows it. Ids not in the cache are skipped, and a null
			// ex does nothing.
			if (ex == null)
				return;

			OneShotEvent cop = new OneShotEvent();
			WithAllSmart(gs, ce =>
			{
				ce.ex = ex;
				cop.Add(ce.waitfor);
			});
			cop.Fire();
			ErrorManagement.WriteToLog("Error processing one or more smartitems:\r\n");
			ErrorManagement.ReportException(ex);
		}

		/// <summary>
		/// Parses a fetch reply and matches it to the requested ids. Unparsable JSON, or a reply
		/// with no usable records, fails every requested id.
		/// </summary>
		private static void ProcessI(CTDataProviderBase master, List<Guid> gs, string ss)
		{
			object res;
			try
			{
				res = ss.Parse();
			}
			catch
			{
				ProcessE(gs, new Exception("Reply not JSON: " + ss));
				return;
			}
			List<i> l = new List<i>();
			try
			{
				string err = null;
				l = ToIList(ref err, res);
				if (!string.IsNullOrWhiteSpace(err))
				{
					ErrorManagement.WriteToLog("Failures during conversion of JSON to smart items: " + err + "\r\n");
				}
			}
			catch (Exception ex)
			{
				ProcessE(gs, ex);
				return;
			}
			if (!l.Any())
			{
				ProcessE(gs, new Exception("Failed to retrieve smartdata object for given smartItem ID(s)."));
				return;
			}
			HashSet<Guid> hash = new HashSet<Guid>(gs);
			// Keeps only records whose uuid was requested and not yet matched, removing each match
			// from the set. Example: requesting A and B and receiving A, A, C keeps only the first
			// A, and B is left in the set as requested but not returned.
			l.RemoveAll(c => !hash.Remove(c.uuid));
			if (hash.Any())
			{
				ProcessE(hash, new Exception("Reply does not contain a match for one or more requested smartItem."));
				gs = gs.Except(hash).ToList();
			}
			// Records whose blob is null or empty cannot be built, so they are failed and dropped.
			var empty = l.Where(io => string.IsNullOrEmpty(io.blob)).Select(c => c.uuid).ToList();
			if (empty.Any())
			{
				ProcessE(empty, new Exception("Reply does not contain valid blob data form one or more smartItem."));
				HashSet<Guid> empthash = new HashSet<Guid>(empty);
				l.RemoveAll(c => empthash.Remove(c.uuid));
			}
			foreach (var item in l)
			{
				try
				{
					// An entry removed by GC or by a modify notification while the request was out
					// is skipped rather than recreated.
					var smarty = FindSmart(item.uuid);
					if (smarty == null) // not present in knownsmarties
						continue;
					// The item is built before the waiters are fired, so callers rerunning on the
					// event find it in place.
					smarty.smarty = MakeSmartItem(master, item);
					smarty.waitfor.Fire();
					smarty.UpdateLink();
				}
				catch (Exception ex)
				{
					ProcessE(TheOne(item.uuid), ex);
				}
			}
		}

		/// <summary>
		/// Trims the cache to maxentries; the nested lock inside GC is re-entrant for the same
		/// thread.
		/// </summary>
		public static void FlushOld()
		{
			lock (knownsmarties)
			{
				GC();
			}
		}


		/// <summary>
		/// Resolves one shallow record from a company lookup to a live item. A cached entry is
		/// linked to the record and returned as it stands, which may still be null while loading. A
		/// new entry is built straight from the record's blob when there is one. Without a blob the
		/// item is fetched by id and the result is marked indeterminate. After a build the record's
		/// blob is cleared, so if the entry is later evicted, the same record leads to a fetch
		/// instead.
		/// </summary>
		private static CTDataProviderBase FillConnect(IHandle h, CTDataProviderBase master, i fromquery)
		{
			if (fromquery == null)
				return null;
			var uuid = fromquery.uuid;
			if (uuid == Guid.Empty)
				return null;

			bool added;
			var smartyentry = FindAddSmart(fromquery.uuid, out added);
			if (!added)
			{
				smartyentry.LinkTo(fromquery);
				smartyentry.waitfor.Add(h);
				return smartyentry.smarty;
			}
			if (string.IsNullOrEmpty(fromquery.blob))
			{
				smartyentry.waitfor.Add(h);
				fetchSmartItem(master, fromquery.uuid);
				return h.Indet(null as CTDataProviderBase);
			}

			try
			{   // convert from neutral to concrete
				smartyentry.smarty = MakeSmartItem(master, fromquery);
				smartyentry.LinkTo(fromquery);
				fromquery.blob = string.Empty;

				// tell them it's done.
				smartyentry.waitfor.Fire();
				return smartyentry.smarty;
			}
			catch (Exception ex)
			{
				ProcessE(TheOne(uuid), ex);
				return null;
			}
		}


		/// <summary>
		/// Runs oneach, under the cache lock, on the entry for each id present, refreshing its
		/// lastaccess first; a null oneach only refreshes the timestamps.
		/// </summary>
		private static void WithAllSmart(IEnumerable<Guid> gees, Action<SmartItemCacheEntry> oneach)
		{   // for bulk updates in response to server events
			if (gees == null)
				return;
			SmartItemCacheEntry f;
			DateTime now = DateTime.Now;
			lock (knownsmarties)
			{
				foreach (var g in gees)
				{
					if (!knownsmarties.TryGetValue(g, out f))
						continue;
					f.lastaccess = now;
					if (oneach == null) // no one wants it, nothing to do
						continue;
					oneach(f);
				}
			}
		}

		/// <summary>
		/// Refreshes lastaccess so GC treats the entry as recently used.
		/// </summary>
		private static SmartItemCacheEntry FindSmart(Guid g)
		{
			lock (knownsmarties)
			{
				SmartItemCacheEntry res;
				if (!knownsmarties.TryGetValue(g, out res))
					return null;
				res.lastaccess = DateTime.Now;
				return res;
			}
		}

		/// <summary>
		/// Returns the entry for g, creating an empty one when absent; added tells the caller it is
		/// the first to ask and so must start the fetch.
		/// </summary>
		private static SmartItemCacheEntry FindAddSmart(Guid g, out bool added)
		{   // minotenence handled by caller
			added = false;
			SmartItemCacheEntry res;
			lock (knownsmarties)
			{
				if (knownsmarties.TryGetValue(g, out res))
				{
					res.lastaccess = DateTime.Now;
				}
				else
				{
					knownsmarties[g] = res = new SmartItemCacheEntry();
					added = true;
				}
			}
			return res;
		}


		/// <summary>
		/// Registers h on the entry's waitfor first, so it is told when data or an error arrives.
		/// Then it returns the built item, rethrows a stored failure, or marks the result
		/// indeterminate. Only the call that created the entry subscribes to notifications and
		/// starts the fetch; later calls wait on the same request. A stored exception is rethrown
		/// on every call until the entry is removed.
		/// </summary>
		public static CTDataProviderBase GetSmartItem(IHandle h, CTDataProviderBase mainfolder, Guid g)
		{
			bool added;
			var smarty = FindAddSmart(g, out added);

			smarty.waitfor.Add(h);
			if (smarty.smarty != null)
				return smarty.smarty;
			if (smarty.ex != null)
				throw smarty.ex;

			if (added)
			{
				SubscribeToSmartDataChanges();
				fetchSmartItem(mainfolder, g);
			}
			return h.Indet(smarty.smarty);
		}



		/// <summary>
		/// Evicts the least recently accessed entries until the count is back to maxentries.
		/// Example: with 2005 entries, the five with the oldest lastaccess are removed.
		/// </summary>
		private static void GC()
		{
			lock (knownsmarties)
			{
				int over = knownsmarties.Count - maxentries;
				if (over > 0)
				{
					// least recently used are at the front
					var dead = knownsmarties.OrderBy(t => t.Value.lastaccess).Select(c => c.Key).Take(over).ToList();
					foreach (var x in dead)
						knownsmarties.Remove(x);
				}
			}
		}

		/// <summary>
		/// Hands the overlay to the repository's "OverlaySmartData" call, passing src first, then
		/// target and the path. A null path becomes empty, and a null target or source returns
		/// false without the call.
		/// </summary>
		public static bool Overlay(CTDataProviderBase target, string onpath, CTDataProviderBase src)
		{
			if (target == null)
				return false;
			if (src == null)
				return false;
			onpath = onpath ?? string.Empty;
			return Repository.InProcess.Call<CTDataProviderBase, CTDataProviderBase, string, bool>("OverlaySmartData", src, target, onpath);
		}

		/// <summary>
		/// Strips surrounding double quotes: a value of abc wrapped in quotes becomes abc.
		/// TrimStart and TrimEnd remove every quote at each end, so a value made only of quote
		/// characters becomes empty.
		/// </summary>
		private static string DeQuote(string s)
		{
			if (s != null && (s.Length >= 2 && s.StartsWith("\"") && s.EndsWith("\"")))
			{
				char dq = '\"';
				return s.TrimStart(dq).TrimEnd(dq);
			}
			return s;
		}

		/// <summary>
		/// Creates a new smart item for a schematic and company. A minimal blob is built in memory
		/// and turned into a live item locally. It is then sent to the server, which must answer
		/// with the same Guid. Only after that is the item cached and appended to any cached
		/// company list. Returns null when master or company is missing, the schematic has no item
		/// type, the local build fails or the server call fails.
		/// </summary>
		public static CTDataProviderBase New(Guid scheme, string company, CTDataProviderBase master)
		{
			if (master == null)
				return null;
			if (string.IsNullOrEmpty(company))
				return null;
			var itr = smartdata.FindSchematicItemType(master, scheme);
			if (itr == null)
			{
				ErrorManagement.DoMessageNotification("Smart Data scheme " + scheme + " is missing a valid itemtype.");
				return null;
			}
			var uuid = Guid.NewGuid();
			// build a container from the general settings.
			var ea = new XElement("cvagent", new XAttribute("uuid", uuid.ToString()));
			var vtyp = (master.MyContainer?.Root?.MyType?.ToString()) ?? "2.CT";
			ea.Add(new XElement("obj", new XAttribute("id", "OB20"), new XAttribute("DD40", vtyp)));
			ea.Add(new XElement("obj", new XAttribute("id", "OB21"), new XAttribute("DD40", itr.ToString())));

			// The dates sit one day inside MinStart and MaxEnd, so they fall strictly within the
			// range that OnSmartDataModify accepts.
			var i = new i
			{
				begin = MinStart.AddDays(1),
				end = MaxEnd.AddDays(-1),
				uuid = uuid,
				scheme = scheme,
				owner = company,
				descr = "New SmartData Entry",
				blob = ea.ToString(),
			};
			var cop = MakeSmartItem(master, i);
			if (cop == null)
				return null;
			var wm = new WebManager("Creating new smart data entry")
			{
				Url = Values.SecureWebCall("smartdata"),
			};
			wm.SetParam("sender", senderidentity);
			var json = i.Serialize();
			wm.AppendData(json, "application/json");
			try
			{   // The server sends the new key, which should match what we sent.
				// Any exception from the call or from the checks below reaches the same catch,
				// which reports it and returns null.
				string test = wm.FetchOrThrow();
				Guid u1 = Guid.Empty;
				if (!Guid.TryParse(test, out u1) && !Guid.TryParse(DeQuote(test), out u1))
				{   // try it both ways, GetVolatile on the server makes the 'quotes' based on type, which doesn't know better for a GUID
					throw new Exception("Error creating a new smart data entry\r\n" + test);
				}
				if (u1 != uuid)
				{
					throw new Exception("Error creating a new smart data entry\r\nThe returned GUID of " + u1 + " is not the same as the requested GUID " + uuid);
				}
			}
			catch (Exception ex) // possible collision in Uuid already exists., or collision on key+owner+scheme.
			{
				ErrorManagement.ReportException(ex);
				ErrorManagement.DoMessageNotification("Error creating a new smart data entry\r\nSee Diagnostic Log");
				return null;
			}

			// it's there, tell our peers, and join ourselves.
			bool added = false;
			var cacheme = FindAddSmart(uuid, out added);
			if (!added) // somebody else joined before we could.
				return cacheme.smarty;  // the one that shares the same network copy.  Useless to have a new one.

			cacheme.smarty = cop;
			cacheme.syncwith = i;
			// add it to the company lookup list, if that list is cached.
			SmartItems.ByCompany cl = new SmartItems.ByCompany(scheme, company);
			cl = Find(cl);
			if (cl == null || cl.items == null) // not looked up yet, nothing to update.
				return cop;

			// The list is copied, extended and swapped in rather than changed in place, so a
			// caller still holding the old list never sees it change.
			var nl = new List<SmartItems.i>(cl.items);
			nl.Add(i);
			cl.items = nl;
			cl.changed.Fire();
			cacheme.waitfor.Fire();
			return cop;
		}

		/// <summary>
		/// Must be called with bycompanyitems locked. An existing entry gets h registered and is
		/// returned. Otherwise a new stored entry with its own changed event is created, but the
		/// key passed in is returned instead. That key's inserted flag is true because its changed
		/// is null, which is how LookupShallow tells which pairs still need a server query.
		/// </summary>
		private static ByCompany FindOrAdd(IHandle h, ByCompany key)
		{
			ByCompany val;
			if (bycompanyitems.TryGetValue(key.Key, out val))
			{
				val.changed.Add(h);
				return val;
			}

			bycompanyitems[key.Key] = val = new ByCompany(key);
			val.changed.Add(h);
			return key;
		}

		private static ByCompany Find(ByCompany key)
		{
			ByCompany val;
			if (bycompanyitems.TryGetValue(key.Key, out val))
				return val;
			return null;
		}

		/// <summary>
		/// Key selector that matches every pair, letting Join in LookupShallow form every scheme
		/// and company combination.
		/// </summary>
		private static bool Always<T>(T item)
		{
			return true;
		}

		/// <summary>
		/// This function returns as many possible matches for the combination of company and list of schemas
		/// The data returned is from the cache, querried at the same time for any missing data.
		/// RULES:
		///   If no company, no schemas, or an empty list or schemas then this function returns 
		///      an empty list.
		///   If a particular comapny/schema tuple has no valid entries then no entries are added
		///      to the return list for that tuple.
		/// </summary>
		/// <param name="cb"></param>
		/// <param name="schemes"></param>
		/// <param name="company"></param>
		/// <param name="validonly"></param>
		/// <returns></returns>
		public static List<i> LookupShallow(IHandle cb, List<Guid> schemes, string company, bool validonly = true)
		{
			// Builds one ByCompany key per scheme for the company, e.g. schemes A and B give keys
			// for (A, company) and (B, company). Newly inserted keys are fetched in one request
			// whose reply goes to OnReplyByCompany. The result holds only lists that have already
			// arrived. It is marked indeterminate while any key was just requested or an earlier
			// request is unanswered, so callers registered on changed rerun and get the fuller
			// list.
			if (string.IsNullOrWhiteSpace(company) || schemes == null || !schemes.Any())
				return new List<i>();

			var bycompanylookups = schemes.Join(new[] { company }, Always<Guid>, Always<string>, (g, s) => new ByCompany(g, s)).ToList();
			lock (bycompanyitems)
			{
				// see if any are present, and make them.
				bycompanylookups = bycompanylookups.Select(me => FindOrAdd(cb, me)).ToList();
			}

			var needlook = bycompanylookups.Where(tf => tf.inserted).ToList();
			if (needlook.Any())
			{
				// New keys are removed here because the stored copies, not these keys, receive the
				// reply.
				bycompanylookups = bycompanylookups.Except(needlook).ToList();
				// now tell the server about what we need
				WebManager wm = new WebManager("Fetching smart data")
				{
					Url = Values.PublicWebCall("smartdata"),
					RetryCount = 1,
					CacheLevel = RequestCacheLevel.NoCacheNoStore,
				};
				wm.OnError = (ee) => OnErrorByCompany(needlook, ee);
				wm.SetParam("schemes", string.Join(",", needlook.Select(aa => aa.schematic.ToString("N"))));
				wm.SetParam("owner", company);
				wm.SetParam("ignoreDates", "True");
				wm.SetParam("includeAll", "True");
				wm.Fetch((ss) => OnReplyByCompany(needlook, ss));
			}
			// tell the caller what we've got from before now.
			var have = bycompanylookups.Where(tf => tf.items != null).ToList();
			// tell the caller to try again later if they've got any pending or still incomplete.
			bool indet = needlook.Any() || have.Count < bycompanylookups.Count;
			var result = have.SelectMany(t => t.items).ToList();
			if (validonly)
			{   // purge out non-effective.
				DateTime now = DateTime.Now;
				// Passing cb to InEffect registers it on each record's range change, so a caller
				// whose filtered result depends on the dates reruns when they move.
				result.RemoveAll(j => !j.InEffect(cb, now));
			}
			if (indet)
				return cb.Indet(result);
			return result;
		}
		public static bool NotNull<T>(T i) where T : class
		{
			return i != null;
		}

		/// <summary>
		/// Wraps one value as a one-element sequence for methods that take many ids.
		/// </summary>
		public static IEnumerable<T> TheOne<T>(T item)
		{
			yield return item;
		}

		public static List<CTDataProviderBase> LookupDeep(IHandle cb, Guid scheme, string company, CTDataProviderBase master, bool validonly = true)
		{
			if (scheme == Guid.Empty)
				return new List<CTDataProviderBase>();
			var need = TheOne(scheme).ToList();
			return LookupDeep(cb, need, company, master, validonly);
		}

		/// <summary>
		/// Subscribes to change notifications, runs the shallow lookup and resolves each record
		/// through FillConnect. Records that resolve to null, such as cached entries still loading,
		/// are dropped; cb is already registered to rerun when they arrive.
		/// </summary>
		public static List<CTDataProviderBase> LookupDeep(IHandle cb, List<Guid> schemes, string company, CTDataProviderBase master, bool validonly = true)
		{
			SubscribeToSmartDataChanges();
			var all = LookupShallow(cb, schemes, company, validonly);
			return all.Select(c => FillConnect(cb, master, c)).Where(NotNull).ToList();
		}


		/// <summary>
		/// Same as ProcessE without the log entry: marks each cached entry failed and wakes its
		/// waiters once.
		/// </summary>
		static void OnErrorGuid(List<Guid> itemids, Exception ex)
		{
			OneShotEvent gather = new OneShotEvent();
			WithAllSmart(itemids, ce =>
			{
				gather.Add(ce.waitfor);
				ce.ex = ex;
			});
			gather.Fire();
		}

		/// <summary>
		/// Failure of a company query. The keys are swapped for the stored entries, skipping any
		/// removed meanwhile. Each gets the error and an empty item list, which ends its pending
		/// state so LookupShallow stops reporting it as indeterminate.
		/// </summary>
		static void OnErrorByCompany(List<ByCompany> needlook, Exception ee)
		{
			lock (bycompanyitems)
			{
				needlook = needlook.Select(Find).Where(NotNull).ToList();
			}
			OneShotEvent gather = new OneShotEvent();
			needlook.ForEach(j =>
			{
				j.ex = ee;
				j.items = new List<i>();
				gather.Add(j.changed);
			});
			gather.Fire();
		}

		/// <summary>
		/// Splits the reply by schematic and gives each requested stored entry its group, or an
		/// empty list when the reply has none for it, then wakes all waiters once. A reply that is
		/// not a JSON array counts as empty. An exception while parsing or converting goes to
		/// OnErrorByCompany.
		/// </summary>
		static void OnReplyByCompany(List<ByCompany> needlook, string result)
		{
			List<i> l;
			try
			{
				var rray = result.Parse() as object[];
				if (rray == null || !rray.Any())
				{
					l = new List<i>();
				}
				else
				{
					string err = null;
					l = ToIList(ref err, rray);
					if (!string.IsNullOrWhiteSpace(err))
					{   // record any problems.
						ErrorManagement.WriteToLog("Failures transposing JSON to smart items: " + err + "\r\n");
					}
				}
			}
			catch (Exception ex)
			{
				OnErrorByCompany(needlook, ex);
				return;

			}
			var r = l.GroupBy(c => c.scheme).ToDictionary(t => t.Key, t => t.ToList());
			OneShotEvent gather = new OneShotEvent();
			lock (bycompanyitems)
			{   // if it returns null, then someone zapped it while waiting - they can deal with the consequences.
				needlook = needlook.Select(Find).Where(NotNull).ToList();
			}
			foreach (var j in needlook)
			{
				gather.Add(j.changed);
				List<i> sch;
				if (r.TryGetValue(j.schematic, out sch))
					j.items = sch;
				else
					j.items = new List<i>();
			}
			gather.Fire();
		}

		/// <summary>
		/// This function returns the containers of objects that are found in the given master
		/// with the given keys.
		/// </summary>
		/// <param name="h"></param>
		/// <param name="items"></param>
		/// <param name="master"></param>
		/// <param name="validonly"></param>
		/// <returns></returns>
		public static List<CTDataProviderBase> LookupBatch(IHandle h, List<Guid> items, CTDataProviderBase master, bool validonly = true)
		{
			// Resolves a batch of ids, each duplicate handled once. Built items are returned, and
			// failed ones are left out without marking the result indeterminate. Any other id
			// marks it indeterminate. Ids whose entry this call created are fetched together in
			// one request; entries already pending from another call are not requested again.
			var result = new List<CTDataProviderBase>();
			if (items == null || !items.Any())
				return result;
			SubscribeToSmartDataChanges();
			List<Guid> have = new List<Guid>();
			bool indet = false;
			foreach (var g in items.Distinct())
			{
				bool added = false;
				var smarty = FindAddSmart(g, out added);
				smarty.waitfor.Add(h);
				if (smarty.smarty != null)
				{
					result.Add(smarty.smarty);
					continue;
				}
				if (smarty.ex != null)
					continue;
				indet = true;
				if (added)
					have.Add(g);
			}
			if (have.Any())
			{
				// the reply fires each entry's 'waitfor' event, which causes the caller to rerun.
				fetchSmartItems(master, have);
			}
			if (indet)
				return h.Indet(result);
			return result;
		}


		/// <summary>
		/// Shallow record of a smart item as listed by the server, also sent as the payload when
		/// creating one. descr, begin and end raise property changes only when the value actually
		/// changes. begin and end also fire rangechange for callers registered through InEffect.
		/// </summary>
		public class i : PropertyNotifier
		{
			public Guid uuid { get; set; }
			string _descr;
			public string descr
			{
				get
				{
					return _descr;
				}
				set
				{
					if (string.Equals(_descr, value))
						return;
					_descr = value;
					_Raise("descr");
				}
			}

			DateTime? _begin = null, _end = null;
			public DateTime? begin
			{
				get
				{
					return _begin;
				}
				set
				{
					if (value == _begin)
						return;
					_begin = value;
					_Raise("begin");
					rangechange?.Fire();
				}
			}
			public DateTime? end
			{
				get
				{
					return _end;
				}
				set
				{
					if (value == _end)
						return;
					_end = value;
					_Raise("end");
					rangechange?.Fire();
				}
			}

			public Guid scheme { get; set; }
			public string blob;
			public string owner;

			OneShotEvent rangechange = null;

			/// <summary>
			/// Both bounds are inclusive and a missing bound is open. With begin on the 1st and end
			/// on the 31st, a timeref equal to the end is in effect and one after it is not. The
			/// event is created on first use through CompareExchange, so concurrent callers share
			/// one instance.
			/// </summary>
			public bool InEffect(IHandle h, DateTime timeref)
			{
				if (h != null)
				{
					if (rangechange == null)
						Interlocked.CompareExchange(ref rangechange, new OneShotEvent(), null);
					rangechange.Add(h);
				}
				if (begin.HasValue && begin.Value > timeref)
					return false;
				if (end.HasValue && end.Value < timeref)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Answers exact path matches from the pre-qualified values and passes every other path to
		/// the wrapped item.
		/// </summary>
		public class SmartItm : CTDataProviderWrapper
		{
			private Dictionary<string, object> intercepts;

			public SmartItm(CTDataProviderBase wrap, Dictionary<string, object> icepts) : base(wrap)
			{
				intercepts = icepts;
			}

			public override object GetValueOf(IHandle cb, string path)
			{
				object res;
				if (intercepts.TryGetValue(path, out res))
					return res;
				return base.GetValueOf(cb, path);
			}
		}

		/// <summary>
		/// Cache slot for one item id. lastaccess drives GC, and waitfor collects the handles
		/// waiting for a result. smarty holds the built item, ex a failure, and syncwith the
		/// shallow record kept in step with the item.
		/// </summary>
		public class SmartItemCacheEntry
		{
			public DateTime lastaccess = DateTime.Now;
			public OneShotEvent waitfor = new OneShotEvent();
			public CTDataProviderBase smarty = null;
			public Exception ex = null;
			public i syncwith = null;

			public void LinkTo(i link)
			{
				syncwith = link;
				UpdateLink();
			}
			/// <summary>
			/// An error takes precedence and replaces the record's description. Otherwise
			/// description and dates are copied from the built item, and with neither the record is
			/// left alone.
			/// </summary>
			internal void UpdateLink()
			{
				if (syncwith == null)
					return;
				if (ex != null)
					syncwith.descr = "ERROR: " + ex.Message;
				else if (smarty != null)
				{
					syncwith.descr = SmartItems.GetSmartDescription(null, smarty);
					syncwith.begin = SmartItems.GetSmartBegin(null, smarty);
					syncwith.end = SmartItems.GetSmartEnd(null, smarty);
				}
			}
		}
		/// <summary>
		/// Company and schematic pair. The copying constructor makes the stored entry with a
		/// changed event. The two-argument constructor makes a bare lookup key whose inserted is
		/// true. items stays null until a reply or error arrives.
		/// </summary>
		public class ByCompany
		{
			public Guid schematic { get; private set; }
			public string company { get; private set; }
			/// <summary>
			/// The company is joined to the 32 hex digits of the schematic with no separator.
			/// </summary>
			public string Key { get { return company + schematic.ToString("N"); } }
			public CT.OneShotEvent changed { get; private set; }
			public List<i> items { get; internal set; }
			public Exception ex;
			public bool inserted { get { return changed == null; } }
			public ByCompany(Guid scheme, string comp)
			{
				company = comp;
				schematic = scheme;
			}
			public ByCompany(ByCompany frmkey)
			{   // make it useful
				schematic = frmkey.schematic;
				company = frmkey.company;
				changed = new OneShotEvent();
			}
			static public ByCompany Make(Guid scheme, string company)
			{
				return new ByCompany(scheme, company);
			}
		}


		/// <summary>
		/// Payload of the smartdata pub/sub notifications: the item's fields, whether its blob
		/// changed, and the sender's identity.
		/// </summary>
		public class inote
		{
			public Guid uuid { get; set; }
			public Guid scheme { get; set; }
			public string owner { get; set; }
			public string descr { get; set; }
			public DateTime begin { get; set; }
			public DateTime end { get; set; }
			public bool blobchanged { get; set; }
			public string sender { get; set; }
			public inote() { }
		}

		/// <summary>
		/// Per-process random identity sent with every change: Base64 of a fresh Guid with '+', '/'
		/// and '=' replaced. Notifications carrying it are ignored as this process's own.
		/// </summary>
		public static string senderidentity = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace('+', '-').Replace('/', '|').Replace('=', '_');
		static Dictionary<Guid, SmartItemCacheEntry> knownsmarties = new Dictionary<Guid, SmartItemCacheEntry>();
		/// <summary>
		/// Outer limits for dates; modify notifications apply only dates strictly between them, and
		/// New sets its default range one day inside them.
		/// </summary>
		public static DateTime MinStart = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		public static DateTime MaxEnd = new DateTime(2099, 12, 31, 23, 59, 59, DateTimeKind.Utc);

		static Dictionary<string, ByCompany> bycompanyitems = new Dictionary<string, ByCompany>();

		/// <summary>
		/// Becomes 1 once a subscription has been attempted; the flag is set even when no IPubSub
		/// is found, so it is never tried again.
		/// </summary>
		static int subscribed = 0;
		static void SubscribeToSmartDataChanges()
		{
			if (Interlocked.CompareExchange(ref subscribed, 1, 0) != 0)
				return;
			var pub = Repository.InProcess.Get<IPubSub>("IPubSub");
			if (pub != null)
			{
				pub.Subscribe<SmartItems.inote>("smartdata#add", OnSmartDataAdd);
				pub.Subscribe<inote>("smartdata#modify", OnSmartDataModify);
			}
		}

		/// <summary>
		/// Adds another sender's new item to a cached company list; only a list already cached for
		/// the record's schematic and owner is touched. A list that ended in error is removed and
		/// its waiters woken, so their next lookup sends a fresh query. A list still awaiting its
		/// reply is left alone. Otherwise the record is appended with a null blob, so FillConnect
		/// fetches the full item when asked, and the list's waiters are woken.
		/// </summary>
		private static void OnSmartDataAdd(inote record, string channel, long timestamp)
		{
			if (record == null)
				return;
			if (record.sender == senderidentity)
				return;
			if (record.scheme == Guid.Empty)
				return;
			if (record.uuid == Guid.Empty)
				return;
			if (!record.blobchanged)
				return;
			if (string.IsNullOrWhiteSpace(record.owner))
				return;
			// TryGetValue replaces w with the stored entry, or null when there is none.
			ByCompany w = new ByCompany(record.scheme, record.owner);
			lock (bycompanyitems)
			{
				if (!bycompanyitems.TryGetValue(w.Key, out w))
					return;
			}
			if (w.ex != null)
			{   // don't show stale results, hand out new query.
				var cop = w.changed;
				lock (bycompanyitems)
				{
					bycompanyitems.Remove(w.Key);
				}
				cop.Fire();
				return;
			}
			var l = w.items;
			if (l == null)
				return;
			var n = new List<i>(l);
			n.Add(new i
			{
				begin = record.begin,
				end = record.end,
				uuid = record.uuid,
				owner = record.owner,
				scheme = record.scheme,
				descr = record.descr,
				blob = null,
			});
			w.items = n;
			w.changed.Fire();
		}

		/// <summary>
		/// Applies another sender's edits to a built cached item. A non-blank description is
		/// applied, while begin and end are applied only when strictly between MinStart and MaxEnd.
		/// The linked record is then refreshed. When the blob changed too, the entry is removed and
		/// its waiters woken, so their next call creates a fresh entry and fetches the item again.
		/// </summary>
		private static void OnSmartDataModify(inote record, string channel, long timestamp)
		{
			if (record == null)
				return;
			if (record.sender == senderidentity)
				return;
			if (record.uuid == Guid.Empty)
				return;
			SmartItemCacheEntry w = FindSmart(record.uuid);
			if (w == null)
				return;
			CTDataProviderBase cop = w.smarty;
			if (cop == null)
			{
				// not loaded yet, nothing to update.
			}
			else
			{
				bool needupdate = false;
				if (!string.IsNullOrWhiteSpace(record.descr))
				{
					SetSmartDescription(cop, record.descr);
					needupdate = true;
				}
				if (record.begin > MinStart && record.begin < MaxEnd)
				{
					SetSmartBegin(cop, record.begin);
					needupdate = true;
				}
				if (record.end > MinStart && record.end < MaxEnd)
				{
					SetSmartEnd(cop, record.end);
					needupdate = true;
				}
				if (needupdate)
					w.UpdateLink();

				// for the rest, the blob must have changed.
				if (!record.blobchanged)
					return;

				// wipe the entry and fire its waiters.
				OneShotEvent gather = new OneShotEvent();
				if (w.smarty != null || w.ex != null)
				{
					lock (knownsmarties)
					{
						gather.Add(w.waitfor);
						knownsmarties.Remove(record.uuid);  // it will get restaged.
					}
				}
				gather.Fire();
			}
		}
	}
}

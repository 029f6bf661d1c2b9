/*
 * Builds the attachment list for the current folder and exposes it as AllAttachments and Urchins.
 * Each value is a pull property whose compute method reads its inputs through Get(m), so a change
 * in one input recomputes the values that depend on it. The chain runs from pull_db to
 * pull_masterx and pull_completions, then pull_knownattachments, pull_withinsertions and
 * pull_urchins. Changes to pull_withinsertions raise AllAttachments, and changes to pull_urchins
 * raise Urchins after a delay. The constructor needs a current EnhancedSyncContext and registers
 * the instance in the session under "AttachmentSource".
 */
using AgentData;
using BankBoxPortal;
using CommonExtensions;
using CT;
using BriveRex;
using MelneFenView;
using FormClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Linq;

namespace AttachmentManager
{
	public partial class AttachmentManager : PropertyNotifier
	{
		/// <summary>
		/// Captured when the field is initialised; the constructor throws if it is null, and
		/// CheckUrchins dispatches through it.
		/// </summary>
		EnhancedSyncContext mysynch = EnhancedSyncContext.Cur();
		internal Repository mysession;
		internal PullProperty<AgentData.AgentDataClient> pull_webclient = new PullProperty<AgentData.AgentDataClient>();
		/// <summary>
		/// Yields the portal session's CTWebClient only while pull_isloggedin reads true, and null
		/// otherwise or when no "BankBoxPortal" object exists; c_LoginSucceeded marks it dirty so a
		/// later login is picked up.
		/// </summary>
		AgentData.AgentDataClient compute_webclient(IMarkDirty m)
		{
			var h = MarkDirty.GetHandle(m);
			var c = Repository.InProcess.Get<bankbox>(h, "BankBoxPortal");
			if (c == null) return null;
			c.LoginSucceeded += c_LoginSucceeded;
			if(((session)c).pull_isloggedin.Get(m))
			{
				return ((session)c).CTWebClient;
			}
			return null;
		}
		/// <summary>A login on the portal yields a web client: the client is computed again.</summary>
		void c_LoginSucceeded(object sender, EventArgs e)
		{
			pull_webclient.SetDirty();
		}
		PullCollection<Attachment> pull_urchins = new PullCollection<Attachment>();
		PullProperty<Guid> pull_currentid = new PullProperty<Guid>();
		PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
		PullListProperty<CTDataProviderBase> pull_completions = new PullListProperty<CTDataProviderBase>();
		PullListProperty<XElement> pull_masterx = new PullListProperty<XElement>();
		PullListProperty<Attachment> pull_knownattachments = new PullListProperty<Attachment>();
		/// <summary>
		/// Attachments added through InsertAttachment that are not yet in the known list; every
		/// access is locked because compute_withinsertions also reads and prunes it.
		/// </summary>
		List<Attachment> insertedattachments = new List<Attachment>();
		/// <summary>
		/// Folder id that was current at the last insertion, compared with pull_currentid to decide
		/// whether the inserted entries still apply.
		/// </summary>
		Guid insertedfor = Guid.Empty;
		internal PullListProperty<Attachment> pull_withinsertions = new PullListProperty<Attachment>();
		public AttachmentManager(Repository session)
		{
			if (mysynch == null) throw new Exception("An attachmentmanager must be created in an enhancedsynccontext");
			mysession = session;
			mysession.SetValue("AttachmentSource", this);
			Pulls();
		}

		/// <summary>
		/// Keeps attachments whose DesiredNumber is 0 or below, or that nobody has claimed:
		/// DesiredNumber 0 stays even if claimed, while DesiredNumber 3 stays only if
		/// pullf_claimedby is null.
		/// </summary>
		IList<Attachment> compute_urchins(IMarkDirty m) => pull_withinsertions.Get(m).Where(atta => atta.DesiredNumber <= 0 || atta.pullf_claimedby.Get(m) == null).ToList();
		void CheckUrchins()
		{
			// The Urchins change notice is raised 250 ms later through the sync context rather
			// than immediately.
			mysynch.DispatchDelayed(RUrchins, 250);
		}
		void RUrchins()
		{
			_Raise("Urchins");
		}
		public IList<Attachment> Urchins
		{
			get
			{
				return pull_urchins.collection;
			}
		}
		public HashSet<Attachment> AllAttachments
		{
			get
			{
				// Each read builds a new set from the current list, so callers cannot change the
				// manager's own list.
				return new HashSet<Attachment>(pull_withinsertions.Get((IMarkDirty)null));
			}
		}
		void CheckAllAttachments()
		{
			_Raise("AllAttachments");
		}
		CTDataProviderBase compute_db(IMarkDirty m) => Repository.InProcess.Get<CTDataProviderBase>(MarkDirty.GetHandle(m), "DB");
		/// <summary>
		/// Gives Guid.Empty when there is no DB provider, no container, or no Guid stored under
		/// "uuid".
		/// </summary>
		Guid compute_guid(IMarkDirty m)
		{
			var y = pull_db.Get(m);
			if (y == null || y.MyContainer == null) return default(Guid);
			return (y.MyContainer.GetAssoc(m, "uuid") as Guid?).GetValueOrDefault();
		}
		/// <summary>
		/// Only "attachment" elements with a non-empty uuid attribute are kept; an Exception value
		/// is logged and treated as an empty list.
		/// </summary>
		IEnumerable<XElement> compute_masterx(IMarkDirty m)
		{
			var y = pull_db.Get(m);
			if (y == null) return new XElement[0];
			var val = y.GetValueOf(MarkDirty.GetHandle(m), "attach:all");
			if (val == null) return new XElement[0];
			var ex = val as Exception;
			if (ex != null)
			{
				ErrorManagement.WriteToLog("Error computing image list for folder: " + ex.Message + "\r\n");
				return new XElement[0];
			}
			var xel = val as XElement;
			if (xel == null) return new XElement[0];
			return xel.Elements("attachment").Where(a => !string.IsNullOrEmpty(a.Attribute("uuid")?.Value)).ToList();
		}

		void StandardEx(Exception ex)
		{
			ErrorManager.DoMessageNotification("Unable to retrieve attachments list: " + ex.Message);
		}

		IEnumerable<CTDataProviderBase> compute_completions(IMarkDirty m)
		{
			var y = pull_db.Get(m);
			if (y == null) return new CTDataProviderBase[0];
			return y.LoadAllOfType(MarkDirty.GetHandle(m), y.LookupTran("48.$$"), 'b');
		}
		public Func<Attachment, int> BestForm = n => n.DesiredNumber;

		/// <summary>
		/// Records are indexed by a Guid parsed from one field; records whose value does not parse
		/// are skipped, and a later record with the same Guid replaces an earlier one.
		/// </summary>
		IEnumerable<Attachment> compute_knownattachments(IMarkDirty m)
		{
			var attachs = pull_masterx.Get(m).ToList();
			var cs = pull_completions.Get(m).ToList();
			// With no XML entries the result is empty even if records exist.
			if (!attachs.Any()) return new Attachment[0];
			var d = new Dictionary<Guid, CTDataProviderBase>();
			foreach (var aa in cs)
			{
				var key = Convert.ToString(aa.GetValueOf("$$137"));
				var foo = key.ToGuid();
				if (foo == null) continue;
				d[foo.Value] = aa;
			}
			var rets = new List<Attachment>();
			foreach (var a in attachs)
			{
				var uuid = a.AttributeVal("uuid").ToGuidOrEmpty();
				var title = a.AttributeVal("title");
				var ext = a.AttributeVal("extension");
				long timespace = 0;
				// A missing or non-numeric timestamp or ContentLength becomes 0.
				if (!long.TryParse(a.AttributeVal("timestamp"), out timespace)) timespace = 0;
				int contentsize = 0;
				if (!int.TryParse(a.AttributeVal("ContentLength"), out contentsize)) contentsize = 0;
				var status = a.AttributeVal("status");
				CTDataProviderBase cc = null;
				CTDataProviderBase owner = null;
				int suggnum = 0;
				// With no matching record, the number comes from the formNumber attribute and the
				// owner is the DB provider itself. With a match, both come from the record.
				if (!d.TryGetValue(uuid, out cc))
				{
					if (!int.TryParse(a.AttributeVal("formNumber"), out suggnum)) suggnum = 0;
					cc = null;
					owner = pull_db.Get(m);
				}
				else
				{
					string ncs = (cc.GetValueOf("$$149") ?? string.Empty).ToString();
					if (!int.TryParse(ncs, out suggnum)) suggnum = 0;
					owner = cc.ConvertToList(cc.GetValueOf("$$151")).FirstOrDefault();
				}
				var attach = new Attachment(suggnum, title, this) { UUID = uuid, ContentLength = contentsize, Extension = ext, TimeStamp = timespace, Status = status, Context = owner, Event = cc };
				rets.Add(attach);
			}
			return rets;
		}
		/// <summary>
		/// Appends inserted attachments whose UUID is not already known; an inserted one whose UUID
		/// now appears among the known ones is dropped from insertedattachments.
		/// </summary>
		IEnumerable<Attachment> compute_withinsertions(IMarkDirty m)
		{
			var currentid = pull_currentid.Get(m);
			List<Attachment> attachs;
			lock (insertedattachments)
			{
				attachs = insertedattachments.ToList();
			}
			var knps = pull_knownattachments.Get(m).ToList();
			if (!attachs.Any()) return knps;
			else if (currentid != Guid.Empty && ((currentid != insertedfor)))
			{
				lock (insertedattachments)
				{
					insertedattachments.Clear();
				}
				return knps;
			}
			var hs = new HashSet<Guid>(knps.Select(t => t.UUID));
			foreach (var a in attachs)
			{
				if (hs.Add(a.UUID))
				{
					knps.Add(a);
				}
				else
				{
					lock (insertedattachments)
					{
						insertedattachments.Remove(a);
					}
				}
			}
			return knps;
		}
		public void InsertAttachment(Attachment a)
		{
			if (a == null) return;
			// Null, empty-UUID and signature-not-required attachments are ignored, as are ones
			// already known or already inserted.
			if (a.UUID == Guid.Empty || a.UUID == FormManager.FormInContext.SignatureNotRequiredGuid) return;
			if (pull_knownattachments.Current.Contains(a)) return;
			lock (insertedattachments)
			{
				if (insertedattachments.Contains(a)) return;
				a.SetManager(this);
				insertedattachments.Add(a);
			}
			insertedfor = pull_currentid.Current;
			if (mysession != null)
			{
				var cache = mysession.Get<AttachDS.AttachmentCache>("MyAttachments");
				if (cache != null)
				{
					// The cache is asked to find the UUID only when no folder is current or the
					// cache's folder matches the one just recorded.
					if (insertedfor != Guid.Empty && (cache.forfolder != insertedfor))
					{
					}
					else
					{
						var h = new Handle(MarkDirty.DoNothing);
						cache.Find(h, a.UUID);
					}
				}
			}
			// Marking this dirty recomputes the combined list and, through it, Urchins.
			pull_withinsertions.SetDirty();
		}
		/// <summary>
		/// Called from the constructor before any Get. Only pull_urchins and pull_withinsertions
		/// notify the main thread by raising property changes; the rest use MarkDirty.DoNothing.
		/// </summary>
		void Pulls()
		{
			pull_completions.generate = compute_completions;
			pull_completions.MainThreadNotify = MarkDirty.DoNothing;
			pull_currentid.generate = compute_guid;
			pull_currentid.MainThreadNotify = MarkDirty.DoNothing;
			pull_db.generate = compute_db;
			pull_db.MainThreadNotify = MarkDirty.DoNothing;
			pull_knownattachments.generate = compute_knownattachments;
			pull_knownattachments.MainThreadNotify = MarkDirty.DoNothing;
			pull_masterx.generate = compute_masterx;
			pull_masterx.MainThreadNotify = MarkDirty.DoNothing;
			pull_urchins.generate = compute_urchins;
			pull_urchins.MainThreadNotify = CheckUrchins;
			pull_webclient.generate = compute_webclient;
			pull_webclient.MainThreadNotify = MarkDirty.DoNothing;
			pull_withinsertions.generate = compute_withinsertions;
			pull_withinsertions.MainThreadNotify = CheckAllAttachments;
		}
	}

}

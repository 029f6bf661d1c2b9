/*
 * Exposes attachment information for a folder as the "attach" data space. GetValueOf finds the
 * folder uuid through the wrapped provider's container and gets one AttachmentCache per session.
 * It then answers either the whole list ("all") or one attachment chosen by uuid, optionally
 * refined by dotted sub-path steps. The cache loads the folder's list with one web request, adds
 * entries pushed on a pub/sub channel, and fetches unknown attachments one at a time, either
 * blocking or through FindClosure. Handles register on onchange through GetAll, ChangeFolder and
 * Find, and failures are returned as Exception values rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CommonExtensions;
using System.Xml.Linq;
using BriveRex;
using CT;
using CT.Net;
using DictManager;
using ExtendedDataSpace;

  [Provider]
  public class AttachDS : CTDataProviderWrapper
  {
    public AttachDS(CTDataProviderBase b) : base(b) { }

		
    [DataSpace("attach")]
    public static CTDataProviderBase mkattachds(CTDataProviderBase from, CTDataProviderBase orig) 
    {
      // When orig is given it is wrapped; otherwise the provider the data space is attached from
      // is wrapped.
      return new AttachDS (orig == null ? from : orig);
    }
		
    public override System.Object GetValueOf (IHandle cb, string path)
    {
			if (string.IsNullOrEmpty (path))
				return null;
			if (wrapped == null)
				return new Exception ("No data context associated with the attachment datasource");
			var container = wrapped.MyContainer;
			if (container == null)
				return new Exception ("No container context associated with the attachment datasource");
			var fuuid = container.GetAssoc (cb, "uuid");
			if (fuuid == null || !(fuuid is Guid))
				return new Exception ("No folder uuid associated with the attachment datasource");
			Guid folder = (Guid)fuuid;
			if (folder == Guid.Empty)
				return new Exception ("The folder id associated with the attachment datasource cannot be the empty GUID");
			var mysess = wrapped.Session; 
			if (mysess == null)
				return new Exception ("No session associated with the attachment datasource");
	    // The cache lives in the session under one fixed key, so a session has a single cache
	    // whose folder is switched by ChangeFolder below. The folder passed to the factory only
	    // matters on first creation.
	    var ci = mysess.GetOrCreate<AttachmentCache>(cb, "MyAttachments", () => new AttachmentCache (folder, mysess));
			if (ci == null)
				return new Exception ("AttachmentCache could not be created.");
			
			// Registers cb for change notification and, if the folder differs from the cached one,
			// empties the list and reloads it.
			var ex = ci.ChangeFolder (cb, folder);
			if (ex != null)
				return ex;
						
			if (path == "all")
				return ci.GetAll (cb, folder);
			
			// now path has to be an attachment UID
			var pv = path.Split (new[] { '.' }, 4); // further dissected for sub-paths
			
			Guid k;
			if (!Guid.TryParse (pv [0], out k) || k == Guid.Empty)
				return null;
			var att = ci.Find (cb, k);
		
			// Each step transforms att according to its current type. Example:
			// "<uuid>.ContentLength.#K" with ContentLength "1536" gives the attribute string, then
			// 1536/1024 = 1.5, rounded away from zero to 2.
			foreach (var p in pv.Skip(1)) {
				// An empty step, as in "<uuid>..title", makes the whole lookup null.
				if (string.IsNullOrEmpty(p)) return null;
				if (att == null) break;
				if (att is Exception) break;
				if (att is XElement) { // sub-path applied to attachment info
					XElement scope = att as XElement;
					// "|" separates alternative attribute names and the first one present wins, so
					// "timestamp|rowcreated" falls back to rowcreated.
					att = p.Split (new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
							.Select (t => {
								return scope.Attributes (t).Select (j => j.Value)
										.FirstOrDefault ();
							})
							.Where(t => t != null)
							.FirstOrDefault ();
				} else if (att is DateTime) {
					att = ((DateTime)att).ToString (p);
				} else if (att is decimal) {
					att = ((decimal)att).ToString (p);
				} else if (p == "D") {
					DateTime dt;
					long l = 0;
					if (long.TryParse (att.ToString (), out l))
						att = LongTime.FromLong (l);
					else if (DateTime.TryParse (att.ToString (), out dt))
						att = dt;
					else
						att = null;	
				} else if (p == "#" || p == "#K") { // bytes / iec
					decimal d;
					// Text that is not a number counts as 0 bytes.
					if (!decimal.TryParse (att.ToString (), out d))
						d = 0;
					if (p.EndsWith ("K") && d > 0) {
						// Any positive size below one kibibyte still shows as 1. For example,
						// 500/1024 rounds to 0 and is then raised to 1.
						d = System.Math.Round (d / 1024, MidpointRounding.AwayFromZero);
						if (d == 0)
							d = 1;
					}
					att = d;
				} else {
					// An unknown step on a value that is not an XElement ends the lookup with
					// null.
					att = null;
					break;
				}
			}
			return att;
		}
		
		// keeping track of attachment requests
		public class AttachmentCache
		{
			Repository mysess;
			
      /// <summary>
      /// Registers h even when the folder does not match and null is returned. The copy keeps
      /// callers from changing the cached list.
      /// </summary>
      public XElement GetAll(IHandle h, Guid folder)
      {
        lock (_all) {
          onchange.Add(h);
          if (forfolder != folder) 
            return null;
          return new XElement(_all);
        }
      }

		  public Guid forfolder { get; private set; }  

			/// <summary>
			/// Credentials and folder of the last request sent; Retrieve skips a new request while
			/// all three are unchanged.
			/// </summary>
			string lastuser;
			string lasttoken;
			Guid lastfolder;
			
			public Exception Error { get; protected set; }
			
			/// <summary>
			/// Cached list for forfolder; also the lock object guarding both _all and _foreign.
			/// </summary>
			XElement _all = new XElement("attachments");
			// Replies for attachments of other folders, answered by Find but kept out of the list.
			Dictionary<Guid, XElement> _foreign = new Dictionary<Guid, XElement>();
			
			/// <summary>
			/// Handles added by GetAll, ChangeFolder and Find; Fire is called whenever the list or
			/// a lookup result changes.
			/// </summary>
			public OneShotEvent onchange = new OneShotEvent ();
			
			/// <summary>
			/// With a null session or an empty folder, only Error is set and nothing is loaded.
			/// </summary>
			public AttachmentCache (Guid folderid, Repository sess)
			{
				mysess = sess;
				if (mysess == null) {
					Error = new Exception ("Null session provided");
					return;
				}
				forfolder = folderid;
				if(forfolder == Guid.Empty)
				{
					Error = new Exception ("Empty folder Guid provided"); 
					return;
				}
				Retrieve ();
			}
      /// <summary>
      /// An empty Guid is rejected before cb is registered. Fire runs outside the lock, and the
      /// list was just emptied, so Retrieve's HasElements check lets the reload through.
      /// </summary>
      public Exception ChangeFolder(IHandle cb, Guid tofolder)
      {
        if (tofolder == Guid.Empty)
          return new Exception("Folder id cannot be an empty Guid.");
        lock (_all) {
          onchange.Add(cb);
          if (tofolder == forfolder)
            return null;
          forfolder = tofolder;
          Error = null;
          _all.RemoveAll();
        }
        onchange.Fire();
        Retrieve();
        return null;
      }
			
			/// <summary>
			/// Returns at once while the list has content. Retrieve is given as the handle's
			/// callbacks when pulling the login values.
			/// </summary>
			void Retrieve()
			{
				lock (_all) {
					if (_all.HasElements)
						return;
				}
				Handle myh =  new Handle(Retrieve) { FastChanged = Retrieve }; 
				string user = mysess.Pull<string>(myh, "LoginName");
				if (string.IsNullOrEmpty (user)) {
					Error = new Exception ("Access by unknown user"); 
					return;
				}
				string tok = mysess.Pull<string> (myh, "AuthenticationToken");
				if (string.IsNullOrEmpty (tok)) {
					Error = new Exception ("Access restricted: empty token");
					return;
				}
				// Same user, token and folder as the last request means no new request and no new
				// subscription.
				if (string.Equals (user, lastuser) && string.Equals (lasttoken, tok) && lastfolder == forfolder)
					return;
				lastuser = user;
				lasttoken = tok;
				lastfolder = forfolder;
				Error = null; 
				var wm = new WebManager () {
					Url = Values.AgentTLSServiceAspx, 
					RetryCount = 1,
					OnError = myerrhandler
				}; 
				wm.SetHeader ("CT-PARAM-user", lastuser);
				wm.SetHeader ("CT-PARAM-password", lasttoken);
				wm.SetParam ("method", "GetExternalAttachments");
				wm.SetParam ("folderid",lastfolder.ToString("N"));
				// The reply is handled later in onfirstreply; failures go to myerrhandler and set
				// Error.
				wm.FetchXml (onfirstreply);
				
				// The channel is "attachment-added#" plus the folder uuid in lowercase "N" form;
				// ProcessReply reads the part after '#' to mark folder membership.
				var ips = Repository.InProcess.Get<IPubSub>("IPubSub");
				if (ips != null) 
					ips.Subscribe<attachmentjson> ("attachment-added#" + forfolder.ToString ("N").ToLower (), NewAttachmentNotify);
			}
			void NewAttachmentNotify(attachmentjson msg, string channel, long tm)
			{
				// Only messages whose channel folder equals the current forfolder are appended,
				// and _Find appends only uuids not already in the list.
				var a = ProcessReply (channel, msg);
				if (a.Annotation<BelongsToFolder>() != null)
					_Find (msg.uuid, a);
			}
			void myerrhandler(Exception ex)
			{
				Error = ex;
				ErrorManagement.DoMessageNotification ("Failed to retrieve attachment info for the folder: " + ex.Message);
			}
			/// <summary>
			/// With no folder attribute the reply is accepted. An unparsable folder becomes
			/// Guid.Empty, which never matches a valid forfolder. A reply for an earlier folder is
			/// dropped instead of replacing the current list.
			/// </summary>
			void onfirstreply(XElement x)
			{
				if (x == null) 
					return;
				var s = x.Attribute ("folder")?.Value;
				Guid? fd;
				fd = null;
				if (!string.IsNullOrWhiteSpace (s)) {
					Guid q = Guid.Empty;
					if (!Guid.TryParse (s, out q))
						fd = Guid.Empty;
					else
						fd = q; 
				}
				lock (_all) {
					if (fd.HasValue && fd.Value != forfolder)
						return;
					_all.ReplaceAll (x.Elements ());
				}
				onchange.Fire ();
			}
			/// <summary>
			/// Finds a child by its uuid attribute. When absent and ifmissing is given, ifmissing
			/// is appended and handles are fired, but null is still returned.
			/// </summary>
			internal XElement _Find(Guid g, XElement ifmissing)
			{
				lock (_all) {
					var found = _all.Elements ().Attributes ("uuid")
						.Where (d => d.Value.ToGuidOrEmpty () == g)
						.Select (c => c.Parent)
							.FirstOrDefault ();
					if (found != null)
						return found;
					if (ifmissing != null) {
						_all.Add (ifmissing);
						onchange.Fire ();
					}
				}
				return null; 
			}
			public class BelongsToFolder{} // annotation for the relevant folder
			/// <summary>
			/// Looks in the folder list first, then among other folders' replies in _foreign, and
			/// only then asks the server.
			/// </summary>
			public System.Object Find(IHandle h, Guid g)
			{
				onchange.Add (h);
				var a = _Find (g, null);
				if (a != null)
					return a;
				lock (_all)
					if (_foreign.TryGetValue (g, out a))
						return a;
				var wm = new WebManager () {
					Url = Values.AgentTLSServiceAspx, 
					RetryCount = 1
				}; 
				wm.SetParam ("method", "GetAttachmentInfo");
				wm.SetParam ("id",g.ToString("N"));
				// Blocks on the request when there is no handle or the handle is not async.
				if (h == null || !((IMarkDirty)h).Async) {
					Exception pex = null;
					var str = wm.Fetch (ref pex);
					if (pex != null)
						return pex;
					var atx = ProcessReply (g, str);
					if( atx.Annotation<BelongsToFolder>() != null)
					{
						// _Find returns null after appending, so atx itself is usually returned; m
						// is non-null only if the uuid was already listed.
						var m = _Find (g, atx);
						if (m != null)
							return m;
					}
					return atx;
				}
				// The answer arrives later through FindClosure and fires onchange. h was
				// registered above, so it can query again, while the caller gets an indeterminate
				// value now.
				var fc = new FindClosure (g, this);
				wm.OnError = fc.Fail;
				wm.Fetch (fc.Do);
				return ((IMarkDirty)h).Indet<System.Object>(null);
			}
			/// <summary>
			/// Carries the uuid and cache into the async success and failure callbacks.
			/// </summary>
			public class FindClosure  // local variable de-garbaging
			{
				public Guid g;
				public AttachmentCache mycache;
				public FindClosure(Guid gi, AttachmentCache c) { g = gi; mycache = c;}
				/// <summary>
				/// Replies for this folder join the list; others go to _foreign so Find answers
				/// them without another request.
				/// </summary>
				public void Do(string str)
				{
					var atx = mycache.ProcessReply (g, str);
					if (atx.Annotation<BelongsToFolder>() != null)
						mycache._Find (g, atx);
					else
						lock (mycache._all) {
							mycache._foreign [g] = atx;
							mycache.onchange.Fire ();
						}
				}
				/// <summary>
				/// Adds an error stub under the uuid to the main list, so later Find calls return
				/// it instead of fetching again.
				/// </summary>
				public void Fail(Exception ex)
				{
					XElement xx = new XElement ("attachment", new XAttribute ("uuid", g.ToString ("N")));
					xx.SetAttributeValue ("error", ex.Message);
					mycache._Find (g, xx);
				}
			}
			/// <summary>
			/// Shape of the message received on the attachment-added channel.
			/// </summary>
			public class attachmentjson  // REST protocol
			{
				public Guid uuid { get; set; }
				public string title { get; set; }
				public string extension { get; set; } 
				public Guid alternateuuid { get; set; }
				public int folderid { get; set;}
				public Int64 modifyTime { get; set;}
				public Int64 rowcreated { get; set; }
				public int ContentLength { get; set;}
				public string status { get; set;}
				public int formNumber  { get; set;}
				public string distrib { get; set;}
				public bool temporary { get; set; }
				public int createdby { get; set; }
			}
			/// <summary>
			/// A null message yields a bare element with no uuid.
			/// </summary>
			XElement ProcessReply(string channel, attachmentjson js)
			{
				XElement xx = new XElement ("attachment");
				if (js == null)
					return xx;
				xx.SetAttributeValue ("uuid", js.uuid.ToString ("N"));
				xx.SetAttributeValue ("title", js.title);
				xx.SetAttributeValue ("extension", js.extension);
				xx.SetAttributeValue ("ContentLength", js.ContentLength.ToString ());
				xx.SetAttributeValue ("folderid", js.folderid.ToString());
				if (channel != null && channel.StartsWith ("attachment-added#")) {
					Guid fid;
					// For "attachment-added#<folder>" the text after '#' must equal forfolder to
					// mark membership.
					if (Guid.TryParse (channel.Split ('#') [1], out fid) && fid == forfolder)
						xx.AddAnnotation (new BelongsToFolder () );
				}
				xx.SetAttributeValue ("status", js.status);
				xx.SetAttributeValue ("formNumber", js.formNumber.ToString ());
				if (js.modifyTime > 0)
					xx.SetAttributeValue ("timestamp", js.modifyTime.ToString ());
				if (js.rowcreated > 0)
					xx.SetAttributeValue ("rowcreated", js.rowcreated.ToString ());
				if (js.alternateuuid != Guid.Empty)
					xx.SetAttributeValue ("alternateuuid", js.alternateuuid.ToString ("N"));
				return xx;
			}
			/// <summary>
			/// On a parse failure the raw reply is kept in the error attribute. Fields are copied
			/// only when the reply's "id" equals g; otherwise the element carries just the uuid.
			/// </summary>
			XElement ProcessReply(Guid g, string str)
			{
				XElement xx = new XElement ("attachment", new XAttribute ("uuid", g.ToString ("N")));
				Dictionary<string, object> p = null;
				try {
					p = CTJSON.JSONParsing.ParseExact (str) as Dictionary<string, object>;
				} catch {
					xx.SetAttributeValue ("error", str);
				}
				if (p != null)
				{
					object j = null;
					if (p.TryGetValue ("id", out j) && j != null && j.ToString ().ToGuidOrEmpty () == g) 
					{
						if (p.TryGetValue ("title", out j) && j != null)
							xx.SetAttributeValue ("title", j.ToString ());
						if (p.TryGetValue ("ext", out j) && j != null)
							xx.SetAttributeValue ("extension", j.ToString ());
						if (p.TryGetValue ("size", out j) && j != null)
							xx.SetAttributeValue ("ContentLength", j.ToString ());
						if (p.TryGetValue ("folder", out j) && j != null && j is Dictionary<string,object>) {
							object oi = null;
							var fol = j as Dictionary<string,object>;
							if (fol.TryGetValue ("rowid", out oi) && oi != null)
								xx.SetAttributeValue ("folderid", oi.ToString ());
							// Membership requires the nested folder uuid to equal the current
							// forfolder, so replies after a folder change count as foreign.
							if (fol.TryGetValue ("uuid", out oi) && oi != null && oi.ToString().ToGuidOrEmpty() == forfolder) {
								xx.AddAnnotation (new BelongsToFolder ());
							}
						}
						if (p.TryGetValue ("status", out j) && j != null)
							xx.SetAttributeValue ("status", j.ToString ());
						// A value of "0" is skipped, matching the positive-value checks in the
						// message overload.
						if (p.TryGetValue ("form", out j) && j != null && j.ToString()!="0")
							xx.SetAttributeValue ("formNumber", j.ToString ());
						if (p.TryGetValue ("lastmodified", out j) && j != null && j.ToString()!="0")
							xx.SetAttributeValue ("timestamp", j.ToString ());
						if (p.TryGetValue ("posted", out j) && j != null && j.ToString()!="0")
							xx.SetAttributeValue ("rowcreated", j.ToString ());
						if (p.TryGetValue ("alternateuuid", out j) && j != null)
							xx.SetAttributeValue ("alternateuuid", j.ToString ());
							
					}
				}
				return xx;
			}
		}
  }

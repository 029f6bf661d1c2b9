/*
 * Wraps a DataCore that holds one folder's state and exposes it through named associations,
 * sandboxes, clones and change notification. The core is either loaded from XML or created blank
 * from the platform's main folder type. Load problems are recorded in the core rather than thrown,
 * and they make the container read-only. GetAssoc and SetAssoc send some names to the core's pull
 * fields and keep every other name in a dictionary of PullField entries that is filled lazily.
 * Sandboxes are containers stored as "sandbox_" associations on a root container, and each sandbox
 * forwards its lookups to that root through master.
 */
using System;
using System.Linq;
using CT;
using BriveRex;
using ExtendedDataSpace;
using System.Collections.Generic;
using System.Xml.Linq;
using Policy;
using Mismo;
using BelroRel;

namespace Norbelor
{
	[Provider]
	public class DataContainer : PropertyNotifier, IDataContainer, ICTNamespaceResolver
	{
		private DataCore thiscore;
		public DataCore core { get { return thiscore; } }

		public XElement createdfrom { get; private set; }
		public Platform myplatform { get; private set; }

		/// <summary>
		/// Incremented with Interlocked by both constructors and by the finalizer, so dcalloc minus
		/// dcfree counts the containers not yet finalized.
		/// </summary>
		public static int dcalloc = 0;
		public static int dcfree = 0;

		/// <summary>
		/// A container whose core is null counts as discarded, and setting the flag on it is
		/// ignored.
		/// </summary>
		public bool Discarded
		{
			get{ if (thiscore == null) return true;
				return core.Discarded;}
			set{ if (thiscore == null) return; core.Discarded = value;}
		}

		/// <summary>
		/// Writes the core's UUID directly. SetKey offers no route for this, because it only
		/// accepts long, DateTime or IFolder values.
		/// </summary>
		internal Guid BypassUUID
		{
			get{return thiscore.uuid;}
			set{ thiscore.uuid = value;}
		}

		/// <summary>
		/// Maps each association name to its field. GA creates an entry only when a real dependent
		/// is passed, and SetAssoc creates one only for a non-null value. All lookups and inserts
		/// happen under a lock on this dictionary.
		/// </summary>
		public Dictionary<string, PullField<object>> associations = new Dictionary<string, PullField<object>> ();
		public Dictionary<string, listactivationrecord> listitemsactive = new Dictionary<string, listactivationrecord>();
		private PullProperty<bool> pull_testonly = new PullProperty<bool>();
		private PullProperty<bool> pull_viable = new PullProperty<bool>();

		private object critsec = new object();

		/// <summary>
		/// Builds a container from serialized folder XML. Only a null session or platform throws;
		/// any load failure becomes a fatal error in the core.
		/// </summary>
		public DataContainer(Repository sess, object norbelor, bool reado, Platform platte, bool minim)
		{
			System.Threading.Interlocked.Increment(ref dcalloc);
			// Wires the generators of the two pull properties before anything can read TestOnly or
			// Viable.
			Pulls ();

			NS = this;
			if (sess == null) throw new Exception("A non-null session repository must be provided to create a DataContainer");
			Session = sess;
			if (platte == null) throw new Exception("A non-null platform must be provided to create a DataContainer");
			// Holds null when the source is not an XElement, and CloneContainer then falls back to
			// the core's current XML.
			createdfrom = norbelor as XElement;
			myplatform = platte;
			thiscore = new DataCore ();
			thiscore.IsReadOnly = reado;
			thiscore.effectiveContainer = this;
			try{
				thiscore.LoadXml( norbelor, minim );
				if (!thiscore.HasErrors) {
					// The missing-UUID check runs only after a load without errors, so a failed
					// load does not also report a missing UUID.
					if (thiscore.uuid == Guid.Empty) {
						thiscore.AddFatal (new Exception ("This folder has no UUID assignment"));
					}
				}}
			catch (Exception e){
				thiscore.AddFatal( e ); }
			// Accepting changes here makes the freshly loaded state read as ModifyStatus.NoChange.
			thiscore.AcceptChanges();
			if (thiscore.HasErrors)
			{
				thiscore.IsReadOnly = true;
				OnFolderErrors( thiscore.errors );
			}
		}

		~DataContainer()
		{
			System.Threading.Interlocked.Increment(ref dcfree);
		}

		/// <summary>
		/// Builds a blank container whose folder type comes from the platform.
		/// </summary>
		public DataContainer(Repository sess, Platform platte)
		{
			System.Threading.Interlocked.Increment(ref dcalloc);
			Pulls ();

			NS = this;
			if (sess == null) throw new Exception("A non-null session repository must be provided to create a DataContainer");
			Session = sess;
			if (platte == null) throw new Exception("A non-null platform must be provided to create a DataContainer");
			myplatform = platte;
			thiscore = new DataCore ();
			thiscore.effectiveContainer = this;

			bool baderror = false;
			// The lookup must yield exactly one derived type, and that type must have no further
			// derivations; anything else is logged as an unknown main folder type.
			var maintran = myplatform.LookupTran ("51.$$") as Tran;
			if (maintran == null || maintran.deriveinto == null || maintran.deriveinto.Count != 1 ||
				(maintran.deriveinto [0].deriveinto != null && maintran.deriveinto [0].deriveinto.Any ())) {
				ErrorManagement.WriteToLog( "Unable to determine the main folder type for target '" + platte.Target + "'\r\n");
				baderror = true;
			} else {
				if (thiscore.SetTarget (maintran.deriveinto [0]) != DataCore.PresetResult.Success) {
					baderror = true;
				}
			}
			// A new container gets a fresh UUID, a long id of 0 until SetKey assigns one, and a
			// creation date in local time.
			thiscore.uuid = Guid.NewGuid();
			thiscore.pullf_longid.Set(0);
			thiscore.creationdate = DateTime.Now;
			thiscore.AcceptChanges ();
			// On failure the container is still returned, but as read-only, and unlike the loading
			// constructor it does not call OnFolderErrors.
			if (baderror) thiscore.IsReadOnly = true;
		}

		#region containers

		public  BriveRex.CTDataProviderBase Root
		{get{ return thiscore.Root;}}

		public BriveRex.CTDataProviderBase MainFolder
		{get{return thiscore.MainFolder;}}

		/// <summary>
		/// Static hook that receives the core's error list when a load fails. It does nothing until
		/// a caller assigns a handler.
		/// </summary>
		public static System.Action<IEnumerable<string>> OnFolderErrors = 
			(ig) => {};

		#endregion

		#region namespace manager

		/// <summary>
		/// Set only on sandboxes. Every sandbox call is forwarded to it, so all sandboxes are
		/// stored on the root container.
		/// </summary>
		public IDataContainer master { get; set; }
		/// <summary>
		/// A sandbox named "abc" is the association "sandbox_abc". Passing a null handle makes GA
		/// return null when no entry exists, instead of creating one. An empty name returns the
		/// root itself.
		/// </summary>
		public IDataContainer FindSandbox(string nm)
		{
			if (master != null) return master.FindSandbox (nm);
			if (string.IsNullOrEmpty (nm)) return this;
			var xlabb = "sandbox_" + nm;
			return GetAssoc ((IHandle)null, xlabb) as IDataContainer;
		}
		public IDataContainer CreateSandbox(string nm)
		{
			// Returns an existing sandbox first, so creating the same name twice yields the same
			// container.
			IDataContainer had = FindSandbox (nm);
			if (had != null) return had;
			if (master != null) return master.CreateSandbox (nm);
			var made = CloneContainer (CloneType.Empty, null) as DataContainer;
			if (made == null)
				return null;
			var xlabb = "sandbox_" + nm;
			this.SetAssoc (xlabb, made);
			made.master = this;
			return made;
		}
		/// <summary>
		/// Finds the association whose value is this exact container and strips the 8-character
		/// "sandbox_" prefix from its key. Returns null if there is no such association.
		/// </summary>
		public string GetSandboxId(IDataContainer ofc)
		{
			if (ofc == null) return null;
			return associations.Where ( a => a.Key.StartsWith("sandbox_") &&
				ofc == a.Value.Look ).Select (a => a.Key.Substring (8)).FirstOrDefault ();
		}
		#endregion

		#region basic dictionary services (for XDict)

		/// <summary>
		/// When varycore is true, GetAssoc reads the value from a core pull field in its switch.
		/// Other names from the table fall through to GA.
		/// </summary>
		public class assocInfo
		{
			public object fault;
			public bool varycore;
			public assocInfo(bool init = false){varycore = init;}
		}

		/// <summary>
		/// Built once. CompareExchange ensures concurrent first callers all get the same
		/// dictionary, and the extra copy built by the losing caller is discarded.
		/// </summary>
		private static Dictionary<string,assocInfo> corebased = null;
		private static Dictionary<string,assocInfo> getcorebased()
		{
			if (corebased != null) return corebased;
			var res = new Dictionary<string,assocInfo> ();
			res["issues"] = new assocInfo(false);
			res["journal"] = new assocInfo(false);
			res["uuid"] = new assocInfo(false);
			res["createdon"] = new assocInfo(false){fault = DateTime.MinValue};
			res["norbelor"] = new assocInfo(false){fault = new XElement("none")};
			res["creator"] = new assocInfo(true){fault = "no creator found"};
			res["creatorid"] = new assocInfo(true){fault = 0L};
			res["creatorob"] = new assocInfo(true);
			res["folderviable"] = new assocInfo(true);
			res["longid"] = new assocInfo(true){fault=0L};
			System.Threading.Interlocked.CompareExchange(ref corebased, res, null);
			return corebased;
		}
		/// <summary>
		/// Takes issues that have a grace period and a true group definition, then returns their
		/// earliest expected date. An issue with no expected date counts as DateTime.MaxValue. For
		/// example, expected dates of none and March 3 give March 3, and if every date is missing
		/// the result is null.
		/// </summary>
		private DateTime? GetNextAction(IMarkDirty m, IHandle h)
		{
			var qis = GetAssoc (h, "IssuesManager") as IssuesManager;
			if (qis == null) return null;
			var qiss = qis.ComputeIssuesForPredicate( m, iss => iss.pull_daysgrace.Get(m).HasValue)
				.ToList();
			if (qiss.Any() == false) return null;
			qiss.RemoveAll( par => par.pull_groupdef.Get(m) == false );
			if (qiss.Any() == false) return null;
			DateTime min = qiss.Min( iss => iss.pull_expected.Get(m).GetValueOrDefault(DateTime.MaxValue) );
			if (min == DateTime.MaxValue) return null;
			return min;
		}
		/// <summary>
		/// Computes "nextaction" on demand and reads the varycore names from core pull fields with
		/// m as the dependent. Every other name, including core names such as "uuid", is resolved
		/// by GA.
		/// </summary>
		public object GetAssoc (IMarkDirty m, string n)
		{
			if (n == null) return null;
			if (n == "nextaction") { return GetNextAction (m, MarkDirty.GetHandle(m)); }
			var info = getcorebased ();
			assocInfo fliptype;
			if (info.TryGetValue (n, out fliptype)) {
				if (fliptype.varycore)
				{
					switch (n) {
					case "folderviable":return thiscore.pull_folderviable.Get (m);
					case "longid": return thiscore.pullf_longid.Get (m);
					case "creator": return thiscore.pull_creator.Get (m);
					case "creatorid": return thiscore.pullf_creatorid.Get (m);
					case "creatorob": return thiscore.pull_creatorob.Get (m);
					}
				}
			}
			return GA(n, m);
		}
		/// <summary>
		/// Same routing as the IMarkDirty overload, except that the handle is cast to IMarkDirty
		/// for the core pull fields.
		/// </summary>
		public object GetAssoc (IHandle h, string n)
		{
			if (n == null) return null;
			if (n == "nextaction") { return GetNextAction (h, h); }
			var info = getcorebased ();
			assocInfo fliptype;
			if (info.TryGetValue (n, out fliptype)) {
				if (fliptype.varycore)
				{
					switch (n) {
					case "folderviable":return thiscore.pull_folderviable.Get ((IMarkDirty)h);
					case "longid": return thiscore.pullf_longid.Get ((IMarkDirty)h);
					case "creator": return thiscore.pull_creator.Get ((IMarkDirty)h);
					case "creatorid": return thiscore.pullf_creatorid.Get ((IMarkDirty)h);
					case "creatorob": return thiscore.pull_creatorob.Get ((IMarkDirty)h);
					}
				}
			}
			return GA(n, h);
		}
		/// <summary>
		/// Fixed names are served straight from the core. "norbelor" and "full_norbelor" differ
		/// only in the flag passed to CurrentXml. Any other name is looked up in associations.
		/// </summary>
		private object GA(string n, IMarkDirty m)
		{
			if (n == null) return null;
			if (n == "DataCore") return thiscore;
			if (n == "journal") return thiscore.journal;
			if (n == "issues") {
				XElement xe = thiscore.pullf_issues.Get (m);
				if (xe == null) return null;
				// Annotates the issues element with the main folder once, so later reads find the
				// annotation already in place.
				if (xe.Annotation<CTDataProviderBase> () == null && MainFolder != null) {
					xe.AddAnnotation (MainFolder);
				}
				return xe;
			}
			if (n == "uuid") return thiscore.uuid;
			if (n == "createdon") return thiscore.creationdate;
			if (n == "norbelor") return thiscore.CurrentXml (true);
			if (n == "full_norbelor") return thiscore.CurrentXml (false);
			if (n == "HasFatalErrors") return thiscore.HasFatalErrors;
			if (n == "AllObjects") return thiscore.AllObjects ();
			PullField<object> res = null;
			lock (associations) {
				if (!associations.TryGetValue (n, out res)) {
					// A null dependent or a ForceWait only peeks, and it leaves no empty entry
					// behind.
					if (m == null || m is ForceWait)
						return null;
					res = associations [n] = new PullField<object> { MainThreadNotify = MarkDirty.DoNothing };
				}
			}
			// Read outside the lock so that Get cannot run while the dictionary is held.
			return res.Get (m);
		}
		/// <summary>
		/// Returns the value held before the assignment. "nextaction" cannot be assigned, so the
		/// call just returns the computed value.
		/// </summary>
		public object SetAssoc (string n, object setat)
		{
			if (n == null) return null;
			if (n == "nextaction") return GetNextAction(null,null);
			if (n == "creatorid") { long xld = thiscore.pullf_creatorid.Look;
				// Null becomes 0. A value that cannot convert is swallowed and the old id is kept,
				// yet the old id is still returned.
				try{ long xf = setat == null ? 0L : System.Convert.ToInt64(setat);
					thiscore.pullf_creatorid.Set(xf); } catch {}
				return xld;}

			if (n == "folderviable") {
				DateTime? efect = thiscore.pull_folderviable.Current;
				DateTime? befect = null;
				// A null or empty value clears viability. A DateTime from year 1800 onward is kept
				// as given, while an earlier one clears it. Any other value, such as Viable's
				// "True", stamps the current UTC time.
				if (setat == null || string.IsNullOrEmpty( setat.ToString() ))
				{
					befect = null;
				}
				else if (setat is DateTime) {
					DateTime sattime = (DateTime)setat;
					if (sattime.Year >= 1800)
						befect = sattime;
				}
				else
				{
					befect = DateTime.UtcNow;
				}
				thiscore.setfolderviable (befect);
				return efect;
			}

			if (n == "norbelor")
				return new Exception ("You are not permitted to assign to the 'norbelor' value of the container.");
			PullField<object> wh = null;
			lock (associations) {
				if (!associations.TryGetValue (n, out wh)) {
					// Assigning null to a name that does not exist yet creates nothing.
					if (setat == null) return null;
					wh = associations [n] = new PullField<object>(setat)
						{ MainThreadNotify = MarkDirty.DoNothing };
				}
			}
			var prev = wh.Look;
			wh.Set (setat);
			return prev;
		}
		#endregion

		#region INamespaceResolver

		/// <summary>
		/// The root reports an empty id. A sandbox that the master cannot find reports an
		/// explanatory message instead of null.
		/// </summary>
		public string SandboxId {
			get {
				if (master == null) return string.Empty;
				var sid = master.GetSandboxId (this);
				if (sid == null) return "Unable to deterime the sandbox id";
				return sid;
			}
		}
		public ICTNamespaceResolver NS { get; set; }

		#endregion

		#region IBackendData
		public Repository Session
		{
			get;
			private set;
		}
        public Repository TargetRepository
        {
            get
            {
                if (Session == null) return null;
                // The target repository is stored in the session under the "TargetInfo" key.
                return Session.Get<Repository>("TargetInfo");
            }
        }
		public object GetPlatform (IHandle h)
		{
			return myplatform;
		}
		/// <summary>
		/// Accepts an ObjNode, or a MismoWrapper or CTDataProviderBase that unwraps to one. The
		/// object is valid only if it belongs to the core's inorder collection.
		/// </summary>
		public bool IsValidObject(object j)
		{
			ObjNode ob = j as ObjNode;
			MismoWrapper mx = j as MismoWrapper;
			if (mx != null) ob = mx.UnWrap<ObjNode> ();
			if (ob == null) {
				CTDataProviderBase bp = j as CTDataProviderBase;
				if (bp == null) return false;
				ob = bp.UnWrap<ObjNode> ();
				if (ob == null) return false;
			}
			var a = thiscore.inorder;
			if (a == null) return false;
			return a.Contains (ob);
		}
		#endregion

		#region IWorkingData

		public CTDataProviderBase[] Deserialize(string label)
		{
			// An empty label gives an empty array, while a parse failure gives null, so callers
			// can tell the two apart.
			if (string.IsNullOrEmpty(label)) return new CTDataProviderBase[0];
			var q = thiscore.ParseRefs (label);
			if (q == null) return null;
			return q.Cast<CTDataProviderBase> ().ToArray ();
		}
		public CTDataProviderBase CreateOne(ITran type)
		{
			Tran tt = type as Tran;
			if (tt == null) return null;
			return thiscore.NewObject (tt);
		}
		/// <summary>
		/// Variation with modifications produces a VaryComponent over this container. Empty
		/// produces a blank container for the same platform. Flex, or Variation without
		/// modifications, reloads a new writable container from XML.
		/// </summary>
		public IDataContainer CloneContainer(CloneType type, string modifs)
		{
			if (myplatform == null) {
				ErrorManagement.WriteToLog("Unable to clone container in Norbelor.DataContainer: myplatform is null\r\n");
				return null;}
			if (type == CloneType.Variation && !string.IsNullOrEmpty(modifs))
			{
				var vcmp = new VaryComponent (this);
				vcmp.ApplyVariations (modifs);
				return vcmp;
			}
			if (type == CloneType.Empty)
			{
				var dco = new DataContainer (Session, myplatform);
				dco.Session = Session;
				dco.NS = NS;
				return dco;
			}
			if (type == CloneType.Flex || type == CloneType.Variation)
			{
				// A read-only container that was loaded from XML is cloned from a copy of that
				// XML, which drops unsaved edits. Otherwise the current XML, including edits, is
				// used.
				var bent = (createdfrom != null) && this.IsReadOnly ?
					new XElement(createdfrom) : // don't include changes that were not saved
					thiscore.CurrentXml (true); // include changes
				var newf = new DataContainer (Session, bent, false, myplatform, true);
				newf.NS = NS;
				// Recording the clone kind and the source is what makes KindOfClone and
				// VariationOf report them.
				newf.thiscore.asclone = type;
				newf.thiscore._variationsource = this;
				return newf;
			}
			return null;
		}
		public IDataContainer VariationOf{get{return thiscore._variationsource;}}
		public CloneType KindOfClone{get{return thiscore.asclone;}}
		public void PutToBackground(Action a)
		{
			if (a == null) return;
			thiscore.poolpump.Add (a);
		}
		public void TakeFromBackground(Action a)
		{
			if (a == null) return;
			thiscore.poolpump.Remove (a);
		}
		public void AddError(Exception ex)
		{
			if (ex == null) return;
			thiscore.AddError (ex);
		}

		/// <summary>
		/// Returns the UUID for Guid, the long id for long and the creation date for DateTime. Any
		/// other type gives null.
		/// </summary>
		public object GetKey(Type t)
		{
			if (t == typeof(Guid))
			{
				return thiscore.uuid;
			}
			if (t == typeof(long))
			{
				return thiscore.pullf_longid.Look;
			}
			if (t == typeof(DateTime))
			{
				return thiscore.creationdate;
			}
			return null;
		}
		public bool SetKey(object o)
		{
			if (o == null) return false;
			// Rejects negative ids, and rejects dates unless their year is strictly after 2000.
			if (o is long)
			{
				var ol = (long)o;
				if (ol >= 0)
				{
					thiscore.pullf_longid.Set (ol);
					return true;
				}
				return false;
			}
			if (o is DateTime)
			{
				var odt = (DateTime)o;
				if (odt.Year > 2000)
				{
					thiscore.creationdate = odt;
					return true;
				}
				return false;
			}
			// For an IFolder, copies its id, creation date, creator and seed flag. It returns true
			// even if the nested SetKey calls reject their values.
			var fold = o as IFolder;
			if (fold == null) return false;
			SetKey (fold.IdSync);
			SetKey (fold.CreatedAbs);
			SetAssoc ("creatorid", fold.CreatorSync);
			SetAssoc( "shareable", fold.Seed == true ? "seed" : "private" );
			return true;
		}
		#endregion

		#region ISaveManager
		public bool IsReadOnly
		{
			get{ return thiscore.IsReadOnly; }
		}
		public bool Writeable
		{
			get{ return IsReadOnly == false; }
		}
		#endregion

		#region ability switches
		/// <summary>
		/// Serves as the generator of pull_testonly and passes its own dependent to GetAssoc. When
		/// the value changes, CheckTestOnly raises "TestOnly".
		/// </summary>
		private bool compute_testonly(IMarkDirty m)
		{
			var res = GetAssoc( m, "TestOnly" );
			return Cast.GetBoolean (res);
		}
		private void CheckTestOnly()
		{
			_Raise ("TestOnly");
		}
		public bool TestOnly
		{
			get{ return pull_testonly.Get (null); }
			set{ SetAssoc ("TestOnly", value); }
		}
		#region viability

		/// <summary>
		/// The folder is viable whenever the "folderviable" association holds any date.
		/// </summary>
		private bool compute_viable(IMarkDirty m)
		{
			var res = GetAssoc( m, "folderviable" );
			return res != null;
		}
		private void CheckViable()
		{
			_Raise ("Viable");
		}
		public bool Viable
		{
			get{ return pull_viable.Get (null); }
			set{
				if (value) ErrorManagement.DoMessageNotification(
					"This folder will remain viable until reset by the administrator.");
				else ErrorManagement.DoMessageNotification(
					"This folder will stay non-viable so long as there is at least one unsatisfied issue that controls folder viability. Otherwise the effect will be temporary.");
				// true is passed as the string "True", which SetAssoc turns into the current UTC
				// time. false is passed as null, which clears the value.
				SetAssoc ("folderviable", value ? "True" : null); }
		}

		#endregion
		#endregion

		private void Pulls()
		{
				pull_testonly.generate = this.compute_testonly;
				pull_testonly.MainThreadNotify = this.CheckTestOnly;
				pull_viable.generate = this.compute_viable;
				pull_viable.MainThreadNotify = this.CheckViable;
		}

		#region listmgr

		/// <summary>
		/// Keys missing from the new map are set to null rather than removed, so records that
		/// handles already hold stay shared. Present keys are then added or updated.
		/// </summary>
		public void SetListActivation( Dictionary<string,bool> current )
		{
			if (current == null) current = new Dictionary<string, bool>();
			lock (listitemsactive)
			{
				foreach (KeyValuePair<string,listactivationrecord> kvp in listitemsactive)
				{
					bool res;
					if (current.TryGetValue (kvp.Key, out res) == false) 
						kvp.Value.v = null;
					else
						kvp.Value.v = res;
				}
				foreach (KeyValuePair<string,bool> kvp in current)
				{
					listactivationrecord dst;
					if (!listitemsactive.TryGetValue (kvp.Key, out dst)) 
						listitemsactive [kvp.Key] = dst = new listactivationrecord();
					dst.v = kvp.Value;
				}
			}
		}
		/// <summary>
		/// A null key gives false. An unknown key gets a fresh record, so a later SetListActivation
		/// reaches it. The handle is added to the record's ch outside the dictionary lock.
		/// </summary>
		public bool? GetListActivation(IHandle h, string key)
		{
			if (key == null) return false;
			listactivationrecord lar;
			lock (listitemsactive)
			{
				if (!listitemsactive.TryGetValue (key, out lar))
				{
					listitemsactive [key] = lar = new listactivationrecord ();
				}
			}
			lar.ch.Add (h);
			return lar.v;
		}
		#endregion

		#region 
		public CTDataProviderBase[] AllocatePseudoObjects(int n)
		{
			return thiscore.AllocatePseudoObjects (n);
		}

		#region prosecution
		public void LogAuditRecord(string entity, string ctxt, string symbol, string oldvalue, string newvalue)
		{
			thiscore.LogAuditRecord (entity, ctxt, symbol, oldvalue, newvalue);
		}
		public void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, IStep step)
		{
			thiscore.StoreStep (src, target, step);
		}
		#endregion
		#endregion

		#region display and encoding
		/// <summary>
		/// An unsaved temporary modification takes priority over a saved modification. The setter
		/// can only move toward NoChange, or from Modified to Saved; setting Modified does nothing.
		/// </summary>
		public ModifyStatus Modifications
		{
			get
			{
				if (thiscore.pullf_tempmodified.Look) return ModifyStatus.Modified;
				if (thiscore.pullf_modified.Look) return ModifyStatus.Saved;
				return ModifyStatus.NoChange;
			}
			set
			{
				if (value == Modifications) return;
				if (value == ModifyStatus.NoChange)
					thiscore.AcceptChanges();
				else if (value == ModifyStatus.Saved && Modifications == ModifyStatus.Modified)
					thiscore.pullf_tempmodified.Set(false);
			}
		}
		private event EventHandler onaltered;
		/// <summary>
		/// Copies the delegate under the lock and invokes it outside, so handlers may subscribe or
		/// unsubscribe without deadlocking.
		/// </summary>
		private void RingModify()
		{
			EventHandler q;
			lock(critsec)
			{
				q = onaltered;
			}
			if (q == null) return;
			q (this, new EventArgs ());
		}

		public bool HasAlteredHandler(EventHandler e)
		{
			Delegate[] d = null;
			lock (critsec)
			{
				if (onaltered == null) return false;
				d = onaltered.GetInvocationList();
			}
			return d.Contains(e);
		}

		/// <summary>
		/// The first subscriber hooks the core's WhenTempModified, and removing the last one
		/// unhooks it. A subscriber that arrives while the core is already temp-modified is called
		/// at once, outside the lock.
		/// </summary>
		public event EventHandler OnAltered
		{
			add{
				bool isready = false;
				lock(critsec)
				{
					bool first = onaltered == null;
					onaltered += value;
					if (first)
						thiscore.WhenTempModified += RingModify;
					isready = thiscore.pullf_tempmodified.Look;
				}
				if (isready) value (this, new EventArgs ());
			}
			remove{
				lock (critsec)
				{
					onaltered -= value;
					if (onaltered == null)
						thiscore.WhenTempModified -= RingModify;
				}
			}
		}

		#endregion

		#region DPs

		[DataSpace("presentationDS")]
		public static CTDataProviderBase mkpresentation(CTDataProviderBase from, CTDataProviderBase orig)
		{
			// Checks the distinct sessions of both providers and returns the first one that holds
			// a "presentationDS".
			var cands = new CTDataProviderBase[] { 
				from, orig }.Distinct();
			var osn = cands.Where (j => j != null).Select (k => k.Session).Distinct().ToList ();
			foreach (Repository wo in osn) {
				if (wo == null)
					continue;
				var gn = wo.Get<PresentationDS> ("presentationDS");
				if (gn != null)
					return gn;
			}
			return null;
		}
		[DataSpace("folderDS")]
		public static CTDataProviderBase mkfolder( CTDataProviderBase mainf, CTDataProviderBase orig )
		{
			// Prefers the original provider and falls back to the main folder.
			return orig ?? mainf;
		}
		public CTDataProviderBase FindNamespace(string namesp, CTDataProviderBase thi)
		{
			// "Sandbox." is 8 characters, so "Sandbox.abc" resolves the sandbox "abc". A bare
			// "Sandbox." passes an empty name, which resolves to the root container.
			if (namesp.StartsWith ("Sandbox.")) {
				var instr = namesp.Substring (8);
				IDataContainer dc = FindSandbox (instr);
				if (dc == null) return null;
				return dc.Root;
			}
			if (thi == null) return null;
			return InitAttribute.MapNamespace (namesp, thi, thi);
		}
		#endregion
	}
}

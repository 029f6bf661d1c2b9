/*
 * Applies data presets to a data container whenever its target, company or preset definitions
 * change. Chained PullProperty values carry each step: target repository, then target and company,
 * then the standard and company-specific XML, then two layered DHCSet clusters, one for data
 * presets and one for issue presets. SetDirty schedules Execute after a short delay. _Execute
 * evaluates the clusters against the current stable answers and skips the run when neither answer
 * sheet has changed. Otherwise it applies list activation, forms presets, shared-issue activation
 * and per-context data presets, in that order.
 */
using CT;
using Deadlock;
using CT.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Policy;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using BriveRex;
namespace CTData {
	/// <summary>
	/// Holds cached answer sheets and cluster references across runs, so an instance must live as
	/// long as its container; the constructor registers it on the container under "DataHMonitor".
	/// </summary>
	public class DataHMonitor : PropertyNotifier,IMarkDirty,IWeakTarget {
		public bool Indeterminate { get; set; }
		public void Validate() {

		}
		/// <summary>
		/// Several calls in quick succession collapse into one delayed Execute.
		/// </summary>
		public void SetDirty() {
			// A run that is already scheduled will see the latest state, so no second job is
			// queued.
			if (TrackedJob.IsPending(Execute)) return;
			// RetardExecution picks the longer 1500 ms delay, which lets bursts of changes settle
			// before presets are evaluated.
			int delay = RetardExecution ? 1500 : 300;
			mysynch.RunDelayed(Execute,delay);
		}
		public bool Async {
			get { return false; }
		}
		public void SetDirtyAndClear(){
			SetDirty();
		}
		public static bool UseTriggers = true;
		public static bool RetardExecution = true;
		Repository session = null;
		PullProperty<Repository> pull_targetrepos = new PullProperty<Repository>();
		PullProperty<string> pull_target = new PullProperty<string>();
		/// <summary>
		/// Picks the repository that holds the target. The TargetInfo sub-repository wins if its
		/// Target is non-empty, then the session if its own Target is non-empty, and otherwise
		/// Repository.InProcess.
		/// </summary>
		private Repository compute_targetrepos(IMarkDirty m) {
			var h = MarkDirty.GetHandle(m);
			var ti = session.Get<Repository>(h, "TargetInfo");
			if (ti != null) {
				var t = ti.Get<string>(h, "Target");
				if (!string.IsNullOrEmpty(t)) return ti;
			}
			if (!string.IsNullOrEmpty(session.Get<string>(h, "Target")))
				return session;
			else
				return Repository.InProcess;
		}
		/// <summary>
		/// Reads Target from whichever repository compute_targetrepos chose, so the target and its
		/// source cannot disagree.
		/// </summary>
		private string compute_target(IMarkDirty m){
			var myrepos = pull_targetrepos.Get(m);
			if (myrepos == null) return null;
			var h = MarkDirty.GetHandle(m);
			return myrepos.Get<string>(h, "Target");
		}
		public PullProperty<XElement> pull_standardxml = new PullProperty<XElement>();
		public PullProperty<StandardDataH> pull_standard = new PullProperty<StandardDataH>();
		/// <summary>
		/// Unwraps the shared StandardDataH into its loaded XML. A missing result while loading is
		/// returned through m.Indet rather than as a plain null.
		/// </summary>
		public XElement compute_standardxml(IMarkDirty m) {
			var obj = pull_standard.Get(m);
			if (obj == null) return null;
			var r = obj.pullf_result.Get(m);
			if (r == null) return m.Indet<XElement>(null);
			return r;
		}
		/// <summary>
		/// Without a target there is nothing to load, so the result is handed back through m.Indet.
		/// </summary>
		public StandardDataH compute_standard(IMarkDirty m) {
			var myrepos = pull_targetrepos.Get(m);
			if (myrepos == null) return m.Indet<StandardDataH>(null);
			var h = MarkDirty.GetHandle(m);
			var target = myrepos.Get<string>(h, "Target");
			if (string.IsNullOrEmpty(target)) return m.Indet<StandardDataH>(null);
			// GetOrCreate under the key "StandardDataH" means one loader per repository, shared by
			// every monitor that resolves to that repository.
			return myrepos.GetOrCreate<StandardDataH>(h, "StandardDataH", () => new StandardDataH(target));
		}
		PullProperty<string> pull_company = new PullProperty<string>();
		/// <summary>
		/// The company comes from the container's main folder. An empty answer is passed through
		/// m.Indet rather than returned as-is.
		/// </summary>
		private string compute_company(IMarkDirty m) {
			var md = mycontainer?.MainFolder;
			if (md == null) return null;
			var rs = md.getcompany(MarkDirty.GetAction(m));
			if (string.IsNullOrEmpty(rs)) return m.Indet<string>(rs);
			return rs;
		}
		IDataContainer mycontainer = null;
		EnhancedSyncContext mysynch = EnhancedSyncContext.Cur();
		bool? smartstyle = null;
		/// <summary>
		/// Binds each pull to its compute method. Only the two source pulls get a real notifier:
		/// they raise StandardSource and CompanySource; all the others do nothing on change.
		/// </summary>
		private void Pulls() {
			pull_company.generate = compute_company;
			pull_company.MainThreadNotify = MarkDirty.DoNothing;
			pull_companysource.generate = compute_companysource;
			pull_companysource.MainThreadNotify = CheckCompanySource; // A change in DataH notification
			pull_dhcompanydef.generate = compute_dhcompanydef;
			pull_dhcompanydef.MainThreadNotify = MarkDirty.DoNothing;
			pull_dhcompanyxml.generate = compute_dhcompanyxml;
			pull_dhcompanyxml.MainThreadNotify = MarkDirty.DoNothing;
			pull_issuepresets.generate = compute_issuepresets;
			pull_issuepresets.MainThreadNotify = MarkDirty.DoNothing;
			pull_presets.generate = compute_presets;
			pull_presets.MainThreadNotify = MarkDirty.DoNothing;
			pull_standard.generate = compute_standard;
			pull_standard.MainThreadNotify = MarkDirty.DoNothing;
			pull_standardsource.generate = compute_standardsource;
			pull_standardsource.MainThreadNotify = CheckStandardSource; // A change in DataH notification
			pull_standardxml.generate = compute_standardxml;
			pull_standardxml.MainThreadNotify = MarkDirty.DoNothing;
			pull_target.generate = compute_target;
			pull_target.MainThreadNotify = MarkDirty.DoNothing;
			pull_targetrepos.generate = compute_targetrepos;
			pull_targetrepos.MainThreadNotify = MarkDirty.DoNothing;
		}
		PullProperty<DHCompanyDef> pull_dhcompanydef = new PullProperty<DHCompanyDef>();
		PullProperty<XElement> pull_dhcompanyxml = new PullProperty<XElement>();
		PullProperty<DHCSet> pull_presets = new PullProperty<DHCSet>();
		PullProperty<DHCSet> pull_issuepresets = new PullProperty<DHCSet>();
		/// <summary>
		/// ismartstyle may be null. In that case the style is read from a main-folder value, and it
		/// is true only when that value equals "SmartFolderType".
		/// </summary>
		public DataHMonitor(IDataContainer idc,bool? ismartstyle) {
			// SetDirty and RunDelayed depend on mysynch, so construction fails outright without an
			// enhanced sync context.
			if (mysynch == null) throw new Exception("DataHMonitor requires an enhanced sync context");
			mycontainer = idc;
			// A null, read-only or session-less container leaves the monitor unwired: no pulls are
			// bound and no run is scheduled.
			if (mycontainer == null) return;
			if (mycontainer.IsReadOnly) return;
			session = mycontainer.Session;
			if (session == null) return;
			smartstyle = ismartstyle;
			if (!smartstyle.HasValue){
				var s1s2 = Cast.ToString(mycontainer.MainFolder?.GetValueOf("$$159"));
				if (string.IsNullOrEmpty(s1s2)) smartstyle = false;
				else if (s1s2 == "SmartFolderType") smartstyle = true;
				else smartstyle = false;
			}
			// Pulls must be bound before SetDirty, since the first Execute reads every pull.
			mycontainer.SetAssoc("DataHMonitor",this);
			Pulls();
			SetDirty();
			} // constructor
		/// <summary>
		/// The company-target repository comes from session, target and company. A DHCompanyDef is
		/// created there once, under "datah", and reused afterwards.
		/// </summary>
		DHCompanyDef compute_dhcompanydef(IMarkDirty m){
			var company = pull_company.Get(m);
			var target = pull_target.Get(m);
			var myrepos = BriveRex._ProfileSource.company_target_repository(session,m,target,company);
			if (myrepos == null) return m.Indet<DHCompanyDef>(null);
			return myrepos.GetOrCreate<DHCompanyDef>(MarkDirty.GetHandle(m), "datah", () => new DHCompanyDef(target,company));
		}
		XElement compute_dhcompanyxml(IMarkDirty m){
			var obj = pull_dhcompanydef.Get(m);
			if (obj == null) return m.Indet<XElement>(null);
			var result = obj.pullf_raw.Get(m);
			if (result == null) return m.Indet<XElement>(result);
			return result;
		}
		/// <summary>
		/// Builds the data-preset cluster with two layers, added in call order: company-target XML
		/// first, then standard XML. Smart or dumb style follows smartstyle.
		/// </summary>
		DHCSet compute_presets(IMarkDirty m) {
			var standard = pull_standardxml.Get(m);
			var sourceforcompany = pull_dhcompanyxml.Get(m);
			// Both XML pulls are read before the check, so each is requested on every evaluation
			// even when the first is indeterminate.
			if ((m != null) && m.Indeterminate) return null;
			var cluster = new DHCSet("u","q",false,smartstyle.GetValueOrDefault() ? DHCSet.SmartStyle.Smart : DHCSet.SmartStyle.Dumb){referenceContainer = mycontainer};
			cluster.AddLayerLowToHigh(sourceforcompany,"CompanyTargetDataH");
			cluster.AddLayerLowToHigh(standard,"StandardDataH");
			return cluster;
		}
		/// <summary>
		/// Same layering as compute_presets, but built with the issue flag set and SmartStyle.Both,
		/// because issue presets are evaluated separately.
		/// </summary>
		DHCSet compute_issuepresets(IMarkDirty m) {
			var standard = pull_standardxml.Get(m);
			var sourceforcompany = pull_dhcompanyxml.Get(m);
			if ((m != null) && m.Indeterminate) return null;
			var cluster = new DHCSet("u","q",true,DHCSet.SmartStyle.Both){referenceContainer = mycontainer};
			cluster.AddLayerLowToHigh(sourceforcompany,"CompanyTargetDataH");
			cluster.AddLayerLowToHigh(standard,"StandardDataH");
			return cluster;
		}
		public PullField<bool> InExecute = new PullField<bool>();
		AnswerSheet basedonscope = new AnswerSheet();
		DHCSet basedondefs = null;
		// separate issue presets because they're scraped in advance
		DHCSet ibasedondefs = null;
		AnswerSheet ibasedonscope = new AnswerSheet();
		/// <summary>
		/// Set from the container's "shareable" value; true only when that value's text is "seed".
		/// </summary>
		bool isseed = false;
		/// <summary>
		/// Diagnostic record of everything the last run applied, exposed through GetDump.
		/// </summary>
		System.Xml.Linq.XElement firedbyscope = null;
		/// <summary>
		/// Counts Execute calls during a run: 1 means only the running one, more means changes
		/// arrived mid-run.
		/// </summary>
		int recursiondepth = 0;
		void Execute(){
			if (disabled) return;
			// Only the first caller starts a run. For example, two Execute calls during a run push
			// the count to 3, and the run then schedules exactly one rerun when it finishes.
			if (Interlocked.Increment(ref recursiondepth) > 1) return;
			var task = ExecuteAsync();
		}
		/// <summary>
		/// The finally block runs even when _Execute throws, so InExecute and the recursion counter
		/// are always reset.
		/// </summary>
		async Task ExecuteAsync() {
			try {
				var outcome = await _Execute();
			} finally {
				InExecute.Set(false);
				// Exchange reads the counter and clears it in one step, so an Execute that arrives
				// now starts a fresh run.
				var was = Interlocked.Exchange(ref recursiondepth,0);
				if (was > 1) SetDirty();
			}
		}
		PullProperty<string> pull_companysource = new PullProperty<string>();
		PullProperty<string> pull_standardsource = new PullProperty<string>();
		/// <summary>
		/// True when there is no container or it has been discarded; checked before and during a
		/// run so presets are never written into a dead container.
		/// </summary>
		bool disabled {
			get {
				if (mycontainer == null) return true;
				if (mycontainer.Discarded) return true;
				return false;
			}
		}
		/// <summary>
		/// Matches on the last seven characters only, against four fixed codes. Strings shorter
		/// than seven characters never match.
		/// </summary>
		static bool IsZipRelated(string s) {
			if (s == null) return false;
			var len = s.Length;
			if (len < 7) return false;
			var last7 = s.Substring(len - 7);
			switch (last7) {
			case "CT14301":
			case "CT14302":
			case "CT14303":
			case "CT14304":
				return true;
			}
			return false;
		}
		/// <summary>
		/// The "dherrors" marker on the container is set under lock, so the user notification
		/// appears at most once per container, even when several threads report errors.
		/// </summary>
		static void NotifyDHError(CTDataProviderBase db){
			if (db == null) return;
			var dc = db.MyContainer;
			if (dc == null) return;
			lock (dc) {
				if (dc.GetAssoc(null,"dherrors") != null) return;
				dc.SetAssoc("dherrors","yes");
			}
			ErrorManagement.DoMessageNotification("Presets had some errors. See MelneFenLog.txt");
		}
		// used as a syncwrapped function, so presets should be de-serialized before calling this
		internal static void DataPresetsOnly(FlatOut presets,CTDataProviderBase mo,XElement collector = null) {
			if ((presets == null) || !presets.Any()) return;
			if (mo == null) return;
			var db = mo.SafeSerial;
			var nonissue = presets.Where(pr => !pr.Key.Contains(":")).ToList();
			// Presets that are marked leaveAlone or carry contentions are not applied; only their
			// keys are recorded under leaveAlone_contentions.
			var suppresspresets = nonissue.Where(pr => pr.Value.leaveAlone || (pr.Value.contentions != null)).ToList();
			if (suppresspresets.Any()) {
				nonissue.RemoveAll(pr => pr.Value.leaveAlone || (pr.Value.contentions != null));
				var leavealone_contentions = new XElement("leaveAlone_contentions");
				foreach (var sp in suppresspresets) {
					leavealone_contentions.Add(new XElement("u",new XAttribute("q",sp.Key)));
				}
				collector?.Add(leavealone_contentions);
			}
			// Difference orders by descending ExecutionPriority, then by key, so higher-priority
			// presets are set first.
			nonissue.Sort(Difference);
			var rd = new RepetitionDetect();
			var bs = new BatchSet(false);
			foreach (var presetok in nonissue) {
				var pk = presetok.Key;
				var pv = presetok.Value.outcome;
				// Keys matching IsZipRelated are only noted in the BatchSet here; they are planned
				// and executed together after the loop.
				if (IsZipRelated(pk)) {
					bs.See(mo, pk, pv, SetFlags.EvalShortCircuitFailures | SetFlags.EvalOnFailure);
					continue;
				}
				var u = new XElement("u",new XAttribute("q",pk),pv);
				collector?.Add(u);
				// The first call only probes: it reports whether setting the path would expand
				// data or change it, without writing.
				var probe = mo.SetValueOf(pk,pv,SetFlags.JustProbeMatches | SetFlags.JustProbeExpandOnPathFailure | SetFlags.NoFocusChange | SetFlags.EvalShortCircuitFailures | SetFlags.EvalOnFailure);
				var pr1 = probe as ProbeResult;
				if (pr1 != null) {
					// The path will create new data, so the value is really set. A
					// CTDataProviderBase result is the new location and is always recorded for
					// conflict detection.
					if (pr1.willPathExpand) {
						using (new SyncWrap("preset")) {
							probe = mo.SetValueOf(pk,pv,SetFlags.NoFocusChange | SetFlags.EvalShortCircuitFailures | SetFlags.EvalOnFailure);
						}
						if (probe == null) {
							// consumed by setting eval
							continue;
						}
						var cdpb = probe as CTDataProviderBase;
						if (cdpb != null) {
							// Newly generated data--always report this
							var rands = mo.SymbolFor(pk);
							rd.Detect(cdpb,rands,pv,pk);
							continue;
						}
					} else if (pr1.willChangeData) {
						// Before writing, the location is checked for an earlier preset from
						// another path. If one exists, this value is skipped and the conflict is
						// reported after the loop.
						var rands = mo.SymbolFor(pk);
						if (rd.Detect(pr1.locationOfData as CTDataProviderBase,rands,pv,pk)) {
							continue;
						}
						using (new SyncWrap("preset")) {
							probe = mo.SetValueOf(pk, pv, SetFlags.NoFocusChange | SetFlags.EvalShortCircuitFailures | SetFlags.EvalOnFailure);
						}
						if (probe == null) {
							// consumed by setting eval
							continue;
						}
					}
				}
				// Any set step can return an Exception. A HumanScentException only tags the
				// record; any other exception is reported with its path and value and triggers the
				// one-time notification.
				var probeex = probe as Exception;
				if (probeex != null) {
					if (probeex is HumanScentException) {
						u.SetAttributeValue("smelled","human");
					} else {
						u.SetAttributeValue("error",probeex.Message);
						var dhex = new Exception("Datahelper error: setting path '" + db + "/" + pk + "' to value '" + pv + "'",probeex);
						ErrorManagement.ReportException(dhex);
						NotifyDHError(mo);
					}
				}
			} // non-zip
			// Yield returns only locations reached by two or more paths. Each one is logged with
			// its value and the paths that tried to set it.
			var revs = rd.Yield();
			if (revs.Any()) {
				// report
				NotifyDHError(mo);
				foreach (var kvp in revs) {
					var rt = kvp.Key;
					foreach (var bad in kvp.Value) {
						var msg = bad.Value;
						var skey = bad.Key ?? "";
						foreach (var se in msg) {
							var sv = se ?? "";
							ErrorManagement.WriteToLog("Conflicting presets: Data Location=" + db + "/" + rt + ", " + sv + " => [" + skey + "]\r\n");
						}
					}
				}
			}
			// Plan immaterial sets that include zip formats
			bs.Plan();
			// HumanScentException entries are dropped from the plan errors. Any other plan error
			// cancels the whole batch, so no part of it is written.
			bs.Errors.RemoveAll(j => j is HumanScentException);
			if (!bs.Errors.Any()) {
				// Perform those sets
				using (new SyncWrap("preset")) {
					bs.Execute();
				}
			}
			// The batch can raise new errors while it executes, so the same filter runs again
			// before logging.
			bs.Errors.RemoveAll(j => j is HumanScentException);
			if (bs.Errors.Any()) {
				ErrorManagement.WriteToLog("Presets: Batch set errors: " + bs.AllErrors + "\r\n");
				NotifyDHError(mo);
			}
		}
		/// <summary>
		/// Fresh empty answer sheets force the next run to compare against new state. Restarting
		/// both loaders refetches the standard and company XML.
		/// </summary>
		public void Reload(){
			basedonscope = new AnswerSheet();
			ibasedonscope = new AnswerSheet();
			var xst = pull_standard.Get(null);
			if (xst != null) xst.Restart();
			var dcf = pull_dhcompanydef.Get(null);
			if (dcf != null) dcf.Restart();
		}
		/// <summary>
		/// Like Reload, but each loader is awaited for up to two seconds, and no default value is
		/// accepted in place of a result.
		/// </summary>
		public async Task ReloadAsync() {
			basedonscope = new AnswerSheet();
			ibasedonscope = new AnswerSheet();
			var xst = await new SyncEvalPull<StandardDataH>(pull_standard.Get) {AllowDefault = false}.Get(TimeSpan.FromSeconds(2));
			if (xst != null) xst.Restart();
			var dcf = await new SyncEvalPull<DHCompanyDef>(pull_dhcompanydef.Get) {AllowDefault = false}.Get(TimeSpan.FromSeconds(2));
			if (dcf != null) dcf.Restart();
		}
		/// <summary>
		/// Each early return yields a short reason string describing why the run stopped.
		/// Indeterminate is cleared first so that it reflects only the pulls read during this run.
		/// </summary>
		async Task<string> _Execute(){
			Indeterminate = false;
			if (mycontainer == null) return "no container";
			if (mycontainer.IsReadOnly) return "container is readonly";
			var db = mycontainer.MainFolder;
			if (db == null) return "container has no mainfolder object";
			var hh = MarkDirty.GetResponsiveHandle(this);
			object sharemode;
			XElement top;
			// Both values are read through the responsive handle. If either one is not settled
			// yet, the run stops instead of acting on partial state.
			sharemode = db.MyContainer.GetAssoc(hh,"shareable");
			top = db.MyContainer.GetAssoc(hh,"issues") as XElement;
			if (hh.Indeterminate) return "indeterminate result for shareable flag/issues xml";
			if (sharemode == null) isseed = false;
			else isseed = String.Equals(sharemode.ToString(), "seed");
			// Pulls are read with this as the tracker, so a later change to company, target or
			// either cluster calls SetDirty.
			if (string.IsNullOrEmpty(pull_company.Get(this))) return "empty company";
			if (string.IsNullOrEmpty(pull_target.Get(this))) return "emtpy target";
			var pcluster = pull_presets.Get(this);
			if (pcluster == null) return "null preset cluster";
			var icluster = pull_issuepresets.Get(this);
			if (icluster == null) return "null issue cluster";
			if (Indeterminate) return "indeterminate target,company, preset cluster, or issue cluster";
			// A new cluster object means new definitions, so the cached answers are dropped and the
			// stable-scope shortcut below cannot falsely match (an empty sheet would match a scope
			// without conditions).
			if (pcluster != basedondefs) {
				basedonscope = null;
				basedondefs = pcluster;
			}
			if (icluster != ibasedondefs) {
				ibasedonscope = null;
				ibasedondefs = icluster;
			}
			AnswerSheet scopenow;
			AnswerSheet iscopenow;
			try {
				// The disabled callback lets preparation stop if the container is discarded
				// midway. An UnstableException ends the run with its message.
				scopenow = await pcluster.PrepareStableAnswers(this,db,() => disabled);
				iscopenow = await icluster.PrepareStableAnswers(this, db, () => disabled);
			} catch (DHCSet.UnstableException uex) {
				return uex.Message;
			}
			// Presets are reapplied only when at least one answer sheet differs from the one used
			// last time.
			if (scopenow.Equals(basedonscope) && iscopenow.Equals(ibasedonscope)) return "stable frameset unchanged";
			if (disabled) return "disabled before frameset could be used";
			// From here on, InExecute stays true until ExecuteAsync's finally block clears it.
			InExecute.Set(true);
			basedonscope = scopenow;
			ibasedonscope = iscopenow;
			AllOuts presets = basedondefs.EvaluateEffective(basedonscope);
			AllOuts ipresets = ibasedondefs.EvaluateEffective(ibasedonscope);
			firedbyscope = new XElement("fired");
			FlatOut ob21presets;
			// A missing "OB21" context acts as an empty set, so the list, forms and issue steps
			// below still run and simply do nothing.
			if (!presets.TryGetValue("OB21",out ob21presets)) ob21presets = new FlatOut();
			// handle listactivation activation
			var listrelated = ob21presets.Where(pr => pr.Key.StartsWith("l:") && !string.IsNullOrWhiteSpace(pr.Value.outcome)).ToList();
			// Takes "l:" keys with a non-blank outcome, and only the first entry per list name
			// counts. For example, "l:abc" with "0012" gives abc true and fires "1".
			var listkeys = new Dictionary<string,bool>();
			foreach (var lrel in listrelated) {
				var lkey = lrel.Key.Substring(2);
				if (!listkeys.ContainsKey(lkey)) {
					var offer = Offered(lrel.Value.outcome);
					listkeys[lkey] = offer;
					firedbyscope.Add(new XElement("u",new XAttribute("q",lrel.Key),offer ? "1" : "0"));
				}
			}
			// Each forms preset is written straight to the main folder. Unlike data presets,
			// leaveAlone and contentions are only recorded here, not used to skip the write.
			var formsrelated = ob21presets.Keys.Where(k => k.StartsWith("forms:")).ToList();
			var bluepresets = new Dictionary<string,string>();
			foreach (var f in formsrelated) {
				var foutcome = ob21presets[f];
				var ans = foutcome.outcome;
				using (new SyncWrap("preset")) {
					db.SetMainValueOf(f,ans,SetFlags.EvalShortCircuitFailures | SetFlags.EvalOnFailure);
				}
				// Forms presets outside "forms:using/" are also collected; the BluePresetDict
				// built from them is grouped by form number.
				if (!f.StartsWith("forms:using/")) bluepresets[f] = ans;
				var record = new XElement("u",new XAttribute("q",f),ans);
				if (foutcome.contentions != null) record.SetAttributeValue("contentions",foutcome.contentions.Count);
				if (foutcome.leaveAlone) record.SetAttributeValue("leaveAlone","True");
				firedbyscope.Add(record);
			}
			// handle issue activation
			var myman = mycontainer.GetAssoc(MarkDirty.GetResponsiveHandle(this),"IssuesManager") as IssuesManager;
			// Issue activation needs both an IssuesManager and the container's issues XML; without
			// either, this whole step is skipped.
			if ((myman != null) && (top != null)) {
				var sharedissues = ibasedondefs.SharedIssues;
				FlatOut mf1presets;
				if (!ipresets.TryGetValue("OB21", out mf1presets)) mf1presets = new FlatOut();
				// Old-style "issue:" keys are not applied; they are logged and reported as an
				// error on the issue cluster.
				var oldstyleissues = mf1presets.Keys.Where(k => k.StartsWith("issue:")).ToList();
				if (oldstyleissues.Any()) {
					ErrorManagement.WriteToLog("Presets contained old-style issue activations (based on 'About').  These have been deprecated.\r\n");
					ibasedondefs.NotifyError();
				}
				var newstyleissues = mf1presets.Keys.Where(k => k.StartsWith("issueref:")).ToList();
				var activated = new Dictionary<Guid, XElement>();

				// A key activates a shared issue only when its outcome is exactly "1" and its GUID
				// is among SharedIssues. Any other outcome leaves setto null.
				foreach (var ky in newstyleissues) {
					var ans = mf1presets[ky].outcome;
					// Removes the "issueref:" prefix (nine characters), leaving the GUID text.
					// Text that doesn't parse becomes Guid.Empty.
					var refersto = ky.Substring(9);
					XElement setto = null;
					Guid referstog;
					if (!Guid.TryParse(refersto, out referstog)) referstog = Guid.Empty;
					if (IsOne(ans) && !sharedissues.TryGetValue(referstog, out setto)) setto = null;

					// The activated copy is tagged dh, sys and shared, which is how later runs
					// recognise issues the system created.
					if (setto != null) {
						// Deactivation doesn't get here
						setto = new XElement(setto);
						setto.SetAttributeValue("dh", "True");
						setto.SetAttributeValue("sys","True");
						setto.SetAttributeValue("shared","True");
						firedbyscope.Add(new XElement(setto));
						activated[referstog] = setto;
					}
					setto = null;
				}
				// go through and get the uuids for anything in there
				var exists = top.Elements("issue").
					Attributes("uuid").
					GroupBy(c => c.Value.GUIDFromString()).
					ToDictionary(k => k.Key,k => k.Select(s => s.Parent).ToList());
				// Reconciles existing issues against activations, grouped by uuid. A uuid's entry
				// leaves activated whether or not it is used, so a uuid held only by user issues
				// never gets a system duplicate.
				foreach (var exi in exists) {
					XElement latestdef=null;
					if (!activated.TryGetValue(exi.Key, out latestdef)) latestdef = null;
					else activated.Remove(exi.Key);
					// Issues whose uuid maps to Guid.Empty are all released. For any other uuid
					// only issues marked both dh and shared count as system issues, and a uuid
					// with no system issues is left alone.
					if (exi.Key == Guid.Empty) {
						// mark them all for release
						exi.Value.ForEach(pup => myman.GetOrCreateIssue(pup).MarkedToRelease = true);
					}else {
						// go through the list and get all of the system-created values
						var sysexi = exi.Value.Where(c => c.Attributes("dh").Any(k => k.Value == "True") && (c.Attributes("shared").Any(k => k.Value == "True"))).ToList();
						// if none of them are system created, leave them alone
						if (!sysexi.Any()) {
							continue;
						}
						// if only some of them are system created, release those
						if (sysexi.Count < exi.Value.Count) {
							// A uuid held by both user and system issues keeps only the user ones.
							sysexi.ForEach(pup => myman.GetOrCreateIssue(pup).MarkedToRelease = true);
						}
						// if there is no match make them go away
						else if (latestdef == null) {
							sysexi.ForEach(pup => myman.GetOrCreateIssue(pup).MarkedToRelease = true);
						}
						// keep the first one and override it
						else {
							// The first system issue is kept and overwritten with the latest
							// definition; any extras are released, and so is the kept one if the
							// new XML makes it useless.
							var keep = sysexi.First();
							sysexi.RemoveAt(0);
							sysexi.ForEach(pup => myman.GetOrCreateIssue(pup).MarkedToRelease = true);
							var ikeep = myman.GetOrCreateIssue(keep);
							ikeep.SetNormalizedXml(latestdef.ToString());
							if (ikeep.IsUseless) ikeep.MarkedToRelease = true;
							latestdef = null;
						}
					}
				}
				// add anything that must be
				foreach (var remain in activated) {
					// Activations with no existing issue become new issues, unless they wrap
					// nothing or are useless.
					var newboy = new Issue(myman) { Shared = remain.Value };
					if (newboy.Wrapped == null) continue;
					if (newboy.IsUseless) continue;
					Issue.AddIssueToTree(top, newboy);
				}
			}
			Outcome DHC = null;
			// For a seed container the "CT13040" preset is dropped. Otherwise its priority of
			// -1000000 places it after presets with higher priority in Difference's order.
			if (ob21presets.TryGetValue("CT13040",out DHC)) {
				if (isseed) {
					ob21presets.Remove("CT13040");
				}else {
					DHC.ExecutionPriority = -1000000;
				}
			}
			// Each key of presets is a serialized context. If it deserializes to no provider,
			// DataPresetsOnly returns without doing anything for it.
			foreach (var db1 in presets) {
				var cxstr = db1.Key;
				var ctx = db.MyContainer.Deserialize(cxstr)?.FirstOrDefault();
				var subfired = new XElement("data",new XAttribute("context",cxstr));
				firedbyscope?.Add(subfired);
				DataPresetsOnly(db1.Value,ctx,subfired);
			}
			// List activation is applied after all data presets.
			db.SetListActivation(listkeys);
			// Example: "forms:12/a" and "forms:12/b" land in one NameValueCollection under key 12.
			// Paths without a numeric form number group under 0.
			var gby = bluepresets.GroupBy(bp => Fnumin(bp.Key)).
				ToDictionary(g => g.Key, g => MakeNV(g));
			mycontainer.SetAssoc("BluePresetDict",gby);
			return "firedscope: " + (firedbyscope?.Elements().Count().ToString() ?? "null");
		}
		/// <summary>
		/// Subtracts a from b so that larger priorities sort first; equal priorities fall back to
		/// String.Compare on the keys.
		/// </summary>
		static int Difference(KeyValuePair<string,Outcome> a,
			KeyValuePair<string,Outcome> b) {
			var r = b.Value.ExecutionPriority - a.Value.ExecutionPriority;
			if (r != 0) return r;
			return String.Compare(a.Key,b.Key);
		}
		public static bool IsOne(string totest) { return (totest != null) && totest.Equals("1"); }
		/// <summary>
		/// "1" is true. An all-digit string of up to 16 digits is true when its value isn't zero,
		/// so "007" is true and "000" is false. Text containing '&lt;' counts only if it parses as
		/// XML with Offered="1". Anything else, including "-1", is false.
		/// </summary>
		public static bool Offered(string v) {
			if (v == "1") return true;
			if (v == null) return false;
			if (v.Length == 0) return false;
			if (v.All(ch => Char.IsDigit(ch))) {
				if (v.Length > 16) return false;
				var rs = Convert.ToDecimal(v);
				return (rs != decimal.Zero);
			}else if(v.Contains('<')){
				// Unparseable XML is treated as not offered.
				try {
					var x = XElement.Parse(v);
					var o = x.Attribute("Offered");
					if ((o != null) && (o.Value == "1")) return true;
				}catch{
					;
				}
			}
			return false;
		}
		/// <summary>
		/// Reads the number between "forms:" and the next '/', so "forms:7/x" gives 7. Null, other
		/// prefixes and non-numeric text give 0.
		/// </summary>
		int Fnumin(string bluepresetpath) {
			if (bluepresetpath == null) return 0;
			if (!bluepresetpath.StartsWith("forms:")) return 0;
			var n1s = bluepresetpath.Substring(6).Split('/').First();
			if (string.IsNullOrEmpty(n1s)) return 0;
			int f = 0;
			if (!Int32.TryParse(n1s,out f)) return 0;
			return f;
		}
		/// <summary>
		/// If the same key appears twice, the later value wins, because the indexer assignment
		/// replaces the earlier one.
		/// </summary>
		NameValueCollection MakeNV(IEnumerable<KeyValuePair<string,string>> kvpairs) {
			var nv = new NameValueCollection();
			foreach (var kvp in kvpairs) nv[kvp.Key] = kvp.Value;
			return nv;
		}
		/// <summary>
		/// Tracks, for each data location, which preset paths tried to set it and to what value;
		/// two or more distinct paths on one location count as a conflict.
		/// </summary>
		public class RepetitionDetect {
			readonly Dictionary<string,Dictionary<string,HashSet<string>>> hits = new Dictionary<string,Dictionary<string,HashSet<string>>>();
			/// <summary>
			/// Null provider, symbol or path is never recorded and never reported as a conflict. A
			/// null value is stored as the empty string.
			/// </summary>
			public bool Detect(CTDataProviderBase b,ISymbol s,string val,string pathused) {
				if (b == null) return false;
				if (s == null) return false;
				if (pathused == null) return false;
				var vals = val ?? string.Empty;
				// The location key combines the provider's serial with the symbol, so the same
				// symbol in different providers stays separate.
				var key = b.SafeSerial + ":" + s;
				Dictionary<string,HashSet<string>> frompaths;
				if (!hits.TryGetValue(key,out frompaths)) hits[key] = frompaths = new Dictionary<string,HashSet<string>>();
				HashSet<string> pths;
				if (!frompaths.TryGetValue(vals,out pths)) frompaths[vals] = pths = new HashSet<string>();
				pths.Add(pathused);
				// Counts paths across all values. For example, path A setting "5" returns false; a
				// second path B setting "7" or "5" returns true. The same path repeated is counted
				// once.
				return frompaths.SelectMany(cl => cl.Value).Count() > 1;
			}
			/// <summary>
			/// Returns only locations with two or more paths; the inner dictionaries are handed
			/// back without copying.
			/// </summary>
			public Dictionary<string,Dictionary<string,HashSet<string>>> Yield() {
				var rs = new Dictionary<string,Dictionary<string,HashSet<string>>>();
				foreach (var kvp in hits) {
					if (kvp.Value.SelectMany(cl => cl.Value).Count() < 2) continue;
					rs[kvp.Key] = kvp.Value;
				}
				return rs;
			}
		}

		/// <summary>
		/// Loads and sanitises the standard datah.xml for one target, and exposes the result
		/// through pullf_result and its origin through Source.
		/// </summary>
		public class StandardDataH : PropertyNotifier,IRestartableResource {
			string target;
			void CheckSource() { _Raise("Source"); }
			void Pulls() {
				pullf_result.MainThreadNotify = MarkDirty.DoNothing;
				pullf_source.MainThreadNotify = CheckSource;
			}
			/// <summary>
			/// Keeps retrying every ten seconds until the in-process AddSubscription call for this
			/// target returns true.
			/// </summary>
			void CheckSubscription() {
				if (Repository.InProcess.Call<string,bool>("AddSubscription",target + ":StandardDataH")) return;
				new Delay(CheckSubscription,10000);
			}
			public PullField<XElement> pullf_result = new PullField<XElement>();
			internal PullField<string> pullf_source = new PullField<string>();
			/// <summary>
			/// Pulls must be bound before Restart sets Source, so the Source change notification is
			/// wired from the start.
			/// </summary>
			public StandardDataH(string t) {
				Pulls();
				target = t;
				if (!string.IsNullOrEmpty(target)) {
					CheckSubscription();
				}
				Restart();
			}
			public bool Refresh(string x) { return false; }
			public string InspectItem(string x) { return "No items can be inspected";
			}
			public string Source {
				get { return pullf_source.Get(null); }
				set { pullf_source.Set(value); }
			}
			/// <summary>
			/// An empty target yields a "none" element. A local alternate file is loaded
			/// synchronously; otherwise a web fetch runs and fills the result when it completes. A
			/// load or parse failure stores an "error" element with the message.
			/// </summary>
			public bool Restart() {
				if (string.IsNullOrEmpty(target)) {
					pullf_result.Set(new XElement("none"));
					Source = null;
					return true;
				}
				var url = Values.StaticResource(target, "datah.xml");
				// When TestAlternate returns a path, that local file replaces the download
				// entirely.
				var localxml = TestSupport.TestAlternate(url);
				if (localxml != null) {
					Source = localxml;
					try {
						pullf_result.Set(DHCompanyDef.Sanitize(XElement.Load(localxml)));
					}catch(Exception ex){
						FinishError(ex);
						return false;
					}
					return true;
				}

				var mgr = new WebManager("Fetching standard datah.xml for target " + target);
				Source = url;
				mgr.Url = url;
				mgr.AskUserToRetry = ErrorManagement.AbortRetryIgnore;
				// The fetch is retried twice before OnError runs. AskUserToRetry lets the user
				// choose abort, retry or ignore.
				mgr.RetryCount = 2;
				mgr.OnError = FinishError;
				mgr.Fetch(Finish);
				return true;
			}
			/// <summary>
			/// Both the fetch callback and the local-file path sanitise before publishing, so
			/// consumers always see DHCompanyDef.Sanitize output.
			/// </summary>
			void Finish(string s) {
				try {
					pullf_result.Set(DHCompanyDef.Sanitize(XElement.Parse(s)));
				}catch(Exception ex){
					FinishError(ex);
				}
			}
			void FinishError(Exception ex) {
				ErrorManagement.ReportException(ex);
				pullf_result.Set(new XElement("error",ex.Message));
			}
			public string Inspect() {
				var s = pullf_result.Look;
				if (s == null) return "no content";
				else return s.ToString();
			}
		}
		/// <summary>
		/// Builds diagnostics from the current answer sheets and the fired record. Sheets cleared
		/// by a cluster change are left out.
		/// </summary>
		public XElement GetDump() {
			var result = new XElement("DataHDump");
			if (basedonscope != null) {
				var xdiag = basedonscope.AsXml();
				xdiag.SetAttributeValue("SmartFolder", smartstyle.GetValueOrDefault().ToString());
				result.Add(xdiag);
			}
			if(ibasedonscope != null) {
				var xdiag = ibasedonscope.AsXml();
				xdiag.SetAttributeValue("ForIssues", "True");
				result.Add(xdiag);
			}
			if (firedbyscope != null) result.Add(firedbyscope);
			return result;
		}
		void CheckStandardSource() {
			_Raise("StandardSource");
		}
		/// <summary>
		/// Chains through the standard loader's own source field, so a change in that loader's
		/// origin also raises StandardSource here.
		/// </summary>
		string compute_standardsource(IMarkDirty m) {
			return pull_standard.Get(m)?.pullf_source.Get(m);
		}
		public string StandardSource {
			get {
				return pull_standardsource.Get(null);
			}
		}
		void CheckCompanySource() {
			_Raise("CompanySource");
		}
		/// <summary>
		/// Follows the company definition's Source. When the definition changes, CompanySource is
		/// raised through CheckCompanySource.
		/// </summary>
		string compute_companysource(IMarkDirty m) {
			return pull_dhcompanydef.Get(m)?.Source;
		}
		public string CompanySource {
			get {
				return pull_companysource.Get(null);
			}
		}
	} // DataH Monitor class
} // namespace CTData

/*
 * Binds one form definition to one database context inside a FocusForms manager, and derives its
 * workflow state, permissions, attachments and display values through pull properties. The
 * constructor stores the form, context and manager, then calls Pulls, which wires each pull
 * property to its compute function and to a Check method that raises change notifications for the
 * matching public property names. Most derived values start from pull_prepare: compute_state reads
 * the lone PrepareItem together with the attachment list, and capability flags such as CanEdit,
 * CanSkip, InTransition and IsCompleted are then derived from that state and the permission
 * string. Completing and correcting both go through the first PrepareItem, optionally bracketed by
 * timed notifications hooked onto Transitioned. Pull exposes many of these values by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Xml.Linq;
using CT;

using FormClass;
using AttachmentManager;
using BriveRex;

using Policy;

namespace FormManager
{
    public class FormInContext : AnnotationProvider, IFormInContext, INotifyPropertyChanged, INumberedForm, IPullPropertySource, IFormHeader
    {
        /// <summary>
        /// Handler that FireFormCompleted calls to archive a completed form. While it is null,
        /// FireFormCompleted shows a message and returns false. A null ArchiveJob from the handler
        /// also makes FireFormCompleted return false.
        /// </summary>
        public static Func<Guid, FormInContext, CTDataProviderBase, ArchiveJob> ArchiveCompletion = null;
        /// <summary>
        /// Special signet value. FireFormCompleted returns true without archiving when the stored
        /// signet equals it, and compute_myattachments drops attachments whose UUID equals it.
        /// </summary>
        public static Guid SignatureNotRequiredGuid = new Guid("01010000010105BB01010000010106BB");

        /// <summary>
        /// Position counted from the oldest attachment. The list is sorted newest first, so with
        /// three attachments the newest (index 0) gives 2 and the oldest gives 0. Returns -1 when
        /// chi is not an Attachment, when there is no list, or when chi is not in the list (IndexOf
        /// gives -1).
        /// </summary>
        public int compute_indexinhistory(IMarkDirty m, IFormInContext chi)
        {
          var a = chi as Attachment;
          if (a == null) return -1;
          var l = pull_myattachments.Get(m);
          if (l == null) return -1;
          var ix = l.IndexOf(a);
          if (ix < 0) return ix;
          return l.Count - ix - 1;
        }

        /// <summary>
        /// Passes a null mark, so this reading is not tied to any IMarkDirty.
        /// </summary>
        public int IndexInHistory(IFormInContext chi) { return compute_indexinhistory(null, chi); }

        /// <summary>
        /// Always null for this type.
        /// </summary>
        public IFormInContext LiveParent { get { return null; } }

        public override int GetHashCode() { return base.GetHashCode(); }
        /// <summary>
        /// Two instances are equal when they are the same reference, or when they share the same
        /// Form and the same Context reference.
        /// </summary>
        public override bool Equals(object obj)
        {
          var other = obj as FormInContext;
          if (other == this) return true;
          if (this == null || other == null) return false;
          if (Form != other.Form) return false;
          var context = Context;
          if (context == other.Context) return true;

          if (context == other.Context)
          {
            var myds = context.MyContainer;
            if (myds == null || myds != other.Context.MyContainer) return false;
            if (!myds.IsValidObject(context)) return false;
            return myds.IsValidObject(other.Context);
          }
          return false;
        }

        public bool IsHeader { get { return false; } } // FormInContext
        public string Step
        {
          get
          {
            // Null-safe: returns null instead of throwing when no form is attached.
            if (Form == null) return null;
            return Form.Step;
          }
        }
        public FormClass.Form Form { get; protected set; }

        #region "computed"

        /// <summary>
        /// Starts at one page until compute_numpages supplies the form's page count.
        /// </summary>
        private PullProperty<int> pull_numpages = new PullProperty<int>(1);
        /// <summary>
        /// Falls back to a single page without a form; otherwise reads the form's page count with
        /// the caller's mark.
        /// </summary>
        private int compute_numpages(IMarkDirty m)
        {
          if (Form == null) return 1;
          return Form.pull_pages.Get(m);
        }
        /// <summary>
        /// MaxPage mirrors NumPages, so both names are raised together.
        /// </summary>
        private void CheckNumPages()
        {
          base._Raise("NumPages");
          base._Raise("MaxPage");
        }
        public int NumPages { get { return pull_numpages.Get(); } }
        public int MaxPage { get { return NumPages; } }

        private PullProperty<int[]> pull_papersize = new PullProperty<int[]>();
        /// <summary>
        /// Gives null unless the form is fully loaded and has a ticket; only then is the ticket
        /// turned into a size by sizetouse.
        /// </summary>
        private int[] compute_papersize(IMarkDirty m)
        {
          var f = Form;
          if (f == null) return null;
          if (!(f.compute_mystate(m) == Form.LoadState.Loaded)) return null;
          var ticket = f.pull_myticket.Get(m);
          if (ticket == null) return null;
          return Form.sizetouse(ticket);
        }
        private void CheckPaperSize() {
          base._Raise("PaperSize");
        }
        public int[] PaperSize { get { return pull_papersize.Get(); } }

        /// <summary>
        /// Manager that supplies the attachment source and the edit-authority flag. The capability
        /// computations still check it for null.
        /// </summary>
        internal FocusForms within = null;

        /// <summary>
        /// Throws when the form, the context or the manager is missing. The three are assigned
        /// before Pulls wires the compute functions that read them.
        /// </summary>
        internal FormInContext(Form nug, CTDataProviderBase bi, FocusForms wi)
        {
          if (nug == null || bi == null) throw new Exception("FormInContext must have both a form definition and a database context");
          if (wi == null) throw new Exception("FormInContext must have a manager.");
          Form = nug;
          Context = bi;
          within = wi;

          Pulls();
        }

        /// <summary>
        /// Uses the ObjNode position when the provider, or its Context, is an ObjNode; otherwise
        /// falls back to the provider's SafeSerial.
        /// </summary>
        static string Rank(CTDataProviderBase b)
        {
          var ob = b as Norbelor.ObjNode;
          if (ob == null) ob = b.Context as Norbelor.ObjNode;
          if (ob == null) return b.SafeSerial;
          return ob.position.ToString();
        }
        /// <summary>
        /// Formats the container's Guid key with "N", 32 hex digits and no hyphens. A null
        /// container gives an empty string.
        /// </summary>
        static string UUIDof(IDataContainer idc)
        {
          if (idc == null) return string.Empty;
          return idc.GetKey<Guid>().ToString("N");
        }

        /// <summary>
        /// Key built as "number;rank;container-uuid". For example, form 12 at ObjNode position 3
        /// gives "12;3;" followed by the 32 hex digits. Returns an empty string when either input
        /// is null.
        /// </summary>
        internal static string buildkey(Form nug, CTDataProviderBase bi)
        {
          if (nug == null || bi == null) return string.Empty;
          return "" + nug.Number + ";" + FormInContext.Rank(bi) + ";" + FormInContext.UUIDof(bi.MyContainer);
        }

        internal PullProperty<WorkFlowState> pull_state = new PullProperty<WorkFlowState>();
        private PullListProperty<PrepareItem> pull_prepare = new PullListProperty<PrepareItem>();
        private PullProperty<Repository> pull_repository = new PullProperty<Repository>();
        internal PullProperty<TroubleCode> pull_trouble = new PullProperty<TroubleCode>();
        private PullProperty<bool> pull_stopprint = new PullProperty<bool>();
        private PullProperty<bool> pull_prohibited = new PullProperty<bool>();
        /// <summary>
        /// Pulls later replaces this MainThreadNotify with CheckCompletionObject.
        /// </summary>
        private PullProperty<CTDataProviderBase> pull_completionobject = new PullProperty<CTDataProviderBase>
          {
          MainThreadNotify = MarkDirty.DoSynchronous
          };
        internal PullProperty<WFAction> pull_completionaction = new PullProperty<WFAction>();
        internal PullCollection<Attachment> pull_myattachments = new PullCollection<Attachment>();
        internal PullProperty<Attachment> pull_currentattachment = new PullProperty<Attachment>();
        public PullCollection<Attachment> pull_myhistory = new PullCollection<Attachment>();
        internal PullProperty<bool> pull_hashistory = new PullProperty<bool>();
        public PullProperty<bool> pull_intransition = new PullProperty<bool>();
        private PullProperty<bool?> pull_iscompleted = new PullProperty<bool?>();
        internal PullProperty<bool> pull_candoundoskip = new PullProperty<bool>();
        private PullProperty<bool> pull_islive = new PullProperty<bool>();
        private PullProperty<bool> pull_canprepare = new PullProperty<bool>();
        private PullProperty<bool> pull_canedit = new PullProperty<bool>();
        private PullProperty<bool> pull_canhavecorrections = new PullProperty<bool>();
        private PullProperty<bool> pull_cancorrect = new PullProperty<bool>();
        private PullProperty<bool> pull_canskip = new PullProperty<bool>();
        private PullProperty<bool> pull_canunskip = new PullProperty<bool>();
        internal PullProperty<bool> pull_haveatta = new PullProperty<bool>();
        internal PullProperty<string> pull_permissions = new PullProperty<string>();
        /// <summary>
        /// Plain field rather than a computed pull. It is set through the Error property and
        /// cleared by Reset.
        /// </summary>
        private PullField<string> pullf_error = new PullField<string>();
        public PullProperty<string> pull_usepages = new PullProperty<string>();
        public PullProperty<string> pull_description = new PullProperty<string>();

        /// <summary>
        /// The compute functions read other pull properties with the mark they receive. Properties
        /// wired to MarkDirty.DoNothing raise no property name and are read mainly through Pull.
        /// </summary>
        private void Pulls()
        {
          pullf_error.MainThreadNotify = CheckError;

          pull_cancorrect.generate = compute_cancorrect;
          pull_cancorrect.MainThreadNotify = CheckCanCorrect;

          pull_canedit.generate = compute_canedit;
          pull_canedit.MainThreadNotify = CheckCanEdit;

          pull_canhavecorrections.generate = compute_canhavecorrections;
          pull_canhavecorrections.MainThreadNotify = CheckCanHaveCorrections;

          pull_canmakeimage.generate = compute_canmakeimage;
          pull_canmakeimage.MainThreadNotify = MarkDirty.DoNothing;

          pull_canprepare.generate = computecanprepare;
          pull_canprepare.MainThreadNotify = CheckCanPrepare;

          pull_canskip.generate = compute_canskip;
          pull_canskip.MainThreadNotify = CheckCanSkip;

          pull_canunskip.generate = compute_canunskip;
          pull_canunskip.MainThreadNotify = CheckCanUnSkip;


          pull_candoundoskip.generate = compute_candoundoskip;
          pull_candoundoskip.MainThreadNotify = CheckCanDoUndoSkip;

          pull_completionaction.generate = compute_completionaction;
          pull_completionaction.MainThreadNotify = CheckCompletionAction;

          pull_completionobject.generate = compute_completionobject;
          pull_completionobject.MainThreadNotify = CheckCompletionObject;

          pull_currentattachment.generate = compute_currentattachment;
          pull_currentattachment.MainThreadNotify = CheckCurrentAttachment;

          pull_description.generate = compute_description;
          pull_description.MainThreadNotify = CheckDescription;

          pull_hashistory.generate = compute_hashitory;
          pull_hashistory.MainThreadNotify = CheckHasHistory;

          pull_haveatta.generate = compute_haveatta;
          pull_haveatta.MainThreadNotify = CheckHaveAtta;


          pull_intransition.generate = compute_intransition;
          pull_intransition.MainThreadNotify = CheckInTransition;


          pull_iscompleted.generate = compute_iscompleted;
          pull_iscompleted.MainThreadNotify = CheckIsCompleted;

          pull_islive.generate = compute_islive;
          pull_islive.MainThreadNotify = CheckIsLive;

          pull_myattachments.generate = compute_myattachments;
          pull_myattachments.MainThreadNotify = CheckMyAttachments;

          pull_myhistory.generate = compute_myhistory;
          pull_myhistory.MainThreadNotify = CheckMyHistory;

          pull_numpages.generate = compute_numpages;
          pull_numpages.MainThreadNotify = CheckNumPages;

          pull_papersize.generate = compute_papersize;
          pull_papersize.MainThreadNotify = CheckPaperSize;

          pull_permissions.generate = compute_permissions;
          pull_permissions.MainThreadNotify = CheckPermissions;

          pull_prohibited.generate = compute_prohibited;
          pull_prohibited.MainThreadNotify = MarkDirty.DoNothing;

          pull_prepare.generate = compute_prepare;
          pull_prepare.MainThreadNotify = MarkDirty.DoNothing;

          pull_repository.generate = compute_repository;
          pull_repository.MainThreadNotify = MarkDirty.DoNothing;

          pull_signaturecount.generate = compute_signaturecount;
          pull_signaturecount.MainThreadNotify = MarkDirty.DoNothing;

          pull_state.generate = compute_state;
          pull_state.MainThreadNotify = CheckState;

          pull_stopprint.generate = compute_stopprint;
          pull_stopprint.MainThreadNotify = MarkDirty.DoNothing;

          pull_trouble.generate = compute_trouble;
          pull_trouble.MainThreadNotify = CheckTrouble;

          pull_usepages.generate = compute_usepages;
          pull_usepages.MainThreadNotify = CheckUsePages;
        }
        /// <summary>
        /// Clears only the error text. Computed pulls are left as they are.
        /// </summary>
        internal void Reset()
        {
          pullf_error.Set(null);
        }
        public CTDataProviderBase Context { get; protected set; }
        public CTDataProviderBase Event { get { return null; } }


        /// <summary>
        /// Builds one character per page script: '0' when the script returns "yes", meaning the
        /// page is skipped, otherwise '1'. When every script is empty, the result is the form's
        /// page count in '1's. For example, scripts for three pages where only page 2 returns "yes"
        /// give "101". Each script runs with an identity naming the form number and the 1-based
        /// page.
        /// </summary>
        private string compute_usepages(IMarkDirty m)
        {
          var rc = Form.pull_pageskipscripts.Get(m).ToList();
          var fpc = Form.pull_pages.Get(m);
          if (rc.All(k => string.IsNullOrEmpty(k))) return new string('1', fpc);
          var h = MarkDirty.GetHandle(m);
          var w = "PageSkip script, Form " + NumberAsForm + ", page ";
          var chars = rc.Select((k, i)  =>
            Cast.ToString(Context.ExecuteScriptAsync(w + (i + 1), h, k)) == "yes" ? '0' : '1')
            .ToArray();
          return new string(chars);
        }
        private void CheckUsePages() { base._Raise("UsePages"); }
        public string UsePages { get { return pull_usepages.Get(); } }

        /// <summary>
        /// Used for display and in BracketMe's wait message.
        /// </summary>
        public override string ToString() { return Description; }

        private void CheckDescription() { base._Raise("Description"); }
        /// <summary>
        /// Falls back to "Form N" while the form is not loaded or has no name. Otherwise the name
        /// is evaluated as a title template against this context.
        /// </summary>
        private string compute_description(IMarkDirty m)
        {
          var useless = pull_usepages.Get(m);
          var nug = Form;
          if (nug == null) return null;
          var mystate = nug.compute_mystate(m);
          if (mystate != Form.LoadState.Loaded) return "Form " + nug.Number;
          string ts = nug.pull_name.Get(m);
          if (string.IsNullOrEmpty(ts)) return "Form " + nug.Number;
          return Form.EvaluateFormTitle(m, ts, Context);
        }
        public string Description { get { return pull_description.Get(); } set { } }

        private void CheckError()
        {
          base._Raise("Error");
          base._Raise("HasError");
        }
        /// <summary>
        /// Returns early when the value is unchanged, so an equal value never reaches Set and
        /// raises no Error/HasError notification.
        /// </summary>
        public string Error
        {
          get { return pullf_error.Get(); }
          set
          {
            if (string.Equals(value, Error)) return;
            pullf_error.Set(value);
          }
        }
        public bool HasError { get { return !String.IsNullOrEmpty(Error); } }

        /// <summary>
        /// Runs the action through TrackedJob's background scheduler. The setters below use it to
        /// raise notifications asynchronously.
        /// </summary>
        void Back(System.Action a)
        {
          CT.TrackedJob.SchedBackground(a);
        }

        private void CheckBlockedByPre() { base._Raise("BlockedByPre"); }
        /// <summary>
        /// Decision tree over the PrepareItems. No form gives Unknown, no items gives Worksheet,
        /// more than one gives Bug. For a single item: skipped gives Skip. Skipped-or-completed
        /// gives Completed if an attachment's UUID matches the first completed action's assigned
        /// UUID; if none matches, an action error gives NotIssued, any attachment gives Retired,
        /// and otherwise Printed. When the item is neither, any attachment gives Requires and
        /// otherwise InWork. For example, a completed item whose assigned UUID matches no
        /// attachment, with no error and one older attachment present, gives Retired.
        /// </summary>
        internal WorkFlowState compute_state(IMarkDirty m)
        {
          WorkFlowState rc = WorkFlowState.Unknown;
          var nug = Form;
          if (nug == null) return rc;
          var pl = pull_prepare.Get(m).ToList();
          if (!pl.Any()) rc = WorkFlowState.Worksheet;
          else if (pl.Count > 1) rc = WorkFlowState.Bug;
          else
          {
            var pi = pl.First();
            if (pi.pull_skipped.Get(m)) rc = WorkFlowState.Skip;
            else if (pi.pull_skippedorcompleted.Get(m))
            {
              Guid uuidofatta = Guid.Empty;
              List<Attachment> l = null;
              Attachment assignedatt = null;
              var cw = pi.pull_firstcompleted.Get(m);
              if (cw != null)
              {
                uuidofatta = cw.GetAssignedUUID(MarkDirty.GetHandle(m));
                l = pull_myattachments.Get(m).ToList();
                assignedatt = l.FirstOrDefault(ma => ma.UUID == uuidofatta);
              }
              // Reached when there is no completed action or no attachment carries its assigned
              // UUID yet.
              if (assignedatt == null)
              {
                if ((cw != null) && cw.pull_error.Get(m) != null) rc = WorkFlowState.NotIssued;
                else if (pull_hashistory.Get(m)) rc = WorkFlowState.Retired;
                else rc = WorkFlowState.Printed;
              }
              else rc = WorkFlowState.Completed;
            }
            else if (pull_hashistory.Get(m)) rc = WorkFlowState.Requires;
            else rc = WorkFlowState.InWork;
          }
          return rc;
        }

        /// <summary>
        /// These setters ignore the assigned value and only schedule a change notification on a
        /// background job.
        /// </summary>
        public bool BlockedByPre { get { return false; } set { Back(CheckBlockedByPre); } }
        public WorkFlowState _State { get { return pull_state.Get(); } set { Back(CheckState); } }
        private void CheckState() { base._Raise("State"); }
        public string State
        {
          get { return pull_state.Get().ToString(); }
          set { Back(CheckState); }
        }

        /// <summary>
        /// Returns false when Context, Form, the handler or obin is missing. The handler check
        /// comes first, so a missing handler shows its message even if obin is null. A missing or
        /// unparsable "$$137" value is replaced with a new Guid, stored silently as 32 hex digits.
        /// The special signet returns true at once. Otherwise the handler is called, and a non-null
        /// job starts the form's completion script asynchronously.
        /// </summary>
        internal bool FireFormCompleted(CTDataProviderBase obin)
        {
          if (Context == null) return false;
          if (Form == null) return false;
          if (ArchiveCompletion == null)
          {
            Repository.InProcess.Call<string, string>("Message.Show1", "The handler for completing a archive of a form has not been defined.");
            return false;
          }
          if (obin == null) return false;
          var oparent = Context;
          var signetname = Convert.ToString(obin.GetValueOf("$$137"));
          Guid signet = GuidParsing.ToGuidOrEmpty(signetname);
          if (signet == Guid.Empty)
          {
            signet = Guid.NewGuid();
            signetname = signet.ToString("N");
            obin.SetValueOf("$$137", signetname, SetFlags.Silent);
          }
          else if (signet == SignatureNotRequiredGuid)
          {
            return true;
          }
          var backgrounder = ArchiveCompletion(signet, this, obin);
          if (backgrounder == null) return false;
          // The scripter gets the context captured before the handler ran, and runs its script
          // against that context.
          TrackedJob.RunAsync(new CompletionScripter(Form, oparent).Do);
          return true;
        }

        #endregion "computed"
        #region Actions

        /// <summary>
        /// Copies into a new list so callers get a snapshot rather than the pull's own sequence.
        /// </summary>
        private List<PrepareItem> preparecopy(IMarkDirty m) => pull_prepare.Get(m).ToList();
        /// <summary>
        /// Produces at most one PrepareItem, and only when the form has at least one preparer. An
        /// empty result is what makes compute_state report Worksheet and makes CompleteForm and
        /// CorrectForm refuse.
        /// </summary>
        private IEnumerable<PrepareItem> compute_prepare(IMarkDirty m)
        {
          List<PrepareItem> rc = new List<PrepareItem>();

          if (Form != null)
          {
            var prs = Form.pull_preparers.Get(m);
            if (prs.Count() > 0)
            {
              rc.Add(new PrepareItem(this));
            }
          }
          return rc;
        }
        public List<PrepareItem> Prepare { get { return preparecopy(null); } }

        /// <summary>
        /// Runs the form's completion script at most once, within five seconds of construction. Do
        /// passes this object as its own mark, so when the script is not yet available, SetDirty
        /// re-queues Do after 500 ms unless a run is already pending. Once the script runs, started
        /// is moved far into the past, so both SetDirty and Do stop.
        /// </summary>
        public class CompletionScripter : IMarkDirty
        {
          public Form Form;
          public CTDataProviderBase Cx;
          DateTime started = DateTime.Now;
          public CompletionScripter(Form f, CTDataProviderBase b)
          {
            Form = f; Cx = b;
          }

          public void SetDirty()
          {
            if ((DateTime.Now - started).TotalSeconds > 5) return;
            if (TrackedJob.IsPending(Do)) return;
            TrackedJob.RunDelayed(Do, 500);
          }

          public void Validate() { }
          public void SetDirtyAndClear() { SetDirty(); }
          public bool Async { get { return true; } }
          public bool Indeterminate { get; set; }
          public void Do()
          {
            if (Form == null) return;
            if (Cx == null) return;
            if ((DateTime.Now - started).TotalSeconds > 5) return;
            var fsx = Form.pull_completionscript.Get(this);
            if (string.IsNullOrEmpty(fsx)) return;
            // Pushing started back closes the five-second window, so later SetDirty or Do calls
            // exit before running the script a second time.
            started = new DateTime(1980, 1, 1);
            Cx.ExecuteScript(new ComplexCaller
            {
              control = Form,
              Identity = "Completion script, form " + Form.Number + ", target " + Form.Target
            },
            fsx
            );
          }
        }

        /// <summary>
        /// One-shot subscribers. FireTransitioned detaches all of them before calling each once
        /// with the transitioned form.
        /// </summary>
        public event Action<IFormInContext, Exception> FinishedPrepareCorrect;
        public Exception LastPrepareCorrectError { get; set; }

        #endregion "Actions"
        #region MyChild
        public bool IsAttachment { get { return false; } } // is NOT an attachment
        /// <summary>
        /// Returns the newest attachment, or null when there is none.
        /// </summary>
        public IFormInContext AsAttachment { get { return CurrentAttachment; } }
        #endregion "MyChild"
        #region Repository

        /// <summary>
        /// Prefers the context's session repository and uses the in-process repository when there
        /// is no context or session.
        /// </summary>
        private Repository compute_repository(IMarkDirty m)
        {
          if (Context != null && Context.Session != null) return Context.Session;
          return Repository.InProcess;
        }

        #endregion

        #region HealthStates
        /// <summary>
        /// Takes the worse of two trouble codes: the current attachment's code and the one from the
        /// container's TroubleSource provider. TroubleCode values are compared with &gt;, so for
        /// example an attachment code of None and a provider code above it yield the provider's
        /// code. Without a form or a provider, only the attachment's code is returned.
        /// </summary>
        private TroubleCode compute_trouble(IMarkDirty m)
        {
          TroubleCode tc = TroubleCode.None;
          var catta = pull_currentattachment.Get(m);
          if (catta != null)
          {
            tc = catta.pull_trouble.Get(m);
          }
          var nug = Form;
          if (nug == null) return tc;

          var h = MarkDirty.GetHandle(m);
          var hi = Context?.MyContainer?.GetAssoc(h, "TroubleSource") as TroubleCodeProvider;
          if (hi == null) return tc;
          var chk = hi.Interrogate(m, Context, Form.Number);
          if (chk > tc) tc = chk;
          return tc;
        }
        private void CheckTrouble() { base._Raise("Trouble"); }
        public TroubleCode Trouble { get { return pull_trouble.Get(); } }

        /// <summary>
        /// True when the TroubleSource provider stops all printing. Otherwise it compares the
        /// repository's StopPrintStep with the form's step number: a stop step of 3 blocks a form
        /// at step 5 but not one at step 2. With no stop step set, printing is allowed.
        /// </summary>
        private bool compute_stopprint(IMarkDirty m)
        {
          var nug = Form;
          if (nug == null) return false;
          var h = MarkDirty.GetHandle(m);
          var hi = Context?.MyContainer?.GetAssoc(h, "TroubleSource") as BriveRex.TroubleCodeProvider;
          if (hi != null)
          {
            var go = hi.StopAllPrint(m);
            if (go) return true;
          }
          Repository r = pull_repository.Get(m);
          if (r == null) return false;
          int? stop = r.Pull<int?>(m, "StopPrintStep");
          if (!stop.HasValue) return false;
          var stopi = stop.Value;
          int fatstep = Form.pull_stepnumber.Get(m);
          return stopi <= fatstep;
        }

        /// <summary>
        /// Reads the "MF1/$$157" value from the context. A null value or an Exception result gives
        /// false; anything else is converted with Cast.GetBoolean.
        /// </summary>
        private bool compute_prohibited(IMarkDirty m)
        {
          CTDataProviderBase ce = Context;
          if (ce == null) return false;
          var a = ce.GetValueOf(MarkDirty.GetHandle(m), "MF1/$$157");
          if (a == null) return false;
          var e = a as Exception;
          if (e != null) return false;
          return Cast.GetBoolean(a);
        }

        #endregion

        #region CompletionData
        /// <summary>
        /// Returns 0 when there is no form. compute_myattachments matches attachments on this
        /// number.
        /// </summary>
        public int NumberAsForm { get { if (Form == null) return 0; return Form.Number; } }
        /// <summary>
        /// Takes the data object carried by the completion action, or null when no item is
        /// completed.
        /// </summary>
        private CTDataProviderBase compute_completionobject(IMarkDirty m)
        {
          var ca = pull_completionaction.Get(m);
          if (ca == null) return null;
          return ca.core;
        }

        public CTDataProviderBase CompletionObject { get { return pull_completionobject.Get(); } }
        private void CheckCompletionObject() { base._Raise("CompletionObject"); }
        /// <summary>
        /// Returns the first completed action from the PrepareItems that are skipped or completed,
        /// or null when there is none.
        /// </summary>
        private WFAction compute_completionaction(IMarkDirty m)
        {
          return pull_prepare.Get(m).Where(a => a.pull_skippedorcompleted.Get(m)).Select(b => b.pull_firstcompleted.Get(m)).FirstOrDefault();
        }
        internal WFAction CompletionAction { get { return pull_completionaction.Get(); } }
        private void CheckCompletionAction() { base._Raise("CompletionAction"); }
        /// <summary>
        /// Returns Guid.Empty when there is no completion action or the action was a skip.
        /// Otherwise returns the UUID assigned to the completed image.
        /// </summary>
        public Guid UUID
        {
          get
          {
            var ca = CompletionAction;
            if (ca == null) return Guid.Empty;
            if (ca.IsSkip) return Guid.Empty;
            return ca.AssignedUUID;
          }
        }
        #endregion

        #region Images and XPS

        public object Xps { get { return null; } }
        public void GetXps() { }
        public bool XpsReady { get { return false; } }

        #endregion "Images and XPS"

        #region Attachments

        public IList<Attachment> MyAttachments { get { return pull_myattachments.collection; } }
        /// <summary>
        /// Worksheet forms release every attachment they held and return an empty list. Otherwise
        /// it picks the source's attachments for this form number whose underlying Context.Context
        /// object matches this one, and drops those carrying the special signet. It claims and
        /// revokes each, sorts newest first, then un-revokes only the newest. For example,
        /// timestamps 10, 30 and 20 sort as 30, 20, 10, and only 30 stays unrevoked.
        /// </summary>
        private IList<Attachment> compute_myattachments(IMarkDirty m)
        {
          if (within == null || within.AttachmentSource == null) return new Attachment[0];
          if (Form.pull_isworksheet.Get(m))
          { // purge needless attachments...
            // Uses the previous result from Current, because the new result is empty and the old
            // attachments must still be released.
            var damc = pull_myattachments.Current.ToList();
            foreach (var a in damc)
            {
              a.claimedby = null;
              a.Revoked = true;
            }
            return new Attachment[0];
          }
          int matchnum = NumberAsForm;
          object matchcx = Context.Context;
          var l = within.AttachmentSource.pull_withinsertions.Get(m).
            Where(a => a.Context != null && a.DesiredNumber == matchnum && a.Context.Context == matchcx).ToList();
          l.RemoveAll(b => b.UUID == SignatureNotRequiredGuid);

          foreach (var a in l)
          {
            a.claimedby = this;
            a.Revoked = true;
          }
          // The comparer returns 1 when a is older, so the order is descending by TimeStamp.
          l.Sort((a, b) => { return a.TimeStamp < b.TimeStamp ? 1 : (a.TimeStamp == b.TimeStamp ? 0 : -1); });  // newer ones first
          var ff = l.FirstOrDefault();
          if (ff != null) ff.Revoked = false;
          return l;
        }
        private void CheckMyAttachments() { base._Raise("MyAttachments"); }
        public Attachment CurrentAttachment { get { return pull_currentattachment.Get(); } }
        /// <summary>
        /// Element 0 is the newest attachment after the sort in compute_myattachments.
        /// </summary>
        private Attachment compute_currentattachment(IMarkDirty m)
        {
          var l = pull_myattachments.Get(m);
          var catta = l.FirstOrDefault();
          if (catta == null) return null;
          return catta;
        }
        private void CheckCurrentAttachment()
        {
          base._Raise("CurrentAttachment");
          base._Raise("AsAttachment");
        }
        /// <summary>
        /// History is every attachment except the newest. An empty input comes back as an empty
        /// list.
        /// </summary>
        private IList<Attachment> compute_myhistory(IMarkDirty m)
        {
          List<Attachment> l = pull_myattachments.Get(m).ToList();
          if (!l.Any()) return l;
          return l.Skip(1).ToList();
        }
        private void CheckMyHistory() { base._Raise("MyHistory"); }
        public IList<Attachment> MyHistory { get { return pull_myhistory.collection; } }
        /// <summary>
        /// True when at least one attachment exists, the current one included. compute_state uses
        /// it to choose Retired or Requires over Printed or InWork.
        /// </summary>
        private bool compute_hashitory(IMarkDirty m) { return pull_myattachments.Get(m).Any(); }
        private void CheckHasHistory() { base._Raise("HasHistory"); }
        public bool HasHistory { get { return pull_hashistory.Get(); } }
        #endregion

        #region state changes inside the Form Manager (MyDB, etc.)

        public event EventHandler<TransitionEventArgs> Transitioned = null;

        /// <summary>
        /// passed may be a bool, the in-transition flag for the event args, with anything else read
        /// as false. It may instead be an IFormInContext, which is handed to
        /// FinishedPrepareCorrect. Subscribers are detached before they are invoked, so each runs
        /// once, and one that subscribes again during its call stays for the next transition.
        /// </summary>
        internal void FireTransitioned(object passed)
        {
          var bv = (passed as bool?).GetValueOrDefault();
          var pfc = passed as IFormInContext;

          Transitioned?.Invoke(this, new TransitionEventArgs(bv));

          if (FinishedPrepareCorrect != null)
          {
            if (pfc != null)
            {
              var dels = FinishedPrepareCorrect.GetInvocationList().OfType<Action<IFormInContext, Exception>>();
              FinishedPrepareCorrect = null;
              foreach (var del in dels) del(pfc, null);
            }
          }
        }
        /// <summary>
        /// Only the four intermediate states, between issue and final acceptance, count as in
        /// transition.
        /// </summary>
        private bool compute_intransition(IMarkDirty m)
        {
          switch (pull_state.Get(m))
          {
            case WorkFlowState.NotIssued:
            case WorkFlowState.Requires:
            case WorkFlowState.Printed:
            case WorkFlowState.Retired: return true;
            default: return false;
          }
        }
        private void CheckInTransition() { base._Raise("InTransition"); }
        public bool InTransition { get { return pull_intransition.Get(); } }

        /// <summary>
        /// Delegates to the single PrepareItem. Returns false for a worksheet, which has none.
        /// </summary>
        internal bool Rollback()
        {
          var pi = Prepare.FirstOrDefault();
          if (pi == null) return false;
          return pi.Rollback();
        }

        /// <summary>
        /// Gives null for Unknown, Worksheet, Bug, Context and Skip, and false for InWork. Any
        /// other state gives true only when it is Completed and a current attachment exists;
        /// otherwise null. For example, Printed returns null.
        /// </summary>
        private bool? compute_iscompleted(IMarkDirty m)
        {
          var state = pull_state.Get(m);
          switch (state)
          {
            case WorkFlowState.Unknown:
            case WorkFlowState.Worksheet:
            case WorkFlowState.Bug:
            case WorkFlowState.Context:
              return null;
            case WorkFlowState.InWork: return false;
            case WorkFlowState.Skip: return null;
          }
          if (pull_currentattachment.Get(m) == null) return null;
          if (state == WorkFlowState.Completed) return true;
          return null;
        }
        private void CheckIsCompleted() { base._Raise("IsCompleted"); }
        /// <summary>
        /// Not a settable property saved in the form context... 
        /// </summary>
        public bool? IsCompleted
        {
          get { return pull_iscompleted.Get(); }
          // Assigning the current value does nothing. Only true, and only with the lowercase 'p'
          // quick-prepare permission, starts completion without confirmation. False never undoes
          // completion. A notification is always scheduled.
          set
          {
            bool? booly = IsCompleted;
            if (booly == value) return;
            if (QuickPreparePermission)
            {
              if (value == true)
                CompleteMeNoReturn(CompleteCorrectFlags.OmitConfirmation);
            }
            Back(CheckIsCompleted);
          }
        }
        /// <summary>
        /// From the main thread, the work is moved to an async job so the UI is not blocked. Other
        /// threads run it inline. The result is discarded either way.
        /// </summary>
        public void CompleteMeNoReturn(CompleteCorrectFlags flg)
        {
          if (TrackedJob.IsInMainThread())
          {
            TrackedJob.RunAsync(() => CompleteForm(null, flg));
            return;
          }
          CompleteForm(null, flg);
        }
        /// <summary>
        /// returns true if form has been successfully completed
        /// </summary>
        /// <returns></returns>
        public bool CompleteForm(CompleteCorrectFlags flg) // Accept
        {
          using (new MTWaits()) return CompleteForm(null, flg);
        }
        /// <summary>
        /// Refuses worksheets through PrepareItem.Failing with the given flags, then delegates to
        /// the first item's CompleteMe. A failure copies the item's error into
        /// LastPrepareCorrectError. With BracketMessages, BracketMe is attached before the attempt
        /// and detached on failure. On success, BracketMe detaches itself once the transition ends.
        /// </summary>
        private bool CompleteForm(IMarkDirty m, CompleteCorrectFlags flg) // Accept
        {
          var l = pull_prepare.Get(m).ToList();
          if (!l.Any()) return PrepareItem.Failing("This document is a worksheet, which does not require preparation for printing, signing, or acceptance.", flg, null);
          var pi = l.First();
          // Compared with ==, so bracketing happens only when the flags are exactly
          // BracketMessages, not when that bit is combined with others.
          bool bb = flg == CompleteCorrectFlags.BracketMessages;
          if (bb) Transitioned += BracketMe;
          bool bv = pi.CompleteMe(m, flg);
          if (!bv) LastPrepareCorrectError = pi.LastPrepareCorrectErr;
          if ((bv == false) && bb)
          {
            Transitioned -= BracketMe;
            ErrorManagement.EndTimedNotification();
          }
          return bv;
        }

        /// <summary>
        /// Runs the item's issue checks in TestOnly mode and returns what they collected. A
        /// worksheet yields an empty list.
        /// </summary>
        private List<Issue> NeedWaiver(IMarkDirty m)
        {
          var lios = new List<Issue>();
          var l = pull_prepare.Get(m).ToList();
          if (!l.Any()) return lios;
          var pi = l.First();
          pi.AssertIssues(m, CompleteCorrectFlags.TestOnly, lios);
          return lios;
        }
        /// <summary>
        /// Shows a timed wait message when a transition starts. When it ends, it detaches itself
        /// and announces that imaging is complete.
        /// </summary>
        private void BracketMe(object obj, TransitionEventArgs e)
        {
          if (e.InTransition) ErrorManagement.DoTimedNotification("Please wait while form '" + Description + "' is imaged...", 120);
          else
          {
            Transitioned -= BracketMe;
            ErrorManagement.DoTimedNotification("Imaging is complete");
          }
        }

        /// <summary>
        /// When there is a current attachment, it must be editable (its "WhyNoEdit" text, or a
        /// default, explains a refusal) and must have a context. Its "diff:" value then decides:
        /// "?" refuses for now, and "0" refuses under TestOnly or otherwise asks the user, where
        /// any answer but "Yes" returns false. Without an attachment these checks are skipped. The
        /// rest mirrors CompleteForm but calls CorrectMe.
        /// </summary>
        private bool CorrectForm(IMarkDirty m, CompleteCorrectFlags flg) // Correct
        {
          Attachment att = pull_currentattachment.Get(m);
          if (att != null)
          {
            bool caneditit = Cast.GetBoolean(att.Pull(m, "CanEdit"));
            if (!caneditit)
            {
              string how = Cast.ToString(att.Pull(m, "WhyNoEdit"));
              if (string.IsNullOrEmpty(how)) how = "due to the folder step, your access rights to the form, or your current edit authority.";
              return PrepareItem.Failing("The form cannot be corrected at this time: " + how, flg, this);
            }
            if (att.Context == null) return PrepareItem.FailNoRecovery("Unable to determine the data context of this form.", flg, this);
            var diff = Cast.ToString(att.Context.GetValueOf(MarkDirty.GetHandle(m), "diff:" + att.NumberAsForm));
            if (diff == "?") return PrepareItem.Failing("Still confirming that the form has changes worth correcting.", flg, this);
            if (diff == "0")
            {
              // TestOnly is tested as a bit here, so it also applies when combined with other
              // flags.
              if ((flg & CompleteCorrectFlags.TestOnly) != 0) return PrepareItem.Failing("There are no changes to this form that require correction.", flg, this);
              if (Repository.InProcess.Call<string, string, string, string>("Message.Show3", "This form does not appear to contain any changes. Are you sure you want to continue correcting it?", "CONFIRM", "Yn") != "Yes") return false;
            }
          }
          var l = pull_prepare.Get(m);
          if (l == null || !l.Any())
          {
            return PrepareItem.Failing("This document is a worksheet, which does not require correction for printing, signing, or acceptance.", flg, this);
          }
          var pi = l.First();
          bool bb = flg == CompleteCorrectFlags.BracketMessages;
          if (bb) Transitioned += BracketMe;
          bool bv = pi.CorrectMe(m, flg);
          if (!bv) LastPrepareCorrectError = pi.LastPrepareCorrectErr;
          if ((bv == false) && bb)
          {
            Transitioned -= BracketMe;
            ErrorManagement.EndTimedNotification();
          }
          return bv;
        }
        /// <summary>
        /// Corrects the form when it can be corrected, else prepares it; false (with
        /// LastPrepareCorrectError) when refused. The new image arrives through FinishedPrepareCorrect.
        /// </summary>
        public bool PrepareCorrect()
        {
          // Reads pull_cancorrect directly: correction when the completed form has pending
          // changes, otherwise preparation.
          if (pull_cancorrect.Get(null)) return CorrectForm(null, CompleteCorrectFlags.Execute);
          return CompleteForm(null, CompleteCorrectFlags.Execute);
        }
        /// <summary>
        /// Same threading rule as CompleteMeNoReturn: offloaded from the main thread, inline
        /// elsewhere, result discarded.
        /// </summary>
        public void CorrectForm(CompleteCorrectFlags flg)
        {
          if (TrackedJob.IsInMainThread())
          {
            TrackedJob.RunAsync(() => CorrectForm(null, flg));
            return;
          }
          CorrectForm(null, flg);
        }

        /// <summary>
        /// True only in InWork, Skip or Completed.
        /// </summary>
        private bool compute_candoundoskip(IMarkDirty m)
        {
          switch (pull_state.Get(m))
          {
            case WorkFlowState.InWork:
            case WorkFlowState.Skip:
            case WorkFlowState.Completed:
              return true;
            default:
              return false;
          }
        }
        private void CheckCanDoUndoSkip()
        { base._Raise("CanDoUndoSkip"); }
        public bool CanDoUndoSkip { get { return pull_candoundoskip.Get(); } }

        private bool compute_islive(IMarkDirty m)
        { return pull_state.Get(m) == WorkFlowState.InWork; }
        private void CheckIsLive() { base._Raise("IsLive"); }
        /// <summary>
        /// Not a settable property saved in the form context... provided as an interface to the 'can complete me' actions
        /// </summary>
        public bool IsLive
        {
          get { return pull_islive.Get(); }
          set { Back(CheckIsLive); }
        }

        /// <summary>
        /// Needs the live (InWork) state, a 'P' in the permissions and edit authority from the
        /// manager. The string is uppercased first, so a lowercase 'p' also qualifies.
        /// </summary>
        private bool computecanprepare(IMarkDirty m)
        {
          if (!pull_islive.Get(m)) return false;
          return (pull_permissions.Get(m) ?? string.Empty).ToUpper().Contains('P') && within != null && within.pull_haseditauth.Get(m);
        }
        private void CheckCanPrepare() { base._Raise("CanPrepare"); }
        public bool CanPrepare { get { return pull_canprepare.Get(); } }

        /// <summary>
        /// Allowed in Unknown, Worksheet, Completed and InWork. Needs an uppercase 'W' (no case
        /// folding here) and edit authority from the manager.
        /// </summary>
        private bool compute_canedit(IMarkDirty m)
        {
          var s = pull_state.Get(m);
          switch (s)
          {
            case WorkFlowState.Unknown:
            case WorkFlowState.Worksheet:
            case WorkFlowState.Completed:
            case WorkFlowState.InWork:
              return (pull_permissions.Get(m) ?? string.Empty).Contains('W') && within != null && within.pull_haseditauth.Get(m);
            default:
              return false;
          }
        }
        private void CheckCanEdit() { base._Raise("CanEdit"); }
        public bool CanEdit { get { return pull_canedit.Get(); } }

        /// <summary>
        /// True exactly when the state is Completed.
        /// </summary>
        private bool compute_canhavecorrections(IMarkDirty m)
        {
          if (!(pull_state.Get(m) == WorkFlowState.Completed)) return false;
          return true;
        }
        private void CheckCanHaveCorrections() { base._Raise("CanHaveCorrections"); }
        public bool CanHaveCorrections { get { return pull_canhavecorrections.Get(); } }

        /// <summary>
        /// Requires Completed state, a 'P' or 'p' permission, the repository's current StepNumber
        /// equal to the form's step, and HasEditAuthority. The context's "diff:" value for this
        /// form must then be "?" or "1". For example, "0" gives false.
        /// </summary>
        private bool compute_cancorrect(IMarkDirty m)
        {
          if (!(pull_state.Get(m) == WorkFlowState.Completed)) return false;
          if (!(pull_permissions.Get(m) ?? string.Empty).ToUpper().Contains('P')) return false;
          var rp = Repository.InProcess;
          int currentStep = rp.Pull<int>(m, "StepNumber");
          if (currentStep != Form.pull_stepnumber.Get(m)) return false;
          if (!rp.Pull<bool>(m, "HasEditAuthority")) return false;
          var cx = Context;
          if (cx == null) return false;
          var secx = Cast.ToString(cx.GetValueOf(MarkDirty.GetHandle(m), "diff:" + NumberAsForm));
          if (secx == "?") return true;
          if (secx == "1") return true;
          return false;
        }
        private void CheckCanCorrect() { base._Raise("CanCorrect"); }
        public bool CanCorrect { get { return false; } }

        /// <summary>
        /// Needs the live state, an uppercase 'K' in the permissions (case-sensitive) and edit
        /// authority from the manager.
        /// </summary>
        private bool compute_canskip(IMarkDirty m)
        {
          if (!pull_islive.Get(m)) return false;
          return (pull_permissions.Get(m) ?? string.Empty).Contains('K') && within != null && within.pull_haseditauth.Get(m);
        }
        private void CheckCanSkip() { base._Raise("CanSkip"); }
        public bool CanSkip { get { return pull_canskip.Get(); } }

        /// <summary>
        /// Only from Skip state, with 'P' or 'p' permission and edit authority from the manager.
        /// </summary>
        private bool compute_canunskip(IMarkDirty m)
        {
          if (!(pull_state.Get(m) == WorkFlowState.Skip)) return false;
          return (pull_permissions.Get(m) ?? string.Empty).ToUpper().Contains('P') && within != null && within.pull_haseditauth.Get(m);
        }
        private void CheckCanUnSkip() { base._Raise("CanUnSkip"); }
        public bool CanUnSkip { get { return pull_canunskip.Get(); } }

        private bool compute_haveatta(IMarkDirty m) { return pull_myattachments.Get(m).Any(); }
        private void CheckHaveAtta() { base._Raise("HaveAttachments"); }
        public bool HaveAttachments { get { return pull_haveatta.Get(); } }

        public long TimeStamp { get { return 0; } }
        public System.DateTime? ModifyDate { get { return null; } }

        public string Watermark { get { return null; } }
        public string ExplainWatermark { get { return null; } }
        public string GetWatermark(IMarkDirty m) { return null; }
        public bool Revoked { get { return false; } }
        public bool? HasSig { get { return false; } }
        public bool? HasCertInk { get { return false; } }
        public XElement Snapshot { get { return null; } }
        /// <summary>
        /// A null from ComputeRights becomes an empty string, so the Contains checks elsewhere
        /// never see null.
        /// </summary>
        private string compute_permissions(IMarkDirty m)
        {
          return FormInContextHelper.ComputeRights(this, m) ?? string.Empty;
        }
        /// <summary>
        /// PreparePermission and QuickPreparePermission both derive from Permissions, so all three
        /// names are raised together.
        /// </summary>
        private void CheckPermissions()
        {
          base._Raise("Permissions");
          base._Raise("PreparePermission");
          base._Raise("QuickPreparePermission");
        }
        public string Permissions { get { return pull_permissions.Get() ?? string.Empty; } }
        /// <summary>
        /// Case matters: uppercase 'P' is the prepare right and lowercase 'p' the quick-prepare
        /// right that the IsCompleted setter checks.
        /// </summary>
        public bool PreparePermission { get { return Permissions.Contains('P'); } }
        public bool QuickPreparePermission { get { return Permissions.Contains('p'); } }
        #endregion
        private PullProperty<int> pull_signaturecount = new PullProperty<int>();
        /// <summary>
        /// Counts the "sign" elements in the current attachment's signature snapshot that SignRec
        /// reports as signed. Returns 0 without an attachment or snapshot.
        /// </summary>
        public int compute_signaturecount(IMarkDirty m)
        {
          Attachment a = pull_currentattachment.Get(m);
          if (a == null) return 0;
          var q = a.pull_signshot.Get(m);
          if (q == null) return 0;
          return q.Descendants("sign").Count(sgn => SignRec.From(sgn).pull_issigned.Get(m));
        }

        private PullProperty<bool> pull_canmakeimage = new PullProperty<bool>();
        /// <summary>
        /// A dry run under TestOnly: a live form asks whether it could be completed, and any other
        /// form asks whether it could be corrected. In TestOnly mode a "0" diff fails without
        /// prompting.
        /// </summary>
        private bool compute_canmakeimage(IMarkDirty m)
        {
          if (pull_islive.Get(m))
          {
            return CompleteForm(m, CompleteCorrectFlags.TestOnly);
          }
          return CorrectForm(m, CompleteCorrectFlags.TestOnly);
        }

        #region IPull
        /// <summary>
        /// Name-based access to the computed values, using the caller's mark. Unknown names return
        /// null. "MyAttachmentCount" and "MyHistIndex" both give the attachment count, and "State"
        /// is returned as the enum's name.
        /// </summary>
        public object Pull(IMarkDirty m, string name)
        {
          switch (name)
          {
            case "AsAttachment": return pull_currentattachment.Get(m);
            case "CanMakeImage": return pull_canmakeimage.Get(m);
            case "Context": return Context;
            case "Description": return pull_description.Get(m);
            case "Error": return pullf_error.Get(m);
            case "Form": return Form;
            case "IsLive": return true;
            case "MaxPage": return pull_numpages.Get(m);
            case "MyAttachments": return pull_myattachments.Get(m).OfType<IFormInContext>().ToList();
            case "MyAttachmentCount":
            case "MyHistIndex": return pull_myattachments.Get(m).Count();
            case "NeedWaiver": return NeedWaiver(m);
            case "NumPages": return pull_numpages.Get(m);
            case "PaperSize": return pull_papersize.Get(m);
            case "Permissions": return pull_permissions.Get(m);
            case "Prohibited": return pull_prohibited.Get(m);
            case "SignatureCount": return pull_signaturecount.Get(m);
            case "State": return pull_state.Get(m) + "";
            case "StopPrint": return pull_stopprint.Get(m);
            case "Trouble": return pull_trouble.Get(m);
            case "UsePages": return pull_usepages.Get(m);
            default: return null;
          }
        }
        #endregion
        public string AsPrintChoice { get { return "Evaluation Copy"; } }
    }
}

/*
 * Models the "Prepare" workflow step of one form in a folder context: imaging (completing),
 * correcting, skipping and unskipping the form, and undoing those acts. Workflow records are read
 * through a chain of CT pull properties. pull_wfa queries the context for this form's Prepare
 * actions, and the other pulls derive from it: the completed action, revocations, the skipped and
 * completed flags, and the description. CompleteMe, CorrectMe, Skip and UnSkip run the same checks
 * in order: state, Error, reachable context, rights, then issues and waivers. Only then do they
 * write new records through the CT-object helpers, and on failure they undo what they wrote with
 * Rollback and RollbackRevocation.
 */
using System;
using System.Linq;
using CT;
using FormClass;
using System.Collections.Generic;
using System.Windows;
using AttachmentManager;
using DralaLio;

namespace FormManager
{
  //*********************************************************************

  public class PrepareItem : CT.PropertyNotifier
  {
    /// <summary>
    /// Form being prepared; Equals and GetHashCode use this reference as the item's identity.
    /// </summary>
    private FormInContext fic;

    /// <summary>
    /// Data context of the form; every query and record write in this class goes through it.
    /// </summary>
    private BriveRex.CTDataProviderBase under { get { return fic.Context; } }

    /// <summary>
    /// The pulls form a chain: pull_wfa feeds pull_completed and pull_revs, and pull_completed
    /// feeds pull_firstcompleted, pull_skipped and pull_skippedorcompleted. Each initializer sets
    /// DoSynchronous, but Pulls replaces every notifier afterwards.
    /// </summary>
    internal CT.PullProperty<WFAction> pull_firstcompleted = new CT.PullProperty<WFAction> { MainThreadNotify = CT.MarkDirty.DoSynchronous };
    private CT.PullListProperty<BriveRex.CTDataProviderBase> pull_wfa = new CT.PullListProperty<BriveRex.CTDataProviderBase> { MainThreadNotify = CT.MarkDirty.DoSynchronous };
    private CT.PullListProperty<WFAction> pull_completed = new CT.PullListProperty<WFAction> { MainThreadNotify = CT.MarkDirty.DoSynchronous };
    private CT.PullListProperty<Revocation> pull_revs = new CT.PullListProperty<Revocation> { MainThreadNotify = CT.MarkDirty.DoSynchronous };
    internal CT.PullProperty<bool> pull_skippedorcompleted = new CT.PullProperty<bool> { MainThreadNotify = CT.MarkDirty.DoSynchronous };
    internal CT.PullProperty<bool> pull_skipped = new CT.PullProperty<bool> { MainThreadNotify = CT.MarkDirty.DoSynchronous };
    private CT.PullProperty<string> pull_description = new CT.PullProperty<string> { MainThreadNotify = CT.MarkDirty.DoSynchronous };

    /// <summary>
    /// Form number; compute_wfa treats values below 1 as having no workflow actions.
    /// </summary>
    private int fnum { get { return fic.Form.Number; } }
    public IEnumerable<string> SkippingRoles { get { return fic.Form.Skippers; } }
    public IEnumerable<string> Roles { get { return fic.Form.Preparers; } }

    /// <summary>
    /// The generators are attached here, so the pulls must not be read before construction
    /// finishes.
    /// </summary>
    public PrepareItem (FormInContext fici)
    {
      fic = fici;

      Pulls();
    }

    /// <summary>
    /// Only pull_description and pull_skippedorcompleted get notifiers that raise a property change
    /// ("Description" and "SkippedOrCompleted"). The rest are set to DoNothing, so a recompute of
    /// them is not announced on its own.
    /// </summary>
    void Pulls()
    {
      pull_completed.generate = compute_completed;
      pull_completed.MainThreadNotify = MarkDirty.DoNothing;

      pull_description.generate = compute_description;
      pull_description.MainThreadNotify = CheckDescription;

      pull_firstcompleted.generate = compute_firstcompleted;
      pull_firstcompleted.MainThreadNotify = MarkDirty.DoNothing;

      pull_revs.generate = compute_revs;
      pull_revs.MainThreadNotify = MarkDirty.DoNothing;

      pull_skipped.generate = compute_skipped;
      pull_skipped.MainThreadNotify = MarkDirty.DoNothing;

      pull_skippedorcompleted.generate = compute_skippedorcompleted;
      pull_skippedorcompleted.MainThreadNotify = CheckSkippedOrCompleted;

      pull_wfa.generate = compute_wfa;
      pull_wfa.MainThreadNotify = MarkDirty.DoNothing;
    }

    /// <summary>
    /// Returns this form's Prepare actions hanging off the context's "$$151" path, sorted on
    /// "$$148". "$$148" is the field CreateNewAction stamps with the UTC time. A missing context or
    /// form, or a form number below 1, yields an empty array.
    /// </summary>
    private IEnumerable<BriveRex.CTDataProviderBase> compute_wfa (CT.IMarkDirty m)
    {
      if (fic == null || under == null || fnum < 1) return new BriveRex.CTDataProviderBase[0];

      // The filter keeps records whose "$$149" equals the form number and whose "$$150" is exactly
      // 'Prepare'. CreateNewAction writes both values, and Rollback renames the verb so that a
      // voided action drops out of this query. For form 12 the filter is
      // *$$151[$$149='12'][$$150='Prepare'].
      string filterizer = "*$$151[$$149='" + fnum.ToString() + "'][$$150='Prepare']";

      var acts = under.ConvertToList(under.GetValueOf(CT.MarkDirty.GetHandle(m), filterizer));
      // With fewer than two entries there is nothing to order, so the list goes back unsorted.
      if (acts == null || acts.Length < 2) return acts;
      // The actions are loaded into a static list expression and sorted by a Sort node evaluated
      // against the context, under the same dirty-tracking handle.
      var glist = new CT.ListExpr { type = CT.ListExpr.NodeType.LoadStatic, args = new CT.ListExpr.ObjectList(acts) };
      var sorter = CT.ILookupHelper.LookupSymbol(under, "$$148") as CT.SymbolInfo;
      var tsort = new CT.ListExpr { type = CT.ListExpr.NodeType.Sort, args = new CT.ListExpr.SortArgs(sorter, true)
                                        { },
                                    left = glist
                                  };
      return tsort.Eval(CT.MarkDirty.GetHandle(m), under);
    }

    #region List properties

    public List<WFAction> CompletedList { get { return pull_completed.Get(null).ToList(); } }
    /// <summary>
    /// Wraps only the first sorted action, so the list holds at most one entry, and holds none when
    /// the query found nothing.
    /// </summary>
    private IEnumerable<WFAction> compute_completed (CT.IMarkDirty m)
    {
      var wfa = pull_wfa.Get(m).ToList();
      if (wfa.Any() == false) return new WFAction[0];
      var first = wfa.FirstOrDefault();
      if (first == null) return new WFAction[0];
      return new WFAction[] { new WFAction(first) };
    }

    public List<Revocation> Revocations { get { return pull_revs.Get(null).ToList(); } }

    /// <summary>
    /// Collects, for each action after the first, the first record its "*$$152" list yields.
    /// RevokeActions creates such records with "$$152" pointing at the revoked action. The first
    /// action, which pull_completed treats as the current one, is never examined here.
    /// </summary>
    private IEnumerable<Revocation> compute_revs (CT.IMarkDirty m)
    {
      var pulled = pull_wfa.Get(m).ToList();
      // With zero or one action there is nothing older to inspect, so there are no revocations.
      if (pulled.Count() < 2) return new Revocation[0];

      var revoked = new List<Revocation>();
      bool faust = false;
      foreach (var wfci in pulled.Skip(1))
      {
        // The handle is fetched on each pass so its Indeterminate flag is checked right after the
        // read it governs.
        var h = CT.MarkDirty.GetHandle(m);
        var revac = wfci.ConvertToList(wfci.GetValueOf(h, "*$$152"));
        if (h != null && h.Indeterminate) faust = true;    // whatever we do here, someone looking to replace this pull value with a more authoritative value should not.
        // Once any read is indeterminate, the remaining entries are skipped rather than
        // half-collected.
        if (faust) continue;

        // Actions without a revocation record are not revoked and contribute nothing.
        if (revac == null || revac.Length < 1) continue;

        revoked.Add(new Revocation(revac.First()));
      }
      if (faust) return pull_revs.Current;   // Any indeterminate resolutions should result in the CURRENT value of this pull property;  thus, it would not be replaced later when we know more about the final state of the database.
      return revoked;
    }
    #endregion
    #region hackarounds to keep messages happening

    /// <summary>
    /// Error always reads null, so every check chain below starts with no error. Writing Error or
    /// HasError only schedules a property-change raise on a background job; the assigned value is
    /// discarded.
    /// </summary>
    private void CheckError () { _Raise("Error"); }
    private void Back (System.Action a) { CT.TrackedJob.SchedBackground(a); }

    public string Error { get { return null; } set { Back(CheckError); } }

    private void CheckHasError () { _Raise("HasError"); }

    public bool HasError { get { return Error != null; } set { Back(CheckHasError); } }

    #endregion
    #region

    /// <summary>
    /// Yields the single completed action or null. CorrectMe and compute_description read it.
    /// </summary>
    private WFAction compute_firstcompleted (CT.IMarkDirty m)
    {
      return pull_completed.Get(m).FirstOrDefault();
    }

    public WFAction FirstCompleted { get { return pull_firstcompleted.Get(null); } }

    #endregion
    #region

    /// <summary>
    /// True as soon as any Prepare action exists, whether it is an image or a skip.
    /// </summary>
    private bool compute_skippedorcompleted (CT.IMarkDirty m) { return pull_completed.Get(m).Any(); }
    public bool SkippedOrCompleted { get { return pull_skippedorcompleted.Get(null); } }

    private void CheckSkippedOrCompleted () { _Raise("SkippedOrCompleted"); }

    #endregion
    #region rollback

    /// <summary>
    /// Rollback any actions this Prepare Item represents, which are permitted to be rolled back.
    /// </summary>
    internal bool Rollback ()
    {
      // Reads CompletedList afresh, so the decision uses the current pull value rather than one
      // captured earlier.
      if (fic == null) return false;

      var clist = CompletedList.ToList();
      // A single remembered action is the only case the steps below handle.
      if (clist != null && clist.Count > 1) return false;     // There is more than one prepare action!  Who knows what will happen here?

      // Get the action associated with the last image...
      var first = clist.FirstOrDefault();
      if (first != null)
      {
        // Sanity check: Has the image associated with this prepare item actually been baked?  If so, we are not permitted to rollback this form yet.
        Guid un = first.AssignedUUID;
        // An attachment with the action's AssignedUUID means the image exists, so voiding its
        // record would orphan it.
        if (fic.MyAttachments.Any(gi => gi.UUID == un)) return false;

        // Voids the current action by renaming its verb, which removes it from compute_wfa's
        // results.
        Rollback(first.core);
      }

      //Check that the action has been shredded.
      var revs = Revocations;
      // Voiding alone does not count as success; without a revocation to undo, the method reports
      // false even if the void above was written.
      if (revs == null || revs.Any() == false) return false;

      // Of the prepare-action revocations of this form, get the last one.
      var lstrev = revs.OrderBy(gi => gi.Occurred).Last();
      var lastrev = lstrev.Revokes;
      if (lastrev == null) return false;
      // Verify that the image of the revoked action is still present:
      Guid au = lastrev.AssignedUUID;
      // The earlier image must still be attached; otherwise restoring its action would point at
      // nothing.
      if (!fic.MyAttachments.Any(mi => mi.UUID == au)) return false;
      return RollbackRevocation(lastrev);     // All done!
    }

    #endregion
    #region static failures

    /// <summary>
    /// Reports a failure and returns false, or returns true when say is null. A null message
    /// therefore means "no error", and callers pass their error string straight through. The
    /// exception is stored on both the form context and the item when they are given.
    /// </summary>
    public static bool FailNoRecovery (string say, CompleteCorrectFlags flg, FormClass.IFormInContext ifc = null, PrepareItem prep = null)
    {
      if (say == null) return true;
      // A blank message records a generic exception but shows nothing. CannedMessage and
      // AssertIssues return string.Empty when their dialog is dismissed, which lands here, so the
      // user sees no second message box.
      if (string.IsNullOrWhiteSpace(say))
      {
        var ex = new Exception("Unspecified error.");
        if (ifc != null) ifc.LastPrepareCorrectError = ex;
        if (prep != null) prep.LastPrepareCorrectErr = ex;
        return false;
      }
      var exx = new Exception(say);
      if (ifc != null) ifc.LastPrepareCorrectError = exx;
      if (prep != null) prep.LastPrepareCorrectErr = exx;
      // The message box is shown unless the call is test-only without DescribeProblems. For
      // example, TestOnly alone stays silent, TestOnly with DescribeProblems shows the box, and no
      // flags shows it.
      if ((flg & CompleteCorrectFlags.TestOnly) == CompleteCorrectFlags.None || (flg & CompleteCorrectFlags.DescribeProblems) != CompleteCorrectFlags.None) CT.Repository.InProcess.Call<string, string>("Message.Show1", say);
      return false;
    }

    /// <summary>
    /// Same contract as FailNoRecovery: null means success and returns true, blank records a
    /// generic error silently, and any other text is recorded and possibly shown. CompleteMe and
    /// CorrectMe pick between the two through their grantless flag.
    /// </summary>
    public static bool Failing(string say, CompleteCorrectFlags flg, FormClass.IFormInContext ifc = null, PrepareItem prep = null)
    {
      if (say == null) return true;
      if (String.IsNullOrWhiteSpace(say))
      {
        var ex = new Exception("Unspecified error.");
        if (ifc != null) ifc.LastPrepareCorrectError = ex;
        if (prep != null) prep.LastPrepareCorrectErr = ex;
        return false;
      }
      var exx = new Exception(say);
      if (ifc != null) ifc.LastPrepareCorrectError = exx;
      if (prep != null) prep.LastPrepareCorrectErr = exx;
      if ((flg & CompleteCorrectFlags.TestOnly) == CompleteCorrectFlags.None || (flg & CompleteCorrectFlags.DescribeProblems) != CompleteCorrectFlags.None) CT.Repository.InProcess.Call<string, string>("Message.Show1", say);
      return false;
    }

    #endregion

    #region Image

    /// <summary>
    /// Exception from the last failed prepare or correct attempt on this item, set by the two
    /// failure helpers.
    /// </summary>
    internal System.Exception LastPrepareCorrectErr;

    /// <summary>
    /// Checks, in order, that the form is not yet imaged or skipped, is in InWork state, has a
    /// reachable context, and that the user holds 'P' rights. It then checks that the folder has a
    /// positive storage key and that issues and waivers pass. Only after all this does it create a
    /// Prepare record and fire the form-completed event.
    /// </summary>
    internal bool CompleteMe(CT.IMarkDirty m, CompleteCorrectFlags flg)
    {
      if (pull_skippedorcompleted.Get(m)) return Failing("Document has already been imaged or skipped.", flg, null, this);

      if (fic == null) return FailNoRecovery("Document information cannot be located.", flg, null, this);

      if (fic.pull_state.Get(m) != FormClass.WorkFlowState.InWork) return Failing("Document's state is not the one required for the requested operation.", flg, null, this);
      var error = Error;
      bool grantless = true;
      // Each later check runs only while error is still null, so the first failure wins and later
      // checks, including the dialogs in AssertIssues, are never reached.
      if (error == null)
      {
        if (!CanBeReferredTo(under))
        {
          error = "The current form context cannot be referenced: " + (under == null ? "(null)" : under.ToString());
        }
        else
        {
          error = AssertRights(m, 'P');
          grantless = false;
        }
      }
      if (error == null)
      {
        grantless = true;
        long q;
        q = BriveRex.IDataContainerHelper.GetKey<long>(under.MyContainer);
        // A non-positive key from the folder's container blocks preparation.
        if (q <= 0) error = "The current folder has not been assigned to permanent storage. You cannot prepare documents at this time.";
      }
      if (error == null)
      {
        error = AssertIssues(m, flg, null);
        grantless = false;
      }
      // In test-only mode nothing is written. When every check passes, error is null, and the
      // failure helper returns true, so a dry run that passes reports true.
      if ((flg & CompleteCorrectFlags.TestOnly) != CompleteCorrectFlags.None || error != null)
      {
        if (grantless) return FailNoRecovery(error, flg, null, this);
        return Failing(error, flg, null, this);
      }

      var work = CreateNewAction(false);
      if (work == null)
      {
        return FailNoRecovery("Unable to create a new document preparation record.", flg, null, this);
      }


      // If the event handler refuses the new record, the record is voided again through Rollback
      // so the form keeps its earlier state.
      if (!fic.FireFormCompleted(work))
      {
        Rollback(work);
        return FailNoRecovery("Unable to start a document preparation job. The document has been restored to its original state.", flg, null, this);
      }
      return true;
    }
    /// <summary>
    /// Entry point without a dirty-tracking handle, run inside a CT.MTWaits scope.
    /// </summary>
    public bool CompleteMe(CompleteCorrectFlags flg)
    {
      using (new CT.MTWaits())
        return CompleteMe(null, flg);
    }
    #endregion

    #region Correct

    /// <summary>
    /// Replaces an existing image. The form must be completed, not skipped, and have a non-skip
    /// first action. It passes the same context, rights and issue checks as CompleteMe. It then
    /// revokes that action, creates a new Prepare record and fires the completed event.
    /// </summary>
    public bool CorrectMe (CT.IMarkDirty m, CompleteCorrectFlags flg)
    {
      if (pull_skipped.Get(m)) return Failing("Document has already been skipped.", flg, null, this);

      // The message is generic, but the case here is a form with no Prepare action at all; there
      // is nothing to correct yet.
      if (!pull_skippedorcompleted.Get(m)) return Failing("Document's state is not the one required for the requested operation.", flg, null, this);
      var firstrev = pull_firstcompleted.Get(m);
      if (firstrev == null || firstrev.IsSkip) return Failing("Last revision of document cannot be located for shredding.", flg, null, this);
      var error = Error;
      bool grantless = true;
      if (error == null)
      {
        if (!CanBeReferredTo(under))
        {
          error = "The current form context cannot be referenced: " + (under == null ? "(null)" : under.ToString());
        }
        else if (fic == null)
        {
          error = "The form information is not available";
        }
        else
        {
          error = AssertRights(m, 'P');
          grantless = false;
        }
      }
      if (error == null)
      {
        // Unlike CompleteMe, this path has no storage-key check, so grantless is already false
        // when AssertIssues runs.
        grantless = false;
        error = AssertIssues(m, flg, null);
      }
      if ((flg & CompleteCorrectFlags.TestOnly) != 0 || error != null)
      {
        if (grantless) return FailNoRecovery(error, flg, null, this);
        return Failing(error, flg, null, this);
      }
      // The operation is valid:
      if (!RevokeActions(new WFAction[] { firstrev }))
      {
        return FailNoRecovery("Unable to shred the last document revision.", flg, null, this);
      }
      var work = CreateNewAction(false);
      if (work == null)
      {
        RollbackRevocation(firstrev);
        return FailNoRecovery("Unable to create a new document preparation record. The last completed document revision was restored.", flg, null, this);
      }
      if (!fic.FireFormCompleted(work))
      {
        Rollback(work);
        RollbackRevocation(firstrev);
        return FailNoRecovery("Unable to start a document preparation job. The last completed document revision was restored.", flg, null, this);
      }

      return true;
    }

    /// <summary>
    /// Entry point without a dirty-tracking handle, run inside a CT.MTWaits scope.
    /// </summary>
    public bool CorrectMe(CompleteCorrectFlags flg)
    {
      using (new CT.MTWaits())
        return CorrectMe(null, flg);
    }

    #endregion

    #region AssertRights
    /// <summary>
    /// Returns null when allowed, otherwise a message naming the user's role and the roles that may
    /// act. Rights are granted only when the form's permission string contains r and the form's
    /// container also reports edit authority. Every other path builds a refusal.
    /// </summary>
    private string AssertRights (CT.IMarkDirty m, char r)
    {
      if (fic == null) return "Form information is unavailable.";

      bool strictauth = true;
      if ((fic.pull_permissions.Get(m) ?? string.Empty).Contains(r)) {
          if (fic.within.pull_haseditauth.Get(m)) return null;
          // The permission letter was present but edit authority was missing. strictauth then adds
          // the clause about the stage of folder preparation to the message.
          strictauth = false;
      }

      string currentrole = Convert.ToString(under.GetValueOf(CT.MarkDirty.GetHandle(m), "presentationDS:Role"));
      string doing = "control the workflow for";
      var preparers = fic.Form.pull_preparers.Get(m).ToList();
      string ids = string.Join(", ", preparers.ToArray());
      // 'K' lists the skipping roles and says "skip". 'P' or 'p' says "image". Any other letter
      // keeps the generic wording, and all letters except 'K' list the preparers.
      if (r == 'K')
      {
          ids = string.Join(", ", fic.Form.pull_skippers.Get(m).ToArray());
          doing = "skip";
      }
      else if (char.ToUpper(r) == 'P') doing = "image";
      
      string answer = "Your current role (" + currentrole + ") " +
                      "or login identity";
      if (!strictauth) answer += ", together with the current stage of folder preparation,";
      answer += " do not allow you to " + doing + " this document.\r\n" +
                      "The following roles have permission to do so:\r\n" + ids;
      return answer;
    }
    private string AssertRights(char r) { return AssertRights(null, r); }
    #endregion

    #region Skip

    /// <summary>
    /// Creates a skip record. The form must be neither completed nor skipped, be in InWork state,
    /// have no blocking prerequisites, and the user must hold 'K' rights. Errors go straight to a
    /// message box; the failure helpers are not used, so LastPrepareCorrectErr is not set.
    /// </summary>
    public bool Skip()
    {
      using (new CT.MTWaits())
      {
        if (SkippedOrCompleted) return false;
        if (fic._State != FormClass.WorkFlowState.InWork) return false;      // test: not prepared

        var error = Error;
        if (error == null)
        {
          if (!CanBeReferredTo(under))
          {
            error = "The current form context cannot be referenced: " + (under == null ? "(null)" : under.ToString());
          }
          else
            if (fic == null)
            error = "The form information is not available";
          else if (fic.BlockedByPre)
            error = "This form has unsatisfied prerequisites, which must be completed first.";
          else
            error = AssertRights('K');

        }
        if (error != null)
        {
          CT.Repository.InProcess.Call<string,string>("Message.Show1", error);
          return false;
        }

        // CreateNewAction(true) also sets "$$137", which is what marks the new record as a skip.
        if (CreateNewAction(true) == null) return false;
      }

      return true;
    }

    #endregion
    #region UnSkip

    /// <summary>
    /// Undoes a skip under 'P' rights. The skip records are detached through RemoveSkip rather than
    /// revoked.
    /// </summary>
    public bool UnSkip()
    {
      using (new CT.MTWaits())
      {
        if (!Skipped) return false;
        var error = Error;
        if (error == null)
        {
          if (!CanBeReferredTo(under))
          {
            error = "The current form context cannot be referenced: " + (under == null ? "(null)" : under.ToString());
          }
          else
            if (fic == null)
            error = "The form information is not available";
          else
            error = AssertRights('P');
        }
        if (error != null)
        {
          CT.Repository.InProcess.Call<string, string>("Message.Show1", error);
          return false;
        }
        // Only entries of CompletedList with IsSkip are passed, so an image action is never
        // detached here.
        if (!RemoveSkip(CompletedList.Where(a => a.IsSkip))) return false;
      }
      return true;
    }

    #endregion

    #region skipped
    /// <summary>
    /// True when the current completed action is a skip record.
    /// </summary>
    private bool compute_skipped (CT.IMarkDirty m) { return pull_completed.Get(m).Any(a => a.IsSkip); }
    public bool Skipped { get { return pull_skipped.Get(null); } }

    #endregion

    #region utility functions

    /// <summary>
    /// Check whether the specified CTD is viable for the current WFAction
    /// </summary>
    /// <param name="b">CTD to be checked</param>
    /// <returns>True, if accessible</returns>
    private bool CanBeReferredTo(BriveRex.CTDataProviderBase b)
    {
      // A context counts as reachable only when its SafeSerial converts to a non-empty list.
      if (b == null) return false;
      var sser = b.SafeSerial;
      if (sser == null) return false;
      var folder = b.ConvertToList(sser);
      if (folder == null) return false;
      if (folder.Length < 1) return false;
      return true;
    }

    /// <summary>
    /// Builds the verb and count phrase for messages: 0 gives "are no issues", 1 gives "is one
    /// issue", 3 gives "are 3 issues".
    /// </summary>
    internal string isare(int c, string what)
    {
      if (c == 0) return "are no " + what + "s";
      if (c == 1) return "is one " + what;
      return "are " + c + " " + what + "s";
    }

    /// <summary>
    /// Counts "sign" elements in the form attachment's signature snapshot whose record reports
    /// signed. It returns 0 when the form, attachment or snapshot is missing.
    /// </summary>
    private int ExistingSignatures(CT.IMarkDirty m)
    {
      if (fic == null) return 0;
      var fa = fic.AsAttachment as AttachmentManager.Attachment;
      if (fa == null) return 0;
      var xe = fa.pull_signshot.Get(m);
      if (xe == null) return 0;
      return xe.Descendants("sign").Count(sgn => BriveRex.SignRec.From(sgn).pull_issigned.Get(m));
    }

    /// <summary>
    /// Builds the acknowledgement texts for the confirmation dialog. Test-only calls get none, so
    /// no dialog can open during a dry run.
    /// </summary>
    private string[] CannedMessages (CT.IMarkDirty m, CompleteCorrectFlags flg)
    {
      if ((flg & CompleteCorrectFlags.TestOnly) != CompleteCorrectFlags.None) return new string[0];

      var messages = new List<string>();

      string manote = "I have reviewed the form '" + fic.Description + "' ";
      // The wording differs for a first image (InWork) and a correction.
      if (fic._State == WorkFlowState.InWork)
        manote += "and approve it.";
      else
        manote += "and (with the indicated corrections) approve it.";
      if ((flg & CompleteCorrectFlags.OmitConfirmation) == CompleteCorrectFlags.None) messages.Add(manote);

      int exsigs = ExistingSignatures(m);
      // Already-collected signatures must be gathered again, so the user has to acknowledge that
      // as well.
      if (exsigs > 0)
      {
        messages.Add("I understand that there " + isare(exsigs, "previously-obtained signature") + " that will need to be collected again.");
      }
      return messages.ToArray();
    }

    private string CannedHeader ()
    {
      return "Prepare New Image";
    }

    /// <summary>
    /// Returns null when there is nothing to acknowledge or the user accepts. It returns
    /// string.Empty when the dialog is not confirmed, and the failure helpers treat that as a
    /// silent failure.
    /// </summary>
    private string CannedMessage (CT.IMarkDirty m, CompleteCorrectFlags flg)
    {
      var m1 = CannedMessages(m, flg);
      if (m1 == null || !m1.Any()) return null;
      var wv = new List<BriveRex.IWaivable>();
      foreach (var m2 in m1) wv.Add(new BriveRex.Acknowledgement { FullComment = m2 });
      // The dialog is built and shown on the main thread; the result string is handed back to this
      // caller.
      return CT.TrackedJob.GetInMainThread<string> (delegate
      {
        var dneq = new DeemedNecessary(wv);
        dneq.Title = CannedHeader();
        if (BriveRex.WindowExtender.SafeShowDialog(dneq) != true) return string.Empty;         //fail to suppress further message
        return null;
      } );
    }

    /// <summary>
    /// Returns the roles chosen in the "RoleCh" presentation, or an empty list when that
    /// presentation is absent. AssertIssues uses them to find an employee signer.
    /// </summary>
    static public List<CT.RoleCh> GetChosen (CT.IMarkDirty m)
    {
      var pres = CT.Repository.InProcess.Get<CT.RolesPresentation>(CT.MarkDirty.GetHandle(m), "RoleCh");
      if (pres == null) return new List<CT.RoleCh>();
      return pres.GetChosen(m);
    }

    /// <summary>
    /// Same lookup, but the handle is derived from an action instead of an IMarkDirty.
    /// </summary>
    static public List<CT.RoleCh> GetChosen(System.Action a)
    {
      var h = CT.MarkDirty.GetHandleForAction(a);
      var pres = CT.Repository.InProcess.Get<CT.RolesPresentation>(h, "RoleCh");
      if (pres == null) return new List<CT.RoleCh>();
      return pres.GetChosen(h);
    }

    /// <summary>
    /// Checks the issues of this form that block or need a waiver for preparation.
    /// </summary>
    /// <returns>Reason for kick-back</returns>
    internal string AssertIssues(CT.IMarkDirty m, CompleteCorrectFlags flg, List<BriveRex.Issue> needwaiver)
    {
      if (under == null) return null;

      var signers = GetChosen(m);

      var issues = new List<BriveRex.Issue>();
      var im = under?.MyContainer?.GetAssoc(CT.MarkDirty.GetHandle(m), "IssuesManager") as BriveRex.IssuesManager;
      if (im != null)
      {
          // If issues stop preparation at or before this form's step, halt.
          var icompstep = im.ComputeStopPrintStep(m);
          // A stop step at or below this form's step number blocks preparation for the form.
          if (icompstep != null && icompstep.Value <= fic.Form.StepNumber)
          {
              return "At least one issue has disabled preparing/correcting forms in steps which include this form's step.";
          }
          issues = im.ComputeIssuesFor(m, fnum);
          // Group definitions are dropped, and the remaining issues are narrowed to this form's
          // context.
          issues.RemoveAll(k => k.pull_groupdef.Get(m));
          BriveRex.IssuesManager.FilterForContext(m, issues, fic.Context);
      }

      // Dismissed issues, and issues with no noticed value, do not count.
      issues.RemoveAll(otf => otf.pull_dismissed.Get(m) || otf.pull_noticed.Get(m) == null);
      if (!issues.Any()) return CannedMessage(m, flg);

      // Difference issues, plus the required "image exists" issue that needs no attachment, can be
      // waived. For form 12 that issue's about key is "image:12/1/$exists". The others block
      // unless they allow preparation.
      var diffissues = issues.Where(t => t.pull_isdifference.Get(m)).ToList();
      issues.RemoveAll(t => t.pull_isdifference.Get(m));
      string siexist = "image:" + fnum + "/1/$exists";
      diffissues.AddRange(issues.Where(t => t.pull_about.Get(m) == siexist && t.pull_required.Get(m) && !t.pull_needsattach.Get(m)));
      issues.RemoveAll(t => t.pull_allowprep.Get(m));

      // Any issue still left after removing those that allow preparation stops the operation
      // before any waiver is offered.
      if (issues.Any()) return "There " + isare(issues.Count, "issue") + " needing resolution before a this form can be imaged.";

      // Now resolve any with attachment-waivers:
      if (diffissues.Any())
      {
        DateTime? imdote = null;
        // The modify date of the current attachment, or else the first attachment, goes to
        // NeedToShow along with the waivable issues. NeedToShow returns the issues the user must
        // still see.
        var iattach = fic.pull_currentattachment.Get(m) ?? fic.pull_myattachments.Get(m).FirstOrDefault();
        if (iattach != null) imdote = iattach.pull_modifydate.Get(m);
        var needshow = DralaLio.DeemedNecessary.NeedToShow(m, diffissues, imdote);
        if (needshow.Any())
        {
          if (needwaiver != null) needwaiver.AddRange(needshow);
          // Only a chosen signer flagged as an employee may grant the waiver.
          if (signers == null || !signers.Any(ri => ri.employee))
          {
            return "There are issues on this form that require a waiver before imaging, and only an employee of the sponsoring company can provide these.";
          }
          // In test-only mode no dialog opens. Control falls to the final CannedMessage, which
          // returns null because test-only calls have no messages.
          if ((flg & CompleteCorrectFlags.TestOnly) == CompleteCorrectFlags.None)
          {
            var m1 = CannedMessages(m, flg);
            var wv = new List<BriveRex.IWaivable>();
            foreach (var m2 in m1) wv.Add(new BriveRex.Acknowledgement { FullComment = m2 });
            // One dialog shows both the acknowledgements and the waivable issues, so the user
            // confirms them together.
            wv.AddRange(needshow.OfType<BriveRex.IWaivable>());
            return CT.TrackedJob.GetInMainThread<string>(delegate
            {
              var dneq = new DeemedNecessary(wv);
              dneq.Title = CannedHeader();
              if (BriveRex.WindowExtender.SafeShowDialog(dneq) != true) return string.Empty;         //fail to suppress further message
              return null;
            } );
          }
        }
      }
      return CannedMessage(m, flg);
    }

    #endregion

    #region CT-object manipulations

    /// <summary>
    /// Physically create a new Complete/Skipped WorkflowAction item in the CT database.
    /// </summary>
    /// <param name="skipped">Indicates whether this Action will be enacted as a Skip.</param>
    /// <returns>Reference to the newly-created record.</returns>
    private BriveRex.CTDataProviderBase CreateNewAction(bool skipped)
    {
      // Writes a type 48 record with the form number, the verb 'Prepare', the user and a UTC time,
      // and hooks it to the context through "$$151". These are the values compute_wfa filters and
      // sorts on. It returns null only when there is no context.
      if (under == null) return null;
      var luser = Convert.ToString(under.GetValueOf("presentationDS:UserName"));
      var wf48 = under.LookupTran("48.$$");

      var zform = under.MyContainer.CreateOne(wf48);
      zform.SetValueOf("$$149", fnum);
      zform.SetValueOf("$$150", "Prepare");
      zform.SetValueOf("$$146", luser);
      zform.SetValueOf("$$148", DateTime.UtcNow);
      if (skipped) zform.SetValueOf("$$137", FormInContext.SignatureNotRequiredGuid.ToString("N"));
      zform.SetValueOf("$$151", under);      // Hook to the DS path...
      return zform;
    }

    /// <summary>
    /// Undo the act of skipping, if performed, assuming it is a descendent of the specified CT dee-ess collection.
    /// </summary>
    /// <param name="items">Collection of skips to remove</param>
    /// <returns>False if task could not be completed all-around</returns>
    private bool RemoveSkip(IEnumerable<WFAction> items)
    {
      // Clearing "$$151" detaches each skip record from the context path, so compute_wfa no longer
      // finds it. Non-skip entries and records with no core are passed over.
      if (under == null) return false;
      if (items == null) return true;

      foreach (var cffi in items)
      {
        if (!cffi.IsSkip) continue;
        var cf = cffi.core;
        if (cf == null) continue;

        cf.SetValueOf("$$151", null, CT.SetFlags.SkipMockVal);
      }
      return true;
    }

    /// <summary>
    /// If the action specified is a member of the "prepare" transaction type, then the indigenous
    /// $$150 verb will be re-written to make the action no longer count as an act of preparation.
    /// 
    /// The $$151 collection path is cleared as well.
    /// </summary>
    private void Rollback(BriveRex.CTDataProviderBase a)
    {
      // Only type 48 records with extension "$$" or "DD" and verb "Prepare" are voided. Anything
      // else is left alone without a report.
      if (a == null) return;

      var type = a.MyType;
      if (type.Extension != "$$" && type.Extension != "DD") return;
      if (type.Identifier != 48) return;
      var prepOrCorrect = Convert.ToString(a.GetValueOf("$$150"));
      if (prepOrCorrect != "Prepare") return;

      // The renamed verb and the cleared "$$151" both keep the record out of compute_wfa's query.
      a.SetValueOf("$$150", "VOIDPrepare");
      a.SetValueOf("$$151", null);
    }

    /// <summary>
    /// Rolls back the erasure of a prepare action (typically, an imaging or "Skip" revocation).
    /// </summary>
    private bool RollbackRevocation(WFAction wf)
    {
      // Accepts either a type 48 action, whose first "*$$152" record is used, or a type 49 record
      // used as it stands. It restores the revoked action by clearing that record's "$$152" link.
      if (wf == null) return false;
      var core = wf.core;
      if (core == null) return false;
      var type = core.MyType;
      if (type.Extension != "$$" && type.Extension != "DD") return false;

      // Check 2:  If this revocation is not a prepare-action revocation, then we cannot carry on.
      BriveRex.CTDataProviderBase requ = null;
      if (type.Identifier == 48)   //xwftran
      {
        var allrev = core.ConvertToList(core.GetValueOf("*$$152"));
        if (allrev == null || allrev.Any() == false) return false;
        requ = allrev.First();
        if (requ == null) return false;
      }
      else if (type.Identifier == 49) requ = core;      //crevtran
      else return false;

      // Check 1:  An erasure must have occurred, or we cannot roll back the erasure.
      if (requ.MyType.Identifier != 49) return false;      // There is no revocation. This item cannot be rolled back.
      // The revocation record itself must also carry extension "$$" or "DD".
      if (requ.MyType.Extension != "$$" && requ.MyType.Extension != "DD") return false;
     
      requ.SetValueOf("$$152", null);
      return true;
    }

    /// <summary>
    /// Physically append to the collection any Revocation item.
    /// </summary>
    private bool RevokeActions(IEnumerable<WFAction> items)
    {
      // Creates one type 49 record per action, linking it through "$$152". This link is the one
      // compute_revs follows. Actions without a core are skipped, and the method reports true
      // whenever a context exists.
      if (under == null) return false;
      if (items == null) return true;
      var luser = Convert.ToString(under.GetValueOf("presentationDS:UserName"));
      var wf49 = under.LookupTran("49.$$");
      foreach (var cffi in items)
      {
        var cf = cffi.core;
        if (cf == null) continue;

        var zform = under.MyContainer.CreateOne(wf49);
        zform.SetValueOf("$$146", luser);
        zform.SetValueOf("$$148", DateTime.UtcNow);
        zform.SetValueOf("$$152", cf);
      }
      return true;
    }
    #endregion

    /// <summary>
    /// Two items are equal when they wrap the same form-in-context object, so a rebuilt item
    /// matches the old one.
    /// </summary>
    public override bool Equals (object obj)
    {
      if (ReferenceEquals(this, obj)) return true;
      var that = obj as PrepareItem;
      if (that == null) return false;
      return ReferenceEquals(that.fic, fic);
    }

    public override int GetHashCode()
    {
      if (fic == null) return 0;
      return fic.GetHashCode();
    }

    /// <summary>
    /// Before any Prepare action exists, the text is the generic warranty. Afterwards it names the
    /// first action's actor and time. The text is null when that action is not yet resolved.
    /// </summary>
    private string compute_description (CT.IMarkDirty m)
    {
      if (!pull_skippedorcompleted.Get(m))
      {
        return "I hereby warrant that this document is complete.";
      }
      var action = pull_firstcompleted.Get(m);
      if (action == null) return null;

      // Format "MMM d, yyyy  h:mm tt." gives the abbreviated month, the day, the year, two spaces,
      // then a 12-hour time with AM/PM and a trailing period.
      return "I, " + action.Actor + ", warrant that this document was completed on " + action.Occurred.ToString("MMM d, yyyy  h:mm tt.");
    }

    private void CheckDescription ()
    {
      _Raise("Description");
    }

    public string Description { get { return pull_description.Get(null); } }

    public override string ToString()
    {
      return Description;
    }
  }
}

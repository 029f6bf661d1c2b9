/*
 * Derives menu and panel visibility flags for a view from one repository session, using the
 * in-process repository when no session is set. Each flag is a PullProperty whose generate
 * function reads other pulls or repository values through the IMarkDirty it receives. Its
 * MainThreadNotify callback passes the flag's public property name to _Raise. Role flags come from
 * the chosen roles in the session's RoleCh entry. Folder flags come from the stored
 * FolderValidVisible and NeedFormVisible fields and from the session's DB provider. The
 * constructor calls Pulls, which attaches every generate and notify callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CT;
using BriveRex;

namespace MelneFen
{
  public class MenuVisibility: PropertyNotifier
  {
    public Repository Session
    {
      get { return pullf_session.Get(null); }
      // Session can be set only once: a null value is ignored, and so is any value arriving after
      // pullf_session already holds one. The accepted repository also stores this instance under
      // "MenuVisibility".
      set
      {
        if(pullf_session.Look != null || value == null)
          return;

        pullf_session.Set(value);
        value.SetValue("MenuVisibility", this);
      }
    }
    void CheckSession ()
    {
      _Raise("Session");
    }
    /// <summary>
    /// Wires each pull's generate function and notify callback. pullf_needformvisible is handled
    /// differently: its notify is MarkDirty.DoSynchronous rather than a _Raise wrapper, and both
    /// pull_needformvisible and pull_pagevisible read it.
    /// </summary>
    void Pulls ()
    {
      pullf_foldervalidvisible.MainThreadNotify = CheckFolderValidVisible;
      pullf_needformvisible.MainThreadNotify = MarkDirty.DoSynchronous;
      pullf_session.MainThreadNotify = CheckSession;
      pull_adminvisible.generate = compute_adminvisible;
      pull_adminvisible.MainThreadNotify = CheckAdminVisible;
      pull_canadmin.generate = compute_canadmin;
      pull_canadmin.MainThreadNotify = CheckCanAdmin;
      pull_candevelop.generate = compute_candevelop;
      pull_candevelop.MainThreadNotify = CheckCanDevelop;
      pull_canopenfolders.generate = compute_canopenfolders;
      pull_canopenfolders.MainThreadNotify = CheckCanOpenFolders;
      pull_developmentvisible.generate = compute_developmentvisible;
      pull_developmentvisible.MainThreadNotify = CheckDevelopmentVisible;
      pull_editvisible.generate = compute_editvisible;
      pull_editvisible.MainThreadNotify = CheckEditVisible;
      pull_effectivesession.generate = compute_effectivesession;
      pull_effectivesession.MainThreadNotify = CheckEffectiveSession;
      pull_eithervisible.generate = compute_eithervisible;
      pull_eithervisible.MainThreadNotify = CheckEitherVisible;
      pull_folderchanged.generate = compute_folderchanged;
      pull_folderchanged.MainThreadNotify = CheckFolderChanged;
      pull_foldercommitted.generate = compute_foldercommitted;
      pull_foldercommitted.MainThreadNotify = CheckFolderCommitted;
      pull_foldervalid.generate = compute_foldervalid;
      pull_foldervalid.MainThreadNotify = CheckFolderValid;
      pull_haseditauthority.generate = compute_haseditauthority;
      pull_haseditauthority.MainThreadNotify = CheckHasEditAuthority;
      pull_isemployee.generate = compute_isemployee;
      pull_isemployee.MainThreadNotify = CheckIsEmployee;
      pull_needformvisible.generate = compute_needformvisible;
      pull_needformvisible.MainThreadNotify = CheckNeedFormVisible;
      pull_pagevisible.generate = compute_pagevisible;
      pull_pagevisible.MainThreadNotify = CheckPageVisible;
      pull_rolech.generate = compute_rolech;
      pull_rolech.MainThreadNotify = CheckRoleCh;
    }

    PullField<Repository> pullf_session = new PullField<Repository>();
    /// <summary>
    /// Starts at Repository.InProcess, which is the same fallback compute_effectivesession returns
    /// when no session is set.
    /// </summary>
    PullProperty<Repository> pull_effectivesession= new PullProperty<Repository>(Repository.InProcess);

    PullProperty<RolesPresentation> pull_rolech = new PullProperty<RolesPresentation>(RolesPresentation.Empty);


    PullProperty<Visibility> pull_developmentvisible = new PullProperty<Visibility>();
    PullProperty<Visibility> pull_adminvisible = new PullProperty<Visibility>();
    PullProperty<Visibility> pull_editvisible = new PullProperty<Visibility>();
    PullProperty<bool> pull_haseditauthority = new PullProperty<bool>();
    PullProperty<bool> pull_isemployee = new PullProperty<bool>();
    PullProperty<Visibility> pull_eithervisible = new PullProperty<Visibility>();
    PullProperty<bool> pull_canadmin = new PullProperty<bool>();
    internal PullProperty<bool> pull_candevelop = new PullProperty<bool>();
    PullProperty<bool> pull_foldervalid= new PullProperty<bool>();
    /// <summary>
    /// This value is stored, not computed, and is written through FolderValidVisible or
    /// FolderValid. Because it starts Collapsed, FolderValid starts false and NeedFormVisible
    /// starts Collapsed.
    /// </summary>
    PullField<Visibility> pullf_foldervalidvisible= new PullField<Visibility>(Visibility.Collapsed);

    /// <summary>
    /// Holds the raw need-form choice, starting Visible and set through NeedFormVisible's setter.
    /// That property's getter returns the derived pull_needformvisible instead.
    /// </summary>
    PullField<Visibility> pullf_needformvisible = new PullField<Visibility>(Visibility.Visible);
    PullProperty<Visibility> pull_needformvisible= new PullProperty<Visibility>();
    PullProperty<Visibility> pull_pagevisible = new PullProperty<Visibility>();
    PullProperty<bool> pull_folderchanged= new PullProperty<bool>();
    PullProperty<bool> pull_canopenfolders= new PullProperty<bool>();
    PullProperty<bool> pull_foldercommitted= new PullProperty<bool>();

    public MenuVisibility ()
    {
      Pulls();
    }
    void CheckEffectiveSession ()
    {
      _Raise("EffectiveSession");
    }
    Repository compute_effectivesession (IMarkDirty m)
    {
      return pullf_session.Get(m) ?? Repository.InProcess;
    }
    public Repository EffectiveSession
    {
      get { return pull_effectivesession.Get(); }
    }
    
    /// <summary>
    /// Reads the effective session's RoleCh entry and falls back to RolesPresentation.Empty when it
    /// is absent. This lets the role flags below call GetChosen without a null check.
    /// </summary>
    RolesPresentation compute_rolech (IMarkDirty m)
    {
      Repository sess = pull_effectivesession.Get(m);
      return sess.Get<RolesPresentation>(MarkDirty.GetHandle(m), "RoleCh") ?? RolesPresentation.Empty;
    }
    void CheckRoleCh ()
    {
      _Raise("RoleCh");
    }
    public RolesPresentation RoleCh
    {
      get { return pull_rolech.Get(); }
    }
    Visibility compute_developmentvisible (IMarkDirty m)
    {
      if(pull_candevelop.Get(m))
        return Visibility.Visible;
      return Visibility.Collapsed;
    }
    void CheckDevelopmentVisible ()
    {
      _Raise("DevelopmentVisible");
    }
    public Visibility DevelopmentVisible
    {
      get { return pull_developmentvisible.Get(); }
    }
    Visibility compute_adminvisible (IMarkDirty m)
    {
      if(pull_canadmin.Get(m))
        return Visibility.Visible;
      return Visibility.Collapsed;

    }
    void CheckAdminVisible ()
    {
      _Raise("AdminVisible");
    }
    public Visibility AdminVisible
    {
      get { return pull_adminvisible.Get(); }
    }
    void CheckEditVisible ()
    {
      _Raise("EditVisible");
    }
    /// <summary>
    /// Visible exactly when pull_isemployee is true, that is, when any chosen role has employee
    /// set.
    /// </summary>
    Visibility compute_editvisible (IMarkDirty m)
    {
      if(!pull_isemployee.Get(m))
        return Visibility.Collapsed;

      return Visibility.Visible;
    }

    public Visibility EditVisible
    {
      get { return pull_editvisible.Get(); }
    }
    /// <summary>
    /// Pulls HasEditAuthority from the effective session, passing m along.
    /// </summary>
    bool compute_haseditauthority (IMarkDirty m)
    {
      Repository sess = pull_effectivesession.Get(m);
      return sess.Pull<bool>(m, "HasEditAuthority");
    }
    void CheckHasEditAuthority()
    {
      // The raised name is lowercase, which matches the haseditauthority property name.
      _Raise("haseditauthority");
    }
    public bool haseditauthority
    {
      get { return pull_haseditauthority.Get(); }
    }
    bool compute_isemployee (IMarkDirty m)
    {
      return pull_rolech.Get(m).GetChosen(m).Any(ch=>ch.employee);
    }
    void CheckIsEmployee ()
    {
      _Raise("isemployee");
    }
    public bool isemployee
    {
      get { return pull_isemployee.Get(); }
    }
    Visibility compute_eithervisible (IMarkDirty m)
    {
      if(pull_canadmin.Get(m) || pull_candevelop.Get(m))
        return Visibility.Visible;
      return Visibility.Collapsed;
    }
    void CheckEitherVisible ()
    {
      _Raise("EitherVisible");
    }
    public Visibility EitherVisible
    {
      get { return pull_eithervisible.Get(); }
    }
    /// <summary>
    /// A developer role also counts here. A user whose only chosen role is developer therefore gets
    /// CanAdmin and CanDevelop true and both AdminVisible and EitherVisible Visible.
    /// </summary>
    bool compute_canadmin (IMarkDirty m)
    {
      var l = pull_rolech.Get(m).GetChosen(m).ToList();
      return l.Any(ri=>ri.IsAdmin || ri.IsDeveloper);
    }
    public bool CanAdmin
    {
      get { return pull_canadmin.Get(); }
    }
    void CheckCanAdmin ()
    {
      _Raise("CanAdmin");
    }
    bool compute_candevelop (IMarkDirty m)
    {
      var l = pull_rolech.Get(m).GetChosen(m).ToList();
      return l.Any(ri=>ri.IsDeveloper);
    }
    public bool CanDevelop
    {
      get { return pull_candevelop.Get(); }
    }
    void CheckCanDevelop ()
    {
      _Raise("CanDevelop");
    }
    bool compute_foldervalid (IMarkDirty m)
    {
      return pullf_foldervalidvisible.Get(m) == Visibility.Visible;
    }
    void CheckFolderValid ()
    {
      _Raise("FolderValid");
    }
    public bool FolderValid
    {
      get { return pull_foldervalid.Get(); }
      // Reads the current computed value with ForceWait.Handle and does nothing when it already
      // equals value. Otherwise it writes Visible for true or Collapsed for false to
      // FolderValidVisible, and pull_foldervalid is derived from that. Example: setting true while
      // the field is Collapsed writes Visible, so FolderValid then computes Visible == Visible,
      // which is true.
      set
      {
        if(pull_foldervalid.Get(ForceWait.Handle) == value)
          return;
        if(!value)
          FolderValidVisible = Visibility.Collapsed;
        else
          FolderValidVisible = Visibility.Visible;
      }
    }
    public Visibility FolderValidVisible
    {
      get { return pullf_foldervalidvisible.Get(); }
      set { pullf_foldervalidvisible.Set(value); }
    }
    void CheckFolderValidVisible ()
    {
      _Raise("FolderValidVisible");
    }
    /// <summary>
    /// An invalid folder takes precedence: any FolderValidVisible other than Visible is returned as
    /// it is, and only otherwise is the stored need-form value returned. Example:
    /// FolderValidVisible Collapsed with stored Visible gives Collapsed, while both Visible gives
    /// Visible.
    /// </summary>
    Visibility compute_needformvisible (IMarkDirty m)
    {
      Visibility vv = pullf_foldervalidvisible.Get(m);
      {
        if(vv != Visibility.Visible)
          return vv;
      }
      return pullf_needformvisible.Get(m);
    }
    public Visibility NeedFormVisible
    {
      get { return pull_needformvisible.Get(); }
      set { pullf_needformvisible.Set(value); }
    }
    void CheckNeedFormVisible ()
    {
      _Raise("NeedFormVisible");
    }
    /// <summary>
    /// Inverts the stored need-form field, not the derived NeedFormVisible: stored Visible gives
    /// Collapsed, and anything else gives Visible. So with an invalid folder and stored Visible,
    /// NeedFormVisible and PageVisible are both Collapsed.
    /// </summary>
    Visibility compute_pagevisible (IMarkDirty m)
    {
      if(pullf_needformvisible.Get(m) == Visibility.Visible)
        return Visibility.Collapsed;
      else
        return Visibility.Visible;
    }
    void CheckPageVisible ()
    {
      _Raise("PageVisible");
    }
    public Visibility PageVisible
    {
      get { return pull_pagevisible.Get(); }
    }
    void CheckFolderChanged ()
    {
      _Raise("FolderChanged");
    }
    /// <summary>
    /// Reads FolderChanged from Repository.InProcess directly rather than from the effective
    /// session.
    /// </summary>
    bool compute_folderchanged (IMarkDirty m)
    {
      return Repository.InProcess.Pull<bool>(m, "FolderChanged");
    }
    public bool FolderChanged
    {
      get { return pull_folderchanged.Get(); }
    }
    /// <summary>
    /// True when the effective session's LoginName is not null, not empty and not exactly
    /// "anonymous"; the comparison is ordinal and case-sensitive.
    /// </summary>
    bool compute_canopenfolders (IMarkDirty m)
    {
      string s = pull_effectivesession.Get(m).Pull<string>(m, "LoginName");
      return !string.IsNullOrEmpty(s) && s != "anonymous";
    }
    void CheckCanOpenFolders ()
    {
      _Raise("CanOpenFolders");
    }
    public bool CanOpenFolders
    {
      get { return pull_canopenfolders.Get(); }
    }
    /// <summary>
    /// The folder counts as committed when the DB provider's container has a positive key, or
    /// failing that a positive longid entry. Example: key 0 with longid 42 gives true, and key 0
    /// with longid missing gives null, read as 0, so false. A missing provider or container also
    /// gives false.
    /// </summary>
    bool compute_foldercommitted (IMarkDirty m)
    {
      BriveRex.CTDataProviderBase dp = pull_effectivesession.Get(m).Get<BriveRex.CTDataProviderBase>(MarkDirty.GetHandle(m), "DB");

      if(dp == null || dp.MyContainer == null)
        return false;

      long id = dp.MyContainer.GetKey<long>();
      if(id > 0L)
        return true;

      long? longid = dp.MyContainer.Get<long?>(MarkDirty.GetHandle(m), "longid");
      return longid.GetValueOrDefault() > 0L;
    }
    void CheckFolderCommitted ()
    {
      _Raise("FolderCommitted");
    }
    public bool FolderCommitted
    {
      get { return pull_foldercommitted.Get(); }
    }
  }

}

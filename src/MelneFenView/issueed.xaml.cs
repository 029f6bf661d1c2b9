/*
 * Backs a WPF editor panel for one Issue. Two IssuePlane objects hold the issue's own element and
 * its group parent, and lazily computed PullProperty values derive permissions, warnings and
 * preset scope data from them. Each compute_ method reads its inputs through the IMarkDirty it is
 * given, and Pulls() attaches those methods plus a main-thread notify callback that raises
 * PropertyChanged for the public properties. Scope XML is fetched from a datahws2.aspx web call
 * keyed by the issue's group id, and the version, scope count and preset flags are derived from
 * it. The button handlers delete, insert or update the definition in the company presets with a
 * signed Update post, then mark the scope data dirty so it is fetched again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

using CT;
using CT.Net;
using static CT.PropertyChanges;
using BriveRex;
using Policy;

namespace MelneFenView
{
   /// <summary>
   /// Interaction logic for IssueEd.xaml
   /// </summary>
   public partial class IssueEd : UserControl, INotifyPropertyChanged
   {
      private PullProperty<bool> pull_canmanipulate = new PullProperty<bool>();
      /// <summary>
      /// Manipulation is refused when both planes block access, or when the issue is a preset that
      /// comes from DataH.XML with no company scope; one blocking plane alone is not enough.
      /// </summary>
      private bool compute_canmanipulate(IMarkDirty m)
      {
         if (PrimaryIssue.pull_blockaccess.Get(m)
            && GroupIssue.pull_blockaccess.Get(m)) return false;
         if (pull_fromdatahxml.Get(m)) return false;
         return true;
      }
      private void CheckManipulate()
      { this._Raise("CanManipulate"); }
      public bool CanManipulate
      {  get { return pull_canmanipulate.Get(); } }

      private PullProperty<bool> pull_fromdatahxml = new PullProperty<bool>();
      /// <summary>
      /// True only for a preset with no scopes; the count is never negative, so &lt; 1 means
      /// exactly 0. For example, a preset with 2 scopes gives false.
      /// </summary>
      private bool compute_fromdatahxml(IMarkDirty m)
      { return pull_isdh.Get(m) && pull_scopecount.Get(m) < 1; }

      private PullProperty<bool> pull_canpreset = new PullProperty<bool>();
      /// <summary>
      /// Needs an issue, a non-empty about value, a data context, and a presentationDS:CanAdmin
      /// value that Cast.GetBoolean reads as true; the first missing step yields false.
      /// </summary>
      private bool compute_canpreset(IMarkDirty m)
      {
         Issue my = this.pullf_mymy.Get(m);
         if (my == null) return false;
         var about = my.pull_about.Get(m);
         if (string.IsNullOrEmpty(about)) return false;
         var ctx = my.pull_datacontext.Get(m);
         if (ctx == null) return false;
         var isadmin = ctx.GetValueOf(MarkDirty.GetHandle(m), "presentationDS:CanAdmin");
         if (!Cast.GetBoolean(isadmin)) return false;
         return true;
      }
      private void CheckCanPreset()
      { this._Raise("CanPreset"); }
      public bool CanPreset
      {  get { return pull_canpreset.Get(); } }

      private PullProperty<int> pull_aboutform = new PullProperty<int>();
      /// <summary>
      /// Returns the form number the issue is about, or 0 when none can be fixed. A positive f from
      /// AboutAsFPOSync wins; otherwise the pull_fpos list is used only if it holds exactly one
      /// entry.
      /// </summary>
      private int compute_aboutform(IMarkDirty m)
      {
         Issue my = pullf_mymy.Get(m);
         if (my == null) return 0;
         var fpo = my.AboutAsFPOSync;
         if (fpo != null && fpo.f > 0) return fpo.f;

         var fpos = my.pull_fpos.Get(m);
         if (fpos == null) return 0;
         // Take(2) is enough to tell one entry from several without enumerating the rest: 0
         // entries or 2 or more give 0, and one entry gives its f, or 0 if that entry is null.
         var fpol = fpos.Take(2).ToList();
         if (fpol.Count != 1) return 0;
         return fpol.First()?.f ?? 0;
      }

      private PullProperty<bool> pull_formtypeissue = new PullProperty<bool>();
      private bool compute_formtypeissue(IMarkDirty m)
      { return pull_aboutform.Get(m) > 0; }
      private void CheckFormTypeIssue()
      { _Raise("FormTypeIssue"); }
      public bool FormTypeIssue
      {  get { return pull_formtypeissue.Get(); } }

      private void CheckIsDH()
      { _Raise("IsDH"); }
      private PullProperty<bool> pull_isdh = new PullProperty<bool>();
      private bool compute_isdh(IMarkDirty m)
      {
         // The issue counts as preset when either plane reports it as preset.
         return PrimaryIssue.pull_ispreset.Get(m) 
            || GroupIssue.pull_ispreset.Get(m); 
      }
      public bool IsDH
      {  get { return pull_isdh.Get(); } }

      private PullProperty<string> pull_discardwarnings = new PullProperty<string>();
      /// <summary>
      /// Returns null with no issue and an empty string when neither warning applies; otherwise the
      /// group warning comes first and the preset text is appended after a blank line.
      /// </summary>
      private string compute_discardwarnings(IMarkDirty m)
      {
         Issue my = pullf_mymy.Get(m);
         if (my == null) return null;
         string rtt = string.Empty;
         if (my.pull_groupdef.Get(m) || my.pull_groupparent.Get(m) != null)
         {
            rtt = "Deleting this issue will require deleting a group definition. " +
                  "This discards any existing sub-issues, and removes the possibility " +
                  "of any future sub-issues of this type.\r\n";
         }
         if (this.pull_isdh.Get(m))
         {
            int sc = this.pull_scopecount.Get(m);
            // Plural suffix for the scope count: 1 gives "1 company scope", while 0 or 3 give "0
            // company scopes" or "3 company scopes".
            string s = sc != 1 ? "s" : string.Empty;
            rtt += $"\r\nThis issue is PRESET from {sc} company scope{s}.\r\n";
            // Only a user who may manage presets is told the deletion's reach: with zero scopes
            // the text says the issue comes from DataH.XML, otherwise that removal spreads to
            // every scope. Other users are told the presets will probably reinsert it.
            if (this.pull_canpreset.Get(m))
            {
               if (sc == 0) rtt += "This issue comes from DataH.XML, and can only be deleted by Brightfield Labs Ltd.";
               else rtt += "Removing the issue from this folder will also cause it to be removed from ALL SCOPES in your company datahelpers as well. BE SURE you wish to do this!";
            }
            else
            {
               rtt += "After it has been removed from the folder, it is likely to be reinserted by the presets the next time they run.";
            }
         }
         return rtt;
      }
      private void CheckDiscardWarnings()
      { _Raise("DiscardWarnings"); }
      public string DiscardWarnings
      {  get { return pull_discardwarnings.Get(); } }

      private PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
      /// <summary>
      /// The data context of the current issue; target and company are both read from it, so each
      /// is null when there is no issue or no context.
      /// </summary>
      private CTDataProviderBase compute_db(IMarkDirty m)
      {
         Issue my = pullf_mymy.Get(m);
         if (my == null) return null;
         return my.pull_datacontext.Get(m);
      }

      private PullProperty<string> pull_target = new PullProperty<string>();
      private string compute_target(IMarkDirty m)
      { return pull_db.Get(m)?.Target; }

      private PullProperty<string> pull_company = new PullProperty<string>();
      private string compute_company(IMarkDirty m)
      { return pull_db.Get(m)?.getcompany(MarkDirty.GetAction(m)); }

      private PullProperty<XElement> pull_scopes = new PullProperty<XElement>();
      /// <summary>
      /// Fetches the scope summary for the issue's group id, with one retry; it returns null
      /// without any web call if the group id is missing or empty, or if target or company is
      /// blank.
      /// </summary>
      private XElement compute_scopes(IMarkDirty m)
      {
         var grid = pullf_mymy.Get(m)?.pull_groupid.Get(m);
         if (grid == null || grid == Guid.Empty) return null;
         var target = pull_target.Get(m);
         if (string.IsNullOrWhiteSpace(target)) return null;
         var corp = pull_company.Get(m);
         if (string.IsNullOrWhiteSpace(corp)) return null;

         WebManager wm = new WebManager()
         { RetryCount = 1, Url = Values.PublicWebCall("datahws2.aspx") };
         wm.SetParam("method", "OutcomeSummary");
         wm.SetParam("target", target);
         wm.SetParam("company", corp);
         // The "N" format gives 32 hex digits without hyphens; the delete and insert posts format
         // their ids the same way.
         wm.SetParam("q", $"issueref:{grid.Value.ToString("N")}");
         Exception noexpected = null;
         return wm.FetchXml(ref noexpected);
      }

      private PullProperty<string> pull_version = new PullProperty<string>();
      private string compute_version(IMarkDirty m)
      {
         // Reads the version attribute of the root scope element; null when there is no scope XML
         // or the attribute is absent.
         XElement sope = pull_scopes.Get(m);
         string autho = this.pull_autho.Get(m);
         if (sope == null) return null;
         return sope.Attributes("version").Select(v => v.Value).FirstOrDefault();
      }

      private PullProperty<int> pull_scopecount = new PullProperty<int>();
      private int compute_scopecount(IMarkDirty m)
      {
         // DescendantsAndSelf counts the root too if it is named Scope, plus every nested Scope
         // element. No XML counts as 0 scopes, and with IsDH set that makes the issue look like it
         // comes from DataH.XML.
         XElement sope = pull_scopes.Get(m);
         if (sope == null) return 0;
         return sope.DescendantsAndSelf("Scope").Count();
      }

      /// <summary>
      /// Holds the message of the last failed button action. Handlers clear it first and then store
      /// the string returned by the delete or update helpers, where null means success.
      /// </summary>
      private PullField<string> pullf_temperror = new PullField<string>();
      private void CheckTempError()
      { this._Raise("TempError"); }
      public string TempError
      {
         get { return pullf_temperror.Get(); }
         set { pullf_temperror.Set(value); }
      }

      private PullProperty<string> pull_autho = new PullProperty<string>();
      /// <summary>
      /// The authentication token from the in-process repository; both Update posts send it as the
      /// CT-PARAM-signature header.
      /// </summary>
      private string compute_autho(IMarkDirty m)
      { return Repository.InProcess.Pull<string>(m, "AuthenticationToken"); }

      /// <summary>
      /// Wires each PullProperty to its compute method and to a notify callback; values with no
      /// public property use MarkDirty.DoNothing. The constructor calls this before
      /// InitializeComponent, so the generators are in place before the XAML is loaded.
      /// </summary>
      private void Pulls()
      {
         pullf_mymy.MainThreadNotify = CheckMyMy;
         pullf_temperror.MainThreadNotify = CheckTempError;

         pull_aboutform.generate = compute_aboutform;
         pull_aboutform.MainThreadNotify = MarkDirty.DoNothing;
         pull_autho.generate = compute_autho;
         pull_autho.MainThreadNotify = MarkDirty.DoNothing;
         pull_canmanipulate.generate = compute_canmanipulate;
         pull_canmanipulate.MainThreadNotify = CheckManipulate;
         pull_canpreset.generate = compute_canpreset;
         pull_canpreset.MainThreadNotify = CheckCanPreset;
         pull_company.generate = compute_company;
         pull_company.MainThreadNotify = MarkDirty.DoNothing;
         pull_db.generate = compute_db;
         pull_db.MainThreadNotify = MarkDirty.DoNothing;
         pull_discardwarnings.generate = compute_discardwarnings;
         pull_discardwarnings.MainThreadNotify = CheckDiscardWarnings;
         pull_formtypeissue.generate = compute_formtypeissue;
         pull_formtypeissue.MainThreadNotify = CheckFormTypeIssue;
         pull_fromdatahxml.generate = compute_fromdatahxml;
         pull_fromdatahxml.MainThreadNotify = MarkDirty.DoNothing;
         pull_hasgroup.generate = compute_hasgroup;
         pull_hasgroup.MainThreadNotify = CheckHasGroup;
         pull_isdh.generate = compute_isdh;
         pull_isdh.MainThreadNotify = CheckIsDH;
         pull_scopecount.generate = compute_scopecount;
         pull_scopecount.MainThreadNotify = MarkDirty.DoNothing;
         pull_scopes.generate = compute_scopes;
         pull_scopes.MainThreadNotify = MarkDirty.DoNothing;
         pull_target.generate = compute_target;
         pull_target.MainThreadNotify = MarkDirty.DoNothing;
         pull_version.generate = compute_version;
         pull_version.MainThreadNotify = MarkDirty.DoNothing;
      }

      public IssueEd()
      {
         // Both planes exist before Pulls, so compute methods that read PrimaryIssue and
         // GroupIssue do not meet a null plane.
         this.PrimaryIssue = new IssuePlane();
         this.GroupIssue = new IssuePlane();
         this.Pulls();
         this.DataContext = this; //uniquely, this.
         InitializeComponent();
      }

      private PullField<Issue> pullf_mymy = new PullField<Issue>();
      private void CheckMyMy() { this._Raise("MyIssue"); }
      public Issue MyIssue
      {
         get { return pullf_mymy.Get(); }
         set
         {
            // Assigning the same issue again returns at once and leaves both planes as they are.
            if (this.pullf_mymy.Look == value) return;
            pullf_mymy.Set(value);
            // With no issue, or an issue with no wrapped element, both planes are cleared so
            // neither keeps the previous issue's element.
            if (value == null)
            {
               this.PrimaryIssue.MyElement = null;
               this.GroupIssue.MyElement = null;
               return;
            }
            var e = value.pullf_wrapped.Look;
            if (e == null)
            {
               this.PrimaryIssue.MyElement = null;
               this.GroupIssue.MyElement = null;
               return;
            }
            // The primary plane gets the issue's own element and the group plane its group parent;
            // HasGroup is true only when the group plane ends up with an element.
            this.PrimaryIssue.MyElement = e;
            this.GroupIssue.MyElement = value.GroupParentSync;
         }
      }
      public IDocSpot MyDocSpot { get; set; }
      public IssuePlane PrimaryIssue { get; set; } //set once when we're built
      public IssuePlane GroupIssue { get; set; }

      private PullProperty<bool> pull_hasgroup = new PullProperty<bool>();
      /// <summary>
      /// The ?. covers a plane whose pullf_myelement is null; the result is true only when the
      /// group plane holds an element.
      /// </summary>
      private bool compute_hasgroup(IMarkDirty m)
      { return this.GroupIssue.pullf_myelement?.Get(m) != null; }
      public bool HasGroup { get { return pull_hasgroup.Get(); } }

      private void CheckHasGroup()
      { this._Raise("HasGroup"); }

      #region "Events, INotify..."
      /// <summary>
      /// Listeners are kept by PropertyChanges.EventManager rather than in a delegate field, so
      /// _Raise must fire through the same manager for them to hear it.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged
      {
         add
         { PropertyChanges.EventManager.AddListener(this, value); }
         remove
         { PropertyChanges.EventManager.RemoveListener(this, value); }
      }
      internal void _Raise(string s)
      {
         PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
      }
      #endregion

      /// <summary>
      /// Removes the issue from the company presets on the server; it returns null on success and a
      /// user-facing message on any failure instead of throwing. All inputs are read inside the
      /// MTWaits scope, and the first missing one ends the call before anything is sent.
      /// </summary>
      async Task<string> PerformDHDelete(Issue tokill)
      {
         string comp, targ, ver, autho;
         Guid gid;
         using (new MTWaits())
         {
            comp = this.pull_company.Get();
            if (string.IsNullOrWhiteSpace(comp))
               return "Unable to identify company declaring this issue preset.";
            targ = this.pull_target.Get();
            if (string.IsNullOrWhiteSpace(targ))
               return "Target of application unavailable.";
            ver = this.pull_version.Get();
            if (string.IsNullOrEmpty(ver))
               return "Version of datahelpers to modify is unavailable.";
            gid = tokill.pull_uuid.Get();
            if (gid == Guid.Empty)
               return "Identify of issue to be deleted is unavailable.";
            autho = this.pull_autho.Get();
            if (string.IsNullOrWhiteSpace(autho))
               return "Credentials are unavailable.";
         }
         // The request names company, target and version, and holds a single issue element
         // carrying the uuid in "N" form and delete=True.
         XElement dh =
            new XElement("datah",
               new XAttribute("company", comp),
               new XAttribute("target", targ),
               new XAttribute("version", ver),
               new XElement("issue",
                  new XAttribute("uuid", gid.ToString("N")),
                  new XAttribute("delete", "True")));
         WebManager wm = new WebManager() { Url = Values.SecureWebCall("datahws2.aspx") };
         wm.SetParam("method", "Update");
         dh.SetAttributeValue(Values.xmlspace, "preserve");
         wm.AppendData("data=" + dh);
         wm.SetHeader("CT-PARAM-signature", autho);
         try
         {
            var sult = await wm.FetchTaskAsync();
            // An empty reply, or one starting with ERROR, counts as failure; ERROR text is passed
            // back to the caller unchanged.
            if (string.IsNullOrEmpty(sult))
               return "Blank result returned from deletion attempt.";
            if (sult.StartsWith("ERROR")) return sult;
            BriveRex.Message.Show("Issue deleted from presets.");
            return null;
         }
         catch (Exception x) { return x.Message; }
         finally { this.pull_scopes.SetDirty(); }
      }

      #region "Button handlers..."
      /// <summary>
      /// Delete button. A sub-issue is deleted through its group parent. If the issue is a preset
      /// with scopes and the user may manage presets, the server removal runs first and any failure
      /// stops the local deletion; otherwise only the local Die runs.
      /// </summary>
      async private void Button_Click(object sender, RoutedEventArgs e)
      {
         this.TempError = null; //clear    
         Issue tok = this.pullf_mymy.Look;
         if (tok == null)
         {
            this.TempError = "cannot identify issue to delete.";
            return;
         }
         bool doepic = false;
         using (new MTWaits())
         {
            if (tok.IsSub)
            {
               tok = tok.GroupParent;
               if (tok == null)
               {
                  this.TempError = "cannot identify group issue definition to delete";
                  return;
               }
            }
            var fdh = this.pull_fromdatahxml.Get();
            var isdh = this.pull_isdh.Get();
            var canpreset = this.pull_canpreset.Get();
            // Example: a preset with 2 scopes and an admin user gives true; the same issue with 0
            // scopes comes from DataH.XML and gives false, so only Die runs.
            doepic = !fdh & isdh & canpreset;
         }
         if (doepic)
         {
            string del_s = await PerformDHDelete(tok);
            this.TempError = del_s;
            if (!string.IsNullOrEmpty(del_s)) return;
         }
         // Die is handed to TrackedJob.RunAsync and is not awaited here.
         TrackedJob.RunAsync(tok.Die);
      }

      private void Button_Click_1(object sender, RoutedEventArgs e)
      {
         // Opens the preset admin desk for the issue's about value. It repeats the checks of
         // compute_canpreset but reads the issue directly, and tells a non-admin why nothing
         // happens.
         var its = this.pullf_mymy.Look;
         if (its == null) return;
         using (new MTWaits())
         {
            var about = its.About;
            if (string.IsNullOrEmpty(about)) return;
            var ctx = its.Context;
            if (ctx == null) return;
            var isadmin = ctx.GetValueOf("presentationDS:CanAdmin");
            if (!Cast.GetBoolean(isadmin))
            {
               Message.Show("Only an administrator can manage presets.");
               return;
            }
            AdminDesk.PrepareLaunchAdmin(about, ctx, true,
                                          this.MyDocSpot, null, its);
         }
      }
      async private void isinsert_Click(object sender, RoutedEventArgs e)
      {
         this.TempError = null; //clear
         // TempError ends up null when the insert succeeds.
         this.TempError = await InsertUpdate(true);
      }
      /// <summary>
      /// Sends the issue definition to the company presets. With ins true it also adds a Scope that
      /// ties the issue to the form it is about, and needs a positive form number; with false it
      /// only updates. Returns null on success or a message.
      /// </summary>
      async Task<string> InsertUpdate(bool ins)
      {
         int formnum = 0;
         XElement def;
         string comp, targ, ver;
         string autho;
         using (new MTWaits())
         {
            // Content from the group plane is preferred; the primary plane's content is used only
            // when the group plane's is null.
            def = GroupIssue.pull_content.Get() ?? PrimaryIssue.pull_content.Get();
            if (def == null)
               return "No issue definition available.";
            comp = pull_company.Get();
            if (string.IsNullOrWhiteSpace(comp))
               return "Company owning presets unavailable.";
            targ = pull_target.Get();
            if (string.IsNullOrWhiteSpace(targ))
               return "Target of application unavailable.";
            if (ins)
            {
               formnum = pull_aboutform.Get();
               if (!(formnum > 0))
                  return "No form context available for scoping the issue.";
            }
            ver = pull_version.Get();
            if (ver == null)
               return "Version of datahelpers to modify is unavailable.";
            autho = pull_autho.Get();
            if (string.IsNullOrWhiteSpace(autho))
               return "Authentication credentials could not be obtained.";
         }
         string uuid = Issue._uuid.Get(def);
         // The uuid must parse as a non-empty Guid; the insert's Scope query reuses it in "N"
         // form.
         Guid guid; if (!Guid.TryParse(uuid, out guid) || guid == Guid.Empty)
            return "The issue's unique identifier could not be determined.";

         XElement dh =
            new XElement("datah",
               new XAttribute("company", comp),
               new XAttribute("target", targ),
               new XAttribute("version", ver));
         // Example: formnum 42 gives Scope/when with q="forms:using/42" and v="42", plus Scope/u
         // with q="issueref:" and the guid in N form, and text 1.
         if (ins)
            dh.Add(new XElement("Scope",
                     new XElement("when",
                        new XAttribute("q", "forms:using/" + formnum),
                        new XAttribute("v", formnum.ToString())),
                     new XElement("u",
                        new XAttribute("q", "issueref:" + guid.ToString("N")),
                        "1")));
         // If def already has a parent, XContainer.Add puts a copy into the request, so the
         // attributes set on def after a successful insert change only the local element and not
         // what was sent.
         dh.Add(def);
         WebManager wm = new WebManager() { Url = Values.SecureWebCall("datahws2.aspx") };
         wm.SetParam("method", "Update");
         dh.SetAttributeValue(Values.xmlspace, "preserve");
         wm.AppendData("data=" + dh);
         wm.SetHeader("CT-PARAM-signature", autho);
         try
         {
            var sult = await wm.FetchTaskAsync();
            if (string.IsNullOrEmpty(sult))
               return "Blank result returned from update attempt.";
            if (sult.StartsWith("ERROR")) return sult;
            if (ins)
            {
               def.SetAttributeValue("dh", "True");
               def.SetAttributeValue("sys", "True");
               def.SetAttributeValue("shared", "True");
               BriveRex.Message.Show("Issue inserted.");
            }
            else
               BriveRex.Message.Show("Issue updated.");
            return null;
         }
         catch (Exception x) { return x.Message; }
         finally { this.pull_scopes.SetDirty(); }
      }

      async private void isupdate_Click(object sender, RoutedEventArgs e)
      {
         this.TempError = null; //clear
         this.TempError = await InsertUpdate(false);
      }
      private void remove_attribute(object sender, RoutedEventArgs e)
      {
         // Context-menu handler: the menu item's DataContext is the IssueProperty to clear, and
         // clearing means setting propertyvalue to null. Any other sender or context is ignored.
         var mn = sender as MenuItem;
         if (mn == null) return;
         var ma = mn.DataContext as IssueProperty;
         if (ma != null) ma.propertyvalue = null;
      }
      #endregion
   }
}

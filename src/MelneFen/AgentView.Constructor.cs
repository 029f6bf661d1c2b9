/*
 * Builds the agent's main view and connects it to the rest of the application. The constructor
 * subscribes to in-process publish/subscribe channels, registers this view's objects and methods
 * in the in-process repository under string names, and assigns its handlers to static hooks of the
 * control, form, printing, archiving and credit-report libraries so they can call back into it.
 * Form managers are created and linked before InitializeComponent, and the named XAML elements are
 * bound only after it. The two folder handlers compare incoming notices with the loaded folder,
 * then either reply on the same channel or schedule an unload in the background. The other methods
 * answer message-box, alias, attachment, registry and print-step requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Linq;
using System.IO.Compression;
using System.Collections;
using System.Diagnostics;
using System.Xml.XPath;
using System.ComponentModel;
using System.Transactions;
using System.Windows.Threading;
using System.Dynamic;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using Microsoft.Win32;

using CT;
using CTData;

using BriveRex;

using BankBoxPortal;
using DictManager;                      // For the dictionary manager window
using Newtonsoft.Json;
using Printing;
using UpdateManager;
using FormClass;
using BelroRel;
using MelneFenView;
using Reporting;

using IO = System.IO;

using DralaLio;
using FormManager;
using AttachmentManager;

using TorraVio;
using CreditReport;
using PolicyManager;
using System.Windows.Markup;
using MeldeTro;
using CommonExtensions;

using StrAttr = System.Tuple<string, bool>;
using AFlag = BriveRex.IDocSpotExtender.ActivationFlags;
using MapStrAttr = System.Collections.Generic.Dictionary<string, System.Tuple<string, bool>>;

namespace MelneFen {
    using StringKeyTuple = Tuple<string,long>;
    using SKTBool = Tuple<string,long,bool>;

    public partial class AgentView : UserControl
            , INotifyPropertyChanged {

        /// <summary>
        /// Order matters here: hooks and repository entries set above InitializeComponent are in
        /// place while the XAML is built, but named elements such as DataView, FormsListSV and
        /// FormSearchBox exist only after that call, so code touching them has to stay below it.
        /// </summary>
        public AgentView() {

            // Keeps a checker that is already assigned and creates one only when the field is
            // still null.
            pullstalechecker = pullstalechecker ?? new BelroRel.PullStaleCheck();
            BelroRel.NORBELORFactory component = FolderComponent;

            // Subscribe to folder notices and to notes for this session
            CT.IPubSub psu = CT.Repository.InProcess.Get<CT.IPubSub>("IPubSub");
            // The explicit casts turn the method groups into the Action<message, channel, long>
            // delegates that Subscribe receives; with no IPubSub registered, psu is null and the
            // view still builds, just without folder or note notices.
            psu?.Subscribe("aboutFolder", (System.Action<aboutFolder, string, long>) HandleAboutFolder);
            psu?.Subscribe("folder#statuschange", (System.Action<foldercheckoutstatus, string, long>)HandleFolderStatusChange);
            // Notes use this session's uniform id as the channel name; with a blank id the note
            // subscription is skipped entirely.
            string uniformsession = MeldeTro.CTWebClient.GetUniformSessionId();
            if (!string.IsNullOrWhiteSpace(uniformsession)) {
                psu?.Subscribe(uniformsession, (System.Action<DisplayedMessage, string, long>)GotANote);
            }

            OnGotSystemMessageMainThread += PostDisplayedMessage;
            DisplayedMessages.CollectionChanged += ImportantMessagesChanged;

            // The big-font setting goes into the shared control standard first, then this view
            // copies the enlarged size; with the setting off, the inherited FontSize stays as it
            // is.
            bool ubg = CT.Repository.InProcess.Get<bool>("UseBigFonts");
            BriveRex.Standard.SetBig(ubg);
            if (ubg) {
                FontSize = BriveRex.Standard.FontSize;
            }

            // Other components look up this view and its DataStack pusher by these exact names, so
            // renaming a key also means changing every lookup that uses it.
            CT.Repository.InProcess.SetValue("AgentView", this);
            CT.Repository.InProcess.SetFunc<FrameworkElement, string>("PushDataView", DataStack.PushActiveView);
            CT.Repository.InProcess.SetGenerator<int?>("StopPrintStep", ComputeStopPrintStep);

            Pulls();

            CT.Repository.InProcess.SetAction("DebugForms", ShowFormsInUse );

            CT.Repository.InProcess.SetFunc<Task>("Ctrl-Q", CheckCalcQuality);

            // Set up XElement rendering system
            TorraVio.Render.GetDetails = GetDetails;
            CT.Repository.InProcess.SetFunc<XElement, bool, Task<FrameworkElement>>("RenderDNA", TorraVio.Render.RenderDNA);

            // The standard 'force red attention' method over issues.  Bind up to IDocSpotExtender system
            issuepanel.DoPopupIssueProperties = iss => issuesofcontrol.DoPopupIssueProperties(iss, null);
            BriveRex.Issue.OnIssueGoto = iss => Issue_Clicked(iss);
            TouchSpot.OnTouchSpotPressed2 = GeneralIssuePopup;
            // Supplies the floater that lists a control's issues: the issues view is wrapped in an
            // auto-scrolling viewer, ids is marked Affected while the floater is open, and the
            // close callback clears the flag again.
            IDocSpotExtender.AllIssuesForControl = ids => {
                issuesofcontrol controller = new issuesofcontrol();
                controller.DataContext = ids;
                ScrollViewer sv = new ScrollViewer() {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = controller
                };
                ids.Affected = true;
                ErrorManager.ShowFloater(sv, null, false, (obj) => ids.Affected = false);
            };

            SigningBorder.SigningDisabled = DisableSigning;
            // Packs the library's four loose arguments into AbortRetryIgnoreArgs, so these
            // requests take the same path into QueueRetryMessage as the event handler below.
            ErrorManager.DoAbortRetryIgnore = (msg, allowignore, retry, ignore) => ErrorManagement_OnAbortRetryIgnore(this, new AbortRetryIgnoreArgs { Message = msg, AllowIgnore = allowignore, OnRetry = retry, OnIgnore = ignore });
            Order.OnException += VerboseException;
            Order.OnFinalDisposition += msg => Message.Show(msg, "Credit Report Order - Final Result", System.Windows.MessageBoxButton.OK);
            ProfileManager.RetrieveProfile = ProfileManager_RetrieveProfile;
            ProfileManager.UpdateProfile = ProfileManager_UpdateProfile;
            ProfileManager.GetMachinePreference = ProfileManager_GetMachinePreference;
            ProfileManager.SetMachinePreference = ProfileManager_SetMachinePreference;

            // The two FocusForms are linked both ways: formmanager uses devmanager as its
            // Injector, and devsource then pulls more forms from formmanager's injected-form
            // puller, so both managers have to exist before LookForMore is assigned.
            formsource = new FormSource(CT.Repository.InProcess);
            devsource = new FormSearchSource("devsource", CT.Repository.InProcess);
            devmanager = new FocusForms() { Session = CT.Repository.InProcess, FormsInUse = devsource };
            formmanager = new FocusForms() { Session = CT.Repository.InProcess, FormsInUse = formsource, Injector = devmanager };
            devsource.LookForMore = formmanager.pull_injectedform.Get;

            CT.Repository.InProcess.SetValue("formmanager", formmanager);
            menuv = new MenuVisibility { Session = CT.Repository.InProcess };
            issueexportmgr = new IssueExportManager();
            TotalsGenerator = new Reporting.TotalsGenerator(CT.Repository.InProcess);

            // The cast to object makes this a reference comparison: an attachment is featured only
            // when it is the very instance the current-form puller holds for that IMarkDirty.
            Attachment.IsFeaturedAttachment = (m, inst) => (object)pullf_currentformshowing.Get(m) == inst;
            PrintAction.IsFeaturedAction = TestFeaturedAction;

            // InitializeComponent creates the named XAML elements; DataView, DataViewBack,
            // FormsListSV and FormSearchBox are used right after it and would still be null above
            // it.
            InitializeComponent();
            MainDataStack = new DataStack(DataView, DataViewBack);
            FormsListSV.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding("FinalForms") { Source = formmanager });
            // UpdateSourceTrigger.PropertyChanged pushes every keystroke into
            // formmanager.SearchString instead of waiting for the box to lose focus.
            FormSearchBox.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("SearchString") { Source = formmanager, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            WhoIsWho.Session = CT.Repository.InProcess;

            // With no progress action the plain XPS print is used; otherwise the callback is
            // wrapped in a new lambda before it is handed to PrintFormXps.
            ArchiveJob.CreateImage =
                (fic, act) => act == null ? DralaLio.CTPrintManager.PrintManager.PrintFormXps(fic, true)
                    : DralaLio.CTPrintManager.PrintManager.PrintFormXps(fic, true, a => act(a));
            ArchiveJob.StoreXPSToWeb = MyStoreXPSToWeb;
            ArchiveJob.EstablishFolderWebStorage = PrePost;
            // Completed archives are passed to ArchiveJob.AddJob; the three ArchiveJob hooks above
            // are assigned before this line.
            FormInContext.ArchiveCompletion = ArchiveJob.AddJob;

            BriveRex.SignRec.ImageForUser = GetUserSignatureImage;

            this.CommandBindings.Add( new CommandBinding( ApplicationCommands.Print,
                OnPrintCommand ) );

            this.CommandBindings.Add( new CommandBinding( ApplicationCommands.PrintPreview,
                OnPrintXpsToFile ) );

            this.CommandBindings.Add( new CommandBinding( ApplicationCommands.Properties,
                OnShowFormProperties ) );

            Loaded += AgentView_Loaded;

            // Release the whole loaded folder, if we can

            Task cinit = MakeFolderAppearUnloaded();

            // Subscribe for login events if not already logged in, otherwise
            // bump along

            if (Web2Connector.AccountIdSync > 0) {
                // Calling the handler directly when an account id is already set covers a login
                // that finished before this view existed; subscribing in that case would wait for
                // an event that has already fired.
                Web2Connector_LoggedIn(null, null);
            }
            else {
                Web2Connector.LoginSucceeded += Web2Connector_LoggedIn;
            }

            // Wire up the pass-thru of the image cache loader.  This simplifies
            // access to the cache mechanism.
            PackageReader.PreStoreWebBankBoxData = PreStore;
            PackageReader.FetchWebBankBoxDataAsync = FetchImageByGuid;
            PackageReader.PeekWebBankBoxData = _FetchImageByGuidCache;


            // Read here, before the user can move the slider, so the stored default is the
            // slider's initial value.
            defaultFormSliderValue = FolderSlider.Value;
            IDocSpotExtender.Activate = ActivateMe;
            IDocSpotExtender.GotoBestFPO = AdvanceTab;
            ToolTipView.OnToolTipChange = ToolTipViewInstance_OnToolTipChange;
            this.CommandBindings.Add(new CommandBinding(MediaCommands.Select, OnMediaSelect));
            this.CommandBindings.Add(new CommandBinding(NavigationCommands.GoToPage, OnGotoPage));
            CT.Repository.InProcess.SetFunc<Task>("F2", DoF2);
            // what the Loan Prospector feedback and DralaLio's package details ask the view for by name
            CT.Repository.InProcess.SetFunc<string, int, string>("AssignAlias", AssignAlias);
            CT.Repository.InProcess.SetFunc<XElement, string, Guid>("SaveXmlBlob", SaveXmlBlob);
            CT.Repository.InProcess.SetFunc<string[], Guid>("LookForAlias", AliasSearch);
            CT.Repository.InProcess.SetFunc<Guid, Task<CTDataProviderBase>>("LoadFolder", LoadFolder);
            // CreateFolder awaits CreateNew(null) and then returns DBForAll, so the caller gets
            // whatever data provider is current once creation has finished.
            CT.Repository.InProcess.SetFunc<Task<CTDataProviderBase>>("CreateFolder", async () => { await CreateNew(null); return DBForAll; });
            CT.Repository.InProcess.SetFunc<Task<bool>>("CommitFolderBeforeProceeding", CommitFolderBeforeProceeding);
            // The control library's hooks this view answers
            BriveRex.AdminDesk.LaunchAdmin = LaunchAdminOf;
            BriveRex._ItemStreamEditor.StartItemStreamEdit = ShowItemStreamEdit;
            BriveRex.GlobalEditor.StartGlobalSearch = ShowGlobalPicker;
            BriveRex.Tip.IgnoreBorders = IsThisView;
            BriveRex.Tip.OnEdit = OnEditToolTip;
            BriveRex.CTBind.ShowAuditFiltered = ShowFilteredAudit;
            BriveRex.InputCloser.CloseInputCard = ClosePoppy;
            // a form's or script's "presentationDS:Password" (PresentationDS.SetValueOf) changes the password here
            if (presenter != null) presenter.PasswordSetter = ChangePassword;
        }

        /// <summary>
        /// Returns null when no folder data is loaded, or when the folder's container has no
        /// IssuesManager associated with m's dirty-mark handle; otherwise that manager computes the
        /// step.
        /// </summary>
        private int? ComputeStopPrintStep(IMarkDirty m) {
            var hand = CT.MarkDirty.GetHandle(m);
            var db = DBForAll;

            if (db == null)
                return null;
            else {
                var manager = db.MyContainer?.GetAssoc(hand, "IssuesManager") as IssuesManager;
                return manager?.ComputeStopPrintStep(m);
            }
        }

        private void CheckCurrentPrintAction() {
            // Signals a change of CurrentPrintAction so bindings read the puller again; the
            // property keeps no value of its own.
            _Raise(nameof(CurrentPrintAction));
        }
        public PrintAction CurrentPrintAction {
            get {
                return pullf_currentprintaction.Get();
            }
        }
        /// <summary>
        /// The same puller is read without a key by the property and with an IMarkDirty key in
        /// TestFeaturedAction.
        /// </summary>
        private PullField<PrintAction> pullf_currentprintaction = new PullField<PrintAction>();

        /// <summary>
        /// Example: while a form is showing for m, the result is false even when p is the current
        /// print action; with no form showing, it is true only when p equals the current action for
        /// m.
        /// </summary>
        private bool TestFeaturedAction(IMarkDirty m, PrintAction p) {
            //  The featuring test can't select an action if the form display is showing it.
            //  The print actions are currently collected into a set but the code will
            //  only show one single action at a given time.

            if (pullf_currentformshowing.Get(m) != null)
                return false;
            else
                return pullf_currentprintaction.Get(m) == p;
        }

        /// <summary>
        /// Unloads the loaded folder when its check-out no longer belongs to this session. The
        /// checks run in order: nothing loaded, folder already being unloaded, a notice about
        /// another folder, check-out still held by this session, no container or a read-only one,
        /// and a container keyed to a different folder. The unload runs as a background job, while
        /// the log entry and the queued message are written at once.
        /// </summary>
        private void HandleFolderStatusChange( foldercheckoutstatus f, string ign, long ign2) {
            if (currentlyLoaded == null)
                return;
            if (beingUnloaded == currentlyLoaded)
                return;
            var folder = f.uuid;
            if (folder != currentlyLoaded.UUIDAbs) // not the loaded folder
                return;
            // A nonzero checkedOutBy together with this session's id means we still hold the
            // check-out; zero or another session's id goes on to the forced unload.
            if (f.checkedOutBy != 0) {
                if( f.checkedOutBySession == CTWebClient.GetUniformSessionId()) // checked out by this session
                    return;
            }
            var db = DBForAll;
            var dg = db?.MyContainer;
            if (dg == null || dg.IsReadOnly)
                return;
            if (IDataContainerHelper.GetKey<Guid>(dg) != folder)
                return;
            string saved = string.Empty;
            // Dirty state is read before the unload is scheduled, so the lost-changes warning
            // reflects the data as it stood when the notice arrived.
            if (dg.Modifications == ModifyStatus.Dirty)
                saved = " Some data changes were not saved and have been lost.\r\n";
            string txt = "The check-out of loaded folder " + folder + " (" + currentlyLoaded.Name + ") has been revoked or lost. Folder has been unloaded\r\n" + saved;
            TrackedJob.SchedBackground(() => {
                Task f2 = ExecuteFastUnload();
            });
            CT.ErrorManagement.WriteToLog(txt);
            QueueDisplayedMessage("Folder forcibly unloaded.\r\nSee Diagnostic Log for details.");
        }

        /// <summary>
        /// Answers aboutFolder requests about the folder this view has loaded, publishing the reply
        /// on the same channel. Requests for other folders are ignored, and so are requests whose
        /// replyto equals this session's id. The reply copies the request's folder and replyto and
        /// puts this user's bank-box email in from.
        /// </summary>
        private void HandleAboutFolder(aboutFolder f, string channel, long timestmp) {
            if (currentlyLoaded == null)
                return;

            var aboutf = f.folder;
            if (aboutf != currentlyLoaded.UUIDAbs)
                return;

            string myidentity = CTWebClient.GetUniformSessionId();
            if (myidentity != null && f.replyto == myidentity)
                return;

            var psu = CT.Repository.InProcess.Get<CT.IPubSub>("IPubSub");

            if (psu == null)
                return;

            var me = CT.Repository.InProcess.Get<bankbox>("BankBoxPortal");
            string myself = me?.EmailAddress;

            aboutFolder reply = new aboutFolder() { folder = aboutf, from = myself, replyto = f.replyto };


            // A folder change in progress overrides the request kind: if a different folder is
            // being loaded or this one is being unloaded, the reply only says unloading, whether
            // the request was askAlive or askUnload.
            if ((beingLoaded != null && beingLoaded.UUIDAbs != aboutf) ||
                (beingUnloaded != null && beingUnloaded.UUIDAbs == aboutf)) {
                // If another folder is being loaded, or this one is being unloaded
                reply.unloading = true;
                psu.Publish("aboutFolder", reply);
            }
            else if (f.askAlive) {
                reply.AmAlive = true;
                // check in to see if there are unsaved changes, while we
                // are actually making a response.
                var db = DBForAll?.MyContainer;
                // HaveUnsaved is filled in only when the open container's key is this same folder;
                // otherwise it keeps its default.
                if( db != null && IDataContainerHelper.GetKey<Guid>(db) == aboutf ) {
                    // we also have this folder open and loaded
                    reply.HaveUnsaved = db.Modifications == ModifyStatus.Dirty;
                }
                psu.Publish("aboutFolder", reply);
            }
            else if (f.askUnload) {
                string sender = (string.IsNullOrWhiteSpace(f.from)) ? "<unknown>" : f.from;
                // A request without force only shows a save-and-exit message and replies alive
                // with the unsaved state; the folder stays loaded.
                if (f.force == false) {
                    TrackedJob.SchedBackground(() => {
                        DisplayedMessages.Add(new DisplayedMessage {
                            From = sender,
                            Message = "Please Save Changes and Exit\r\nFolder: " + aboutf + "\r\n" + currentlyLoaded.Name,
                            ReplyTo = f.replyto
                        });
                    }); // end of sched callback


                    reply.AmAlive = true;
                    var v = DBForAll?.MyContainer;
                    if (v != null && IDataContainerHelper.GetKey<Guid>(v) == aboutf) {
                        reply.HaveUnsaved = v.Modifications == ModifyStatus.Dirty;
                    }
                    psu.Publish("aboutFolder", reply);
                } else {
                    // A forced request is logged with the requester, then a background job shows a
                    // message and asks for NoneLoaded; the unloading reply is published at once,
                    // without waiting for that task.
                    ErrorManagement.WriteToLog("Received published request to force unload of folder " + aboutf + ", by " + f.from + "\r\n");
                    TrackedJob.SchedBackground(()=> {
                        DisplayedMessages.Add(new DisplayedMessage {
                            Message = "A FORCED Check-In was executed remotely\r\nBy: " + sender + "\r\nOn Folder: " + aboutf + "\r\n" + currentlyLoaded.Name,
                            ReplyTo = f.replyto
                        });
                        var task = GetLoadedTaskAsync(NoneLoaded);
                    });
                    reply.unloading = true;
                    psu.Publish("aboutFolder", reply);
                }
            }

        }

        /// <summary>
        /// Maps the Release value under the NDP v4 Full key to a version label by testing
        /// thresholds from highest down, so the first match wins; for example, any value from
        /// 379893 through 393272 gives "4.5.2". A missing key, a missing value, a value below
        /// 378389, or one that cannot be converted to int gives null. The empty machine name makes
        /// OpenRemoteBaseKey open the local machine's hive.
        /// </summary>
        private static string Get45FromRegistry() {
            using (RegistryKey ndpKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\")) {
                if (ndpKey == null)
                    return null;

                object release = ndpKey.GetValue("Release");
                if (release == null)
                    return null;

                try {
                    int releaseKey = Convert.ToInt32(release);
                    if (releaseKey >= 393273) {
                        return "4.6 RC";
                    }

                    if (releaseKey >= 379893) {
                        return "4.5.2";
                    }

                    if (releaseKey >= 378675) {
                        return "4.5.1";
                    }

                    if (releaseKey >= 378389) {
                        return "4.5";
                    }
                    
                    // This code should never execute. A non-null release key should mean
                    // that 4.5 or later is installed.
                    return null;
                } catch {
                    return null;
                }
            }
        }

        string ProcessExternalCommand(string s) {
            return "Disabled";
        }

        /// <summary>
        /// Writes this executable's path with a four-part version to the LoadPath value, unless the
        /// stored record names a newer version. Segments go through TryParse, so non-numeric ones
        /// become 0; short versions are padded and extra segments dropped, so "3.7" becomes
        /// 3,7,0,0.
        /// </summary>
        private void RecordExePathInRegistry() {
            string vs = pullf_verstring.Look;
            List<int> us = vs.Split('.').Select(c => { int x = 0; Int32.TryParse(c, out x); return x; }).ToList();
            while (us.Count < 4)
                us.Add(0);
            int[] cs = us.Take(4).ToArray();
            Process cp = Process.GetCurrentProcess();
            if (cp == null)
                return;
            if (cp.MainModule == null)
                return;
            string orecord = (ReadRegistry("LoadPath") ?? string.Empty).ToString();
            try {
                XElement orecored = XElement.Parse(orecord);
                string[] parts = { "a", "b", "c", "d" };
                // Segments are compared a to d, and the first differing one decides; a missing or
                // unparsable attribute, or a record that fails to parse, lets the write go ahead.
                // Example: stored a=3 b=8 against 3.7 returns at b without writing, and an equal
                // version rewrites the path.
                for (int i = 0; i < parts.Length; i++) {
                    XAttribute ax = orecored.Attribute(parts[i]);
                    int vx = -1;
                    if (ax == null || !Int32.TryParse(ax.Value, out vx))
                        break;
                    if (vx > cs[i])
                        return;
                    if (vx < cs[i])
                        break;
                }
            } catch {
            }
            // Write a path to our executable, along with its version number, unless a newer version recorded one
            var record = new XElement("path",
                new XAttribute("a", cs[0]),
                new XAttribute("b", cs[1]),
                new XAttribute("c", cs[2]),
                new XAttribute("d", cs[3]),
                cp.MainModule.FileName);
            WriteRegistry("LoadPath", record.ToString());
        }

        /// <summary>
        /// Nothing is cached here; each access looks the updater up again in the in-process
        /// repository.
        /// </summary>
        public UpdateManager.SimpleUpdater bgupdater {
            get {
                return CT.Repository.InProcess.Get<UpdateManager.SimpleUpdater>("bgupdater");
            }
        }

        void ScanMessages(List<DisplayedMessage> ldm) {
        }

        /// <summary>
        /// When no ToolTipView is found for refr, the user is told and nothing opens; otherwise the
        /// editor opens with the key and its previous version and value.
        /// </summary>
        private void OnEditToolTip(DependencyObject refr, string ttkey, string wasver, string wasvalue) {
            ToolTipView view = ToolTipView.GetView(refr);
            if (view == null) {
                Message.Show("Unable to prepare a tooltip editor view");
                return;
            }
            view.ShowMe(ttkey, wasver, wasvalue);
        }

        /// <summary>
        /// Without yesno the text is shown with OK only and the result is always true; with yesno,
        /// only a Yes answer returns true.
        /// </summary>
        public bool usemsgbox(string s, bool yesno) {
            if (!yesno) {
                Message.Show(s);
                return true;
            } else {
                return Message.Show(s, "CONFIRM", System.Windows.MessageBoxButton.YesNo) 
                    == System.Windows.MessageBoxResult.Yes;
            }
        }

        private void ErrorManagement_OnAbortRetryIgnore(object sender, AbortRetryIgnoreArgs e) {
            QueueRetryMessage(e.Message, e.AllowIgnore, e.OnRetry, e.OnIgnore);
        }

        /// <summary>
        /// Picks one way of presenting each event, in priority order. First comes a timed poppy
        /// message, where an empty message with zero seconds stops it instead. Next is a queued
        /// non-obtrusive message. Last is a modal box described by the letters in e.Modal, whose
        /// answer is written back to e.EndModal as a lowercase letter.
        /// </summary>
        private void ErrorManagement_OnError(CTErrorEventArgs e) {
            if (e.Timed) {
                if (string.IsNullOrEmpty(e.Message) && e.Seconds == 0)
                    StopPoppyMessage();
                else
                    ShowPoppyMessage(e.Message, e.Seconds, e);
            } else if (e.Queue && e.RelativeTo == ErrorPosition.NonObtrusive) {
                QueueDisplayedMessage(e.Message);
            } else if (!string.IsNullOrEmpty(e.Modal)) {
                MessageBoxButton mb = MessageBoxButton.OK;
                MessageBoxResult mr = MessageBoxResult.OK;
                // Buttons are chosen from the uppercased letters, but the default button is chosen
                // case-sensitively from e.Modal, so only an uppercase N or C selects No or Cancel
                // as default. For example, "yn" gives YesNo defaulting to Yes, "yN" gives YesNo
                // defaulting to No, and "ync" gives YesNoCancel defaulting to Yes.
                if (e.Modal.ToUpper().Contains('Y') || e.Modal.ToUpper().Contains('N')) {
                    if (!e.Modal.ToUpper().Contains('C')) {
                        mb = MessageBoxButton.YesNo;
                        mr = e.Modal.Contains('N') ? MessageBoxResult.No : MessageBoxResult.Yes;
                    } else {
                        mb = MessageBoxButton.YesNoCancel;
                        mr = e.Modal.Contains('N') ? MessageBoxResult.No : e.Modal.Contains('C') ? MessageBoxResult.Cancel : MessageBoxResult.Yes;
                    }
                } else if (e.Modal.ToUpper().Contains('C')) {
                    mb = MessageBoxButton.OKCancel;
                    if (e.Modal.Contains('C'))
                        mr = MessageBoxResult.Cancel;
                }
                MessageBoxImage mi = MessageBoxImage.None;
                var modmodal = e.Modal.ToUpper();
                // The icon comes from whichever listed character appears first in the uppercased
                // string, and button letters are searched too: in "YES" the E is found first,
                // giving the Error icon. ':' and '*' both map to Asterisk, and '.' and 'E' both
                // map to Error.
                int imglefttrim = modmodal.IndexOfAny(new char[] { '?', '!', ':', '*', 'E', 'W', 'H', '.' });
                if (imglefttrim >= 0) {
                    switch (modmodal[imglefttrim]) {
                        case '?':
                            mi = MessageBoxImage.Question;
                            break;
                        case '!':
                            mi = MessageBoxImage.Exclamation;
                            break;
                        case ':':
                            mi = MessageBoxImage.Asterisk;
                            break;
                        case '*':
                            mi = MessageBoxImage.Asterisk;
                            break;
                        case 'E':
                            mi = MessageBoxImage.Error;
                            break;
                        case 'W':
                            mi = MessageBoxImage.Warning;
                            break;
                        case 'H':
                            mi = MessageBoxImage.Hand;
                            break;
                        case '.':
                            mi = MessageBoxImage.Error;
                            break;
                    }
                }
                // Any result other than Yes, No, Cancel or OK, such as None, is stored as '\0'.
                switch (Message.Show(e.Message, e.Caption, mb, mi, mr)) {
                    case MessageBoxResult.Yes:
                        e.EndModal = 'y';
                        break;
                    case MessageBoxResult.No:
                        e.EndModal = 'n';
                        break;
                    case MessageBoxResult.Cancel:
                        e.EndModal = 'c';
                        break;
                    case MessageBoxResult.OK:
                        e.EndModal = 'o';
                        break;
                    default:
                        e.EndModal = '\0';
                        break;
                }
            }
        }


        /// <summary>
        /// Returns text in every case: the adapter's reply, a fixed notice when there is no
        /// adapter, or the message of an exception thrown by the adapter call.
        /// </summary>
        private string AssignAlias(string alias, int key) {
            if (MyAgentDataAdapter == null)
                return "Communications are down.";
            else {
                try {
                    return MyAgentDataAdapter.AssignAlias(alias, key, null);
                } catch (Exception x) {
                    return x.Message;
                }
            }
        }


        // Send an XML blob to attachments as described.  throws if anything has a problem -
        // and then you should worry.
        private Guid SaveXmlBlob(XElement x, string title) {
            // Throws when the element, title, adapter or loaded folder is missing, or when the
            // folder's IdSync is not positive.
            var fol = pullf_currentlyloaded.Look;
            if (x == null || string.IsNullOrEmpty(title) || MyAgentDataAdapter == null || fol == null || !(fol.IdSync > 0))
                throw new Exception("Insufficient data or incomplete context for archive.");
            // Convert.ToInt32 throws an OverflowException when IdSync exceeds the int range.
            int fid = Convert.ToInt32(fol.IdSync);
            // One new Guid serves as both the id posted with the bytes and the local attachment's
            // UUID, which ties the two records together.
            Guid xid = Guid.NewGuid();
            DateTime utcnow = DateTime.UtcNow;
            long now = utcnow.ToLongTime();
            // ContentLength is the UTF-8 byte count, not the character count; for example, "é"
            // counts as 2.
            byte[] xmlbits = Encoding.UTF8.GetBytes(x.ToString());
           Attachment att = new Attachment(0,title,AttachmentSource) {
                Extension = "xml",
                TimeStamp = now,
                UUID = xid,
                ContentLength = xmlbits.Length
            };
            // A failed post throws before InsertAttachment runs, so the local attachment list
            // gains the entry only after the server accepted the bytes.
            if (!MyAgentDataAdapter.PostAttachment(xid, xmlbits, title, "xml", now, fid, Guid.Empty, null))
                throw new Exception("PostAttachment web call returned 'False'.");
            AttachmentSource.InsertAttachment(att);
            return xid;

         }
        
    }
}

/*
 * Holds the helper types and small methods of the AgentView control. A folder-label prompt is
 * built in code and hands its answer back through a task. An audit-record wrapper, an XML-to-text
 * converter and a next-action description are computed lazily through pull properties. The file
 * also has an input-approach evaluator, tab content built on first load and a per-role selection
 * cache. The instance methods mostly forward to other members of the view, such as pull fields,
 * Z-order management, dialogs and the web connector. The static fields are shared by every
 * AgentView.
 */
using System;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CT;
using BelroRel;
using PolicyManager;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;
using System.ComponentModel;
using Printing;
using CTDev;
using System.Xml.Linq;
using FormManager;
using BriveRex;
using AttachmentManager;
using System.Xml;

namespace MelneFen
{
    /// <summary>
    /// Interaction logic for AgentView.xaml
    /// </summary>
    public partial class AgentView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged, System.Windows.Markup.IStyleConnector, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// A prompt panel whose whole UI is built in the constructor: a bound title, a label text
        /// box, and YES/No buttons. The caller awaits Get(). YES yields the typed text, No yields
        /// an empty string and Cancel yields null. Only the first of these counts, because each one
        /// uses TrySetResult.
        /// </summary>
        public class labelgetter : StackPanel, System.ComponentModel.INotifyPropertyChanged
        {
            StackPanel askerline, actionline;
            public TextBox labeller;
            Button yesbutton, nobutton;
            /// <summary>
            /// This completes at most once, so clicks after the first answer have no effect on the
            /// awaited result.
            /// </summary>
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            BelroRel.NORBELORFactory factory = null;
            BriveRex.CTDataProviderBase datasource = null;
            /// <summary>
            /// Gets its value lazily from compute_chosenlabel and notifies through
            /// CheckChosenLabel; both are wired in the constructor.
            /// </summary>
            PullProperty<string> pull_chosenlabel = new PullProperty<string>();
            string _ch = null;
            /// <summary>
            /// Prefers the folder name that the factory derives from the data source. It falls back
            /// to the constructor's fallback text when there is no factory or the name is null or
            /// whitespace. For example, a factory result of "  " gives the fallback.
            /// </summary>
            string compute_chosenlabel(CT.IMarkDirty m)
            {
                if (factory != null)
                {
                    string ret = factory.UseFolderName(m, datasource, true);
                    if (!string.IsNullOrWhiteSpace(ret))
                        return ret;
                }
                return _ch;
            }
            void CheckChosenLabel()
            {
                _Raise("ChosenLabel");
            }
            /// <summary>
            /// The value comes only from the pull property, and assignments are ignored. The text
            /// box binds one way, so user edits stay in the box, and YES reads labeller.Text
            /// directly.
            /// </summary>
            public string ChosenLabel
            {
                get
                {
                    return pull_chosenlabel.Get();
                }
                set
                {
                }
            }
            /// <summary>
            /// Stores whatever Title is set to; its notify hook raises Title so the bound TextBlock
            /// refreshes.
            /// </summary>
            PullField<string> pullf_title = new PullField<string>();
            public string Title
            {
                get
                {
                    return pullf_title.Get();
                }
                set
                {
                    pullf_title.Set(value);
                }
            }

            void CheckTitle()
            {
                _Raise("Title");
            }
            /// <summary>
            /// The pull callbacks are wired before Title is assigned, so the title notification
            /// hook is already in place when the default text is set.
            /// </summary>
            public labelgetter(string fallback, NORBELORFactory f = null, CTDataProviderBase dsource = null)
            {
                factory = f;
                datasource = dsource;
                _ch = fallback;
                pull_chosenlabel.generate = compute_chosenlabel;
                pull_chosenlabel.MainThreadNotify = CheckChosenLabel;
                pullf_title.MainThreadNotify = CheckTitle;
                Title = "SAVE FOLDER?";
                Margin = new Thickness(10);
                this.SetValue(Control.FontSizeProperty, BriveRex.Standard.FontSize);
                // The 20-unit top margin separates the button row from the label row.
                actionline = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) };
                askerline = new StackPanel() { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                TextBlock tbk = new TextBlock() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                tbk.SetBinding(TextBlock.TextProperty, new Binding("Title") { Source = this, Mode = BindingMode.OneWay });
                Children.Add(tbk);
                Children.Add(askerline);
                askerline.Children.Add(new TextBlock() { Text = "Folder label: " });
                // MaxLength limits only what the user types. Text arriving through the ChosenLabel
                // binding is not cut to 45 characters.
                labeller = new TextBox() { MinWidth = 300, BorderBrush = Brushes.Blue, MaxLength = 45 };
                askerline.Children.Add(labeller);
                Children.Add(actionline);
                // IsDefault lets Enter press YES.
                yesbutton = new Button() { Content = "YES", IsDefault = true, Padding = new Thickness(10) };
                yesbutton.Click += yesbutton_Click;
                actionline.Children.Add(yesbutton);
                nobutton = new Button() { Content = "No", Margin = new Thickness(20, 0, 0, 0), Padding = new Thickness(10) };
                nobutton.Click += nobutton_Click;
                actionline.Children.Add(nobutton);
                // One-way binding: the computed or fallback label is shown, but edits never flow
                // back into ChosenLabel.
                labeller.SetBinding(TextBox.TextProperty, new Binding("ChosenLabel") { Source = this, Mode = BindingMode.OneWay });
                labeller.TextChanged += labeller_TextChanged;
                Loaded += labelgetter_Loaded;
            }

            /// <summary>
            /// Disables YES while the text is empty or whitespace. When the text equals the
            /// fallback exactly, it selects all of it, so typing replaces the fallback rather than
            /// appending to it.
            /// </summary>
            void labeller_TextChanged(object sender, TextChangedEventArgs e)
            {
                var labelling = labeller.Text;
                yesbutton.IsEnabled = !string.IsNullOrWhiteSpace(labelling);
                if (String.Equals(labelling, _ch))
                {
                    labeller.SelectAll();
                }
            }

            /// <summary>
            /// An empty string marks a deliberate "no" and keeps it apart from Cancel's null.
            /// </summary>
            void nobutton_Click(object sender, RoutedEventArgs e)
            {
                tcs.TrySetResult(string.Empty);
            }
            void yesbutton_Click(object sender, RoutedEventArgs e)
            {
                tcs.TrySetResult(labeller.Text);
            }

            /// <summary>
            /// Selecting and focusing on load lets the user overwrite the proposed label at once.
            /// </summary>
            void labelgetter_Loaded(object sender, RoutedEventArgs e)
            {
                labeller.SelectAll();
                labeller.Focus();
            }

            /// <summary>
            /// The argument is ignored. Cancel resolves with null, and it does nothing if an answer
            /// was already given.
            /// </summary>
            internal void Cancel(object ign)
            {
                tcs.TrySetResult(null);
            }

            internal Task<string> Get()
            {
                return tcs.Task;
            }

            /// <summary>
            /// Listeners are kept by the CT property-change event manager rather than a local
            /// delegate, and _Raise fires through the same manager.
            /// </summary>
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
            {
                add
                {
                    CT.PropertyChanges.EventManager.AddListener(this, value);
                }
                remove
                {
                    CT.PropertyChanges.EventManager.RemoveListener(this, value);
                }
            }

            void _Raise(string s)
            {
                CT.PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(s));
            }
        }
 
        static BelroRel.NORBELORFactory foldercompon = null;
        static byte[] mutexbytes = new byte[4] { 1, 2, 3, 4 };
        static bool useiso = false;

        /// <summary>
        /// Static, so every AgentView shares this data context, and correctionoutput is bound to
        /// it.
        /// </summary>
        static BriveRex.CTDataProviderBase correctioncontext = new BriveRex.Nothing();
        public static BriveRex.Output correctionoutput = new BriveRex.Output() { DataContext = correctioncontext };

        /// <summary>
        /// Wraps one audit XML element. By and When read its username and utc attributes and are
        /// null when an attribute is missing. Type is always "View".
        /// </summary>
        public class AuditViewer : CT.PropertyNotifier
        {
            XElement wraps, par;
            public AuditViewer(XElement x)
            {
                wraps = x;
                par = wraps.Parent;
            }
            public string Type
            {
                get
                {
                    return "View";
                }
            }
            public string By
            {
                get
                {
                    return wraps.Attributes("username").Select(un => un.Value).FirstOrDefault();
                }
            }

            public string When
            {
                get
                {
                    return wraps.Attributes("utc").Select(un => un.Value).FirstOrDefault();
                }
            }

            /// <summary>
            /// True while the element is still attached to a parent. Setting it to false asks the
            /// user, and on Yes detaches the element. Setting it to true on a detached record does
            /// not reattach it. Whenever the value differs, raiseall is scheduled in the
            /// background, even after a No, so bound views can re-read the element's real state.
            /// </summary>
            public bool Present
            {
                get
                {
                    return wraps.Parent != null;
                }
                set
                {
                    if (value == Present)
                        return;
                    if (!value)
                    {
                        if (BriveRex.Message.Show("Remove Record?", "VERIFY", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            wraps.Remove();
                        }
                    }
                    CT.TrackedJob.SchedBackground(raiseall);
                }
            }
        }
        /// <summary>
        /// Null stays null, and any non-XElement becomes its ToString. An XElement becomes indented
        /// text with each attribute on its own line and no XML declaration. ConvertBack runs the
        /// same conversion, so it returns text rather than an element.
        /// </summary>
        public class XmlLayout : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null)
                    return null;
                XElement asx = value as XElement;
                if (asx == null)
                    return value.ToString();
                StringBuilder sb = new StringBuilder();
                // The using block disposes the writer, which flushes the output into sb before
                // ToString reads it.
                using (var writer = XmlWriter.Create(sb, new XmlWriterSettings() { Indent = true, NewLineOnAttributes = true, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 }))
                    asx.Save(writer);
                return sb.ToString();
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                return Convert(value, targetType, parameter, culture);
            }
        }

        /// <summary>
        /// Describes the next step for the user. Callers set fpo, ifo, issy, doit and onord, and
        /// the copy constructor copies those references, so a copy shares the same form, page and
        /// issue objects. ToString and AsString both return the lazily computed text.
        /// </summary>
        public class NextAction : PropertyNotifier, CT.IToStringEqual
        {
            public CT.FormPageOrd fpo = null;
            public FormManager.FormInContext ifo;
            public BriveRex.Issue issy = null;
            /// <summary>
            /// With these defaults a new instance reports the forms-list wait message.
            /// </summary>
            public DoOnForm doit = DoOnForm.WaitFormsList;
            public DoOnOrdinal onord = DoOnOrdinal.Nothing;
            /// <summary>
            /// Both constructors call this; without it pull_asstring would have no generator or
            /// notify hook.
            /// </summary>
            void Pulls()
            {
                pull_asstring.generate = compute_asstring;
                pull_asstring.MainThreadNotify = CheckAsString;
            }
            void CheckAsString()
            {
                _Raise("AsString");
            }
            public enum DoOnForm
            {
                WaitFormsList,
                NothingToDo,
                WaitCompletion,
                LoadForm,
                LoadImage,
                LoadPage,
                GoToOrdinal,
                Complete
            }
            public enum DoOnOrdinal
            {
                Nothing,
                Review,
                FixIssue,
                Sign
            }
            public NextAction()
            {
                Pulls();
            }
            public NextAction(NextAction from)
            {
                Pulls();
                fpo = from.fpo;
                ifo = from.ifo;
                issy = from.issy;
                doit = from.doit;
                onord = from.onord;
            }
            public override string ToString()
            {
                return pull_asstring.Get();
            }
            /// <summary>
            /// Chooses the message by doit, and within GoToOrdinal by onord. LoadForm, LoadImage,
            /// WaitCompletion and Complete read ifo, LoadPage reads fpo, and FixIssue reads issy,
            /// so those fields must be set for those states. m is passed to each nested Get. For
            /// example, GoToOrdinal with Sign gives "Your signature is requested.". NothingToDo
            /// keeps saying "Determining..." while MeasureLoad.Factor is above zero.
            /// </summary>
            string compute_asstring(IMarkDirty m)
            {
                if (doit == DoOnForm.WaitFormsList)
                    return "Please wait while we determine the forms required in this folder...";
                else if (doit == DoOnForm.NothingToDo)
                {
                    if (CT.EnhancedSyncContext.MeasureLoad.Factor > 0)
                        return "Determining the next action to take...";
                    else return alldonestring;
                }
                else if (doit == DoOnForm.LoadForm)
                    return "The following form needs to be loaded: " + ifo.pull_description.Get(m);
                else if (doit == DoOnForm.LoadImage)
                    return "Retrieving the image of the completed form: " + ifo.pull_description.Get(m);
                else if (doit == DoOnForm.WaitCompletion)
                    return "Please wait while the following form is processed: " + ifo.pull_description.Get(m);
                else if (doit == DoOnForm.LoadPage)
                    return "The page will be switched to page " + fpo.p;
                else if (doit == DoOnForm.GoToOrdinal)
                {
                    if (onord == DoOnOrdinal.Review)
                        return "You should review a spot on this page.";
                    else if (onord == DoOnOrdinal.FixIssue)
                        return "An issue needs to be addressed:\r\n" + issy.pull_fullcomment.Get(m);
                    else if (onord == DoOnOrdinal.Sign)
                        return "Your signature is requested.";
                    else
                        return "We need to position the form to a specific control on the page.";
                }
                else if (doit == DoOnForm.Complete)
                    return "The form " + ifo.pull_description.Get(m) + " needs to be imaged.";
                else
                    return "Determining the next action to take...";
            }
            /// <summary>
            /// initasstring is static, so it already holds "Please wait..." when this instance
            /// field is initialised, even though it is declared further down.
            /// </summary>
            internal CT.PullProperty<string> pull_asstring = new CT.PullProperty<string>(initasstring);
            public string AsString
            {
                get
                {
                    return pull_asstring.Get();
                }
            }
            public static string initasstring = "Please wait...";
            public static string alldonestring = "You have completed everything that can be addressed at this time. Select 'NEXT' to see what your options are.";
        }
        public class NoForm { public NoForm() { } }

        private void EndCommandReceive(object ob, EventArgs arg)
        {
            external_commandsource.EndReceive();
        }

        /// <summary>
        /// Casting both sides to object makes this a reference-identity check that ignores any
        /// equality overloads.
        /// </summary>
        bool IsAttachmentShowing(CT.IMarkDirty m, AttachmentManager.Attachment inst)
        {
            return (object)pullf_currentformshowing.Get(m) == (object)inst;
        }
        bool IsThisView(DependencyObject bholder)
        {
            return bholder == this;
        }

        /// <summary>
        /// Only added items are scanned and trigger the alert. DisplayedMessage entries are picked
        /// out with OfType, so other item types are skipped. Removals and resets only raise
        /// FirstMessage.
        /// </summary>
        private void ImportantMessagesChanged(object a, System.Collections.Specialized.NotifyCollectionChangedEventArgs b)
        {
            if (b.NewItems != null && b.NewItems.Count > 0)
            {
                ScanMessages(b.NewItems.OfType<DisplayedMessage>().ToList());
                Within.Alert();
            }
            _Raise("FirstMessage");
        }

        /// <summary>
        /// Works out which input approach applies to one outline element under a given context.
        /// decided stays Unknown until Decide finishes.
        /// </summary>
        public class InputBranch
        {
            XElement oline;
            Policy.InputPoints master;
            public Policy.InputApproach decided = Policy.InputApproach.Unknown;
            object idscontext;
            public InputBranch(Policy.InputPoints imaster, XElement ioline, object context)
            {
                master = imaster;
                oline = ioline;
                idscontext = context;
            }
            /// <summary>
            /// It works on a copy, so renaming it and changing the context do not alter the
            /// original outline held by the caller. It then waits up to 10 seconds for
            /// pull_useapproach to produce a value.
            /// </summary>
            public async Task Decide()
            {
                //copy the policy structure to alter the underlying copy of it in the complex deal
                var copline = new XElement(oline);
                copline.Name = XName.Get("outline", "http://schemas.jaldavel.com/2011/inputpoints");
                Policy.InputPoints ipman = new Policy.InputPoints(copline, master);
                ipman.topnode.ChangeContext(idscontext);
                decided = await new SyncEval<Policy.InputApproach>(ih => ipman.pull_useapproach.Get(ih)).Get(TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Shows two tabs, Input with the given panel and Issues. The Issues content is created
        /// only on that tab's first load.
        /// </summary>
        public class ChooseContent : TabControl
        {
            object ids = null;
            public ChooseContent(object iids, StackPanel iput)
            {
                ids = iids;
                var tii = new TabItem() { Header = "Input", Content = iput };
                Items.Add(tii);
                var tis = new TabItem() { Header = "Issues" };
                tis.Loaded += ti_Loaded;
                Items.Add(tis);
            }

            void ti_Loaded(object sender, RoutedEventArgs e)
            {
                var ti = sender as TabItem;
                if (ti == null)
                    return;
                // Loaded can fire again when the tab is revisited, and this check keeps an issues
                // control that was already built.
                if (ti.Content != null)
                    return;
                var eyx = new issuesofcontrol();
                eyx.DataContext = ids;
                ti.Content = eyx;
            }
        }

        /// <summary>
        /// Stores a panel and context so each Generate call can create a new ChooseContent around
        /// the same panel.
        /// </summary>
        public class ChooseContentGenerator
        {
            StackPanel held;
            object ids;
            public ChooseContentGenerator(StackPanel sp, object i)
            {
                held = sp;
                ids = i;
            }
            public object Generate()
            {
                return new ChooseContent(ids, held);
            }
        }

        /// <summary>
        /// The filter is stored before the view is shown, so the audit view reads the new filter.
        /// </summary>
        void ShowFilteredAudit(System.Xml.Linq.XElement list, string[] filt)
        {
            pullf_auditfilter.Set(filt);
            ShowAuditView();
        }

        bool IsDeveloper()
        {
            return presenter != null && presenter.IsDeveloper;
        }

        /// <summary>
        /// Reuses the picker already in GlobalLookupGrid. It creates one only when there is none,
        /// so the Closed handler is attached once per picker. It then retargets the picker, brings
        /// the grid to the top and listens for binding-editor changes.
        /// </summary>
        void ShowGlobalPicker(BriveRex.Output onob)
        {
            GlobalDev.GlobalPicker gpick = GlobalLookupGrid.Content as GlobalDev.GlobalPicker;
            if (gpick == null)
            {
                GlobalLookupGrid.Content = gpick = new GlobalDev.GlobalPicker();
                gpick.Closed += DetachReUp;
            }
            gpick.GlobalTarget = onob;
            gpick.Key = CTDev.CTDevSupport.BindingEditor.MyEditor.InputBlockName;
            BriveRex.ZOrderManager.TopOfZOrder(GlobalLookupGrid);
            CTDev.CTDevSupport.BindingEditor.MyEditor.PropertyChanged += ReUpGlobalPicker;
        }

        void ShowItemStreamEdit(BriveRex.Output onob)
        {
            ItemStreamEdit.DataContext = onob;
            BriveRex.ZOrderManager.TopOfZOrder(ItemStreamEdit);
        }

        /// <summary>
        /// Runs _FindControl on the dispatcher that owns the element, with a 5-second timeout.
        /// FrameworkElement is tried first, then FrameworkContentElement. Any other type gets an
        /// error string back instead of an exception.
        /// </summary>
        object FindControlOnUiThread(object obj, string getit, int depth)
        {
            FrameworkElement fel = obj as FrameworkElement;
            if (fel != null)
                return CommonExtensions.DispatcherExtensions.ImmediateSend(fel.Dispatcher, TimeSpan.FromSeconds(5), new Func<object, string, int, object>(_FindControl), new object[] { fel, getit, depth });
            FrameworkContentElement fcel = obj as FrameworkContentElement;
            if (fcel == null)
                return "ERROR: thisControl context cannot be cast as Framework[Content]Element";
            return CommonExtensions.DispatcherExtensions.ImmediateSend(fcel.Dispatcher, TimeSpan.FromSeconds(5), new Func<object, string, int, object>(_FindControl), new object[] { fcel, getit, depth });
        }
        /// <summary>
        /// The reply is given by type. "cancel" means the user declined, with No as the default
        /// button. "yes" means success. An Exception object is returned, not thrown, when the
        /// change reports failure or throws.
        /// </summary>
        object ChangePassword(string s)
        {
            if (BriveRex.Message.Show("Change your password?", "CONFIRM", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return "cancel";
            else
            {
                try
                {
                    bool success = Web2Connector.ChangePassword(s);
                    if (success)
                        return "yes";
                    else
                        return new Exception("Unable to change password");
                }
                catch (Exception e) { return e; }
            }
        }

        /// <summary>
        /// The child's Tag records whether the poppy was closed to go back ("TabBack") or just
        /// closed ("TabClosed"). The border is then sent to the bottom of the Z order. Without a
        /// FrameworkElement child, only the Z order changes.
        /// </summary>
        void ClosePoppy(bool goback)
        {
            FrameworkElement selemoput = PrimaryPoppyBorder.PoppyBorderHolder.Child as FrameworkElement;
            if (selemoput != null)
                selemoput.Tag = (goback ? "TabBack" : "TabClosed");
            BriveRex.ZOrderManager.BottomOfZOrder(PrimaryPoppyBorder);
        }
        public partial class RolesSelectedDS : CT.IRestartableResource
        {
            public string Source
            {
                get;
            } = "nokey";
            string lastkeyused = "nokey";
            /// <summary>
            /// One PullField per role name, created on first request so later reads of the same
            /// role share it.
            /// </summary>
            Dictionary<string, PullField<bool>> cache = new Dictionary<string, PullField<bool>>();
            /// <summary>
            /// Publishes GetActive and SetActive under named functions in the in-process
            /// repository, then calls Update.
            /// </summary>
            public RolesSelectedDS()
            {
                Repository.InProcess.SetFunc<IMarkDirty, string, bool>("IsRoleSelected", GetActive);
                Repository.InProcess.SetFunc<string, bool, bool>("ChangeRoleSelected", SetActive);
                Update();
            }
            /// <summary>
            /// Null or empty roles give false without creating a cache entry. The lock covers only
            /// the dictionary lookup or insert, and the field is read outside it. For example, the
            /// first "Admin" query creates its field and later queries reuse it.
            /// </summary>
            public bool GetActive(CT.IMarkDirty m, string role)
            {
                if (string.IsNullOrEmpty(role))
                    return false;
                PullField<bool> pf = null;
                lock (cache)
                {
                    if (!cache.TryGetValue(role, out pf))
                        cache[role] = pf = new PullField<bool>();
                }
                return pf.Get(m);
            }
        }
        /// <summary>
        /// Does nothing when no folder is loaded. Otherwise it saves totals for every referenced
        /// account, passing null for the other two arguments.
        /// </summary>
        void SaveFolderTotals()
        {
            if (currentlyLoaded == null)
                return;
            var ac = GetAllAccountsReferenced();
            currentlyLoaded.SaveTotals(null, ac, null);
        }

        bool IsMainFormInTransition(IHandle ih)
        {
            return MainFormShowingSync.pull_intransition.Get(ih);
        }

        bool HasAdminRole()
        {
            // True if any offered role is an admin role; null is passed as the dirty-tracking
            // argument.
            return RoleCh.GetOffered(null).Any(t => t.IsAdmin);
        }

        /// <summary>
        /// Opens the outline editor owned by ParentWin and returns its result.
        /// </summary>
        bool EditInputOutline(XElement xx, BriveRex.CTDataProviderBase cx)
        {
            return InputBinder.EditOutline(ParentWin, xx, cx);
        }
    }
}

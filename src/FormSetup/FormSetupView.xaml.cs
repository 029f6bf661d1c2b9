/*
 * Backs a WPF control where a user picks a state and a main form type, and then chooses which
 * other forms are used under each profile in that state for the current target. Properties read
 * pull objects: Pulls() gives each computed pull a compute_ method as its generator, and a Check
 * method that raises PropertyChanged when its value changes. Company, state and main form types
 * are stored as attributes on the DHContext element, and its Changed event marks the pulls built
 * on them dirty. From these selections the code queries a web service for primary and other forms,
 * builds profiles from the master focus collection, and edits form usage through the usage cache.
 * Copy, paste, delete and save all act on that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using FormClass;
using System.ComponentModel;
using FormSetup;
using FocusCollection;
using MeldeTro;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using Geo;
using CT.Net;
using System.Windows.Input;
using BriveRex;

namespace FormSetup
{
    /// <summary>
    /// Interaction logic for FormSetupView.xaml
    /// </summary>
    public partial class FormSetupView : UserControl,INotifyPropertyChanged,IProvideDocumentNumber
    {
        #region DependentRepository

        /// <summary>
        /// Holds the repository that the forms dictionary, the Target value and the master focus
        /// collection are read from. Its MainThreadNotify raises TargetRepository.
        /// </summary>
        PullField<Repository> pullf_targetrepository = new PullField<Repository>();
        public Repository TargetRepository
        {
            get
            {
                // With no repository set, the getter falls back to Repository.InProcess, so
                // callers never see null here. compute_mytarget and TargetSync apply the same
                // fallback.
                return pullf_targetrepository.Get() ?? Repository.InProcess;
            }
            set
            {
                pullf_targetrepository.Set(value);
            }
        }

        void CheckTargetRepository() { _Raise("TargetRepository"); }

        #endregion

        #region ToolTips


        /// <summary>
        /// Builds the tooltip lookup key for an element that shows a main form. A TextBlock takes
        /// the form from its DataContext and a ComboBox from its selected item. Form number 42
        /// gives "Form:42". A missing wrapper, a null Form or any other element type leaves n at 0,
        /// and the method returns null.
        /// </summary>
        string gettooltipkey(FrameworkElement tt)
        {
            int n = 0;
            if (tt is TextBlock)
            {
                WrappedMainForm ttf = tt.DataContext as WrappedMainForm;
                if (ttf != null && ttf.Form != null)
                    n = ttf.Form.Number;
            }
            else if (tt is ComboBox)
            {
                WrappedMainForm ttf = (tt as ComboBox).SelectedItem as WrappedMainForm;
                if (ttf != null && ttf.Form != null)
                    n = ttf.Form.Number;
            }

            if (n == 0)
                return null;
            // otherwise, this temporarily switches the body into a form tootlip
            return "Form:" + n;
        }

        /// <summary>
        /// Replaces a Tip tooltip just before it opens, so its text follows whichever form the
        /// element shows at that moment. Elements with no tooltip, or with a tooltip of another
        /// type, are left alone.
        /// </summary>
        private void me_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null)
                return;
            if (fe.ToolTip == null)
            {
                return;
            }

            if (!(fe.ToolTip is Tip))
                return;
            string key = gettooltipkey(fe);

            // No key means there is no form to describe, so a blank Tip is installed and the event
            // is marked handled.
            if (string.IsNullOrEmpty(key))
            {
                fe.ToolTip = new Tip();
                e.Handled = true;
            }
            else{
                // A key with no stored entry shows the key with its colon replaced by a space,
                // e.g. "Form 42". A stored entry shows the value of its first text element, or
                // null text if it has none.
                XElement match = Tip.DirectMatch(key);
                if (match == null)
                    fe.ToolTip = new Tip(key.Replace(':', ' '));
                else
                {
                    string text = match.Elements("text")
                        .Select(c => c.Value)
                        .FirstOrDefault();
                    fe.ToolTip = new Tip(text);
                }
            }
        }

        #endregion

        #region Viewer

        /// <summary>
        /// The viewer currently bound to this control. Viewer is the only place it is set.
        /// </summary>
        internal IDocumentNumberViewer DocViewer { get; private set; }

        public object Viewer
        {
            get
            {
                return DocViewer;
            }

            // Swapping viewers unbinds the old one first, then places the new one in
            // documentViewerHolder and binds it with this control as its number source. Setting
            // the same instance again does nothing. So does setting a value that is not an
            // IDocumentNumberViewer while no viewer is bound.
            set
            {
                IDocumentNumberViewer tov = value as IDocumentNumberViewer;
                if (tov == DocViewer)
                    return;
                if (DocViewer != null)
                    DocViewer.BindSource(null);
                documentViewerHolder.Content = DocViewer = tov;
                if (DocViewer != null)
                    DocViewer.BindSource(this);
            }
        }

        #endregion

        #region FeaturedForm
        /// <summary>
        /// Main form wrapper picked in the main form list. compute_profiles reads its profiles when
        /// no IProfStates resolver is set.
        /// </summary>
        PullField<WrappedMainForm> pullf_mainformfeatured = new PullField<WrappedMainForm>();
        public WrappedMainForm MainFormFeatured
        {
            get
            {
                return pullf_mainformfeatured.Get();
            }
            set
            {
                pullf_mainformfeatured.Set(value);
            }
        }


        void CheckMainFormFeatured()
        {
            _Raise("MainFormFeatured");
        }

        /// <summary>
        /// The combo may hold bare Form objects or IFormWrapper items. Either way, only the first
        /// added item's Form becomes the featured form. A wrapper with no Form, or a selection that
        /// only removes items, changes nothing.
        /// </summary>
        private void NoteCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Form f = e.AddedItems.OfType<Form>().FirstOrDefault();
            if (f != null)
                SetFormShowing(f);
            else
            {
                IFormWrapper tov = e.AddedItems.OfType<IFormWrapper>().FirstOrDefault();
                if (tov == null)
                    return;
                if (tov.Form == null)
                    return;
                SetFormShowing(tov.Form);

            }
        }

        /// <summary>
        /// Stores the form in pullf_featuredform, which compute_number reads, so this choice
        /// decides the document number handed out by GetNumber.
        /// </summary>
        private void SetFormShowing(Form theform)
        {
            pullf_featuredform.Set(theform);
        }
        #endregion

        #region FeaturedFormNumber
        PullField<FormClass.Form> pullf_featuredform = new PullField<FormClass.Form>();
        /// <summary>
        /// Document number of the featured form. 0 means no form is featured.
        /// </summary>
        PullProperty<int> pull_number = new PullProperty<int>();

        int compute_number(IMarkDirty m)
        {
            // Reading through m ties the number to the featured form field; no form gives 0.
            Form q = pullf_featuredform.Get(m);
            if (q == null)
                return 0;
            return q.Number;
        }

        /// <summary>
        /// IProvideDocumentNumber member. Returns the featured form's number, or 0, read through
        /// the caller's handle h.
        /// </summary>
        public int GetNumber(IHandle h)
        {
            return pull_number.Get(h);
        }

        #endregion

        #region States


        void CheckStates() { _Raise("States"); }
        /// <summary>
        /// One entry of the States list: a state abbreviation together with its full name. A null
        /// abbreviation is the prompt row placed first in the list.
        /// </summary>
        public class stato : PropertyNotifier
        {
            string s;

            public stato(string si)
            {
                s = si;
            }

            public string Abbrev { get { return s; } }

            void ding()
            {
                _Raise("Full");
            }

            public string Full
            {
                get
                {
                    if (s == null)
                        return "Please select a State";
                    // The full name comes from GeoInfo, with ding passed as the handle callback.
                    // ding raises Full for this item.
                    return GeoInfo.GetFullStateName(new Handle(ding), s);
                }
            }
        }



        PullCollection<stato> pull_states = new PullCollection<stato>();
        public IList<stato> States
        {
            get
            {
                return pull_states.Get();
            }
        }

        /// <summary>
        /// Builds the state list. It uses the profile resolver's AllStates when a resolver is set,
        /// and otherwise every state GeoInfo returns. Entries are sorted by full name, and the
        /// prompt row is put at index 0 after sorting, so the prompt always stays first.
        /// </summary>
        IEnumerable<stato> compute_states(IMarkDirty m)
        {
            IProfStates ipfs = pullf_iprof.Get(m);
            List<stato> l = null;
            if (ipfs != null)
            {
                // Unhooking before hooking leaves a single subscription however often the list is
                // recomputed.
                ipfs.PropertyChanged -= new PropertyChangedEventHandler(Psr_PropertyChanged);
                ipfs.PropertyChanged += new PropertyChangedEventHandler(Psr_PropertyChanged);

                l = ipfs.AllStates.Select(si => new stato(si)).ToList();
            }
            else
                l = GeoInfo.GetStates(MarkDirty.GetHandle(m))
                    .Select(si => new stato(si)).ToList();

            // An empty source keeps the list already shown, rather than replacing it with just the
            // prompt row.
            if (!l.Any())
                return pull_states.Current;
            l.Sort((a, b) => string.Compare(a.Full, b.Full));

            l.Insert(0, new stato(null));
            return l;
        }

        /// <summary>
        /// A change to AllStates, or a change with no property name, marks the state list for
        /// recompute.
        /// </summary>
        void Psr_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == null || e.PropertyName == "AllStates")
                pull_states.SetDirty();
        }
        #endregion

        #region IProfStates

        void CheckProfileStateResolver() { _Raise("ProfileStateResolver"); }

        PullField<IProfStates> pullf_iprof = new PullField<IProfStates>();
        public IProfStates ProfileStateResolver
        {
            get
            {
                return pullf_iprof.Get();
            }
            set
            {
                pullf_iprof.Set(value);
            }
        }

        /// <summary>
        /// True whenever a profile state resolver is set. Profiles then come from the resolver
        /// rather than from the featured main form.
        /// </summary>
        PullProperty<bool> pull_ignoremainform = new PullProperty<bool>();
        bool compute_ignoremainform(IMarkDirty m)
        {
            return pullf_iprof.Get(m) != null;
        }

        void CheckIgnoreMainForm() { _Raise("IgnoreMainForm"); }

        public bool IgnoreMainForm
        {
            get
            {
                return pull_ignoremainform.Get();
            }
        }

        #endregion

        #region Ad Hoc Targets

        /// <summary>
        /// Scope element whose company, state and mft attributes hold the current selections. Its
        /// Changed event is hooked in Pulls, so each attribute edit marks the matching pulls dirty.
        /// </summary>
        internal XElement DHContext = new XElement("Scope");


        PullProperty<string> pull_showmft = new PullProperty<string>();

        /// <summary>
        /// Formats the main form types for display by adding "(s)" to each one: ["A"] gives "A(s)"
        /// and ["A","B"] gives "A(s), B(s)". No types gives null.
        /// </summary>
        string compute_showmft(IMarkDirty m)
        {
            string[] st = pull_mft.Get(m);
            if (st == null || st.Length == 0)
                return null;
            if (st.Length == 1)
                return st[0] + "(s)";
            return string.Join(", ", st.Select(a => a + "(s)").ToArray());
        }

        void CheckMFT() { _Raise("MFT"); }
        public string MFT
        {
            get
            {
                return pull_showmft.Get();
            }
        }

        PullProperty<string> pull_mytarget = new PullProperty<string>();
        string compute_mytarget(IMarkDirty m)
        {

            // Reads Target from the target repository, or from Repository.InProcess when none is
            // set, through m's handle.
            Repository r = pullf_targetrepository.Get(m) ?? Repository.InProcess;
            return r.Get<string>(MarkDirty.GetHandle(m), "Target");
        }

        void CheckTarget() { _Raise("Target"); }

        public string TargetSync
        {
            get
            {
                // Reads Target directly, with no handle, for reply callbacks and event handlers
                // that run outside a pull computation.
                Repository r = pullf_targetrepository.Look ?? Repository.InProcess;
                return r.Get<string>("Target");
            }
        }

        public string Target
        {
            get
            {
                return pull_mytarget.Get();
            }
        }

        public string GetTarget(IHandle h)
        {
            return pull_mytarget.Get(h);
        }

        PullProperty<string> pull_mycompany = new PullProperty<string>();

        /// <summary>
        /// The company is read straight from DHContext. DHContext_Changed marks this pull dirty
        /// when the attribute changes.
        /// </summary>
        string compute_mycompany(IMarkDirty m)
        {
            return rawmycompany();
        }

        string rawmycompany()
        {
            return DHContext.Attributes("company")
                .Select(a => a.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Write-only. An empty string is stored as no company, which makes SetAttributeValue
        /// remove the attribute. An unchanged value returns early, so DHContext raises no Changed
        /// event.
        /// </summary>
        public string MyCompany
        {
            set
            {
                if (value == string.Empty)
                    value = null;
                if (string.Equals(value, rawmycompany()))
                    return;
                DHContext.SetAttributeValue("company", value);
            }
        }

        /// <summary>
        /// Selected state abbreviation, kept in DHContext's state attribute.
        /// </summary>
        internal PullProperty<string> pull_featuredstate = new PullProperty<string>();

        string rawfeaturedstate()
        {
            return DHContext.Attributes("state")
                        .Select(a => a.Value)
                        .FirstOrDefault();
        }

        string compute_featuredstate(IMarkDirty m)
        {
            return rawfeaturedstate();
        }

        void CheckFeaturedState() { _Raise("FeaturedState"); }

        public string FeaturedState
        {
            get
            {
                return pull_featuredstate.Get();
            }
            // Empty text clears the attribute. An unchanged value returns early, so DHContext
            // raises no Changed event and the dependent pulls stay clean.
            set
            {
                if (value == string.Empty)
                    value = null;
                if (string.Equals(value, rawfeaturedstate()))
                    return;
                DHContext.SetAttributeValue("state", value);
            }
        }

        /// <summary>
        /// Reads the state straight from DHContext without a handle, for callbacks such as
        /// GotOtherForms and DoPaste.
        /// </summary>
        public string FeaturedStateSync
        {
            get
            {
                return rawfeaturedstate();
            }
        }

        /// <summary>
        /// Main form types, split from DHContext's mft attribute.
        /// </summary>
        internal PullProperty<string[]> pull_mft = new PullProperty<string[]>();

        /// <summary>
        /// The attribute holds the types joined by newlines. A blank or missing attribute gives
        /// null rather than an empty array, so callers check for null.
        /// </summary>
        string[] rawmft()
        {
            string u = DHContext.Attributes("mft")
                        .Select(a => a.Value)
                        .FirstOrDefault();
            if (string.IsNullOrWhiteSpace(u))
                return (null);
            return u.Split('\n');
        }

        string[] compute_mft(IMarkDirty m)
        {
            return rawmft();
        }

        /// <summary>
        /// Stores the main form types as one attribute that rawmft splits back: "A" and "B" are
        /// stored as "A", a newline, then "B". An empty array counts as null, which removes the
        /// attribute, and an unchanged value skips the write.
        /// </summary>
        public string[] mainformtype
        {
            set
            {
                if (value != null && !value.Any())
                    value = null;
                string us = value == null ? null : value.Length == 1 ? value[0] : string.Join("\n", value);
                string trp = DHContext.Attributes("mft")
                            .Select(a => a.Value)
                            .FirstOrDefault();
                if (string.Equals(trp, us))
                    return;
                DHContext.SetAttributeValue("mft", us);
            }
        }

        #endregion

        #region CanPrint

        /// <summary>
        /// Default for CanPrintCallback, so the field starts out with a callback that answers
        /// false.
        /// </summary>
        static bool falsies()
        {
            return false;
        }
        PullField<Func<bool>> pullf_canprint = new PullField<Func<bool>>(falsies);

        /// <summary>
        /// The setter ignores null, so the callback stays at the previous one or at falsies.
        /// </summary>
        public Func<bool> CanPrintCallback
        {
            get
            {
                return pullf_canprint.Get();
            }
            set
            {
                if (value != null)
                    pullf_canprint.Set(value);
            }
        }

        void CheckCanPrintCallback() { _Raise("CanPrintCallback"); }
        /// <summary>
        /// Returns false when there is no callback.
        /// </summary>
        bool CanPrint()
        {
            return CanPrintCallback?.Invoke() ?? false;
        }

        public Func<bool> GetCanPrintCallback(IHandle h)
        {
            return pullf_canprint.Get(h);
        }

        #endregion

        #region ProfileSet

        /// <summary>
        /// One ProfileSet instance is reused on every recompute; compute_profileset only asks it
        /// for master profiles again.
        /// </summary>
        ProfileSet _pfset = new ProfileSet();

        PullProperty<ProfileSet> pull_profileset = new PullProperty<ProfileSet>();

        /// <summary>
        /// Asks the shared set for the master profiles of the current target and company, then
        /// returns that same instance. compute_availprof reads the master list from it.
        /// </summary>
        ProfileSet compute_profileset(IMarkDirty m)
        {
            string target = pull_mytarget.Get(m);
            string company = pull_mycompany.Get(m);
            _pfset.GetMasterProfiles(target, company);
            return _pfset;
        }
        #endregion

        /// <summary>
        /// Decides whether a form definition applies in state st, using the first focus element
        /// whose setting is State. With OptOut="True", the form applies everywhere except the
        /// states listed as notchoice values. Otherwise it applies only in the states listed as
        /// choice values. A null definition, or one with no State focus, gives false.
        /// </summary>
        private bool UsableInState(XElement fdef, string st)
        {
            if (fdef == null)
                return false;
            XElement fface = fdef.Elements("focus")
                .Attributes("setting")
                .Where(a => a.Value == "State")
                .Select(a => a.Parent)
                .FirstOrDefault();

            if (fface == null)
                return false;

            if (fface.Attributes("OptOut").Any(a => a.Value == "True"))
            {
                return !fface.Elements("notchoice").Attributes("value")
                    .Any(a => a.Value == st);
            }
            return fface.Elements("choice").Attributes("value")
                .Any(a => a.Value == st);
        }

        #region PrimaryDocs
        /// <summary>
        /// Last primary form list stored by GotMainForms.
        /// </summary>
        PullField<List<FormClass.Form>> pullf_primarydocs = new PullField<List<FormClass.Form>>();
        /// <summary>
        /// Text of the last primary form query sent. An identical query reuses pullf_primarydocs
        /// instead of calling the service again.
        /// </summary>
        string lastdocquery = null;

        PullListProperty<FormClass.Form> pull_primarydocs = new PullListProperty<Form>();

        /// <summary>
        /// Asks the service for the forms of the current target whose Type is one of the main form
        /// types. Returns null when the target or the types are missing. A new query marks m
        /// indeterminate and returns the current list until GotMainForms stores the reply.
        /// </summary>
        IEnumerable<Form> compute_primarydocs(IMarkDirty m)
        {
            string MyTarget = pull_mytarget.Get(m);

            if (string.IsNullOrWhiteSpace(MyTarget))
                return null;

            string[] mformtype = pull_mft.Get(m);
            if (mformtype == null || !mformtype.Any())
                return null;

            // Query shape: a target attribute and one Type focus with one choice per main form
            // type, so types A and B give two choice elements.
            XElement q = new XElement("query"
                , new XAttribute("target", MyTarget)
                , new XElement("focus"
                    , new XAttribute("setting", "Type")
                    , mformtype.Select(ft => new XElement("choice", new XAttribute("value", ft))).ToArray()
                )
            );

            string nquery = q.ToString();
            if (nquery == lastdocquery)
                return pullf_primarydocs.Get(m);
            // The service base address is the public web call for "f", with the trailing f
            // characters trimmed off.
            FocusSupportClient.ClientWS me = new FocusSupportClient.ClientWS(Values.PublicWebCall("f").TrimEnd('f'));
            AsyncScope<XElement> a1 = new AsyncScope<XElement>(GotMainForms);
            a1.OnException = ex => ErrorManager.DoMessageNotification(ex.Message);
            // had an exception when TrackedJob.CurrentJob was null
            if (m != null)
                m.Indeterminate = true;
            // Recorded before the call starts, so a recompute during the request finds the query
            // already sent and does not send it again.
            lastdocquery = nquery;
            me.BeginFindFocusForms(a1, q);

            return pull_primarydocs.Current;
        }

        /// <summary>
        /// Reply handler for the primary form query. The target is taken from the echoed query
        /// element, and each Form element is resolved or added through the repository's forms
        /// dictionary. A missing target or dictionary stores an empty list, and any exception is
        /// shown as a message.
        /// </summary>
        void GotMainForms(XElement x)
        {
            try
            {
                string MyTarget = x.Elements("query").Attributes("target").Select(c => c.Value).FirstOrDefault();

                FormsDictionaryT fdict = TargetRepository.Get<FormsDictionaryT>("FormsDict");

                if (string.IsNullOrWhiteSpace(MyTarget) || fdict == null)
                    pullf_primarydocs.Set(new List<Form>());
                else
                    pullf_primarydocs.Set(x.Elements("Form").Select(fx => fdict.FindOrAdd(MyTarget, fx)).ToList());
            }
            catch (Exception x2)
            {
                ErrorManager.DoMessageNotification(x2.Message);
            }
        }
        #endregion

        #region MainForms

        public IList<WrappedMainForm> MainFormsToShow
        {
            get
            {
                return pull_mainformstoshow.collection;
            }
        }

        void CheckMainFormsToShow()
        {
            _Raise("MainFormsToShow");
        }

        PullCollection<WrappedMainForm> pull_mainformstoshow = new PullCollection<WrappedMainForm>();
        /// <summary>
        /// Main forms offered for the featured state: the primary forms whose content passes
        /// UsableInState. The list stays null until there are primary forms and a state has been
        /// chosen.
        /// </summary>
        IEnumerable<WrappedMainForm> compute_mainformstoshow(IMarkDirty m)
        {
            string feast;
            List<Form> allprims = pull_primarydocs.Get(m).ToList();
            if (!allprims.Any())
                return null;
            feast = pull_featuredstate.Get(m);
            if (string.IsNullOrWhiteSpace(feast))
                return null;

            List<WrappedMainForm> defs = allprims
                    .Where(f => UsableInState(f.pull_content.Get(m), feast))
                    .Select(f => new WrappedMainForm(f, this))
                    .ToList();
            // The combo is read through Dispatcher.Invoke. When it has no current item, MainDummy
            // goes first, so the list opens on a neutral entry rather than on a real form.
            if (defs.Any()
                && Dispatcher.Invoke<object>(() => this.NoteCombo?.Items?.CurrentItem) == null)
                defs.Insert(0, WrappedMainForm.MainDummy);
            return defs;
        }

        #endregion

        #region Profiles

        public IList<WrappedForm> Profiles
        {
            get
            {
                return pull_profiles.collection;
            }
        }

        void CheckProfiles() { _Raise("Profiles"); }

        public PullCollection<WrappedForm> pull_profiles = new PullCollection<WrappedForm>();

        /// <summary>
        /// Profiles offered for the featured state. With a resolver, each profile from
        /// ProfilesForState becomes a fixed-form WrappedForm, ordered by the master focus walk
        /// order. Without a resolver, they are the featured main form's own profiles. Returns null
        /// when there is no state or no list.
        /// </summary>
        IEnumerable<WrappedForm> compute_profiles(IMarkDirty m)
        {
            string feast = pull_featuredstate.Get(m);
            if (string.IsNullOrWhiteSpace(feast))
                return null;

            List<WrappedForm> lwf = null;

            IProfStates ipfs = pullf_iprof.Get(m);
            // look for IProfStates first
            if (ipfs != null)
            {
                FocusCollection.FocusCollection usmf = PullMasterFocus(m);
                // we use the master focus ordering for resolving the profiles. So that being untidy about ordering doesn't
                // lead to duplicate profiles (because there are end states)

                // we make a set of wrappedforms for all of the profiles that end in the selected state.
                // since we're explicitly ignoring main forms here, we're allowing any profile to cover
                // in a state. this is not perfect, but it's the best we have to work with
                string[] walkorder = usmf.Where(a => a.Position > 0).OrderBy(a => a.Position).Select(a => a.Setting).ToArray();
                lwf = ipfs
                    .ProfilesForState(feast)
                    .Select(nvc => new WrappedForm(WrappedForm.FixedForm, this, new Profile(nvc, walkorder)))
                    .ToList();
            }
            else
            {
                // Without a resolver, the list depends on which main form is featured; no main
                // form gives null.
                WrappedMainForm myform = pullf_mainformfeatured.Get(m);
                lwf = myform?.pull_myprofiles.Get(m)?.ToList();
            }

            if (lwf == null)
                return (lwf);
            // we want to ensure that the current selection has not come into the picture after we've
            // regenerated our alternatives
            WrappedForm he = Dispatcher.Invoke<WrappedForm>(() => ProfileCombo.Items.CurrentItem as WrappedForm);
            // Dummy is put first when the combo's current profile is missing or absent from the
            // new list. The combo then has a neutral entry to sit on.
            if (he == null || !lwf.Contains(he))
                lwf = new WrappedForm[] { WrappedForm.Dummy }.Concat(lwf).ToList();
            return lwf;
        }
        // doesn't do the state;
        public bool ValidateProfile(FocusCollection.FocusCollection knocker, FocusCollection.FocusCollection totest)
        {
            if (knocker == null) // something is bonkers. we don't return anything.
                return (true);

            // A setting of totest passes when knocker lacks that setting, or when each of its
            // match values is either absent from knocker's setting or Allowed given the whole of
            // totest. The first failing setting returns false.
            foreach (FocusSetting fs in totest)
            {
                FocusSetting cora = knocker[fs.Setting];
                if (cora == null) // looks set. not apparently an issue
                    continue;
                if (!fs.Matches.All(m =>
                {
                    var s = cora[m];
                    return s != null ? s.Allowed(totest) : true;
                }))
                    return false;
            }
            return true;
        }

        // remove profiles that don't match the master focus
        public void Knockout(FocusCollection.FocusCollection masterfocus, List<FocusCollection.FocusCollection> outof)
        {
            // Removes in place each collection that fails ValidateProfile against the master
            // focus. i advances only when an item is kept, because RemoveAt shifts the next item
            // into slot i.
            int i = 0;
            while (i < outof.Count)
            {
                if (ValidateProfile(masterfocus, outof[i]))
                    // advance only if we succeed.
                    ++i;
                else
                    outof.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns a new collection that copies every setting and match of prev and adds
        /// setting=match; prev is not changed. From {X: a}, Grow(prev, "Y", "b") gives {X: a, Y:
        /// b}. A null prev gives just {setting: match}.
        /// </summary>
        public static FocusCollection.FocusCollection Grow(FocusCollection.FocusCollection prev, string setting, string match)
        {
            FocusCollection.FocusCollection ndl = new FocusCollection.FocusCollection();
            if (prev != null)
            {
                foreach (FocusSetting fs in prev)
                {
                    foreach (string m in fs.Matches)
                        ndl[fs.Setting, m] = true;
                }
            }
            ndl[setting, match] = true;
            return ndl;
        }


        public FocusCollection.FocusCollection PullMasterFocus(IMarkDirty m)
        {
            // Master focus collection from the target repository, or an empty one, so callers can
            // enumerate it without a null check.
            return TargetRepository.Pull<FocusCollection.FocusCollection>(m, "MasterFocusCollection")
                     ?? new FocusCollection.FocusCollection();
        }

        // returns null if there are parameters missing
        // if withstate is false then match those allowing a state, in any state
        // returns the full profile oclist if withstate is true (including state)
        // returns the unqualified oclist otherwise
        internal List<Profile> GetProfiles(IMarkDirty m, Form f, bool withstate)
        {
            // A null form, or a form number of zero or below, returns null, which callers treat as
            // no profiles.
            if (f == null || f.Number <= 0)
                return null;
            // we want to get the complete set of possible main form profiles, given the master profile

            FocusCollection.FocusCollection rp = new FocusCollection.FocusCollection();
            // rp gets the master focus and, when withstate is set, every state GeoInfo returns. It
            // is then populated from the form's content.
            FocusCollection.FocusCollection usmf = rp.Master = PullMasterFocus(m);
            // if we're looking for the full thing we need to fake the state. 
            if (withstate)
                rp.AllStates = GeoInfo.GetStates(MarkDirty.GetHandle(m));
            rp.Populate(f.pull_content.Get(m));
            // i wasn't sure whether this sortability depended upon the main form or was just a character of the profiling language. 
            // i'm taking the latter pattern for the time being.
            string[] walkorder = usmf.Where(a => a.Position > 0).OrderBy(a => a.Position).Select(a => a.Setting).ToArray();
            // With no positively positioned setting in the master focus there is nothing to walk,
            // so the result is an empty list, not null.
            if (!walkorder.Any())
                return new List<Profile>();
            string first = walkorder.First();
            FocusSetting forf = rp[first];

            if (forf == null || forf.Matches == null)
                return new List<Profile>();

            // Starts with one collection per match of the first setting; each later setting
            // multiplies them. A first setting with matches a and b and a second with c and d give
            // four collections, which Knockout then trims against the master focus. Settings the
            // form does not define are skipped.
            List<FocusCollection.FocusCollection> res = forf.Matches
                .Select(ma => Grow(null, first, ma)).ToList();
            foreach (string follow in walkorder.Skip(1))
            {
                FocusSetting sulf = rp[follow];
                if (sulf == null)
                    continue;
                res = res
                    .SelectMany(a => sulf.Matches.Select(ma => Grow(a, follow, ma)))
                    .ToList();
                Knockout(usmf, res);
            }
            // we don't knock out states because we know we're dealing with the whole profile set at all times.
            if (withstate)
            {
                {
                    // State is added last and is not knocked out. A form without a State setting
                    // yields no profiles at all when withstate is set.
                    string follow = "State";
                    var citem = rp[follow];
                    if (citem == null)
                        res.Clear();
                    else
                        res = res.SelectMany(a => citem.Matches.Select(ma => Grow(a, follow, ma))).ToList();
                }
            }
            // Each surviving collection becomes one Profile.
            return res.Select(i => new Profile(i)).ToList();
        }


        void CheckFeaturedProfile() { _Raise("FeaturedProfile"); }
        /// <summary>
        /// The setter skips an identical value. When autoset is on, a newly featured profile is
        /// also marked used.
        /// </summary>
        public WrappedForm FeaturedProfile
        {
            get
            {
                return pullf_featuredprof.Get();
            }
            set
            {
                WrappedForm bs = pullf_featuredprof.Look;
                if (bs == value)
                    return;
                pullf_featuredprof.Set(value);
                if (autoset && value != null)
                    value.Used = true;
            }
        }

        PullField<WrappedForm> pullf_featuredprof = new PullField<WrappedForm>();


        #endregion

        #region OtherForms
        string lastquery = null;

        /// <summary>
        /// When true, featuring a profile marks it used.
        /// </summary>
        bool autoset = false;

        PullField<List<WrappedForm>> pullf_otherforms = new PullField<List<WrappedForm>>();

        PullCollection<WrappedForm> pull_otherforms = new PullCollection<WrappedForm>();

        PullCollection<WrappedForm> pull_otherformsused = new PullCollection<WrappedForm>();

        /// <summary>
        /// Other forms for the featured profile in the featured state. Nothing is fetched until
        /// there is a state, a target and a featured profile that is marked used. The query carries
        /// the target, the comma-joined main form types, the profile's criteria and a State focus
        /// for the chosen state.
        /// </summary>
        IEnumerable<WrappedForm> compute_otherforms(IMarkDirty m)
        {
            string feast = pull_featuredstate.Get(m);
            if (string.IsNullOrWhiteSpace(feast))
                return null;
            string MyTarget = pull_mytarget.Get(m);
            if (string.IsNullOrWhiteSpace(MyTarget))
                return null;

            WrappedForm ff = pullf_featuredprof.Get(m);

            if (ff == null || !ff.pull_used.Get(m)) // we're only selecting the other forms, based on the main form.
                return null;
            // we we are using profileset, then we're establishing a hard requirement that the main form 
            // either not state on it or that its the same targt or anything else.
            // if it won't step up then that profile isn't offered. this is the same as the
            // "GetProfileOCS" behavior, where parameters not set are counted as OK for any value

            Profile p = ff.MyProfile;
            string[] tsf = pull_mft.Get(m) ?? new string[0];
            string mft = String.Join(",", tsf);

            XElement q = new XElement("query"
                , new XAttribute("target", MyTarget)
                , new XAttribute("mainformtypes", mft)
            );
            q.Add(p.Criteria);
            q.Add(new XElement("focus"
                , new XAttribute("setting", "State")
                , new XElement("choice", new XAttribute("value", feast))));

            string nquery = q.ToString();
            // An unchanged query returns the stored list; a new one is sent, and the current list
            // stays on show until GotOtherForms filters the reply.
            if (nquery == lastquery)
                return pullf_otherforms.Get(m);
            // A reply still outstanding for another query is cancelled, so an older query cannot
            // overwrite the results of a newer one.
            CancelPendingForms();
            // Shown by Status, UsedStatus and AvailStatus until the reply clears it.
            pullf_stat.Set("Fetching...");

            FocusSupportClient.ClientWS me = new FocusSupportClient.ClientWS(Values.PublicWebCall("f").TrimEnd('f'));
            AsyncScope<XElement> a1 = new AsyncScope<XElement>(GotOtherForms);
            a1.OnException = ErrorStatus;
            lastquery = nquery;
            // The handler is kept so that CancelPendingForms can cancel it if another query
            // replaces this one.
            pendingOtherForms = me.BeginFindFocusForms(a1, q);
            return pull_otherforms.Current;
        }

        void CheckOtherForms() { _Raise("OtherForms"); }

        public IList<WrappedForm> OtherForms
        {
            get
            {
                return pull_otherforms.collection;
            }
        }

        void CheckOtherFormsUsed() { _Raise("OtherFormsUsed"); }

        /// <summary>
        /// Used subset of the other forms, according to each wrapper's pull_used flag.
        /// </summary>
        IEnumerable<WrappedForm> compute_otherformsused(IMarkDirty m)
        {
            return pull_otherforms.Get(m)
                .Where(j => j.pull_used.Get(m))
                .ToList();
        }

        public IList<WrappedForm> OtherFormsUsed
        {
            get
            {
                return pull_otherformsused.collection;
            }
        }

        void CheckCopyClearPossible()
        {
            _Raise("CopyIsPossible");
            _Raise("ClearIsPossible");
        }

        PullProperty<bool> pull_copyclearpossible = new PullProperty<bool>();

        /// <summary>
        /// Copy and clear are offered when at least one used form is not AlwaysOffered.
        /// </summary>
        bool compute_copyclearpossible(IMarkDirty m)
        {
            return pull_otherformsused.Get(m)
                    .Any(c => !c.AlwaysOffered(m));
        }

        public bool CopyIsPossible
        {
            get
            {
                return pull_copyclearpossible.Get();
            }
        }

        public bool ClearIsPossible
        {
            get
            {
                // theoretically these are different, but practically i don't see how they could differ
                return pull_copyclearpossible.Get();
            }
        }
        PullProperty<bool> pull_pasteispossible = new PullProperty<bool>();

        /// <summary>
        /// Paste is possible when at least one available form is in the clipped set.
        /// </summary>
        bool compute_pasteispossible(IMarkDirty m)
        {
            return TestCanPaste(m, false);
        }

        void CheckPasteIsPossible() { _Raise("PasteIsPossible"); }

        public bool PasteIsPossible
        {
            get
            {
                return pull_pasteispossible.Get();
            }
        }

        PullProperty<bool> pull_pastefactoryispossible = new PullProperty<bool>();

        /// <summary>
        /// Same test against the factory set built by compute_factory.
        /// </summary>
        bool compute_pastefactoryispossible(IMarkDirty m)
        {
            return TestCanPaste(m, true);
        }

        void CheckPasteFactoryIsPossible() { _Raise("PasteFactoryIsPossible"); }

        public bool PasteFactoryIsPossible
        {
            get
            {
                return pull_pastefactoryispossible.Get();
            }
        }

        /// <summary>
        /// Other forms not yet used, the complement of compute_otherformsused.
        /// </summary>
        IEnumerable<WrappedForm> compute_otherformsavail(IMarkDirty m)
        {
            return pull_otherforms.Get(m)
                .Where(j => !j.pull_used.Get(m))
                .ToList();
        }

        void CheckOtherFormsAvail() { _Raise("OtherFormsAvail"); }

        PullCollection<WrappedForm> pull_otherformsavail = new PullCollection<WrappedForm>();
        public IList<WrappedForm> OtherFormsAvail
        {
            get
            {
                return pull_otherformsavail.collection;
            }
        }


        /// <summary>
        /// Reply handler of the outstanding other-forms request, or null when there is none.
        /// </summary>
        ReplyHandler pendingOtherForms = null;

        void CancelPendingForms()
        {
            // Interlocked.Exchange takes the handler and clears the field in one step, so a given
            // handler is cancelled by at most one caller.
            ReplyHandler m = Interlocked.Exchange(ref pendingOtherForms, null);
            if (m == null)
                return;
            m.Cancel();
        }
        /// <summary>
        /// Status override text, such as "Fetching..." or an error message. Null lets the counts
        /// show instead.
        /// </summary>
        PullField<string> pullf_stat = new PullField<string>();
        PullProperty<string> pull_stat = new PullProperty<string>();

        PullProperty<string> pull_usedstatus = new PullProperty<string>();
        PullProperty<string> pull_availstatus = new PullProperty<string>();

        /// <summary>
        /// Shows the override text, or else a count of the other forms: five forms give "Found: 5".
        /// </summary>
        string compute_stat(IMarkDirty m)
        {
            string v = pullf_stat.Get(m);
            if (v == null)
                return "Found: " + pull_otherforms.Get(m).Count;
            return v;
        }

        void CheckStat() { _Raise("Status"); }

        public string Status
        {
            get
            {
                return pull_stat.Get();
            }
            set
            {
                pullf_stat.Set(value);
            }
        }

        /// <summary>
        /// Shows the override text, or else the used count as "Used: n".
        /// </summary>
        string compute_usedstatus(IMarkDirty m)
        {
            string v = pullf_stat.Get(m);
            if (v == null)
                return "Used: " + pull_otherformsused.Get(m).Count;
            return v;
        }

        void CheckUsedStatus() { _Raise("UsedStatus"); }

        public string UsedStatus
        {
            get
            {
                return pull_usedstatus.Get();
            }
        }


        /// <summary>
        /// Shows "Available: n" while no override is set; otherwise null.
        /// </summary>
        string compute_availstatus(IMarkDirty m)
        {
            string v = pullf_stat.Get(m);
            if (v == null)
                return "Available: " + pull_otherformsavail.Get(m).Count;
            return null;
        }

        void CheckAvailStatus() { _Raise("AvailStatus"); }

        public string AvailStatus
        {
            get
            {
                return pull_availstatus.Get();
            }
        }

        /// <summary>
        /// Stores the other forms for display. When nothing is found, an empty list is stored.
        /// Otherwise forms whose Type is a main form type are dropped, and the rest are wrapped
        /// with the featured profile. Clearing Status lets the count texts come back.
        /// </summary>
        void FilterOtherDocs(string[] mft, List<Form> otherdocs)
        {
            if (otherdocs == null || otherdocs.Count < 1)
            {
                pullf_otherforms.Set(new List<WrappedForm>());
                Status = null;
                return;
            }
            Profile pr = pullf_featuredprof.Look?.MyProfile;
            mft = mft ?? new string[0];
            // main forms are not offered as other forms
            List<WrappedForm> wrapped = otherdocs
                .Where(o => !mft.Contains(o.Type))
                .Select(f => new WrappedForm(f, this, pr))
                .ToList();
            pullf_otherforms.Set(wrapped);
            Status = null;
        }

        /// <summary>
        /// Reply handler for the other-forms query sent by compute_otherforms.
        /// </summary>
        void GotOtherForms(XElement x)
        {
            try
            {
                Status = null;
                XElement q = x.Element("query");
                if (q == null)
                    return;
                FocusCollection.FocusCollection asked = new FocusCollection.FocusCollection();
                // The echoed query is parsed back into a focus collection so that its profile
                // string can be compared with the current selection. A reply is used only when it
                // equals the featured profile, a dot, then the featured state.
                asked.Populate(q);
                string replyprofile = Profile.FromCollection(asked);
                WrappedForm fea = pullf_featuredprof.Look;
                string feast = FeaturedStateSync;
                // the selection may have moved on since the query went out
                if (fea == null || !string.Equals(fea.MyProfile.ToString() + "." + feast, replyprofile))
                    return;
                // The main form types come back from the comma-joined mainformtypes attribute that
                // went out with the query.
                string[] mft = q.Attributes("mainformtypes")
                    .SelectMany(t => t.Value.Split(','))
                    .ToArray();
                // Without a repository the reply is dropped. Without a forms dictionary or a
                // target, an empty list goes on to FilterOtherDocs.
                Repository r = pullf_targetrepository.Look;
                if (r == null)
                    return;
                FormsDictionaryT fdict = r.Get<FormsDictionaryT>("FormsDict");
                string MyTarget = TargetSync;
                List<Form> found = new List<Form>();
                if (fdict != null && !string.IsNullOrWhiteSpace(MyTarget))
                    found = x.Elements("Form").Select(fx => fdict.FindOrAdd(MyTarget, fx)).ToList();
                FilterOtherDocs(mft, found);
            }
            catch (Exception ex)
            {
                ErrorStatus(ex);
            }
        }

        /// <summary>
        /// Cancellation leaves Status alone; any other failure becomes the Status text.
        /// </summary>
        void ErrorStatus(Exception ex)
        {
            if (ex is CancelException)
                return;
            Status = ex.Message;
        }

        #endregion

        #region Copy/Paste
        // can be used to tell the code to auto-create and/or offer to paste, factory settings, if needed.
        // i was contemplating adding a parameter to paste, but the problem there is that its a lockstep
        // handshake thing. rather than turning it into a fully blow asynch thing, i thought perhaps the better
        // thing would be to have the autocopy factory setting on par with "autoset", and to be used primarily
        // by external implementors.
        internal bool OfferAutoCopyFactory = false;

        /// <summary>
        /// Form numbers captured by the last copy; null until something is copied.
        /// </summary>
        PullField<HashSet<int>> pullf_clipped = new PullField<HashSet<int>>();

        /// <summary>
        /// Factory set: the numbers a factory paste adds and IsRecommended tests.
        /// </summary>
        PullProperty<HashSet<int>> pull_factory = new PullProperty<HashSet<int>>();

        PullListProperty<int> pull_factoryfactory = new PullListProperty<int>();

        /// <summary>
        /// Numbers of the other forms whose DefaultForm value is true. A missing or non-bool value
        /// counts as false.
        /// </summary>
        IEnumerable<int> compute_factoryfactory(IMarkDirty m)
        {
            return pull_otherforms.Get(m)
                .Where(a => (a.Form.Pull(m, "DefaultForm") as bool?).GetValueOrDefault())
                .Select(a => a.Form.Number)
                .ToList();
        }

        /// <summary>
        /// Combines the default forms with every used form that is AlwaysOffered into one set,
        /// without duplicates.
        /// </summary>
        HashSet<int> compute_factory(IMarkDirty m)
        {
            var nhs = new HashSet<int>(pull_factoryfactory.Get(m));

            var offered = pull_otherformsused.Get(m).ToList();
            foreach (int ofa in 
                offered.Where(d => d.AlwaysOffered(m))
                    .Select(d => d.Form.Number))
                    nhs.Add(ofa);

            return nhs;
        }

        /// <summary>
        /// True when form n is in the factory set; false while the set is null.
        /// </summary>
        internal bool IsRecommended(IMarkDirty m, int n)
        {
            var hs = pull_factory.Get(m);
            if (hs == null)
                return false;
            return hs.Contains(n);
        }

        async void OnCopy(object obj, ExecutedRoutedEventArgs args)
        {
            // Waits up to four seconds for the used list, so only forms shown as used are copied.
            var acquire = await new SyncEval<List<WrappedForm>>(ih => 
                pull_otherformsused.Get(ih))
                .Get(TimeSpan.FromSeconds(4));
            pullf_clipped.Set(new HashSet<int>(acquire.Select(j => j.Form.Number)));    // Whatever you copy, we can only paste the used ones. So, the copy operation should match that.
        }

        async void OnPaste(object obj, ExecutedRoutedEventArgs args)
        {
            // A command parameter of "Factory" pastes the factory set instead of the clipped set.
            await DoPaste(object.Equals(args.Parameter, "Factory"));
        }

        async Task DoPaste(bool pastefactory)
        {
            HashSet<int> use = pullf_clipped.Look;
            // we don't have this check for pullf_clipped.look, because its an expected condition that the
            // user will have copied and cleared all form settings, in which case the pullf_clipped.look can
            // be an empty hash. nice to know the difference, and we do, ignoring that in the case of
            // pastefactory, the current hash can potentially be invalid until data is aquired from
            // a somewhat heavy operation
            if (pastefactory)
                use = await new SyncEval<HashSet<int>>(ih => pull_factory.Get(ih)).Get(TimeSpan.FromSeconds(4));

            WrappedForm fea = pullf_featuredprof.Look;
            // Nothing happens with an empty or missing set, or with no featured profile.
            if (!(use != null && use.Any())
                || fea == null)
                return;
            // both tests can be triggered by users.

            List<WrappedForm> ofa = await new SyncEval<List<WrappedForm>>(ih => pull_otherformsavail.Get(ih)).Get(TimeSpan.FromSeconds(4));

            if (ofa == null)
                return;

            // Only forms still available are added, so pasting can only switch forms on, never
            // off. A set that matches none of them leaves usage unchanged.
            List<WrappedForm> toadd = ofa
                .Where(c => use.Contains(c.Form.Number))
                .ToList();
            // prevent deletion of empty lists of forms, if using autoclipped values
            if (!toadd.Any())
                return;
            List<int> js = toadd.Select(c => c.Form.Number).ToList();
            
            // Marks the chosen forms as used for the featured profile in the current state,
            // through the usage cache.
            SetFormUsage(fea.MyProfile.ToString(), FeaturedStateSync, js, true);
        }

        /// <summary>
        /// Shared test for PasteIsPossible and PasteFactoryIsPossible: false while the chosen set
        /// is null.
        /// </summary>
        bool TestCanPaste(IMarkDirty m, bool testfactory)
        {
            HashSet<int> test = testfactory ? pull_factory.Get(m) : pullf_clipped.Get(m);
            if (test == null)
                return false;

            List<WrappedForm> ofa = pull_otherformsavail.Get(m);
            return ofa.Any(a => test.Contains(a.Form.Number));
        }

        /// <summary>
        /// Switches off every used form for the featured profile and state. Each of the profile and
        /// the state must be found first; when one is missing, a message is shown and nothing
        /// changes.
        /// </summary>
        async void OnDelete(object obj, ExecutedRoutedEventArgs args)
        {
            // only used forms can be deleted
            var acquire = await new SyncEval<List<WrappedForm>>(ih => 
                pull_otherformsused.Get(ih))
                .Get(TimeSpan.FromSeconds(4));
            var todrop = acquire;
            if (!todrop.Any())
                return;
            List<int> njs = todrop.Select(c => c.Form.Number).ToList();
            WrappedForm feap = pullf_featuredprof.Look;
            if (feap == null)
            {
                Message.Show("The profile for deletion cannot be determined.");
                return;
            }
            Profile myp = feap.MyProfile;
            if (myp == null)
            {
                Message.Show("The profile for deletion cannot be determined.");
                return;
            }
            // The state is read through a pull with a three second wait rather than from DHContext
            // directly.
            string feast = await new SyncEval<string>(ih => pull_featuredstate.Get(ih)).Get(TimeSpan.FromSeconds(3));
            if (string.IsNullOrWhiteSpace(feast))
            {
                Message.Show("Unable to determine the state to delete forms from.");
                return;
            }
            string prof = myp.ToString();

            SetFormUsage(prof, feast, njs, false);
        }

        #endregion

        #region OtherFormsLBSetup
        /// <summary>
        /// Grouping and sorting are added on the first load only, so later Loaded events do not
        /// stack duplicates. Items are grouped by Form.Step and sorted by step number, then
        /// priority, then name.
        /// </summary>
        private void OtherFormsLB_Loaded(object sender, RoutedEventArgs e)
        {
            // this makes sense once generated.
            if (OtherFormsLB.Items.GroupDescriptions.Any())
                return;
            OtherFormsLB.Items.GroupDescriptions.Add(new PropertyGroupDescription("Form.Step"));
            OtherFormsLB.Items.SortDescriptions.Add(new SortDescription("Form.StepNumber", ListSortDirection.Ascending));
            OtherFormsLB.Items.SortDescriptions.Add(new SortDescription("Form.Priority", ListSortDirection.Ascending));
            OtherFormsLB.Items.SortDescriptions.Add(new SortDescription("Form.Name", ListSortDirection.Ascending));

        }

        /// <summary>
        /// Same grouping and order as the used forms list, for the available forms list.
        /// </summary>
        private void OtherFormsAvailLB_Loaded(object sender, RoutedEventArgs e)
        {
            // this makes sense once generated.
            if (OtherFormsAvailLB.Items.GroupDescriptions.Any())
                return;
            OtherFormsAvailLB.Items.GroupDescriptions.Add(new PropertyGroupDescription("Form.Step"));
            OtherFormsAvailLB.Items.SortDescriptions.Add(new SortDescription("Form.StepNumber", ListSortDirection.Ascending));
            OtherFormsAvailLB.Items.SortDescriptions.Add(new SortDescription("Form.Priority", ListSortDirection.Ascending));
            OtherFormsAvailLB.Items.SortDescriptions.Add(new SortDescription("Form.Name", ListSortDirection.Ascending));

        }

        #endregion

        #region PropertyChange

        /// <summary>
        /// Listeners are kept by PropertyChanges.EventManager instead of a delegate field. _Raise
        /// fires through the same manager.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChanges.EventManager.AddListener(this, value);
            }

            remove
            {
                PropertyChanges.EventManager.RemoveListener(this, value);
            }
        }

        void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        #endregion

        /// <summary>
        /// Wires every pull. Each computed value gets its compute_ method as generate. Each value
        /// also gets a MainThreadNotify that raises its bound property, or MarkDirty.DoNothing when
        /// no property shows it directly.
        /// </summary>
        void Pulls()
        {

            // Edits to DHContext feed back into the state, company and main form type pulls.
            DHContext.Changed += new EventHandler<XObjectChangeEventArgs>(DHContext_Changed);


            pullf_canprint.MainThreadNotify = CheckCanPrintCallback;
            pullf_clipped.MainThreadNotify = MarkDirty.DoNothing;
            pullf_featuredform.MainThreadNotify = MarkDirty.DoNothing;
            pullf_featuredprof.MainThreadNotify = CheckFeaturedProfile;
            pullf_formtopdown.MainThreadNotify = CheckFormTopDown;
            pullf_iprof.MainThreadNotify = CheckProfileStateResolver;
            pullf_mainformfeatured.MainThreadNotify = CheckMainFormFeatured;

            pullf_otherforms.MainThreadNotify = MarkDirty.DoNothing;
            pullf_primarydocs.MainThreadNotify = MarkDirty.DoNothing;
            pullf_stat.MainThreadNotify = MarkDirty.DoNothing;

            pullf_targetrepository.MainThreadNotify = CheckTargetRepository;

            pull_availprof.generate = compute_availprof;
            pull_availprof.MainThreadNotify = CheckAvailProf;
            pull_availstatus.generate = compute_availstatus;
            pull_availstatus.MainThreadNotify = CheckAvailStatus;

            pull_copyclearpossible.generate = compute_copyclearpossible;
            pull_copyclearpossible.MainThreadNotify = CheckCopyClearPossible;
            pull_factory.generate = compute_factory;
            pull_factory.MainThreadNotify = MarkDirty.DoNothing;
            pull_factoryfactory.generate = compute_factoryfactory;
            pull_factoryfactory.MainThreadNotify = MarkDirty.DoNothing;
            pull_featuredstate.generate = compute_featuredstate;
            pull_featuredstate.MainThreadNotify = CheckFeaturedState;
            pull_ignoremainform.generate = compute_ignoremainform;
            pull_ignoremainform.MainThreadNotify = CheckIgnoreMainForm;
            pull_mainformstoshow.generate = compute_mainformstoshow;
            pull_mainformstoshow.MainThreadNotify = CheckMainFormsToShow;
            pull_mft.generate = compute_mft;
            pull_mft.MainThreadNotify = MarkDirty.DoNothing;
            pull_modified.generate = compute_modified;
            pull_modified.MainThreadNotify = CheckModified;
            pull_mycompany.generate = compute_mycompany;
            pull_mycompany.MainThreadNotify = MarkDirty.DoNothing;
            pull_mytarget.generate = compute_mytarget;
            pull_mytarget.MainThreadNotify = CheckTarget;
            pull_number.generate = compute_number;
            pull_number.MainThreadNotify = MarkDirty.DoNothing;
            pull_otherforms.generate = compute_otherforms;
            pull_otherforms.MainThreadNotify = CheckOtherForms;
            pull_otherformsavail.generate = compute_otherformsavail;
            pull_otherformsavail.MainThreadNotify = CheckOtherFormsAvail;
            pull_otherformsused.generate = compute_otherformsused;
            pull_otherformsused.MainThreadNotify = CheckOtherFormsUsed;
            pull_pastefactoryispossible.generate = compute_pastefactoryispossible;
            pull_pastefactoryispossible.MainThreadNotify = CheckPasteFactoryIsPossible;
            pull_pasteispossible.generate = compute_pasteispossible;
            pull_pasteispossible.MainThreadNotify = CheckPasteIsPossible;
            pull_primarydocs.generate = compute_primarydocs;
            pull_primarydocs.MainThreadNotify = MarkDirty.DoNothing;
            pull_profiles.generate = compute_profiles;
            pull_profiles.MainThreadNotify = CheckProfiles;
            pull_profileset.generate = compute_profileset;
            pull_profileset.MainThreadNotify = MarkDirty.DoNothing;
            pull_showmft.generate = compute_showmft;
            pull_showmft.MainThreadNotify = CheckMFT;
            pull_stat.generate = compute_stat;
            pull_stat.MainThreadNotify = CheckStat;
            pull_states.generate = compute_states;
            pull_states.MainThreadNotify = CheckStates;
            pull_usagecache.generate = compute_usagecache;
            pull_usagecache.MainThreadNotify = MarkDirty.DoNothing;
            pull_usedstatus.generate = compute_usedstatus;
            pull_usedstatus.MainThreadNotify = CheckUsedStatus;
        }

        /// <summary>
        /// Any change under DHContext marks all three attribute-backed pulls dirty, whichever
        /// attribute changed.
        /// </summary>
        private void DHContext_Changed(object sender, XObjectChangeEventArgs e)
        {
            pull_featuredstate.SetDirty();
            pull_mycompany.SetDirty();
            pull_mft.SetDirty();
        }

        public FormSetupView()
        {
            // Pulls runs before InitializeComponent, so any property read while the XAML loads
            // already has its generator.
            Pulls();
            InitializeComponent();
            // Copy, Paste and Delete are bound to the form usage clipboard handlers.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, OnCopy));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, OnPaste));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, OnDelete));
        }

        #region AsynchUpdate
        /// <summary>
        /// Schedules, on a background job, a PropertyChanged with a null name, which WPF treats as
        /// every property having changed.
        /// </summary>
        void Inval()
        {
            TrackedJob.SchedBackground(_Inval);
        }

        void _Inval()
        {
            _Raise(null);
        }
        #endregion

        #region FeaturedFormTopDown

        /// <summary>
        /// Form picked in the form search list. compute_availprof and each ProfileForForm read it.
        /// </summary>
        PullField<Form> pullf_formtopdown = new PullField<Form>();

        void CheckFormTopDown() { _Raise("FeaturedFormTopDown"); }
        public Form FeaturedFormTopDown
        {
            get
            {
                return pullf_formtopdown.Get();
            }
            set
            {
                pullf_formtopdown.Set(value);
            }
        }

        #endregion

        #region Handlers

        /// <summary>
        /// Focusing the combo features its selected form again. It accepts a bare Form or an
        /// IFormWrapper with a Form.
        /// </summary>
        private void NoteCombo_GotFocus(object sender, RoutedEventArgs e)
        {
            // we need to change the note combo to reflect focused selection
            Selector s = sender as Selector;
            if (s == null)
                return;
            if (s.SelectedItem == null)
                return;
            Form rf = s.SelectedItem as Form;
            if (rf != null)
            {
                SetFormShowing(rf);
            }

            else
            {
                IFormWrapper tov = s.SelectedItem as IFormWrapper;
                if (tov == null || tov.Form == null)
                    return;
                SetFormShowing(tov.Form);

            }
        }
        /// <summary>
        /// Opens the tooltip editor for this control, with gettooltipkey naming the entry.
        /// </summary>
        private void EditToolTip_Executed()
        {
            Tip.EditToolTipExecuted(this, gettooltipkey);
        }

        private void My_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.T)
                return;
            // Ctrl+T opens the editor even when other modifiers are also held, since only the
            // Control bit is tested.
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.None)
                return;
            // because we're fussing with tooltips, which futzes with focus, this causes
            // the context menu to pop open every few times, if pass from the dispatcher
            // turned out to be realiy stale.
            TrackedJob.SchedBackground(EditToolTip_Executed);
        }

        private void refreshcontextmenu(object sender, ContextMenuEventArgs e)
        {
            Inval();
        }

        /// <summary>
        /// Finds used profiles that are empty in practice. A profile counts when its usage lookup
        /// holds no forms, or when every form it holds is a main form or an auto-opt-in form.
        /// Profiles whose lookup is not ready, that hold more than 20 forms, or that hold a form
        /// that cannot be resolved are skipped.
        /// </summary>
        List<WrappedForm> Empties(IHandle h)
        {
            List<WrappedForm> l = pull_profiles.Get(h);
            if (l == null)
                return new List<WrappedForm>();
            // Drops profiles not marked used from the list that pull_profiles returned.
            l.RemoveAll(n => !n.pull_used.Get(h));
            var additions = new List<WrappedForm>();
            var targ = pull_mytarget.Get(h) ?? string.Empty;
            var tff = pull_mft.Get(h) ?? new string[0];
            foreach (var i in l)
            {
                var used = LookupProfileUsage(h, i.MyProfile.ToString(), i.MyStateSync);
                if (used == null)
                    continue;
                if (used.Count > 20) // avoid considering terminal profiles
                    continue;
                if (used.Count == 0)
                {
                    additions.Add(i);
                    continue;
                }
                if (used
                    .Any(u =>
                    {
                        // Each used number is resolved against the current target; an unresolved
                        // form counts as a real form and keeps the profile out.
                        var fn = FormClass.FormSource.RequestForm(h, u, targ);
                        if (fn == null)
                            return true;
                        // check for main form
                        if (tff.Contains(fn.Type))
                            return false;
                        return !FormSetup.WrappedForm.AutoOptIn(h, fn);
                    }))
                    // these represent only main forms, not an issue
                    continue;
                // if we have a non-empty list of used forms that don't contain any main forms
                additions.Add(i);
            }
            return additions;
        }

        /// <summary>
        /// Features the first empty profile found, waiting up to ten seconds for the search. When
        /// there is none, a message says so.
        /// </summary>
        private async void fillempty(object sender, RoutedEventArgs e)
        {
            var further = await new SyncEval<List<WrappedForm>>(Empties).Get(TimeSpan.FromSeconds(10));
            if (!further.Any())
            {
                Message.Show("No empty profiles were found.");
                return;
            }
            FeaturedProfile = further.First();
        }

        /// <summary>
        /// Last save failure shown to the user. The setter raises SaveError only on a real change.
        /// </summary>
        string _saveerror = null;
        public string SaveError
        {
            get
            {
                return _saveerror;
            }
            set
            {
                if (string.Equals(_saveerror, value))
                    return;
                _saveerror = value;
                _Raise("SaveError");
            }
        }

        /// <summary>
        /// Sends every modified profile and state usage to the server and applies the reply to the
        /// cache. The control is disabled for the call and enabled again on both success and
        /// failure.
        /// </summary>
        async void SaveInvoked(object sender, RoutedEventArgs e)
        {
            var wasindex = mytabcontrol.SelectedIndex;
            this.IsEnabled = false;
            SaveError = null;
            try
            {

                // for some reason, even if we're in a thread with an unlimited timeout it was choking
                string tok = await new SyncEval<string>(ih => Repository.InProcess.Pull<string>(ih, "AuthenticationToken")).Get(TimeSpan.FromSeconds(3));
                // A missing token aborts the save through the catch below.
                if (string.IsNullOrWhiteSpace(tok))
                    throw new Exception("Unable to retrieve authentication information.");
                var target = default(string);
                var ccomp = default(string);
                var reorg = new Dictionary<string, Dictionary<string, ProfileHash>>();

                // Keys longer than two characters are profile.state entries, while two-character
                // keys are state lookups and integer keys are form lookups. Only ProfileHash
                // entries with edits are collected, grouped by state and then by profile.
                lock (usagecache)
                {
                    target = usagecache.targetcached;
                    ccomp = usagecache.ccached;

                    var prpluses = usagecache.Keys.OfType<string>()
                        .Where(s => s.Length > 2)
                        .ToList();

                    foreach (var prplus in prpluses)
                    {
                        var keyedto = usagecache[prplus] as ProfileHash;
                        if (keyedto == null)
                            continue;
                        // The modification check calls compute_anymods directly, with no handle.
                        var modified = keyedto.compute_anymods(null);
                        if (!modified)
                            continue;
                        // The key is a profile, a dot, then a two-letter state: "p.q.TX" splits
                        // into profile "p.q" and state "TX".
                        var dl = prplus.Length;
                        var pr = prplus.Substring(0, dl - 3);
                        var st = prplus.Substring(dl - 2);
                        Dictionary<string, ProfileHash> mat = null;
                        if (!reorg.TryGetValue(st, out mat))
                            reorg[st] = mat = new Dictionary<string, ProfileHash>();
                        mat[pr] = keyedto;
                    }
                }
                // Declares the prefix r for the namespace remove, so removal elements written as
                // {remove}f serialise as r:f.
                var request = new XElement("request",
                    new XAttribute(XNamespace.Xmlns + "r", "remove")
                    );

                // One st element per state, holding one pr element per profile; a pr with no
                // changed forms is still sent, empty.
                foreach (var ist in reorg)
                {
                    // note we don't quote the abbreviations
                    var statex = new XElement("st", new XAttribute("abbrev", ist.Key));

                    foreach (var iprof in ist.Value)
                    {
                        var prx = new XElement("pr", new XAttribute("v", iprof.Key));
                        foreach (var ifrm in iprof.Value)
                        {
                            var node = ifrm.Value;
                            var pres = node.pullf_present.Look;
                            // A form is sent only when its local presence differs from what the
                            // server holds: as f when present, and as a remove f when not.
                            if (pres == node.pullf_atserver.Look)
                                // no reason to drop this
                                continue;
                            var nx = new XAttribute("n", ifrm.Key);
                            if (pres)
                                prx.Add(new XElement("f", nx));
                            else
                                prx.Add(new XElement("{remove}f", nx));
                        }
                        statex.Add(prx);
                    }
                    request.Add(statex);
                }
                // Posts the request with the token in a header and the cache's target and company
                // as parameters.
                var wg = new WebManager("Saving changes to form setup.");
                wg.Url = Values.SecureWebCall("datahws2.aspx");
                // These don't take the three letter abbreviations
                wg.SetParam("target", target); // context, server already knows the company.
                wg.SetParam("company", ccomp);
                wg.SetParam("method", "GenSetFormUsage");
                wg.SetHeader("CT-PARAM-token", tok);
                // get around posting the parameter data in the file data
                wg.AppendData("request=" + request.ToString());
                var reply = await wg.FetchTaskAsync();
                if (reply == null)
                    throw new Exception("Invalid reply from web service.");
                // A reply that does not start with "<" is treated as an error text and thrown.
                if (!reply.StartsWith("<"))
                    throw new Exception("REPLY: " + reply);
                var xreply = XElement.Parse(reply);
                // this is all we need apparently
                var affected = xreply.Elements("st").Elements("pr").ToList();
                foreach (var sing in affected)
                {
                    var pr = sing.Attribute("v").Value;
                    var st = sing.Parent.Attribute("abbrev").Value;
                    // For each returned profile, removed forms and unchanged forms marked present
                    // False count as dropped. Plain, modified and unchanged forms marked present
                    // True count as added. Each number comes from the n attribute.
                    var removals = sing.Elements("{remove}f").Union(
                         sing.Elements("{unchanged}f")
                         .Where(k => k.Attributes("present").Any(prs => prs.Value == "False"))
                         )
                        .Select(sel => Convert.ToInt32(sel.Attribute("n").Value))
                        .ToList();
                    var adds = sing.Elements("f")
                        .Union(sing.Elements("{modified}f"))
                        .Union(sing.Elements("{unchanged}f")
                            .Where(k => k.Attributes("present").Any(prs => prs.Value == "True")))
                        .Select(sel => Convert.ToInt32(sel.Attribute("n").Value))
                        .ToList();

                    // Brings the cached ProfileHash's server side in line with the reply, so saved
                    // forms no longer differ from the server.
                    UpdateServerFormUsage(pr, st, added: adds, dropped: removals);
                }
                // On success the tab index is restored if it moved during the save; otherwise it
                // is stepped back by one.
                this.IsEnabled = true;
                // reset the tab index
                if (mytabcontrol.SelectedIndex != wasindex)
                    mytabcontrol.SelectedIndex = wasindex;
                else
                    mytabcontrol.SelectedIndex--;

            }
            catch (Exception x)
            {
                // The failure text goes to SaveError, and the control is enabled again without the
                // tab reset.
                SaveError = "Exception: " + x.Message;
                this.IsEnabled = true;
            }
        }

        #endregion



    }
}

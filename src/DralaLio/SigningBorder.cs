/*
 * Shows one signature slot, a SignRec taken from the DataContext, as a WPF border over a form
 * image, and lets the user sign it or remove an existing signature. Its visible state comes from
 * pull properties: each compute_ method reads other pulls through the IMarkDirty it receives, and
 * Pulls attaches every generator plus a main-thread notifier that passes the matching property
 * name to _Raise for the bindings. ProcessDataContext stores the record, places the border at its
 * ink box and calls PrepareContent, which builds, once, a grid of error text, certification text,
 * ink image and a Sign Now button, all bound to this object. StartSigning runs the signing dialog
 * and writes an audit record on success, while OnRemoveSig confirms and removes a signature. Ready
 * reports whether the face on show has its current value applied and arranged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CT;
using CT.Net;
using CTData;
using BriveRex;
using FormClass;
using Policy;
using Border = System.Windows.Controls.Border;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Point = System.Windows.Point;
using System.Xml.Linq;
using System.Windows.Data;

namespace DralaLio
{
    public partial class SigningBorder : Spot, IImageEnhancement, ISignerSpot
    {
        /// <summary>
        /// Holds the SignRec this border shows; every compute_ method that needs the record reads
        /// it from here through m.
        /// </summary>
        PullField<SignRec> pullf_srec = new PullField<SignRec>();

        public bool IsSuppressed { get { return false; } }
        
        protected override void ProcessDataContext()
        {
            object t = DataContext;

            // Only a SignRec replaces the stored record, so a DataContext of null or of another
            // type leaves the earlier record in pullf_srec and srec below may still be set.
            if (t is SignRec)
                pullf_srec.Set(t as SignRec);

            SignRec srec = pullf_srec.Look;

            // With no record the border is given a zero location and the ordinal is cleared, and
            // PrepareContent is not reached, so no faces are built.
            if (srec == null)
            {
                this.SetLocation(new Thickness(0));
                Ordinal = null;
            }
            else
            {
                this.SetLocation(srec.InkBox);
                // An ordinal already present wins; the record's ordinal is copied only when the
                // current one is empty and the record's is not.
                string ordinal = pullf_ordinal.Look;
                if (string.IsNullOrEmpty(ordinal))
                {
                    string sign_ordinal = srec.ordinal;
                    if (!string.IsNullOrEmpty(sign_ordinal))
                        ordinal = Ordinal = sign_ordinal;
                }
                _Common();
                // After its first run PrepareContent returns at once, so later DataContext changes
                // only move the border and refresh the ordinal.
                PrepareContent();
            }
        }

        /// <summary>
        /// Resolves the signer by deserializing the record's Identity string through the container
        /// of the current Context; a missing record, id, context, container or result gives null,
        /// and only the first deserialized entry is returned.
        /// </summary>
        public CTDataProviderBase Identity
        {
            get
            {
                var s = pullf_srec.Look;
                if (s == null) return null;
                string id = s.Identity;
                if (id == null) return null;
                CTDataProviderBase x = Context;
                if (x == null) return null;
                var cont = x.MyContainer;
                if (cont == null) return null;
                CTDataProviderBase[] d = cont.Deserialize(id);
                if (d == null) return null;
                return d.FirstOrDefault();
            }
        }

        /// <summary>
        /// Gives a 3-pixel frame only to an unsigned slot that is not frozen; frozen, no record or
        /// signed all give 0. Reading pull_frozen and pull_issigned through m lets the value be
        /// recomputed when either changes.
        /// </summary>
        private Thickness compute_myborder(IMarkDirty m)
        {
            if (pull_frozen.Get(m)) return new Thickness(0);

            var srec = pullf_srec.Get(m);
            if (srec == null)
                return new Thickness(0);
            else if (!srec.pull_issigned.Get(m))
                return new Thickness(3);

            return new Thickness(0);
        }

        /// <summary>
        /// Uses the same conditions as compute_myborder so width and colour change together:
        /// unsigned and not frozen gives 3 and Red, a signed slot gives 0 and Transparent.
        /// </summary>
        private Brush compute_mybordercolor(IMarkDirty m)
        {
            if (pull_frozen.Get(m)) return Brushes.Transparent;

            var srec = pullf_srec.Get(m);
            if (srec == null)
                return Brushes.Transparent;
            else if (!srec.pull_issigned.Get(m))
                return Brushes.Red;

            return Brushes.Transparent;
        }

        private void CheckMyBorder() { _Raise("MyBorder"); }
        /// <summary>
        /// The constructor binds BorderThickness to this property, so the frame follows
        /// pull_myborder.
        /// </summary>
        public Thickness MyBorder { get { return pull_myborder.Get(); } }
        PullProperty<Thickness> pull_myborder = new PullProperty<Thickness>();

        private void CheckMyBorderColor() { _Raise("MyBorderColor"); }
        public Brush MyBorderColor { get { return pull_mybordercolor.Get(); } }
        PullProperty<Brush> pull_mybordercolor = new PullProperty<Brush>();

        /// <summary>
        /// Gives each pull its generator and the notifier run on the main thread when its value
        /// changes. Pulls with no matching public property bound here (record, current login,
        /// frozen, showneed) get MarkDirty.DoNothing and serve only as inputs to other pulls.
        /// </summary>
        protected override void Pulls()
        {
            base.Pulls();

            pullf_srec.MainThreadNotify = MarkDirty.DoNothing;

            pull_associatedemail.generate = compute_associatedemail;
            pull_associatedemail.MainThreadNotify = () => CheckAssociatedEmail();

            pull_cansignatt.generate = compute_cansignatt;
            pull_cansignatt.MainThreadNotify = () => CheckCanSignAtThisTime();

            pull_certtext.generate = compute_certtext;
            pull_certtext.MainThreadNotify = () => CheckCertText();

            pull_companytitle.generate = compute_companytitle;
            pull_companytitle.MainThreadNotify = () => CheckCompanyTitle();

            pull_currentlogin.generate = compute_currentlogin;
            pull_currentlogin.MainThreadNotify = MarkDirty.DoNothing;

            pull_errortext.generate = compute_errortext;
            pull_errortext.MainThreadNotify = () => CheckErrorText();

            pull_frozen.generate = compute_frozen;
            pull_frozen.MainThreadNotify = MarkDirty.DoNothing;
            
            pull_gosign.generate = compute_gosign;
            pull_gosign.MainThreadNotify = () => CheckGoSign();

            pull_hasemail.generate = compute_hasemail;
            pull_hasemail.MainThreadNotify = () => CheckHasEmail();

            pull_myborder.generate = compute_myborder;
            pull_myborder.MainThreadNotify = () => CheckMyBorder();

            pull_mybordercolor.generate = compute_mybordercolor;
            pull_mybordercolor.MainThreadNotify = () => CheckMyBorderColor();

            pull_scribble.generate = compute_scribble;
            pull_scribble.MainThreadNotify = () => CheckScribble();

            pull_showcert.generate = compute_showcert;
            pull_showcert.MainThreadNotify = () => CheckShowCert();

            pull_showerror.generate = compute_showerror;
            pull_showerror.MainThreadNotify = () => CheckShowError();
            
            pull_showneed.generate = compute_showneed;
            pull_showneed.MainThreadNotify = MarkDirty.DoNothing;
            
            pull_showscrib.generate = compute_showscrib;
            pull_showscrib.MainThreadNotify = () => CheckShowScrib();
        }

        /// <summary>
        /// A border that is not inside an ImageEnhancer counts as frozen; otherwise it follows the
        /// enhancer's topaper flag. Frozen hides both the red frame and the Sign Now button.
        /// </summary>
        private bool compute_frozen(IMarkDirty m)
        {
            var ie = pull_within.Get(m);
            if (ie == null) return true;
            return ie.pullf_topaper.Get(m);
        }

        /// <summary>
        /// False outside an ImageEnhancer; Ready uses this to decide whether a visible error face
        /// is expected.
        /// </summary>
        private bool compute_showneed(IMarkDirty m)
        {
            var ie = pull_within.Get(m);
            if (ie == null) return false;
            return ie.pullf_showneed.Get(m);
        }

        PullProperty<bool> pull_frozen = new PullProperty<bool>();
        PullProperty<bool> pull_showneed = new PullProperty<bool>();

        #region container

        /// <summary>
        /// Binds the border's thickness and brush to this object's MyBorder and MyBorderColor, so
        /// the frame is driven by the pulls rather than by fixed values.
        /// </summary>
        public SigningBorder()
        {
            SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("MyBorder") { Source = this, Mode = BindingMode.OneWay });
            SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("MyBorderColor") { Source = this, Mode = BindingMode.OneWay });
        }

        private void PrepareContent()
        {
            // This guard makes the rest run once: after the first call Child is faces, so
            // bindings, the Click handler and menu items are not added again.
            if (Child == faces) return;
            Child = faces;

            errortxt.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("ErrorText") { Source = this, Mode = BindingMode.OneWay });
            errortxt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("ErrorText") { Source = this, Mode = BindingMode.OneWay });
            errortxt.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("ShowError") { Source = this, Mode = BindingMode.OneWay });
            // All four faces go into the same grid cell and overlap; their Visibility bindings
            // decide which one is seen.
            faces.Children.Add(errortxt);

            certif.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("CertText") { Source = this, Mode = BindingMode.OneWay });
            certif.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("CertText") { Source = this, Mode = BindingMode.OneWay });
            certif.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("ShowCert") { Source = this, Mode = BindingMode.OneWay });
            // The certification text's background follows NormalBrush, which compute_normalbrush
            // takes from the trouble code and mouse-over.
            certif.SetBinding(TextBlock.BackgroundProperty, new System.Windows.Data.Binding("NormalBrush") { Source = this, Mode = BindingMode.OneWay });
            faces.Children.Add(certif);

            scribble.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Scribble"){ Source = this, Mode = BindingMode.OneWay });
            scribble.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("ShowScrib") { Source = this, Mode = BindingMode.OneWay });
            scribble.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("CertText") { Source = this, Mode = BindingMode.OneWay });
            faces.Children.Add(scribble);

            // Enabled state and visibility come from different pulls, so the button can be visible
            // yet disabled when the current login may not sign this slot.
            tosign.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("CanSignAtThisTime") { Source = this, Mode = BindingMode.OneWay });
            tosign.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("GoSign") { Source = this, Mode = BindingMode.OneWay });
            tosign.Click += StartSigning;
            faces.Children.Add(tosign);

            // The extra menu entries are added only when an owning ImageEnhancer exists and is not
            // rendering to paper.
            var iem = GetValue(ImageEnhancer.OwnerProperty) as ImageEnhancer;
            if (iem == null) return;
            if (iem.pullf_topaper.Look) return;

            IDocSpotExtender.PrepareMenu(this);
            AddSpecialMenu();
        }

        /// <summary>
        /// When the anchor is not loaded yet, a Loaded handler retries this method once and then
        /// unsubscribes itself, so the items are added after load rather than lost.
        /// </summary>
        private void AddSpecialMenu()
        {
            RoutedEventHandler reh;
            var c = ContextMenuAnchor;
            if (c == null) return;
            if (c.IsLoaded)
            {
                if (c.ContextMenu == null)
                    c.ContextMenu = new ContextMenu();

                c.ContextMenu.Items.Add(RemoveSigMenu());
                c.ContextMenu.Items.Add(RemoveCertMenu());
            }
            else
            {
                // Set to null first so the lambda can refer to its own variable and remove itself
                // from Loaded.
                reh = null;
                reh = (aa, bb) =>
                {
                    c.Loaded -= reh;
                    AddSpecialMenu();
                };
                c.Loaded += reh;
            }
        }

        public override bool Signs { get { return true; } }

        Grid faces = new Grid();

        #endregion


        /// <summary>
        /// Login name read from the enhancer's repository under "LoginName"; null when the enhancer
        /// or repository is missing.
        /// </summary>
        string compute_currentlogin(IMarkDirty m)
        {
            ImageEnhancer ie = pull_within.Get(m);
            if (ie == null) return null;
            Repository repos = ie.pull_repos.Get(m);
            if (repos == null) return null;
            return repos.Pull<string>(m, "LoginName");
        }

        string currentlogin { get { return pull_currentlogin.Get(); } }
        PullProperty<string> pull_currentlogin = new PullProperty<string>();

        /// <summary>
        /// CanSignAtThisTime and the signed state are checked again at click time, as they may have
        /// changed since the button was shown; the dialog result decides whether anything is
        /// logged.
        /// </summary>
        public void StartSigning(object obj, RoutedEventArgs args)
        {
            using (new MTWaits())
            {
                if (!CanSignAtThisTime) return;

                var srec = pullf_srec.Look;
                if (srec == null) return;
                if (srec.issigned) return;

                ImageEnhancer ie = pull_within.Get();
                if (ie == null) return;
                // The chosen roles are copied to a new list before being passed to the dialog.
                List<RoleCh> chosen = ie.pull_chosen.Get().ToList();
                // Owner is the nearest Window among the ancestors, or null if there is none.
                SigningDialog sd = new SigningDialog(srec, currentlogin, chosen, CompanyTitle) { Owner = this.Ancestors().OfType<Window>().FirstOrDefault() };

                bool ret = sd.SafeShowDialog().GetValueOrDefault();
                if(ret)
                {
                    // Builds the audit label: description "Manager" with AllowESignBy "mgr1" gives
                    // "Manager (mgr1)"; an empty description gives "mgr1"; an empty or equal
                    // AllowESignBy leaves the description as is.
                    string logsort = srec.description;
                    string loginas = srec.AllowESignBy;
                    if (!string.IsNullOrEmpty(loginas) && loginas != logsort)
                    {
                        if (string.IsNullOrEmpty(logsort)) logsort = loginas;
                        else logsort = logsort + " (" + loginas + ")";
                    }
                    string audittag = "sign:" + MainFPO;

                    // Precedence is e-signed, then biometric, then "other".
                    string sigtype = srec.esigned ? "e-signed" : srec.isbiometric ? "biometric" : "other";

                    var dit = Context;
                    // The audit record is written only when Context and its container exist;
                    // otherwise nothing is logged.
                    if (dit != null && dit.MyContainer != null)
                        dit.MyContainer.LogAuditRecord(logsort, dit.SafeSerial, audittag, null, sigtype);
                }
            }
        }
        
        /// <summary>
        /// Checks faces in order: ink image, then certification text, then error text. A visible
        /// ink face with a non-null image decides the answer by itself; a null image falls through.
        /// An indeterminate probe means the value is not settled yet, so the result is false, as it
        /// is when no face qualifies.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (scribble != null && scribble.IsLoaded && scribble.Visibility == Visibility.Visible)
                {
                    var scrib_probe = new PullProbe();
                    ImageSource ins = pull_scribble.Get(scrib_probe);
                    if (scrib_probe.Indeterminate) return false;
                    if (ins != null)
                    {
                        if (!Object.Equals(scribble.Source, ins)) return false;
                        return scribble.IsArrangeValid;
                    }
                }

                if (certif != null && certif.IsLoaded && certif.Visibility == Visibility.Visible)
                {
                    var certtext_probe = new PullProbe();
                    string current = pull_certtext.Get(certtext_probe);
                    if (certtext_probe.Indeterminate) return false;
                    if (string.IsNullOrEmpty(current)) return false;
                    if (!string.Equals(certif.Text, current)) return false;
                    return certif.IsArrangeValid;
                }
                else if (errortxt != null && errortxt.IsLoaded && errortxt.Visibility == Visibility.Visible)
                {
                    var et_probe = new PullProbe();
                    string current = pull_errortext.Get(et_probe);
                    // The error face counts as ready only when showneed is true, it has non-empty
                    // text, that text is what the TextBlock shows, and layout is arranged.
                    bool needshow = pull_showneed.Get(et_probe);
                    if (et_probe.Indeterminate) return false;
                    if (!needshow) return false;
                    if (string.IsNullOrEmpty(current)) return false;
                    if (!string.Equals(errortxt.Text, current)) return false;
                    return errortxt.IsArrangeValid;
                }
                else return false;
            }
        }

        /// <summary>
        /// The associated email is the record's AllowESignBy value; HasEmail is true when it is
        /// non-empty.
        /// </summary>
        private string compute_associatedemail(IMarkDirty m)
        {
            var srec = pullf_srec.Get(m);
            if (srec == null) return null;
            return srec.pull_allowesignby.Get(m);
        }

        private void CheckAssociatedEmail() { _Raise("AssociatedEmail"); }
        public string AssociatedEmail { get { return pull_associatedemail.Get(); } }
        PullProperty<string> pull_associatedemail = new PullProperty<string>();
        private bool compute_hasemail(IMarkDirty m) { return !string.IsNullOrEmpty(pull_associatedemail.Get(m)); }
        private void CheckHasEmail() { _Raise("HasEmail"); }
        public bool HasEmail { get { return pull_hasemail.Get(); } }
        PullProperty<bool> pull_hasemail = new PullProperty<bool>();

        /// <summary>
        /// Visible only while the ink face is shown.
        /// </summary>
        private MenuItem RemoveSigMenu()
        {
            var rsm = new MenuItem() { Header = "Remove Signature" };
            rsm.Click += OnRemoveSig;
            rsm.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("ShowScrib") { Source = this, Mode = BindingMode.OneWay });
            return rsm;
        }

        /// <summary>
        /// Shares OnRemoveSig with the signature item; visible only while the certification text is
        /// shown.
        /// </summary>
        private MenuItem RemoveCertMenu()
        {
            var rsm = new MenuItem() { Header = "Remove E-Sign Certification" };
            rsm.Click += OnRemoveSig;
            rsm.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("ShowCert") { Source = this, Mode = BindingMode.OneWay });
            return rsm;
        }

        /// <summary>
        /// Without admin rights, biometric and e-signatures are refused with a message, so only
        /// certifications can be removed; an unsigned record or a missing one returns at once.
        /// </summary>
        private void OnRemoveSig(object sender, RoutedEventArgs e)
        {
            using (new MTWaits())
            {
                var srec = pullf_srec.Look;
                if (srec == null) return;
                if (!srec.issigned) return;

                if (!srec.UnderAdmin)
                {
                    if (srec.isbiometric)
                    {
                        Message.Show("You must have administrator privileges to remove a biometric signature.");
                        return;
                    }
                    if (srec.esigned)
                    {
                        Message.Show("You must have administrator privileges to remove an e-signature.");
                        return;
                    }
                }

                // Text follows the same biometric, then e-signed, precedence: by "Clerk",
                // description "Manager", neither flag gives "Remove certification by Clerk of
                // signature by Manager?".
                string r = "Remove ";
                if (srec.isbiometric)
                    r += "signature of " + srec.description;
                else if (srec.esigned)
                    r += "E-signature of " + srec.by;
                else
                    r += "certification by " + srec.by + " of signature by " + srec.description;
                r += "?";

                // RemoveSig runs only on an explicit Yes; any other answer leaves the signature in
                // place.
                if (Message.Show(r, "CONFIRM", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

                srec.RemoveSig();
            }
        }

        private void CheckErrorText() { _Raise("ErrorText"); }
        public string ErrorText { get { return pull_errortext.Get(); } }
        PullProperty<string> pull_errortext = new PullProperty<string>();

        /// <summary>
        /// Hidden in dev display; otherwise visible exactly when the error text is non-empty.
        /// compute_gosign reads this, so an error replaces the Sign Now button.
        /// </summary>
        private Visibility compute_showerror(IMarkDirty m)
        {
            if (pull_devdisplay.Get(m)) return Visibility.Collapsed;
            string t = pull_errortext.Get(m);
            if (!string.IsNullOrEmpty(t)) return Visibility.Visible;
            return Visibility.Collapsed;
        }

        void CheckShowError() { _Raise("ShowError"); }
        public Visibility ShowError { get { return pull_showerror.Get(); } }
        PullProperty<Visibility> pull_showerror = new PullProperty<Visibility>();
        /// <summary>
        /// Starts collapsed; its visibility is set through the ShowError binding once
        /// PrepareContent runs.
        /// </summary>
        TextBlock errortxt = new TextBlock() { Background = Brushes.Red, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Visibility = Visibility.Collapsed, FontSize = 12.2 };

        /// <summary>
        /// Visible only when not in dev display, a record exists, it is unsigned, the border is not
        /// frozen and no error is shown; any failed check gives Collapsed.
        /// </summary>
        private Visibility compute_gosign(IMarkDirty m)
        {
            Visibility vis = Visibility.Collapsed;
            if (pull_devdisplay.Get(m)) return vis;
            var srec = pullf_srec.Get(m);
            if (srec == null) return vis;
            if (srec.pull_issigned.Get(m)) return vis;
            if (pull_frozen.Get(m)) return vis;
            if (pull_showerror.Get(m) == Visibility.Visible) return vis;
            return Visibility.Visible;
        }

        private void CheckGoSign() { _Raise("GoSign"); }
        public Visibility GoSign { get { return pull_gosign.Get(); } }
        PullProperty<Visibility> pull_gosign = new PullProperty<Visibility>();
        /// <summary>
        /// Carries the same 3-pixel red frame as an unsigned border.
        /// </summary>
        Button tosign = new Button() { Content = "Sign Now", Padding = new Thickness(0), FontSize = 12.2, Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, BorderThickness = new Thickness(3), BorderBrush = Brushes.Red };

        /// <summary>
        /// Null for no record, an error, an unsigned record or a biometric signature, which is
        /// shown as ink instead. Fields read as plain properties are first passed to touch with m,
        /// in the same way the pull_ fields are read through m.
        /// </summary>
        private string compute_certtext(IMarkDirty m)
        {
            var srec = pullf_srec.Get(m);
            if (srec == null) return null;
            if (srec.pull_haserror.Get(m)) return null;
            if (!srec.pull_issigned.Get(m)) return null;

            srec.touch(m, "isbiometric");
            if (srec.isbiometric) return null;

            string ret = null;

            srec.touch(m, "esigned", "by");
            if (srec.esigned)
                ret = "E-Signed by " + srec.by;
            else
                ret = "Certified by " + srec.by;

            var db = srec.datebox;

            srec.touch(m, "when");
            var wen = srec.when;

            // A date suffix such as " - " plus abbreviated month, day and four-digit year is added
            // only when the record has no datebox and has a when value.
            if (db == null && wen != null)
            {
                ret += wen.Value.ToString(" - MMM d, yyyy");
            }

            return ret;
        }

        private void CheckCertText() { _Raise("CertText"); }
        public string CertText { get { return pull_certtext.Get(); } }
        PullProperty<string> pull_certtext = new PullProperty<string>();

        private Visibility compute_showcert(IMarkDirty m)
        {
            if (pull_devdisplay.Get(m)) return Visibility.Collapsed;
            string t = pull_certtext.Get(m);
            if (!string.IsNullOrEmpty(t)) return Visibility.Visible;
            return Visibility.Collapsed;
        }

        void CheckShowCert() { _Raise("ShowCert"); }
        public Visibility ShowCert { get { return pull_showcert.Get(); } }
        PullProperty<Visibility> pull_showcert = new PullProperty<Visibility>();
        TextBlock certif = new TextBlock() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, FontSize = 12.2 };

        /// <summary>
        /// Returns the ink image only for a signed, error-free record; null hides the image through
        /// compute_showscrib.
        /// </summary>
        private ImageSource compute_scribble(IMarkDirty m)
        {
            var srec = pullf_srec.Get(m);
            if (srec == null) return null;
            if (srec.pull_haserror.Get(m)) return null;
            if (!srec.pull_issigned.Get(m)) return null;
            return srec.pull_ink.Get(m);
        }

        private void CheckScribble() { _Raise("Scribble"); }
        public ImageSource Scribble { get { return pull_scribble.Get(); } }
        PullProperty<ImageSource> pull_scribble = new PullProperty<ImageSource>();

        private Visibility compute_showscrib(IMarkDirty m)
        {
            if (pull_devdisplay.Get(m)) return Visibility.Collapsed;
            ImageSource scrib = pull_scribble.Get(m);
            if (scrib == null) return Visibility.Collapsed;
            return Visibility.Visible;
        }

        void CheckShowScrib() { _Raise("ShowScrib"); }
        public Visibility ShowScrib { get { return pull_showscrib.Get(); } }
        PullProperty<Visibility> pull_showscrib = new PullProperty<Visibility>();
        /// <summary>
        /// Left-aligned and filled to its box, but never wider than 200 pixels.
        /// </summary>
        Image scribble = new Image() { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Fill, MaxWidth = 200, Visibility = Visibility.Collapsed };

        /// <summary>
        /// Read from the context under "presentationDS:CompanyTitle" with the handle taken from m,
        /// then converted to a string; SigningDialog receives it.
        /// </summary>
        private string compute_companytitle(IMarkDirty m)
        {
            var ite = pull_context.Get(m);
            if (ite == null) return null;
            return Cast.ToString(ite.GetValueOf(MarkDirty.GetHandle(m), "presentationDS:CompanyTitle"));
        }

        private void CheckCompanyTitle() { _Raise("CompanyTitle"); }
        public string CompanyTitle { get { return pull_companytitle.Get(); } }
        PullProperty<string> pull_companytitle = new PullProperty<string>();

        /// <summary>
        /// False with no record, no enhancer or a troubled enhancer; employees may sign any slot;
        /// anyone else must have a non-empty login equal to AllowESignBy under string.Equals, an
        /// ordinal, case-sensitive match.
        /// </summary>
        private bool compute_cansignatt(IMarkDirty m)
        {
            var s = pullf_srec.Get(m);
            if (s == null) return false;
            ImageEnhancer ie = pull_within.Get(m);
            if (ie == null) return false;
            if (ie.pull_troubled.Get(m)) return false;
            if (ie.pull_isemployee.Get(m)) return true;
            string logname = pull_currentlogin.Get(m);
            if (string.IsNullOrEmpty(logname)) return false;
            return string.Equals(logname, s.pull_allowesignby.Get(m));
        }

        public bool CanSignAtThisTime { get { return pull_cansignatt.Get(); } }
        private void CheckCanSignAtThisTime() { _Raise("CanSignAtThisTime"); }
        PullProperty<bool> pull_cansignatt = new PullProperty<bool>();

        /// <summary>
        /// Trouble codes take precedence over hover: Orange for NoFonts and DRMSecured, Red for
        /// PartiallyDeleted and RemovedDocSpots, Maroon for CantFix; otherwise LightGreen under the
        /// mouse and Transparent elsewhere.
        /// </summary>
        protected override Brush compute_normalbrush(IMarkDirty m)
        {
            switch (pull_trouble.Get(m))
            {
                case TroubleCode.NoFonts:
                case TroubleCode.DRMSecured: return Brushes.Orange;
                case TroubleCode.PartiallyDeleted:
                case TroubleCode.RemovedDocSpots: return Brushes.Red;
                case TroubleCode.CantFix: return Brushes.Maroon;
            }

            bool tom = pullf_mouseover.Get(m);
            if (tom) return Brushes.LightGreen;
            return Brushes.Transparent;
        }

        public static Func<Action, FormClass.IFormInContext, bool> SigningDisabled
            = (Action react, FormClass.IFormInContext onform) => false;

        public System.Xml.Linq.XElement Signdata()
        {
            return null;
        }

        /// <summary>
        /// Returns -1 when there is no enhancer, no ifm, or the pulled "MyHistIndex" value is not
        /// an int.
        /// </summary>
        public int MyHistIndex
        {
            get
            {
                var ie = pull_within.Get();
                if (ie == null) return -1;
                var ifm = ie.pull_ifm.Get();
                if (ifm == null) return -1;
                return (ifm.Pull(null, "MyHistIndex") as int?).GetValueOrDefault(-1);
            }
        }
    }
}

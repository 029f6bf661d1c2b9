/*
 * An Image control whose picture comes from a URI computed on demand. pull_sourceuri takes
 * UriSource, or the script result from OutputBase when UriSource is empty. pull_imagesource turns
 * that Uri into an ImageSource from a data: URI, from bytes already held for that Uri, or from an
 * asynchronous HTTP fetch that stores the bytes and marks the pull dirty so it recomputes.
 * Failures swap in the redbytes or pinkbytes image and put the error in the tooltip. Source,
 * Visibility and ToolTip are bound to the control's own ImgSrc, ConcealMe and ToolTipData.
 */
namespace BriveRex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Xml.Linq;
    using CT;
    using CT.Net;
    using static CT.PropertyChanges;
    using CTDev;



    [System.Windows.Markup.ContentProperty("Ignored")]
    public class SmartImage : System.Windows.Controls.Image, IOutputExpressor, IDependencyShadow, System.ComponentModel.INotifyPropertyChanged, IRaisePropertyChanged, IInterrogateReady, ICTDesignable, IPullContext, ICaptureText, IContextBound
    {
        /// <summary>
        /// Shared output behaviour; readiness, script, concealment and most interface members are
        /// forwarded here.
        /// </summary>
        private OutputBase implement;

        /// <summary>
        /// Captured in the constructor; ProcessMyBytes builds its BitmapImage objects through it.
        /// </summary>
        public EnhancedSyncContext mysynch { get; private set; }

        #region Properties

        [System.ComponentModel.Category("Design")]
        [DevProperty(EditorType = typeof(GlobalEditor))]
        public int Global { get => implement.Global; set => implement.Global = value; }

        public bool IsDying { get; set; }

        // This is here to make Expression Blend interpret the content simply as ignored text.
        // The video from http://tv.windowsphone.com/Channel/BuildingImmersiveMetroApps/watch
        // that shows how to build a hosted property editor using an embedded designer
        // shows that you have to do this, the idea being to avoid blend interpreting
        // embedded XAML as the content of the property in the XAML source code
        // instead of just ignoring it, thereby causing Blend to show a drop target
        // adornment for controls with special insert behavior like InputTree.
        // declaring this property as a ContentProperty on the class ensures
        // that Blend will ignore that part of the XAML.
        public string Ignored { get; set; }

        public bool Affected { get => implement.Affected; set => implement.Affected = value; }

        public List<Exception> Failures { get => implement.Failures; }


        #endregion


        #region Agree to help determine "Ready"

        /// <summary>Only called when this SmartImage is in the UiEmbed'ed part of an InputCard. Supports responding to CTWays.AreWeReady/AreWeReadyAlert</summary>
        public bool IAmDirty(IHandle han)
        {
            // Dirty while the freshly computed image differs from the Source value the shadow
            // holds for this handle, for example before the binding has copied a new ImgSrc into
            // Source.
            ImageSource exj_ret = pull_imagesource.Get((IMarkDirty)han);
            ImageSource ovr_ret = general_dependencies.GetValue<ImageSource>(han, System.Windows.Controls.Image.SourceProperty);
            if (ovr_ret != exj_ret) return true;
            return false;
        }

        /// <summary>Only called when this SmartImage is in the UiEmbed'ed part of an InputCard. Supports diagnostics.</summary>
        public string WhyNotReady()
        {
            // The checks run in order: first a computation still pending, then a Source value that
            // has not caught up with the computed image.
            ImageSource exj_ret = pull_imagesource.Current;
            if (pull_imagesource.Dirty) return "Image computation in progress";
            ImageSource ovr_ret = general_dependencies.GetValue<ImageSource>(null, System.Windows.Controls.Image.SourceProperty);
            if (ovr_ret != exj_ret) return "Image source property not yet updated";
            return "Don't know why this control isn't ready.";
        }
        #endregion


        #region IOutputExpressor Members

        /// <summary>
        /// Implementatin of S.IOutputExpressor.HowReady. See AutoOutputExpressor.
        /// </summary>
        public uint HowReady(Action onstatuschanged, out uint notready)
        { return implement.HowReady(onstatuschanged, out notready); }

        /// <summary>
        /// Implementatin of S.IOutputExpressor.NowReady. See AutoOutputExpressor.
        /// </summary>
        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        { return implement.NowReady(onstatuschanged, out notready); }

        public void Ask(IInterrogationResult r) { implement.Ask(r); }
        #endregion

        #region And handle PropertyChanged completely explicitly

        /// <summary>
        /// Listeners are kept by CT.PropertyChanges.EventManager rather than in a field, and _Raise
        /// fires through the same manager.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { CT.PropertyChanges.EventManager.AddListener(this, value); }
            remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        internal void _Raise(string s) { CT.PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(s)); }

        #endregion


        #region UriSource as a dependency property

        public string UriSource { get { return this.GetValue(UriSourceProperty) as string; } set { this.SetValue(UriSourceProperty, value); } }

        /// <summary>
        /// compute_sourceuri uses this value first and falls back to the script result only when it
        /// is null or empty.
        /// </summary>
        public static readonly DependencyProperty UriSourceProperty =
                DependencyProperty.Register("UriSource", typeof(string), typeof(SmartImage),
                    new PropertyMetadata(null, DependencyShadow.Shadow));

        public string Script { get { return implement.Script; } set { implement.Script = value; } }
        
        [DevProperty(MultiLine = true)]
        public string ScriptUsed { get => implement.ScriptUsed; set => implement.ScriptUsed = value; }

        [DevProperty(MultiLine = true, ReadOnly = true)]
        public XElement MyOpinion { get => implement.MyOpinion; }

        public bool ConcealMe => implement.ConcealMe;

        [DevProperty(MultiLine = true)]
        public string Concealer { get => implement.Concealer; set => implement.Concealer = value; }

        #endregion

        #region Uri

        // Uri and image source getters are only called by the main thread.
        PullProperty<Uri> pull_sourceuri = new PullProperty<Uri>();

        /// <summary>
        /// Returns null with no error for blank text, for text containing
        /// Output.questionable_context, or for a script result still indeterminate for the handle.
        /// Text that fails to parse stores its exception in implement.myex.
        /// </summary>
        private Uri compute_sourceuri(IMarkDirty m)
        {
            string rawuristr = general_dependencies.GetValue<string>(m, UriSourceProperty);
            if (String.IsNullOrEmpty(rawuristr))
            {
                Handle h = MarkDirty.GetHandle(m);
                rawuristr = implement.pull_scriptresult.Get(h);
                if (h != null && h.Indeterminate) return null;
            }
            if (String.IsNullOrWhiteSpace(rawuristr)) return null;
            if (rawuristr.Contains(Output.questionable_context)) return null;

            // RelativeOrAbsolute lets relative text yield a Uri instead of throwing.
            try { Uri rawuri = new Uri(rawuristr, UriKind.RelativeOrAbsolute); return rawuri; }
            catch (Exception e) { implement.myex = e; return null; }
        }

        private void CheckSourceUri() { _Raise("Uri"); }

        [DevProperty(ReadOnly = true)]
        public Uri Uri { get { return pull_sourceuri.Get(null); } }

        #endregion


        #region Tool Tip

        public void CheckToolTipData() { _Raise("ToolTipData"); }

        PullField<string> pullf_tt = new PullField<string>();

        public string ToolTipData { get { return pullf_tt .Get(null); } set { pullf_tt.Set(value); } }

        #endregion


        #region The image

        /// <summary>
        /// Fallback images: redbytes after general errors and pinkbytes after a WebException;
        /// ProcessMyBytes recognises them by reference.
        /// </summary>
        static byte[] redbytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABQAAAALCAIAAADwazoUAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAAEnQAABJ0Ad5mH3gAAAAYSURBVChTY3gro0I2GtVMIhrVTBKSUQEAw6ICvI0/kNIAAAAASUVORK5CYII=");

        static byte[] pinkbytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAwAAAAMCAIAAADZF8uwAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAAEnQAABJ0Ad5mH3gAAAAVSURBVChTY/i/7iRBNKpoECpadxIAgVlicIbn4nMAAAAASUVORK5CYII=");

        /// <summary>
        /// Bytes held for one Uri. compute_imagesource reuses them whenever the requested Uri
        /// equals mybytesurl, which is how fetched data and error fallbacks reach the image.
        /// </summary>
        Uri mybytesurl = null;
        byte[] mybytes = null;
        PullProperty<ImageSource> pull_imagesource = new PullProperty<ImageSource>();

        /// <summary>
        /// Puts the URL and message in the tooltip and binds the fallback bytes to u; only non-web
        /// errors are kept in implement.myex.
        /// </summary>
        private void HandleException(Uri u, Exception ex)
        {
                ToolTipData = "URL: " + u + "\r\nERROR: " + ex.Message;
                var wex = ex as System.Net.WebException;
                if (wex == null)
                {
                    implement.myex = ex;
                    mybytesurl = u;
                    mybytes = redbytes;
                }
                else
                {
                    mybytesurl = u;
                    mybytes = pinkbytes;
                }
        }

        /// <summary>
        /// Resolution order: no Uri gives null; then bytes already held; then a data: URI decoded
        /// inline; then a non-http scheme fails; otherwise an HTTP fetch starts and the result is
        /// indeterminate.
        /// </summary>
        private ImageSource compute_imagesource(IMarkDirty m)
        {
            Uri u = pull_sourceuri.Get(m);
            if (u == null) return null;

            // After a fetch or a failure marks the pull dirty, the rerun lands here instead of
            // fetching again.
            if (u == mybytesurl) return ProcessMyBytes();

            if (UriHelper.SafeScheme(u) == "data")
            {
                string datapart;
                string content_type = null;
                string content_charset = null;
                bool base64encoded = false;

                // Only the first colon splits, so "data:image/png;base64,XYZ" leaves
                // "image/png;base64,XYZ"; the first comma then separates the header from the
                // payload.
                datapart = u.ToString().Split(new char[] { ':' }, 2)[1];
                // data:[<mime-type>][;charset=<charset>][;base64],<data>

                string[] x = datapart.Split(new char[] { ',' }, 2);
                try
                {
                    if (x.Length > 1)
                    {
                        datapart = x[1];
                        var dparts = x[0].Split(new char[] { ';' }).ToList();
                        // Header parts are read left to right: "base64" ends the scan, a first
                        // "charset=" part sets the charset, the first other part becomes the type,
                        // and any further part throws. "image/png;base64" sets the type and then
                        // base64, while "a;b" throws on b. A header with no comma skips this loop,
                        // and the whole text is percent-decoded.
                        do
                        {
                            if (dparts.First() == "base64") { base64encoded = true; break; }
                            else if (content_charset == null && dparts.First().StartsWith("charset="))
                            { content_charset = dparts.First().Substring(8); dparts.RemoveAt(0); }
                            else if (content_type == null) { content_type = dparts.First(); dparts.RemoveAt(0); }
                            else throw new Exception("Invalid 'data:' schema format: unexpected component '" + dparts.First() + "'");
                        }
                        while (dparts.Count > 0);
                    }
                    mybytesurl = u;
                    if (base64encoded) mybytes = Convert.FromBase64String(datapart);
                    else mybytes = PercentDecodeBytes(datapart);
                }
                catch (Exception e) { HandleException(u, e); }
                return ProcessMyBytes();
            }

            if (!UriHelper.IsHttpUri(u))
            {
                HandleException(u, new Exception("Invalid scheme in URL: " + UriHelper.SafeScheme(u) + ". Must be http, https, or data"));
                return ProcessMyBytes();
            }

            WebManager getimage = new WebManager("Fetching " + u.ToString());
            getimage.Url = u.ToString();
            getimage.RetryCount = 1;
            getimage.CacheLevel = System.Net.Cache.RequestCacheLevel.Default;

            // Both callbacks run after this method returns. Each stores bytes for u and marks
            // pull_imagesource dirty, so the next computation returns them through the mybytesurl
            // check.
            getimage.OnError = (Exception exx) =>
            {
                HandleException(u, exx);
                pull_imagesource.SetDirty();
            };

            getimage.FetchBytes((byte[] bray) =>
            {
                mybytesurl = u;
                mybytes = bray;
                pull_imagesource.SetDirty();
            });

            // While the fetch is pending, null is returned marked indeterminate through m.Indet.
            return m.Indet((ImageSource)null);
        } // ComputeImageSource


        /// <summary>
        /// Turns %XX escapes into raw bytes and other text into its UTF-8 bytes.
        /// </summary>
        private static byte[] PercentDecodeBytes(string s)
        {
            var outb = new List<byte>();
            var run = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                // A '%' needs two hex digits after it; otherwise it is copied as text. Example:
                // "a%41%G1" gives 0x61, 0x41 and then the UTF-8 bytes of "%G1".
                if (s[i] == '%' && i + 2 < s.Length && System.Uri.IsHexDigit(s[i + 1]) && System.Uri.IsHexDigit(s[i + 2]))
                {
                    if (run.Length > 0) { outb.AddRange(Encoding.UTF8.GetBytes(run.ToString())); run.Clear(); }
                    outb.Add((byte)(System.Uri.FromHex(s[i + 1]) * 16 + System.Uri.FromHex(s[i + 2])));
                    i += 2;
                }
                else run.Append(s[i]);
            }
            if (run.Length > 0) outb.AddRange(Encoding.UTF8.GetBytes(run.ToString()));
            return outb.ToArray();
        }

        /// <summary>
        /// The data is first checked with System.Drawing.Image.FromStream and then turned into a
        /// BitmapImage. On failure, HandleException swaps in a fallback and the method calls itself
        /// once more. Because the fallback counts as bad, a second failure records a chained error
        /// in implement.myex and returns null instead of recursing again.
        /// </summary>
        private ImageSource ProcessMyBytes() 
        {
            if (mybytes == null) return null;
            bool bad = (mybytes == redbytes || mybytes == pinkbytes);
            Exception ex = null;

            try
            {
                using (System.IO.MemoryStream xmstream = new System.IO.MemoryStream(mybytes))
                using (var xb = System.Drawing.Image.FromStream(xmstream, true, true))
                { }
            }
            catch (Exception e) { ex = new Exception("ERROR processing the data stream indicated by the URL", e); }

            if (ex == null)
            {
                try
                {
                    using (System.IO.MemoryStream mstream = new System.IO.MemoryStream(mybytes))
                    {

                        var ret = mysynch.Get(() =>
                        {
                            System.Windows.Media.Imaging.BitmapImage r = new System.Windows.Media.Imaging.BitmapImage();
                            r.BeginInit();
                            // OnLoad reads the whole stream during EndInit, so disposing the
                            // MemoryStream afterwards leaves the image usable.
                            r.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            r.StreamSource = mstream;
                            r.EndInit();
                            return r;
                        });
                        return ret;
                    }
                } catch(Exception e) { ex = e;  }
            }

            if (bad)
            {
                // When implement.myex already holds an error, the new failure wraps it so that
                // both remain visible.
                if (implement.myex != null) implement.myex = new Exception("ERROR while attempting to render an error mode: " + ex.Message, implement.myex);
                else implement.myex = new Exception("ERROR while attempting to render an error mode", ex);
                return null;
            }

            HandleException(mybytesurl, ex);
            return ProcessMyBytes();
        }

        public ImageSource ImgSrc { get { return pull_imagesource.Get(null); } }

        private void CheckImageSource() { _Raise("ImgSrc"); }

        #endregion

        /// <summary>
        /// Wires each pull's generator and its main-thread notifier; the notifiers raise
        /// ToolTipData, ImgSrc and Uri, and the constructor binds the first two of these.
        /// </summary>
        private void Pulls()
        {
            pullf_tt.MainThreadNotify = CheckToolTipData;

            pull_imagesource.generate = compute_imagesource;
            pull_imagesource.MainThreadNotify = CheckImageSource;
            pull_imagesource.owner = this;

            pull_sourceuri.generate = compute_sourceuri;
            pull_sourceuri.MainThreadNotify = CheckSourceUri;
            pull_sourceuri.owner = this;
        }

        /// <summary>
        /// Every dependency property change is forwarded to the shadow, which has UriSource and
        /// Source registered.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            general_dependencies.RegisteredDepChange(e);
        }


        public DependencyShadow general_dependencies { get; private set; }

        public void RaisePropertyChanged(string propertyname)
        {
            _Raise(propertyname);
        }

        public object Pull(IMarkDirty m, string nam)
        {
            return implement.Pull(m, nam);
        }

        public XElement ZDataResult { get { return null; } }

        bool datacap = false;
        [DevProperty(IsBoolean = true)]
        public bool DataCapture { get => datacap; set { if (value == datacap) return; datacap = value; _Raise("DataCapture"); CTDevSupport.OnDevelopmentAction(this, "DataCapture", datacap); } }
        /// <summary>
        /// A concealed control captures nothing; otherwise the script result is returned, read
        /// through ForceWait.Handle.
        /// </summary>
        public string CaptureText { get { if (implement.pull_concealme.Get(ForceWait.Handle)) return null; else return implement.pull_scriptresult.Get(ForceWait.Handle); } }
        public int AcquireTabIndex(IMarkDirty m) { return 0; }
        bool ICaptureText.IsVisible => IsVisible;

        public bool CanSimulate => true;
        public DependencyProperty FontSizeProperty => FontLess.FontSizeProperty;
        public DependencyProperty FontWeightProperty => FontLess.FontWeightProperty;
        object ICTDesignable.DataContext => DataContext;


        public SmartImage()
        {
            // The shadow, OutputBase and the pull wiring are all set up before the bindings, which
            // read ImgSrc, ConcealMe and ToolTipData, and compute_sourceuri depends on them.
            mysynch = EnhancedSyncContext.Cur();

            DependencyShadow o = general_dependencies = new DependencyShadow(this);
            implement = new OutputBase(this);
            o.Register(UriSourceProperty);
            o.Register(System.Windows.Controls.Image.SourceProperty);

            Pulls();

            this.Initialized += SmartImage_Initialized;

            ContextMenuSetup.InitContextMenu(this);
            CTDevSupport.PrepareDevelopment(this);
            CTDevSupport.PrepareMouseDevelopment(this);

            this.SetBinding(SourceProperty, new System.Windows.Data.Binding("ImgSrc") { Source = this, Mode = System.Windows.Data.BindingMode.OneWay });
            this.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("ConcealMe") { Source = this, Mode = System.Windows.Data.BindingMode.OneWay, Converter=new VisibilityConverter { Invert=true } });

            this.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("ToolTipData") { Source = this, Mode = System.Windows.Data.BindingMode.OneWay });

        }

        private void SmartImage_Initialized(object sender, EventArgs e)
        {
            // Detaches itself so the check runs only once; a data-only form drops the control from
            // its parent.
            this.Initialized -= SmartImage_Initialized;
            if (FormId.GetDataOnly(this))
            {
                this.RemoveFromParent();
            }
        }
    }

    /// <summary> Inputcard text font dependency property, of the sort that may be used Within "Input" UI expressions. </summary>
    public class FontLess : System.Windows.UIElement
    {
        /// <summary>
        /// Registered with UIElement as owner and exposed by SmartImage as its FontSizeProperty and
        /// FontWeightProperty, with defaults of 0.0 and Normal.
        /// </summary>
        public static readonly System.Windows.DependencyProperty FontSizeProperty =
            System.Windows.DependencyProperty.Register("FontSize", typeof(double), typeof(System.Windows.UIElement), new PropertyMetadata(0.0));

        public static readonly System.Windows.DependencyProperty FontWeightProperty =
            System.Windows.DependencyProperty.Register("FontWeight", typeof(System.Windows.FontWeight), typeof(System.Windows.UIElement),
            new PropertyMetadata(System.Windows.FontWeights.Normal));
    }
}

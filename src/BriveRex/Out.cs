using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

using System.Xml.Linq;

using CT;

namespace BriveRex
{
    /// <summary>
    /// XAML child content goes to Ignored, whose setter discards it, so the displayed inlines come
    /// only from the pulled text in GetInlines.
    /// </summary>
    [ContentProperty("Ignored")]
    public class Out : TextBlock, IOutputExpressor, IDependencyShadow, INotifyPropertyChanged, IRaisePropertyChanged, IInterrogateReady, ICTDesignable, IPullContext, ICaptureText, IContextBound
    {

        #region Named Property for Help
        /// <summary>
        /// Called through namemonitor whenever a bound instance's Name changes. Anything other than
        /// an Out is ignored.
        /// </summary>
        private static void OnNameChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Out o = d as Out;
            if (o == null) return;
            o.NameCh(o, new EventArgs());
        }
        /// <summary>
        /// Listens to changes in NameProperty.  This DependencyProperty is monitored and a PropertyChange is generated so that everything else in this can use a standard dependency.
        /// </summary>
        public static readonly DependencyPropertyMonitor namemonitor = DependencyPropertyMonitor.FromProperty(TextBlock.NameProperty, OnNameChange);
        #endregion

        /// <summary>
        /// Order matters here. mysynch and implement must exist before the Background binding uses
        /// implement as its source. Pulls must set the generator before the first GetInlines call
        /// pulls through it.
        /// </summary>
        public Out()
        {
            mysynch = EnhancedSyncContext.Cur();
            general_dependencies = new DependencyShadow(this);
            implement = new OutputBase(this);

            //General setup stuff.
            namemonitor.Bind(this);
            SetBinding(TextBlock.BackgroundProperty, new Binding("NormalBrush") { Source = implement, Mode = BindingMode.OneWay });

            Pulls();
            //No Merges for Out

            //Context menu to every control
            ContextMenuSetup.InitContextMenu(this);
            CTDev.CTDevSupport.PrepareDevelopment(this);
            CTDev.CTDevSupport.PrepareMouseDevelopment(this);
            // Every layout pass fires lateready. Handles added in IAmDirty are then told to
            // re-check once the control has been laid out again.
            LayoutUpdated += Out_LayoutUpdated;

            // This is the first build of the inlines. If the pull is indeterminate, the handle
            // callbacks retry later through SchedInlines.
            GetInlines();
        }

        private void Out_LayoutUpdated(object sender, EventArgs e)
        {
            FireLate();
        }

        /// <summary>
        /// Some explanation of Name.  Inherited from FrameworkElement.  It's a public read-write property and it's 
        /// defective.  When you write to it I need to know it changes because there are some bindings with it.  It 
        /// doesn't give me any tools for detecting writes so I can't know... unless I use this to catch writes and
        /// send them off to general_dependencies.
        /// 
        /// This might be useful elsewhere.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="e"></param>
        private void NameCh(object obj, EventArgs e)
        {
            String now = Name;
            // The real old value isn't available here, so "before" is made to always differ from
            // "now". A null Name gets a non-null placeholder, and any other Name gets null.
            // DepChange therefore always sees a change.
            String before = (null == now) ? "somethingelse" : null;
            general_dependencies.DepChange(this, new DependencyPropertyChangedEventArgs(NameProperty, before, now));
        }

        public EnhancedSyncContext mysynch { get; private set; }

        #region Display and Span management

        PullListProperty<Inline> pull_inlines = new PullListProperty<Inline>();
        OneShotEvent lateready = new OneShotEvent();
        
        private void SchedInlines()
        {
            // Changes are coalesced: each notification queues another GetInlines after a delay of
            // 300 instead of rebuilding at once.
            mysynch.DispatchDelayed(GetInlines, 300);
        }

        /// <summary>
        /// Read the Span, make its Inlines the inlines of this TextBlock
        /// </summary>
        /// <returns></returns>
        private void GetInlines()
        {
            // All change paths on this handle, including FastChanged, lead to a delayed rebuild
            // rather than an immediate one.
            Handle h = new Handle(SchedInlines,SchedInlines) { FastChanged = SchedInlines };
            List<Inline> inlines = pull_inlines.Get(h).ToList();
            // While the value is indeterminate, the current inlines stay on screen unchanged.
            if (h.Indeterminate)
                return;

            // The inlines are replaced wholesale, never merged with the previous set.
            Inlines.Clear();
            Inlines.AddRange(inlines);
            // Queued rather than called directly, so readiness fires after the new inlines have
            // been applied.
            mysynch.RunAsync(FireLate);
        }

        private void FireLate()
        {
            lateready.Fire();
        }

        /// <summary>
        /// Copies one Measurable's layout choices onto a Run. A missing size, family or colour is
        /// bound to the outer Span, so the Run follows the control's settings. Bold and italic are
        /// always reset. Underline is only ever added.
        /// </summary>
        private static void ApplyFont(Run sp, TextWrapped.Measurable m, Span top)
        {
            if (m == null)
                return;
            TextWrapped.LayoutSelection lay = m.apply;
            if (lay == null)
                return;
            if (lay.bold)
                sp.FontWeight = FontWeights.Bold;
            else
                sp.FontWeight = FontWeights.Normal;
            if (lay.italic)
                sp.FontStyle = FontStyles.Italic;
            else
                sp.FontStyle = FontStyles.Normal;
            if (lay.underline)
                sp.TextDecorations.Add(System.Windows.TextDecorations.Underline);

            if (lay.fontsize > 0)
                sp.FontSize = lay.fontsize;
            else
                sp.SetBinding(TextElement.FontSizeProperty, new Binding("FontSize") { Source = top });
            if (String.IsNullOrEmpty(lay.fontfamily))
            {
                sp.SetBinding(TextElement.FontFamilyProperty, new Binding("FontFamily") { Source = top });
            }
            else
            {
                // If the family name can't be converted, the Run keeps whatever FontFamily it
                // already has.
                try
                {
                    FontFamilyConverter ffc = new FontFamilyConverter();
                    sp.FontFamily = ffc.ConvertFrom(lay.fontfamily) as FontFamily;
                }
                catch
                {
                }
            }
            if (String.IsNullOrEmpty(lay.fontcolor))
            {
                sp.SetBinding(TextElement.ForegroundProperty, new Binding("Foreground") { Source = top });
            }
            else
            {
                // If the colour can't be converted, the Run keeps its inherited Foreground.
                try
                {
                    BrushConverter bc = new BrushConverter();
                    sp.Foreground = bc.ConvertFrom(lay.fontcolor) as Brush;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Builds one Span per paragraph inside an outer Span. Returns null for null or empty text.
        /// Parse failures still produce a Span, showing plain text instead of markup.
        /// </summary>
        public static Span ExtractSpan(string s, EnhancedSyncContext createcontext)
        {
            List<TextWrapped.PGraph> pgraphs;
            if (string.IsNullOrEmpty(s))
                return null;
            try
            {
                pgraphs = TextWrapped.ParseMarkup(s,null);
            }
            catch (TextWrapped.MarkupException mex)
            {
                // For a markup error, the error message is displayed in place of the text.
                s = mex.Message;
                pgraphs = null;
            }
            catch
            {
                pgraphs = null;
            }
            if (pgraphs == null)
            {
                pgraphs = new List<TextWrapped.PGraph>();
                // The fallback splits on "\r\n" first and then on a lone '\r' or '\n'. For
                // example, "a\r\nb\nc" gives three paragraphs, "a", "b" and "c", with no empty one
                // between a and b.
                foreach (string s2 in s.Split(new[] { "\r\n" }, StringSplitOptions.None).SelectMany((string j) => j.Split(new[] { '\r', '\n' })).ToList())
                {
                    TextWrapped.PGraph add = new TextWrapped.PGraph();
                    add.Add(new TextWrapped.Measurable() { parcel = s2 });
                    pgraphs.Add(add);
                }
            }
            // Parsing can yield no paragraphs at all; the result is then an empty Span, not null.
            if (!pgraphs.Any())
                return createcontext.Get(() => new Span());

            // WPF elements can only be used on the thread that created them, so the whole tree is
            // built inside createcontext.Get.
            return createcontext.Get(() => {
                Span sp = new Span();
                TextWrapped.PGraph last = pgraphs.Last();
                foreach (TextWrapped.PGraph p in pgraphs)
                {
                    Span sp2 = new Span();
                    foreach (TextWrapped.IPgraphItem item in p)
                    {
                        TextWrapped.Actor actor = item as TextWrapped.Actor;
                        if (actor != null)
                        {
                            Hyperlink hyper = new Hyperlink();
                            foreach (TextWrapped.Measurable m in actor)
                            {
                                Run phrase = new Run(m.parcel);
                                ApplyFont(phrase, m, sp);
                                hyper.Inlines.Add(phrase);
                            }
                            // An actor without a value gets no NavigateUri and no navigation
                            // handler. It still shows as a link with a hand cursor.
                            if (!string.IsNullOrEmpty(actor.value))
                            {
                                // Actors that are neither Email nor Phone are treated as web
                                // addresses.
                                string navstart = "http://";
                                if (actor.type == TextWrapped.Actor.ActorType.Email)
                                {
                                    navstart = "mailto:";
                                }
                                else if (actor.type == TextWrapped.Actor.ActorType.Phone)
                                {
                                    navstart = "tel:";
                                }
                                hyper.NavigateUri = new Uri(navstart + actor.value);
                                hyper.RequestNavigate += actor.React;
                            }
                            hyper.Cursor = Cursors.Hand;
                            // Hover handlers are attached only when the actor carries a colour.
                            if (!string.IsNullOrEmpty(actor.color))
                            {
                                hyper.MouseEnter += actor.Enter;
                                hyper.MouseLeave += actor.Leave;
                            }
                            sp2.Inlines.Add(hyper);
                            continue;
                        }
                        TextWrapped.Measurable m2;
                        // Items that are neither Actor nor Measurable are dropped.
                        if ((m2 = (item as TextWrapped.Measurable)) == null)
                        {
                            continue;
                        }
                        Run phrase2 = new Run(m2.parcel);
                        ApplyFont(phrase2, m2, sp);
                        sp2.Inlines.Add(phrase2);
                    }
                    // Paragraphs are separated by line breaks, with none after the last one.
                    if (!(p == last))
                    {
                        sp2.Inlines.Add(new LineBreak());
                    }
                    sp.Inlines.Add(sp2);
                }
                return sp;
            });
        }

        /// <summary>
        /// Returns null when the final text is empty. When dev display is on, the markup is not
        /// parsed and the raw text appears as a single Run.
        /// </summary>
        IEnumerable<Inline> compute_inlines(IMarkDirty m)
        {
            string str = implement.pull_finaltext.Get(m);
            if (String.IsNullOrEmpty(str))
                return null;

            List<Inline> ret = new List<Inline>();
            Span got = null;
            if (!implement.pull_devdisplay.Get(m))
                got = ExtractSpan(str,mysynch);
            if (null == got)
                ret.Add(mysynch.Get(() => new Run(str)));
            else
                ret.Add(got);

            return ret;
        }
        void Pulls()
        {
            pull_inlines.generate = compute_inlines;
            pull_inlines.owner = this;
        }
        #endregion

        #region IOutputExpressor

        protected OutputBase implement;

        /// <summary>
        /// Whether this Out should show up or be concealed.
        /// </summary>
        public bool Affected { get { return implement.Affected; } set { implement.Affected = value; } }

        /// <summary>
        /// Content for output
        /// </summary>
        public string Script { get { return implement.Script; } set { implement.Script = value; } }

        /// <summary>
        /// CTDev support
        /// </summary>
        [CTDev.DevProperty(MultiLine = true)]
        public string ScriptUsed { get { return implement.ScriptUsed; } set { implement.ScriptUsed = value; } }

        /// <summary>
        /// A collected report for Documentation
        /// </summary>
        [CTDev.DevProperty(MultiLine = true, ReadOnly = true)]
        public XElement MyOpinion { get { return implement.MyOpinion; } }

        /// <summary>
        /// True if this output should be concealed.
        /// </summary>
        public bool ConcealMe { get { return implement.ConcealMe; } }

        /// <summary>
        /// CTDev Help
        /// </summary>
        [CTDev.DevProperty(MultiLine = true)]
        public string Concealer { get { return implement.Concealer; } set { implement.Concealer = value; } }
        #endregion
        #region Post Layout Readiness
        //Post Layout System

        //Measure, Arrange and Render overlay.  

        //This system is required because many things depend on knowing the actual on-page size of certain controls that can only be known after
        //they are Arranged.  But these previously weren't arranged.  So the system that determines when control inspection can take place
        //(ready to be used) was useless.  It could never tell when this condition was true.   This is the implementation of an external version
        //of Arrange so that controls can know when they are on the page - to a point.
        //
        //In a more modern version of WPF, the framework itself has a full set of virtual Measure, Arrange and Render methods, yet in .Net 4.5 the
        //means to manage this properly didn't exist.

        public bool IAmDirty(IHandle a)
        {
            // Cancels any SelfLayout queued by an earlier check before readiness is evaluated
            // again.
            TrackedJob.UnschedBackground(SelfLayout);
            // The pull also registers the handle a as a dependent of the inline computation.
            List<Inline> inlines = pull_inlines.Get(a).ToList();
            if (pull_inlines.Dirty)
                return true;
            // Handle a will be notified on the next layout pass or the next inline rebuild.
            lateready.Add(a);
            if (TrackedJob.IsPendingOrRunning(GetInlines))
                return true;
            if (IsArrangeValid)
                return false;
            // Layout is forced only when the arrange is still invalid. Until then the control
            // reports itself as not ready.
            mysynch.DispatchDelayed(SelfLayout,500);
            return !IsArrangeValid;
        }
        #region Force Layout
        /// <summary>
        ///  This actually arranges.  Never should conflict with the render thread. 
        ///  However, it may cause some kind of thread switch, possibly the main thread.
        ///  Because of that there is an unavoidable window between when the arrangement is issued
        ///  and when one can assume the arrange has happened.
        /// </summary>
        private void SelfLayout()
        {
            // Outside printing this does nothing, and normal WPF layout is relied on.
            if (general_dependencies.GetValue<bool>(null, FormId.IsPrintingProperty))
            {
                this.ForceLayout();
                return;
            }
        }
        #endregion
        /// <summary>
        /// Checks the same conditions, in the same order, as IAmDirty.
        /// </summary>
        public string WhyNotReady()
        {
            if (pull_inlines.Dirty)
                return "Inline calculation is dirty";
            if (TrackedJob.IsPendingOrRunning(GetInlines))
                return "GetInlines method still scheduled to run or is running";
            if (!IsArrangeValid)
                return "IsArrangeValid returned false";
            return "Don't know why this control isn't ready";
        }
        #endregion
        #region IRaiseProperty Changed

        public DependencyShadow general_dependencies { get;  set; }


        /// <summary>
        /// Listeners are held by PropertyChanges.EventManager, not by a field on this control.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChanges.EventManager.AddListener(this, value);
            }

            remove
            {
                PropertyChanges.EventManager.RemoveListener(this,value);
            }
        }

        internal void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        public void RaisePropertyChanged(string propertyname)
        {
            _Raise(propertyname);
        }
        #endregion
        #region How Ready


        public uint HowReady(Action onstatuschanged, out uint notready)
        {
            return implement.HowReady(onstatuschanged, out notready);
        }
        public uint NowReady(Action<string> onstatuschanged, out uint notready)
        {
            return implement.NowReady(onstatuschanged, out notready);
        }
        public void Ask(IInterrogationResult r)
        {
            implement.Ask(r);
        }

        public List<Exception> Failures { get { return implement.Failures; } }

        /// <summary>
        /// Global Value assigned.
        /// </summary>
        [Category("Design")]
        [CTDev.DevProperty(EditorType = typeof(GlobalEditor))]
        public int Global { get { return implement.Global; } set { implement.Global = value; } }

        public bool IsDying { get; set; }
        #endregion


        #region Dummy Properties

        /// <summary>
        /// Force TextBox to see contents as inlines and ignore the Text
        /// </summary>
        public string Ignored { get { return null; } set { } }


        public XElement ZDataResult { get { return null; } }

        /// <summary>
        /// When false, this Out does not report its value to CTData
        /// </summary>
        /// 
        private bool datacap = true;
        [CTDev.DevProperty(IsBoolean = true)]
        public bool DataCapture
        {
            get { return datacap; }
            set
            {
                // Assigning the current value raises no notification and no development action.
                if (value == datacap) return;
                datacap = value;
                _Raise("DataCapture");
                CTDev.CTDevSupport.OnDevelopmentAction(this, "DataCapture", datacap);
            }
        }
        #endregion
        Object ICTDesignable.DataContext => DataContext;
        #region Active Pulls
        /// <summary>
        /// Always 0, whatever the handle.
        /// </summary>
        public int AcquireTabIndex(IMarkDirty m)
        {
            return 0;
        }

        public string CaptureText => implement.CaptureText;

        bool ICaptureText.IsVisible => IsVisible;
        #endregion
        #region Simulation
        public bool CanSimulate => true;
        #endregion
        #region Font Support Properties

        public DependencyProperty FontSizeProperty => TextBlock.FontSizeProperty;
        public DependencyProperty FontWeightProperty => TextBlock.FontWeightProperty;
        #endregion
    }
}

/*
 * A button that holds a reference to one stored attachment in its bound data value and lets the
 * user add, view or discard it. A click shows the existing attachment when the committed value is
 * a GUID. Otherwise, unless the control is read-only, it opens a file dialog, hands the file's
 * bytes to an attachment handler obtained from the data provider, and stores the handler's UUID as
 * the committed value once creation finishes. The Filled pull property is derived from that
 * committed value. Its "Filled" notification switches the green paperclip image on over the red
 * one. Delete or Backspace clears the value after the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using CT;
using System.IO;
using System.Windows.Input;

namespace BriveRex
{
    /// <summary>
    /// Change notification goes through PropertyChanges.EventManager rather than a delegate field,
    /// so both the pull machinery and push appendages reach listeners the same way.
    /// </summary>
    public class Attacher : Button, IDataBound, System.ComponentModel.INotifyPropertyChanged, IPullPropertySource, IDependencyShadow, IRaisePropertyChanged
    {
        /// <summary>
        /// Raw compute
        /// </summary>
        internal RawDataBinding rdb;
        /// <summary>
        /// Raw pull call.
        /// </summary>
        public object Pull(IMarkDirty m, string propertyname)
        {
            // The shared extender does the work, given this control, the dirty marker and the
            // property name.
            return IDataBoundExtender.PullImpl(this, m, propertyname);
        }
        /// <summary>
        /// Event raise suitable for push appendages.
        /// </summary>
        public void RaisePropertyChanged(string propertyname)
        {
            _Raise(propertyname);
        }

        #region dependency shadow
        /// <summary>
        /// The one true connection to dependencies
        /// </summary>
        public DependencyShadow general_dependencies { get; private set; }
        #endregion

        #region displacement

        /// <summary>
        /// Read-only view of the Input.Displacement attached value on this control.
        /// </summary>
        [CTDev.DevProperty(ReadOnly = true)]
        public string Displacement { get { return Input.GetDisplacement(this); } }
        #endregion

        #region dialogproperties
        /// <summary>
        /// Copied into the dialog only when non-empty, using the Windows Forms filter syntax, for
        /// example "PDF files|*.pdf".
        /// </summary>
        [CTDev.DevProperty]
        public string Filter { get; set; }

        [CTDev.DevProperty]
        public string DefaultExt { get; set; }
        [CTDev.DevProperty]
        public string Title { get; set; }
        #endregion

        #region click
        /// <summary>
        /// A missing provider or handler stops here. A filled value opens the viewer even when
        /// read-only. Read-only only blocks picking a new file. The committed value changes only
        /// later, in the OnCreated callback.
        /// </summary>
        void My_Click(object sender, RoutedEventArgs e)
        {
            CTDataProviderBase dp = DataContext as CTDataProviderBase;
            if (dp == null) return;
            // The handler comes from running a script on the data provider; anything that is not
            // an IAttachmentHandler counts as failure.
            IAttachmentHandler atta = dp.ExecuteScript(this, "Return(CreateManaged('Attachment'))") as IAttachmentHandler;
            if (atta == null)
            {
                Message.Show("Unable to set or retrieve attachments");
                return;
            }
            if( Filled)
            {
                // The stored UUID selects which attachment the handler shows.
                atta.UUID = rdb.CommittedValue;
                atta.Show();
                return;
            }
            if (IsReadOnly) return;
            string fname = null;
            string ext = null;
            byte[] data = null;
            // The dialog is disposed at the end of the block, so the name, extension and bytes are
            // copied into locals first.
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                // Prepare
                ofd.CheckFileExists = ofd.CheckPathExists = true;
                ofd.Multiselect = false;
                ofd.SupportMultiDottedExtensions = true;
                // Copy in settings
                if (!String.IsNullOrEmpty(DefaultExt))
                {
                    ofd.DefaultExt = DefaultExt;
                }
                if (!String.IsNullOrEmpty(Filter))
                {
                    ofd.Filter = Filter;
                }

                if (!String.IsNullOrEmpty(Title))
                {
                    ofd.Title = Title;
                }
                // Cancel or any result other than OK leaves the committed value untouched.
                if(ofd.SafeShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                // This one's good!
                string path = ofd.FileName;
                // For "C:\docs\report.v2.pdf" the extension is ".pdf" (dot included) and the
                // description is "report.v2".
                ext = System.IO.Path.GetExtension(path);
                fname = System.IO.Path.GetFileNameWithoutExtension(path);
                // The whole file is read into memory and passed to the handler as one array.
                data = System.IO.File.ReadAllBytes(path);
            }
            atta.Data = data;
            atta.FileDesc = fname;
            atta.FileExt = ext;
            // Subscribed before CreateAsync so completion cannot be missed. On error only a
            // message appears. On success the UUID becomes the committed value, which makes Filled
            // true.
            atta.OnCreated += (xx, yy) =>
                {
                    if (atta.Error != null) Message.Show(atta.Error.Message);
                    else rdb.CommittedValue = atta.UUID;
                };
            atta.CreateAsync();
        }
        #endregion

        #region datapath
        [CTDev.DevProperty]
        public string DataPath
        {
            get { return Input.GetDataPath(this); }
            set { Input.SetDataPath(this, value); }
        }
        #endregion


        #region propertychanged
        /// <summary>
        /// EventHandler for listeners of the notification event.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        /// <summary>
        /// Fire the property notification event.
        /// </summary>
        /// <param name="s">The name of the property that changed.</param>

        internal void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(s));
        }
        #endregion

        #region on property changed
        /// <summary>
        /// Only the Turtle and TurtleMax attached properties trigger a reaction here; all others
        /// just go to the base handler.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == Input.TurtleProperty || e.Property == Input.TurtleMaxProperty)
            {
                ReactTurtle();
                return;
            }
        }
        #endregion

        #region knowledge of Physms

        /// <summary>
        /// List of physms associated with this control.
        /// </summary>
        public List<string> Physms
        {
            get { return rdb.physm; }
        }
        #endregion

        #region filled property
        /// <summary>
        /// The pull of filled computation.
        /// </summary>
        private bool compute_filled(IMarkDirty m)
        {
            // Guards against calls before the constructor has created rdb.
            if( rdb == null) return false;
            string x = rdb.pullf_committed.Get(m);
            if (String.IsNullOrEmpty(x))
                return false;
            // The committed value counts as filled only when it parses as a GUID; any other
            // non-empty text gives false.
            Guid? gg = x.ToGuid(true);
            return gg.HasValue;
        }

        /// <summary>
        /// Raise?
        /// </summary>
        private void CheckFilled()
        {
            // Runs as the pull property's main-thread notification, so the Filled binding on the
            // green image re-reads the value.
            _Raise("Filled");
        }

        /// <summary>
        /// Indicate whether there is an attachment when asked.
        /// </summary>
        public bool Filled { get { return pull_filled.Get(); } }

        /// <summary>
        /// Raw committed value pull source code.
        /// </summary>
        private void Pulls()
        {
            // compute_filled computes the value and CheckFilled announces changes. Both must be
            // set before Filled is first read.
            pull_filled.generate = compute_filled;
            pull_filled.MainThreadNotify = CheckFilled;
        }

        /// <summary>
        /// Property for committed value.
        /// </summary>
        private PullProperty<bool> pull_filled = new PullProperty<bool>();
        #endregion

        #region failures
        /// <summary>
        /// Private store for failures
        /// </summary>
        private List<Exception> fail = new List<Exception>();
        #endregion
        #region constructor
        public Attacher()
        {
            // Changes to DataContext, Displacement and DataPath are registered with the shadow so
            // dependent pulls can be invalidated.
            DependencyShadow dd = general_dependencies = new DependencyShadow(this);
            dd.Register(DataContextProperty);
            dd.Register(Input.DisplacementProperty);
            dd.Register(Input.DataPathProperty);
            DataContextChanged += dd.DepChange2;
            Grid main = new Grid();
            Content = main;
            // Both images share one grid cell. The green one, added later, sits on top and covers
            // the red one whenever it is visible.
            Image im1 = new Image() { Source = ImageLoader.Get("MelneFen;paperclipred.png") };
            im1.ToolTip = "Click here to add an attachment.";
            main.Children.Add(im1);
            Image im2 = new Image() { Source = ImageLoader.Get("MelneFen;paperclipgreen.png") };
            im2.ToolTip = "View attachment";
            main.Children.Add(im2);
            Padding = new Thickness(0);
            BorderThickness = new Thickness(0);
            MinHeight = MinWidth = 10;
            Click += My_Click;
            Loaded += ContextMenuSetup.Init;
            // rdb must exist before anything reads Filled, since compute_filled reads its
            // committed pull.
            rdb = new RawDataBinding(this);
            Pulls();
            PreviewKeyDown += Box_PreviewKeyDown;
            Loaded += Box_Loaded;
            // Filled is converted to a Visibility, and the image stays collapsed when the binding
            // cannot resolve.
            im2.SetBinding(Image.VisibilityProperty, new Binding("Filled")
            {
                Source = this,
                Mode = BindingMode.OneWay,
                Converter = new VisibilityConverter(),
                FallbackValue = Visibility.Collapsed
            });
            CTDev.CTDevSupport.PrepareDevelopment(this);
            Tip.InitTip(this);
        }

        /// <summary>
        /// Attached Turtle values may be set before load; this applies them once the control is in
        /// the tree.
        /// </summary>
        void Box_Loaded(object sender, RoutedEventArgs e)
        {
            ReactTurtle();
        }

        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            base.OnToolTipOpening(e);
            Tip.Generic_ToolTipOpening(this, e);
        }

        void Box_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return is marked handled and moves focus on, so it does not activate the button.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
            if (e.Key == Key.Delete || e.Key == Key.Back)
            {
                // Nothing is discarded when read-only, empty or not confirmed with Yes.
                if (IsReadOnly) return;
                if (!Filled) return;
                if (Message.Show("Permanently discard the attachment?", "CONFIRM", MessageBoxButton.YesNo)
                    != MessageBoxResult.Yes) return;
                // A null committed value makes Filled false, which hides the green image again.
                rdb.CommittedValue = null;
                return;
            }
        }
        void ReactTurtle()
        {
            // Only applies styling when Turtle is on; turning it off does not undo the background
            // or size limits.
            if (!Input.GetTurtle(this)) return;
            Background = Output.MTBrush( 255, 196, 196, 196);
            Size? ss = Input.GetTurtleMax(this);
            if (ss.HasValue)
            {
                // TurtleMax, when present, caps both dimensions.
                MaxWidth = ss.Value.Width;
                MaxHeight = ss.Value.Height;
            }
        }

        #endregion

        #region ivalidatable
        /// <summary>
        /// Exceptions where we got stuff out but it has problems.
        /// </summary>
        public List<Exception> Failures
        {
            get { return fail; }
        }

        /// <summary>
        /// Tell us to put these failures in for preservation.
        /// </summary>
        /// <param name="ex">List of exceptions to keep.</param>
        public void SetFailures(List<Exception> ex)
        {
            // A null list clears the current store. Otherwise the given list itself becomes the
            // store, so later ClearFailures empties the caller's list.
            if (ex == null) ClearFailures();
            else fail = ex;
        }

        /// <summary>
        /// Tell us to forget any failures.
        /// </summary>
        public void ClearFailures()
        {
            fail.Clear();
        }

        #endregion

        #region iinputexpressor
        /// <summary>
        /// Satisfy IInputExpressor. May not be even in use...
        /// </summary>
        public bool CanPlay { get { return false; } }
        /// <summary>
        /// Satisfy IInputExpressor; nobody home to do this until we get a microphone.?
        /// </summary>
        public bool CanRecord { get { return false; } }

        /// <summary>
        /// Datah.  No.
        /// </summary>
        public DataH DataH { get { return null; } set { } }

        /// <summary>
        /// Stored in the Input.InputScript attached property.
        /// </summary>
        [CTDev.DevProperty(MultiLine=true)]
        public string InputScript
        {
            get { return Input.GetInputScript(this); }
            set { Input.SetInputScript(this, value);  }
        }
        #endregion

        #region isinputreadonly
        /// <summary>
        /// Indicate whether entry is possible here or not.
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Ignored.
        /// </summary>
        public int MaxLength { set { } }

        /// <summary>
        /// React to ISymbol
        /// </summary>
        /// <param name="saw"></param>
        public virtual void SeeSymbol(ISymbol saw)
        {
            // Editable only with a symbol that allows editing, has EntryType ' ' and has CharLimit
            // of at least 32. With EntryType ' ' and CharLimit 36 the control is editable; with
            // CharLimit 16 it is read-only.
            if (saw == null) IsReadOnly = true;
            else if (!saw.CanEdit) IsReadOnly = true;
            else if (saw.EntryType != ' ' || saw.CharLimit < 32) IsReadOnly = true;
            else IsReadOnly = false;
        }

        #endregion

        #region explicit

        #region idatabound

        /// <summary>
        /// Explicit members expose the WPF DataContext and Dispatcher through IDataBound.
        /// </summary>
        object IDataBound.DataContext
        {
            get { return this.DataContext; }
        }

        System.Windows.Threading.Dispatcher IDataBound.Dispatcher
        {
            get { return Dispatcher; }
        }

        #endregion
        #endregion
    }
}

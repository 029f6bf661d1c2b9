/*
 * Binds WPF controls to values held by a CTDataProviderBase and adds a few related pieces: a XAML
 * holder for scopes, a button-like grid and menu builders. CTBind attaches to one bindable control
 * and follows its DataContext and DataPath. Rebind turns the data path into an effective binding
 * path, Get reads the value and hands it to the control, and Set writes the user's edits back and
 * then runs the control's input script. Along the way CTBind records which locations were read,
 * for the audit menu, and reports readiness or errors to interrogation callers. DataH collects
 * DHScope children from XAML, PassiveButton runs a script and then a command when pressed, and
 * MenuPrepExtension builds menu items fluently.
 */
using CT;
using CTData;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows.Input;
using CTDev;
using System.Linq;
using System.Windows.Markup;

namespace BriveRex {
    /// <summary>
    /// This class manages ICTBindable objects. This class implements the binding and is attached to the
    /// bindable object it is constructed with.
    /// </summary>
    public class CTBind : IInterrogateReady {

        /// <summary>
        /// Rebinds the object whose data path changed. It then walks up the logical tree, starting
        /// at the parent rather than the object itself, and rebinds only the first VisionGrid
        /// ancestor it finds. The walk stops at the root if there is none.
        /// </summary>
        public static void OnDataPathChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
            var obme = obj as ICTBindable;
            if (obme == null) return;
            obme.Rebind();
            // also rebind any visionGrid party
            var cobj = obj as DependencyObject;
            if (cobj == null) return;
            do {
                cobj = LogicalTreeHelper.GetParent(cobj);
                if (cobj == null) return;
                var vg = cobj as VisionGrid;
                if (vg != null) {
                    vg.Rebind();
                    break;
                }
            } while (true);
        }

        /// <summary>
        /// Hook for showing the journal. When it is null, OnAudit falls back to a message box that
        /// lists the matching records.
        /// </summary>
        public static Action<XElement, string[]> ShowAuditFiltered = null;

        /// <summary>
        /// Defaults to false. It is consulted only when the Audit Trail item is first added to a
        /// menu, and it decides whether a Presets item is added alongside it.
        /// </summary>
        public static Func<Boolean> CanAdmin = () => false;

        #region Members and fundamental setup   

        /// <summary>
        /// The constructed object cast to ICTBindable. When the cast fails, Rebind, Get, Set and
        /// the data-context handler all return without doing anything.
        /// </summary>
        private ICTBindable onme = null;

        /// <summary>
        /// The provider taken from the DataContext at the last Rebind; it is read back through DB.
        /// </summary>
        protected CTDataProviderBase boundto = null;

        /// <summary>
        /// The effective path after forms rewriting and displacement have been applied. A leading
        /// "@" marks a script rather than a storage location.
        /// </summary>
        protected string bindingpath = null;

        /// <summary>
        /// Collapses repeated invalidations into one scheduled Get. Get clears it again when it
        /// starts.
        /// </summary>
        protected bool getrequested = false;

        protected object lastgot = null; // data sent into SetValues

        /// <summary>
        /// Holds the lock state from the last Get, or the state last applied through the Locked
        /// setter.
        /// </summary>
        private bool locked = false;

        /// <summary>
        /// Makes the development background tint apply only once per binding.
        /// </summary>
        private bool showingdev = false;

        /// <summary>
        /// The locations traced by the last non-script Get. Rebind clears it when the binding
        /// changes, and AuditReference chooses from it.
        /// </summary>
        public List<string> physm = new List<string>();

        #region Construction
        /// <summary>
        /// Wires up the element: data-context changes trigger a rebind, a context menu is made sure
        /// to exist (now if the element is loaded, otherwise on its Loaded event), and menu items
        /// are added as the menu opens. An initial Rebind runs when the object is bindable.
        /// </summary>
        public CTBind(Object toob) {
            onme = toob as ICTBindable;
            var element = new FrameworkWhatever(toob);
            element.DataContextChanged += MyDataContextChanged;
            if (element.IsLoaded) {
                // right-clicking against an empty part of the surface won't always do
                if (element.ContextMenu == null) element.ContextMenu = new ContextMenu();
            } else {
                // The menu is created on the first Loaded event, and the handler then unsubscribes
                // itself so later loads do not repeat it.
                element.Loaded += EnsureContextMenu;
            }
            element.ContextMenuOpening += element_ContextMenuOpening;
            // we have a provided context, bind!
            if (onme != null)
                onme.Rebind();
        }

        private void EnsureContextMenu(object obj, RoutedEventArgs args) {
            var element = new FrameworkWhatever(obj);
            if (element.Neither) return;
            element.Loaded -= EnsureContextMenu;
            if (element.ContextMenu == null) element.ContextMenu = new ContextMenu();
        }

        /// <summary>
        /// Builds the menu lazily each time it opens and avoids adding duplicates. The editing
        /// commands are added only if no Cut command is present yet. The Audit Trail item is found
        /// by its header text, and Presets is added only together with it, the first time.
        /// Properties is shown or hidden on every opening, according to IDocSpotExtender.CanAdmin.
        /// </summary>
        private void element_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            var responsesource = sender as FrameworkElement;
            if (responsesource == null) return;
            var cm = responsesource.ContextMenu;
            if (cm == null) return;

            // Editing support for input elements
            if (responsesource is TextBox) {
                if (!(cm.Items.OfType<MenuItem>().Any(m => m.Command == ApplicationCommands.Cut))) {
                    cm.Items.Add(new MenuItem() { Header = "Cut", Command = ApplicationCommands.Cut, InputGestureText = "Ctrl X" });
                    cm.Items.Add(new MenuItem() { Header = "Copy", Command = ApplicationCommands.Copy, InputGestureText = "Ctrl C" });
                    cm.Items.Add(new MenuItem() { Header = "Paste", Command = ApplicationCommands.Paste, InputGestureText = "Ctrl V" });
                    cm.Items.Add(new MenuItem() { Header = "Select All", Command = ApplicationCommands.SelectAll, InputGestureText = "Ctrl A" });
                    cm.Items.Add(new Separator());
                } 
            }
            // Matching is done on header text, so any existing item whose header is "Audit
            // Trail..." is reused, whoever added it.
            var tr = cm.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header.ToString() == "Audit Trail...");
            if (tr == null) {
                tr = new MenuItem() { Header = "Audit Trail..." };
                tr.Click += OnAudit;
                cm.Items.Add(tr);
                if (CanAdmin()) {
                    var prof = new MenuItem() { Header = "Presets..." };
                    prof.Click += OnPresets;
                    cm.Items.Add(prof);
                }
            }
            // Re-evaluated on every opening, because AuditReference depends on the physm list from
            // the latest Get.
            tr.IsEnabled = AuditReference != null; // no point if no audit reference for us
            var prop = cm.Items.OfType<MenuItem>().FirstOrDefault(m => m.Header.ToString().Contains("Properties"));
            bool candev = false;
            // candev starts out false and is passed by reference, so the Properties item is hidden
            // unless the call sets it to true.
            IDocSpotExtender.CanAdmin(ref candev);
            if (!candev) {
                if (prop != null)
                    prop.Visibility = Visibility.Collapsed;
            } else if (prop == null) {
                prop = new MenuItem() { Header = "Properties..." };
                prop.Click += (a, b) => CTDevSupport.ShowPropertyPage(responsesource);
                cm.Items.Add(prop);
            } else prop.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes NotifyInvalid from the old provider so it can no longer schedule Gets on this
        /// binding, then rebinds against the new context.
        /// </summary>
        protected void MyDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (onme == null) return;
            var olddb = e.OldValue as CTDataProviderBase;
            if (olddb != null)
                olddb.RemoveHandlers(new Action[] {
                    NotifyInvalid
                });
            onme.Rebind();
        }

        internal CTDataProviderBase DB { get { return boundto; } }

        // call this if the object this[CTBind] has changed enough that it needs to recompute its path and requery       
        public void Rebind() {
            // Redoes the binding only when the provider or the effective path has changed;
            // otherwise it returns before anything is cleared or read again.
            if (onme == null) return;
            var diffdata = false;
            var oldboundto = boundto;
            var newboundto = onme.DataContext as CTDataProviderBase;
            if (oldboundto != newboundto) {
                boundto = newboundto;
                diffdata = true;
            }
            var temppath = onme.DataPath;
            var displacement = onme.Displacement;
            var path = temppath;
            if (path != null) {
                // For "forms:" paths on a framework element, the remainder is combined with the
                // element's form number, page number and name. The path is replaced by "forms:"
                // plus the result, unless that result is Empty.
                if (path.StartsWith("forms:") && onme is FrameworkElement) {
                    var fe = onme as FrameworkElement;
                    var co = new FormPageOrd(path.Substring(6), FormId.GetFormNumber(fe), FormId.GetPageNumber(fe), fe.Name);
                    if (!co.Empty) // fopath may want to valueshadow
                        path = "forms:" + co;
                }
                if (!string.IsNullOrEmpty(displacement)) {
                    var relative = path.StartsWith("./");
                    // Displacement is put in front of the path. Relative case: "./x" with
                    // displacement "/a/b/" gives "./" + "a/b" + "/x" = "./a/b/x". Absolute case:
                    // "x" with displacement "a/b/" gives "a/b/x".
                    if (relative) path = "./" + displacement.Trim('/') + path.Substring(1);
                    else path = displacement.TrimEnd('/') + "/" + path;
                }
            }
            if (path != bindingpath) {
                bindingpath = path;
                diffdata = true;
            }
            if (!diffdata) return;
            // physm is cleared here; the Get below fills it again for non-script paths.
            physm.Clear();
            var cal = 0;
            if (boundto != null && !string.IsNullOrEmpty(bindingpath)) {
                var symbol = boundto.SymbolFor(bindingpath);
                // If no symbol is found, cal stays 0, so the control gets MaxLength 0 and becomes
                // read-only. Any limit of 1 or more makes it editable.
                if (symbol != null) cal = symbol.CharLimit;
                onme.MaxLength = cal;
                onme.IsReadOnly = cal < 1;
                Get();
            } else onme.MaxLength = 0;
        }
        #endregion

        /// <summary>
        /// Passed to the TraceHandle in Get as the callback for when traced data becomes invalid.
        /// Only one background Get is queued until that Get starts. Nothing is queued if the
        /// control has no dispatcher.
        /// </summary>
        protected void NotifyInvalid() {
            if (getrequested) return;
            if (onme == null || onme.Dispatcher == null) return;
            getrequested = true;
            TrackedJob.SchedBackground(Get); // don't tie up the notification source
        }

        internal bool Locked {
            get {
                return locked;
            }
            set {
                if (locked == value) return;
                // The lock is applied only for a bound, non-script path. It works by writing
                // lastgot back with a force-lock or force-unlock flag, so the stored value stays
                // the same and only the lock changes.
                if (boundto != null && onme != null && !string.IsNullOrEmpty(bindingpath) && !bindingpath.StartsWith("@")) {
                    locked = value;
                    var v = lastgot;
                    var wa = value ? SetFlags.ForceLock : SetFlags.ForceUnlock;
                    var ro = boundto.SetMainValueOf(bindingpath, lastgot, wa);
                    onme.BindPropChanged("Locked");
                }
                // Runs on every change of value, even when the lock was not applied, so that bound
                // UI reads Locked again later.
                TrackedJob.SchedBackground(new OneArgAction<string>(onme.BindPropChanged, "Locked").Call);
            }
        }
        /// <summary>
        /// Retrieve the new lastgot. Update the UI.
        /// </summary>
        public void Get() {
            // Readiness is set to false first and restored only when a read finishes without an
            // exception. An indeterminate result or an error leaves the binding not ready.
            getrequested = false;
            SetReadyToPrint(false);
            myerror = null;
            if (boundto == null || onme == null || string.IsNullOrEmpty(bindingpath)) {
                SetReadyToPrint(true);
                lastgot = null;
            } else {
                string scriptbits = null;
                // Paths of the form "@expr" run expr as a script through ExecuteScriptAsync,
                // instead of reading a stored value.
                if (bindingpath.StartsWith("@")) scriptbits = bindingpath.Substring(1);

                // Controls marked local read through GetValueOf; all others read through
                // GetMainValueOf.
                var local = Input.GetLocal(onme as UIElement);
                if (boundto.IsDevelopment && !showingdev) {
                    var control2 = onme as Control;
                    if (control2 != null) {
                        showingdev = true;
                        // In development mode, the control's background is tinted once to mark the
                        // binding.
                        control2.Background = Output.MTBrush(new byte[] {
                            128,
                            0,
                            0xff,
                            0xff
                        });
                    }
                }
                var handle = new TraceHandle(NotifyInvalid);
                if (scriptbits != null)
                    lastgot = boundto.ExecuteScriptAsync(new ComplexCaller() { control = onme, Identity = "CTBind datapath script" }, handle, scriptbits);
                else if (local)
                    lastgot = boundto.GetValueOf(handle, bindingpath);
                else
                    lastgot = boundto.GetMainValueOf(handle, bindingpath);
                // An indeterminate handle returns early. lastgot is not handed to the control, and
                // readiness stays false until a later Get completes.
                if (handle.Indeterminate) return;
                if (scriptbits == null)
                    physm = handle.traced.ToList();
                // Lock state is taken from the handle, and Locked is announced only when it
                // changed.
                if (locked != handle.Locked) {
                    locked = handle.Locked; // has a lock on it
                    onme.BindPropChanged("Locked");
                }
                if (lastgot != null) {
                    onme.Got(lastgot);
                    // An exception result has already been passed to Got. It is then stored as the
                    // error and announced through WhenReady, and the binding stays not ready.
                    if (lastgot is Exception) {
                        myerror = lastgot as Exception;
                        RaiseStatusChanged();
                        return;
                    } 
                }
                SetReadyToPrint(true);
            }
        }

        /// <summary>
        /// Cleared at the start of every Get. It holds the exception returned by the latest read,
        /// if there was one.
        /// </summary>
        Exception myerror = null;
        /// <summary>
        /// Returns a new list each time, with either no entries or exactly one.
        /// </summary>
        public List<Exception> Failures {
            get {
                var esx = new List<Exception>();
                if (myerror != null)
                    esx.Add(myerror);
                return esx;
            }
        }

        /// <summary>
        /// Store the new data in the bound field. Return true if the storage request was successful. It should
        /// be unless we're seeking to change a read-only stored item (computed fields, child indefinite escapes).
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public bool Set(object o) {
            // Script paths and unbound controls refuse the write.
            if (boundto == null || onme == null || string.IsNullOrEmpty(bindingpath) || bindingpath.StartsWith("@"))
                return false;
            // The value from the last Get is kept as the old value for the change comparison. Set
            // itself does not update lastgot.
            var newdata = lastgot;

            var ro = new object();
            var local = Input.GetLocal(onme as UIElement);
            // Writes use DefaultNoSignals and follow the same local/main choice that Get makes.
            if (local)
                ro = boundto.SetValueOf(bindingpath, o, SetFlags.DefaultNoSignals);
            else
                ro = boundto.SetMainValueOf(bindingpath, o, SetFlags.DefaultNoSignals);
            if (ro == null)
                return false;
            // Success means the write returned a provider. An Exception result triggers a
            // notification and returns false. Any other non-provider result returns false without
            // a message.
            var db = ro as CTDataProviderBase;
            if (db == null) {
                var ex = ro as Exception;
                if (ex != null) ErrorManager.DoMessageNotification("Unable to set value on " + bindingpath + ": " + ex.Message);
                return false;
            } else return OnDataChanged(newdata, o);
        }
        /// <summary>
        /// Accepts only strings whose length matches DataStandards.DateFormat exactly, that consist
        /// only of digits, and that parse exactly in that format. Anything else gives null.
        /// </summary>
        public static DateTime? IsCTDateString(Object o) {
            if (o == null) return null;
            if (!(o is String)) return null;
            var q = o.ToString();
            if (q.Length != CT.DataStandards.DateFormat.Length) return null;
            if (!q.ToCharArray().All(char.IsDigit)) return null;
            var co = DateTime.MinValue;
            if (!DateTime.TryParseExact(q, CT.DataStandards.DateFormat, null, System.Globalization.DateTimeStyles.None, out co))
                return null;
            return co;
        }
        /// <summary>
        /// Equality that tolerates differences of type. Examples: a DateTime against a digit-only
        /// date string compares as dates; 5 against "5" is true, because "5" is converted to Int32;
        /// 5.0 against 5 is true, because 5 is converted to Double.
        /// </summary>
        public static Boolean DeepCompare(Object a, Object b) {
            if (object.Equals(a, b))
                return true;
            if (a == null) return false;
            if (b == null) return false;

            if (a is DateTime) {
                var cq = IsCTDateString(b);
                if (cq != null) return DateTime.Compare((DateTime)a, cq.Value) == 0;
            }
            if (b is DateTime) {
                var cq = IsCTDateString(a);
                if (cq != null) return DateTime.Compare((DateTime)b, cq.Value) == 0;
            }
            var nullunique = false;
            // The operands are swapped so that any ExplicitBlank ends up as b.
            if (a is ExplicitBlank) {
                var c = a;
                a = b;
                b = c;
            }
            if (b is ExplicitBlank) nullunique = true;
            try {
                var c = Convert.ChangeType(b, a.GetType());
                if (object.Equals(a, c)) return true; // numbers being what they are, things don't necessarily end up where you'd expect
                // When b is ExplicitBlank and b converts to a's type but the values differ, the
                // result is false without trying the reverse conversion.
                if (nullunique) return false;
            } catch { }
            try {
                var c = Convert.ChangeType(a, b.GetType());
                if (object.Equals(c, b)) return true;
            } catch { }
            return false;
        }
        /// <summary>
        /// Raised with (old, new) after any input script has run, and only when DeepCompare finds
        /// the values different.
        /// </summary>
        public event Action<object, object> WhenDataChanges;
        /// <summary>
        /// Returns true only when the values really differ. It then runs the input script, if there
        /// is one, with the new and old values as arguments, and raises WhenDataChanges. The return
        /// value is true even if the script had no provider to run against.
        /// </summary>
        protected bool OnDataChanged(object old, object nw) {
            if (onme == null || boundto == null)
                return false;
            if (DeepCompare(old, nw))
                return false;
            var store = onme.InputScript;
            if (!string.IsNullOrEmpty(store)) { // the container does the env handling for us
                var bfor = boundto;
                var db = onme.Displacement;
                // With a displacement, the script runs on the first item listed at the trimmed
                // displacement path. If that list is empty or null, the script is skipped.
                if (!string.IsNullOrEmpty(db)) {
                    db = db.TrimEnd('/');
                    var ob = boundto.ConvertToList(boundto.GetValueOf(db));
                    if (ob == null || ob.Count() == 0)
                        bfor = null;
                    else bfor = ob.FirstOrDefault();
                }
                if (bfor != null) {
                    using (new MTWaits()) {
                        bfor.ExecuteScript(new ComplexCaller() { control = onme, Identity = "Inputscript for CTBind, datapath " + onme.DataPath }, store, nw, old);
                    }
                }
            }
            if (WhenDataChanges != null) WhenDataChanges(old, nw);
            return true;
        }
        #endregion

        #region AuditTrail

        /// <summary>
        /// Chooses the shortest traced location in which no segment, split on ':' or '/', equals
        /// "MF1". It then requires the part before the first ':' to contain exactly one '/'.
        /// Example: "a/b:c" gives "a/b", which has one slash, so it is accepted. "a/b/c" has two,
        /// so the result is null, and no longer candidate is tried.
        /// </summary>
        internal string AuditReference {
            get {
                if (physm == null || !physm.Any()) return null;
                var best = physm.Where(j => j.Split(new char[] { ':', '/' }).All(i => i != "MF1")).OrderBy(s => s.Length).FirstOrDefault();
                if (best == null) return null;
                if (best.Split(new char[] { ':' }).First().Count(n => n == '/') != 1) return null;
                return best;
            }
        }

        private void OnAudit(object obj, EventArgs args) {
            var db = DB; if (db == null) return;
            var idc = db.MyContainer; if (idc == null) return;
            var trail = idc.Journal(null); if (trail == null) return;
            // Both the binding path and the audit reference are used as queries, leaving out any
            // that are empty.
            var possiblequeries = new string[] { bindingpath, AuditReference }.Where(k => !string.IsNullOrEmpty(k)).ToArray();
            if (!possiblequeries.Any()) return;
            // Collects every element anywhere in the journal whose "q" attribute equals one of the
            // queries.
            var results = trail.Descendants().Attributes("q").Where(q => possiblequeries.Contains(q.Value)).Select(q => q.Parent).ToList();
            if (!results.Any()) { 
                Message.Show("No audit records found for this storage location");
                return;
            }
            // launch the journal browser
            if (ShowAuditFiltered == null) {
                Message.Show(string.Join("\r\n", results.Select(m => m.ToString()).ToArray()));
            } else ShowAuditFiltered(trail, possiblequeries);
        }

        private void OnPresets(object obj, EventArgs args) {
            IDocSpot ds = null;
            IDataBound inp = null;
            var mi = obj as MenuItem;
            if (mi != null) {
                // The clicked item's context menu supplies its PlacementTarget as the data-bound
                // input and the doc spot. If the target is not a doc spot itself, the doc spot is
                // looked up through Input.GetCurrentDocSpot.
                var ownercm = mi.Ancestors().OfType<ContextMenu>().FirstOrDefault();
                if (ownercm != null) {
                    inp = ownercm.PlacementTarget as IDataBound;
                    ds = ownercm.PlacementTarget as IDocSpot;
                    if (ds == null)
                        ds = Input.GetCurrentDocSpot(ownercm.PlacementTarget);
                }
            }
            // If the sender is not a MenuItem inside a context menu, the launch still happens,
            // with from and inputter null.
            new AdminCall() { bindingpath = bindingpath, DB = DB, asissue = false, from = ds, inputter = inp }.Launch();
        }
        #endregion

        #region Interrogation functions
        private bool readytoprint = false;

        /// <summary>
        /// Subscribers that want the binding's display name when readiness changes; FireId feeds
        /// them.
        /// </summary>
        private OneShotEvent<string> WhenReadyId = new OneShotEvent<string>();

        /// <summary>
        /// Parameterless subscribers notified by RaiseStatusChanged.
        /// </summary>
        private OneShotEvent WhenReady = new OneShotEvent();

        public bool ReadyToPrint {
            get {
                return readytoprint;
            }
        }

        /// <summary>
        /// Only the change to true fires WhenReady. Changing to false is silent, and so is setting
        /// the current value again.
        /// </summary>
        protected void SetReadyToPrint(Boolean value) {
            if (ReadyToPrint == value) return;
            readytoprint = value;
            if (value) RaiseStatusChanged();
        }

        private void RaiseStatusChanged() {
            WhenReady.Fire();
        }

        /// <summary>
        /// Returns the ready count and sets notready. If not ready, it returns 0 with notready 1
        /// and registers the callback on WhenReady. If ready, it returns 1 and registers nothing.
        /// </summary>
        public uint HowReady(Action onstatuschanged, out uint notready) {
            notready = 0;
            if (ReadyToPrint) return 1;
            notready = 1;
            WhenReady.Add(onstatuschanged);
            return 0;
        }

        /// <summary>
        /// Reports an error if the last Get failed. Otherwise it subscribes the caller for named
        /// status changes, whether or not the binding is ready yet, and records its current state.
        /// </summary>
        public void Ask(IInterrogationResult r) {
            var dfe = GetMyName();
            var erm = myerror;
            if (erm != null) {
                r.RecordErrors(dfe, One.Item(erm));
            } else {
                WhenReadyId.Add(r.OnStatusChanged);
                WhenReady.Add(FireId);
                if (ReadyToPrint) {
                    r.RecordReady(dfe, null);
                } else r.RecordNotReady(dfe, null);
            }
        }

        private string GetMyName() {
            if (onme == null) return null;
            var shadow = onme as IDependencyShadow;
            // The shadowed Name is preferred. Otherwise Name is read through the element's
            // Dispatcher, and the hash code is used as a last resort. Example result: "amount -
            // TextBox - CTBind".
            var name = shadow==null ? null : shadow.general_dependencies?.GetValue<string>(null, FrameworkElement.NameProperty);
            if (string.IsNullOrWhiteSpace(name)) {
                var dop = onme as FrameworkElement;
                name = dop?.Dispatcher?.Invoke(() => dop.Name);
                if (string.IsNullOrWhiteSpace(name)) name = onme.GetHashCode().ToString();
            }
            name = name + " - " + onme.GetType().Name + " - CTBind";
            return name;
        }

        private void FireId() {
            // When GC() returns zero nothing is fired, and the name is not computed.
            if (WhenReadyId.GC() == 0) return;
            var dfe = GetMyName();
            WhenReadyId.Fire(dfe);
        }

        public uint NowReady(Action<string> onstatuschanged, out uint notready) {
            // A null callback falls through to HowReady with no callback. Any other callback is
            // kept on WhenReadyId, and FireId is registered for the readiness change.
            if (onstatuschanged == null) return HowReady(null, out notready);
            WhenReadyId.Add(onstatuschanged);
            return HowReady(FireId, out notready);
        }
        #endregion

    }
    /// <summary>
    /// Holds a single path string for use as a DataH scope.
    /// </summary>
    public class DHScope {
        public string Path { 
            get {
                return q;
            }
            set {
                q = value;
            }
        }
        private String q = null;
    }
    /// <summary>
    /// XAML children become Scopes through IAddChild. Abstracted is true only when there is at
    /// least one scope and NumberWild is above zero.
    /// </summary>
    [ContentProperty("Scopes")]
    public class DataH : IAddChild {
        int wilddepth = 0;
        public Int32 NumberWild {
            get {
                return wilddepth;
            }
            set {
                wilddepth = value;
            }
        }
        public Boolean Abstracted { get { return Scopes.Count > 0 && NumberWild > 0; } }
        List<DHScope> _scopes = new List<DHScope>();
        public List<DHScope> Scopes {
            get {
                return _scopes;
            }
        }
        public void AddChild(object value) {
            // Any child that is not a DHScope, including null, throws.
            if (value == null || !(value is DHScope)) throw new Exception("Only DHScope elements may appear as children of a DataH object");
            _scopes.Add(value as DHScope);
        }

        public void AddText(string text) {
            // Always throws, so no text content is allowed.
            throw new Exception("Only DHScope elements may appear as children of a DataH object");
        }
    }

    /// <summary>
    /// A Grid that acts as a button. A left click, Space or Return presses it, which runs its input
    /// script and then its Command. A right click opens the property page, and hover and focus
    /// change the background.
    /// </summary>
    public class PassiveButton : Grid, INotifyPropertyChanged, ICTDesignable, IRaisePropertyChanged, IDependencyShadow {

        private DependencyShadow gdep;
        [DevProperty(MultiLine=true)]
        public string InputScript {
            get {
                return Input.GetInputScript(this);
            }
            set {
                Input.SetInputScript(this, value);
            }
        }

        [DevProperty(ReadOnly = true)]
        public string Displacement { get { 
            return Input.GetDisplacement(this); 
        } }

        /// <summary>
        /// The class sets this only inside SetPressed, and the CLR wrapper is read-only.
        /// </summary>
        public static readonly DependencyProperty IsPressedProperty = DependencyProperty.Register("IsPressed", typeof(Boolean), typeof(PassiveButton), new PropertyMetadata(false));

        /// <summary>
        /// The foreground captured on the first press, restored when the button is released.
        /// </summary>
        Brush initfore = null;
        public PassiveButton() {
            gdep = new DependencyShadow(this);
            gdep.Register(FrameworkElement.NameProperty);
            Loaded += PassiveButton_Loaded;
            CTDevSupport.PrepareDevelopment(this);
        }

        private void PassiveButton_Loaded(object sender, RoutedEventArgs e) {
            // A grid with no children gets an empty Label when it loads.
            if (Children != null && Children.Count == 0)
                Children.Add(new Label());
        }
        
        /// <summary>
        /// Always reads 0, and assigning to it has no effect.
        /// </summary>
        public Int32 Global {
            get {
                return 0;
            }
            set {
            }
        }

        object ICTDesignable.DataContext {
            get {
                return DataContext;
            }
        }
        #region stuff

        #region Keeping it nice
        public void RaisePropertyChanged(String propertyname) {
            _Raise(propertyname);
        }
        public DependencyShadow general_dependencies { get { return gdep; } }

        /// <summary>
        /// There is no backing delegate. Adding, removing and raising all go through
        /// PropertyChanges.EventManager, keyed by this instance.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged {
            add {
                PropertyChanges.EventManager.AddListener(this, value);
            }
            remove {
                PropertyChanges.EventManager.RemoveListener(this, value);
            }
        }
        private void _Raise(String s) {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }
        #endregion

        protected override void OnGotFocus(RoutedEventArgs e) {
            base.OnGotFocus(e);
            Colorme();
        }

        protected override void OnLostFocus(RoutedEventArgs e) {
            base.OnLostFocus(e);
            Colorme();
        }

        protected override void OnMouseEnter(MouseEventArgs e) {
            base.OnMouseEnter(e);
            Colorme();
        }
        protected override void OnMouseLeave(MouseEventArgs e) {
            base.OnMouseLeave(e);
            Colorme();
        }

        private void Colorme() {
            // Hover takes priority over focus: pink while hovered, gray while focused only,
            // transparent otherwise.
            if (IsMouseOver)
                Background = Brushes.Pink;
            else if (IsFocused)
                Background = Brushes.Gray;
            else Background = Brushes.Transparent;
        }

        /// <summary>
        /// This is the preview event, so the left press is handled before any child such as the
        /// Label sees it. A right click is not marked handled.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e) {
            base.OnPreviewMouseDown(e);
            if (e.ChangedButton == MouseButton.Left) {
                e.Handled = true;
                Press();
            } else if (e.ChangedButton == MouseButton.Right) {
                CTDevSupport.ShowPropertyPage(this);
            }
        }
        
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.Key == Key.Space || e.Key == Key.Return) {
                e.Handled = true;
                Press();
            } else base.OnKeyDown(e);
        }

        public Boolean IsPressed {
            get {
                return (Boolean)GetValue(IsPressedProperty);
            }
        }

        /// <summary>
        /// The foreground is white while pressed and goes back to the captured brush on release.
        /// </summary>
        private void SetPressed(Boolean b) {
            SetValue(IsPressedProperty, b);
            if (initfore == null) initfore = TextBlock.GetForeground(this);
            if (b) TextBlock.SetForeground(this, Brushes.White);
            else TextBlock.SetForeground(this, initfore);
        }

        private void Press() {
            // Guards against re-entry, because Act runs synchronously between setting and clearing
            // IsPressed. A press raised during Act is ignored.
            if (IsPressed) return;
            SetPressed(true);
            Act();
            SetPressed(false);
        }

        // because we're not one of those crazy schmuck-weirdos inheriting from ButtonBase (which is just
        // a silly tangle of doom and rubbish, since you don't want any of that sequence crap, not ever)
        private void Act() {
            // Focus is taken first, so focus colouring and focus-dependent state are updated
            // before the script runs. The script always runs before the command. A RoutedCommand
            // is executed with this control as its target.
            Focus();
            RunScript();
            var cm = Command;
            if (cm == null) return;
            if (cm is RoutedCommand) {
                (cm as RoutedCommand).Execute(CommandParameter, this);
            } else cm.Execute(CommandParameter);
        }

        // because we're not one of those crazy schmuck-weirdos inheriting from ButtonBase, there are 
        // ICommand properties that would not otherwise exist
        #region Sheet up evil cats
        public Boolean IsTabStop {
            get {
                return (Boolean)GetValue(KeyboardNavigation.IsTabStopProperty);
            }
            set {
                SetValue(KeyboardNavigation.IsTabStopProperty, value);
            }
        }
        public  System.Windows.Input.ICommand Command {
            get {
                // Uses ButtonBase's dependency properties on this Grid, so XAML can set Command
                // and CommandParameter just as on a button.
                return GetValue(ButtonBase.CommandProperty) as System.Windows.Input.ICommand;
            }
            set {
                SetValue(ButtonBase.CommandProperty, value);
            }
        }

        public object CommandParameter {
            get {
                return GetValue(ButtonBase.CommandParameterProperty);
            }
            set {
                SetValue(ButtonBase.CommandParameterProperty, value);
            }
        }
        #endregion

        internal void RunScript() {
            var script = InputScript;
            if (string.IsNullOrEmpty(script)) return;
            var db = DataContext as CTDataProviderBase;
            if (db == null) return;
            var dp = Displacement;
            // Same displacement handling as OnDataChanged. If the list is null or empty, nothing
            // runs. The script is run without value arguments.
            if (!string.IsNullOrEmpty(dp)) {
                dp = dp.TrimEnd('/');
                var ff = db.ConvertToList(db.GetValueOf(dp));
                if (ff == null)
                    db = null;
                else db = ff.FirstOrDefault();
            }
            if (db == null) return;
            using (new MTWaits()) {
                db.ExecuteScript(new ComplexCaller() { control = this, Identity = "PassiveButton Inputscript for " + Name }, script);
            }
        }
        #endregion
    }
    // it seems that, like .delegate methods in C#, it is nice to fluently link together a menuitem
    public static class MenuPrepExtension {
        /// <summary>
        /// Sets the header, adds the click handler and returns the same item, so calls can be
        /// chained.
        /// </summary>
        public static MenuItem Build(this MenuItem m, object header, RoutedEventHandler h) {
            m.Header = header;
            m.Click += h;
            return m;
        }

        /// <summary>
        /// Sets the header and adds the children in order, e.g. new MenuItem().Build("File", new
        /// MenuItem().Build("Open", handler)).
        /// </summary>
        public static MenuItem Build(this MenuItem m, object header, params MenuItem[] chi) {
            m.Header = header;
            foreach (var c in chi) m.Items.Add(c);
            return m;
        }
    }
}

/*
 * Wraps one print queue as a selectable printer whose paper size and duplex setting are edited on
 * a private copy of its default print ticket. The constructor wires the pull properties to compute
 * functions and notify callbacks, reads the name and key from the queue and applies stored
 * per-printer preferences. Unless the printer is marked defective, it then reads the capabilities
 * and default ticket. Choices form a chain: capabilities feed paper sizes and available sides,
 * which feed PaperChoice and DuplexChoice objects whose Selected state is computed from the
 * ticket. Setting a choice writes the ticket and flags the related pull dirty, and notify
 * callbacks raise property-changed events by name. Other members print an XPS file to the queue on
 * an STA thread and show the driver's native properties dialog to edit the ticket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
 
using CT;
using BriveRex;
using System.Printing;
 
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
 
 
namespace DralaLio
{
    public class WorkingPrinter : PropertyNotifier, IKeyedForCollection
    {
        /// <summary>
        /// Upper-cased full name of the queue, set by NameFromPrintQueue. The constructor uses its
        /// string form to look up stored preferences, so two queues whose full names differ only in
        /// case share a key.
        /// </summary>
        public object Key
        {
            get;
            protected set;
        }
 
        public string Name
        {
            get;
            internal set;
        }
        /// <summary>
        /// Stored once by DataFromPrintQueue rather than computed. It is never set when the printer
        /// is marked defective before that read, and is set to null when the read throws.
        /// </summary>
        PullField<PrintCapabilities> pullf_cap = new PullField<PrintCapabilities>();
 
        /// <summary>
        /// Working ticket: a clone of the queue's default ticket, or a blank one when that cannot
        /// be read. Paper size and duplexing edits go here, not to the queue.
        /// </summary>
        PrintTicket ticket;
        Exception initfailure;
        TimeSpan initcost;
        internal PullProperty<PageMediaSize> pull_pagemediasize = new PullProperty<PageMediaSize>();
        /// <summary>
        /// When set, this list replaces the capability-reported duplex modes in
        /// compute_sidesavailable. The constructor sets it for printers with no name or with one
        /// particular name.
        /// </summary>
        PullField<Duplexing[]> pullf_forcedduplexing = new PullField<Duplexing[]>();
 
        /// <summary>
        /// Must run before any pull is set or read, which is why the constructor calls it first.
        /// Page size and paper sizes get MarkDirty.DoNothing, so they raise no property event of
        /// their own.
        /// </summary>
        void Pulls()
        {
            pullf_cap.MainThreadNotify = CheckCapabilities;
            pull_duplexchoices.generate = compute_duplexchoices;
            pull_duplexchoices.MainThreadNotify = CheckDuplexChoices;
            pull_pagemediasize.generate = compute_pagemediasize;
            pull_pagemediasize.MainThreadNotify = MarkDirty.DoNothing;
            pull_paperchoices.generate = compute_paperchoices;
            pull_paperchoices.MainThreadNotify = CheckPaperChoices;
            pull_papersizes.generate = compute_papersizes;
            pull_papersizes.MainThreadNotify = MarkDirty.DoNothing;
            pull_sidesavailable.generate = compute_sidesavailable;
            pull_sidesavailable.MainThreadNotify = CheckSidesAvailable;
            pull_singlepaperchoices.generate = compute_singlepaperchoices;
            pull_singlepaperchoices.MainThreadNotify = CheckSinglePaperChoices;
            pull_usepaper.generate = compute_usepaper;
            pull_usepaper.MainThreadNotify = CheckUsePaper;
            pull_usesides.generate = compute_usesides;
            pull_usesides.MainThreadNotify = CheckUseSides;
        }
 
        /// <summary>
        /// Queues an action through TrackedJob.SchedBackground. The UseSides setter uses it to
        /// re-raise UseSides after refusing a value.
        /// </summary>
        internal static void Back(Action a)
        {
            TrackedJob.SchedBackground(a);
        }
 
        /// <summary>
        /// Exposes the live working ticket, typed as object.
        /// </summary>
        internal object PrintersTicket
        {
            get { return ticket; }
        }
        /// <summary>
        /// Returns a copy, so callers can change it without touching the working ticket; null when
        /// there is none.
        /// </summary>
        internal System.Printing.PrintTicket TicketClone
        {
            get { if (ticket == null) return null; else return ticket.Clone(); }
        }
 
        PageMediaSize compute_pagemediasize(IMarkDirty m)
        {
            if (ticket == null) return null;
            return ticket.PageMediaSize;
        }
        /// <summary>
        /// Write-only. It is ignored when there is no ticket; otherwise the ticket is changed and
        /// the pagemediasize pull is flagged dirty, so PaperChoice selection is recomputed from it.
        /// </summary>
        public PageMediaSize PageMediaSize
        {
            set
            {
                if (ticket == null) return;
                ticket.PageMediaSize = value;
                pull_pagemediasize.SetDirty();
            }
        }
 
        /// <summary>
        /// When non-null, the printer counts as XPS (see IsXps). The constructor assigns
        /// PackageDetails.DisplayXpsFile when the name contains XPS.
        /// </summary>
        public Func<string, PackageDetails, Task<bool>> HandleXps = null;
 
        public bool MustRecord
        {
            get;
            protected set;
        }
 
        /// <summary>
        /// Returns the name and copy count only for more than one copy; for one copy or fewer the
        /// result is null.
        /// </summary>
        public virtual object AllDetails(int copies)
        {
            if (copies > 1) return new { name = Name, copies = copies };
            return null;
        }
        public virtual void RecordOtherData(CTDataProviderBase b, PackageDetails pack)
        {
            // no other data 
        }
        /// <summary>
        /// The base version completes with true whatever the inputs.
        /// </summary>
        public virtual async Task<bool> PrePrintPass(PackageDetails pack, List<ChoosableAttachment> choices, bool finalphase)
        {
            await Task.Delay(0);
            return true;
        }
        internal static string basicCapabilities = "<printerCapabilities/>";
 
        public virtual System.Windows.FrameworkElement GetPrintEventMore()
        {
            return null;
        }
 
        public System.Printing.PrintQueue MyQueue
        {
            get;
            private set;
        }
        public override string ToString()
        {
            return Name;
        }
 
        void CheckCapabilities()
        {
            _Raise("Capabilities");
        }
        public PrintCapabilities Capabilities
        {
            get
            {
                return pullf_cap.Get();
            }
        }
        public bool IsXps { get { return HandleXps != null; } }
 
        PullListProperty<PageMediaSize> pull_papersizes = new PullListProperty<PageMediaSize>();
        PullListProperty<PaperChoice> pull_paperchoices = new PullListProperty<PaperChoice>();
        PullListProperty<PaperChoice> pull_singlepaperchoices = new PullListProperty<PaperChoice>();
        PullProperty<string> pull_usepaper = new PullProperty<string>();
        PullListProperty<Duplexing> pull_sidesavailable = new PullListProperty<Duplexing>();
        public bool DriverDefective { get; protected set; }
        internal PullProperty<Duplexing?> pull_usesides = new PullProperty<Duplexing?>();
        internal PullListProperty<DuplexChoice> pull_duplexchoices = new PullListProperty<DuplexChoice>();
 
        #region Contractor
        public WorkingPrinter(PrintQueue e, Dictionary<string, BasePrinterInfo> prefs)
        {
            // Pulls must be wired before any pull is set or read below.
            Pulls();
 
            MyQueue = e;
            // Key and Name come from the queue first, because the preference lookup below uses Key
            // and the name checks at the end use Name.
            TrackedJob.InMainThread(NameFromPrintQueue);
 
            BasePrinterInfo m;
            // Preferences are matched by the upper-cased full name. An entry with offer false
            // marks the driver defective, which skips reading the queue below; a stored failure
            // and cost are kept.
            if (prefs != null && Key != null && prefs.TryGetValue(Key.ToString(), out m) && m != null)
            {
                if (!m.offer) DriverDefective = true;
                if (m.failed != null) initfailure = m.failed;
                initcost = m.cost;
            }
            if (!DriverDefective) TrackedJob.InMainThread(DataFromPrintQueue);
            // Reached when the queue read was skipped or the default ticket could not be cloned. A
            // blank ticket keeps the setters working while the printer is flagged defective.
            if (ticket == null)
            {
                ticket = new PrintTicket();
                DriverDefective = true;
            }
            // With no name, such as when the queue is null, or with the one name matched below,
            // all three duplex modes are offered regardless of capabilities. The XPS check is
            // case-sensitive, so a lower-case xps does not match.
            if (Name == null)
            {
                pullf_forcedduplexing.Set(new Duplexing[] { Duplexing.OneSided, Duplexing.TwoSidedLongEdge, Duplexing.TwoSidedShortEdge });
            }
            else if (Name == "Adobe PDF")
            {
                pullf_forcedduplexing.Set(new Duplexing[] { Duplexing.OneSided, Duplexing.TwoSidedLongEdge, Duplexing.TwoSidedShortEdge });
            }
            else if (Name.Contains("XPS"))
            {
                HandleXps = PackageDetails.DisplayXpsFile;
            }
 
        }
        #endregion
 
        void NameFromPrintQueue()
        {
            if (MyQueue == null) return;
            Key = MyQueue.FullName.ToUpper();
            Name = MyQueue.Name;
        }
        /// <summary>
        /// Each read is guarded separately, so a capabilities failure still lets the default ticket
        /// be cloned. Only the capabilities failure marks the driver defective; a ticket failure
        /// leaves ticket null for the constructor to replace. If both reads fail, initfailure holds
        /// the ticket exception.
        /// </summary>
        void DataFromPrintQueue()
        {
            if (MyQueue == null) return;
            try
            {
                pullf_cap.Set(MyQueue.GetPrintCapabilities());
            }
            catch (Exception e)
            {
                pullf_cap.Set(null);
                DriverDefective = true;
                initfailure = e;
            }
            try
            {
                ticket = MyQueue.DefaultPrintTicket.Clone();
            }
            catch (Exception e)
            {
                ticket = null;
                initfailure = e;
            }
        }
 
        IEnumerable<PageMediaSize> compute_papersizes(IMarkDirty m)
        {
            var lst = new List<PageMediaSize>();
            // Only Legal and Letter sizes reported by the driver are kept, in the driver's order.
            // For example, a driver offering A4, Letter and Legal yields Letter then Legal; with
            // no capabilities the list is empty.
            var cap = pullf_cap.Get(m);
            if (cap != null)
                lst = cap.PageMediaSizeCapability.AsEnumerable()
                    .Where(pms => pms.PageMediaSizeName == System.Printing.PageMediaSizeName.NorthAmericaLegal ||
                        pms.PageMediaSizeName == System.Printing.PageMediaSizeName.NorthAmericaLetter)
                    .ToList();
            return lst;
        }
 
        IEnumerable<PageMediaSize> PaperSizes
        {
            get
            {
                return pull_papersizes.Get();
            }
        }
 
        IEnumerable<PaperChoice> compute_paperchoices(IMarkDirty m)
        {
            // Calls compute_singlepaperchoices directly rather than reading its pull, so
            // PaperChoices and SinglePaperChoices hold separate PaperChoice objects for the same
            // sizes.
            var lst = compute_singlepaperchoices(m).ToList();
 
            return lst;
        }
        void CheckPaperChoices()
        {
            _Raise("PaperChoices");
        }
        public IEnumerable<PaperChoice> PaperChoices
        {
            get
            {
                return pull_paperchoices.Get();
            }
        }
        IEnumerable<PaperChoice> compute_singlepaperchoices(IMarkDirty m)
        {
            return pull_papersizes.Get(m)
                .Select(mi => new PaperChoice(mi, this)).ToList();
        }
        void CheckSinglePaperChoices()
        {
            _Raise("SinglePaperChoices");
        }
        public IEnumerable<PaperChoice> SinglePaperChoices
        {
            get
            {
                return pull_singlepaperchoices.Get();
            }
        }
 
        /// <summary>
        /// Returns the Show text of the first selected choice, or null when none is selected. For
        /// example, with the ticket at Letter this is Letter.
        /// </summary>
        string compute_usepaper(IMarkDirty m)
        {
            return pull_paperchoices.Get(m)
                .Where(k => k.pull_selected.Get(m)).Select(k => k.Show)
                .FirstOrDefault();
        }
        void CheckUsePaper()
        {
            _Raise("UsePaper");
        }
        public string UsePaper
        {
            get
            {
                return pull_usepaper.Get();
            }
            set
            {
                // Looks the value up by Show text among PaperChoices. An unknown text changes
                // nothing; a match sets the ticket's page size through PaperChoice.Selected.
                var fnd = pull_paperchoices.Get(ForceWait.Handle)
                    .Where(j => j.Show == value).FirstOrDefault();
                if (fnd != null) fnd.Selected = true;
            }
        }
 
        void CheckUseSides()
        {
            _Raise("UseSides");
        }
        Duplexing? compute_usesides(IMarkDirty m)
        {
            if (ticket == null) return null;
            return ticket.Duplexing;
        }
        public Duplexing? UseSides
        {
            get
            {
                return pull_usesides.Get();
            }
            set
            {
                // A null value, a missing ticket or a mode not in SidesAvailable leaves the ticket
                // alone and raises UseSides later, so a bound control shows the current value
                // again.
                if (!value.HasValue || ticket == null)
                {
                    Back(CheckUseSides);
                    return;
                }
 
                var i = value.Value;
                if (!SidesAvailable.Contains(i))
                {
                    Back(CheckUseSides);
                    return;
                }
                else
                {
                    // The ticket is changed first, then the pull is flagged dirty, so UseSides and
                    // each DuplexChoice recompute from it.
                    ticket.Duplexing = i;
                    pull_usesides.SetDirty();
                }
            }
        }
        void CheckSidesAvailable()
        {
            _Raise("SidesAvailable");
        }
        /// <summary>
        /// Order of precedence: the forced list, then driver capabilities, then OneSided alone when
        /// capabilities are null. For example, after a failed capabilities read on an ordinary
        /// printer, only OneSided is offered.
        /// </summary>
        IEnumerable<Duplexing> compute_sidesavailable(IMarkDirty m)
        {
            var q = pullf_forcedduplexing.Get(m);
            if (q != null) return q;
            var cp = pullf_cap.Get(m);
            if (cp == null) return new Duplexing[] { Duplexing.OneSided };
            return cp.DuplexingCapability.AsEnumerable();
        }
        public IEnumerable<Duplexing> SidesAvailable
        {
            get
            {
                return pull_sidesavailable.Get();
            }
        }
 
        IEnumerable<DuplexChoice> compute_duplexchoices(IMarkDirty m)
        {
            // Builds one DuplexChoice per available mode, in the same order.
            return pull_sidesavailable.Get(m).Select(sa => new DuplexChoice(sa, this)).ToList();
        }
        void CheckDuplexChoices()
        {
            _Raise("DuplexChoices");
        }
        public IEnumerable<DuplexChoice> DuplexChoices
        {
            get
            {
                return pull_duplexchoices.Get();
            }
        }
 
        /// <summary>
        /// Reading UserPrintTicket can throw; any exception becomes null.
        /// </summary>
        internal static PrintTicket SafeUserTicket(PrintQueue q)
        {
            try
            {
                return q.UserPrintTicket;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Any exception from the assignment is discarded.
        /// </summary>
        internal static void SetSafeUserTicket(PrintQueue q, PrintTicket t)
        { try { q.UserPrintTicket = t; } catch { } return; }
 
        /// <summary>
        /// Prints an XPS file to this queue on a separate STA thread. Callbacks run through mysync
        /// when it is given, otherwise as a background job.
        /// </summary>
        internal void PassXpsFile(EnhancedSyncContext mysync, PrintTicket ptick, string filename,
            Action onsuccess, Action<Exception> onexception
            )
        {
            WorkingPrinter p = this;
            if (p == null || MyQueue == null) return;
            // The full name is captured here, so the worker thread finds its own PrintQueue
            // instance by name instead of using MyQueue.
            var pname = MyQueue.FullName;
            Action a = () =>
            {
 
                try
                {
                    // Both connected and local queues are searched, and the name match ignores
                    // case.
                    PrintServer ps = new PrintServer();
                    List<PrintQueue> lstp = new List<PrintQueue>();
                    lstp.AddRange(ps.GetPrintQueues(new[] 
                        {
                            EnumeratedPrintQueueTypes.Connections
                    }));
                    lstp.AddRange(ps.GetPrintQueues(new[] 
                        {
                            EnumeratedPrintQueueTypes.Local
                     }));
 
                    var p2 = lstp.Find(pq => string.Equals(pq.FullName, pname, StringComparison.CurrentCultureIgnoreCase));
                    // A missing queue is reported to the user and then thrown, so it reaches
                    // onexception like any other failure.
                    if (p2 == null)
                    {
                        CT.ErrorManagement.DoMessageNotification("Unable to open printer: " + pname);
                        throw new Exception("Unable to open printer: " + pname);
                    }
 
                    System.Windows.Controls.PrintDialog pd = new PrintDialog
                    {
                        PageRangeSelection = System.Windows.Controls.PageRangeSelection.AllPages,
                        UserPageRangeEnabled = true,
                        PrintQueue = p2,
                        PrintTicket = ptick,
                    };
                    // The using block closes the XPS package before the success callback is
                    // dispatched.
                    using (XpsDocument doc =
                        new XpsDocument(filename, System.IO.FileAccess.ReadWrite))
                    {
                        FixedDocumentSequence fds = doc.GetFixedDocumentSequence();
                        pd.PrintDocument(fds.DocumentPaginator, "Group Print Job");
                    }
                    if (onsuccess != null)
                    {
                        if (mysync != null) mysync.Do(onsuccess);
                        else TrackedJob.SchedBackground(onsuccess);
                    }
                }
                catch (Exception e)
                {
                    // Without an exception callback, the error is rethrown inside the STA action.
                    if (onexception == null) throw;
                    Action n = () => onexception(e);
                    if (mysync != null) mysync.Do(n);
                    else TrackedJob.SchedBackground(n);
                }
            };
            // RunSTA is used because WPF's PrintDialog and XPS printing need a single-threaded
            // apartment.
            TrackedJob.RunSTA(a, "Passing XPS file to printer");
        }
 
 
 
        #region UI dialogs
        /// <summary>
        /// Does nothing without a queue, a ticket or a registered main window. Otherwise the
        /// working ticket is replaced by the dialog's result, and both ticket-derived pulls are
        /// flagged so the paper and duplex selections follow the user's changes.
        /// </summary>
        public virtual void Config()
        {
            var prt = this.MyQueue;
            if (prt == null) return;
            var tick = ticket;
            if (tick == null) return;
 
            var mw = Repository.InProcess.Get<System.Windows.Window>("MainWindow");
            if (mw == null) return;
            ticket = ConfigHelper.ShowPrintDialog(mw, prt, tick);
            pull_pagemediasize.SetDirty();
            pull_usesides.SetDirty();
        }
        #endregion
 
        /// <summary>
        /// One paper size offered by a printer. A null size shows as Mixed and counts as selected
        /// only when the printer's page size is also null.
        /// </summary>
        public class PaperChoice : PropertyNotifier
        {
            WorkingPrinter w;
            PageMediaSize pmsz;
            /// <summary>
            /// Size name cached at construction for comparison and display.
            /// </summary>
            PageMediaSizeName? sz;
            internal PullProperty<bool> pull_selected;
            public PaperChoice(PageMediaSize szi, WorkingPrinter wi)
            {
                pull_selected = new PullProperty<bool>();
                pmsz = szi;
                if (szi != null) sz = pmsz.PageMediaSizeName;
                w = wi;
                pull_selected.generate = compute_selected;
                pull_selected.MainThreadNotify = raiseall;
            }
            public string Show
            {
                get
                {
                    if (pmsz == null) return "Mixed";
                    return ShowValue(sz);
                }
            }
            /// <summary>
            /// Legal and Letter get short labels; other sizes use the enum name, and no value gives
            /// null.
            /// </summary>
            public static string ShowValue(PageMediaSizeName? sz)
            {
                if (!sz.HasValue) return null;
                switch (sz.Value)
                {
                    case PageMediaSizeName.NorthAmericaLegal:
                        return "Legal";
                    case PageMediaSizeName.NorthAmericaLetter:
                        return "Letter";
                    default:
                        return sz.ToString();
                }
            }
            /// <summary>
            /// For example, with the ticket at Legal, the Legal choice is true and Letter is false.
            /// With no printer reference, nothing is selected.
            /// </summary>
            bool compute_selected(IMarkDirty m)
            {
                if (w == null) return false;
                PageMediaSize a = w.pull_pagemediasize.Get(m);
                if (a == null) return pmsz == null;
                return a.PageMediaSizeName == sz;
            }
            public bool Selected
            {
                get
                {
                    return pull_selected.Get();
                }
                // The assigned value is not examined: assigning writes this choice's size to the
                // printer, and the selected state then follows from compute_selected.
                set
                {
                    if (w != null) w.PageMediaSize = pmsz;
                }
            }
        }
        /// <summary>
        /// One duplex mode offered by a printer; it is selected when the printer's UseSides equals
        /// its mode.
        /// </summary>
        public class DuplexChoice : PropertyNotifier
        {
            internal Duplexing about;
            WorkingPrinter w;
            PullProperty<bool> pull_selected;
            bool compute_selected(IMarkDirty m)
            {
                if (w == null) return false;
                var z = w.pull_usesides.Get(m);
                var q = about;
                return z == q;
            }
            public DuplexChoice(Duplexing d, WorkingPrinter wi)
            {
                pull_selected = new PullProperty<bool>();
                about = d;
                w = wi;
                pull_selected.generate = compute_selected;
                pull_selected.MainThreadNotify = raiseall;
            }
            public string Show
            {
                get
                {
                    return Nice(about);
                }
            }
            /// <summary>
            /// Labels name the binding edge: long edge shows as Side, short edge as Top and
            /// one-sided as None; other modes use the enum name.
            /// </summary>
            public static string Nice(Duplexing about)
            {
                switch (about)
                {
                    case Duplexing.OneSided:
                        return "None";
                    case Duplexing.TwoSidedLongEdge:
                        return "Side";
                    case Duplexing.TwoSidedShortEdge:
                        return "Top";
                    default:
                        return about.ToString();
                }
            }
            public bool Selected
            {
                get
                {
                    return pull_selected.Get();
                }
                // Only true applies the mode. Either way a background raiseall refreshes bindings,
                // so a refused or ignored change shows the real state again.
                set
                {
                    if (value && w != null) w.UseSides = about;
                    TrackedJob.SchedBackground(raiseall);
                }
            }
        }
 
        /// <summary>
        /// Contains utility methods that call native methods to display
        /// the print driver properties dialog.
        /// </summary>
        public static class ConfigHelper
        {
            #region Public Methods
            /// <summary>
            /// Calls the Win32 DocumentProperties function to display
            /// print driver colors, paper options, and other formatting properties
            /// specific to a particular print driver.
            /// </summary>
            /// <param name="win">The Window object  that will
            /// be the parent of the print driver properties dialog.</param>
            /// <param name="SelectedPrintQueue">The PrintQueue object representing the
            /// currently selected printer.</param>
            /// <param name="SelectedPrintQueuePrintTicket">PrintTicket object of the
            /// currently selected printer.</param>
            /// <returns>The ticket holding the user's changes.</returns>
            public static System.Printing.PrintTicket ShowPrintDialog(Window win, System.Printing.PrintQueue SelectedPrintQueue,
                System.Printing.PrintTicket SelectedPrintQueuePrintTicket)
            {
                //Convert the WPF PrintTicket into the Win32 DEVMODE using the Printing.Interop namespace
                System.Printing.Interop.PrintTicketConverter ticketConverter =
                    new System.Printing.Interop.PrintTicketConverter(SelectedPrintQueue.Name,
                        SelectedPrintQueue.ClientPrintSchemaVersion);
                //Returns the Windows handle of the window.
                IntPtr hwndPtr = new System.Windows.Interop.WindowInteropHelper(win).Handle;
                //Transform the DEVMODE to a byte array so it can be passed into the DocumentProperties function
                byte[] buf = ticketConverter.ConvertPrintTicketToDevMode(
                    SelectedPrintQueuePrintTicket, System.Printing.Interop.BaseDevModeType.UserDefault);
                // Pinning keeps the buffer at a fixed address while native code reads and writes
                // it through the pointer.
                GCHandle h = GCHandle.Alloc(buf, GCHandleType.Pinned);
                try
                {
                    // The same pointer is passed as both input and output, so the driver edits buf
                    // in place and the converter reads the changes back from it.
                    IntPtr pDevMode = h.AddrOfPinnedObject();
                    //Call the Win32 API function to display the print driver properties dialog
                    //and have it update the DEVMODE structure to reflect any changes the user makes.
                    ConfigHelper.DocumentProperties(hwndPtr, System.IntPtr.Zero, SelectedPrintQueue.Name,
                    pDevMode, pDevMode, 14);
                    //Transform the updated Win32 DEVMODE to a new WPF print ticket
                    SelectedPrintQueuePrintTicket = ticketConverter.ConvertDevModeToPrintTicket(buf);
                }
                finally
                {
                    // Freed in finally, so the pinned buffer is released even if the native call
                    // or the conversion throws.
                    h.Free();
                }
                return SelectedPrintQueuePrintTicket;
            }
            #endregion
 
            #region Private Methods
            /// <summary>
            /// External method to display the print drivers properties dialog box.
            /// </summary>
            /// <param name="hwnd">Handle to the parent window</param>
            /// <param name="hPrinter">Handle to the printer</param>
            /// <param name="pDeviceName">Device name</param>
            /// <param name="pDevModeOutput">Pointer to the DEVMODE structure after changes by user</param>
            /// <param name="pDevModeInput">Pointer to the DEVMODE structure before changes by user</param>
            /// <param name="fMode">Dialog box output type, we use 14.</param>
            /// <returns>Result of display driver properties dialog</returns>
            [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", ExactSpelling = true, SetLastError = true,
                CallingConvention = CallingConvention.StdCall)]
            private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter,
                [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName, IntPtr pDevModeOutput,
                IntPtr pDevModeInput, int fMode);
            #endregion
        }
    }
}

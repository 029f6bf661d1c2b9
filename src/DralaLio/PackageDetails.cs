/*
 * Gathers the selected form attachments into one print job and serves their pages to the WPF print
 * system as a document paginator. Pull properties compute the printer list, the default and
 * current printer, the selectable choices grouped by step, and the instruction and advice text;
 * each notify callback raises a property-change event. BeginPrint locks the object, confirms any
 * waivers, and calls BgPrint, which prepares future versions one at a time and polls until every
 * selected item is ready, then calls FinishPrinting. Page requests map a job-wide page number to a
 * choice and its page, and scaled, watermarked or certified pages are composed in a shared staging
 * area. DonePrinting records the audit rows, clears the layout, unlocks and deselects every
 * choice.
 */
using CT;
using BriveRex;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Xml.Linq;

namespace DralaLio
{
    public partial class PackageDetails :
        ExtendedPaginator, IDocumentPaginatorSource, INotifyPropertyChanged
    {
        #region Constructoring
        /// <summary>
        /// Context captured when the object is built; the constructor throws if there is none.
        /// RaiseDelayed schedules property-change events through it, and it is passed to
        /// PassXpsFileTaskAsync when a file is sent to the printer.
        /// </summary>
        EnhancedSyncContext mysynch;

        /// <summary>
        /// Copy counts offered to the UI through AllowedCopies: one to nine.
        /// </summary>
        public static int[] allowed = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        /// <summary>
        /// Cached flag that is true only while unlocked and while the number of selected items is
        /// within the allowed range.
        /// </summary>
        PullProperty<bool> pull_offerprint;
        public CTPrintJob MyJob()
        {
            return injob.Invoke();
        }
        /// <summary>
        /// Reports where pagination is stuck. With no current choice the result is null. When the
        /// current choice has no live paginator, an Exception object is returned rather than
        /// thrown. Otherwise the live paginator's own answer is passed through.
        /// </summary>
        public override object StuckOn()
        {
            if (currentchoice == null) return null;
            var cp = currentchoice.livepgin;
            if (cp == null) return new Exception("The paginator is not working on a live form.");
            return cp.StuckOn();
        }
        /// <summary>
        /// When true, ToPrinter hands the spooled XPS file to the printer through
        /// PassXpsFileTaskAsync. When false, it writes the document sequence directly through the
        /// XpsDocumentWriter.
        /// </summary>
        bool _useaddjob = true;
        /// <summary>
        /// Attaches each pull's generate function and notify callback. Every pull object must
        /// already exist, so the constructor calls this last. PullFields get only a notify callback
        /// because their values are set directly by setters. Pulls given DoNothing raise no event
        /// of their own.
        /// </summary>
        void Pulls()
        {
            pullf_currentprinter.MainThreadNotify = MarkDirty.DoNothing;
            pullf_dontrecord.MainThreadNotify = MarkDirty.DoNothing;
            pullf_numcopies.MainThreadNotify = CheckNumCopies;
            pullf_singular.MainThreadNotify = MarkDirty.DoNothing;

            pull_advice.generate = compute_advice;
            pull_advice.MainThreadNotify = CheckAdvice;

            pull_choices.generate = compute_choices;
            pull_choices.MainThreadNotify = MarkDirty.DoNothing;

            pull_currentprinter.generate = compute_currentprinter;
            pull_currentprinter.MainThreadNotify = CheckCurrentPrinter;

            pull_defaultprinter.generate = compute_defaultprinter;
            pull_defaultprinter.MainThreadNotify = MarkDirty.DoNothing;

            pull_defnames.generate = compute_defnames;
            pull_defnames.MainThreadNotify = MarkDirty.DoNothing;

            pull_dontrecord.generate = compute_dontrecord;
            pull_dontrecord.MainThreadNotify = CheckDontRecord;

            pull_firstchoice.generate = compute_firstchoice;
            pull_firstchoice.MainThreadNotify = CheckFirstChoice;

            pull_groupedlist.generate = compute_groupedlist;
            pull_groupedlist.MainThreadNotify = CheckGroupedList;

            pull_hasselecteditems.generate = compute_hasselecteditems;
            pull_hasselecteditems.MainThreadNotify = MarkDirty.DoNothing;

            pull_offerprint.generate = compute_offerprint;
            // The offer-print notification goes through a FastNotify wrapper instead of being
            // passed as a plain method.
            pull_offerprint.MainThreadNotify = new FastNotify(CheckOfferPrint).DoFast;

            pull_printercollection.generate = compute_printercollection;
            pull_printercollection.MainThreadNotify = CheckPrinterCollection;

            pull_printinstruction.generate = compute_printinstruction;
            pull_printinstruction.MainThreadNotify = CheckPrintInstruction;
        }
        public PackageDetails()
        {
            // Captured before the other fields are set up, but checked only after they are. Pulls
            // must still run after every pull object below has been created.
            mysynch = EnhancedSyncContext.Cur();

            pull_offerprint = new PullProperty<bool>();

            pullf_dontrecord = new PullField<bool>();
            pull_dontrecord = new PullProperty<bool>();

            pull_printercollection = new PullCollection<WorkingPrinter> { computeMT = true };
            pull_defnames = new PullListProperty<string>() { computeMT = true };
            pull_defaultprinter = new PullProperty<WorkingPrinter>();

            pullf_currentprinter = new PullField<WorkingPrinter>();
            pull_currentprinter = new PullProperty<WorkingPrinter>();

            // Copy count starts at one.
            pullf_numcopies = new PullField<int>(1);
            pullf_singular = new PullField<FormClass.IFormInContext>();

            pull_choices = new PullListProperty<ChoosableAttachment>();
            pull_groupedlist = new PullCollection<object>();
            pull_firstchoice = new PullProperty<ChoosableAttachment>();

            // The lock starts off. lockedchanged lets pulls that read the lock recompute when it
            // changes.
            _locked = false;
            lockedchanged = new OneShotEvent();

            pull_printinstruction = new PullProperty<string>();
            pull_hasselecteditems = new PullProperty<bool>();
            pull_advice = new PullProperty<string>();
            toprint = new List<ChoosableAttachment>();
            togather = new List<ChoosableAttachment>();
            preparation = new List<ChoosableAttachment>();
            toaudit = new Dictionary<FormClass.IFormInContext, int>();

            // Raster choices offered to the UI. Their values match the clamping in the RasterRate
            // setter: 0 for off, then 96 up to 600.
            rrates = new RasterValue[] 
            {
                new RasterValue {Description = "Off", Value = 0},
                new RasterValue {Description = "96 dpi", Value = 96},
                new RasterValue {Description = "200 dpi(recommended)", Value = 200 },
                new RasterValue {Description = "300 dpi", Value = 300 },
                new RasterValue {Description = "400 dpi", Value = 400 },
                new RasterValue {Description = "500 dpi", Value = 500 },
                new RasterValue {Description = "600 dpi", Value = 600 }
            };
            logdata = new StringBuilder();
            tail = string.Empty;
            OnLogChange = null;
            RequestTwoSided = false;
            mixedpaper = false;
            varsize = null;
            layoutfigured = false;
            printchoices = null;
            currentchoice = null;
            currentfdoc = null;
            halted = false;
            OnHalted = null;
            // Replaced at each print start, because Halt cancels it and a cancelled token cannot
            // be reused.
            haltcancelsrc = new System.Threading.CancellationTokenSource();
            // A value of -1 means no page request is pending; CancelPage resets to the same value.
            pagebeingprepared = -1;
            physicalpageequivalent = -1;
            userob = null;
            pageready = false;
            lastexception = null;

            if (mysynch == null) throw new Exception("PackageDetails must be created in an enhanced synch context");

            Pulls();
        }
        #endregion
        #region Operations
        public override string Description
        {
            get { return "Multiple form print job"; }
        }
        #endregion
        #region Properties
        public bool OfferPrint
        {
            get { return pull_offerprint.Get(null); }
        }

        /// <summary>
        /// getlocked(m) subscribes this computation to lock changes, so the result flips when
        /// printing starts or ends. While locked it is false. Otherwise it follows the
        /// selected-item check.
        /// </summary>
        bool compute_offerprint(IMarkDirty m)
        {
            if (getlocked(m)) return false;
            return pull_hasselecteditems.Get(m);
        }
        void CheckOfferPrint()
        {
            _Raise("OfferPrint");
        }

        /// <summary>
        /// A change requested while printing is refused. RaiseDelayed then re-announces the
        /// unchanged value so that a bound control snaps back. The lock is read inside an MTWaits
        /// scope.
        /// </summary>
        public bool UseAddJob
        {
            get { return _useaddjob; }
            set
            {
                if (_useaddjob == value) return;
                using (new MTWaits())
                {
                    if (Locked)
                    {
                        RaiseDelayed("UseAddJob");
                        return;
                    }
                }
                _useaddjob = value;
                _Raise("UseAddJob");
            }
        }
        /// <summary>
        /// Listeners are held by PropertyChanges.EventManager against this instance, not in a
        /// delegate field, and _Raise fires through the same manager.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }
        internal void _Raise(string s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }
        /// <summary>
        /// Defers the event to the captured context, so it fires after the refusing setter has
        /// returned and a binding reads the restored value.
        /// </summary>
        internal void RaiseDelayed(string s)
        {
            mysynch.SchedBackground(new OneArgAction<string>(_Raise, s).Call);
        }
        // data configuration
        PullField<bool> pullf_dontrecord;
        PullProperty<bool> pull_dontrecord;
        /// <summary>
        /// True only when the user asked not to record, a printer has been chosen explicitly, and
        /// that printer does not demand recording. It reads the explicit field, not
        /// pull_currentprinter, so while the default printer is in use the result is false even if
        /// the request flag is set.
        /// </summary>
        bool compute_dontrecord(IMarkDirty m)
        {
            if (!pullf_dontrecord.Get(m)) return false;
            WorkingPrinter z = pullf_currentprinter.Get(m);
            if (z == null) return false;
            if (z.MustRecord) return false;
            return true;
        }
        void CheckDontRecord()
        {
            _Raise("DontRecord");
        }
        /// <summary>
        /// The setter compares against the cached computed value. Turning the option on is refused,
        /// and the old value re-announced, when the explicitly chosen printer must record. Turning
        /// it off is always stored.
        /// </summary>
        public bool DontRecord
        {
            get { return pull_dontrecord.Get(null); }
            set
            {
                if (value == pull_dontrecord.Current) return;
                if (value)
                {
                    var cp = pullf_currentprinter.Look;
                    if (cp != null && cp.MustRecord)
                    {
                        RaiseDelayed("DontRecord");
                        return;
                    }
                }
                pullf_dontrecord.Set(value);
            }
        }

        // printers
        PullCollection<WorkingPrinter> pull_printercollection;
        /// <summary>
        /// Builds the printer list from the names PrinterEnum reports, keyed by upper-cased full
        /// name; two names that differ only in case make ToDictionary throw. With no names the
        /// result is null. The developer flag comes from the "DB" data provider's
        /// "presentationDS:CanDevelop" value.
        /// </summary>
        IList<WorkingPrinter> compute_printercollection(IMarkDirty m)
        {
            var al = PrinterEnum.MyPrinters.GetPrinters(m);
            if ((al == null) || (!al.Any())) return null;
            var hashers = al.ToDictionary(bs => bs.fullname.ToUpper());
            var developer = false;
            var cx = m.GetResponsiveHandle();
            var dp = Repository.InProcess.Get<BriveRex.CTDataProviderBase>(cx, "DB");
            if (dp != null)
            {
                var o2 = dp.GetValueOf(cx, "presentationDS:CanDevelop");
                if (Policy.Cast.GetBoolean(o2)) developer = true;
            }


            // Print queues are enumerated through TrackedJob.GetInMainThread. Connection and local
            // queues are merged, any queue whose upper-cased full name is not among the reported
            // names is dropped, and the rest are sorted by queue name.
            var al2 = TrackedJob.GetInMainThread(() =>
            {
                var pserv = new PrintServer();
                var qsz = new List<PrintQueue>();
                qsz.AddRange(pserv.GetPrintQueues(new EnumeratedPrintQueueTypes[] { EnumeratedPrintQueueTypes.Connections }));
                qsz.AddRange(pserv.GetPrintQueues(new EnumeratedPrintQueueTypes[] { EnumeratedPrintQueueTypes.Local }));
                qsz.RemoveAll(lpi => !hashers.ContainsKey(lpi.FullName.ToUpper()));
                qsz.Sort((aq, bq) => string.Compare(aq.Name, bq.Name));
                var r = (from lpi in qsz select new WorkingPrinter(lpi, hashers)).ToList();
                // Four non-queue entries are always appended after the real queues, and developers
                // get two more UCDPrinter entries with the last argument set to true. For example,
                // three matching queues give seven entries, or nine for a developer.
                r.Add(new UCDExtractor());
                r.Add(new UCDFullExtractor());
                r.Add(new UCDPrinter("Freddie",null,false));
                r.Add(new UCDPrinter("FannieMae","FNMA",false));
                if (developer)
                {
                    r.Add(new UCDPrinter("Freddie", null, true));
                    r.Add(new UCDPrinter("FannieMae", "FNMA", true));
                }
                return r;
            }
                );
            return al2;
        }
        public IList<WorkingPrinter> PrinterCollection
        {
            get { return pull_printercollection.collection; }
        }
        void CheckPrinterCollection()
        {
            _Raise("PrinterCollection");
        }

        PullListProperty<string> pull_defnames;
        /// <summary>
        /// Returns up to two candidate names in priority order. The first is the FavoritePrinter
        /// value stored by the CurrentPrinter setter. The second is the system default queue's
        /// upper-cased full name. An empty or missing value is skipped.
        /// </summary>
        IEnumerable<string> compute_defnames(IMarkDirty m)
        {
            var r = new List<string>();
            var h = m.GetHandle();
            var s = Repository.InProcess.Get<string>(h, "FavoritePrinter");
            if (!string.IsNullOrEmpty(s)) r.Add(s);

            var s2 = TrackedJob.GetInMainThread(_defname);
            if (!string.IsNullOrEmpty(s2)) r.Add(s2);
            return r;
        }

        /// <summary>
        /// Runs through TrackedJob.GetInMainThread from compute_defnames. It returns null when
        /// there is no default queue.
        /// </summary>
        string _defname()
        {
            var pq = LocalPrintServer.GetDefaultPrintQueue();
            if (pq != null) return pq.FullName.ToUpper();
            return null;
        }

        PullProperty<WorkingPrinter> pull_defaultprinter;
        /// <summary>
        /// Picks the printer whose Key equals the first candidate name, then the second, and
        /// otherwise the first printer in the list. For example, if the favourite is no longer
        /// installed but the system default is, the system default wins. If neither matches, the
        /// first queue in name order is used.
        /// </summary>
        WorkingPrinter compute_defaultprinter(IMarkDirty m)
        {
            var ll = pull_printercollection.Get(m).ToList();
            if (ll.Count() == 0) return null;
            var defname = pull_defnames.Get(m).ToArray();
            if (!defname.Any()) return ll.First();
            var r = ll.FirstOrDefault(s => s.Key.Equals(defname[0]));
            if (r == null) if (defname.Length > 1) r = ll.FirstOrDefault(s => s.Key.Equals(defname[1]));
            if (r == null) return ll.First();
            return r;

        }

        PullField<WorkingPrinter> pullf_currentprinter;
        /// <summary>
        /// Also scheduled by the CurrentPrinter setter when a change is refused, so the UI re-reads
        /// the unchanged printer.
        /// </summary>
        void CheckCurrentPrinter()
        {
            RaiseDelayed("CurrentPrinter");
        }
        /// <summary>
        /// An explicit choice wins, and only when none has been made does the computed default
        /// apply.
        /// </summary>
        WorkingPrinter compute_currentprinter(IMarkDirty m)
        {
            return pullf_currentprinter.Get(m) ?? pull_defaultprinter.Get(m);
        }
        /// <summary>
        /// The equality and lock checks run inside MTWaits. While printing, the change is refused
        /// and the current value re-announced. A non-null key is saved as FavoritePrinter, and the
        /// candidate names are marked dirty so the default is recomputed with it first.
        /// </summary>
        public WorkingPrinter CurrentPrinter
        {
            get { return pull_currentprinter.Get(null); }
            set
            {
                using (new MTWaits())
                {
                    if (CurrentPrinter == value) return;
                    if (Locked)
                    {
                        TrackedJob.SchedBackground(CheckCurrentPrinter);
                        return;
                    }
                }
                pullf_currentprinter.Set(value);
                if ((value != null) && (value.Key != null))
                {
                    Repository.InProcess.SetValue("FavoritePrinter", value.Key.ToString());
                    pull_defnames.SetDirty();
                }
            }
        }
        internal PullProperty<WorkingPrinter> pull_currentprinter;

        // number of copies
        void CheckNumCopies()
        {
            _Raise("NumCopies");
        }
        internal PullField<int> pullf_numcopies;
        /// <summary>
        /// Same refusal pattern as CurrentPrinter. The comparison uses the field's present value,
        /// so setting the same count does nothing.
        /// </summary>
        public int NumCopies
        {
            get { return pullf_numcopies.Get(null); }
            set
            {
                if (value == pullf_numcopies.Look) return;
                using (new MTWaits())
                {
                    if (Locked)
                    {
                        TrackedJob.SchedBackground(CheckNumCopies);
                        return;
                    }
                }
                pullf_numcopies.Set(value);
            }
        }
        public IEnumerable<int> AllowedCopies
        {
            get { return allowed; }
        }

        internal PullField<FormClass.IFormInContext> pullf_singular;
        internal PullListProperty<ChoosableAttachment> pull_choices;
        /// <summary>
        /// While locked, the previous list is returned unchanged, so the choices stay frozen during
        /// a print. A single form set in pullf_singular yields a one-item list, or null if no
        /// attachment can be made for it. Otherwise every form from the "PrintableImages" pull
        /// becomes a choice, with its list position as its original order. Forms that give no
        /// attachment are dropped, and an empty source gives null.
        /// </summary>
        IEnumerable<ChoosableAttachment> compute_choices(IMarkDirty m)
        {
            if (getlocked(m)) return pull_choices.Current;

            var pv = pullf_singular.Get(m);
            if (pv != null)
            {
                var xx = ChoosableAttachment.FindOrCreate(pv, this, 0);
                if (xx == null) return null;
                return new ChoosableAttachment[] { xx };
            }
            // find everything with an Image event
            var accepted = Repository.InProcess.Pull<IEnumerable<FormClass.IFormInContext>>(m, "PrintableImages").ToList();
            if (!accepted.Any()) return null;
            return (from a in accepted.Select((a, n) => ChoosableAttachment.FindOrCreate(a, this, n))
                    where a != null
                    select a).ToList();

        }

        internal PullCollection<object> pull_groupedlist;
        public IList<object> GroupedList
        {
            get { return pull_groupedlist.collection; }
        }
        void CheckGroupedList()
        {
            _Raise("GroupedList");
        }
        /// <summary>
        /// Sorts the choices by step number, then by original order; two choices on the same form
        /// compare by original order alone. A grouper header is emitted before each run of equal
        /// step numbers and collects that run's items for group select and deselect. Example: A
        /// (step 2, order 0), B (step 1, order 1), C (step 2, order 2) gives [group 1, B, group 2,
        /// A, C].
        /// </summary>
        IEnumerable<object> compute_groupedlist(IMarkDirty m)
        {
            var lx = pull_choices.Get(m).ToList();
            if (!lx.Any()) return new object[0];
            lx.Sort(delegate(ChoosableAttachment ch1, ChoosableAttachment ch2)
            {
                if (ch1 == ch2) return 0;
                if (ch1 == null) return -1;
                if (ch2 == null) return 1;
                if (ch1.Form == ch2.Form) return ch1.OrigOrder - ch2.OrigOrder;
                var x = ch1.Form.pull_stepnumber.Get(m) - ch2.Form.pull_stepnumber.Get(m);
                if (x == 0) x = ch1.OrigOrder - ch2.OrigOrder;
                return x;
            }
            );
            // Starts at -1, so the first item always opens a group unless its step number is -1.
            var lastform = -1;
            ChoosingGrouper<ChoosableAttachment> cgr = null;
            var rq = new List<object>();
            foreach (var a in lx)
            {
                var sn = a.Form.pull_stepnumber.Get(m);
                if (sn != lastform)
                {
                    lastform = sn;
                    cgr = new ChoosingGrouper<ChoosableAttachment>()
                    {
                        Name = a.Form.Step,
                        ItemGet = (i, mh) => i.pull_printselected.Get(mh).GetValueOrDefault(),
                        ItemSet = (i, v) => i.PrintSelected = v
                    };
                    rq.Add(cgr);
                }
                rq.Add(a);
                if (cgr != null) cgr.Add(a);
            }
            return rq;
        }



        internal PullProperty<ChoosableAttachment> pull_firstchoice;
        /// <summary>
        /// The first choice in the unsorted choices list, or null when there are none.
        /// </summary>
        ChoosableAttachment compute_firstchoice(IMarkDirty m)
        {
            return pull_choices.Get(m).FirstOrDefault();
        }
        void CheckFirstChoice()
        {
            _Raise("FirstChoice");
        }
        public ChoosableAttachment FirstChoice
        {
            get { return pull_firstchoice.Get(null); }
        }
        // locks
        internal bool _locked;
        internal OneShotEvent lockedchanged;
        /// <summary>
        /// Every read adds the caller again, so any computation that depends on the lock subscribes
        /// anew each time it runs. A null mark is not subscribed.
        /// </summary>
        internal bool getlocked(Action a)
        {
            lockedchanged.Add(a);
            return _locked;
        }
        internal bool getlocked(IMarkDirty a)
        {
            if (a != null) lockedchanged.Add(a.GetHandle());
            return _locked;
        }

        /// <summary>
        /// Reading the property subscribes CheckLocked, which then raises both Locked and NotLocked
        /// on the next change. The setter fires lockedchanged only when the value actually changes.
        /// </summary>
        public bool Locked
        {
            get { return getlocked(CheckLocked); }
            internal set
            {
                if (_locked == value) return;
                _locked = value;
                lockedchanged.Fire();
            }
        }
        void CheckLocked()
        {
            _Raise("Locked");
            _Raise("NotLocked");
        }
        public bool NotLocked
        {
            get { return !Locked; }
        }

        void CheckPrintInstruction() { _Raise("PrintInstruction"); }
        PullProperty<string> pull_printinstruction;
        /// <summary>
        /// Counts the selected choices, treating an unset selection as selected. The text follows
        /// the count: zero asks for a selection, above MaxTotalXps - 1 reports the limit, and
        /// otherwise the count is shown. For example, 1 gives "Print 1 Document" and 3 gives "Print
        /// 3 Documents". While locked the text is "Printing..." and nothing else is counted.
        /// </summary>
        string compute_printinstruction(IMarkDirty m)
        {
            if (getlocked(m)) return "Printing...";
            var tp = pull_choices.Get(m).Where(a => a.pull_printselected.Get(m).GetValueOrDefault(true)).ToList();
            int s = tp.Count;
            if (s <= 0) return "Select Documents";
            if (s > XPSReader2.MaxTotalXps - 1) return "Exceeded max of " + (XPSReader2.MaxTotalXps - 1);
            return "Print " + s + " Document" + (s > 1 ? "s" : "");
        }
        public string PrintInstruction
        {
            get { return pull_printinstruction.Get(null); }
        }
        internal PullProperty<bool> pull_hasselecteditems;
        /// <summary>
        /// Applies the same count and range as compute_printinstruction, so print is offered
        /// exactly when the instruction names a count.
        /// </summary>
        bool compute_hasselecteditems(IMarkDirty m)
        {
            var choices = pull_choices.Get(m).ToList();
            var tp = choices.Where(a => a.pull_printselected.Get(m).GetValueOrDefault(true)).ToList();
            int s = tp.Count;
            if (s < 1) return false;
            if (s > XPSReader2.MaxTotalXps - 1) return false;
            return true;
        }

        PullProperty<string> pull_advice;
        /// <summary>
        /// Returns the warning as soon as any selected choice has a scale other than exactly 100;
        /// otherwise the advice is null.
        /// </summary>
        string compute_advice(IMarkDirty m)
        {
            var choices = pull_choices.Get(m).ToList();
            if (choices.Any(a => a.pull_printselected.Get(m).GetValueOrDefault(true)
                && (a.pull_scale.Get(m) != 100d)))
                return "One or more documents will be printed at a non-optimal size. See the Warnings column for details.";
            return null;
        }
        public string Advice
        {
            get { return pull_advice.Get(null); }
        }
        void CheckAdvice()
        {
            _Raise("Advice");
        }

        #endregion
        #region Printing
        /// <summary>
        /// toprint holds the selection snapshot taken by BeginPrint. togather is a copy of it, and
        /// preparation holds the items whose version must be prepared before imaging.
        /// </summary>
        List<ChoosableAttachment> toprint;
        List<ChoosableAttachment> togather;
        List<ChoosableAttachment> preparation;
        /// <summary>
        /// Set by Halt; BgPrint and the page requests check it and stop.
        /// </summary>
        bool halted;
        System.Threading.CancellationTokenSource haltcancelsrc;

        void VisuallyEndPrinting(bool success)
        {

        }
        /// <summary>
        /// Only choices explicitly marked selected are returned, since an unset selection counts as
        /// false here.
        /// </summary>
        internal List<ChoosableAttachment> GetSelected(IMarkDirty m)
        {
            var list = pull_choices.Get(m).Where(a => a.pull_printselected.Get(m).GetValueOrDefault()).ToList();
            return list;
        }
        /// <summary>
        /// Returns true when printing may proceed without any storage step: while locked, with
        /// nothing selected, with no future versions, or when the first future version's container
        /// key is above zero. Otherwise it asks the registered "CommitFolderBeforeProceeding"
        /// handler to assign storage and returns its answer. Every failure or refusal is logged and
        /// returns false.
        /// </summary>
        public async Task<bool> CheckFolderCommit()
        {
            if (_locked) return true;
            ClearLog();
            List<ChoosableAttachment> toprint;
            try
            {
                // The selection is read through SyncEval with a 10-second limit. A timeout throws,
                // and the catch below turns it into a logged failure.
                var sev = new SyncEval<List<ChoosableAttachment>>(GetSelected) { AllowDefault = false, ThrowOnTimeout = true };
                toprint = await sev.Get(TimeSpan.FromSeconds(10));
            }
            catch (Exception err)
            {
                AppendLog("Error preparing list of print jobs: " + err.Message);
                VisuallyEndPrinting(false);
                return false;
            }
            if (!toprint.Any()) return true;
            var needprep = (from tp in toprint where tp.VersionToPrint is FutureVersion select tp).ToList();
            if (!needprep.Any()) return true;
            // Only the first future version's context decides whether storage exists; the other
            // items are not inspected.
            var cx = needprep.First().VersionToPrint.Context;
            if (cx == null)
            {
                AppendLog("Unable to determine if folder has assigned storage via Context");
                VisuallyEndPrinting(false);
                return false;
            }
            var mc = cx.MyContainer;
            if (mc == null)
            {
                AppendLog("Unable to determine if folder has assigned storage via container");
                VisuallyEndPrinting(false);
                return false;
            }
            if (mc.GetKey<long>() > 0) return true;
            AppendLog("Assigning storage for folder...");
            var CommitFolderBeforeProceeding = Repository.InProcess.Call<Task<bool>>("CommitFolderBeforeProceeding", null); // handler is in clientside - so we aren't including the overloaded static method calls here
            if (CommitFolderBeforeProceeding == null)
            {
                AppendLog("Unable to determine method to commit folder storage");
                VisuallyEndPrinting(false);
                return false;
            }
            try
            {
                var b = await CommitFolderBeforeProceeding;
                if (!b)
                {
                    AppendLog("Job cancelled - folder storage assignment was declined");
                    VisuallyEndPrinting(false);
                    return false;
                }
            }
            catch (Exception err)
            {
                AppendLog("Error trying to commit folder storage: " + err.Message);
                VisuallyEndPrinting(false);
                return false;
            }
            return true;

        }


        /// <summary>
        /// Refuses to start while a print is underway, and refuses an empty selection. The
        /// selection snapshot allows 4 seconds. Locking happens before any dialog, so choices
        /// freeze from then on. The finally block releases the lock however BgPrint ends.
        /// </summary>
        public async Task<bool> BeginPrint()
        {
            if (Locked)
            {
                Message.Show("Printing is already underway. Please wait until the last batch print job is complete.");
                VisuallyEndPrinting(false);
                return false;
            }

            ClearLog();
            // this is tricky - can't just hit the db from jsbg thread
            // and we certainly can't do this from mainthread.
            // just probe, not too serious if it's wrong.
            toprint = await new SyncEvalPull<List<ChoosableAttachment>>(GetSelected).Get(TimeSpan.FromSeconds(4));
            if (!toprint.Any())
            {
                Message.Show("There does not appear to be any items selected for printing.");
                VisuallyEndPrinting(false);
                return false;
            }
            // Resets the halt state and creates a fresh cancellation source, because a previous
            // Halt may have cancelled the old one.
            Locked = true;
            halted = false;
            OnHalted = null;
            haltcancelsrc = new System.Threading.CancellationTokenSource();
            lastexception = null;

            try
            {

                preparation = (from tp in toprint where tp.VersionToPrint is FutureVersion select tp).ToList();
                if (preparation.Any())
                {
                    var futures = (from pr in preparation select pr.VersionToPrint).OfType<FutureVersion>().ToList();
                    // Only corrections count toward signatures. Each contributes its
                    // SignatureCount pull, or 0 when that value is not an int. For example,
                    // corrections with 1 and 2 signatures give "3 signatures will need to be
                    // redone."
                    var tc = futures.Where(pr => pr.correction).ToList();
                    int sigcount = 0;
                    if (tc.Any()) sigcount = tc.Sum(tci => tci.live.Pull(null, "SignatureCount") as int? ?? 0);
                    var checkoffs = new List<BriveRex.IWaivable>();
                    if (sigcount > 0) checkoffs.Add(new BriveRex.Acknowledgement { FullComment = sigcount.ToString() + " signature" + (sigcount > 1 ? "s" : "") + " will need to be redone." });
                    foreach (var fu in futures)
                    {
                        if (fu.waive != null) checkoffs.AddRange(fu.waive.OfType<BriveRex.IWaivable>());
                    }
                    // The acknowledgement and every waivable entry from the futures go into one
                    // dialog, and printing stops unless that dialog returns true.
                    if (checkoffs.Any())
                    {
                        var dnd = new DeemedNecessary(checkoffs);
                        if (!(dnd.SafeShowDialog().GetValueOrDefault()))
                        {
                            VisuallyEndPrinting(false);
                            return false;
                        }
                    }
                }


                // occasionally need to preprint stuff, and should replace versiontoprint with result
                // it's up to individual job to handle filing, and update bookkeeping data
                togather = new List<ChoosableAttachment>(toprint);
                return await BgPrint();
            }
            finally
            {
                Locked = false;
            }
        }
        /// <summary>
        /// Reads the current printer with a 2-second limit and fails when it is missing or its
        /// driver is marked defective. Each loop pass first stops if halted. While preparation
        /// items remain, it prepares one per pass. After that it drops items that are errored or
        /// already have XPS, and when none are left it finishes. Otherwise it reports progress and
        /// waits 300 ms.
        /// </summary>
        async Task<bool> BgPrint()
        {
            var remaining = toprint.ToList();
            WorkingPrinter h0;
            h0 = await new SyncEvalPull<WorkingPrinter>(m => pull_currentprinter.Get(m)) { AllowDefault = false }.Get(TimeSpan.FromSeconds(2));
            if ((h0 == null)|| (h0.DriverDefective))
            {
                AppendLog("The selected printer is unavailable.");
                VisuallyEndPrinting(false);
                return false;
            }
            try
            {
                while (true)
                {
                    if (halted) return false;
                    if (preparation.Any())
                    {
                        bool preprint;
                        // The printer's pre-print pass sees the whole remaining preparation list
                        // before each item is taken off it.
                        preprint = await h0.PrePrintPass(this, preparation, false);

                        if (!preprint)
                        {
                            VisuallyEndPrinting(false);
                            return false;
                        }
                        var pj = preparation.First();
                        preparation.RemoveAt(0);
                        var fu = pj.VersionToPrint as FutureVersion;
                        var fi2 = fu.live;
                        AppendLog("Imaging " + fi2.Description + "...");
                        // The cancellation token lets Halt abort this step. The result is an
                        // Exception, a prepared form, or anything else, which is treated as a
                        // cancel.
                        var x = await fi2.PrepareCorrectTaskAsync(haltcancelsrc.Token);
                        var ex = x as Exception;
                        if (ex != null)
                        {
                            AppendLog("Unable to prepare document for printing.");
                            AppendLog(ex.Message);
                            AppendLog("Halting...");
                            VisuallyEndPrinting(false);
                            return false;
                        }
                        var fi = x as FormClass.IFormInContext;
                        if (fi == null)
                        {
                            AppendLog("Prepare/correct cancelled. Halting...");
                            VisuallyEndPrinting(false);
                            return false;
                        }
                        // A completed form whose number differs from the expected one ends the job
                        // through DonePrinting(false), after logging both numbers.
                        if (pj.Number != fi.NumberAsForm)
                        {
                            AppendLog("WARNING: Expected completion of form " + pj.Number + ";  notified that form " + fi.NumberAsForm + " was completed instead.");
                            return await DonePrinting(false);
                        }
                        fi.GetXps();
                        // The prepared form replaces the version to print, and the watermark is
                        // made dirty so it is recomputed for the new version.
                        pj.DynamicVersionToPrint = fi;
                        pj.pull_watermark.SetDirtyAndClear();
                        pj = null;
                        continue;
                    }

                    // remove any images we can't XPS
                    remaining.RemoveAll(a => !string.IsNullOrEmpty(a.Error));
                    // remove any images that are already XPS ready
                    remaining.RemoveAll(a => a.XpsReady && (a.ActualPages >= 0));

                    if (!remaining.Any())
                    {
                        WriteLog("  All images retrieved. Printing underway...");
                        bool a;
                        a = await FinishPrinting();
                        return a;
                    }

                    // there are still some to gather
                    int total = toprint.Count();
                    WriteLog("  " + (total - remaining.Count) + " of " + total + " image(s) retrieved...");
                    await Task.Delay(300);
                }
            }
            catch (Exception err)
            {
                AppendLog("Error preparing document(s) for printing: " + err.Message);
                VisuallyEndPrinting(false);
                return false;
            }
        }


        ChoosableAttachment currentchoice;
        FixedDocumentSequence currentfdoc;

        /// <summary>
        /// Adds the current choice's document copies to the count for its version-to-print form.
        /// This applies only to attachment versions, and only when the choice was served from an
        /// XPS document. GetFixed calls it when leaving a choice, and DonePrinting calls it on
        /// success for the last choice. For example, the same form printed twice with 2 and 1
        /// copies records 3.
        /// </summary>
        void AuditCurrentChoice()
        {
            if (currentchoice == null) return;
            if (currentfdoc == null) return;
            var fc = currentchoice.pullf_ver2print.Look;
            if (fc == null) return;
            if (!fc.IsAttachment) return;
            if (toaudit.ContainsKey(fc)) toaudit[fc] += currentchoice.pullf_doccopies.Look;
            else toaudit[fc] = currentchoice.pullf_doccopies.Look;
        }

        Dictionary<FormClass.IFormInContext, int> toaudit;
        /// <summary>
        /// Takes and clears the pending counts, then does nothing if DontRecord resolves true
        /// within 3 seconds. The first form's context supplies the container and the transaction
        /// type. One record is created per form, holding the printer name, the login name, the UTC
        /// time and the form's "Event" provider. The printer's JSON details for that copy count are
        /// added when available. RecordOtherData runs once at the end.
        /// </summary>
        async Task RecordAudit()
        {
            var ua = toaudit.ToArray();
            toaudit.Clear();
            if (ua.Any())
            {
                var timeoutcheck = await (new SyncEvalPull<bool>(pull_dontrecord.Get).Get(TimeSpan.FromSeconds(3)));
                if (!timeoutcheck)
                {
                    BriveRex.CTDataProviderBase dp = ua.First().Key.Context;
                    if (dp != null)
                    {
                        var ct = dp.MyContainer;
                        if (ct != null)
                        {

                            // get the printer info
                            var tran = dp.LookupTran("50.$$");
                            if (tran != null)
                            {
                                var cp = await new SyncEvalPull<WorkingPrinter>(pull_currentprinter.Get) { AllowDefault = false }.Get(TimeSpan.FromSeconds(3));
                                var pn = cp ?.Name;
                                var username = await new SyncEvalPull<string>(m => Repository.InProcess.Pull<string>(m, "LoginName")) { AllowDefault = false }.Get(TimeSpan.FromSeconds(3));
                                foreach (var u in ua)
                                {
                                    var fic = u.Key;
                                    // A non-attachment form, a missing event provider or a failed
                                    // record creation leaves the method at once, and later entries
                                    // are not recorded.
                                    if (!fic.IsAttachment) return;
                                    var dt = await new SyncEvalPull<BriveRex.CTDataProviderBase>(m =>
                                   {
                                       return ((CT.IPullPropertySource)(fic)).Pull(m, "Event") as BriveRex.CTDataProviderBase;
                                   }) { AllowDefault = false }.Get(TimeSpan.FromSeconds(3));
                                    if (dt == null) return;

                                    var nt = ct.CreateOne(tran);
                                    if (nt == null) return;
                                    nt.SetValueOf("$$147", pn);
                                    nt.SetValueOf("$$146", username);
                                    nt.SetValueOf("$$148", DateTime.UtcNow);
                                    nt.SetValueOf("$$154", dt);
                                    var jj = cp ?.AllDetails(u.Value);
                                    if (jj != null)
                                        nt.SetValueOf("RT23491", CTJSON.JSONSerialization.Serialize(jj));
                                }
                                cp ?.RecordOtherData(ct.MainFolder, this);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// The order matters: the last choice is audited before the layout is cleared, because
        /// clearing drops currentchoice. Unlocking comes before Decheck, so the unfrozen choice
        /// list is the one that gets deselected. Auditing happens only on success.
        /// </summary>
        async Task<bool> DonePrinting(bool success)
        {
            AppendLog("Done.");
            if (success)
            {
                AuditCurrentChoice();
                await RecordAudit();
            }
            SetLayout(false);
            Locked = false;
            VisuallyEndPrinting(success);
            await Decheck();
            return success;
        }

        /// <summary>
        /// Deselects every choice and drops its live paginator so the next job starts empty. A
        /// choice list that is not available within 4 seconds is left alone.
        /// </summary>
        async Task Decheck()
        {
            var choices = await new SyncEvalPull<IEnumerable<ChoosableAttachment>>(pull_choices.Get).Get(TimeSpan.FromSeconds(4));
            if (choices == null) return;
            foreach (var ch in choices.ToList())
            {
                ch.PrintSelected = false;
                ch.livepgin = null;
            }
        }

        void CheckRasterRate()
        {
            _Raise("RasterRate");
        }

        RasterValue[] rrates;
        public RasterValue[] RasterRates
        {
            get { return rrates; }
        }
        public class RasterValue
        {
            public string Description { get; set; }
            public int Value { get; set; }
        }
        /// <summary>
        /// Stored in the process repository. The getter's handle raises RasterRate when the stored
        /// value changes. The setter clamps its input: 50 becomes 0 (off), 150 stays 150, and 700
        /// becomes 600.
        /// </summary>
        public int RasterRate
        {
            get { return Repository.InProcess.Get<int>(new Handle(CheckRasterRate), "RasterRate"); }
            set
            {
                if (value < 96) value = 0;
                else if (value > 600) value = 600;
                Repository.InProcess.SetValue("RasterRate", value);
            }
        }

        /// <summary>
        /// Suffix for counts: empty only for exactly one, so 0 and 2 both get "s".
        /// </summary>
        public static string plural(int n)
        {
            if (n == 1) return string.Empty;
            return "s";
        }



        /// <summary>
        /// Logs the message, plus the extra text when it is a non-empty string, and reports the
        /// exception. The job then ends as failed unless the extra value is the boolean false.
        /// EmitLivePage passes false because it calls Halt itself.
        /// </summary>
        internal void GeneralHandler(Exception ex, object more)
        {
            AppendLog("ERROR: " + ex.Message);
            if ((more != null) && (more is string) && (!string.IsNullOrEmpty(more.ToString()))) AppendLog(more.ToString());
            ErrorManagement.WriteToLog("ERROR in printing:\r\n");
            ErrorManagement.ReportException(ex);
            if ((more != null)
                && (more is bool) && (!((bool)more))) return;
            DonePrinting(false);
        }

        internal void GeneralHandler(Exception ex)
        {
            GeneralHandler(ex, null);
        }


        /// <summary>
        /// Opens the file with its associated application from a background job. If that fails, the
        /// file's path is shown instead.
        /// </summary>
        internal static async Task<bool> DisplayXpsFile(string fname, PackageDetails pack)
        {
            await Task.Delay(0);
            System.Diagnostics.ProcessStartInfo inf = new System.Diagnostics.ProcessStartInfo();
            inf.FileName = fname;
            Action loadxpsbackground = delegate()
            {
                try
                {

                    using (var v = System.Diagnostics.Process.Start(inf))
                    {
                    }
                }
                catch
                {
                    Message.Show("Print job contained in file " + inf.FileName);
                }
            };
            TrackedJob.SchedBackground(loadxpsbackground);
            return true;
        }


        /// <summary>
        /// There are three routes. A printer that handles XPS takes the file itself and reports
        /// success. With UseAddJob off, the document sequence is written through the writer with
        /// the given ticket. Otherwise the file is passed to the printer. The temp file is deleted
        /// only after success on the last two routes. A failure on the pass-through route logs the
        /// retained file path and ends the job.
        /// </summary>
        async Task<bool> ToPrinter(CTPrintJob job, XpsDocumentWriter pq, PrintTicket ptick)
        {
            try
            {
                AppendLog("Sending print job to designated printer...");
                WorkingPrinter curprint = pull_currentprinter.Current;
                if (curprint.IsXps)
                {
                    var ret = await curprint.HandleXps(job.filename, this);
                    ret = await DonePrinting(ret);
                    return ret;
                }
                if (!UseAddJob) // just a debug flag
                {
                    using (var xdoc = new XpsDocument(job.filename, System.IO.FileAccess.Read))
                    {
                        var pagin = xdoc.GetFixedDocumentSequence();
                        pq.Write(pagin, ptick);
                    }
                    bool ret = await DonePrinting(true);
                    System.IO.File.Delete(job.filename);
                    return ret;
                }
                try
                {
                    await curprint.PassXpsFileTaskAsync(mysynch, ptick, job.filename);
                    await DonePrinting(true);
                    System.IO.File.Delete(job.filename);
                    return true;
                }
                catch (Exception err)
                {
                    GeneralHandler(err, "Print job retained in temp file: " + job.filename);
                }
            }
            catch (Exception ex)
            {
                GeneralHandler(ex);
            }
            return false;
        }


        /// <summary>
        /// Only fixed-page ticket requests get a per-page ticket. The sequence number is handed to
        /// GetPrintTicket, which ignores it and decides from the current choice.
        /// </summary>
        void pq_WritingPrintTicketRequired(object sender, WritingPrintTicketRequiredEventArgs e)
        {
            ThreadGather.Detect();
            if (e.CurrentPrintTicketLevel != PrintTicketLevel.FixedPagePrintTicket) return;
            var pk = GetPrintTicket(e.Sequence);
            if (pk == null) return;
            e.CurrentPrintTicket = pk;
        }

        /// <summary>
        /// RequestTwoSided is true when any captured choice is not one-sided. mixedpaper follows
        /// the printer's "Mixed" paper setting. varsize remembers the last paper size sent in a
        /// ticket.
        /// </summary>
        internal bool RequestTwoSided;
        internal bool mixedpaper = false;
        internal PageMediaSize varsize;

        bool layoutfigured = false;
        List<ChoosableAttachment> printchoices;
        /// <summary>
        /// Emits a ticket only when paper is mixed and the current choice's paper size name differs
        /// from the last one sent. A run of same-size pages therefore gets one ticket. Example: A
        /// on letter then B on legal gives a letter ticket on A's first page, nothing for the rest
        /// of A, and a legal ticket on B's first page.
        /// </summary>
        public override PrintTicket GetPrintTicket(int pgz)
        {
            if (!mixedpaper) return null;
            if (currentchoice == null) return null;
            if ((varsize == null)
                || (varsize.PageMediaSizeName != currentchoice.PaperSize.PageMediaSizeName))
            {
                varsize = currentchoice.PaperSize;
                return new PrintTicket { PageMediaSize = varsize };
            }
            return null;
        }
        /// <summary>
        /// SetLayout(true) captures the choices that are selected and have XPS ready. If none
        /// qualify, the job ends as failed. Otherwise PrintPaper drives the output, and any
        /// exception it throws ends the job through GeneralHandler.
        /// </summary>
        async Task<bool> FinishPrinting()
        {
            SetLayout(true);
            if (!printchoices.Any())
            {
                return await DonePrinting(false);
            }
            else
            {
                try
                {
                    return await PrintPaper(null);
                }
                catch (Exception ex)
                {
                    GeneralHandler(ex);
                }
            }
            return false;
        }


        async void pq_WritingCancelled(object sender, WritingCancelledEventArgs e)
        {
            ThreadGather.Detect();
            AppendLog("Printing cancelled.");
            await DonePrinting(false);
        }

        /// <summary>
        /// Success requires both no error and no cancellation.
        /// </summary>
        async void pq_WritingCompleted(object sender, WritingCompletedEventArgs e)
        {
            if (e.Error != null) AppendLog("ERROR: " + e.Error.Message);
            await DonePrinting((e.Error == null) && !e.Cancelled);
        }

        void pq_WritingProgressChanged(object sender, WritingProgressChangedEventArgs e)
        {
            ThreadGather.Detect();
            WriteLog("   " + e.ProgressPercentage + "% completed");
        }
        #endregion
        #region Saving
        /// <summary>
        /// logdata holds completed lines, and tail holds one replaceable progress line shown after
        /// them. AppendLog adds a line and clears the tail, while WriteLog only replaces the tail.
        /// For example, "3 of 5" followed by "4 of 5" leaves only the latter visible.
        /// </summary>
        StringBuilder logdata;
        string tail;

        public string Log { get { return logdata.ToString() + tail; } }
        public event EventHandler<EventArgs> OnLogChange;
        void RaiseLogChange()
        {
            if (OnLogChange != null) OnLogChange(null, null);
            _Raise("Log");
        }
        internal void ClearLog()
        {
            // A call made off the main thread re-schedules itself there, so the buffer and events
            // are touched only on the main thread; AppendLog and WriteLog do the same.
            if (!TrackedJob.IsInMainThread())
            {
                TrackedJob.SchedAfter(ClearLog);
                return;
            }
            logdata.Remove(0, logdata.Length);
            tail = string.Empty;
            RaiseLogChange();
        }
        internal void AppendLog(string k)
        {
            if (!TrackedJob.IsInMainThread())
            {
                TrackedJob.SchedAfter(() => AppendLog(k));
                return;
            }
            logdata.AppendLine(k);
            tail = string.Empty;
            RaiseLogChange();
        }
        internal void WriteLog(string k)
        {
            if (!TrackedJob.IsInMainThread())
            {
                TrackedJob.SchedAfter(() => WriteLog(k));
                return;
            }
            tail = k;
            RaiseLogChange();
        }


        #endregion
        #region Paginating

        public DocumentPaginator DocumentPaginator { get { return this; } }
        public override IDocumentPaginatorSource Source
        {
            get
            {
                return this;
            }
        }
        /// <summary>
        /// Size is 0 by 0 with no printer, and 816 by 1344 when the printer's media size is
        /// unknown. Otherwise the media width and height are used, with a missing dimension
        /// becoming 0. Assignments are ignored.
        /// </summary>
        public override System.Windows.Size PageSize
        {
            get
            {
                if (CurrentPrinter == null) return new System.Windows.Size(0, 0);
                var v = CurrentPrinter.pull_pagemediasize.Get(ForceWait.Handle);
                if (v == null) return new Size(816, 1344);
                return new System.Windows.Size(v.Width.GetValueOrDefault(), v.Height.GetValueOrDefault());
            }
            set
            {
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so a second SetLayout(true) keeps the first
        /// snapshot. Turning the layout on also takes the lock and resets the halt state if not
        /// already locked, for when the print system asks for a page count directly. Turning it off
        /// drops the current document and choice.
        /// </summary>
        void SetLayout(bool value)
        {
            if (value == layoutfigured) return;
            if (value && !Locked)
            {
                Locked = true;
                halted = false;
                OnHalted = null;
                haltcancelsrc = new System.Threading.CancellationTokenSource();
                lastexception = null;
            }
            layoutfigured = value;
            if (!value)
            {
                currentfdoc = null;
                currentchoice = null;
                printchoices = null;
            }
            else
            {
                // Only choices that are selected and have XPS ready become pages, in choice-list
                // order.
                printchoices = (from a in pull_choices.Get(ForceWait.Handle)
                                where a.pull_printselected.Get(ForceWait.Handle).GetValueOrDefault() && a.pull_xpsready.Get(ForceWait.Handle)
                                select a).ToList();
                RequestTwoSided = printchoices.Any(a =>
                {
                    var j = a.pull_effectivesides.Get(ForceWait.Handle);
                    return j != Duplexing.OneSided;
                }
            );
                var q = CurrentPrinter;
                if (q == null) mixedpaper = false;
                else mixedpaper = q.UsePaper == "Mixed";
                varsize = null;
            }

        }

        /// <summary>
        /// Pages in one copy of the whole job; it is 0 before the layout is captured or when
        /// nothing qualifies. PageCount multiplies it by NumCopies: choices of 3 and 2 pages with 2
        /// copies give 10.
        /// </summary>
        int OnePassCount
        {
            get
            {
                if (!layoutfigured) return 0;
                if (!printchoices.Any()) return 0;
                return printchoices.Sum(a => a.DocPagesToPrint);
            }
        }
        public override int PageCount
        {
            get
            {
                return OnePassCount * NumCopies;
            }
        }
        public override bool IsPageCountValid { get { return layoutfigured; } }
        public override void ComputePageCount()
        {
            SetLayout(true);
        }
        public override void ComputePageCountAsync()
        {
            ComputePageCountAsync(null);
        }
        /// <summary>
        /// Computes the layout synchronously, then raises completion with the caller's state.
        /// </summary>
        public override void ComputePageCountAsync(object userState)
        {
            ComputePageCount();
            OnComputePageCountCompleted(new System.ComponentModel.AsyncCompletedEventArgs(null, false, userState));
        }
        /// <summary>
        /// Maps a job-wide page to a choice and a page within it. The page is first reduced modulo
        /// the one-pass count, so each copy repeats. The choices are then walked, subtracting each
        /// one's page total. Example: A with 4 pages (2 pages by 2 copies) and B with 3 gives 7 per
        /// pass; page 9 becomes 2, lands in A, and with A's 2 copies becomes 2 % 2 = 0. Negative
        /// pages, no layout or an empty pass give false.
        /// </summary>
        bool GetFixed(ref int pageNumber)
        {
            if (pageNumber < 0) return false;
            // first tier - figure out which document
            if (!layoutfigured) return false;
            int k = OnePassCount;
            if (k <= 0) return false;
            int consume = pageNumber % k;
            var wrap = printchoices.SkipWhile(delegate(ChoosableAttachment a)
            {
                if (a.DocPagesToPrint <= consume)
                {
                    consume -= a.DocPagesToPrint;
                    return true;
                }
                return false;
            }).FirstOrDefault();
            if (wrap == null) return false;
            // second tier - figure out which page of the document
            if ((wrap.PagesToPrint > 0) && (wrap.DocCopies > 1)) pageNumber = consume % wrap.PagesToPrint;
            else pageNumber = consume;
            // On a change of choice the previous one is audited first. Attachments are then read
            // from their XPS document, and other forms from their live paginator.
            if (wrap != currentchoice)
            {
                AuditCurrentChoice();
                currentchoice = wrap;
                if (!currentchoice.VersionToPrint.IsAttachment)
                {
                    currentfdoc = null;
                }
                else
                {
                    var xps = wrap.Xps as BriveRex.XpsDoc;
                    if (xps != null)
                    {
                        currentfdoc = xps.GetFixedDocumentSequence();
                    }
                    else currentfdoc = null;
                }
            }
            return ((currentchoice.livepgin != null) || (currentfdoc != null));
        }
        /// <summary>
        /// The shared static staging area is created on first use, and its quality is re-applied on
        /// every read. Assignments are ignored.
        /// </summary>
        public override System.Windows.Controls.ContentControl StagingArea
        {
            get
            {
                if (extendedview == null) extendedview = new PrintStagingArea();
                extendedview.EnsureQuality();
                return extendedview;
            }
            set
            {
            }
        }
        public override XElement datasnapshot
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// A request still in progress is completed as cancelled for the waiting caller, with its
        /// saved user state. The pending-page state is then reset, whether or not a page was ready.
        /// </summary>
        public override void CancelPage()
        {
            if (pagebeingprepared < 0) return;
            if (!pageready)
            {
                OnGetPageCompleted(new System.Windows.Documents.GetPageCompletedEventArgs(null, pagebeingprepared, null, true, userob));
            }
            pagebeingprepared = -1;
            physicalpageequivalent = -1;
            pageready = false;
        }
        public override void GetPageAsync(int pageNumber)
        {
            GetPageAsync(pageNumber, null);
        }


        void EmitVisual(System.Windows.Media.Visual v, int aspage, object userob)
        {
            var dp = CTPaginator.FixFixedPage(new DocumentPage(v));
            OnGetPageCompleted(new GetPageCompletedEventArgs(dp, aspage, null, false, userob));
        }

        /// <summary>
        /// pagebeingprepared is the job-wide page in progress, and physicalpageequivalent is its
        /// page index in the source document. userob is the caller state to echo back, and
        /// pageready is set once the visual has been emitted. lastexception keeps the first
        /// live-paginator error so later ones are ignored.
        /// </summary>
        int pagebeingprepared;
        int physicalpageequivalent;
        object userob;
        bool pageready;
        Exception lastexception;

        public event Action OnHalted;
        /// <summary>
        /// Runs once per job. It cancels the preparation token, and logs the stuck job when a page
        /// is still pending, unless that job is a FormPage. It then cancels the live paginator and
        /// the pending page. OnHalted subscribers run once: the list is copied and the event
        /// cleared before any of them is invoked.
        /// </summary>
        public void Halt()
        {
            if (halted) return;
            halted = true;

            haltcancelsrc.Cancel();
            if (pagebeingprepared >= 0 && !pageready)
            {
                var thejob = CTPrintManager.PrintManager.DebugStuckJob();
                if (thejob != null)
                    if (!(thejob is BriveRex.FormPage))
                        AppendLog(thejob.ToString());
            }

            {
                var z = currentchoice;
                if (z != null)
                {
                    var pg = z.livepgin;
                    if (pg != null) pg.OnCancel.Fire();
                }
            }
            CancelPage();
            if (OnHalted != null)
            {
                var invlist = OnHalted.GetInvocationList().OfType<Action>().ToList();
                OnHalted = null;
                foreach (var iv in invlist) iv();

            }
            AppendLog("Printing halted...");
            VisuallyEndPrinting(false);
        }
        /// <summary>
        /// Static, so every instance shares one staging area and one blank page.
        /// </summary>
        static PrintStagingArea extendedview = null;
        static Grid blankpage = null;

        /// <summary>
        /// Built once: an 816 by 200 grid with a "+" placed 100 units in from the top left, hosted
        /// in its own staging area, then reused for out-of-range and filler pages.
        /// </summary>
        public Grid BlankPage()
        {
            if (blankpage == null)
            {
                var sa = new PrintStagingArea();
                sa.EnsureQuality();
                blankpage = new Grid { Width = 816, Height = 200 };
                blankpage.Children.Add(new System.Windows.Controls.TextBlock { Text = "+", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(100, 100, 0, 0), FontSize = 12 });
                sa.Content = blankpage;
            }

            return blankpage;
        }
        /// <summary>
        /// Throws once the job is halted. A repeated request for the pending page re-emits it under
        /// the new state if it is ready. If it is not ready, a repeat with the same state is
        /// ignored, while a different state cancels the earlier request and keeps waiting under the
        /// new one. Any other page cancels the pending one first. Pages past the end and filler
        /// pages get the blank page.
        /// </summary>
        public override void GetPageAsync(int pageNumber, object userState)
        {
            if (halted) throw new System.Printing.PrintingCanceledException();
            WriteLog("    page " + (pageNumber + 1) + " of " + PageCount);
            if (pageNumber == pagebeingprepared)
            {
                if (pageready)
                {
                    userob = userState;
                    EmitPage(null, null);
                    return;
                }
                // ignore if no change
                if (userob == userState) return;
                OnGetPageCompleted(new System.Windows.Documents.GetPageCompletedEventArgs(null, pageNumber, null, true, userob));
                userob = userState;
                return;
            }
            CancelPage();
            int consume = pageNumber;
            if (!GetFixed(ref consume)) // page > max
            {
                EmitVisual(BlankPage(), pageNumber, userState);
                return;
            }
            if (currentchoice.IsFillerPage(consume))
            {
                EmitVisual(BlankPage(), pageNumber, userState);
                return;
            }
            physicalpageequivalent = currentchoice.PhysicalPage(consume);

            pagebeingprepared = pageNumber;
            userob = userState;
            // Live forms render through their own paginator. The handler is removed before it is
            // added so it is attached only once. Scale and short-edge flipping are applied before
            // the request.
            if (currentfdoc == null)
            {
                currentchoice.livepgin.GetPageCompleted -= EmitLivePage;
                currentchoice.livepgin.GetPageCompleted += EmitLivePage;
                if (currentchoice.Scale != 100) currentchoice.livepgin.YScale = currentchoice.Scale;
                if (currentchoice.pull_effectivesides.Get(ForceWait.Handle) == Duplexing.TwoSidedShortEdge) currentchoice.livepgin.FlipBook = true;
                currentchoice.livepgin.GetPageAsync(physicalpageequivalent, userob);
                return;
            }

            FinishGetPageAsync();

        }
        /// <summary>
        /// Retries every 300 ms until the certified-ink flag is known and, for certified pages,
        /// until the signature snapshot exists. It then composes the page in the staging area: a
        /// view of the XPS page, an optional overlay, and a watermark. Emission waits for the view
        /// to connect, or, with an overlay, for both the view and the overlay via DualCommit.
        /// </summary>
        void FinishGetPageAsync()
        {
            if (physicalpageequivalent < 0) return;

            var bHasCert = currentchoice.pull_hascertink.Get(null);

            XElement cshot = null;
            if (bHasCert == null)
            {
                TrackedJob.DispatchDelayed(FinishGetPageAsync, 300);
                return;
            }
            if (bHasCert.Value == true)
            {
                cshot = currentchoice.compute_signshot(null);
                if (cshot == null)
                {
                    TrackedJob.DispatchDelayed(FinishGetPageAsync, 300);
                    return;
                }
            }
            if (extendedview == null) extendedview = new PrintStagingArea();
            extendedview.EnsureQuality();
            var dpv = new System.Windows.Controls.Primitives.DocumentPageView
            {
                DocumentPaginator = currentfdoc.DocumentPaginator,
                PageNumber = physicalpageequivalent,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            dpv.PageConnected += EmitPage;

            ImageEnhancer im = null;
            if (bHasCert.Value)
            {
                im = new ImageEnhancer
                {
                    ToPaper = true,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    DataContext = cshot,
                    PageIndex = physicalpageequivalent
                };
                dpv.PageConnected -= EmitPage;
                new DualCommit(dpv, im).Both += EmitPage;

            }
            var ps = PageSize;
            var gr = new Grid { Width = ps.Width, Height = ps.Height };

            // Pages at odd job-wide numbers (1, 3, and so on) of a short-edge two-sided choice are
            // rotated by 180 degrees so the back side reads upright.
            bool ninety = (currentchoice.pull_effectivesides.Get(ForceWait.Handle) == Duplexing.TwoSidedShortEdge) && ((pagebeingprepared & 1) == 1);
            // Below 100 percent, the page view fills the printer's page size. When there is an
            // overlay, the overlay carries the scale and any rotation; without one, only the view
            // is rotated. At 100 percent or more, the view takes the choice's paper size, falling
            // back to the page size.
            if (currentchoice.Scale < 100)
            {
                dpv.Width = gr.Width;
                dpv.Height = gr.Height;
                if (im != null)
                {
                    var x = currentchoice.Scale / 100;
                    Transform tx = new ScaleTransform(x, x);
                    if (ninety)
                    {
                        var g2 = new TransformGroup();
                        g2.Children.Add(tx);
                        g2.Children.Add(new RotateTransform(180));
                        tx = g2;
                    }
                    im.LayoutTransform = tx;
                }
                else if (ninety)
                {
                    dpv.LayoutTransform = new RotateTransform(180);
                }
            }
            else
            {
                dpv.Width = currentchoice.PaperSize.Width.GetValueOrDefault(gr.Width);
                dpv.Height = currentchoice.PaperSize.Height.GetValueOrDefault(gr.Height);
                if (ninety)
                {
                    dpv.LayoutTransform = new RotateTransform(180);
                    if (im != null) im.LayoutTransform = new RotateTransform(180);
                }

            }
            gr.Children.Add(dpv);
            if (im != null)
            {
                im.Width = currentchoice.PaperSize.Width.GetValueOrDefault(gr.Width);
                im.Height = currentchoice.PaperSize.Height.GetValueOrDefault(gr.Height);
                gr.Children.Add(im);
            }
            string wat = currentchoice.Watermark;
            if (!string.IsNullOrEmpty(wat))
            {
                var dt = new BriveRex.DiagonalText
                    {
                        Text = wat,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top

                    };
                double sf2 = 1;
                // The watermark is shrunk above 100 percent so that it keeps its printed size. For
                // example, a scale of 125 gives a factor of 0.8 on the view's size.
                if (currentchoice.Scale > 100) sf2 = 100d / currentchoice.Scale;
                dt.Width = dpv.Width * sf2;
                dt.Height = dpv.Height * sf2;
                if (ninety)
                    dt.LayoutTransform = new RotateTransform(180);
                gr.Children.Add(dt);

            }
            extendedview.Content = gr;

        }
        /// <summary>
        /// A cancellation is only logged. The first error is logged without ending the job, and
        /// Halt then stops everything; later errors are ignored. Success marks the page ready and
        /// emits the live paginator's visual.
        /// </summary>
        void EmitLivePage(object sender, GetPageCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                ErrorManagement.WriteToLog("Printing  cancelled\r\n");
            }
            else if (e.Error != null)
            {
                if (lastexception != null) return;
                lastexception = e.Error;
                GeneralHandler(e.Error, false);
                Halt();
            }
            else
            {
                pageready = true;
                var v = e.DocumentPage.Visual;
                EmitVisual(v, pagebeingprepared, userob);
            }
        }

        /// <summary>
        /// Emits the composed grid only when the staging area holds a grid containing a page view.
        /// The handler is detached from that view so a later reconnect does not emit again.
        /// </summary>
        void EmitPage(object obj, EventArgs args)
        {
            System.Windows.Controls.Primitives.DocumentPageView z;
            var w = Embedded(out z);
            if (w == null) return;
            pageready = true;
            z.PageConnected -= EmitPage;
            EmitVisual(w, pagebeingprepared, userob);
        }

        /// <summary>
        /// Finds the staging area's grid and the first DocumentPageView inside it; if either is
        /// missing, the result is null.
        /// </summary>
        private Grid Embedded(out System.Windows.Controls.Primitives.DocumentPageView dpage)
        {
            dpage = null;
            if (extendedview == null) return null;
            var grid = extendedview.Content as Grid;
            if (grid == null) return null;
            dpage = grid.Children.OfType<System.Windows.Controls.Primitives.DocumentPageView>().FirstOrDefault();
            if (dpage == null) return null;
            return grid;
        }

        /// <summary>
        /// A page that needs no composition (scale 100, no watermark, no certified ink) is read
        /// straight from its source. Any other page must already have been prepared by GetPageAsync
        /// for the same job-wide number, or an exception is thrown.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var dp = _GetPage(pageNumber);
            return CTPaginator.FixFixedPage(dp);
        }
        DocumentPage _GetPage(int pageNumber)
        {


            if (halted) throw new System.Printing.PrintingCanceledException();
            int requestedpage = pageNumber;
            if (!GetFixed(ref pageNumber)) return null;
            if (currentchoice.IsFillerPage(pageNumber))
            {
                return new DocumentPage(new Grid());
            }

            if ((currentchoice.Scale == 100)
                && string.IsNullOrEmpty(currentchoice.Watermark)
                && !(currentchoice.HasCertInk.GetValueOrDefault()))
            {


                int qq = currentchoice.PhysicalPage(pageNumber);
                if (currentfdoc == null) return currentchoice.livepgin.GetPage(qq);
                return currentfdoc.DocumentPaginator.GetPage(qq);
            }

            if (requestedpage != pagebeingprepared || !pageready)
                throw new Exception("Page not ready, use GetPageAsync to prepare page");

            System.Windows.Controls.Primitives.DocumentPageView dpage;
            var grid = Embedded(out dpage);
            if (grid == null)
                throw new Exception("Not able to extract a DocumentPage from the staging area");
            return new DocumentPage(grid);

        }

        /// <summary>
        /// Progress text with a 1-based page number: page index 0 of 5 reads "Rasterizing page 1 of
        /// 5...".
        /// </summary>
        void gf(int p1, int ptot)
        {
            WriteLog(string.Concat(" Rasterizing page ", p1 + 1, " of ", ptot, "..."));
        }

        #endregion

        /// <summary>
        /// Waits for two signals, the page view connecting and the overlay's content becoming
        /// ready. Each is accepted once and unsubscribed. Both fires when the second arrives, and
        /// only if someone is listening at that moment.
        /// </summary>
        public class DualCommit
        {
            bool ispagec = false;
            bool iscred = false;
            public DualCommit(System.Windows.Controls.Primitives.DocumentPageView pv, ImageEnhancer im)
            {
                pv.PageConnected += pagec;
                im.ContentReady += cred;
            }

            void pagec(object obj, EventArgs e)
            {
                if (ispagec) return;
                ispagec = true;
                var pv = obj as System.Windows.Controls.Primitives.DocumentPageView;
                if (pv != null) pv.PageConnected -= pagec;
                check();
            }

            void cred(object obj, EventArgs e)
            {
                if (iscred) return;
                iscred = true;
                var im = obj as ImageEnhancer;
                if (im != null) im.ContentReady -= cred;
                check();
            }

            void check()
            {
                if (iscred && ispagec && (Both != null)) Both(this, new EventArgs());
            }

            public event EventHandler<EventArgs> Both;
        }


    }
}

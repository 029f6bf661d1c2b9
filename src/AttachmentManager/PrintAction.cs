/*
 * Wraps one data provider record that describes a print event and exposes its fields as
 * change-notifying properties. Each field is a PullProperty, and Pulls wires its generator and
 * main-thread notifier, so it must run before any getter is used; the constructor calls it. The
 * generator for mydetails reads the record's text and parses it with Details.Scan. What, Action,
 * Copies, Other and the matching printer are computed from that parsed result, and More is
 * computed from the matching printer. Who, When and Notes read the provider directly through a
 * Handle whose callback raises that property's change.
 */
using System.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CT;
using BriveRex;
using Policy;
using DralaLio;
using CTJSON;

namespace AttachmentManager
{
    public class PrintAction : PropertyNotifier, IKeyedForCollection, IPullPropertySource
    {
        /// <summary>
        /// Parsed form of the stored print text: either a plain first-line printer name or a JSON
        /// object with printer, copies and action keys, whose full key set is kept in other.
        /// </summary>
        public class Details
        {
            public String printer = null;
            public int copies = 1;
            public String action = "printed"; // printed, fixed, or other
            public Dictionary<string, object> other = new Dictionary<string, object>();

            public Details() { }

            /// <summary>
            /// Returns true only when a usable result was read. Fields assigned before an exception
            /// inside the try are kept even though the method then returns false.
            /// </summary>
            public bool Scan(string pr)
            {
                if (pr == null) return false;
                if (!pr.StartsWith("{")) // old format, just a string
                {
                    // Splitting on the CR and LF characters keeps only the first line, so "Printer
                    // A\r\nrest" yields "Printer A".
                    var pu = (pr ?? "").Split("\r\n".ToCharArray())[0];
                    if (!String.IsNullOrWhiteSpace(pu))
                    {
                        printer = pu;
                        return true;
                    }
                    return false;
                }
                else
                {
                    // Repairs text that is cut off at the end. For example, {"printer":"P1 gets a
                    // closing quote and then a brace, becoming {"printer":"P1"}.
                    if (!pr.EndsWith("}"))
                    {
                        if (!pr.EndsWith(@"""")) pr += @"""";
                        pr += "}";
                    }
                    try
                    {
                        // If the parse result is not a dictionary, other becomes null and the
                        // method falls through to return false.
                        other = CTJSON.JSONParsing.Parse(pr) as Dictionary<string, object>;
                        if (other != null)
                        {
                            object it = null;
                            if (other.TryGetValue("printer", out it))
                            {
                                printer = Cast.ToString(it);
                                if (String.IsNullOrWhiteSpace(printer)) printer = "unknown printer";
                            }
                            if (other.TryGetValue("copies", out it))
                            {
                                // Convert.ToInt32 on a decimal rounds to nearest with ties to
                                // even, so 2.5 becomes 2. Zero or negative counts are raised to 1.
                                copies = Convert.ToInt32(Cast.ToDecimal(it));
                                if (copies < 1) copies = 1;
                            }
                            if (other.TryGetValue("action", out it))
                            {
                                action = Cast.ToString(it);
                                if (String.IsNullOrWhiteSpace(action)) action = "printed";
                            }
                            return true;
                        }
                    }
                    catch { }
                    return false;
                }
            }
        }

        private CTDataProviderBase b;
        public PrintAction(CTDataProviderBase bi)
        {
            b = bi;
            Pulls();
        }

        public object Key { get { return b.Key; } }

        private void Pulls()
        {
            pull_action.generate = compute_action;
            pull_action.MainThreadNotify = CheckAction;

            pull_copies.generate = compute_copies;
            pull_copies.MainThreadNotify = CheckCopies;

            pull_correspondingprinter.generate = compute_correspondingprinter;
            pull_correspondingprinter.MainThreadNotify = MarkDirty.DoNothing;

            pull_featured.generate = compute_featured;
            pull_featured.MainThreadNotify = CheckFeatured;

            pull_more.generate = compute_more;
            pull_more.MainThreadNotify = CheckMore;

            pull_mydetails.generate = compute_mydetails;
            pull_mydetails.MainThreadNotify = MarkDirty.DoNothing;

            pull_other.generate = compute_other;
            pull_other.MainThreadNotify = CheckOther;

            pull_what.generate = compute_what;
            pull_what.MainThreadNotify = CheckWhat;

        }

        /// <summary>
        /// Static hook shared by every instance. It reports false until other code assigns a
        /// different function.
        /// </summary>
        public static Func<IMarkDirty, PrintAction, bool> IsFeaturedAction = (m, inst) => false;

        private PullProperty<WorkingPrinter> pull_correspondingprinter = new PullProperty<WorkingPrinter>();
        /// <summary>
        /// Uses the parsed printer name, or the What text when there is none. Only names containing
        /// the "UCD " marker produce a printer, with its two arguments switched when the second
        /// marker appears. Every other name gives null.
        /// </summary>
        private WorkingPrinter compute_correspondingprinter(IMarkDirty m)
        {
            var det = pull_mydetails.Get(m);

            var s = det?.printer;
            if (s == null)
            {
                s = pull_what.Get(m);
            }
            if (String.IsNullOrWhiteSpace(s)) return null;
            if (s.Contains("UCD "))
            {
                var s1 = "Freddie";
                var s2 = String.Empty;
                if (s.Contains("Fannie"))
                {
                    s1 = "FannieMae";
                    s2 = "FNMA";
                }
                return new UCDPrinter(s1, s2, false);
            }
            return null;
        }

        private PullProperty<FrameworkElement> pull_more = new PullProperty<FrameworkElement>();

        private FrameworkElement compute_more(IMarkDirty m)
        {
            var x = pull_correspondingprinter.Get(m);
            if (x == null) return null;
            return x.GetPrintEventMore();
        }

        public object More
        {
            get
            {
                // DataContext is reassigned on every read so that the element produced by the
                // printer binds to this instance.
                var fe = pull_more.Get(null);
                if (fe != null) fe.DataContext = this;
                return fe;
            }
        }

        void CheckMore()
        {
            _Raise("More");
        }
        PullProperty<bool> pull_featured = new PullProperty<bool>();

        private bool compute_featured(IMarkDirty m)
        {
            return IsFeaturedAction(m, this);
        }

        void CheckFeatured()
        {
            _Raise("Featured");
        }

        public bool Featured { get { return pull_featured.Get(null); } }

        private void RaiseWho() { _Raise("Who"); }
        public string Who
        {
            get
            {
                if (b == null) return null;
                // The handle's callback raises Who when the provider reports a change. An
                // indeterminate read, a null value or an Exception value all give null.
                Handle h = new Handle(RaiseWho);
                var obj = b.GetValueOf(h, "$$146");
                if (!h.Indeterminate && obj != null && !(obj is Exception)) return obj.ToString();
                return null;
            }
        }
        private void RaiseWhen() { _Raise("When"); }

        public DateTime? When
        {
            get
            {
                if (b == null) return null;
                Handle h = new Handle(RaiseWhen);
                var obj = b.GetValueOf(h, "$$148");
                if (h.Indeterminate) return null;
                var x = Cast.ToDate(obj);
                // DateTime.MinValue from the cast is treated as no date. Under DateTime rules, a
                // value of Unspecified kind is taken as local time before it is converted to UTC.
                if (x == DateTime.MinValue) return null;
                return x.ToUniversalTime();
            }
        }

        private PullProperty<Details> pull_mydetails = new PullProperty<Details>();

        /// <summary>
        /// The first source is scanned first and is used only if Scan succeeds. Otherwise the
        /// second source is read and its details are returned whatever Scan reports, so printer may
        /// stay null. The same det object is reused for both attempts, so fields set by a failed
        /// first scan remain unless the second scan overwrites them.
        /// </summary>
        private Details compute_mydetails(IMarkDirty m)
        {
            if (b == null) return null;
            var h = MarkDirty.GetResponsiveHandle(m);
            Details det = new Details();
            var obj = b.GetValueOf(h, "RT23491");
            if (obj != null && !(obj is Exception)) // came from RT23491
            { // try scan
                if (det.Scan(obj.ToString())) return det;
            }
            obj = b.GetValueOf(h, "$$147");
            if (obj == null || obj is Exception) return null;
            det.Scan(obj.ToString());
            return det;
        }

        private PullProperty<string> pull_what = new PullProperty<string>();
        private string compute_what(IMarkDirty m)
        {
            var det = pull_mydetails.Get(m);
            if (det == null) return null;
            var s = det.printer;
            // For example, printer "P1" with 3 copies gives "P1( 3 copies)". A single copy leaves
            // just the name.
            if (det.copies > 1) s += "( " + det.copies + " copies)";
            return s;
        }

        private void CheckWhat()
        {
            _Raise("What");
        }

        public string What
        {
            get
            {
                return pull_what.Get(null);
            }
        }

        public PullProperty<string> pull_action = new PullProperty<string>();
        private string compute_action(IMarkDirty m)
        {
            var det = pull_mydetails.Get(m);
            // With no details, this gives the same default that Details uses for action.
            if (det == null) return "printed";
            return det.action;
        }

        void CheckAction()
        { _Raise("Action"); }

        /// <summary>
        /// Blank values fall back to "printed" a second time here, at the public getter.
        /// </summary>
        public string Action { get { var x = pull_action.Get(null); if (String.IsNullOrWhiteSpace(x)) return "printed"; return x; } }

        PullProperty<int> pull_copies = new PullProperty<int>();

        private int compute_copies(IMarkDirty m)
        {
            var det = pull_mydetails.Get(m);
            if (det == null) return 1;
            return det.copies;
        }

        private void CheckCopies()
        {
            _Raise("Copies");
        }

        public int Copies
        {
            get
            {
                return pull_copies.Get(null);
            }
        }

        private PullProperty<Dictionary<string, object>> pull_other = new PullProperty<Dictionary<string, object>>();

        private Dictionary<string, object> compute_other(IMarkDirty m)
        {
            var det = pull_mydetails.Get(m);
            return det?.other;
        }

        private void CheckOther()
        {
            _Raise("Other");
        }

        public Dictionary<string, object> Other
        {
            get { return pull_other.Get(null); }
        }
        private void CheckNotes() { _Raise("Notes"); }

        /// <summary>
        /// Serves named lookups from the parsed details. The fixed names are matched
        /// case-sensitively. Any other name is looked up in other, and a missing key or a null
        /// dictionary throws inside the try and gives null.
        /// </summary>
        public object Pull(IMarkDirty m, string propertyname)
        {
            var det = pull_mydetails.Get(m);
            if (det == null) return null;
            switch (propertyname)
            {
                case null:
                case "":
                    return null;
                case "printer":
                    return det.printer;
                case "copies":
                    return det.copies;
                case "action":
                    return det.action;
                default:
                    try
                    {
                        return det?.other[propertyname];
                    } catch
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        ///  A way to keep a user remark along with attached JSON
        ///  where feasible.
        /// </summary>
        public string Notes
        {
            get
            {
                if (b == null) return null;
                Handle h = new Handle(CheckNotes);
                var obj = b.GetValueOf(h, "RT20735");
                if (!h.Indeterminate && obj != null && !(obj is Exception)) return obj.ToString();
                return null;
            }
            set
            {
                if (b == null) return;
                // The value is written to the same path the getter reads, and the provider's
                // return value is ignored.
                b.SetValueOf("RT20735", value);
                return;
            }
        }
    }

}

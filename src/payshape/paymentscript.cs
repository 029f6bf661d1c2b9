/*
 * Models a payment schedule as a run-length list of payment shapes: a finite Fixed prefix,
 * optionally followed by a Cyclic tail that repeats forever. PaymentSeries builds this list
 * through its Add overloads, which merge equal neighbouring shapes and keep the cycle last, and
 * reads it back as a flat sequence through the indexer or the PShapeCursor enumerator. Series come
 * from a semicolon text format (ScanOld) or XML (FromXml), both reached through Scan. Serialize
 * writes the XML form, and GetOffset yields the schedule as seen from a later payment.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using Mort;
	namespace payshape {
		/// <summary>
		/// One run in a series: a shape and how many consecutive payments use it.
		/// </summary>
		public class RepeatingPmtShape {
			private int rp = 1;
			public PmtShape shape;
			/// <summary>
			/// Values below 1 read back as 1, so a run always covers at least one payment.
			/// </summary>
			public int repeats {
				get {
					if (rp < 1) return 1;
					else return rp;
				}
				set {
					rp = value;
				}
			}
			public override string ToString() {
				int rp = this.repeats;
				if (rp == 1) return this.shape.ToString();
				else return this.shape.ToString() + "X" + rp;
			}
			/// <summary>
			/// A single payment stays a bare shape element; longer runs are wrapped in a repeat
			/// element whose times attribute FromXml reads back.
			/// </summary>
			public XElement ToXml()
			{
				XElement s = shape.ToXml();
				if (repeats <= 1) return s;
				return new XElement ("repeat", new XAttribute("times", repeats), s);
			}
		}
        /// <summary>
        /// Walks a series payment by payment, treating Fixed followed by Cyclic as one list of
        /// runs; with a non-empty cycle it never ends.
        /// </summary>
        class PShapeCursor : IEnumerator<PmtShape> {
            PaymentSeries ps;
            internal PShapeCursor(PaymentSeries s) {
                ps = s;
            }
            /// <summary>
            /// ioff indexes that combined list of runs (-1 before the first MoveNext); repleft
            /// counts how many more payments the current run yields.
            /// </summary>
            int ioff = -1;
            int repleft = 1;
            /// <summary>
            /// Null both before the first MoveNext and past the last run.
            /// </summary>
            internal RepeatingPmtShape rp {
                get {
                    if (ioff < 0) return null;
                    if (ioff < ps.Fixed.Count) return ps.Fixed[ioff];
                    int n = ioff - ps.Fixed.Count;
                    if (n < ps.Cyclic.Count) return ps.Cyclic[n];
                    return null;
                }
            }
            public PmtShape Current {
                get {
                    return cur;
                }
            }
            PmtShape cur {
                get
                {
                    RepeatingPmtShape trp = rp;
                    // Before the first MoveNext or after the end, Current is a default shape
                    // rather than null.
                    if (trp == null) return new PmtShape();
                    return trp.shape;
                }
            }
            public void Dispose() {
            }
            object System.Collections.IEnumerator.Current
            {
                get { return cur; }
            }
            /// <summary>
            /// The run advances only once repleft reaches 0, and repleft is then reloaded from the
            /// new run's repeats. After the end repleft stays 0, so further calls keep returning
            /// false.
            /// </summary>
            public bool MoveNext() {
                if (repleft <= 0) return false;
                repleft--;
                if (repleft == 0) {
                    ioff++;
                    RepeatingPmtShape trp = rp;
                    if (trp == null) {
                        // Running past the last run jumps back to the first cyclic entry, which is
                        // what makes the cycle repeat.
                        if (ps.Cyclic.Any()) {
                            ioff = ps.Fixed.Count;
                            trp = rp;
                        }
                        if (trp == null) return false;
                    }
                    repleft = trp.repeats;
                }
                return true;
            }
            public void Reset() {
                ioff = -1;
                repleft = 1;
            }
        }
		/// <summary>
		/// Presents the run-length lists as a flat IList of payments; insertion, removal,
		/// assignment and CopyTo are not supported.
		/// </summary>
		public class PaymentSeries : IList<PmtShape> {
            /// <summary>
            /// A times argument of 0 means the added shapes become the infinite cycle.
            /// </summary>
            public const uint InfiniteTimes = 0;
            public bool Mixed {
                get { return Fixed.Any() && Cyclic.Any(); }
            }
            /// <summary>
            /// Gives the flat position of the first payment equal to item: the repeats of every
            /// earlier Fixed run are summed, and for a cyclic match the whole Fixed length is added
            /// as well. For Fixed [A×2, B×3], B is at 2.
            /// </summary>
            public int IndexOf(PmtShape item)
            {
                var f = Fixed.FirstOrDefault(o => o.shape.Equals(item));
                if (f != null) {
                    int ix = Fixed.IndexOf(f);
                    if (ix == 0) return 0;
                    return Fixed.Take(ix).Sum(k => k.repeats);
                }
                f = Cyclic.FirstOrDefault(o => o.shape.Equals(item));
                if (f == null) return -1;
                int ret = (Fixed.Any() ? Fixed.Sum(o => o.repeats) : 0);
                int cx = Cyclic.IndexOf(f);
                if (cx != 0) ret += Cyclic.Take(cx).Sum(k => k.repeats);
                return ret;
            }
            public void Insert(int index, PmtShape item)
            {
                throw new NotSupportedException();
            }
            public void RemoveAt(int index)
            {
                throw new NotSupportedException();
            }
            /// <summary>
            /// Flat indexes that go past the Fixed runs are folded back into the cycle with a
            /// modulo, so any non-negative index is valid when a cycle exists.
            /// </summary>
            public PmtShape this[int index]
            {
                get {
                    if (index < 0) throw new IndexOutOfRangeException();
                    foreach (var rp in Fixed) {
                        index -= rp.repeats;
                        if (index < 0) return rp.shape;
                    }
                    // For example, with Fixed [A×2] and Cyclic [B×1, C×2], index 6 is left as 4
                    // after Fixed; 4 % 3 = 1, B takes it to 0, and C takes it below 0, so C is
                    // returned.
                    if (Cyclic.Any()) {
                        int count = Cyclic.Sum(o => o.repeats);
                        int remainder = index % count;
                        foreach (var rp in Cyclic) {
                            remainder -= rp.repeats;
                            if (remainder < 0) return rp.shape;
                        }
                    }
                    throw new IndexOutOfRangeException();
                }
                set {
                    throw new NotSupportedException();
                }
            }
            void ICollection<PmtShape>.Add(PmtShape item)
            {
                Add(item, 1);
            }
            /// <summary>
            /// Appends a run to Fixed only; once a cycle exists nothing more can follow it.
            /// </summary>
            public void Add(PmtShape sh,int times)
            {
                if (times < 1) times = 1;
                if (Cyclic.Any()) throw new Exception("Cannot add a payment change to list containing an infinite cycle");
                if (!Fixed.Any()) Fixed.Add(new RepeatingPmtShape() { shape = sh, repeats = times });
                else {
                    RepeatingPmtShape lrp = Fixed.Last();
                    // A run with the same shape as the last Fixed run is merged into it, so
                    // adjacent runs always differ.
                    if (lrp.shape.Equals(sh)) lrp.repeats += times;
                    else Fixed.Add(new RepeatingPmtShape() { shape = sh, repeats = times });
                }
            }
            /// <summary>
            /// Appends a whole sequence times times, where 0 turns it into the cycle. A
            /// PaymentSeries argument is copied run by run; any other enumerable is read payment by
            /// payment.
            /// </summary>
            public void Add(IEnumerable<PmtShape> s, uint times)
            {
                if (s == null || !s.Any()) return;
                if (Cyclic.Any()) throw new Exception("A payment shape list containing a infinite cycle cannot be added to.");
                PaymentSeries ps = s as PaymentSeries;
                if (times == 0)
                {
                    if (ps != null) {
                        // Only a series that is purely fixed or purely cyclic can become a cycle,
                        // so only one of the two AddRange calls adds anything.
                        if (ps.Mixed) throw new Exception("A mixed payment series cannot cannot be added an infinite number of types.");
                        Cyclic.AddRange(ps.Fixed);
                        Cyclic.AddRange(ps.Cyclic);
                    }
                    else { 
                        // A plain enumerable is first packed into a series, so the same
                        // infinite-cycle path handles it.
                        PaymentSeries nps = new PaymentSeries();
                        nps.Add(s, 1);
                        Add(nps, 0);
                    }
                }
                else if (times == 1) {
                    // The source's Fixed runs go through the merging Add; its cycle, if any,
                    // becomes this series' cycle.
                    if (ps != null) {
                        foreach (var xs in ps.Fixed)
                            Add(xs.shape, xs.repeats);
                        Cyclic.AddRange(ps.Cyclic);
                    }
                    else
                        foreach (var xs in s)
                            Add(xs, 1);
                }
                else {
                    // Each pass appends one copy, so a series holding a cycle would throw on the
                    // second pass.
                    if (ps != null && ps.Mixed) throw new Exception("A mixed payment series can only be added once to  another series.");
                    for (uint i = 0; i < times; i++)
                        Add(s, 1);
                }
                EndsCheck();
            }
            /// <summary>
            /// Negative counts are ignored; 0 still means an infinite cycle.
            /// </summary>
            public void Add(IEnumerable<PmtShape> s, int c) {
                if (c < 0) return;
                Add(s, Convert.ToUInt32(c));
            }
            /// <summary>
            /// Keeps the cycle from starting and ending with the same shape. The first cyclic run
            /// is moved into Fixed, and its count is added to the last cyclic run, which rotates
            /// the cycle without changing the flat sequence. For example, Cyclic [A×1, B×1, A×2]
            /// becomes Fixed …A×1 plus Cyclic [B×1, A×3].
            /// </summary>
            void EndsCheck() {
                if (!Cyclic.Any()) return;
                int clen = Cyclic.Count;
                if (clen < 2) return;
                RepeatingPmtShape last = Cyclic.First(), lastc = Cyclic.Last();
                if (last.shape.Equals(lastc.shape)) {
                    int f = last.repeats;
                    if (!Fixed.Any() || !Fixed.Last().shape.Equals(last.shape))
                        Fixed.Add(last);
                    else Fixed.Last().repeats += f;
                    Cyclic.RemoveAt(0);
                    lastc.repeats += f;
                }
            }
            public void Clear()
            {
                Fixed.Clear();
                Cyclic.Clear();
            }
            void ICollection<PmtShape>.Clear()
            {
                Clear();
            }
            public bool Contains(PmtShape item)
            {
                return Fixed.Any(c => c.shape.Equals(item)) || Cyclic.Any(c => c.shape.Equals(item));
            }
            public void CopyTo(PmtShape[] array, int arrayIndex)
            {
                throw new NotSupportedException();
            }
            /// <summary>
            /// With a cycle the length is unbounded and is reported as int.MaxValue.
            /// </summary>
            public int Count
            {
                get {
                    if (Cyclic.Any()) return int.MaxValue;
                    if (!Fixed.Any()) return 0;
                    return Fixed.Sum(s => s.repeats);
                }
            }
            public bool IsReadOnly
            {
                get { return false; }
            }
            public bool Remove(PmtShape item)
            {
                throw new NotSupportedException();
            }
            IEnumerator<PmtShape> IEnumerable<PmtShape>.GetEnumerator()
            {
                return new PShapeCursor(this);
            }
            public IEnumerator<PmtShape> GetEnumerator()
            {
                return new PShapeCursor(this);
            }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return new PShapeCursor(this);
            }
            /// <summary>
            /// Returns a new series that starts at payment offset of this one. Negative offsets
            /// count as 0, and for a finite series an offset past the end gives an empty series.
            /// </summary>
            public PaymentSeries GetOffset(int offset) {
                PaymentSeries ret = new PaymentSeries();
                if (offset < 0) offset = 0;
                else if (offset >= Count) return ret;

                // Without a cycle the enumeration is finite, so the tail can be copied payment by
                // payment.
                if (!Cyclic.Any()) {
                    foreach (var p in this.Skip(offset)) ret.Add(p, 1);
                    return ret;
                }
                int fc = 0;
                foreach (var f in Fixed) fc += f.repeats;
                int cc = 0;
                foreach (var c in Cyclic) cc += c.repeats;
                // The Fixed runs are copied into a cycle-free series so that Skip runs over a
                // finite sequence; enumerating this series directly would also walk the endless
                // cycle.
                if (offset < fc){
                    PaymentSeries fix = new PaymentSeries();
                    foreach (var f in Fixed) fix.Add(f.shape, f.repeats);
                    foreach (var p in fix.Skip(offset)) ret.Add(p, 1);
                    offset = 0;
                }
                else offset = (offset - fc) % cc;
                PaymentSeries cyc = new PaymentSeries();
                foreach (var c in Cyclic) cyc.Add(c.shape, c.repeats);
                if (offset > 0) {
                    foreach (var p in cyc.Skip(offset)) ret.Add(p, 1);
                }
                // The whole cycle is appended as infinite after any partial head, and EndsCheck
                // then merges the seams.
                ret.Add(cyc, 0);
                return ret;
            }

			public
			class OldScanItem {
				public int after = 0;
				public PmtShape doit = new PmtShape();
				/// <summary>
				/// Reads one item of the text format, written as a count, an operator and a value.
				/// The count is how many payments pass before the change. "=i" means interest only,
				/// "=v" a fixed amount, and "+v"/"-v" a percentage step, with "-" negating the
				/// value. For example, "12+5" gives after 12 and a +5 percent change.
				/// </summary>
				public static OldScanItem Parse(string s) {
					int eqchar = s.IndexOfAny(new char[] { '=', '+', '-' });
					if (eqchar < 0) return null;
					OldScanItem ret = new OldScanItem();
					char op = s[eqchar];
					string zed = s.Substring(0, eqchar).Trim();
					string val = s.Substring(eqchar + 1).Trim();
					if (!int.TryParse(zed, out ret.after) || ret.after < 0) return null;
					if (op == '=' && val == "i") ret.doit.change = PmtChange.IntOnly;
					else {
						if (!double.TryParse(val, out ret.doit.amt)) return null;
						// A "+" with a zero or negative value leaves the shape's default change.
						if (op == '=') ret.doit.change = PmtChange.ToFixed;
						else if (op == '-') {
							ret.doit.change = PmtChange.PercentUpDown;
							ret.doit.amt = -ret.doit.amt;
						}
						else if (ret.doit.amt > 0) ret.doit.change = PmtChange.PercentUpDown;
					}
					return ret;
				}
			}
			/// <summary>
			/// A "m*item" prefix repeats the same parsed item m times. An unparsable item or a
			/// count below 1 yields no items, so the chunk is dropped.
			/// </summary>
			internal static OldScanItem[] CheckForMultiplier(string s) {
				string[] mp = s.Split (new char[] { '*' }, 2);
				if (mp.Length == 1) {
					OldScanItem oz = OldScanItem.Parse (s);
					if (oz == null) return new OldScanItem[0];
					return new OldScanItem[] { oz };
				}
				int m = 0;
				string i = mp [1].Trim ();
				var oi = OldScanItem.Parse (i);
				if (oi == null || !int.TryParse (mp [0].Trim (), out m) || m < 1) return new OldScanItem[0];
				OldScanItem[] ret = new OldScanItem[m];
				for (int j = 0; j < m; j++) ret [j] = oi;
				return ret;
			}
            /// <summary>
            /// Builds the series from ';'-separated items. Each item's count is the number of
            /// payments made with the previous item's shape (a default shape before the first item)
            /// before that item's change applies.
            /// </summary>
            internal void ScanOld(string s) {
                string[] strs = s.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (strs.Length == 0) return;
                var chunks = strs.Select(xs=>xs.Trim()).ToList();
                bool infinite = false;
                // A "..." chunk ends the list and makes the whole pattern repeat; a "..." chunk
                // alone or in first place gives an empty series.
                int dotix = chunks.IndexOf("...");
                if (dotix == 0) return;
                else if (dotix > 0) {
                    chunks.RemoveRange(dotix, chunks.Count - dotix);
                    infinite = true;
                }
                List<OldScanItem> pu = chunks.SelectMany(li=> {
                    return CheckForMultiplier(li);
                }).ToList();
                if (!pu.Any()) return; //nothing to work with, abort.
                // Items with a count of 0 are skipped, but their shape is still used as the
                // previous shape for the next item.
                for (int i = 0; i < pu.Count; i++) {
                    var pts = pu[i];
                    if (pts.after <= 0) continue;
                    var ppts = new PmtShape();
                    if (i > 0) {
                        ppts = pu[i - 1].doit;
                    }
                    else {
                        ppts = new PmtShape();
                    }
                    // A percentage change is a one-time step: it takes one payment, and the rest
                    // of the count uses the default shape.
                    if (ppts.change == PmtChange.PercentUpDown) {
                        Add(ppts, 1);
                        if (pts.after == 1) continue;
                        Add(new PmtShape(), pts.after - 1);
                    }
                    else Add(ppts, pts.after);
                }
                // Without "...", the schedule ends in an infinite cycle: the default shape follows
                // a final percentage step, and otherwise the last shape repeats. For example,
                // "3=100;2+5" gives three default payments, two fixed 100s, one +5% step, then
                // default payments forever.
                var ts = pu.Last();
                if (ts.doit.change == PmtChange.PercentUpDown) {
                    Add(ts.doit, 1);
                    if (!infinite) {
                        Add(new PmtShape[] { new PmtShape() }, 0);
                        return;
                    }
                }
                else {
                    if (!infinite) {
                        Add(new PmtShape[] { ts.doit }, 0);
                        return;
                    }
                    Add(ts.doit, 1);
                }
                // With "...", the flattened copy of everything added so far becomes the cycle.
                var rem = GetOffset(0);
                Clear();
                Add(rem, 0);
            }
            /// <summary>
            /// Always resets the series, then picks the parser from the first non-space character:
            /// a digit selects the text format, '&lt;' selects XML, and anything else leaves the
            /// series empty.
            /// </summary>
            public void Scan(string s) {
                Clear();
                if (s == null) return;
                s = s.TrimStart(new char[0]);
                if (s.Length == 0) return;
                if (char.IsDigit(s.First())) {
                    ScanOld(s);
                    return;
                }
                else if (s.First() == '<') {
                    // Malformed XML is ignored and the series is left empty.
                    try {
                        XElement x = XElement.Parse(s);
                        FromXml(x);
                    }
                    catch {}
                    return;
                }
            }
            /// <summary>
            /// Rebuilds the series from pmt and repeat child elements and ignores other element
            /// names. Nested repeats are parsed recursively into their own series.
            /// </summary>
            public void FromXml(XElement x)
            {
                Clear();
                foreach (XElement i in x.Elements()) {
                    if (i.Name == XName.Get("pmt")) {
                        PmtShape n = new PmtShape();
                        if (n.FromXml(i)) Add(n, 1);
                    }
                    else if (i.Name == XName.Get("repeat")) {
                        if (!i.HasElements) continue;
                        var atr = i.Attribute ("times");
                        int times = 0;
                        // A missing or unreadable times attribute gives 0, so the repeat becomes
                        // the infinite cycle.
                        if (atr != null && !int.TryParse(atr.Value, out times)) times = 0;
                        PaymentSeries r = new PaymentSeries();
                        r.FromXml(i);
                        Add(r, times);
                    }
                }
            }
            /// <summary>
            /// Writes the form that FromXml reads: Fixed runs first, then the cycle inside a repeat
            /// element with no times attribute, which reads back as infinite. An empty series gives
            /// an empty string.
            /// </summary>
            public string Serialize() {
                if (!Fixed.Any() && !Cyclic.Any()) return string.Empty;
                XElement ret = new XElement ("shape");
                foreach (RepeatingPmtShape i in Fixed)
                    ret.Add(i.ToXml());
                if (Cyclic.Any()) {
                    XElement rxe = new XElement ("repeat");
                    foreach (RepeatingPmtShape i in Cyclic)
                        rxe.Add(i.ToXml());
                    ret.Add(rxe);
                }
                return ret.ToString();
            }
            /// <summary>
            /// True when the first payment is a fixed amount or interest only, rather than a
            /// percentage step or the default shape.
            /// </summary>
            public bool FirstPaymentNonProportional
            {
                get {
                    if (!this.Any()) return false;
                    PmtShape sh = this.First();
                    return (sh.change == PmtChange.ToFixed || sh.change == PmtChange.IntOnly);
                }
            }
            /// <summary>
            /// Finite prefix, stored as runs; adjacent runs hold different shapes.
            /// </summary>
            internal List<RepeatingPmtShape> Fixed = new List<RepeatingPmtShape>();
            /// <summary>
            /// Runs that repeat forever after Fixed; when empty, the series is finite.
            /// </summary>
            internal List<RepeatingPmtShape> Cyclic = new List<RepeatingPmtShape>();
		}
	}

/*
 * Holds MIP, adjustable-rate and buydown settings read from a data context through MortState
 * getters, plus small iterators that step through them over a payment schedule. MipInfo.AskFor
 * reads two tagged records into flags, amounts and a list of Cutoff thresholds. TranslateLTV must
 * then run so that ratio-based cutoffs become balance thresholds, which BalStack keeps ordered and
 * pops as the balance falls. ArmInfo.Obtain fills cap cycles, payment-limit cycles and buydowns.
 * BeginIterate followed by repeated Advance calls walks both cycle lists in step, with atPeriod
 * tracking whichever change comes next.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using CT;
using BriveRex;
using DoScript;
using CommonExtensions;
using Sim;

namespace Mort
{
	using Math = System.Math;
	public class MipInfo
	{
		/// <summary>
		/// Read from the first record; a nonzero amount sets MipFinanced.
		/// </summary>
		public decimal financed;
		public decimal roundfactor;
		public decimal rate;
		public int reserve;
		/// <summary>
		/// Read from the first record, but AskFor zeroes it again when the style starts with F.
		/// </summary>
		public int advance;
		public bool MipFinanced;
		public bool MipRounded;
		public bool FHAStyleMIP;
		public bool AnnualDeclMIP;
		public bool IgnoreMIPUpFront;
		public bool RDDeclMIP;
		/// <summary>
		/// A threshold tested by Reached: a balance when bybal is set, a payment number when byterm
		/// is set; byltv holds a ratio until ApplyBasis converts it. iscancellation and
		/// istermination record why it fires.
		/// </summary>
		public class Cutoff
		{
			public decimal _num = 0M;
			public decimal num { get { return _num; } }
			public bool byltv = false;
			public bool bybal = false;
			public bool byterm = false;
			public bool iscancellation = false; // MUST know the difference
			public bool istermination = false;

			/// <summary>
			/// Only ever sets reason flags, never clears them; a null argument is ignored.
			/// </summary>
			public void CombineReasons(Cutoff with)
			{
				if (with == null) return;
				if (with.istermination) istermination = true;
				if (with.iscancellation) iscancellation = true;
			}

			/// <summary>
			/// Only LTV cutoffs change; afterwards they are balance-based, so a second call has no
			/// effect. Example: _num 0.78 with basis 200000 becomes a balance threshold of 156000.
			/// </summary>
			public void ApplyBasis(decimal basis)
			{
				if (byltv)
				{
					_num *= basis;
					byltv = false;
					bybal = true;
				}
			}
			/// <summary>
			/// An unconverted LTV cutoff, or one with no flag set, throws. The balance test is
			/// inclusive, so a balance equal to num counts as reached.
			/// </summary>
			public bool Reached(decimal bal, int pmt)
			{
				if (bybal) return (bal <= num);
				else if (byterm) return ((decimal)pmt >= num);
				else throw new CutoffException("Unable to determine if Cutoff has been reached");
			}
			/// <summary>
			/// AskFor keeps only cutoffs where this is false.
			/// </summary>
			public bool Empty { get { return _num == 0M; } }
			public decimal newrate = 0M;

			// From this one structure, I can get all of the relevant cancel and terminate data.
			public void Fill(object ctxt, ushort[] fields, CT.Handle notif)
			{
				newrate = MortState.GetDecimal("CT" + fields[0], ctxt, notif);
				_num = MortState.GetDecimal("CT" + fields[1], ctxt, notif);
				byterm = byltv = bybal = false;
				if (_num != 0M) byterm = true;
				else
				{
					_num = MortState.GetDecimal("CT" + fields[2], ctxt, notif);
					if (_num != 0M) bybal = true;
					else
					{
						_num = MortState.GetDecimal("CT" + fields[3], ctxt, notif);
						if (num != 0M) byltv = true;
					}
				}
			}

			/// <summary>
			/// Reads a single ratio threshold with no new rate; terminal decides between the
			/// termination and cancellation flags. A zero value returns with no flag and no reason
			/// set.
			/// </summary>
			public void Fill(object ctxt, ushort fld, bool terminal, CT.Handle notif)
			{
				newrate = 0M;
				_num = MortState.GetDecimal("CT" + fld, ctxt, notif);
				byltv = bybal = byterm = false;
				if (_num == 0M) return;
				byltv = true;
				if (terminal) istermination = true;
				else iscancellation = true; 
			}
			/// <summary>
			/// Copies every field, so BalStack can hold its own copy apart from the MipInfo list.
			/// </summary>
			public Cutoff Clone()
			{
				Cutoff cl = new Cutoff();
				cl.bybal = bybal;
				cl.byltv = byltv;
				cl.byterm = byterm;
				cl._num = _num;
				cl.iscancellation = iscancellation;
				cl.istermination = istermination;
				cl.newrate = newrate;
				return cl;
			}
			[Serializable]
			public class CutoffException : System.Exception
			{
				public CutoffException(string s) : base(s) { }
			}
		}
		/// <summary>
		/// Each AskFor call clears this list and then adds at most four non-empty cutoffs.
		/// </summary>
		public List<Cutoff> cutoffs = new List<Cutoff>();

		public void Reset()
		{
			cutoffs.Clear();
			financed = roundfactor = 0M;
			reserve = advance = 0;
			MipFinanced = MipRounded = FHAStyleMIP = AnnualDeclMIP = IgnoreMIPUpFront = RDDeclMIP = false;
		}

		public void AskFor(object ctxt, CT.Handle notif)
		{
			object x;
			Reset();
			// The last match of each tag query is used; a missing record leaves its fields at
			// their reset values.
			x = MortState.GetOneTagLast("*CT3090[$$40='475.CT']", ctxt, notif);
			if (x != null)
			{
				advance = MortState.GetInt("CT5866", x, notif);
				financed = MortState.GetDecimal("CT5869", x, notif);
				if (financed != 0M) MipFinanced = true;
			}

			x = MortState.GetOneTagLast("*CT3090[$$40='467.CT']", ctxt, notif);
			if (x != null)
			{
				reserve = MortState.GetInt("CT374", x, notif);
				rate = MortState.GetDecimal("CT5871", x, notif);
				roundfactor = MortState.GetDecimal("CT2042", x, notif);
				if (roundfactor != 0M) MipRounded = true;

				// The text is upper-cased, so the letter test is case-insensitive. F sets
				// FHAStyleMIP and IgnoreMIPUpFront, and also AnnualDeclMIP when the eleventh
				// character is A; A sets AnnualDeclMIP; R sets both AnnualDeclMIP and RDDeclMIP.
				string sty = MortState.GetString("CT8225", x, notif).ToUpper();
				if (sty.StartsWith("F"))
				{
					IgnoreMIPUpFront = FHAStyleMIP = true;
					// This overrides the advance read from the first record, which is why that
					// record is read first.
					advance = 0;
					if (sty.Length > 10 && sty[10] == 'A') AnnualDeclMIP = true;
				}
				else if (sty.StartsWith("A")) AnnualDeclMIP = true;
				else if (sty.StartsWith("R")) AnnualDeclMIP = RDDeclMIP = true;

				Cutoff cx;

				// Any of these four may be LTV-based, so TranslateLTV must run before Reached is
				// called on them.
				cx = new Cutoff();
				cx.Fill(x, new ushort[] { 8209, 8230, 8232, 8233 }, notif);
				if (!cx.Empty) cutoffs.Add(cx);

				cx = new Cutoff();
				cx.Fill(x, new ushort[] { 10053, 10050, 10051, 10052 }, notif);
				if (!cx.Empty) cutoffs.Add(cx);

				cx = new Cutoff();
				cx.Fill(x, (ushort)12177, false, notif);
				if (!cx.Empty) cutoffs.Add(cx);

				cx = new Cutoff();
				cx.Fill(x, (ushort)12178, true, notif);
				if (!cx.Empty) cutoffs.Add(cx);
			}
		}
		/// <summary>
		/// The basis is loan divided by ltv; for example, loan 180000 at ltv 0.9 gives 200000. If
		/// either value is zero, the basis is 0, and each LTV cutoff becomes a zero-balance
		/// threshold.
		/// </summary>
		public void TranslateLTV(decimal loan, decimal ltv)
		{
			decimal ltbasis;
			ltbasis = 0M;
			if (ltv != 0M && loan != 0M)
			{
				ltbasis = loan / ltv;
			}
			foreach (Cutoff cx in cutoffs)
				cx.ApplyBasis(ltbasis);
		}
	}
	public struct BuyDwn
	{
		public int repeatCount;
		public decimal amt;

		/// <summary>
		/// The count comes from field and the amount from field + 2; field + 1 is skipped.
		/// </summary>
		public void Get(ushort field, object x, CT.Handle notif)
		{
			repeatCount = MortState.GetInt("CT" + field, x, notif);
			field += 2;
			amt = MortState.GetDecimal("CT" + field, x, notif);
		}
		public bool Usable { get { return repeatCount > 0 && amt > 0M; } }
	}
	public struct RateCycle
	{
		public int paymentInterval, repeatCount;
		public decimal rate;

		/// <summary>
		/// Reads three consecutive fields: the interval, then the rate, then the repeat count.
		/// </summary>
		public void Get(ushort field, object x, CT.Handle notif)
		{
			paymentInterval = MortState.GetInt("CT" + field, x, notif);
			field++;
			rate = MortState.GetDecimal("CT" + field, x, notif);
			field++;
			repeatCount = MortState.GetInt("CT" + field, x, notif);
		}
		public bool Usable { get {
				return paymentInterval > 0 && repeatCount > 0 && rate > 0M;
			} }
	}
	/// <summary>
	/// Each cycle contributes repeatCount steps, each paymentInterval payments apart. atPeriod is
	/// the cumulative period of the current step, and repleft is the number of steps still left in
	/// the current cycle.
	/// </summary>
	public class RateSpec
	{
		public List<RateCycle> cycles = new List<RateCycle>();
		public int curcycle = 0, repleft = 0, atPeriod = 0;
		/// <summary>
		/// Starting at curcycle -1 makes Advance enter the first cycle. Example: cycles (12, r1, 2)
		/// and (6, r2, 1) give atPeriod values of 12, 24, 30 and then 10000000. With no cycles, the
		/// first value is already 10000000.
		/// </summary>
		public void BeginIterate()
		{
			curcycle = -1;
			repleft = atPeriod = 0;
			Advance();
		}
		public void Advance()
		{
			RateCycle rc;
			if (repleft > 0)
			{
				rc = cycles[curcycle];
				atPeriod += rc.paymentInterval;
				repleft--;
			}
			else if (curcycle < cycles.Count - 1)
			{
				rc = cycles[++curcycle];
				atPeriod += rc.paymentInterval;
				repleft = rc.repeatCount - 1;
			}
			else atPeriod = 10000000;
		}

		public decimal RateNow
		{
			get
			{
				// Returns 0 before any cycle has been entered, or when there are no cycles.
				if (curcycle < 0 || curcycle >= cycles.Count)
					return 0M;
				return cycles[curcycle].rate;
			}
		}
	}
	public class BuyDown : List<BuyDwn>
	{
		public void Fill(object x, CT.Handle notif)
		{
			// One struct value is reused across the loop; because BuyDwn is a struct, Add stores a
			// copy, so later Get calls do not alter entries already added.
			ushort[] flds = new ushort[] { 10975, 10983, 10991, 10999 };
			BuyDwn bd;
			bd = new BuyDwn();
			foreach (ushort field in flds)
			{
				bd.Get(field, x, notif);
				if (bd.Usable)
					this.Add(bd);
			}
		}
	}
	/// <summary>
	/// Keeps balance cutoffs ordered with the largest threshold on top, since that is the first one
	/// a falling balance reaches.
	/// </summary>
	public class BalStack : Stack<MipInfo.Cutoff>
	{
		public void Reset()
		{
			Clear();
		}

		/// <summary>
		/// Returns null unless the top cutoff is reached. Otherwise it pops every reached cutoff
		/// and folds reasons into the deepest (smallest) one, which is returned. Example: 160000 on
		/// top of 150000 with balance 149000 pops both and returns the 150000 cutoff. A termination
		/// zeroes newrate and empties the stack.
		/// </summary>
		public MipInfo.Cutoff RateChange(decimal io)
		{
			MipInfo.Cutoff c = null;
			if (Count < 1) return null;
			c = Peek();
			if (!c.Reached(io, 0)) return null;
			c = Pop();
			while (Count > 0 && Peek().Reached(io, 0))
			{
				MipInfo.Cutoff n = Pop();
				n.CombineReasons(c);
				c = n;
			}
			if (c.istermination)
			{
				c.newrate = 0M;
				Reset();
			}
			return c;
		}

		/// <summary>
		/// Only balance cutoffs are accepted, so LTV ones must have been through ApplyBasis first.
		/// A clone is stored, so later changes to the caller's object do not affect the stack.
		/// Larger entries are moved aside, the change is pushed, and they are restored; an equal
		/// threshold lands above existing ones.
		/// </summary>
		public void PushChange(MipInfo.Cutoff change)
		{
			if (change == null) return;
			if (!change.bybal) throw
				new MipInfo.Cutoff.CutoffException("A BalStack cannot accept a Cutoff unless it is designated bybal.");
			change = change.Clone();
			if (Count < 1 || Peek().num <= change.num)
			{
				Push(change);
				return;
			}
			Stack<MipInfo.Cutoff> tempstack;
			tempstack = new Stack<MipInfo.Cutoff>();
			while (Count > 0 && Peek().num > change.num)
				tempstack.Push(Pop());
			Push(change);
			while (tempstack.Count > 0) Push(tempstack.Pop());
		}
	}

	public class ArmInfo
	{
		public DateTime BeginHist = CT.DateOp.minimumdate;
		/// <summary>
		/// When 0, Obtain skips the history load and HistoricalAdjust returns 0; it must be set
		/// before Obtain is called.
		/// </summary>
		public int hppy = 0;
		/// <summary>
		/// The smaller of caps.atPeriod and ppis.atPeriod, i.e. the next period at which either one
		/// changes.
		/// </summary>
		public int atPeriod = 0;
		public bool PPIPresent = false;
		public bool PPDecrease = false;
		public bool floorAbs = false;
		/// <summary>
		/// Null means no rounding; it is set only when Round is at least 0.01.
		/// </summary>
		public Func<decimal, decimal> RateRounded = null;
		public decimal Index = 0M, Margin = 0M, Round = 0M, NegAmPcnt = 0M, Discount = 0M, RoundRecip = 0M;
		public List<DecimalDate> HistoryIndex = new List<DecimalDate>();

		public RateSpec caps = new RateSpec();
		public RateSpec ppis = new RateSpec();
		public BuyDown down = new BuyDown();

		public bool Invalid
		{
			get { return caps.cycles.Count == 0; }
		}
		public bool hasRateCap
		{
			get { return atPeriod == caps.atPeriod; }
		}
		public bool hasPayLimit
		{
			get { return atPeriod == ppis.atPeriod; }
		}
		public void BeginIterate()
		{
			caps.BeginIterate();
			ppis.BeginIterate();
			atPeriod = caps.atPeriod;
			if (ppis.atPeriod < atPeriod) atPeriod = ppis.atPeriod;
		}
		/// <summary>
		/// Advances whichever spec sits on the current period, so coinciding changes step together.
		/// With no payment limits, ppis stays at 10000000 and never matches.
		/// </summary>
		public void Advance()
		{
			if (hasRateCap) caps.Advance();
			if (hasPayLimit) ppis.Advance();
			atPeriod = caps.atPeriod;
			if (ppis.atPeriod < atPeriod) atPeriod = ppis.atPeriod;
		}

		/// <summary>
		/// Returns true when nothing is found: no data provider, an indeterminate read, no rows, or
		/// no row in range. Otherwise it returns false and sets d to the latest row dated after st
		/// and on or before d.a.
		/// </summary>
		protected bool LookupHistIndex(CT.Handle notif, object under, ref DateTime st, ref DecimalDate d)
		{
			CTDataProviderBase mm;
			CTDataProviderBase[] hi;
			mm = under as CTDataProviderBase;
			if (mm == null) return true;
			hi = mm.ConvertToList(mm.GetValueOf(notif, "*CT9421"));
			if (notif.Indeterminate) return true;
			if (hi == null || !hi.Any()) return true;
			var ls =
				(from k in hi
				 select new DecimalDate() {
					a = MortState.GetDate("CT9419", k, notif),
					 d = MortState.GetDecimal("CT9402", k, notif)
				}).OrderBy(k => k.a).ToList();
			if (notif.Indeterminate) return true;
			// Copied into locals because lambdas cannot capture ref parameters.
			DateTime stval = st;
			XDate ndval = d.a;
			ls.RemoveAll(k => k.a.dt <= stval);
			ls.RemoveAll(k => k.a.dt > ndval.dt);
			if (!ls.Any()) return true;
			DecimalDate fnd = ls.Last();
			d.a = fnd.a;
			d.d = fnd.d;
			return false;
		}

		/// <summary>
		/// Adds a start entry to HistoryIndex and then one entry per cap period below frq. Each
		/// search starts after the last date found. If the start lookup fails, nothing is added.
		/// </summary>
		protected void GetHistX(object x, CT.Handle notif)
		{
			DecimalDate d;
			bool adjbh;
			int frq, tbl;
			DateTime inith;
			if (x == null) return;
			d = new DecimalDate();
			adjbh = false;
			d.a = MortState.GetDate("CT9551", x, notif);
			// With no start date, BeginHist is used and later moved to the found entry's date.
			if (d.a.dt.Year <= CT.DateOp.minimumYear)
			{
				d.a = new XDate() {
					dt = BeginHist
				};
				adjbh = true;
			}
			else BeginHist = d.a.dt;
			inith = CT.DateOp.minimumdate;
			if (LookupHistIndex(notif, x, ref inith, ref d)) return;
			HistoryIndex.Add(d);
			if (adjbh) BeginHist = d.a.dt;
			Separation s = new Separation(hppy);
			// Example: hppy 12 gives frq 181; the loop stops at the first cap period of 181 or
			// more.
			frq = 15;
			frq = frq * hppy + 1;
			IntervalGen intg = new IntervalGen();
			intg.Setup(BeginHist, frq, s);
			inith = BeginHist;
			caps.BeginIterate();
			for (; ; )
			{
				if (caps.atPeriod >= frq) break;
				tbl = caps.atPeriod;
				d.a = intg.table[tbl];
				// On a miss, inith stays at the last found date, so the next search still starts
				// from there.
				if (!LookupHistIndex(notif, x, ref inith, ref d))
				{
					inith = d.a.dt;
					HistoryIndex.Add(d);
				}
				caps.Advance();
			}
		}

		public void Obtain(object x, CT.Handle notif)
		{
			if (x == null) return;
			down.Fill(x, notif);
			ushort[] flds;
			RateCycle rc;
			flds = new ushort[] { 8927, 8965, 8968 };
			// rc is reused; List.Add stores a copy of the struct.
			rc = new RateCycle();
			foreach (ushort field in flds)
			{
				rc.Get(field, x, notif);
				if (rc.Usable)
					caps.cycles.Add(rc);
			}
			// With no usable cap, payment limits, index, margin, rounding and history are all left
			// unread, and Invalid stays true.
			if (caps.cycles.Count < 1) return;
			flds = new ushort[] { 10825, 10828, 10831 };
			foreach (ushort field in flds)
			{
				rc.Get(field, x, notif);
				if (rc.Usable)
					ppis.cycles.Add(rc);
			}
			if (ppis.cycles.Count > 0) PPIPresent = true;
			Index = MortState.GetDecimal("CT8932", x, notif);
			Margin = MortState.GetDecimal("CT8933", x, notif);
			floorAbs = MortState.GetFlag("CT9422", x, notif);
			PPDecrease = MortState.GetFlag("CT13609", x, notif);
			Round = MortState.GetDecimal("CT8936", x, notif);
			// RateRounded defaults to RoundWhole, and switches to Math.Ceiling or Math.Floor if
			// the direction text contains UP or DOWN.
			if (Round >= 0.01M)
			{
				RateRounded = CommonExtensions.MathExtensions.RoundWhole;
				RoundRecip = 1M / Round;
				string rnds = MortState.GetString("CT9838", x, notif).ToUpper();
				if (rnds.Contains("UP"))
					RateRounded = Math.Ceiling;
				else if (rnds.Contains("DOWN"))
					RateRounded = Math.Floor;
			}
			NegAmPcnt = MortState.GetDecimal("CT8938", x, notif);
			if (hppy != 0)
			{
				object y = MortState.GetOneTagLast("CT9107", x, notif);
				if (y != null)
				{
					GetHistX(y, notif);
				}
			}
		}

		/// <summary>
		/// Keeps the gap between Index + Margin and begrat and applies it to the first historical
		/// index. Example: Index 3, Margin 2, begrat 4.5 gives a gap of 0.5; history index 2.75
		/// gives 4.25 before rounding, Discount -0.25. This also replaces Index and moves begdat to
		/// BeginHist.
		/// </summary>
		public decimal HistoricalAdjust(ref XDate begdat, ref decimal begrat)
		{
			if (hppy == 0) return 0M;
			if (HistoryIndex.Count < 1) return 0M;
			begdat.dt = BeginHist;
			begdat.cursor.Reset();

			var f = HistoryIndex[0];
			decimal fend = Index + Margin - begrat;
			decimal adj;

			Index = f.d;
			adj = Index + Margin - fend;
			adj = GetRoundedRate(adj, null);

			Discount = adj - begrat;
			begrat = adj;
			return Discount;
		}

		/// <summary>
		/// Scaling by RoundRecip makes whole-number rounding land on multiples of Round. Example:
		/// Round 0.125, r 4.30 with Ceiling: 34.4 becomes 35, giving 4.375. altfnc, when given,
		/// overrides the direction.
		/// </summary>
		public decimal GetRoundedRate(decimal r, Func<decimal, decimal> altfnc)
		{
			if (RateRounded == null) return r;
			var Rnd = altfnc ?? RateRounded;
			r *= RoundRecip;
			r = Rnd(r);
			r *= Round;
			return r;
		}
	}

	public class AdvanceDetail
	{
		/// <summary>
		/// Normal and ConstrOnly are shared instances, so changing their fields changes them for
		/// every user.
		/// </summary>
		public static AdvanceDetail Normal =
			new AdvanceDetail() { amt = 100M, pmt = 0 };
		public static AdvanceDetail ConstrOnly =
			new AdvanceDetail() { amt = 50M, pmt = 0 };

		public decimal amt;
		public int pmt;
		public bool percentage = true;
	}
}

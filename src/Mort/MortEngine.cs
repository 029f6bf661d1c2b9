/*
 * Builds a mortgage cash-flow projection as a list of dated events, summarizes the events that
 * share a date into payment rows, and writes those rows onto pseudo data objects. Journal's
 * constructor fixes an execution order of event types, and each event's priority is its type's
 * position in that order. Initialize reads the loan state and schedules events for payments, MIP,
 * buydowns, rate changes and payment changes; PostProcess then zeroes some MIP payments. Harvest
 * counts the rows with MeaningfulEvents and fills one top object plus one object per row.
 * ConstPEngine instead joins rows already produced for a construction-only projection and a
 * permanent projection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sim;
using CT;
using System.Reflection;

namespace Mort
{
    /// <summary>
    /// Event projection over a MortState; events are tagged with a priority taken from
    /// executionOrder, so that events of different types on the same date carry a fixed relative
    /// rank.
    /// </summary>
    public class Journal : Sim.Projection
    {
        public Journal()
            : base()
        {
            // The state is created and reset here, but it is only filled with loan data later, in
            // Initialize through InitState.
            state = new MortState();
            state.Reset();
            // Each type's position in this list becomes the priority of its events; a type missing
            // from the list gets -1 from IndexOf in AddEvent, and AddEventRepeatedly refuses to
            // schedule it.
            executionOrder.AddRange(new Type[]
                {
                typeof(RateWeather), typeof(IndexSetter), typeof(RatePayCalc), typeof(PaymentCalc), typeof(IncrementPmtNumber),
                typeof(MipRateSetter), typeof(CheckMipRateEarly), typeof(CalcMipBasis), typeof(CompoundInterest), typeof(MakePayment),
                typeof(MakeAdvance), typeof(FinalPmt),typeof(GetAssistance), typeof(PayInterest), typeof(PayPrincipal), typeof(AdvanceCompounding),
                typeof(MakeMIPPayment), typeof(CheckMipRate),typeof(CheckNegAm)
                }
                );
            // IndexSetter needs to run ahead of RatePayCalc, in case an historical index needs to set an initial payment
        }
        /// <summary>
        /// Sets the event's date, then its priority from the position of its runtime type in
        /// executionOrder.
        /// </summary>
        public void AddEvent(XDate d, MortEvent m)
        {
            m.d = d;
            events.Add(m);
            m.priority = executionOrder.IndexOf(m.GetType());
        }
        /// <summary>
        /// tablepos is a period index into state.dates.table; with a 360-entry table, position 360
        /// or -1 schedules nothing.
        /// </summary>
        public void AddEvent(int tablepos, MortEvent m)
        {   // if tablepos out of range, just don't add the event
            if (tablepos < 0)
                return;
            MortState state = this.state as MortState;
            if (tablepos < state.dates.table.Length)
                AddEvent(state.dates.table[tablepos], m);
        }
        /// <summary>
        /// Creates one new instance of t for each table position offset, offset+interval, and so
        /// on, below maxpos. For example, offset 0, interval 12 and maxpos 30 give events at
        /// positions 0, 12 and 24. t must have a public parameterless constructor, and its priority
        /// is assigned directly here rather than through AddEvent.
        /// </summary>
        public void AddEventRepeatedly(Type t, int offset, int interval, int maxpos)
        {   // maxpos is an index into table, not a number of events, 
            // and does not imply number of events
            int typeorder = executionOrder.IndexOf(t);
            if (typeorder < 0)
                return;
            // Clamping offset and interval keeps the loop starting inside the table and always
            // moving forward.
            if (offset < 0)
                offset = 0;
            if (interval < 1)
                interval = 1;
            var constructorInfo = t.GetConstructor(Type.EmptyTypes);
            MortState state = this.state as MortState;
            XDate[] table = state.dates.table;
            // A missing date table yields no events; a maxpos beyond the table is cut to its
            // length.
            if (table == null)
            {
                maxpos = 0;
            }
            else if (maxpos > table.Length)
            {
                maxpos = table.Length;
            }
            for (; offset < maxpos; offset += interval)
            {
                Event me = constructorInfo.Invoke(null) as Event;
                me.d = table[offset];
                me.priority = typeorder;
                events.Add(me);
            }
        }
        #region Consolidation
        /// <summary>
        /// Decides whether cur starts a new PaymentCalc event. After a Normal period, only a
        /// non-Normal one counts. Otherwise, a different amount or a different change type counts.
        /// A repeated IntOnly or ToFixed shape with the same amount does not count. Any other
        /// repeated type, such as PercentUpDown, counts every time, so each period of a percent
        /// step gets its own event.
        /// </summary>
        internal static bool ChangeInPmtFrom(payshape.PmtShape prev, payshape.PmtShape cur)
        {
            // normal change will WIN, if either period is normal
            if (prev.change == payshape.PmtChange.Normal)
                return cur.change != payshape.PmtChange.Normal;
            // position doesn't matter
            if (prev.amt != cur.amt)
                return true;
            if (prev.change != cur.change)
                return true;
            if (prev.change == payshape.PmtChange.IntOnly)
                return false; // can't repeat more than once
            if (prev.change == payshape.PmtChange.ToFixed)
                return false;
            return true;
        }

        /// <summary>
        /// Schedules every event of the projection. InitState must run first because every later
        /// step reads term, dates, MIP and ARM data from the state. The steps are: per-period
        /// payment events, MIP events, buydown assistance, rate changes (from the rate shape or the
        /// ARM schedule), then payment-shape changes.
        /// </summary>
        public void Initialize(Handle notif, object context, bool histmode)
        {
            MortState state = this.state as MortState;
            state.InitState(notif, context, histmode);
            int numToAdd = state.term;
            int balloontracker = state.balloon;
            // A balloon outside 1..term means no early balloon, so the final payment falls on the
            // last period.
            if ((balloontracker < 1) || (balloontracker > numToAdd))
                balloontracker = numToAdd;
            balloontracker--; // zero based, make it so
            // balloontracker counts down one per period, and the period where it reaches zero and
            // every later one get FinalPmt instead of MakePayment. With term 360 and no balloon,
            // it starts at 359 and only period 359 gets FinalPmt. With balloon 84, periods 0 to 82
            // get MakePayment and periods from 83 onward get FinalPmt.
            for (int nn = 0; nn < numToAdd; nn++, balloontracker--)
            {
                // The date table must hold at least term entries, since it is indexed directly
                // here.
                XDate accr = state.dates.table[nn];
                AddEvent(accr, new IncrementPmtNumber());
                // Advance-style loans compound with AdvanceCompounding instead of
                // CompoundInterest.
                if (state.IsAdv)
                    AddEvent(accr, new AdvanceCompounding());
                else
                    AddEvent(accr, new CompoundInterest());
                if (balloontracker > 0)
                    AddEvent(accr, new MakePayment());
                else
                    AddEvent(accr, new FinalPmt());
                AddEvent(accr, new PayInterest());
                AddEvent(accr, new PayPrincipal());
            }
            // With annual declining MIP, the basis is recalculated once every ppy periods,
            // starting at mipoffset; with FHA-style MIP it is recalculated every period. Otherwise
            // no CalcMipBasis event is scheduled.
            if (state.minfo.AnnualDeclMIP)
            {
                AddEventRepeatedly(typeof(CalcMipBasis), state.mipoffset, state.ppy, state.mipterm);
            }
            else if (state.minfo.FHAStyleMIP)
            {
                AddEventRepeatedly(typeof(CalcMipBasis), state.mipoffset, 1, state.mipterm);
            }
            foreach (MipInfo.Cutoff cutoff in state.minfo.cutoffs)
            {   // if by date, just push onto stack
                // if by term, add absolute events
                if (cutoff.byterm)
                {
                    // A term cutoff is only scheduled when its period index lies in [0, mipterm).
                    int when = Convert.ToInt32(cutoff.num);
                    if ((when >= 0) && (when < state.mipterm))
                        AddEvent(when, new MipRateSetter(cutoff.newrate));
                }
                else
                    state.MipStack.PushChange(cutoff);
            }
            // Date-based cutoffs were pushed onto MipStack, so a rate check runs every period
            // until mipterm. FHA-style uses CheckMipRateEarly starting at minPeriodsMIP. Other
            // styles use CheckMipRate starting one period earlier, so minPeriodsMIP 12 starts
            // checks at index 11.
            if (state.MipStack.Count > 0)
            {
                int offset = state.minPeriodsMIP;
                Type whichType = typeof(CheckMipRate);
                if (state.minfo.FHAStyleMIP)
                    whichType = typeof(CheckMipRateEarly);
                else if (offset > 0)
                    offset--;
                AddEventRepeatedly(whichType, offset, 1, state.mipterm);
            }
            // A MIP payment event is placed on every period from 0 up to mipterm; PostProcess may
            // later zero some of them.
            AddEventRepeatedly(typeof(MakeMIPPayment), 0, 1, state.mipterm);

            // Buydown entries fill consecutive periods from 0, each for its repeatCount periods.
            // For example, two entries of 12 give periods 0 to 11 the first amount and 12 to 23
            // the second. Nothing is scheduled at or past term.
            int advPos = 0;
            BuyDown buys = state.arminfo.down;
            foreach (var buy in buys)
            {
                int rpt = buy.repeatCount;
                while (rpt > 0)
                {
                    if (advPos >= state.term)
                        break;
                    GetAssistance ga = new GetAssistance(buy.amt);
                    AddEvent(advPos, ga);
                    advPos++;
                    rpt--;
                }
            }
            // Without valid ARM info, rate changes come from the scanned rate shape. Positions
            // accumulate periodsRemaining, so the first change is placed at its own length, not at
            // 0. For example, segments of 60 and 300 on a 360-period loan give one RateWeather at
            // 60, and 360 is dropped.
            if (state.arminfo.Invalid)
            {
                SuperPayment.RateShapes rs = new SuperPayment.RateShapes();
                rs.Scan(state.rateShape);
                int where = 0;
                foreach (var rss in rs.changes)
                {
                    where += rss.periodsRemaining;
                    if (where >= state.term)
                        break;
                    RateWeather rw = new RateWeather(Converta.ToDecimal(rss.rate));
                    AddEvent(where, rw);
                }

            }
            if (!state.arminfo.Invalid)
            {
                // Walks the ARM adjustment schedule and adds one RatePayCalc per adjustment
                // period, carrying the current rate cap and payment limit when present.
                ArmInfo a = state.arminfo;
                a.BeginIterate();
                while (a.atPeriod < state.term)
                {
                    RatePayCalc rpc = new RatePayCalc();
                    if (a.hasRateCap)
                        rpc.ratecap = a.caps.RateNow;
                    if (a.hasPayLimit)
                        rpc.ppi = a.ppis.RateNow;
                    AddEvent(a.atPeriod, rpc);
                    a.Advance();
                }
                if (a.PPIPresent)
                {
                    // The negative amortization ceiling is the loan amount, scaled by NegAmPcnt
                    // percent when given; for example, 200000 with 125 gives 250000.
                    state.MaximumBasis = state.LnAmt;
                    if (a.NegAmPcnt != 0m)
                    {
                        state.MaximumBasis *= a.NegAmPcnt;
                        state.MaximumBasis *= 0.01m;
                    }

                    AddEventRepeatedly(typeof(CheckNegAm), 0, 1, state.term);
                }
                if (a.hppy != 0)
                {
                    // to avoid repeating interest bugs, recast at beginpay today
                    state.Recast(state.beginpay);
                    bool passedFirst = false;
                    // The first history entry gets no IndexSetter; each later entry sets its index
                    // value at period dc.a.
                    foreach (var dc in a.HistoryIndex)
                    {
                        if (!passedFirst)
                        {
                            passedFirst = true;
                            continue;
                        }
                        IndexSetter i = new IndexSetter(dc.d);
                        AddEvent(dc.a, i);
                    }
                }
            }
            // Each scanned payment shape stands for period ii, counting from 0; only shapes that
            // ChangeInPmtFrom reports as changes become PaymentCalc events.
            if (!string.IsNullOrEmpty(state.pmtShape))
            {
                SuperPayment.PaymentShapes pmts = new SuperPayment.PaymentShapes();
                pmts.Scan(state.pmtShape);

                bool GPM = pmts.FirstPaymentNonProportional;
                int ii = -1;
                payshape.PmtShape prev = new payshape.PmtShape();
                foreach (var pmt in pmts)
                {
                    ii++;
                    if (ii >= state.term)
                        break;
                    if (!ChangeInPmtFrom(prev, pmt))
                    {   // ignore it
                        prev = pmt;
                        continue;
                    }
                    prev = pmt;
                    PaymentCalc pc = new PaymentCalc(Converta.ToDecimal(pmt.amt));
                    // Maps shape kinds to payment types: Normal becomes a percent change of zero,
                    // and IntOnly with any positive amount becomes IntPlus. Any other kind keeps
                    // the type set by the PaymentCalc constructor.
                    switch (pmt.change)
                    {
                        case payshape.PmtChange.Normal:
                            pc.type = PmtType.Percent;
                            pc.change = 0m;
                            break;
                        case payshape.PmtChange.PercentUpDown:
                            pc.type = PmtType.Percent;
                            break;
                        case payshape.PmtChange.ToFixed:
                            pc.type = PmtType.Absolute;
                            break;
                        case payshape.PmtChange.IntOnly:
                            if (pmt.amt >= double.Epsilon)
                                pc.type = PmtType.IntPlus;
                            else
                                pc.type = PmtType.IntOnly;
                            break;
                    }
                    AddEvent(ii, pc);
                }
                // The GPM base is set only after all payment events are scheduled, and only when
                // the first payment was flagged non-proportional.
                if (GPM)
                    state.SetGPMBase(state.rateShape, state.beginpay);
            }
            
        }

        /// <summary>
        /// Nothing is reduced when the state is not a MortState or there is no MIP term. Otherwise,
        /// the reserve and advance counts, unless ignored by their flags, say how many MIP payments
        /// to zero.
        /// </summary>
        public override void PostProcess()
        {
            MortState state = this.state as MortState;
            if (state == null)
                return;
            if (state.mipterm == 0)
                return;
            int numToIgnore = 0;
            if (!state.IgnoreMIPEscrow)
                numToIgnore += state.minfo.reserve;
            if (!state.IgnoreMIPUpFront)
                numToIgnore += state.minfo.advance;
            ReduceMIP(numToIgnore);
        }
        /// <summary>
        /// Walks the events from the end backward and zeroes MakeMIPPayment amounts of at least one
        /// cent until reduc payments are zeroed. Payments under a cent are neither changed nor
        /// counted. With reduc 2, the last two nonzero MIP payments in the list become zero.
        /// </summary>
        private void ReduceMIP(int reduc)
        {
            if (reduc < 1)
                return;
            int ii = events.Count - 1;
            while (ii >= 0)
            {
                MakeMIPPayment m = events[ii] as MakeMIPPayment;
                if (m == null)
                {
                    ii--;
                    continue;
                }
                // note: really expecting a very small number here.
                if (m.amt >= new decimal(0.01))
                {
                    m.amt = 0m;
                    reduc--;
                    if (reduc <= 0)
                                return;
                }
                ii--;
            }
        }
        #endregion
        #region struct PayDaySummary
        /// <summary>
        /// Accumulates one date's events into a payment row. Most amounts are delegates that the
        /// events supply in Affect, and they are read only when Foot or the fill code calls them.
        /// </summary>
        public struct PayDaySummary
        {
            public DateTime date;
            public decimal balance;
            public decimal cashflow;
            public decimal principalReduction;
            public RateWhy ratewhy;
            public ValueGetter rate;
            internal ValueGetter _interest;
            public decimal interest()
            {
                if (_interest == null)
                    return 0m;
                return _interest();
            }
            internal ValueGetter _ytd;
            public decimal ytd()
            {
                if (_ytd == null)
                    return 0m;
                return _ytd();
            }
            public ValueGetter assistance;
            public ValueGetter mip;
            public ValueGetter pi;
            internal MakePayment firstpmt;
            public int nextevent;
            public bool valid;
            /// <summary>
            /// Default delegate, so that rate, assistance, mip and pi can be called safely before
            /// any event sets them.
            /// </summary>
            public static decimal Zero()
            {
                return 0m;
            }
            /// <summary>
            /// A struct constructor must assign every field. nextevent -1 and valid false mark a
            /// summary that nothing has been added to.
            /// </summary>
            public PayDaySummary(int ign)
            {   // dummy ign value to remove compiler warnings
                date = DateOp.minimumdate;
                principalReduction = 0m;
                cashflow = balance = 0m;
                ratewhy = RateWhy.NoChange;
                rate = new ValueGetter(Zero);
                assistance = new ValueGetter(Zero);
                mip = new ValueGetter(Zero);
                pi = new ValueGetter(Zero);
                _interest = null;
                _ytd = null;
                firstpmt = null;
                nextevent = -1;
                valid = false;
            }
            /// <summary>
            /// Computes the totals from the delegates at the moment of the call. For example, pi
            /// 1000, assistance 100 and mip 50 give cashflow 950; with interest 800,
            /// principalReduction is 200.
            /// </summary>
            public void Foot()
            {
                cashflow = pi();
                cashflow -= assistance();
                cashflow += mip();

                principalReduction = pi();
                principalReduction -= interest();

                valid = true;
            }
            /// <summary>
            /// Reads and writes the repeat count on the referenced MakePayment event itself, so
            /// setting it through any copy of the struct changes the event. A summary without a
            /// payment reads 0 and ignores sets.
            /// </summary>
            public int repeatcount
            {
                get
                {
                    if (firstpmt == null)
                        return 0;
                    return firstpmt.repeatCount;
                }
                set
                {
                    if (firstpmt != null)
                        firstpmt.repeatCount = value;
                }
            }
            public decimal intadjust()
            {
                if (firstpmt == null)
                    return 0m;
                return firstpmt.accrualAdjust;
            }

        }
        #endregion struct PayDaySummary
        /// <summary>
        /// Applies events[from] and each following event with the same date to one summary, so
        /// events must be grouped by date in the list. nextevent becomes the index of the first
        /// event on a later date, or -1 at the end. An index out of range returns an unfooted
        /// summary with valid false.
        /// </summary>
        public PayDaySummary Summarize(int from)
        {
            PayDaySummary c = new PayDaySummary(0);
            if ((from < 0) || (from >= events.Count)) return c;
            c.date = events[from].d.dt;
            while (true)
            {
                var me = events[from] as MortEvent;
                me.Affect(ref c);
                from++;
                if (from >= events.Count)
                {
                    from = -1;
                    break;
                }
                if (events[from].d.dt != c.date)
                    break;
            }
            c.nextevent = from;
            c.Foot();
            return c;
        }

        /// <summary>
        /// Counts every date group as one row and, as a side effect, stores repeat counts on
        /// payment events. Each run of rows with equal cashflow adds to the count on the run's
        /// first row. For example, cashflows 950, 950, 950, 1000 leave a count of 3 on the first
        /// row and 1 on the fourth, and the method returns 4. The loop ends when nextevent becomes
        /// -1.
        /// </summary>
        public int MeaningfulEvents()
        {
            PayDaySummary c = Summarize(0);
            if (!c.valid)
                return 0;
            c.repeatcount = 1;
            int ind = c.nextevent;
            int numrows = 1;
            while (ind > 0) {
                PayDaySummary nxt = Summarize(ind);
                if (!nxt.valid)
                    break;
                numrows++;
                if (nxt.cashflow == c.cashflow)
                    c.repeatcount++;
                else
                {   // newly meaningful event
                    c = nxt;
                    c.repeatcount = 1;
                }
                ind = nxt.nextevent;                
            }
            return numrows;
        }

        /// <summary>
        /// Must run MeaningfulEvents before filling, both for the row count and for the repeat
        /// counts that Summarize then reads. Object 0 holds loan-level data, objects 1 to numEvents
        /// hold the rows, and the top object lists the rows under CT8162.
        /// </summary>
        public override object Harvest(BriveRex.CTDataProviderBase seed)
        {
            if ((seed == null) || (seed.MyContainer == null))
                return null;
            int numEvents = MeaningfulEvents();
            if (numEvents < 1)
                return null;

            BriveRex.CTDataProviderBase[] retvals = seed.MyContainer.AllocatePseudoObjects(numEvents + 1);
            if ((retvals == null) || (retvals.Length != numEvents + 1))
                return null;
            BriveRex.CTDataProviderBase top = retvals[0];
            if (top == null)
                return null;
            MortState domain = this.state as MortState;
            MortEngine.FillMortBody(top, domain);
            int ws = 0;

            // If the state is not a MortState, 12 periods per year are assumed for the row
            // numbering.
            int ppy = (domain != null) ? domain.ppy : 12;
            for (int ki = 1; ki <= numEvents; ki++)
            {
                var mp = Summarize(ws);
                MortEngine.FillMortBody(retvals, mp, ki, ppy);
                ws = mp.nextevent;
            }
            top.SetPseudoTags(top.LookupSymbol("CT8162"), retvals.Skip<BriveRex.CTDataProviderBase>(1), false);
            return top;
        }

        #region Fill Standard Mort Body
        
        /// <summary>
        /// Writes the loan-level fields onto the top object: the product tag, maturity,
        /// cancellation and termination dates, and the final payment.
        /// </summary>
        public static void FillMortBody(BriveRex.CTDataProviderBase h, MortState m)
        {   // type of loan product, blindly
            h.SetPseudoData(h.LookupSymbol("$$40"), new StringOp("555.CT"));
            h.SetPseudoData(h.LookupSymbol("CT8193"), new DateOp(m.maturity.dt));

            h.SetPseudoData(h.LookupSymbol("CT12179"), new DateOp(m.cancellation));
            h.SetPseudoData(h.LookupSymbol("CT12180"), new DateOp(m.termination));
            h.SetPseudoData(h.LookupSymbol("CT8192"), new NumericOp(m.finalpmt));

        }
        /// <summary>
        /// Copies one symbol's value from s to h, looking the symbol up through h. Op values are
        /// copied as they are; DateTime, decimal and string values are wrapped in the matching Op.
        /// Any other type is logged and skipped, and a missing symbol or value copies nothing.
        /// </summary>
        private static void TransferQuestion(BriveRex.CTDataProviderBase h,
            BriveRex.CTDataProviderBase s, string symb)
        {
            ISymbol s1 = h.LookupSymbol(symb);
            if (s1 == null)
                return;
            object red = s.GetStep(null, s1);
            if (red == null)
                return;
            Op o = red as Op;
            if (o == null)
            {
                if (red is DateTime)
                    o = new DateOp((DateTime)red);
                else if (red is decimal)
                    o = new NumericOp((decimal)red);
                else if (red is string)
                    o = new StringOp(red as string);
                else
                {
                    ErrorManagement.WriteToLog(string.Format("Unable to transfer pseudo question value of type {0}\r\n", red.GetType()));
                    return;
                }
            }
            h.SetPseudoData(s1, o);
        }
        /// <summary>
        /// Copies the same five loan-level symbols that the first FillMortBody writes, from one top
        /// object to another.
        /// </summary>
        public static void TransferMortBody(BriveRex.CTDataProviderBase h,
            BriveRex.CTDataProviderBase s)
        {
            TransferQuestion(h, s, "$$40");
            TransferQuestion(h, s, "CT8193");
            TransferQuestion(h, s, "CT12179");
            TransferQuestion(h, s, "CT12180");
            TransferQuestion(h, s, "CT8192");
        }
        /// <summary>
        /// Fills row pmtnum, which must lie in 1..rv.Length-1. CT15280 is the year position,
        /// pmtnum/ppy; for example, 18/12 gives 1.5. CT8156 is pi minus assistance.
        /// </summary>
        public static void FillMortBody(BriveRex.CTDataProviderBase[] rv,
            PayDaySummary s, int pmtnum, int ppy)
        {
            if ((rv == null) || (pmtnum < 1) || (pmtnum >= rv.Length))
                return;
            BriveRex.CTDataProviderBase h = rv[pmtnum];
            h.SetPseudoData(h.LookupSymbol("$$40"), new StringOp("554.CT"));
            // when projected:
            h.SetPseudoData(h.LookupSymbol("$$2"), new DateOp(s.date));
            // Only the first row links back to the top object.
            if (pmtnum == 1)
                h.SetPseudoTags(h.LookupSymbol("CT8162"), new object[] { rv[0] }, true);
            // The repeat count is written only when the row's payment recorded one.
            if (s.repeatcount > 0)
                h.SetPseudoData(h.LookupSymbol("CT8391"), new NumericOp(Convert.ToDecimal(s.repeatcount)));
            // inside q.box:
            h.SetPseudoData(h.LookupSymbol("CT8390"), new NumericOp(Convert.ToDecimal(pmtnum)));
            h.SetPseudoData(h.LookupSymbol("CT15280"), new NumericOp(Convert.ToDecimal(pmtnum)/Convert.ToDecimal(ppy)));
            if (s._ytd != null)
                h.SetPseudoData(h.LookupSymbol("CT8191"), new NumericOp(s._ytd()));
            h.SetPseudoData(h.LookupSymbol("CT8161"), new NumericOp(s.rate()));
            h.SetPseudoData(h.LookupSymbol("CT8160"), new NumericOp(s.balance));
            h.SetPseudoData(h.LookupSymbol("CT8159"), new NumericOp(s.assistance()));
            h.SetPseudoData(h.LookupSymbol("CT8158"), new NumericOp(s.cashflow));
            h.SetPseudoData(h.LookupSymbol("CT8157"), new NumericOp(s.mip()));
            decimal pret = s.pi();
            pret -= s.assistance();
            h.SetPseudoData(h.LookupSymbol("CT8156"), new NumericOp(pret));
            h.SetPseudoData(h.LookupSymbol("CT8155"), new NumericOp(s.interest()));
            h.SetPseudoData(h.LookupSymbol("CT8154"), new NumericOp(s.principalReduction));
            h.SetPseudoData(h.LookupSymbol("CT10862"), new NumericOp(s.intadjust()));
            int ww = Convert.ToInt32(s.ratewhy);
            h.SetPseudoData(h.LookupSymbol("CT9429"), new NumericOp(Convert.ToDecimal(ww)));

            // On the first row of each year, such as rows 1, 13 and 25 with ppy 12, CT15433 lists
            // the next ppy-1 rows. For row 13 these are rv[14] to rv[24], and fewer near the end
            // of the array.
            if ((ppy > 1) && ((pmtnum - 1) % ppy == 0))
            {
                var histories = rv.Skip<BriveRex.CTDataProviderBase>(pmtnum + 1).Take(ppy-1).ToList();
                h.SetPseudoTags(h.LookupSymbol("CT15433"), histories,true);
            }
        }
        /// <summary>
        /// Copies an existing row from src into position pmtnum. The row number and year position
        /// are recomputed, because rows from different projections are renumbered when they are
        /// joined. ytd and yytd are carried by the caller across calls: ytd holds running interest
        /// and is reset whenever a row's year differs from the last one seen.
        /// </summary>
        public static void TransferMortBody(BriveRex.CTDataProviderBase[] rv,
            int pmtnum, 
            BriveRex.CTDataProviderBase src,
            int ppy,
            ref decimal ytd,
            ref int yytd)
        {
            if ((rv == null) || (pmtnum < 1) || (pmtnum >= rv.Length))
                return;
            BriveRex.CTDataProviderBase h = rv[pmtnum];
            TransferQuestion(h, src, "$$40");
            // when projected:
            XDate d1 = MortState.GetDate("$$2", src, null);
            if (d1.dt.Year != yytd)
            {
                yytd = d1.dt.Year;
                ytd = 0m;
            }
            TransferQuestion(h, src, "$$2");
            if (pmtnum == 1)
                h.SetPseudoTags(h.LookupSymbol("CT8162"), new object[] { rv[0] }, true);

            TransferQuestion(h, src, "CT8391");
            h.SetPseudoData(h.LookupSymbol("CT8390"), new NumericOp(Convert.ToDecimal(pmtnum)));
            h.SetPseudoData(h.LookupSymbol("CT15280"), new NumericOp(Convert.ToDecimal(pmtnum) / Convert.ToDecimal(ppy)));

            // This row's interest is added after any year reset, so the first row of a new year
            // starts its total with its own interest.
            ytd += MortState.GetDecimal("CT8155", src, null);

            h.SetPseudoData(h.LookupSymbol("CT8191"), new NumericOp(ytd));

            TransferQuestion(h, src, "CT8161");
            TransferQuestion(h, src, "CT8160");
            TransferQuestion(h, src, "CT8159");
            TransferQuestion(h, src, "CT8158");
            TransferQuestion(h, src, "CT8157");
            TransferQuestion(h, src, "CT8156");
            TransferQuestion(h, src, "CT8155");
            TransferQuestion(h, src, "CT8154");
            TransferQuestion(h, src, "CT10862");
            TransferQuestion(h, src, "CT9429");

            if ((ppy > 1) && ((pmtnum - 1) % ppy == 0))
            {
                var histories = rv.Skip<BriveRex.CTDataProviderBase>(pmtnum + 1).Take(ppy - 1).ToList();
                h.SetPseudoTags(h.LookupSymbol("CT15433"), histories, true);
            }
        }
        /// <summary>
        /// Copies a row but turns its principal reduction into accrued balance: the balance rises
        /// by CT8154, cashflow and CT8156 fall by it, and CT8154 becomes 0. For example, balance
        /// 100000 with CT8154 500 becomes 100500, and cashflow 1500 becomes 1000.
        /// </summary>
        public static void TransferInterestOnly(BriveRex.CTDataProviderBase h,
            BriveRex.CTDataProviderBase src)
        {
            TransferQuestion(h, src, "$$40");
            // when projected:
            TransferQuestion(h, src, "$$2");
            TransferQuestion(h, src, "CT8391");
            TransferQuestion(h, src, "CT8390");
            TransferQuestion(h, src, "CT15280");
            decimal accrue = MortState.GetDecimal("CT8154",src,null);
            TransferQuestion(h, src, "CT8191");
            TransferQuestion(h, src, "CT8161");
            decimal prev = MortState.GetDecimal("CT8160",src,null);
            h.SetPseudoData(h.LookupSymbol("CT8160"), new NumericOp(prev + accrue));

            TransferQuestion(h, src, "CT8159");
            prev = MortState.GetDecimal("CT8158",src,null);
            h.SetPseudoData(h.LookupSymbol("CT8158"), new NumericOp(prev - accrue));

            TransferQuestion(h, src, "CT8157");
            prev = MortState.GetDecimal("CT8156",src,null);
            h.SetPseudoData(h.LookupSymbol("CT8156"), new NumericOp(prev - accrue));

            TransferQuestion(h, src, "CT8155");
            h.SetPseudoData(h.LookupSymbol("CT8154"), new NumericOp(0m));
            TransferQuestion(h, src, "CT10862");
            TransferQuestion(h, src, "CT9429");
        }
        #endregion
    }

    /// <summary>
    /// Standard projection: initializes with history mode off.
    /// </summary>
    [Sim.SpecialProjection]
    public class MortEngine : Journal
    {
        public override void Init(Handle notif, object ctxt)
        {
            Initialize(notif, ctxt,false);
        }
    }
    /// <summary>
    /// Joins a construction-only row list and a permanent row list, both read from symbols in Init,
    /// into one projection.
    /// </summary>
    [Sim.SpecialProjection]
    public class ConstPEngine : Projection
    {
        private List<BriveRex.CTDataProviderBase> conly = new List<BriveRex.CTDataProviderBase>();
        private List<BriveRex.CTDataProviderBase> permonly = new List<BriveRex.CTDataProviderBase>();
        const string BaseProjectionName = "MortEngine";
        const string BaseSymbol = "FA10319";
        internal virtual string PermProjectionName
        {
            get { return BaseProjectionName; }
        }
        /// <summary>
        /// The base projection uses FA10319 as it stands. For another name, the formula source of
        /// FA10319 has every quoted "MortEngine" replaced with the quoted subclass name, and a new
        /// symbol is allocated for the changed formula. If the replacement changes nothing, the
        /// base symbol is used. A missing lookup, symbol, formula, resolver or allocation error
        /// throws.
        /// </summary>
        internal string GetPermSymbol(BriveRex.CTDataProviderBase h)
        {
            if (PermProjectionName == BaseProjectionName)
                return BaseSymbol;
            if (h == null)
                throw new Exception("No dictionary lookup available for templating the permanent cash flow projection.");
            SymbolInfo sib = h.LookupSymbol(BaseSymbol) as SymbolInfo;
            if (sib == null)
                throw new Exception("Expecting 'FA10319' to resolve to a SymbolInfo structore.");
            string mydef = sib.formula?.source;
            if (string.IsNullOrWhiteSpace(mydef))
                throw new Exception("Blank template for defining the permanent cach flow projection symbol.");
            string q = "\"";
            string replarg1 = q + BaseProjectionName + q;
            string replarg2 = q + PermProjectionName + q;
            string difdef = mydef.Replace(replarg1, replarg2);
            if (difdef == mydef)
                return BaseSymbol;
            Resolver rez = h.MyResolver as Resolver;
            if (rez == null)
                throw new Exception("No resolver provided for FZ allocation.");
            string errors = null;
            string newsym = Dictum.Dictum.Allocate(rez.OnDebugString,rez, "64000T", difdef, ref errors);
            if (!string.IsNullOrEmpty(errors))
                throw new Exception("Unable to allocate new symbol for permanent cache flow projection: " + errors);
            return newsym;
        }
        internal string COnlySymbol
        {
            get { return "FA10318"; }
        }
        private int ppy = 12;
        /// <summary>
        /// Values that are not enumerable leave the matching list empty. Periods per year come from
        /// CT92, and 0 becomes 12.
        /// </summary>
        public override void Init(Handle notif, object ctxt)
        {
            BriveRex.CTDataProviderBase h = ctxt as BriveRex.CTDataProviderBase;
            if (h == null)
                return;
            System.Collections.IEnumerable ie = h.GetValueOf(notif, COnlySymbol) as System.Collections.IEnumerable;
            if (ie != null)
                conly = ie.OfType<BriveRex.CTDataProviderBase>().ToList();
            else
                conly.Clear();
            ie = h.GetValueOf(notif, GetPermSymbol(h)) as System.Collections.IEnumerable;
            if (ie != null)
                permonly = ie.OfType<BriveRex.CTDataProviderBase>().ToList();
            else
                permonly.Clear();
            ppy = MortState.GetInt("CT92", h, notif);
            if (ppy == 0)
                ppy = 12;
        }
        /// <summary>
        /// Returns the first object in h's CT8162 list, or null when h or that list is missing or
        /// empty.
        /// </summary>
        private BriveRex.CTDataProviderBase TopDataPoint(BriveRex.CTDataProviderBase h)
        {
            if (h == null)
                return null;
            BriveRex.CTDataProviderBase[] pmts = h.ConvertToList(h.GetValueOf("CT8162"));
            if (pmts == null)
                return null;
            return pmts.FirstOrDefault<BriveRex.CTDataProviderBase>();
        }
        /// <summary>
        /// With only construction rows, the top object of the first construction list is returned.
        /// With only permanent rows, the top object of the first permanent list is returned. With
        /// both, new objects are built.
        /// </summary>
        public override object Harvest(BriveRex.CTDataProviderBase seed)
        {   // this is an object that is return in the CT grid, so I'll assume that 
            // I'm responsible for allocating the new iamge until someone tells me 
            // something different.
            if ((conly.Count < 1) && (permonly.Count < 1))
                return null;
            if (permonly.Count < 1)
                return TopDataPoint(conly.First());
            // varies only permanent cash flows from this point forward
            BriveRex.CTDataProviderBase q = TopDataPoint(permonly.First());
            if (q == null)
                return null;
            // no variable cash flows
            if (conly.Count < 1)
                return q;

            if ((seed == null) || (seed.MyContainer == null))
                return null;

            // The last construction row is replaced by an interest-only copy, and the permanent
            // rows follow it. The top object takes its loan-level fields from the permanent
            // projection.
            var fconly = conly.Last();
            BriveRex.CTDataProviderBase[] m = seed.MyContainer.AllocatePseudoObjects(1);
            MortEngine.TransferInterestOnly(m[0], fconly);

            List<BriveRex.CTDataProviderBase> catl = conly.Take(conly.Count - 1).Concat(m).Concat(permonly).ToList();
            int numEvents = catl.Count;

            BriveRex.CTDataProviderBase[] retvals = seed.MyContainer.AllocatePseudoObjects(numEvents + 1);
            if ((retvals == null) || (retvals.Length != numEvents + 1))
                return null;
            BriveRex.CTDataProviderBase top = retvals[0];
            if (top == null)
                return null;
            MortEngine.TransferMortBody(top, q);

            // The year-to-date interest and its year are shared across all joined rows, so
            // construction and permanent interest add into one running total.
            decimal ytd = 0m;
            int yytd = 0;
            for (int ki = 0; ki < numEvents; ki++)
            {
                var mp = catl[ki];
                MortEngine.TransferMortBody(retvals, ki+1, mp, this.ppy, ref ytd, ref yytd);
            }
            top.SetPseudoTags(top.LookupSymbol("CT8162"), retvals.Skip<BriveRex.CTDataProviderBase>(1).ToList(), false);
            return top;
        }
    }

    /// <summary>
    /// Uses the worst-case projection for the permanent rows through a renamed symbol template.
    /// </summary>
    [Sim.SpecialProjection]
    public class WorstConstPEngine : ConstPEngine
    {
        internal override string PermProjectionName
        {
            get
            {
                return "WorstCaseEngine";
            }
        }
    }
    /// <summary>
    /// Uses the best-case projection for the permanent rows through a renamed symbol template.
    /// </summary>
    [Sim.SpecialProjection]
    public class BestConstPEngine : ConstPEngine
    {
        internal override string PermProjectionName
        {
            get
            {
                return "BestCaseEngine";
            }

        }
    }
    /// <summary>
    /// Same scheduling as the standard projection, with history mode on.
    /// </summary>
    [Sim.SpecialProjection]
    public class HistoricalEngine : Journal
    {
        public override void Init(Handle notif, object ctxt)
        {
            Initialize(notif, ctxt, true);
        }
    }
    /// <summary>
    /// The worst-case flag and an index of 100 are set only after Initialize has scheduled all
    /// events.
    /// </summary>
    [Sim.SpecialProjection]
    public class WorstCaseEngine : Journal
    {
        public override void Init(Handle notif, object ctxt)
        {
            Initialize(notif, ctxt, false);
            (this.state as MortState).IsWorstCase = true;
            (this.state as MortState).arminfo.Index = 100;
        }
    }
}

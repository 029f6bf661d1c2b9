/*
 * Models a mortgage's amortization as a simulation state, plus the events that change that state
 * on each payment date. InitState loads the loan terms through the Get* helpers, which look up
 * named symbols in a BriveRex data provider. From those terms it derives the periodic and daily
 * rates, the amount drawn from the commitment, the payment-date table and the mortgage-insurance
 * payment. Each event gets the MortState in Happen and updates its shared balances: interest goes
 * into unpaidInterest, payments add to collected, and DonePaying stops later payments. Separation,
 * IntervalGen, Statics and FastUSRule supply period stepping, leap-year day counts and cached
 * daily interest multipliers for the actual-day (USRule) computation.
 */
using Deadlock;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Mort
{
    /// <summary>
    /// Class that represents the state of the mortgage, that is, all
    /// the variable from which the amortization (and therefore the scheduling
    /// of the events is computed.
    /// </summary>
    public class MortState : Sim.State
    {
        public int paymentNumber;
        public int remainingTerm;
        public int daysToFirst;
        public int YTDAccruedYear;      // year corresponding to YTD accumulators; when new pay date has the next year, the accumulators are reset
        public int YTDPaidYear;

        public int ppy;
        public int term;
        public int balloon;
        /// <summary>
        /// Number of days in the rate year used for daily interest; InitState and SetAnnualRate
        /// treat any value below 1 as 360.
        /// </summary>
        public int dailyfactor;
        public int minPeriodsMIP;
        public int IIDays;
        public int howEarly;
        public int mipterm;     // duration of the mortgage insurance
        /// <summary>
        /// Set in InitState from minfo.advance, clamped to ppy: with ppy 12 and an advance of 2,
        /// mipoffset is 10 and MipLookAhead is 2.
        /// </summary>
        public int mipoffset = 0;       // lookahead and lookbehind
        public int MipLookAhead = 0;

        public decimal unpaidInterest;      
        public decimal basis;               
        public decimal currentPayment;
        public decimal stablePayment;
        public decimal NetInterestError;
        public decimal YTDAccrued;
        public decimal YTDPaid;
        public decimal finalpmt;
        public decimal collected;    // amount from paying events
        public decimal totint;
        public decimal minTotalInterest;
        public decimal toprate;
        public decimal loanfloor;
        public decimal LTV;
        public decimal IIAmt;
        public decimal InitialInterest;
        public decimal Commitment;
        public decimal LnAmt;
        public decimal Pmt;
        public decimal FirstInt;
        public decimal Residual;
        /// <summary>
        /// Periods per year scaled by dailyfactor/360; for example, ppy 12 with dailyfactor 365
        /// gives 12 × 365 / 360 ≈ 12.1667. This is the divisor for the non-USRule periodic rate.
        /// </summary>
        public decimal FPPY;
        public decimal gpmBase = 0;
        /// <summary>
        /// Fraction of the loan amount that is not financed insurance, (LnAmt − minfo.financed) /
        /// LnAmt; it scales the MIP basis and, optionally, the LTV.
        /// </summary>
        public decimal MipDiscount = 0;
        public decimal MipRoundTo = 0;
        /// <summary>
        /// Reciprocal of MipRoundTo, used to round MipPayment up to a multiple of MipRoundTo. Reset
        /// sets it to 0, so only InitState restores it, and only when insurance rounding is on.
        /// </summary>
        public decimal MipRoundRecip = 1;
        public decimal MipBasis = 0;
        public decimal MipAnnualRate = 0;   // The MIP changes over time, the simulation has the definitive word
        public decimal MipPayment = 0;
        public decimal MaximumBasis;

        public bool NoIntFirstPmt;          // TILA grace period, per the product
        public bool WeeklyPeriod;
        public bool USRule;     // Act 365/360 rule
        public bool InclLeap;    // Is the leap day included in the actual/360 calculation?
        public bool CorrectRounding;
        public bool DonePaying = false;      // This becomes true when the mortgage is paid in full.
        public bool EvenPay;
        public bool DynamicPayment;
        public bool PayInterestToo;
        public bool PayInterestOnly;
        public bool IsBalloon;
        public bool IsAdv;      // Is this mortgage adance/arrears?
        public bool AmEarly;
        public bool VarDailyRate;
        public bool IgnoreMIPEscrow;
        public bool IgnoreMIPUpFront;   // This is set by CT.
        public bool IsWorstCase;
        public bool DiscountFinMIP;
        public bool BehindSched;
        public bool RateAdjusted = false;

        public Sim.XDate maturity;      
        public Sim.XDate beginpay;
        public DateTime termination;
        public DateTime cancellation;
        public DateTime dateoflastmippmt;
        public string pmtShape;
        public string rateShape;

        /// <summary>
        /// Backing values written only by SetAnnualRate, SetPeriodicRate and Reset; Reset clears
        /// them explicitly because its reflection loop sees only public fields.
        /// </summary>
        protected decimal _yearlyRate = 0;
        protected decimal _rate = 0;

        /// <summary>
        /// Annual rate in percent. Assigning it recomputes the periodic rate and the daily rates,
        /// and clears the FastUSRule cache, unless the value is unchanged.
        /// </summary>
        public decimal yearlyRate 
        { 
            get
            { 
                return _yearlyRate; 
            } 
            set
            {
                SetAnnualRate(value);
            }
        }
        /// <summary>
        /// Periodic rate as a fraction, derived from yearlyRate; under USRule it is yearlyRate /
        /// ppy, otherwise yearlyRate / FPPY, both scaled by 0.01 and rounded up by 1e-16 when
        /// short.
        /// </summary>
        public decimal rate 
        { 
            get 
            { 
                return _rate; 
            } 
        }

        /// <summary>
        /// Draw schedule; only the first entry is read here, to decide how much of the commitment
        /// is advanced at origination.
        /// </summary>
        public AdvanceDetail[] advanceShape = 
            new AdvanceDetail[] { AdvanceDetail.Normal };
        public Separation delta = new Separation(0);
        public IntervalGen dates = new IntervalGen();
        public FastUSRule speedy = new FastUSRule();
        public MipInfo minfo = new MipInfo();
        public ArmInfo arminfo = new ArmInfo();
        public BalStack MipStack = new BalStack();

        /// <summary>
        /// Returns the state to a blank loan. The helper objects are cleared or replaced first,
        /// then reflection zeroes the public value fields.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            delta.Clear();
            speedy.Reset();
            minfo.Reset();
            arminfo = new ArmInfo();
            MipStack = new BalStack();
            advanceShape = new AdvanceDetail[]
                { AdvanceDetail.Normal };
            _yearlyRate = _rate = 0;

            // GetFields() with no binding flags returns only public fields. That is why the
            // protected rate fields are cleared by hand above, and why fields of other types
            // (delta, dates, minfo and so on) are left as set above.
            FieldInfo[] fi = this.GetType().GetFields();
            int zero = 0;
            decimal dzero = 0;
            bool bzero = false;
            string empty = "";

            // Field initializers do not survive this loop: MipRoundRecip becomes 0 rather than 1,
            // strings become empty rather than null, and date fields get their minimum or zero
            // value.
            foreach (FieldInfo f in fi)
            {
                if (f.IsStatic) continue;
                if (f.FieldType == typeof(int)) f.SetValue(this, zero);
                else if (f.FieldType == typeof(decimal)) f.SetValue(this, dzero);
                else if (f.FieldType == typeof(bool)) f.SetValue(this, bzero);
                else if (f.FieldType == typeof(DateTime)) f.SetValue(this, DateTime.MinValue);
                else if (f.FieldType == typeof(Sim.XDate)) f.SetValue(this, new Sim.XDate(0));
                else if (f.FieldType == typeof(string)) f.SetValue(this, empty);

            }
        }

        /// <summary>
        /// Reads the symbol as a number and converts it to int, so a missing or non-numeric symbol
        /// yields 0.
        /// </summary>
        internal static int GetInt (string symb, object o, CT.IHandle notif)
        {
            return Convert.ToInt32(GetDecimal(symb, o, notif));
        }

        /// <summary>
        /// Resolves a numeric symbol against the provider in four steps: look up the symbol,
        /// evaluate it with GetStep, convert the result to a numeric operand, then return its
        /// value. A failure at any step, including a non-provider context or an evaluation that
        /// returns an Exception, gives 0 instead of throwing.
        /// </summary>
        internal static decimal GetDecimal(string symb, object o, CT.IHandle notif)
        {
            BriveRex.CTDataProviderBase ctbase = o as BriveRex.CTDataProviderBase;
            if (ctbase == null) return Decimal.Zero;
            CT.ISymbol csymb = CT.ILookupHelper.LookupSymbol(ctbase, symb);
            if (csymb == null || !csymb.isnumeric) return Decimal.Zero;
            object res = ctbase.GetStep(notif, csymb);
            if (res == null || res is Exception) return Decimal.Zero;
            CT.NumericOp nop = CT.Resolver.ToOperand(res, CT.OperandType.Numeric, ctbase) as CT.NumericOp;
            if (nop == null) return Decimal.Zero;
            return nop.num;
        }

        /// <summary>
        /// Any nonzero numeric value is true; an absent or non-numeric symbol is false.
        /// </summary>
        internal static bool GetFlag(string symb, object o, CT.IHandle notif)
        {
            return Convert.ToBoolean(GetDecimal(symb, o, notif));
        }

        /// <summary>
        /// Follows the same lookup chain as GetDecimal, but for string symbols; every failure, and
        /// also an empty value, yields string.Empty, so callers can call ToUpper and StartsWith
        /// without null checks.
        /// </summary>
        internal static string GetString(string symb, object o, CT.IHandle notif)
        {
            BriveRex.CTDataProviderBase ctbase = o as BriveRex.CTDataProviderBase;
            if (ctbase == null) return string.Empty;
            CT.ISymbol csymb = CT.ILookupHelper.LookupSymbol(ctbase, symb);
            if (csymb == null || !csymb.isstring) return string.Empty;
            object res = ctbase.GetStep(notif, csymb);
            if (res == null || res is Exception) return string.Empty;
            CT.StringOp nop = CT.Resolver.ToOperand(res, CT.OperandType.String, ctbase) as CT.StringOp;
            if (nop == null || string.IsNullOrEmpty(nop.str)) return string.Empty;
            return nop.str;
        }

        /// <summary>
        /// Returns an XDate built from 0 when the symbol cannot be resolved as a date; callers test
        /// the year against CT.DateOp.minimumYear to detect this.
        /// </summary>
        internal static Sim.XDate GetDate(string symb, object o, CT.IHandle notif)
        {
            Sim.XDate dt = new Sim.XDate(0);
            BriveRex.CTDataProviderBase ctbase = o as BriveRex.CTDataProviderBase;
            if (ctbase == null) return dt;
            CT.ISymbol csymb = CT.ILookupHelper.LookupSymbol(ctbase, symb);
            if (csymb == null || !csymb.isdate) return dt;
            object res = ctbase.GetStep(notif, csymb);
            if (res == null || res is Exception) return dt;
            CT.DateOp dop = CT.Resolver.ToOperand(res, CT.OperandType.Date, ctbase) as CT.DateOp;
            if (dop == null) return dt;
            dt.dt = dop.dt;
            return dt;
        }

        /// <summary>
        /// Divides a percentage by b, scales it by 0.01 and adds 1e-16 if the result falls short.
        /// </summary>
        public static decimal DecimalDiv(decimal a, int b)
        {
            // For a = 6 (percent) and b = 360: 6 / 360 × 0.01 ≈ 0.000166667. If multiplying back
            // by 100 and 360 gives less than 6 because of the decimal's limited digits, the result
            // is raised by 1e-16, so it never understates the rate.
            decimal mul = Convert.ToDecimal(b);
            decimal div = a / b;
            div *= 0.01m;        // leave margin of 1e-16, which we don't mind losing. This is done
                                 // as a remainder, because multiplying by 100 can cause an overflow.
            if (div*100*mul < a) div += 1e-16m;            
            return div;
        }

        /// <summary>
        /// Under USRule it fills the daily rate and the leap-year daily rate in speedy, as well as
        /// the periodic rate. Otherwise only the periodic rate is set, from FPPY, which InitState
        /// must compute before the first assignment.
        /// </summary>
        protected void SetAnnualRate(decimal d)
        {
            // An unchanged value returns here, before speedy is reset; the cached multipliers stay
            // valid because the daily rates do not change.
            if (_yearlyRate == d) return;       // then this is just a recomputation call....
            _yearlyRate = d;
            speedy.Reset();

            if (USRule)
            {
                if (dailyfactor < 1) dailyfactor = 360;
                speedy.dailyRate = DecimalDiv(d, dailyfactor);
                // A separate leap-year rate is used only when leap days are included, the daily
                // rate varies by year, and the year basis is not already 366; otherwise both daily
                // rates are equal, which tells FastUSRule and CompoundInterest to treat every day
                // alike.
                if (InclLeap && VarDailyRate &&
                    !(dailyfactor == 366))
                {
                    speedy.dailyLeapRate = DecimalDiv(d, 366);
                } else
                    speedy.dailyLeapRate = speedy.dailyRate;

                _rate = DecimalDiv(d, ppy);       // but in the regular one we use the fancy separation....

            }
            else
            {
                _rate = d / FPPY;   
                _rate *= 0.01m;        // leave margin of 1e-16, which we don't mind losing. This is done
                                       // as a remainder, because multiplying by 100 can cause an overflow.
                if (_rate * 100 * FPPY < d) _rate += 1e-16m;
            }
        }

        /// <summary>
        /// Estimates the number of remaining payments, limited by the balloon term.
        /// </summary>
        /// <param name="balon">balloon term, or 0 for none</param>
        /// <returns>the estimated number of remaining payments</returns>
		public int ApproximateTerm(int balon)
        {
            // A nonzero howEarly caches the last result. After the first call that shortens the
            // term, every later call returns remainingTerm − howEarly, whatever balon is, until
            // something resets howEarly.
            if (howEarly != 0)  // This means that we are doing a finishing-term computation; trying to compute it
                return remainingTerm - howEarly;  // would enter an endless recursion loop.
            else
            {
                int sol = remainingTerm;    // maximum possible
                if (balon > 0 && balon < sol) sol = balon;
                if (AmEarly)     // Don't bother unless the term is not fixed.
                {
                    // With AmEarly, the term is estimated from the balance, periodic rate and
                    // payment; the exact solver runs only when the estimate is within three
                    // periods of the limit, and it is allowed to search up to five periods past
                    // the limit.
                    int preterm = SuperPayment.Related.Term(basis, rate, currentPayment, IsAdv);
                    // explicitly check if we need to use the exact algorithm
                    if (preterm > 0 && preterm < (sol + 3))
                    {
                        int exactterm = SuperPayment.Related.TermExact(basis, rate, currentPayment, IsAdv, sol + 5);
                        if (exactterm > 0)
                            sol = exactterm;
                    }
                }

                // For remainingTerm 360 with a balloon at 180, sol is 180 and howEarly becomes
                // 180.
                howEarly = remainingTerm - sol;
                return sol;
            }
        }

        /// <summary>
        /// Evaluates a path that yields a list of provider rows and returns the last row, or null
        /// when evaluation fails or the list is empty.
        /// </summary>
        public static object GetOneTagLast(string path, object startobj, CT.Handle notif)
        {
            BriveRex.CTDataProviderBase ctbase = startobj as BriveRex.CTDataProviderBase;
            if (ctbase == null) return null;
            object res = ctbase.GetValueOf(notif, path);
            if (res == null) return null;
            if (res is Exception) return null;
            BriveRex.CTDataProviderBase[] list = ctbase.ConvertToList(res);
            if (list == null || list.Length < 1) return null;
            return list.Last();
        }

        /// <summary>
        /// Only the exact text "Construction Only" selects the construction-only draw; any other
        /// value, including empty, selects the normal draw.
        /// </summary>
        private AdvanceDetail[] GetAdvanceShape(object cx, CT.IHandle h)
        {
            string sh = GetString("CT4076", cx, h);

            if (sh == "Construction Only")
            {
                return new AdvanceDetail[] { AdvanceDetail.ConstrOnly };
            }
            else
                return new AdvanceDetail[] { AdvanceDetail.Normal };
        }
        

        /// <summary>
        /// Resets the object and collects all the information relative to
        /// this mortgage.
        /// </summary>
        public void InitState(CT.Handle notif, object cx, bool historymode)
        {
            // Reset runs first, so a context that is not a data provider leaves a fully blank
            // state.
            Reset();
            if ((cx as BriveRex.CTDataProviderBase) == null) return;
            
            decimal rateAtOrigin = GetDecimal("CT91", cx, notif);
            ppy = GetInt("CT92", cx, notif);
            // A missing payment frequency defaults to monthly; a missing day basis defaults to
            // 360, and a basis of 365 implies the actual-day rule.
            if (ppy == 0) ppy = 12;
            term = GetInt("CT94", cx, notif);
            balloon = GetInt("CT4956", cx, notif);
            IsBalloon = balloon != 0;
            beginpay = GetDate("CT702", cx, notif);  // First payment date
            if (beginpay.dt.Year <= CT.DateOp.minimumYear) beginpay.dt = DateTime.Now;
            dailyfactor = GetInt("CT699", cx, notif);
            if (dailyfactor == 0) dailyfactor = 360;
            else if (dailyfactor == 365) USRule = true;
            string l1 = GetString("CT6483", cx, notif).ToUpper();
            // The method text, when it starts with A or E, overrides the USRule choice made from
            // the day basis.
            if (l1.StartsWith("A")) USRule = true;
            else if (l1.StartsWith("E")) USRule = false;
            string advstring = GetString("CT1144", cx, notif).ToUpper();
            IsAdv = advstring.StartsWith("ADV");
            InclLeap = GetFlag("CT12539", cx, notif);
            EvenPay = GetFlag("CT6488", cx, notif);
            AmEarly = GetFlag("CT10587", cx, notif);
            CorrectRounding = GetFlag("CT12436", cx, notif);
            VarDailyRate = GetFlag("CT12437", cx, notif);

            toprate = GetDecimal("CT12587", cx, notif);
            loanfloor = GetDecimal("CT4404", cx, notif);

            IgnoreMIPEscrow = GetFlag("CT12782", cx, notif);
            IgnoreMIPUpFront = GetFlag("CT12784", cx, notif);

            minTotalInterest = GetDecimal("CT13287", cx, notif);

            advanceShape = GetAdvanceShape(cx, notif);

            // History mode skips the loan amounts and insurance data: it uses a placeholder
            // commitment and a start date moved back 180 months, and it lets arminfo take its
            // dates from the history.
            if (historymode)
            {
                Commitment = 10000m;            // Dummy value....
                beginpay.AddMonths(-180);     // far enough back to be safe
                arminfo.hppy = ppy;
                arminfo.BeginHist = beginpay.dt;
            }
            else
            {
                minPeriodsMIP = GetInt("CT13118", cx, notif);
                LTV = GetDecimal("CT1146", cx, notif);
                daysToFirst = GetInt("CT2089", cx, notif);
                IIAmt = GetDecimal("CT2162", cx, notif);
                IIDays = GetInt("CT2163", cx, notif);
                // Initial-interest days that are covered by a real amount and are fewer than
                // daysToFirst are removed from daysToFirst, so the first period's interest is not
                // charged twice.
                if (IIAmt >= 0.01m && IIDays > 0 && IIDays < daysToFirst)
                    daysToFirst -= IIDays;
                InitialInterest = GetDecimal("CT8770", cx, notif);
                Commitment = GetDecimal("CT90", cx, notif);
                Residual = GetDecimal("CT10857", cx, notif);
                if (!DynamicPayment)
                    Pmt = GetDecimal("CT95", cx, notif);
                FirstInt = GetDecimal("CT1698", cx, notif);
                string worstCase = GetString("CT3330", cx, notif).ToUpper();
                if (worstCase == "STEP RATE") IsWorstCase = true;
                if (GetInt("CT13119", cx, notif) != 0) DiscountFinMIP = true;
                pmtShape = GetString("CT10834", cx, notif);
                if (pmtShape.StartsWith("=")) DynamicPayment = true;
                rateShape = GetString("CT10824", cx, notif);
                minfo.AskFor(cx, notif);
                IgnoreMIPUpFront = IgnoreMIPUpFront || minfo.IgnoreMIPUpFront;
            }

            // When the first draw has no payment amount, the opening loan amount comes out of the
            // commitment. As a percentage, 25 on a 200000 commitment draws 50000.00 and leaves
            // 150000; 100 or more draws it all. FinalPmt later adds any remaining commitment to
            // the balance.
            if (!(advanceShape[0].pmt > 0))
            {
                if (advanceShape[0].percentage)
                {
                    if (advanceShape[0].amt >= 100)
                        LnAmt = Commitment;
                    else
                        LnAmt = Rounding.RoundDecimal(Commitment * advanceShape[0].amt * 0.01m, 2, MidpointRounding.AwayFromZero);
                }
                else
                    LnAmt = advanceShape[0].amt;

                Commitment -= LnAmt;
            }

            object cox = GetOneTagLast("*CT8941", cx, notif);       // returns the last row of the list
            arminfo.Obtain(cox, notif);

            decimal adjustment;
            if (historymode)
            {
                // The historical adjustment moves the rate cap, and also the floor unless the
                // floor is absolute, by the same amount that was applied to the start date and
                // origin rate.
                adjustment = arminfo.HistoricalAdjust(ref beginpay, ref rateAtOrigin);
                toprate += adjustment;
                if (toprate < 0) toprate = 100;     // unlimited, is what CT means when -1
                if (!arminfo.floorAbs)
                {
                    loanfloor += adjustment;
                    if (loanfloor < 0) loanfloor = 0;
                }
            }
            else if (IsWorstCase)
                arminfo.Index = 100;    // Some lenders use worst CASE in order to simplify the software

            // The period separation must exist before the date table is built; weekly-style
            // frequencies (those that do not divide 24) produce day-based periods, which switch
            // the interest computation to the WeeklyPeriod path.
            delta = new Separation(ppy);
            dates.Setup(beginpay.dt, term, delta);
            remainingTerm = term;
            if (dates.indays) WeeklyPeriod = true;
            basis = LnAmt;
            unpaidInterest = FirstInt;
            if (FirstInt >= 0.01m) NoIntFirstPmt = true;    // necessary evil of TILA....
            if (!USRule)
                unpaidInterest += InitialInterest;

            if (dailyfactor < 1) dailyfactor = 360;
            // FPPY has to be set before yearlyRate is assigned below, because the non-USRule
            // branch of SetAnnualRate divides by it.
            FPPY = Convert.ToDecimal(ppy);
            if (dailyfactor != 360)
            {
                decimal yf = Convert.ToDecimal(dailyfactor);
                FPPY *= yf;
                FPPY /= 360;
            }

            yearlyRate = rateAtOrigin;
            currentPayment = gpmBase = Pmt;

            // Sets howEarly for the balloon or early-amortization term; later ApproximateTerm
            // calls in this method then return the cached term.
            ApproximateTerm(balloon);

            decimal ltv = LTV;
            if (minfo.MipFinanced)
            {
                if (LnAmt == 0)
                    MipDiscount = LnAmt;
                else
                    MipDiscount = (LnAmt - minfo.financed) / LnAmt;
                if (DiscountFinMIP) ltv *= MipDiscount;
            }
            minfo.TranslateLTV(LnAmt, ltv);

            if (minfo.MipRounded)
            {
                MipRoundTo = minfo.roundfactor;
                MipRoundRecip = (MipRoundTo == 0m) ? 0m : 1m / MipRoundTo;
            }
            // The basis is set before the rate. A rate equal to the current MipAnnualRate (0 after
            // Reset) returns early, so the payment computed for the new basis then stands.
            ChangeMIP(LnAmt + Commitment, MortState.mipchangetype.basischange);
            ChangeMIP(minfo.rate, MortState.mipchangetype.rateabs);

            ApproximateTerm(balloon);
            mipterm = 0;
            if (minfo.rate != 0 || minfo.cutoffs.Count > 0)
            {
                // The insurance term is the loan's approximate term; because howEarly was already
                // set above, a shortened balloon term carries over here even though 0 is passed.
                mipterm = ApproximateTerm(0);
            }
            mipoffset = 0;
            int df = minfo.advance;
            if (df != 0)
            {
                if (df > ppy) df = ppy;
                mipoffset = ppy - df;
                MipLookAhead = df;
            }
        }

        public enum mipchangetype
        {
            rateabs,
            ratedecrease,
            basischange
        }

        /// <summary>
        /// Applies one change, either a new basis or a new rate, and then recomputes MipPayment
        /// from MipBasis and MipAnnualRate. Unchanged inputs return early, and MipPayment is left
        /// as it was.
        /// </summary>
        public void ChangeMIP(decimal a, mipchangetype flag)
        {
            if (flag == mipchangetype.basischange)
            {
                if (MipBasis == a) return;
                MipBasis = a;
            }
            else
            {
                if (MipAnnualRate == a) return;
                // Rate changes are ignored once a termination date has been set; a ratedecrease
                // change is ignored when it would raise the rate.
                if (termination.Year > CT.DateOp.minimumdate.Year) return;      // if the mortgage has terminated, there is no effect on the MIP
                if (flag == mipchangetype.ratedecrease && a > MipAnnualRate) return;
                MipAnnualRate = a;
            }
            MipPayment = MipBasis;

            // The three branches differ only in where rounding and the financed discount apply.
            // This branch rounds the annual premium and then the per-period share. The next one
            // rounds the annual premium, discounts it and rounds again. The last discounts the
            // basis before applying the rate.
            if (minfo.RDDeclMIP)      // no financed adjustment is made at this step
            {
                MipPayment *= MipAnnualRate;
                MipPayment *= 0.01m;
                MipPayment = CommonExtensions.MathExtensions.RoundCents(MipPayment);
                decimal mp = Convert.ToDecimal(ppy);
                MipPayment /= mp;
                MipPayment = CommonExtensions.MathExtensions.RoundCents(MipPayment);
            }
            else if (minfo.AnnualDeclMIP && minfo.FHAStyleMIP)
            {
                MipPayment *= MipAnnualRate;
                MipPayment *= 0.01m;
                MipPayment = CommonExtensions.MathExtensions.RoundCents(MipPayment);
                if (minfo.MipFinanced)
                {
                    MipPayment *= MipDiscount;
                    MipPayment = CommonExtensions.MathExtensions.RoundCents(MipPayment);
                }
                decimal mp = Convert.ToDecimal(ppy);
                MipPayment /= mp;
            }
            else
            {
                // For a basis of 200000 at 0.85 percent with monthly payments: 200000 × 0.85 ×
                // 0.01 = 1700.00, and 1700 / 12 ≈ 141.67 after the final rounding to cents.
                if (minfo.MipFinanced) MipPayment *= MipDiscount;
                MipPayment *= MipAnnualRate;
                MipPayment *= 0.01m;
                MipPayment = CommonExtensions.MathExtensions.RoundCents(MipPayment);
                decimal mp = Convert.ToDecimal(ppy);
                MipPayment /= mp;
            }
            // Rounds up to a multiple of MipRoundTo: with MipRoundTo 0.5, 141.666… × 2 = 283.33,
            // the ceiling is 284, and 284 × 0.5 = 142.00.
            if (minfo.MipRounded)
            {
                MipPayment *= MipRoundRecip;
                MipPayment = decimal.Ceiling(MipPayment);
                MipPayment *= MipRoundTo;
            }
            MipPayment = CommonExtensions.MathExtensions.RoundCents(MipPayment);
        }



        /// <summary>
        /// SetPeriodicRate expects the actual per period rate, but the argument
        /// is in percents.
        /// </summary>
        public void SetPeriodicRate(decimal d)
        {
            // Under USRule the argument is treated as the daily rate and the periodic rate is left
            // as it was; otherwise it becomes the periodic rate directly.
            d *= 0.01m;
            if (USRule)
            {
                if (d == speedy.dailyRate) return;
                decimal dqr;
                dqr = 0;
                // Keeps the existing ratio of leap-year daily rate to daily rate across the
                // change; if the previous daily rate was zero, the new leap rate is zero.
                if (speedy.dailyRate != 0) dqr = speedy.dailyLeapRate / speedy.dailyRate;
                speedy.Reset();
                speedy.dailyRate = d;
                speedy.dailyLeapRate = speedy.dailyRate * dqr;
                int dfact = dailyfactor;
                if (dfact < 1) dfact = 360;
                d *= dfact;
            }
            else
            {
                _rate = d;
                d *= FPPY;
            }
            d = CommonExtensions.MathExtensions.RoundRightOfDecimal(d, 3);
            // Writing the backing field bypasses SetAnnualRate, so the rates just stored are not
            // recomputed from the rounded annual figure.
            _yearlyRate = d;        // roundoff error
        }
        

        

        /// <summary>
        /// Builds the day-count descriptor passed to the payment generator: the date, the period
        /// length in months, a zero, and flags L (leap days included) and H (half-month steps). It
        /// is empty when the actual-day rule does not apply or periods are counted in days.
        /// </summary>
        public string GetDailyFactorString(Sim.XDate d)
        {
            if (!USRule || WeeklyPeriod) return "";
            string s = d.dt.ToString("MM/dd/yyyy");
            // ActualDaysUnits gives months per period, doubled plus one for half-month steps; for
            // ppy 8 that is 1 month plus a half, so 3, with the H flag.
            s += ";" + delta.ActualDaysUnits() + ";0;";
            if (InclLeap) s += "L";
            if (delta.halfmonth) s += "H";
            return s;
        }
        /// <summary>
        /// Given the information in the MortState, it computes the next payment for the mortgage
        /// that has been computed up to day 'n' at some point
        /// </summary>
        /// <param name="nextdate"></param>
        /// <returns></returns>
        public decimal PaymentOnTheFly(Sim.XDate nextdate, decimal lastpayment)
        {
            // The amount still owed is basis plus unpaid interest minus everything collected so
            // far; nothing is due when it is not positive or no periods remain.
            if (DonePaying) return 0.0m;    // Avoid a divsion by zero downstream

            decimal sol = basis + unpaidInterest - collected;
            if (sol <= 0.0m) return 0.0m;

            // Balloon loans use the remaining count directly; other loans use the approximate
            // term, which may be shorter under AmEarly.
            int n = IsBalloon ? remainingTerm : ApproximateTerm(0);  
            if (n <= 0)  
                return 0.0m;

            string ptext = "";
            string she = "";
            string shape = pmtShape;
							
            // In advance mode the first payment is described as one period at zero rate, and the
            // rest of the term is one period shorter.
            if (IsAdv)
            {
                ptext = "1@0;";
                n -= 1;
            }
            decimal r = rate; 
            if (!string.IsNullOrEmpty(shape) && !DynamicPayment)
            {
                payshape.PaymentSeries ser = new payshape.PaymentSeries();
                ser.Scan(shape);
                // The payment shape is shifted by the periods already elapsed, term − n, so its
                // steps line up with the remaining schedule.
                ser = ser.GetOffset(this.term - n);
                shape = ser.Serialize();
            }            
            
            if (USRule && !WeeklyPeriod)
            {
                r = speedy.dailyRate;
                she = GetDailyFactorString(nextdate);
            }
     
            ptext += n + "@" + (100 * r).ToString();
            // Any minimum total interest not yet earned is passed on as an m= term so the
            // generated payment can account for it.
            if (minTotalInterest != 0)
            {
                decimal ti = minTotalInterest - totint;
                if (ti > 0)
                {
                    ptext += ";m=" + ti;
                }
            }
            // The generator works in doubles; its result is converted back and rounded to cents.
            double usol = Convert.ToDouble(sol);       
            double uinte = Convert.ToDouble(unpaidInterest);
            double ures = Convert.ToDouble(Residual);
            double r2 = SuperPayment.Generate.Payment(usol, ures, ptext, shape, she, uinte, false, lastpayment);
            decimal sx = CT.Converta.ToDecimal(r2);
            sx = CommonExtensions.MathExtensions.RoundCents(sx);
            return sx;
        }

        /// <summary>
        /// Sets the current payment and the graduated-payment base to a freshly computed payment as
        /// of the given date, and clears stablePayment, so the computation starts from no previous
        /// payment.
        /// </summary>
        public void Recast(Sim.XDate asof)
        {
            if (DonePaying) return;
            gpmBase = currentPayment = PaymentOnTheFly(asof, 0);
            stablePayment = 0;
        }
        
        /// <summary>
        /// Unlike PaymentOnTheFly, it passes the caller's rate text and the unshifted payment shape
        /// straight to the generator, with no term, advance or minimum-interest adjustments.
        /// </summary>
        public void SetGPMBase(string ratesh, Sim.XDate firstpay)
        {
            decimal sol = basis + unpaidInterest - collected;
            string she = GetDailyFactorString(firstpay);
            double solx = Convert.ToDouble(sol);
            double uint2 = Convert.ToDouble(unpaidInterest);
            double ures= Convert.ToDouble(Residual);
            double r2 = SuperPayment.Generate.Payment(solx, ures, ratesh, pmtShape, she, uint2, false, 0);
            gpmBase = CT.Converta.ToDecimal(r2);
            gpmBase = CommonExtensions.MathExtensions.RoundCents(gpmBase);
        }
    }

    /// <summary>
    /// Day-counting helpers for the interest computation.
    /// </summary>
    public class Statics
    {
        /// <summary>
        /// Splits the days between two dates into days in leap years and days in other years,
        /// and returns the number of leap days (February 29) that the interval crosses.
        /// </summary>
        public static int GetLeapDays(Sim.XDate first, Sim.XDate second, out int daysInLeapYear, out int daysNotLeapYear)
        {
            // The day count is split recursively at year boundaries. For 2023‑12‑15 to 2024‑03‑15,
            // the first leg to 2024‑01‑01 gives 17 non-leap days; the second leg gives 74 − 1 = 73
            // leap-year days and returns 1 leap day.
            if (first.dt >= second.dt)      // don't accept instructions to move into the past
            {
                daysInLeapYear = daysNotLeapYear = 0;
                return 0;
            }

            Sim.XDate dw = second;
            int extra = 0;        // this finagling is to handle dates that end in January 1
            // An end date of January 1 is moved back to December 31 and the day is added back
            // through extra, so a span that ends on a year boundary stays within one year.
            if (second.dt.Month == 1 && second.dt.Day == 1)
            {
                dw += -1;
                extra++;
            }

            int y = first.dt.Year;
            if (y == dw.dt.Year)     // the top year is the same, we're done!
            {
                if (DateTime.IsLeapYear(y))
                {
                    daysNotLeapYear = 0;
                    daysInLeapYear = (dw - first) + extra;
                    // When February is inside the span, the leap day is taken out of
                    // daysInLeapYear and reported through the return value; callers decide whether
                    // to count it.
                    if (first.dt.Month > 2 || dw.dt.Month < 3)    // February is not involved at all
                        return 0;
                    else
                    {
                        daysInLeapYear = daysInLeapYear - 1;
                        return 1;
                    }
                }
                else
                {
                    daysInLeapYear = 0;
                    daysNotLeapYear = (dw - first) + extra;
                    return 0;
                }
            }
            else        // bite a year
            {
                // The first leg runs from the first date to January 1 of the next year; the
                // recursive call then handles the rest, which may itself cross more years.
                dw = first;                         // move back to the first date
                dw += 1 - dw.dt.Day;             // and move to the 1st day of the month NOTE: DON'T SET DAY = 1
                dw.AddMonths(13 - dw.dt.Month);   // move to next year

                int l = GetLeapDays(first, dw, out daysInLeapYear, out daysNotLeapYear);       // first leg
                l += GetLeapDays(dw, second, out int d2, out int dnl2);       // rest of it
                daysInLeapYear = daysInLeapYear + d2;
                daysNotLeapYear = daysNotLeapYear + dnl2;
                return l;
            }
        }
    }


    /// <summary>
    /// This class stores the definition of a changement of state (so the interval between
    /// the state changes is subject to change). It processes the state-change interval.
    /// 
    /// </summary>
    public class Separation
    {
        public void Clear()
        {
            units = 0;
            inmonths = indays = halfmonth = false;
        }

        public int units = 0;
        public bool indays = false;
        public bool inmonths = false;
        public bool halfmonth = false;

        /// <summary>
        /// A ppy that does not divide 24 gives day-based periods of 364 / ppy days (26 gives 14, 52
        /// gives 7). Otherwise periods are 12 / ppy months, plus a half month when ppy does not
        /// divide 12 (24 gives 0 months plus a half). Values outside 1–364 give a zero separation.
        /// </summary>
        public Separation(int ppy)
        {
            if (ppy < 1 || ppy > 364) return;
            if (24 % ppy != 0)
            {
                indays = true;
                units = 364 / ppy;
            }
            else 
            {
                inmonths = true;
                units = 12 / ppy;
                if (12 % ppy != 0) halfmonth = true;
            }
        }

        public bool ZeroSeparation
        {
            get 
            {
                return !indays && !inmonths;        // None of the above....
            }
        }

        /// <summary>
        /// Reports period length in month units for the day-count descriptor; day-based or zero
        /// separations report 0.
        /// </summary>
        public int ActualDaysUnits()
        {
            if (!inmonths) return 0;
            if (halfmonth) return units * 2 + 1;
            return units;
        }
  
        /// <summary>
        /// Moves a date forward by one period: by a number of days, or by whole months and then a
        /// half month. Retract undoes it in reverse order.
        /// </summary>
        public void Advance (ref Sim.XDate d)
        {
            if (indays)
            {
                d = d + units;
            }
            else if (inmonths)
            {
                if (units != 0) d.AddMonths(units);
                if (halfmonth) d.AddHalfMonth();
            }
        }

        public void Retract(ref Sim.XDate d)
        {
            if (indays)
            {
                d = d + -1*units;
            }
            else if (inmonths)
            {
                if (units != 0) d.AddMonths(-1 * units);
                if (halfmonth) d.SubtractHalfMonth();
            }
        }
    }


    /// <summary>
    /// This class computes a sequence Xn = {x0; x'1, x'2 ... x'n} whose x'1 .. x' n are spaced every delta.
    /// </summary>
    public class IntervalGen : Separation
    {
        public IntervalGen() : base(0)  // so that we can create an unsetup object
        {
        }

        public Sim.XDate[] table = null;

        /// <summary>
        /// Copies the separation and fills table with many dates: the start date first, then each
        /// one a period after the previous. table stays null for a zero separation, an unset start
        /// date or a count below 1.
        /// </summary>
        public void Setup(DateTime beg, int many, Separation sep)
        {
            table = null;
            units = sep.units;
            indays = sep.indays;
            inmonths = sep.inmonths;
            halfmonth = sep.halfmonth;

            if (ZeroSeparation) return;
            if (beg.Year <= CT.DateOp.minimumYear) return;
            if (many < 1) return;
            table = new Sim.XDate[many];
            Sim.XDate x = new Sim.XDate(0);
            x.dt = beg;
            for (int k = 0; k < many; k++)
            {
                table[k] = x;
                Advance(ref x);
            }
        }
    }

    /// <summary>
    /// Dictionary that is used to cache the interest multiplier of the USRule mortgage
    /// </summary>
    public class FastUSRule : Dictionary<FastUS, decimal>
    {
        /// <summary>
        /// The cache key holds only day counts and not the rates, so the cache must be cleared
        /// whenever dailyRate or dailyLeapRate change.
        /// </summary>
        public void Reset()
        {
            Clear();
            dailyRate = dailyLeapRate = 0;
        }
        public decimal dailyRate = 0;
        public decimal dailyLeapRate = 0;

        /// <summary>
        /// Returns the interest factor for a period: dailyRate × regular days + dailyLeapRate ×
        /// leap-year days. At 6% on a 360 basis, 31 regular days give about 0.0051667; results are
        /// cached per pair of day counts.
        /// </summary>
        public decimal ComputeX(int mul, int leapmul)
        {
            FastUS fuse;
            fuse.multiplier = mul;
            fuse.leapmultiplier = leapmul;

            decimal solution;
            if (this.TryGetValue(fuse, out solution)) return solution;

            if (leapmul == 0 || dailyRate == dailyLeapRate)
            {
                solution = dailyRate;
                int total = mul + leapmul;
                solution *=  total;
            }
            else
            {
                solution = dailyLeapRate;
                solution *= leapmul;
                if (mul != 0)
                {
                    decimal p2 = dailyRate;
                    p2 *= mul;
                    solution += p2;
                }
            }
            Add(fuse, solution);
            return solution;
        }
    }

    public class MortEvent : Sim.Event
    {
        public virtual void Affect(ref Journal.PayDaySummary s)
        {
        }
    }

    public class IncrementPmtNumber : MortEvent
    {
        /// <summary>
        /// Advances the counters at each payment date: one more payment made, one fewer remaining.
        /// </summary>
        public override void Happen(Sim.State st)
        {
            MortState ms = st as MortState;
            ms.paymentNumber += 1;
            ms.remainingTerm -= 1;
        }
    }

    public class CompoundInterest : MortEvent
    {
        public decimal amt;
        public decimal currentRate;
        public decimal ytd;

        /// <summary>
        /// Computes one period's interest and adds it to unpaidInterest. It compounds on basis plus
        /// unpaid interest, except under USRule, where it charges only the basis by actual days. It
        /// also keeps the year-to-date accrual.
        /// </summary>
        public override void Happen(Sim.State st)
        {
            MortState mst = st as MortState;
            amt = mst.basis;
            amt += mst.unpaidInterest;
            currentRate = mst.yearlyRate;

            // With the grace flag the first payment accrues nothing, although unpaid interest from
            // before the first period stays in place.
            if (mst.NoIntFirstPmt && mst.paymentNumber == 1) amt = 0;       // TILA grace period per product
            else if (mst.USRule)
            {
                amt -= mst.unpaidInterest;     // Do not compound, just compute now
                int d2;
                int n2 = 0;
                bool id = mst.speedy.dailyRate != mst.speedy.dailyLeapRate;
                Sim.XDate lastpay = d;
                // The first period uses daysToFirst, and weekly periods use their fixed day count.
                // The year split is computed only when leap-year days have their own rate;
                // otherwise every day counts at the regular rate.
                if (mst.paymentNumber == 1 && mst.daysToFirst > 0)
                {
                    d2 = mst.daysToFirst;
                    if (id)
                    {
                        lastpay = lastpay + -1 * d2;
                        int extraleap = Statics.GetLeapDays(lastpay, d, out n2, out d2);
                        n2 = n2 + extraleap;
                    }
                }
                else if (mst.WeeklyPeriod)
                {
                    d2 = mst.delta.units;
                    if (id)
                    {
                        lastpay = lastpay + -1 * d2;
                        int extraleap = Statics.GetLeapDays(lastpay, d, out n2, out d2);
                        n2 = n2 + extraleap;
                    }
                    
                }
                else
                {
                    // For month-based periods the previous payment date is found by stepping back
                    // one period. For 2024‑02‑01 to 2024‑03‑01, the split gives 28 leap-year days
                    // plus 1 leap day.
                    mst.delta.Retract(ref lastpay);
                    int extraleap = Statics.GetLeapDays(lastpay, d, out n2, out d2);
                    // With InclLeap the leap day is charged (29 days in the example); without it,
                    // 28. When both daily rates are equal, all days move into the regular count.
                    if (mst.InclLeap) n2 = n2 + extraleap;
                    if (!id)
                    {
                        d2 = d2 + n2;
                        n2 = 0;
                    }
                }
                amt *= mst.speedy.ComputeX(d2, n2);
            }
            else
                amt *= mst.rate;

            // With CorrectRounding the sub-cent residue of each rounding is carried in
            // NetInterestError; 10.004 is booked as 10.00 and 0.004 is carried. The final period
            // adds the carried residue and then truncates to cents rather than rounding.
            if (mst.CorrectRounding)
            {
                if (mst.remainingTerm > 0)
                {
                    mst.NetInterestError += amt;
                    amt = CommonExtensions.MathExtensions.RoundCents(amt);
                    mst.NetInterestError -= amt;
                }
                else
                {
                    amt += mst.NetInterestError;
                    mst.NetInterestError = 0;
                    amt *= 100;
                    amt = decimal.Floor(amt);
                    amt *= 0.01m;
                }          
            }
            else
                amt = CommonExtensions.MathExtensions.RoundCents(amt);

            mst.unpaidInterest += amt;
            // For the first payment the recorded amount is the whole unpaid interest, including
            // interest carried in from before the first period.
            if (mst.paymentNumber == 1) amt = mst.unpaidInterest;       // So that the payment counts correctly
            
            // Year-to-date accrual resets whenever the event date falls in a different year from
            // the accumulator's year.
            if (!(this is AdvanceCompounding))      // because it already has the interest set up
            {
                int my_y = d.dt.Year;
                if (my_y != mst.YTDAccruedYear)
                {
                    mst.YTDAccrued = 0;
                    mst.YTDAccruedYear = my_y;
                }
                mst.YTDAccrued += amt;
            }
        }

        public decimal CurRate()
        {
            return currentRate;
        }
        /// <summary>
        /// Assigns the CurRate method itself, not its current value, to the summary's rate.
        /// </summary>
        public override void Affect(ref Journal.PayDaySummary s)
        {
            s.rate = CurRate;
        }
    }

    public class AdvanceCompounding : CompoundInterest
    {
        public override void Affect(ref Journal.PayDaySummary s)
        {
            base.Affect(ref s);
            s.balance += amt;       // These compound. This is done at the event level to make the 'balance + act' consistent
        }
    }

    public class MakePayment : MortEvent
    {
        public decimal amt;
        public decimal accrualAdjust = 0;   // Because of the even-pay approach
        public int repeatCount = 0;

        public decimal MyPI()
        {
            return amt;
        }

        /// <summary>
        /// Determines this period's payment and records it in collected; the balance is not reduced
        /// here. Once the balance plus interest is at or below Residual, the loan is marked paid
        /// and this and later payments are zero.
        /// </summary>
        public override void Happen(Sim.State st)
        {
            MortState mst = st as MortState;
            if (mst.DonePaying)
            {
                amt = 0;
                return;
            }

            amt = mst.basis;  
            amt += mst.unpaidInterest;
            if (amt <= mst.Residual)
            {
                mst.DonePaying = true;
                amt = 0.0m;
                return;
            }
            if (mst.PayInterestOnly) amt = mst.unpaidInterest;
            else if (mst.DynamicPayment) 
            {
                amt = mst.PaymentOnTheFly(d, mst.stablePayment);
            }
            else
            {
                // Normally the payment is the scheduled currentPayment, capped at what is owed
                // above Residual: with 500 of basis, 3 of interest, no residual and a 600 payment,
                // it pays 503.
                amt -= mst.Residual;
                if (amt > mst.currentPayment) amt = mst.currentPayment;
                if (mst.PayInterestToo) amt += mst.unpaidInterest;       // force interest payment on top
            }
            // The amount is remembered as stablePayment, which the next dynamic payment receives
            // as its last payment.
            mst.stablePayment = mst.finalpmt = amt;

            mst.maturity = d;
            mst.collected += amt;                   // we've done our part with 'amt'
        }

        public override void Affect(ref Journal.PayDaySummary s)
        {
            s.firstpmt = this;
            s.pi = MyPI;
        }
    }

    public class FinalPmt : MakePayment
    {

        /// <summary>
        /// Closes the loan: it marks DonePaying before computing, so any later payment event pays
        /// nothing, and it pays the whole remaining balance.
        /// </summary>
        public override void Happen(Sim.State st)
        {
            MortState mst = st as MortState;
            if (mst.DonePaying)
            {
                amt = 0;
                return;
            }
            mst.DonePaying = true;

            // Raises unpaid interest so that total interest reaches minTotalInterest when the
            // interest earned so far would fall short.
            if (mst.minTotalInterest > 0)
            {
                if (mst.totint + mst.unpaidInterest < mst.minTotalInterest)
                    mst.unpaidInterest = mst.minTotalInterest - mst.totint;
            }
            // Any commitment not yet drawn is added to the loan amount and balance at this point,
            // so it is part of the final amount.
            if (mst.Commitment > 0)
            {
                mst.LnAmt += mst.Commitment;
                mst.basis += mst.Commitment;
                mst.Commitment = 0;
            }
            amt = mst.basis;
            amt += mst.unpaidInterest;          // ...  + what's been accrued in interest
            if (amt <= mst.Residual)
            {
                amt = 0;
                return;
            }
            // With 590 of basis, 3 of interest, no residual and a 600 payment, accrualAdjust is 7.
            // Unpaid interest becomes 10, so the booked balance matches the full 600 payment.
            if (mst.EvenPay)        // For the interest accounting purposes, with even pay we're supposed to count the
            {                       // complete equal payment.  
                amt = mst.currentPayment;
                accrualAdjust = amt + mst.Residual - mst.basis - mst.unpaidInterest;
                mst.unpaidInterest += accrualAdjust;
            }
            else
                amt -= mst.Residual;
            mst.stablePayment = mst.finalpmt = amt;     // results have same value
            
            mst.maturity = d;
            
            mst.collected += amt;                   // we've done our part with 'amt'
        }
    }
}

/*
 * Defines mortgage simulation events. Each one overrides Happen to change the MortState it casts
 * from the simulator state, and some also override Affect to report into a PayDaySummary.
 * Collected cash is drawn down by PayInterest, which clears unpaid interest, and by PayPrincipal,
 * which reduces basis. Both take from m.collected, so whichever runs first gets first claim on the
 * cash. IndexSetter, RatePayCalc and PaymentCalc move the rate and the payment, and the MIP events
 * feed basis or rate changes through ChangeMIP. The summary getters are delegates that read an
 * event's fields when called, not when registered.
 */
using System;
using CommonExtensions;
using System.Linq;
using Deadlock.Integration;


namespace Mort {
    public class MakeAdvance : MortEvent {
        public AdvanceDetail detail;
        public decimal balanceafter;
        /// <summary>
        /// Reset to zero on every Happen, so a zero commitment gives a zero advance.
        /// </summary>
        public decimal advanced;

        public override void Happen(Sim.State st) {
            var m = st as MortState;
            advanced = 0m;
            if (m.Commitment > 0m) {
                if (detail.percentage) {
                    // A percentage draw takes amt percent of the remaining commitment, rounded to
                    // cents away from zero; for example, commitment 50000 with amt 10 gives
                    // 5000.00.
                    advanced = System.Rounding.RoundDecimal(m.Commitment * detail.amt * .01m, 2, MidpointRounding.AwayFromZero);
                }
                else
                    advanced = detail.amt;
                if (advanced <= 0m) advanced = 0m;

            }
            // The same amount raises LnAmt and basis and lowers the remaining commitment.
            m.LnAmt += advanced;
            m.basis += advanced;
            balanceafter = m.basis + m.unpaidInterest;
            m.Commitment -= advanced;
        }
    }

    public class PayPrincipal : MortEvent {
        public decimal balanceafter;
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            // Collected cash pays down the basis, and any excess stays in collected; for example,
            // collected 1200 against basis 1000 leaves basis 0 and collected 200.
            if (m.collected > m.basis) {
                m.collected -= m.basis;
                m.basis = 0m;
            }
            else {
                m.basis -= m.collected;
                m.collected = 0m;
            }
            balanceafter = m.basis + m.unpaidInterest;
            // Clears the flag that RatePayCalc sets and that PaymentCalc reads to decide whether
            // to recast.
            m.RateAdjusted = false;
        }
        public override void Affect(ref Journal.PayDaySummary s) {
            s.balance = balanceafter;
        }
    }
    public class PayInterest : MortEvent {
        public decimal amt = 0m;
        public decimal ytd = 0m;

        /// <summary>
        /// MyInt and MyYTD are wrapped as ValueGetter delegates in Affect.
        /// </summary>
        public decimal MyInt() {
            return amt;
        }
        public decimal MyYTD() {
            return ytd;
        }
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            // Pays only as much interest as collected covers; for example, unpaid 300 with
            // collected 250 pays 250 and leaves 50 unpaid.
            amt = m.unpaidInterest;
            if (amt > m.collected)
                amt = m.collected;
            m.collected -= amt;
            m.unpaidInterest -= amt;

            var y = d.dt.Year;
            // When the year changes, the year-to-date total restarts before this payment is added.
            if (y != m.YTDPaidYear) {
                m.YTDPaidYear = y;
                m.YTDPaid = 0m;
            }
            m.YTDPaid += amt;
            ytd = m.YTDPaid;
            m.totint += amt;
        }
        public override void Affect(ref Journal.PayDaySummary s) {
            // An existing getter is kept, so a summary that already has one is not rebound to this
            // instance.
            if (s._interest == null) s._interest = new ValueGetter(MyInt);
            if (s._ytd == null) s._ytd = new ValueGetter(MyYTD);
        }
    }

    public class CalcMipBasis : MortEvent {
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            // The starting MIP basis is principal plus unpaid interest.
            var mipbasis = m.basis;
            mipbasis += m.unpaidInterest;
            var interstyle = m.IsAdv;
            // Annual declining MIP uses an FHA average, an RD average or a look-ahead future
            // balance; if none applies, the current balance is used. Outside annual mode, only
            // FHA-style MIP continues to ChangeMIP.
            if (m.minfo.AnnualDeclMIP) {
                if (m.minfo.FHAStyleMIP) {
                    mipbasis = SuperPayment.Related.AvgBalanceFHA(mipbasis, m.currentPayment, m.rate, m.ppy - 1, interstyle);
                }
                else if (m.minfo.RDDeclMIP) {
                    mipbasis = SuperPayment.Related.AvgBalance(mipbasis, m.currentPayment, m.rate, m.ppy - 1, interstyle);
                }
                else if (m.MipLookAhead != 0) {
                    //balance in mip term months-1 from now
                    mipbasis = SuperPayment.Related.FutureBalance(mipbasis, m.rate, interstyle, m.currentPayment, m.MipLookAhead);
                }
            }
            else if (!m.minfo.FHAStyleMIP)
                // constant basis
                return;

            m.ChangeMIP(mipbasis, MortState.mipchangetype.basischange);
        }

    }
    public class MipRateSetter : MortEvent {
        public decimal newrate = 0m;

        public MipRateSetter(decimal nr) {
            newrate = nr;
        }

        public override void Happen(Sim.State st) {
            var m = st as MortState;
            m.ChangeMIP(newrate, MortState.mipchangetype.ratedecrease);
        }
    }

    public class CheckMipRate : MortEvent {
        public override void Happen(Sim.State st) {
            var m = st as MortState;


            var balance = m.basis + m.unpaidInterest;

            // A null result means no rate change is due at this balance.
            var ratechange = m.MipStack.RateChange(balance);
            if (ratechange == null) return;
            // The rate is changed unless this is a cancellation without a termination.
            if (!ratechange.iscancellation || ratechange.istermination) {
                m.ChangeMIP(ratechange.newrate, MortState.mipchangetype.ratedecrease);
            }
            if (ratechange.iscancellation)
                m.cancellation = d.dt;
            if (ratechange.istermination)
                m.termination = m.dateoflastmippmt;
        }
    }
    /// <summary>
    /// Inherits CheckMipRate's behaviour unchanged.
    /// </summary>
    public class CheckMipRateEarly : CheckMipRate {

    }
    public class MakeMIPPayment : MortEvent {
        public decimal amt = 0m;

        public decimal MyAmt() {
            return amt;
        }
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            amt = m.MipPayment;
            // The last-payment date only moves forward, and only for a payment of at least one
            // cent.
            if (amt >= .01m && DateTime.Compare(m.dateoflastmippmt, d.dt) < 0)
                m.dateoflastmippmt = d.dt;
        }
        public override void Affect(ref Journal.PayDaySummary s) {
            // Overwrites any existing mip getter, unlike PayInterest.
            s.mip = new ValueGetter(MyAmt);

        }
    }
    public class GetAssistance : MortEvent {
        public decimal amt = 0m;

        public decimal Assist() {
            return amt;
        }

        public GetAssistance(decimal d) {
            amt = d;
        }
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            // Caps assistance at the cash collected; collected itself is not reduced.
            if (m.collected < amt)
                amt = m.collected;
        }

        public override void Affect(ref Journal.PayDaySummary s) {
            s.assistance = new ValueGetter(Assist);

        }
    }
    public class RateWeather : MortEvent {
        public decimal rate = 0m;

        public RateWeather(decimal r) {
            rate = r;
        }

        public override void Happen(Sim.State st) {
            var m = st as MortState;
            m.SetPeriodicRate(rate);
        }
    }
    public class RatePayCalc : MortEvent {

        /// <summary>
        /// A ratecap of zero disables rate adjustment entirely.
        /// </summary>
        public decimal ratecap = 0m;
        /// <summary>
        /// Maximum payment change as a percent of the old payment; zero means no recast under PPI.
        /// </summary>
        public decimal ppi = 0m;

        public RateWhy why = RateWhy.NoChange;

        public override void Happen(Sim.State st) {
            var m = st as MortState;
            var ratechanged = AdjustRate(m);
            AdjustPmt(m, ratechanged);
        }
        /// <summary>
        /// Return true, if rate adjusted
        /// </summary>
        protected bool AdjustRate(MortState m) {
            if (ratecap == 0)
                return false;
            // The target rate is index plus margin, rounded, then clamped to toprate and
            // loanfloor.
            var fullrate = m.arminfo.Index + m.arminfo.Margin;
            why = RateWhy.AtMarket;

            fullrate = m.arminfo.GetRoundedRate(fullrate, null);
            if (fullrate > m.toprate) {
                fullrate = m.toprate;
                why = RateWhy.AtCeiling;
            }
            else if (fullrate < m.loanfloor) {
                fullrate = m.loanfloor;
                why = RateWhy.AtFloor;
            }
            // The move from the current rate is limited to ratecap in either direction; for
            // example, current 5, target 8 and cap 2 gives 7 with AtCapUp.
            var delta = fullrate - m.yearlyRate;
            if (delta == 0) return false;
            if (delta < 0) {
                if ((decimal.MinusOne * delta) > ratecap) {
                    delta = decimal.MinusOne * ratecap;
                    why = RateWhy.AtCapDown;
                }
            }
            else {
                if (delta > ratecap) {
                    delta = ratecap;
                    why = RateWhy.AtCapUp;
                }
            }
            fullrate = m.yearlyRate + delta;
            var retval = false;
            // A move at market counts as an adjustment. A capped or clamped move counts only if
            // the rate actually changed.
            if (why != RateWhy.AtCeiling && why != RateWhy.AtCapUp && why != RateWhy.AtFloor && why != RateWhy.AtCapDown)
                retval = true;
                //if rate was artificially pushed by floor or ceiling, why will reflect that
            if (!retval) {
                delta = fullrate - m.yearlyRate;
                retval = delta != 0;
            }

            if (retval) {
                // RateAdjusted tells PaymentCalc to recast rather than apply its percent step.
                m.yearlyRate = fullrate;
                m.RateAdjusted = true;
            }
            return retval;
        }

        protected void AdjustPmt(MortState m, bool ratechanged) {
            // Nothing to do unless the rate moved or an earlier capped payment left the loan
            // behind schedule.
            if (!ratechanged && !m.BehindSched)
                return;
            if (m.arminfo.PPIPresent) {
                var ppistyle = false;
                // With ppi zero, the payment is left as is but marked behind schedule.
                if (ppi == 0)
                    ppistyle = true;
                else {
                    var was = m.currentPayment;
                    m.Recast(d);
                    var delta = m.currentPayment - was;
                    if (delta == 0) {
                        m.BehindSched = false;
                        return;
                    }
                    // For example, an old payment of 1000 with ppi 7.5 allows 75; a recast to 1100
                    // is cut to 1075, which also becomes gpmBase.
                    var max = was * ppi * .01m;
                    max = max.RoundCents();
                    decimal nowpaying;
                    if (delta < 0) {
                        // restrict payment decreases
                        if (m.arminfo.PPDecrease) {
                            if ((decimal.MinusOne * delta) > max) {
                                nowpaying = m.currentPayment = was - max;
                                m.gpmBase = nowpaying;
                                ppistyle = true;
                            }
                        }
                    }
                    else {
                        if (delta > max) {
                            nowpaying = m.currentPayment = was + max;
                            m.gpmBase = nowpaying;
                            ppistyle = true;
                        }
                    }

                }
                if (ppistyle)
                    m.BehindSched = true;
                else
                    m.BehindSched = false;
            }
            else {
                // Without PPI, the payment is fully recast every time.
                m.Recast(d);
                m.BehindSched = false;
            }

        }

        public override void Affect(ref Journal.PayDaySummary s) {
            s.ratewhy = why;
        }
    }

    public class CheckNegAm : MortEvent {
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            // Once negative amortization reaches MaximumBasis, PPI is turned off and the payment
            // is recast as of the date advanced by m.delta.
            if (m.BehindSched) {
                if ((m.basis + m.unpaidInterest) >= m.MaximumBasis) {
                    m.BehindSched = false;
                    m.arminfo.PPIPresent = false;
                    Sim.XDate tempdate = d;
                    m.delta.Advance(ref tempdate);
                    m.Recast(tempdate);
                }
            }
        }
    }
    public class IndexSetter : MortEvent {
        public decimal value = 0M;

        public IndexSetter(decimal v) {
            value = v;
        }

        public override void Happen(Sim.State st) {
            var s = st as MortState;
            // RatePayCalc reads this index when it computes index plus margin.
            s.arminfo.Index = value;
        }
    }
    public class PaymentCalc : MortEvent {
        public decimal change = 0;
        /// <summary>
        /// The constructor always sets Percent; other types require assigning this field.
        /// </summary>
        public PmtType type = PmtType.Percent;

        public PaymentCalc(decimal ch) {
            change = ch;
            type = PmtType.Percent;
        }
        public override void Happen(Sim.State st) {
            var m = st as MortState;
            // Both interest flags are cleared first, so only the chosen type sets one.
            m.PayInterestOnly = false;
            m.PayInterestToo = false;
            switch (type) {
                case PmtType.Percent: {
                        // After a rate adjustment, the percent step is skipped and the payment is
                        // recast instead.
                        if (m.RateAdjusted) {
                            //Rate was adjusted
                            m.Recast(d);
                            break;
                        }
                        // For example, gpmBase 1000 with change 7.5 adds 75.00, giving 1075.00.
                        decimal rateAdjustment = m.gpmBase * change * .01m;
                        rateAdjustment = rateAdjustment.RoundCents();
                        m.gpmBase += rateAdjustment;
                        m.currentPayment = m.gpmBase;
                        break;
                    }
                case PmtType.IntPlus: {
                        m.PayInterestToo = true;
                        // IntPlus sets the flag and then also fixes the payment to change.
                        goto case PmtType.Absolute;
                    }
                case PmtType.Absolute: {
                        m.currentPayment = change;
                        break;
                    }
                case PmtType.IntOnly: {
                        // currentPayment is left unchanged.
                        m.PayInterestOnly = true;
                        break;
                    }
            }
        }
    }
}

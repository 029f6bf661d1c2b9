/*
 * Computes a level periodic loan payment from a text rate shape and payment shape.
 * Generate.Payment parses both, then either runs a script, returns a fixed first payment, or walks
 * the periods with npvResults.NetPresentValue. That walk pulls one growth factor per period from
 * RateShapes and a payment kind from PaymentShapes and sums discounted factors. The payment is
 * solved from those sums and raised when total interest falls short of the rate shape's minimum.
 * RateShapes is consumed as it is read, so each Get1PlusR or Skip1PlusR call uses up a period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;

namespace SuperPayment
  {
	using Math = System.Math;
  /// <summary>
  /// Accumulates, per unit of proportional payment, the undiscounted and discounted sums, plus
  /// fixed-amount payments and the discount compounded to the last period; EstimatedPayment and
  /// TotalOfPayments use the sums filled by NetPresentValue.
  /// </summary>
  public class npvResults
    {
    double ActualValueFactor = 0;
    double PresentValueFactor = 0;
    double TotalConstPayments = 0;
    double DiscountedConstPayments = 0;
    double FinalDiscount = 1.0;
    
    /// <summary>
    /// Solves lnamt = residual/FinalDiscount + DiscountedConstPayments + P*PresentValueFactor for
    /// P. With two normal periods of factor 1.1 and no residual, PresentValueFactor is 1/1.1 +
    /// 1/1.21 = 1.73554, so 1000 gives 576.19.
    /// </summary>
    public double EstimatedPayment(double lnamt, double residual)
      {
      residual /= FinalDiscount;
      lnamt -= residual;
      lnamt -= DiscountedConstPayments;

      return lnamt = lnamt / PresentValueFactor;
      }

    public double TotalOfPayments(double estimatedpmt)
      {
      return estimatedpmt * ActualValueFactor + TotalConstPayments;
      }

    public void Reset()
      {
      TotalConstPayments = DiscountedConstPayments = PresentValueFactor = ActualValueFactor = 0;
      FinalDiscount = 1.0;
      }

    /// <summary>
    /// Runs rshape.totalPeriods steps; once the payment shape runs out, each later period is a
    /// normal payment at the last scaled size.
    /// </summary>
    public void NetPresentValue(RateShapes rshape, PaymentShapes pshape, double residual)
      {
      IEnumerator<payshape.PmtShape> pmts = pshape.GetEnumerator();
      double actualpmt = 1.0;
      bool haveresidual = residual != 0;
      Reset();
      int term = rshape.totalPeriods;
      while (term>0)
        {
        bool resid = !pmts.MoveNext();
        if (!resid && pmts.Current.IsSkipPayment)
          {
          // A skipped period adds no payment; RateShapes carries its interest into the next
          // Get1PlusR.
          rshape.Skip1PlusR();
          --term;
          continue;
          }
        double pfactor = rshape.Get1PlusR();

        // Interest-only periods do not compound FinalDiscount.
        if (resid || pmts.Current.change != payshape.PmtChange.IntOnly) FinalDiscount *= pfactor;

        // With a residual the last period adds no payment factor; the residual stands for it, and
        // FinalDiscount already includes that period's factor.
        if (term<=1 && haveresidual) break; // exact same algorithm because
        // pmts.Current is the final residual payment since we did not move next

        if (resid)
          {
          ActualValueFactor += actualpmt;
          PresentValueFactor += actualpmt / FinalDiscount;
          }
        else
          {
          var change = pmts.Current.change;
          if (change == payshape.PmtChange.Normal)
            {
            ActualValueFactor += actualpmt;
            PresentValueFactor += actualpmt / FinalDiscount;
            }
          else if (change == payshape.PmtChange.PercentUpDown)
            {
            double d = pmts.Current.amt;
            // An amount of 5 turns a running size of 1.0 into 1.05 for this and every later
            // proportional payment.
            d *= 0.01;   d += 1.0;
            actualpmt *= d;
            ActualValueFactor += actualpmt;
            PresentValueFactor += actualpmt / FinalDiscount;
            }
          else if (change == payshape.PmtChange.ToFixed || (change == payshape.PmtChange.IntOnly))
            {
            // Fixed and interest-only amounts do not scale with the solved payment.
            double d = pmts.Current.amt;
            TotalConstPayments += d;
            DiscountedConstPayments += d/FinalDiscount;
            }
          }

        --term;
        }
      }
    }

  public class Generate
    {
    public static double Payment(double lnamt, double residual, string rateshape, string paymentshape, string actualdaysinfo, double accruedInterest, bool FirstPayment, decimal lastpayment)
      {
      RateShapes rs = new RateShapes();
      rs.Scan(rateshape);
      int totalPeriods = rs.totalPeriods;
      // A rate shape with no periods gives a zero payment before the payment shape is read.
      if (totalPeriods<1) return 0;  

      PaymentShapes ps = new PaymentShapes();
      ps.Scan(paymentshape);

      if (!string.IsNullOrEmpty(actualdaysinfo)) rs.ScanActualDays(actualdaysinfo);


      if (ps.script!=null)
        {
        double fulltermamortized = 0;
        if (ps.script.Contains("fullyamortized"))
          {
          // The comparison payment puts a one-period segment at rate 0 in front of the shape and
          // drops the payment shape and accrued interest; if it lands within 2.5 of lastpayment,
          // such as 1001.30 against 1000, lastpayment is used.
          fulltermamortized = Payment(lnamt, residual, "1@0;" + rateshape, string.Empty, actualdaysinfo, 0, FirstPayment, decimal.Zero);
          double lst = Convert.ToDouble(lastpayment);
          // account for roundup
          if (Math.Abs(fulltermamortized-lst)<2.5) fulltermamortized = lst;
          }

        // totalPeriods was read before Get1PlusR consumes a period, so the script gets the full
        // term together with the first period's rate.
        return ScriptedPayment(ps.script, lnamt, rs.Get1PlusR()-1, accruedInterest, totalPeriods, fulltermamortized);
        }


      if (FirstPayment)
        {
        // Returns the first shape amount, plus one period's interest on lnamt when that payment is
        // interest-only: 100000 at a factor of 1.005 with amount 0 gives 500.
        if (ps.FirstPaymentNonProportional)
          {
          // then return the first payment
          var payment = ps.First();
          double calc = 0;
          if (payment.change == payshape.PmtChange.IntOnly)
            {
            calc = lnamt;
            calc *= rs.Get1PlusR()-1;
            }
          calc += payment.amt;

          return calc;
          }
        }

      
      // this is the factors for all but the last
      npvResults npv = new npvResults();


      npv.NetPresentValue(rs,ps,residual);

      bool hasMin = rs.minimumInt>0;
      
      if (!hasMin) return npv.EstimatedPayment(lnamt,residual);

      // Below the minimum, the shortfall is subtracted from the residual and the payment re-solved
      // from the same factors; a minimum of 500 with 300 earned and no residual solves with a
      // residual of -200.
      double est = npv.EstimatedPayment(lnamt,residual);
      double tot = npv.TotalOfPayments(est);
      double interest = tot - (lnamt-residual);
      if (interest >= rs.minimumInt) return est;

      interest = rs.minimumInt-interest;
      return npv.EstimatedPayment(lnamt,residual - interest);
      }

    /// <summary>
    /// Evalulates a C# script so variables are set as follows:
    ///  b -> bal
    ///  r -> rate
    ///  i -> accrued
    ///  t -> term
    ///  other variables are determined by the host
    /// </summary>
    public static double ScriptedPayment(string script, double bal, double rate, double accrued, int term, double fullyamortized)
      {
        DoScript.Environment vars = new DoScript.Environment(){ Identity="scripted payment"};
      vars["b"]=bal; vars["r"]=rate; vars["i"] = accrued; vars["t"] = term;
      vars["fullyamortized"] = fullyamortized;
      object result = vars.EvaluateScript(script,'i'); // preprocess with iterators only
      // A null or exception result, or text that does not parse as a double, gives 0.
      if (result==null || result is Exception) return 0;

      string ss = Convert.ToString(result);
      double returnval;
      if (double.TryParse(ss,out returnval)) return returnval;
      return 0;
      }
    }
  }

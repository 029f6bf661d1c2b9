/*
 * Static loan arithmetic on decimals: term from amount, periodic rate and payment, both in closed
 * form and by period simulation with cent-rounded interest, balance after N payments, and average
 * balance over a term with a pluggable interest rule. The in-advance flags take the payment before
 * the period's interest.
 */
using System;
using CT;

namespace SuperPayment 
  {
	using Math = System.Math;
  using CommonExtensions;
    public class Related
    {
    /// <summary>
    /// Rounds ln(P/(P-A*r))/ln(1+r) up: 1000 at 0.01 with a payment of 100 gives
    /// ln(100/90)/ln(1.01) = 10.59, so 11. A payment that does not exceed the interest returns
    /// 99999999.
    /// </summary>
    public static int Term(decimal amt, decimal rate, decimal payment, bool isadv)
      {
      if (isadv) 
        payment*=1.0m+rate;
      
      var leftover = payment-amt*rate;
      if (leftover<=0.0m) return 99999999;
      if (rate==0.0M) amt/=payment;
      else
      {
      double ln = Math.Log(Convert.ToDouble(payment/leftover));
      double ln2 = Math.Log(Convert.ToDouble(1.0m+rate));
      ln/= ln2;
      if (ln>=99999999.0) amt=99999999.0m;
      else amt = Converta.ToDecimal(ln);
      }
      amt = Math.Ceiling(amt);
      return Convert.ToInt32(amt);
      }

    /// <summary>
    /// Runs at most cap-1 periods and returns the first one where the balance reaches zero or
    /// below, else -1.
    /// </summary>
    public static int TermExact(decimal amt, decimal rate, decimal payment, bool isadv, int cap)
      {
      decimal bal = amt;
      for (int i =1; i<cap; ++i)
        {
        if (isadv) bal -= payment;
        decimal intamt = bal;
        intamt *= rate;
        intamt = intamt.RoundCents();
        bal += intamt;
        if (!isadv) bal -= payment;
        if (bal<=0.0m)
          {
          return i;
          }
        }
      return -1;
      }

    /// <summary>
    /// Closed form of bal*(1+p)^n less pmt times the annuity factor; 1000 at 0.01 with 100 over 2
    /// payments gives 1020.10 - 201 = 819.10. Results below zero become 0.
    /// </summary>
    public static decimal FutureBalance(decimal curbal, decimal periodicInt, bool advcollect, decimal pmt, int afterNpayments)
      {
      if (afterNpayments<1) return curbal;
      // if rate is 0 
      // balance is orig bal less the payments
      if (periodicInt==0.0M)
        {
        decimal zerobal = curbal - afterNpayments*pmt;
        return zerobal<0.0m ? 0.0m : zerobal;
        }
      // what if pmt is very small, end up paying next to nothing

      decimal pv = periodicInt+1.0m;
      pv = Converta.ToDecimal(Math.Pow(Convert.ToDouble(pv), Convert.ToDouble(afterNpayments)));
      decimal bal = curbal;
      if (advcollect) bal-=pmt;
      bal *= pv;

      // payment series of afterPeriods with the pint rate...
      // we need (1+p)^(n) - 1 / p * pmt
      pv -= 1.0m;
      pv /= periodicInt;
      if (advcollect) pv-=1.0m; // << lost on this because pow of n
      decimal rv = pmt;
      rv *= pv;
      bal-=rv;

      if (bal<0.0m) bal = 0.0m;
      return bal;
      }

    decimal simple(decimal a, decimal b)
      {
      return a*b;
      }
    public static decimal AvgBalance(decimal amt, decimal pmt, decimal prate, int term, bool adv) 
      {
      return AvgBalance(amt, pmt, prate, term, adv,  ((a, b) =>  a*b ));
      }
    /// <summary>
    /// Rounds interest to hundredths of a cent, so 1.23456 becomes 1.2346, before AvgBalance rounds
    /// it to cents.
    /// </summary>
    static decimal asfha(decimal a, decimal b)
      {
      return (a*b*100M).RoundCents()*0.01M;
      }
    public static decimal AvgBalanceFHA(decimal amt, decimal pmt, decimal prate, int term, bool adv)
      {
      return AvgBalance(amt, pmt, prate, term, adv, new Func<decimal, decimal, decimal>(asfha));
      }

    /// <summary>
    /// Averages the starting balance and each later positive balance; a balance reaching zero ends
    /// the loop uncounted. 1000 with payment 510 at 0.01 over 2 periods in arrears gives (1000 +
    /// 500)/2 = 750. Terms over 52 return -1000000000.
    /// </summary>
    public static decimal AvgBalance(decimal amt, decimal pmt, decimal prate, int term, bool adv,
        Func<decimal,decimal,decimal> getint
      )
      {
      if (term>52) return -1000000000m;
      decimal avg = 0.0m;
      decimal interest = 0;
      int countt = 1;
      if (adv) amt-=pmt;
      if (amt<=0.0m) return 0.00M;
      avg = amt;
      for (; term>0; --term)
        {
        interest = getint(amt, prate);
        interest = interest.RoundCents();
        amt += interest;
        
        // In advance mode the last payment was already taken up front.
        if (!adv || term>1)
          amt -= pmt;
        if (amt<=0.0m) 
          {
          break;
          }
        avg += amt;
        countt++;
        }
      avg = avg/Convert.ToDecimal(countt);
      return avg;
      }
    }
  }

/*
 * Holds a loan's rate schedule as ordered segments of a period count and a rate, parsed from text,
 * and hands out one growth factor per period as it is consumed. Scan reads the segments and a
 * minimum-interest setting; ScanActualDays can switch period lengths to calendar days counted from
 * a start date. Each Get1PlusR or Skip1PlusR call goes through periodsnow, which lowers the head
 * segment's count and, in actual-day mode, moves a date cursor, so callers scan first and then ask
 * for one factor per period in order. Interest from skipped periods waits in accruedperiodrates
 * until the next Get1PlusR.
 */
using System;
using System.Collections.Generic;

using System.Resources;
using CT;

using System.Linq;
using CommonExtensions;


namespace SuperPayment 
  {
  public class RateShapes : List<RateShape>
    {
    public List<RateShape> changes = new List<RateShape>();

    /// <summary>
    /// Counts only periods still remaining, so it shrinks as periods are consumed.
    /// </summary>
    public int totalPeriods
      {
      get { int result=0; foreach (RateShape rs in this) result+=rs.periodsRemaining; return result; }
      }

    int deltaMonth = 0;
    DateTime curDate = DateTime.MinValue;
    DateCursor datecursor = new DateCursor();
    int firstPeriodDays = 0;
    bool deltaIsWeeks = false;
    bool deltaIsHalfMonths = false;
    bool countLeap = false;
    bool isActual = false;
    RateFactorCache rfcache = new RateFactorCache();

    public double minimumInt = 0;


    /// <summary>
    /// Reads ';'-separated records: count@rate adds a segment, m=value sets minimumInt, anything
    /// else is ignored; a record whose separator comes first, whose parts do not parse or whose
    /// count is negative is skipped. Only the segments, changes and minimumInt are reset here.
    /// </summary>
    public void Scan(string s)
      {
      Clear(); changes.Clear();
      minimumInt = 0;
      char[] sep1 = new char[] {';'};
      string[] seps = s.Split(sep1,StringSplitOptions.RemoveEmptyEntries);
      foreach (string rec in seps)
        {
        if (rec.IndexOf('@')>0)
          {
          string[] cs = rec.Split(new char[] {'@'}); 
          int cy;
          double pc;
          if (int.TryParse(cs[0].Trim(),out cy) && double.TryParse(cs[1].Trim(),out pc))
            {
            if (cy<0) continue; // ignore
            // A new entry records the segment before it in changes, with the new rate; the list
            // keeps each segment's own rate. For "12@5;24@6" the change after 12 periods is to 6.
            if (Count>0)
              {
              RateShape prev = this[Count-1];
              prev.rate = pc;
              changes.Add(prev);
              }
         
            RateShape tm = new RateShape(cy,pc);
            Add(tm);
            }
          // otherwise ignore
          }
        else if (rec.IndexOf('=')>0)
          {
          string[] cs = rec.Split(new char[] {'='});
          string l = cs[0].Trim();
          double r;
          if (double.TryParse(cs[1].Trim(),out r))
            {
            // Only the key m is used; other keys are parsed and dropped.
            if (l=="m") minimumInt = r;
            }
          }
        else
          {
          }
        }
      }

    /// <summary>
    /// Reads start date;period length;first-period days;flags. Without a valid month 1..12 the
    /// shape stays in plain-period mode. A bad day becomes 1, as does a day past the month's end
    /// (2/30/1980 becomes 2/1/1980), and a year outside 1980..2999 becomes 1980.
    /// </summary>
    public void ScanActualDays(string s)
      {
      curDate = DateTime.MinValue;
      isActual = false;
      countLeap = false;
      deltaIsHalfMonths = false;
      deltaIsWeeks = false;
      firstPeriodDays = 0;
      deltaMonth = 1;
      if (string.IsNullOrEmpty(s)) return;
      char[] sep1 = new char[] {';'};
      string[] seps = s.Split(sep1);

      var blend = seps[0].Trim();
      char[] seps2 = new char[] {'/','-',' ','.','*',',','\\'};
      var bs = blend.Split(seps2);
      var month = 0; 
      var mday=1; 
      var myear=1980;
      bool haveds = false;
      if (!int.TryParse(bs[0],out month) || month<1 || month>12)
        {
        return;
        }
      if (bs.Length>1)
        {
        if (!int.TryParse(bs[1],out mday) || mday<1 || mday>31) mday=1;

        if (bs.Length>2)
          {
          if (!int.TryParse(bs[2],out myear) || myear<1980 || myear>=3000) myear = 1980; else haveds = true;
          }
        }
      if (mday>DateTime.DaysInMonth(myear,month)) mday=1;
      curDate = new DateTime(myear,month,mday,9,0,0,DateTimeKind.Local);
      isActual = true;
      if (seps.Length<2) return;

      var period = seps[1].Trim();

      if (!int.TryParse(period, out deltaMonth) || deltaMonth<1) deltaMonth = 1;

      if (seps.Length<3) return;
      var cday = seps[2].Trim();
      if (!int.TryParse(cday, out firstPeriodDays) || firstPeriodDays<0) firstPeriodDays = 0;

      if (seps.Length<4) return;
      var input = seps[3];
      // L counts only when a valid year was given, and H overrides W.
      if (haveds)
        {
        if (input.IndexOf('L')>=0) countLeap = true;
        }

      if (input.IndexOf('W')>=0) deltaIsWeeks = true;
      if (input.IndexOf('H')>=0) 
        {
        deltaIsWeeks = false;
        deltaIsHalfMonths = true;
        }
      }

    // this is a method for a clone of the rateshapes used
    // for estimating the payment if it is full rate & skewed payments
    // so the actual term is remaining periods+1
    internal int periodsnow()
      {
      // remove skipped first events
      while (Count>0 && this[0].periodsRemaining <= 0) RemoveAt(0);

      if (Count==0) return 0;// throw a hissy - should not happen
      // The head segment is taken out, its count lowered and put back at the front; the result is
      // the period's length, 1 in plain mode or a day count in actual mode.
      var rs = this[0];
      RemoveAt(0);
      rs.periodsRemaining--;
      Insert(0,rs);

      if (isActual)
        {
        // The first-period day count is used once and then zeroed, so later periods fall back to
        // the period length; the date still advances in that first period unless in week mode.
        var daysdelta = firstPeriodDays;
        firstPeriodDays = 0;
        if (daysdelta!=0)
          {

          }
        else if (deltaIsWeeks) // advance 7
          daysdelta = 7*deltaMonth;
        else if (deltaIsHalfMonths)
          daysdelta = DateOp.CalendarDays(curDate,datecursor, countLeap, deltaMonth/2, (deltaMonth%2==0)?false:true);
        else 
          daysdelta = DateOp.CalendarDays(curDate,datecursor, countLeap, deltaMonth,false);

        // Week mode never moves curDate; half-month mode moves deltaMonth/2 months plus a half
        // month when odd, so 3 gives one and a half months.
        if (!deltaIsWeeks)
          {
          int addMonths=0;
          int addHalfMonths=0;
          if (deltaIsHalfMonths)
            {
            addMonths = deltaMonth/2;
            addHalfMonths = deltaMonth%2;
            }
          else
            {
            addMonths = deltaMonth;
            }

          if (addMonths!=0) 
            {
            curDate = CursoredDate.AddMonths(curDate,datecursor,addMonths);
            }
          if (addHalfMonths!=0) curDate = CursoredDate.AddHalfMonth(curDate,datecursor);
          }

        return daysdelta;
        }
      else
        return 1;
      }

    /// <summary>
    /// Consumes a period without returning a factor; its excess rate is saved for the next
    /// Get1PlusR, and nothing is saved when no period was left or the rate is zero or below.
    /// </summary>
    public void Skip1PlusR()
      {
      int periods = periodsnow();
      if (periods<=0) return;

      if (!this.Any()) return;
      double rate = this.First().rate;
      // if we have any rates (should) and rate is essentially 0 then multiply by NONE 
      //  ie one times r ^ period
      if (rate<=double.Epsilon) return;

      accruedperiodrates += OnePlusR(rate,periods) - 1.0;
      }

    /// <summary>
    /// Factor for the next period of the head segment, or 1 when none remain. Saved skipped-period
    /// interest is added, not multiplied, then cleared: 1.01 carried onto 1.01 gives 1.02.
    /// </summary>
    public double Get1PlusR()
      {
      int periods = periodsnow();
      double onePluRr = 1;
      if (this.Any())
        onePluRr = OnePlusR(this.First().rate,periods);

      if (accruedperiodrates>0)
        {
        onePluRr += accruedperiodrates;
        accruedperiodrates = 0;
        }
      return onePluRr;
      }

    /// <summary>
    /// Passes the period count first and the rate second to the cache lookup.
    /// </summary>
    public double OnePlusR(double pcnt, int mult)
      {
      return rfcache.Get(mult, pcnt);
      }

    internal double accruedperiodrates = 0;
  }
  }

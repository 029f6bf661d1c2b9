/*
 * Projects escrow impound collections and disbursements over the twelve months after a begin date.
 * EscrowEngine.Init reads the begin date and the pay periods per year, runs an internal script to
 * list the items to project, and copies each into an EscrowDef, dropping those that Copy marks as
 * skippable. GenerateEvents then adds all impounds as top-level events before it adds any
 * disbursements, so each disbursement can merge into the impound event on or before its date.
 * EscrowEvent.Happen keeps a running and lowest balance in EscrowState. Harvest hands both to an
 * EscrowTop, which exposes each event through an EscrowProvider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CT;
using BriveRex;
using Mort;
using Sim;

namespace Escrow
{
    // for the Escrow projection 
    // in the enclosing context, the scripts must be run on something that supports CT8031 properties
    // otherwise no output will be produced.
    // the properties of the item in which the scrips are run must be:
    // CT3980 monthly escrow disbursement amount
    // CT3501 monthly impound amount
    // CT3900 account name
    // CT13054 monthly variable amounts of disbursement
    // CT14668 date on which escrow disbursements will start.  Any disbursements before then are not included
    // CT13053 date first impound is being made
    // CT8032 0 indicates escrow disbursements made at specific months, 1, yearly, 12, monthly, 
    // CT14670 day of year of disbursement when regular disbursements are scheduled
    // CT14666 first month escrow disbursement occurs 
    // CT14667 second (or more) month escrow disbursement occurs
    //

    // you can use CT13b to restrict impoundments by calling that template first.
    // note that these dates and amounts are projections and will not stand in for received values.

    public class MonthDay : IComparable<MonthDay>
    {
        /// <summary>
        /// Month and Day mirror core.dt and are stale until CorrectMD runs after core changes.
        /// </summary>
        public int Month;
        public int Day;
        public XDate core = new XDate();

        public MonthDay()
        {
            CorrectMD();
        }
        public MonthDay(XDate init)
        {
            core = init;
            CorrectMD();
        }
        internal void CorrectMD()
        {
            Month = core.dt.Month;
            Day = core.dt.Day;
        }
        public void Clear()
        {
            core = new XDate(1);
            CorrectMD();
        }
        public bool IsNull
        {
            get
            {
                // A date is null when its month or day is below 1, or when its year is at or below
                // the library's minimum year.
                return Month < 1 || Day < 1 || core.dt.Year <= CT.DateOp.minimumYear;
            }
        }
        public int CompareTo(MonthDay other)
        {
            // Compares month and then day only, so the year plays no part in this order.
            if (Month < other.Month) return -1;
            else if (Month > other.Month) return 1;
            else if (Day < other.Day) return -1;
            else if (Day > other.Day) return 1;
            return 0;
        }
        /// <summary>
        /// Gives the months to step forward from b's month to a's, from 0 to 12. For example, March
        /// minus November is 3 - 11 = -8, which becomes 4. In the same month a day earlier than b's
        /// counts as a full year (12), while the same or a later day gives 0.
        /// </summary>
        public static int operator -(MonthDay a, MonthDay b)
        {
            int tmo = a.Month - b.Month;
            if (tmo > 0)
                return tmo;
            else if (tmo < 0)
                return 12 + tmo;
            else if (a.Day < b.Day)
                return 12;
            return 0;
        }

        public static bool isleap(int yr)
        {
            // Uses the Gregorian rule, with year 0 treated as not leap.
            return yr != 0 && yr % 4 == 0 && (yr % 100 != 0 || yr % 400 == 0);
        }
        /// <summary>
        /// Clamps a day into the valid range for the month: below 1 becomes 1, 31 in April becomes
        /// 30, and 30 in February becomes 29 in 2024 but 28 in 2023. A month outside 4, 6, 9, 11
        /// and 2 is capped at 31.
        /// </summary>
        public static int ProperDay(int iday, int month, int year)
        {
            if (iday < 1) iday = 1;
            else switch (month)
                {
                    case 4:
                    case 6:
                    case 9:
                    case 11: if (iday > 30) iday = 30; break;
                    case 2: if (iday > 28)
                        {
                            if (isleap(year))
                                iday = 29;
                            else
                                iday = 28;
                        }
                        break;
                    default:
                        if (iday > 31) iday = 31; break;
                }

            return iday;
        }
    }

    public class YCalendar : MonthDay, IComparable<YCalendar>
    {
        /// <summary>
        /// Year 0 marks a calendar whose year is not yet known; Disambiguate relies on it.
        /// </summary>
        public int Year = 0;

        public YCalendar() { }
        public YCalendar(System.DateTime d)
        {
            SetDate(d);
        }
        public YCalendar(YCalendar f)
        {
            core = f.core;
            CorrectMDY();
        }
        public YCalendar(XDate x)
        {
            core = x;
            CorrectMDY();
        }
        new public void Clear()
        {
            Year = 0;
            base.Clear();
        }
        /// <summary>
        /// Orders by year first and then by month and day.
        /// </summary>
        public int CompareTo(YCalendar other)
        {
            int yr = Year - other.Year;
            if (yr < 0) return -1;
            else if (yr > 0) return 1;
            return base.CompareTo(other);
        }
        /// <summary>
        /// May give a year to this or to b through Disambiguate before it counts. For example,
        /// November 2023 to February 2024 is 12 * 1 + 2 - 11 = 3 months.
        /// </summary>
        public int YMonthsTo(YCalendar b)
        {
            Disambiguate(b);
            return 12 * (b.Year - Year) + b.Month - Month;
        }
        /// <summary>
        /// When only this has a year, the call is mirrored so that against is the one filled in;
        /// when neither has one, nothing changes.
        /// </summary>
        public void Disambiguate(YCalendar against)
        {
            // against.Year can be 0 without a problem
            if (Year != 0)
            {
                if (against.Year == 0)
                    against.Disambiguate(this);
            }
            else
            {
                if (against.Year == 0)
                    return;
                int tmo = against - this; // if against is past this, tmo < 12
                if (Month + tmo > 12)
                    Year = against.Year + 1; // the new year
                else
                    Year = against.Year;
                CorrectMDY();
            }
        }
        public void SetDate(System.DateTime d)
        {
            // Replaces core instead of changing the existing XDate, then takes the year, month and
            // day from the new date.
            core = new XDate(1);
            core.dt = d;
            CorrectMDY();
        }
        void CorrectMDY()
        {
            Year = core.dt.Year;
            CorrectMD();
        }
        public void AddMonths(int n)
        {
            // Each add method changes core and then resyncs Year, Month and Day, so the public
            // fields follow the date.
            core.AddMonths(n);
            CorrectMDY();
        }
        public void AddDays(int n)
        {
            core += n;
            CorrectMDY();
        }
        public void AddHalfMonth()
        {
            core.AddHalfMonth();
            CorrectMDY();
        }
        public void SetDay(int d)
        {
            // ProperDay uses the current Month and Year, so a day too large for this month is
            // shortened.
            int pro = ProperDay(d, Month, Year);
            if (pro == Day) return;
            if (d < 1) d = 1;
            else if (d > 31) d = 31;
            // For example, SetDay(31) in April 2024 stores Day 30 and the time 09:00 local, and
            // keeps the requested 31, clamped to 1..31, in cursor.endmonth.
            Day = pro;
            core = new XDate(1);
            core.dt = new System.DateTime(Year, Month, Day, 9, 0, 0, System.DateTimeKind.Local);
            core.cursor.endmonth = d;
        }
    }
    // defs will generate the events starting with firstdate 
    public class EscrowDef
    {
        public decimal impound = 0;
        public decimal disburse = 0;
        public string descr = string.Empty; // monthly escrow amount
        public string vardisburse = string.Empty; // monthly escrow variable disbursements
        public string obstring = string.Empty;

        public YCalendar firstdate = new YCalendar();
        public YCalendar impoundstart = new YCalendar();
        public int irregular = 0; // like 12 for monthly, although it could be 24 twice monthly
        public int irregularday = 0;
        public List<MonthDay> schedule = new List<MonthDay>();

        /// <summary>
        /// With no impound, no disbursement and no variable amounts, the def is empty. Otherwise a
        /// regular frequency makes it non-empty, and without one it needs at least one scheduled
        /// month-day.
        /// </summary>
        public bool Empty
        {
            get
            {
                if (0 == impound && 0 == disburse && string.IsNullOrEmpty(vardisburse)) return true;
                if (irregular != 0) return false;
                if (schedule.Count < 1) return true;
                return false;
            }
        }
        /// <summary>
        /// Months from y to the next disbursement and, through day, its day of month. Regular
        /// schedules step by twelve over the irregular value each time; with exclusive, a disbursement on y's
        /// own month is pushed a full year.
        /// </summary>
        public int ToNextDisbursement(YCalendar y, bool exclusive, out int day)
        {
            day = 1;
            // Regular branch: the day is irregularday when set, else y's own day. The step is 12 /
            // irregular months, or 1 month when irregular is above 12. For example, 12 gives 1 and
            // 4 gives 3. The step is 0 when the day is still ahead and exclusive is false.
            if (irregular != 0)
            {
                if (irregularday != 0)
                    day = irregularday;
                else
                    day = y.Day;
                if (exclusive || day < y.Day)
                    return irregular > 12 ? 1 : 12 / irregular;
                else
                    return 0;
            }
            // 13 exceeds any month difference, so an empty schedule returns 13 and day stays 1.
            int bestval = 13;
            foreach (MonthDay m in schedule)
            {
                // For example, with a schedule of March 1 and September 1 and y on June 15, March
                // gives 9 and September gives 3, so the result is 3 with day 1.
                int all = m - y;
                if (exclusive && all == 0) all = 12;
                if (all < bestval)
                {
                    bestval = all; day = m.Day;
                }
            }

            return bestval;
        }
        /// <summary>
        /// Returns true when the def should be skipped: no source, the CT12105 flag set, or an
        /// Empty result. Every field is reset first, so a reused def carries nothing over from an
        /// earlier source.
        /// </summary>
        public bool Copy(BriveRex.CTDataProviderBase orign, CT.IHandle h)
        {
            irregular = 0;
            impound = disburse = 0;
            firstdate.Clear();
            impoundstart.Clear();
            descr = vardisburse = obstring = string.Empty;
            schedule.Clear();
            if (orign == null) return true;
            obstring = orign.Serial;
            if (MortState.GetFlag("CT12105", orign, h))
                return true;
            disburse = MortState.GetDecimal("CT3980", orign, h);
            impound = MortState.GetDecimal("CT3501", orign, h);
            descr = MortState.GetString("CT7210", orign, h);
            vardisburse = MortState.GetString("CT13054", orign, h);
            firstdate = new YCalendar(MortState.GetDate("CT14668", orign, h));
            impoundstart = new YCalendar(MortState.GetDate("CT13053", orign, h));
            irregular = MortState.GetInt("CT8032", orign, h);
            irregularday = MortState.GetInt("CT14670", orign, h);

            // Each of these two date fields adds one schedule entry, and a date that reads as
            // IsNull is left out.
            string[] monthdays = new string[] { "CT14666", "CT14667" };
            foreach (string s in monthdays)
            {
                XDate d = MortState.GetDate(s, orign, h);
                MonthDay md = new MonthDay(d);
                if (md.IsNull)
                    continue;
                schedule.Add(md);
            }
            if (Empty) return true;
            // Sorting by month and day keeps the schedule in calendar order.
            schedule.Sort();
            return false;
        }
    }

    public class EscrowState : Sim.State
    {
        public override void Reset()
        {
            base.Reset();
            // decimal.MaxValue means no event has run yet; Harvest turns it into 0.
            lowestbal = decimal.MaxValue;
            bal = 0;
        }
        public decimal lowestbal = decimal.MaxValue;
        public decimal bal = 0;
    }

    public class VariableDisb : List<decimal>
    {
        decimal deflt = 0;

        /// <summary>
        /// Splits the text on ';' and drops empty pieces; any piece that does not parse becomes 0.
        /// </summary>
        public VariableDisb(string s, decimal df)
        {
            deflt = df;
            string[] items = s.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            var ests = from k in items
                       select ParseAmount(k);
            AddRange(ests);
        }

        static decimal ParseAmount(string k)
        {
            decimal amount;
            if (!decimal.TryParse(k, out amount)) amount = 0;
            return amount;
        }

        /// <summary>
        /// Takes and removes the first amount. A 0 falls back to the last non-zero amount, which
        /// starts as the default. For example, "100;;0;x;250" with default 50 gives 100, 100, 100,
        /// 250, and then 250 once the list is used up.
        /// </summary>
        public decimal Next()
        {
            if (Count == 0) return deflt;
            decimal ret = this.First();
            RemoveAt(0);
            if (ret == 0)
                ret = deflt;
            else
                deflt = ret;
            return ret;
        }
    }

    public class EscrowEvent : Event
    {
        /// <summary>
        /// Folds a later or same-time event e into this one and throws if e is earlier.
        /// </summary>
        internal void OnSameDay(EscrowEvent e)
        {
            if (e.d.dt < d.dt)
                throw new ArgumentOutOfRangeException("These escrow events cannot be combined");
            // If e is for the same def at the same time, the amounts simply add up.
            if (e.about == about && e.d.dt == d.dt)
            {
                collected += e.collected;
                paidout += e.paidout;
            }
            else
            {
                // On the first merge of a different def or time, this event's own amounts move
                // into a detail entry and about is cleared, so this event becomes a total over its
                // details.
                if (details == null)
                {
                    details = new List<EscrowEvent>();
                    details.Add(new EscrowEvent() { d = d, collected = collected, paidout = paidout, about = about });
                    about = null;
                }
                var w = details.FirstOrDefault(i => i.about == e.about && i.d.dt == e.d.dt);
                if (w == null)
                {
                    details.Add(e);
                    // Details stay in date order, because a subordinate event may be dated after
                    // the event that holds it.
                    details.Sort((a, b) => a.d.dt.CompareTo(b.d.dt));
                }
                else
                    w.OnSameDay(e);
                // The totals on this event always include e, whether it joined an existing detail
                // or a new one.
                paidout += e.paidout;
                collected += e.collected;
            }
        }

        public decimal collected = 0;
        public decimal paidout = 0;
        public decimal balance = 0;
        internal EscrowDef about = null;
        public List<EscrowEvent> details = null;
        /// <summary>
        /// Applies collected minus paidout to the running balance, records the result on the event,
        /// and lowers the state's minimum when the result is smaller. It does nothing for any state
        /// that is not an EscrowState.
        /// </summary>
        public override void Happen(State st)
        {
            var mine = st as EscrowState;
            if (mine == null) return;
            mine.bal += collected;
            mine.bal -= paidout;
            balance = mine.bal;
            if (mine.lowestbal > balance) mine.lowestbal = balance;
        }
    }

    public class EscrowProvider : BriveRex.CTDataProviderWrapper
    {
        EscrowEvent dsrc;
        /// <summary>
        /// Built recursively from the event's details, so a merged event yields one child provider
        /// per detail.
        /// </summary>
        List<EscrowProvider> details = null; // set null when no details to set it apart
        public EscrowProvider(BriveRex.CTDataProviderBase par, EscrowEvent ids) : base(par)
        {
            dsrc = ids;
            if (dsrc.details != null)
                details = (from k in dsrc.details
                           select new EscrowProvider(par, k)).ToList();
        }
        public override object Context { get { return this; } }
        public override string ToString()
        {
            return "EscrowProvider";
        }
        public override int GetHashCode()
        {
            return base.GetNaturalHashCode();
        }
        public override bool Equals(object obj)
        {
            return base.NormalEquals(obj);
        }
        public override object serialize()
        {
            return "EscrowProvider";
        }
        public override ITran MyType
        {
            get
            {
                return wrapped.LookupTran("405" + "." + "CT");
            }
        }
        public decimal PaidOut { get { return dsrc.paidout; } }
        public string WhatPaid
        {
            get
            {
                if (dsrc.about == null) return string.Empty;
                return dsrc.about.descr;
            }
        }
        public decimal Collected { get { return dsrc.collected; } }
        public string ObjDef
        {
            get
            {
                if (dsrc.about == null) return string.Empty;
                return dsrc.about.obstring;
            }
        }
        public static CTDatRef ct8062 = new CTDatRef("CT8062");
        public DateTime When { get { return dsrc.d.dt; } }

        public decimal Balance { get { return dsrc.balance; } }

        public List<EscrowProvider> Details { get { return details; } }

        protected override object _GetStep(IHandle n, ISymbol s)
        {
            // Symbol lookup maps escrow fields onto the event; RT4 and RT5 return the strings "1"
            // and "0" instead of booleans.
            switch ((s.Extension + s.Identifier))
            {
                case "RT4": return HasPaidOut ? "1" : "0";
                case "RT5": return HasCollected ? "1" : "0";
                case "CT8057":
                    return this.Collected;
                case "CT8058":
                    return this.WhatPaid;
                case "CT13923":
                    return this.ObjDef;
                case "CT3968":
                    return this.PaidOut;
                case "CT4218":
                    return Balance;
                case "CT8062":
                    return wrapped;
                default:
                    return base._GetStep(n, s);
            }
        }

        public bool HasPaidOut { get { return PaidOut != 0; } }
        public bool HasCollected { get { return Collected != 0; } }

        public CTDataProviderBase Parent { get { return wrapped; } }
        /// <summary>
        /// Reports the event's date for every symbol.
        /// </summary>
        public override object GetLastModifyDate(ISymbol s)
        {
            return When;
        }

        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            // The CT8062 back reference lists the detail providers, or an empty array for an event
            // with no details.
            if (ct8062.Is(symb))
            {
                if (Details == null)
                    return new CTDataProviderBase[0];
                return Details.OfType<CTDataProviderBase>();
            }
            else
                return base.LoadBackRef(notif, symb);
        }
    }

    public class EscrowTop : BriveRex.CTDataProviderWrapper
    {
        /// <summary>
        /// 0 until Harvest sets it.
        /// </summary>
        decimal lowbal = 0;
        public EscrowTop(CTDataProviderBase basis) : base(basis) { }
        public override object Context { get { return this; } }
        public override string ToString()
        {
            return "EscrowTop";
        }
        public override int GetHashCode()
        {
            return base.GetNaturalHashCode();
        }
        public override bool Equals(object obj)
        {
            return base.NormalEquals(obj);
        }
        public override object serialize()
        {
            return "EscrowTop";
        }
        public override ITran MyType
        {
            get
            {
                return wrapped.LookupTran("471" + "." + "CT");
            }
        }
        protected static CTDatRef ct8061 = new CTDatRef("CT8061");
        /// <summary>
        /// Handles that read the lowest balance or the event list are added to dinger, which fires
        /// when either of them changes.
        /// </summary>
        OneShotEvent dinger = new OneShotEvent();
        public override void RemoveHandlers(params Action[] handlers)
        {
            base.RemoveHandlers(handlers);
            dinger.Remove(handlers);
        }
        protected override object _GetStep(IHandle n, ISymbol s)
        {
            if (ct8061.Is(s))
            {
                dinger.Add(n); return lowbal;
            }
            else if (EscrowProvider.ct8062.Is(s))
            {
                return wrapped;
            }
            return base._GetStep(n, s);
        }
        public decimal LowestBalance { get { return lowbal; } }
        internal void SetLowestBal(decimal d)
        {
            // An unchanged value returns early, so neither the property change nor dinger fires.
            if (d == lowbal) return;
            lowbal = d;
            _Raise("LowestBalance");
            dinger.Fire();
        }
        List<EscrowProvider> events = new List<EscrowProvider>();
        internal void SetEvents(IEnumerable<EscrowEvent> i)
        {
            // Replaces the whole provider list and always notifies, even if the events are the
            // same.
            events = (from x in i
                      select new EscrowProvider(wrapped, x)).ToList();
            _Raise("Events");
            dinger.Fire();
        }
        public List<EscrowProvider> Events { get { return events; } }

        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            if (EscrowProvider.ct8062.Is(symb))
            {
                dinger.Add(notif);
                return Events.OfType<CTDataProviderBase>();
            }
            return base.LoadBackRef(notif, symb);
        }
    }
    [Sim.SpecialProjection]
    public class EscrowEngine : Projection
    {
        /// <summary>
        /// Start of the projection window; Init stores it in UTC.
        /// </summary>
        public DateTime begin = DateTime.MinValue;
        /// <summary>
        /// Pay periods per year. Values outside 1..364, including the default 0, mean no impounds.
        /// </summary>
        public int ppyear = 0;
        List<EscrowDef> defs = new List<EscrowDef>();
        // track the main output for modifcation during processing
        internal EscrowTop mytop = null;
        EscrowState MyState { get { return state as EscrowState; } }
        public const int maxmonth = 12;
        /// <summary>
        /// Upper bound on loop steps in both event generators, which throw when they reach it.
        /// </summary>
        public const int LoopLimit = 20000;

        public EscrowEngine()
            : base()
        {
            state = new EscrowState();
        }

        /// <summary>
        /// Works on a clone of arg, runs it through the resolver's "Enumerate" function, and
        /// returns the first item. It returns null if arg, the caller, the resolver or the result
        /// is missing.
        /// </summary>
        public override CTDataProviderBase MainContext(CTDataProviderBase caller, ListOp arg)
        {
            if (arg == null) return null;
            if (caller == null) return null;
            Resolver res = caller.MyResolver as Resolver;
            if (res == null) return null;
            CT.ListOp op = arg.Clone() as ListOp;
            Op[] rest = { op };
            op = res.OnSpecialDataFunction("Enumerate", rest, res.OnGetDefaultObject(), null) as ListOp;
            if (op == null)
                return null;
            return op.First as CTDataProviderBase;
        }

        // note all the subordinate engines are initialized in advance
        public override void Init(Handle notif, object ctxt)
        {
            XDate begind = MortState.GetDate("CT8343", ctxt, notif);
            begin = begind.dt.ToUniversalTime();
            ppyear = MortState.GetInt("CT92", ctxt, notif); // PayPeriodsYear

            // Both lists are cleared before any early return, so a failed or pending Init leaves
            // no old events behind.
            defs.Clear();
            events.Clear();
            CTDataProviderBase bas = ctxt as CTDataProviderBase;
            if (bas == null) return;
            mytop = new EscrowTop(bas);

            string cont = " <ula>(this)\r\n[*CT3090+]\r\n(312.CT)\r\nenumerate\r\n</ula>\r\nfz =GetDict(\"64000T\",ula)\r\nReturn(GetValueOf(fz))\r\n";
            CTDataProviderBase[] targs = bas.ConvertToList(bas.ExecuteScriptAsync("internal EscrowEngine script", notif, cont, new object[0]));
            if (targs == null || !targs.Any()) return;
            foreach (CTDataProviderBase a in targs)
            {
                if (a == null) continue;
                EscrowDef seed = new EscrowDef();
                // Only defs that Copy does not mark as skippable are kept.
                if (!seed.Copy(a, notif))
                    defs.Add(seed);
            }
            if (!defs.Any()) return;
            // While data is still indeterminate the defs are kept, but no events are made.
            if (notif != null && notif.Indeterminate)
                return;
            GenerateEvents();
        }
        void GenerateEvents()
        {
            // All impounds go in before any disbursement, so each disbursement can find an impound
            // on or before its date to join.
            events.Clear();
            foreach (EscrowDef d in defs)
            {
                AddImpounds(d);
            }
            foreach (EscrowDef d in defs)
                AddEscrowEvents(d);
        }

        void AddAnEvent(EscrowEvent proposed, bool subordinate)
        {
            if (proposed == null) return;
            // An existing event at exactly the same time always absorbs the new one.
            EscrowEvent w = events.FirstOrDefault((Sim.Event e) => (e.d.dt == proposed.d.dt)) as EscrowEvent;
            if (w != null)
            {
                w.OnSameDay(proposed); return;
            }
            if (!subordinate)
            { events.Add(proposed); return; }
            // A subordinate event joins the latest event on or before its date, and becomes its
            // own event only when there is none.
            w = events.Where(e => e.d.dt <= proposed.d.dt).
                OrderBy(e => e.d.dt).LastOrDefault() as EscrowEvent;
            if (w == null)
            {
                events.Add(proposed);
                return;
            }
            w.OnSameDay(proposed); return;
        }
        void AddEscrowEvents(EscrowDef d)
        {
            // The window runs from begin up to, but not including, twelve months later, and starts
            // at firstdate when that is later.
            YCalendar earliest = new YCalendar(begin);
            YCalendar bound = new YCalendar(earliest);
            bound.AddMonths(maxmonth);
            if (d.firstdate.CompareTo(earliest) > 0)
                earliest = d.firstdate; // although this may be skipped in the schedule
            int Day = 1;
            // Non-exclusive, so a disbursement in the starting month counts. For example, a begin
            // of January 10, irregular 12 and no irregularday gives January 10, and then the 10th
            // of each month up to December.
            int nextdisb = d.ToNextDisbursement(earliest, false, out Day);
            earliest.AddMonths(nextdisb);
            earliest.SetDay(Day);
            VariableDisb v = new VariableDisb(d.vardisburse, d.disburse);
            decimal dnext = v.Next();

            // Each pass books one disbursement with the next variable amount and then steps
            // exclusively to the next date.
            for (int i = 0; i < LoopLimit; i++)
            {
                // basis of calendar determines whether compare works.
                if (earliest.CompareTo(bound) >= 0)
                    return; // does not exceed bound;
                EscrowEvent d1 = new EscrowEvent()
                {
                    about = d,
                    paidout = dnext,
                    collected = 0,
                    d = earliest.core
                };
                AddAnEvent(d1, true);
                dnext = v.Next();
                Day = 1;
                int skip = d.ToNextDisbursement(earliest, true, out Day);
                earliest.AddMonths(skip);
                earliest.SetDay(Day);
            }
            throw new DoScript.Environment.ExcessIterationException("Too many escrow disbursements");
        }
        void AddImpounds(EscrowDef d)
        {
            // If 24 is not divisible by ppyear, steps are 364 / ppyear days, for example 14 days
            // for 26 or 7 for 52. Otherwise steps are 12 / ppyear months, plus a half month when
            // 12 is not divisible by ppyear: 24 gives a half month and 8 gives one and a half
            // months.
            if (ppyear < 1 || ppyear > 364) return;
            bool ppweird = (24 % ppyear) != 0;
            int skip = ppweird ? 364 : maxmonth;
            bool halfmonth = !ppweird && maxmonth % ppyear != 0;
            skip /= ppyear;
            YCalendar next = new YCalendar(begin);

            YCalendar bound = new YCalendar(next);
            bound.AddMonths(maxmonth);
            // j is shared by both loops, so LoopLimit caps the skipped steps and the booked
            // impounds together.
            int j = 0;
            // Steps from begin, without booking anything, until the date reaches impoundstart or
            // the window ends.
            while (next.CompareTo(bound) < 0)
            {
                if (++j > LoopLimit) throw new DoScript.Environment.ExcessIterationException("Infinite Loop in AddImpounds");
                if (next.CompareTo(d.impoundstart) >= 0)
                    break;
                if (ppweird)
                    next.AddDays(skip);
                else next.AddMonths(skip);
                if (halfmonth)
                    next.AddHalfMonth();
            }
            for (; j < LoopLimit; j++)
            {
                // basis of calendar determines whether compare works.
                if (next.CompareTo(bound) >= 0)
                    return; // does not exceed bound;
                EscrowEvent d1 = new EscrowEvent()
                {
                    about = d,
                    d = next.core,
                    collected = d.impound,
                    paidout = 0
                };
                // Impounds are top-level events, each collecting the def's full impound amount.
                AddAnEvent(d1, false);

                if (ppweird)
                    next.AddDays(skip);
                else next.AddMonths(skip);
                if (halfmonth)
                    next.AddHalfMonth();

            }
            throw new DoScript.Environment.ExcessIterationException("Too many Escrow Impounds");
        }

        public override object Harvest(CTDataProviderBase seed)
        {
            // Returns null until Init has built an EscrowTop.
            if (mytop == null) return null;
            if (MyState.lowestbal == decimal.MaxValue) MyState.lowestbal = 0;
            mytop.SetLowestBal(MyState.lowestbal);
            // With no events, SetEvents is skipped and the top keeps the list it already had.
            if (events.Count == 0)
                return mytop;
            mytop.SetEvents(events.OfType<EscrowEvent>());
            return mytop;
        }
    }
}

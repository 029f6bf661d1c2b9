/*
 * Builds condition tests from XML "when" clauses, outcome values that merge by priority, and
 * string-keyed sheets of state items that can be copied and compared. A WhenTest reads the "v",
 * "v2" and "cmp" attributes once, converts the bounds to string, decimal or date, and stores the
 * matching comparison in MetBy for later calls with a query string. WhenSymb and UseOut group
 * tests and scoped outcomes under a path, and DHC holds both dictionaries. Outcome.CombineWith
 * folds candidate values into one, recording contentions on equal-priority ties. FlatSheet,
 * NSheets and AnswerSheet nest dictionaries, offering copy constructors and a count-based
 * FastNotEqual shortcut ahead of full Equals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using CT;

// Flatsheet - this is an AllAnswers ranch representation where all scope prerequisites are satisfied (and duplicate Usecases removed, outcome priorities are in effect, etc.)

// Answersheet - this is an ultimately computed AllAnswers ranch designating the result of the outcome execution. that is: all "when results" are processed, all contentions are removed, all priorities are respected, too much or too little values outcomes are handled, and the like.

// AnswerSheets have the main answer collection in them along with datasets corresponding to individual UseCases, so called Alternates of the Answer

// NSheets are the keyed reps of UseCases inside Alternates



namespace CTData
{
    //AST
    public class WhenTest : IEquatable<WhenTest>
    {//Want richer conditionals? Just edit here
        public int id;

        public bool Equals(WhenTest other)
        {
            if (this == other) return true;
            return (MetBy == other.MetBy && Equals(v1, other.v1) && Equals(v2, other.v2));
        }

        public Object v1 = null;//values to compare against
        public Object v2 = null;

        /// <summary>
        /// The only constructor calls BuildFrom, which overwrites this initializer with
        /// Directequality before anything else, so YesMan is never the live test of a constructed
        /// instance.
        /// </summary>
        public Func<string, bool> MetBy = YesMan;

        public WhenTest(XElement whenclause)
        {
            BuildFrom(whenclause);
        }

        static bool YesMan(string ign) { return true; }

        /// <summary>
        /// Used when "cmp" is absent or unrecognised; the raw query is compared with the string
        /// form of v1, so equality is exact and case-sensitive.
        /// </summary>
        private bool Directequality(string qstr) { return object.Equals(qstr, Policy.Cast.ToString(v1)); }

        /// <summary>
        /// Culture-sensitive string ordering via CompareTo; v1 was already cast to string in
        /// BuildFrom, so the cast here only normalises the query.
        /// </summary>
        private bool Ltstr(string qstr) { return Policy.Cast.ToString(qstr).CompareTo(Policy.Cast.ToString(v1)) < 0; }
        private bool Lestr(string qstr) { return Policy.Cast.ToString(qstr).CompareTo(Policy.Cast.ToString(v1)) <= 0; }
        private bool Nestr(string qstr) { return Policy.Cast.ToString(qstr).CompareTo(Policy.Cast.ToString(v1)) != 0; }
        private bool Eqstr(string qstr) { return Policy.Cast.ToString(qstr).CompareTo(Policy.Cast.ToString(v1)) == 0; }
        private bool Gestr(string qstr) { return Policy.Cast.ToString(qstr).CompareTo(Policy.Cast.ToString(v1)) >= 0; }
        private bool Gtstr(string qstr) { return Policy.Cast.ToString(qstr).CompareTo(Policy.Cast.ToString(v1)) > 0; }
        /// <summary>
        /// Inclusive range: below v1 fails, a missing v2 leaves the range open above, otherwise the
        /// query must be at most v2.
        /// </summary>
        private bool Btstr(string qstr) { if (qstr.CompareTo(v1) < 0) return false; if (v2 == null) return true; return (qstr.CompareTo(v2) <= 0); }

        /// <summary>
        /// The first character of v1 is the separator for the rest, e.g. v1 "|red|blue" gives
        /// ["red","blue"], so "blue" matches and "Blue" does not. Empty or null v1 matches nothing.
        /// </summary>
        private bool Any(string qstr)
        {
            var v1s = v1 as string;
            if (string.IsNullOrEmpty(v1s))
                return false;
            char sep = v1s[0];
            var c = v1s.Substring(1).Split(sep).ToList();
            return c.Contains(qstr);
        }
        
        /// <summary>
        /// Case-insensitive counterparts of the string comparisons above, via string.Compare with
        /// ignoreCase true.
        /// </summary>
        private bool iLtstr(string qstr) { return string.Compare(Policy.Cast.ToString(qstr), Policy.Cast.ToString(v1), true) < 0; }
        private bool iLestr(string qstr) { return string.Compare(Policy.Cast.ToString(qstr), Policy.Cast.ToString(v1), true) <= 0; }
        private bool iNestr(string qstr) { return string.Compare(Policy.Cast.ToString(qstr), Policy.Cast.ToString(v1), true) != 0; }
        private bool iEqstr(string qstr) { return string.Compare(Policy.Cast.ToString(qstr), Policy.Cast.ToString(v1), true) == 0; }
        private bool iGestr(string qstr) { return string.Compare(Policy.Cast.ToString(qstr), Policy.Cast.ToString(v1), true) >= 0; }
        private bool iGtstr(string qstr) { return string.Compare(Policy.Cast.ToString(qstr), Policy.Cast.ToString(v1), true) > 0; }
        private bool iBtstr(string qstr) { var f = Policy.Cast.ToString(qstr); if (string.Compare(f, Policy.Cast.ToString(v1), true) < 0) return false; if (v2 == null) return true; return (string.Compare(f, Policy.Cast.ToString(v2), true) <= 0); }

        /// <summary>
        /// v1 and v2 hold boxed decimals set by BuildFrom, so decimal.CompareTo(object) compares
        /// numerically; the query is converted on each call.
        /// </summary>
        private bool Ltnum(string qstr) { return Policy.Cast.ToDecimal(qstr).CompareTo(v1) < 0; }
        private bool Lenum(string qstr) { return Policy.Cast.ToDecimal(qstr).CompareTo(v1) <= 0; }
        private bool Nenum(string qstr) { return Policy.Cast.ToDecimal(qstr).CompareTo(v1) != 0; }
        private bool Eqnum(string qstr) { return Policy.Cast.ToDecimal(qstr).CompareTo(v1) == 0; }
        private bool Genum(string qstr) { return Policy.Cast.ToDecimal(qstr).CompareTo(v1) >= 0; }
        private bool Gtnum(string qstr) { return Policy.Cast.ToDecimal(qstr).CompareTo(v1) > 0; }
        private bool Btnum(string qstr) { decimal f = Policy.Cast.ToDecimal(qstr); if (f.CompareTo(v1) < 0) return false; if (v2 == null) return true; return (f.CompareTo(v2) <= 0); }

        /// <summary>
        /// Strips the time of day, giving midnight of the same day.
        /// </summary>
        static DateTime DayBegNorm(DateTime d) { return d - new TimeSpan(0, d.Hour, d.Minute, d.Second, d.Millisecond); }
        /// <summary>
        /// Moves to the last millisecond of the same day, e.g. 08:15:00.000 becomes 23:59:59.999.
        /// </summary>
        static DateTime DayEndNorm(DateTime d) { return d + new TimeSpan(0, 23 - d.Hour, 59 - d.Minute, 59 - d.Second, 999 - d.Millisecond); }

        /// <summary>
        /// The day-based comparisons rely on how BuildFrom normalised v1: LTD compares with the
        /// start of the day, so any time that day fails; GTD compares with the end of the day, so
        /// it passes only from the next day on; LED uses the end and GED the start, so the whole
        /// day counts as included.
        /// </summary>
        private bool Ltdat(string qstr) { return Policy.Cast.ToDate(qstr).CompareTo(v1) < 0; }
        private bool Ledat(string qstr) { return Policy.Cast.ToDate(qstr).CompareTo(v1) <= 0; }
        private bool Nedat(string qstr) { return !this.Eqdat(qstr); }
        /// <summary>
        /// Both sides are reduced to midnight, so a query at 15:30 on the same day as v1 is equal;
        /// Nedat is simply the negation.
        /// </summary>
        private bool Eqdat(string qstr) { return DayBegNorm(Policy.Cast.ToDate(qstr)).CompareTo(v1) == 0; }
        private bool Gedat(string qstr) { return Policy.Cast.ToDate(qstr).CompareTo(v1) >= 0; }
        private bool Gtdat(string qstr) { return Policy.Cast.ToDate(qstr).CompareTo(v1) > 0; }
        /// <summary>
        /// v1 is the start of its day and v2 the end of its day, so both boundary days are fully
        /// inside the range; a missing v2 leaves it open above.
        /// </summary>
        private bool Btdat(string qstr) { var f = Policy.Cast.ToDate(qstr); if (f.CompareTo(v1) < 0) return false; if (v2 == null) return true; return (f.CompareTo(v2) <= 0); }

        /// <summary>
        /// MetBy is set to Directequality before the null check, so a null clause or a clause
        /// without "cmp" still yields an exact string test against "v".
        /// </summary>
        void BuildFrom(XElement whenclause)
        {
            MetBy = Directequality;

            if (whenclause == null) return;
            v1 = whenclause.Attribute("v")?.Value;
            XAttribute tmpattr = whenclause.Attribute("cmp");
            if (tmpattr == null) return;

            //Now convert the case/v1/v2 stuff into values in this class. See the camel-cased case for each one 
            switch (tmpattr.Value.ToUpper())
            {
                case "LTI": MetBy = this.iLtstr; v1 = Policy.Cast.ToString(v1); return;
                case "LEI": MetBy = this.iLestr; v1 = Policy.Cast.ToString(v1); return;
                case "NEI": MetBy = this.iNestr; v1 = Policy.Cast.ToString(v1); return;
                case "EQI": MetBy = this.iEqstr; v1 = Policy.Cast.ToString(v1); return;
                case "GEI": MetBy = this.iGestr; v1 = Policy.Cast.ToString(v1); return;
                case "GTI": MetBy = this.iGtstr; v1 = Policy.Cast.ToString(v1); return;
                case "BTI":
                    {
                        MetBy = this.iBtstr;
                        // Only the first "v2" attribute is taken; when there is none v2 stays null
                        // and the range is open above.
                        v2 = whenclause.Attributes("v2").Select(vt => vt.Value).FirstOrDefault();
                        if (v2 != null) v2 = Policy.Cast.ToString(v2).ToUpper();
                        v1 = Policy.Cast.ToString(v1);
                        return;
                    }

                case "LTS": MetBy = Ltstr; v1 = Policy.Cast.ToString(v1); return;
                case "ANY": MetBy = Any; v1 = Policy.Cast.ToString(v1); return;
                case "LES": MetBy = this.Lestr; v1 = Policy.Cast.ToString(v1); return;
                case "NES": MetBy = this.Nestr; v1 = Policy.Cast.ToString(v1); return;
                case "EQS": MetBy = this.Eqstr; v1 = Policy.Cast.ToString(v1); return;
                case "GES": MetBy = this.Gestr; v1 = Policy.Cast.ToString(v1); return;
                case "GTS": MetBy = this.Gtstr; v1 = Policy.Cast.ToString(v1); return;
                case "BTS":
                    {
                        MetBy = this.Btstr;
                        v2 = whenclause.Attributes("v2").Select(vt => vt.Value).FirstOrDefault();
                        if (v2 != null) v2 = Policy.Cast.ToString(v2);
                        v1 = Policy.Cast.ToString(v1);
                        return;
                    }

                case "LT": MetBy = Ltnum; v1 = Policy.Cast.ToDecimal(v1); return;
                case "LE": MetBy = Lenum; v1 = Policy.Cast.ToDecimal(v1); return;
                case "NE": MetBy = Nenum; v1 = Policy.Cast.ToDecimal(v1); return;
                case "EQ": MetBy = Eqnum; v1 = Policy.Cast.ToDecimal(v1); return;
                case "GE": MetBy = Genum; v1 = Policy.Cast.ToDecimal(v1); return;
                case "GT": MetBy = Gtnum; v1 = Policy.Cast.ToDecimal(v1); return;
                case "BT":
                    {
                        MetBy = Btnum;
                        // v2 is converted to decimal here so Btnum compares decimal with decimal,
                        // as it does for v1.
                        v2 = whenclause.Attributes("v2").Select(vt => vt.Value).FirstOrDefault();
                        if (v2 != null) v2 = Policy.Cast.ToDecimal(v2);
                        v1 = Policy.Cast.ToDecimal(v1);
                        return;
                    }

                case "LTD": MetBy = Ltdat; v1 = DayBegNorm(Policy.Cast.ToDate(v1)); return;
                case "LED": MetBy = Ledat; v1 = DayEndNorm(Policy.Cast.ToDate(v1)); return;
                case "NED": MetBy = Nedat; v1 = DayBegNorm(Policy.Cast.ToDate(v1)); return;
                case "EQD": MetBy = Eqdat; v1 = DayBegNorm(Policy.Cast.ToDate(v1)); return;
                case "GED": MetBy = Gedat; v1 = DayBegNorm(Policy.Cast.ToDate(v1)); return;
                case "GTD": MetBy = Gtdat; v1 = DayEndNorm(Policy.Cast.ToDate(v1)); return;
                case "BTD":
                    {
                        MetBy = Btdat;
                        v2 = whenclause.Attributes("v2").Select(vi => vi.Value).FirstOrDefault();//policy here keeps these guys from being lazy
                        if (v2!=null) v2 = (DayEndNorm(Policy.Cast.ToDate(v2)));
                        v1 = DayBegNorm(Policy.Cast.ToDate(v1));
                        return;
                    }
            }
        }
    }


    public class WhenSymb
    {
        public string path { get; private set; }
        /// <summary>
        /// Tests attached to this path; uniqueness in the set depends on WhenTest equality and
        /// hashing.
        /// </summary>
        public HashSet<WhenTest> connected = new HashSet<WhenTest>();

        public WhenSymb(string p)
        {
            path = p;
        }
        
    }

    //Finishing Collection and Priority AST
    public class Outcome//Represents [Attributes and whatever] AND the eventual write value
    {// This represents a value of an outcome, then one copy of it assigned to each distinct UseCase in the rowed use-cases in an outcome, with priority, condition path location, etc. info
        /// <summary>
        /// Resolves an element to a single string: null element gives null, text "~none~" gives
        /// null, other non-empty text is returned as is, an empty leaf gives the empty string, and
        /// an element whose children hold no text gives their serialised markup, e.g.
        /// &lt;o&gt;&lt;b/&gt;&lt;/o&gt; yields "&lt;b /&gt;".
        /// </summary>
        public static string EffectiveValueOf(XElement x)
        {
            if (x == null) return null;
            string xv = x.Value;

            if (!String.IsNullOrEmpty(xv))
            {
                if (xv == "~none~") return null;
                return xv;
            }

            if (!x.HasElements) return xv;

            return string.Join("", x.Nodes());
        }

        //When(if) variables and every outcome must have
        public int ExecutionPriority = 0;
        // if not tagged with something then strings may conflict.

        public string outcome
        {
            get;
            internal set;
        }

        public XElement xoutcome
        {
            get;
            internal set;
        }
        
        //The outcome is listed as not to be used when present
        public bool leaveAlone
        {
            get;
            internal set;
        }

        //contentions

        public HashSet<string> contentions = null;//list with high priority (or no priority)
        //low priority inclusions are just tossed (or else they would have had higher priority in th DB
        // (2 high priority inclusions of differing things or 1 low priority inclusion make this list non-null

        public Outcome(XElement x)
        {
            // A copy of the element is kept, so later changes to the caller's element do not alter
            // this outcome.
            xoutcome = x == null ? null : new XElement(x);
            outcome = EffectiveValueOf(x);

            if (x != null)
            {
                // Only the exact text "True" sets the flag; "true" or "1" leave it false.
                leaveAlone = x.Attributes("leaveAlone").Any(j => j.Value == "True"); //leave alone when the attribute's value is "True"

                var p = x.Attribute("priority");
                // A priority that does not parse, e.g. "high", falls back to 0; with no attribute
                // the field keeps its default 0.
                if (p != null  && p.Value!=null && !Int32.TryParse(p.Value,out ExecutionPriority)) ExecutionPriority = 0;
            }
        }


        /// <summary>
        /// The element reference is shared with the source rather than cloned, and contentions are
        /// not carried over, so the copy starts without recorded ties.
        /// </summary>
        public Outcome(Outcome fr)
        {
            xoutcome = fr.xoutcome;
            outcome = fr.outcome;
            leaveAlone = fr.leaveAlone;
            ExecutionPriority = fr.ExecutionPriority;
        }

        /// <summary>
        /// An empty-string outcome with priority 0 and leaveAlone false.
        /// </summary>
        public Outcome()
        {
            xoutcome = null;
            outcome = String.Empty;
        }
        //returns false if contentions computed

        public bool CombineWith(Outcome alt)
        {
            //first
            if (leaveAlone)
            {
                // A leaveAlone outcome yields to any alternative that is not marked leaveAlone,
                // taking all of its fields.
                if (alt.leaveAlone) return true;

                outcome = alt.outcome;
                xoutcome = alt.xoutcome;
                leaveAlone = alt.leaveAlone;
                ExecutionPriority = alt.ExecutionPriority;

                return true;
            }

            if (alt.leaveAlone) return true;

            //then
            if (this.ExecutionPriority > alt.ExecutionPriority) return true;
            if (this.ExecutionPriority < alt.ExecutionPriority)
            {
                outcome = alt.outcome;
                xoutcome = alt.xoutcome;
                ExecutionPriority = alt.ExecutionPriority;

                // A strictly higher priority wins outright, so earlier ties among lower values no
                // longer matter.
                contentions = null;
                return true;
            }

            //then
            if (this.outcome == alt.outcome) return this.contentions == null;

            contentions = contentions ?? (new HashSet<string>());
            contentions.Add(alt.outcome);

            return false;

        }//End Method
    }//End Class

    public class ScopeCase : Outcome
    {
        public int prio { get; private set; }
        /// <summary>
        /// The array reference is stored as passed, not copied.
        /// </summary>
        public int[] andExpressions { get; private set; }

        public ScopeCase(XElement x, int pr, int[] r) : base(x)
        {
            prio = pr;
            andExpressions = r;
        }

    }

    public class UseOut
    {
        public string path { get; private set; }
        public List<ScopeCase> outcomes = new List<ScopeCase>();

        public UseOut(string p)
        {
            path = p;

        }
    }

    public class DHC
    {
        /// <summary>
        /// Keyed by string; nothing here checks that the key matches the stored object's path.
        /// </summary>
        public Dictionary<string, WhenSymb> frameset = new Dictionary<string, WhenSymb>();
        public Dictionary<string, UseOut> resultset = new Dictionary<string, UseOut>();
        public string startspace;
    }

    //Flat AST

    public class FlatOut : Dictionary<string, Outcome>
    {
    }

    public class AllOuts : Dictionary<string, FlatOut>
    {
    }

    public class FlatSheet : Dictionary<string, StateItem>, IFastEqualCheck<FlatSheet>, IEquatable<FlatSheet>
    {
        public FlatSheet() { }

        /// <summary>
        /// Shallow copy: a new dictionary holding the same StateItem references; a null source
        /// gives an empty sheet.
        /// </summary>
        public FlatSheet(FlatSheet fr)
        {
            if (fr == null) return;
            foreach (var kvp in fr)
            {
                this.Add(kvp.Key, kvp.Value);
            }
        }

        public bool Equals(FlatSheet other)
        {
            return this.SameStringDict(other);
        }

        /// <summary>
        /// Differing counts prove inequality; equal counts prove nothing, so Equals is still
        /// needed.
        /// </summary>
        public bool FastNotEqual(FlatSheet toval)
        {
            return (this.Count != toval.Count);
        }
    }

    public class NSheets : Dictionary<string, FlatSheet>, IFastEqualCheck<NSheets>, IEquatable<NSheets>
    {
        public NSheets() { }
        /// <summary>
        /// Each inner sheet is copied through the FlatSheet copy constructor, giving new
        /// dictionaries over shared StateItem values; unlike FlatSheet, a null source is not
        /// checked before iterating.
        /// </summary>
        public NSheets(NSheets fro)
        {
            foreach (var kvp in fro)
                this.Add(kvp.Key, new FlatSheet(kvp.Value));
        }

        public bool Equals(NSheets other)
        {
            return this.SameStringDict(other);
        }

        public bool FastNotEqual(NSheets toval)
        {
            return (this.Count != toval.Count);
        }
    }

    //Answer AST
    public class AnswerSheet : FlatSheet, IFastEqualCheck<AnswerSheet>, IEquatable<AnswerSheet>
    {
        /// <summary>
        /// Cheapest checks first: the same reference, then null, then the alternate counts, then
        /// the main entries, and only then the nested alternates.
        /// </summary>
        public bool Equals(AnswerSheet b)
        {
            if (this == b) return true;
            if (this == null || b == null) return false;
            if (this.alts.Count != b.alts.Count) return false;
            if (!this.SameStringDict(b)) return false;

            return this.alts.SameStringDict(b.alts);
        }

        public bool FastNotEqual(AnswerSheet toval)
        {
            // True when either the main entries or the alternate sets differ in count.
            return (this.Count != toval.Count) || (this.alts.Count != toval.alts.Count);
        }

        /// <summary>
        /// Alternates keyed by string, each holding its own NSheets of per-case sheets.
        /// </summary>
        public Dictionary<string, NSheets> alts = new Dictionary<string, NSheets>();
        public AnswerSheet() { }

        /// <summary>
        /// The base constructor copies the main entries; each alternate is then rebuilt as a new
        /// NSheets, so adding or removing entries in the copy leaves the source untouched while the
        /// StateItem values stay shared.
        /// </summary>
        public AnswerSheet(AnswerSheet fr) : base (fr)
        {
            foreach (var kvp in fr.alts)
            {
                alts[kvp.Key] = new NSheets(kvp.Value);
            }
        }
    }
}

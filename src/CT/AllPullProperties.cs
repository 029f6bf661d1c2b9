/*
 * Tracks per-method lag ratings in a locked dictionary and reports them as XML, lowest rating
 * first, alongside two counters of wasted calculations. IncreaseLagRating adds one per call,
 * GetLagRating reads the current count, and LagInfo copies the entries into LagItems before
 * sorting. Wasted bumps both counters with atomic increments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
namespace CT
{
    public static class AllPullProperties
    {
        public class LagItem : IComparable
        {
            public MethodInfo m;
            public int rating;

            /// <summary>
            /// Sorts by ascending rating. Non-LagItems sort before it.
            /// </summary>
            public int CompareTo(object obj)
            {
                // The same instance compares equal without checking its rating.
                if (obj == this) return 0;
                var asLi = obj as LagItem;
                if (this == null) return -1;
                if (asLi == null) return 1;
                // Subtraction is fine while ratings are small counts.
                return rating - asLi.rating;
            }
            public XElement ToXml
            {
                get
                {
                    // A rating of 3 on method Run of type Job gives an element Lag with rating "3"
                    // and Method "Job.Run".
                    return new XElement("Lag", new XAttribute("rating", rating), new XAttribute("Method", m.DeclaringType.ToString() + "." +
                        m.Name));
                }
            }
        }

        internal static System.Threading.Thread TransitionThread = new System.Threading.Thread(MarkDirty.DoNothing);

        public static int WastedCalcs = 0;
        public static int SyncCalcs = 0;
        internal static void Wasted(bool sync)
        {
            // Every call counts here; only calls with sync true also count in SyncCalcs.
            System.Threading.Interlocked.Increment(ref WastedCalcs);
            if (sync)
                System.Threading.Interlocked.Increment(ref SyncCalcs);
        }

        /// <summary>
        /// Every access takes a lock on this dictionary; outside readers must do the same.
        /// </summary>
        public static Dictionary<MethodInfo, int> lagratings = new Dictionary<MethodInfo, int>();
        public static int GetLagRating(MethodInfo m)
        {
            int ret = 0;
            lock (lagratings)
            {
                // A method that was never increased reads as 0.
                if (!lagratings.TryGetValue(m, out ret))
                    ret = 0;
            }
            return ret;
        }

        public static void IncreaseLagRating(MethodInfo m)
        {
            lock (lagratings)
            {
                int was = 0;
                // The first increase stores 1; each later one adds 1, so a stored 1 becomes 2.
                if (lagratings.TryGetValue(m, out was))
                    lagratings[m] = was + 1;
                else
                    lagratings[m] = 1;
            }
        }

        /// <summary>
        /// Copies under the lock, then sorts and builds the XML outside it, lowest rating first.
        /// </summary>
        public static XElement LagInfo()
        {
            List<LagItem> mynew = new List<LagItem>();
            lock (lagratings)
            {
                mynew = lagratings.Select(k => new LagItem() { m = k.Key, rating = k.Value }).ToList();
            }
            // Sorting uses LagItem.CompareTo, so ties in rating keep no set order.
            mynew.Sort();
            return new XElement("LagRatings", mynew.Select(j => j.ToXml));
        }
    }  //AllPullProperties
}

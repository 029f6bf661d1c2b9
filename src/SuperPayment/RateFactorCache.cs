/*
 * Caches growth factors per (periods, rate) pair: Get turns a percentage rate into 1 + rate/100
 * scaled by the multiplier, checking the dictionary under a lock before and after the unlocked
 * computation, so an entry is added once and later callers reuse it.
 */
using System.Collections.Generic;
namespace SuperPayment
{
    public struct RateShape {
        public int periodsRemaining;
        public double rate;
        public RateShape(int p, double r) {
            periodsRemaining = p;
            rate = r;
        }
    }
    public class RateFactorCache : Dictionary<RateShape, double> {
        public double Get(int multiplier, double rate) {
            RateShape rs = new RateShape(multiplier, rate);
            lock (this)
            {
                if (this.ContainsKey(rs)) return this[rs];
            }
            double r = rate * 0.01;
            // A multiplier of 0 or 1 leaves the rate unscaled; for example, multiplier 12 and rate
            // 5 give 0.05 * 12 + 1 = 1.6.
            if (multiplier != 0 && multiplier != 1) r *= multiplier;
            r += 1;
            //insert/update
            lock (this)
            {
                if (this.ContainsKey(rs)) return this[rs];
                this.Add(rs, r);

            }
            return r;
        }
    }
}

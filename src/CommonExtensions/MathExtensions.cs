/*
 * Decimal rounding helpers that all round midpoints away from zero through Rounding.RoundDecimal.
 */
using CT;
using System;

namespace CommonExtensions
{
    public static class MathExtensions
    {
        /// <summary>
        /// Holds 10^0 through 10^16, indexed by exponent.
        /// </summary>
        public static decimal[] powersof10 = new decimal[] {
            1.0M, 10.0M, 100.0M, 1000.0M, 10000.0M, 100000.0M, 1000000.0M, 10000000.0M, 100000000.0M,
            1000000000M, 10000000000.0M, 100000000000.0M, 1000000000000.0M,
            10000000000000.0M, 100000000000000.0M, 1000000000000000.0M, 10000000000000000.0M
        };

        /// <summary>
        /// Non-negative places round to that many decimals, and negative places round to tens,
        /// hundreds and so on; both magnitudes are capped at 16. Example: 1250M with -2 divides by
        /// 100 to 12.5, rounds to 13, and multiplies back to 1300.
        /// </summary>
        public static decimal RoundRightOfDecimal(this decimal d, int places)
        {
            if (places >= 0)
            {
                if (places > 16) places = 16;
                return Rounding.RoundDecimal(d, places, MidpointRounding.AwayFromZero);
            }
            places = 0-places;
            if (places > 16) places = 16;
            decimal divisor = powersof10[places];
            return Rounding.RoundDecimal(d / divisor, 0, MidpointRounding.AwayFromZero) * divisor;
            
        }

        public static decimal RoundWhole(this decimal d)
        {
            return Rounding.RoundDecimal(d, 0, MidpointRounding.AwayFromZero);
        }

        public static decimal RoundCents(this decimal d)
        {
            return Rounding.RoundDecimal(d, 2, MidpointRounding.AwayFromZero);
        }
    }
}

/*
 * Rounds a decimal to a given number of places with a chosen midpoint rule by delegating to
 * Math.Round.
 */
using CT;
using System;

namespace System
{
    public static class Rounding
    {
        public static decimal RoundDecimal(decimal d, int places, MidpointRounding mpr)
        {
            return Math.Round(d, places, mpr);
        }
    }
}

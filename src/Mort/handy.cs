/*
 * Small shared types: a parameterless decimal getter delegate, two plain value structs, and enums
 * naming rounding directions, rate reasons and payment types.
 */
using CT;

namespace Mort
{
    public delegate decimal ValueGetter();

    public enum RoundDirection { Invalid, Near, Cap, Floor }

    public struct DecimalDate { public decimal d; public Sim.XDate a; }
    public struct FastUS
    {
        public int multiplier, leapmultiplier;
    }
    public enum RateWhy { NoChange = 0, AtCapDown = 2, AtCapUp = 3, AtMarket = 4, AtFloor = 8, AtCeiling = 9 }
    public enum PmtType { Percent, Absolute, IntOnly, IntPlus }
}

/*
 * Declares four named kinds of payment change.
 */
using CT;
using Sim;

namespace payshape
{
    public enum PmtChange { Normal, PercentUpDown, ToFixed, IntOnly }
}

using System;
using System.Xml.Schema;
using System.Collections.Concurrent;
using CT.Net;
using System.IO;
using CT;

namespace CT
{
  /** A converter that clamps out-of-range values instead of throwing overflow exceptions.
   * For internal use, not exported via macro API. */
  public static class Converta
  {
    /** Takes care of: NaN, +inf, -inf and values out of the decimal range. */
    public static decimal ToDecimal(double d)
    {
      // Convert.ToDecimal is tried first so that in-range values keep normal rounding. Clamping
      // happens only when it throws an OverflowException.
      try
      {
        return System.Convert.ToDecimal(d);
      }
      catch (OverflowException)
      {
        // NaN becomes zero, and any other overflow saturates by sign; for example, 1e30 gives
        // decimal.MaxValue.
        if (double.IsNaN(d)) return 0.0M;
        if (double.IsPositiveInfinity(d)) return decimal.MaxValue;
        if (double.IsNegativeInfinity(d)) return decimal.MinValue;
        if (d < 0) return decimal.MinValue;
        return decimal.MaxValue;
      }
    }

    /// <summary>
    /// Null, empty and whitespace-only strings give 0 instead of throwing. Text that is not a
    /// number still throws FormatException.
    /// </summary>
    public static decimal ToDecimal(string arg)
    {
      if (arg == null) return 0;
      arg = arg.Trim();
      if (arg.Length == 0) return 0;
      try
      {
        return System.Convert.ToDecimal(arg);
      }
      catch (OverflowException)
      {
        // The sign is read from the trimmed text, so "-1e40" is clamped to decimal.MinValue.
        if (arg.StartsWith("-")) return decimal.MinValue;
        else return decimal.MaxValue;
      }
    }

    /** Truncating conversion for numbers that are out of range. */
    public static int ToInt32(string s)
    {
      if (s == null) return 0;
      s = s.Trim();
      if (string.IsNullOrEmpty(s)) return 0;
      try { return System.Convert.ToInt32(s); }
      catch (OverflowException)
      {
        if (s.StartsWith("-")) return int.MinValue;
        return int.MaxValue;
      }
    }

    /** Truncating conversion for numbers that are out of range.  Not sure this will ever
     * really be used, but here it is... */
    public static int ToInt32<T>(T d) where T : IComparable
    {
      // The sign test converts d to double, so it works for any numeric T regardless of how T's
      // CompareTo treats an int argument.
      try { return System.Convert.ToInt32(d); }
      catch (OverflowException)
      {
        if (System.Convert.ToDouble(d) < 0) return int.MinValue;
        return int.MaxValue;
      }
    }
  }

  /** Path-fragment care and handling */
  public static class Paths
  {
    /// <summary>
    /// If either fragment is blank, the other is returned unchanged. A fragment starting with "["
    /// is appended with no separator, so "a" and "[0]" give "a[0]".
    /// </summary>
    public static string Combine(string a, string b)
    {
      if (string.IsNullOrWhiteSpace(a)) return b;
      if (string.IsNullOrWhiteSpace(b)) return a;
      // A "MF1/" fragment is already complete, so it replaces the base instead of being appended
      // to it.
      if (b.StartsWith("MF1/")) return b; // Nexus peers support this format
      if (b.StartsWith("[")) return a + b;
      return a + "/" + b;
    }
  }
}

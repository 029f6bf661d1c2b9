using System;

namespace CT
{
  /// <summary>
  /// Binds the argument to a one-argument action: s.T1(act).Call runs act(s).
  /// </summary>
  public static class OneArgExtensions
  {
    public static OneArgAction<T> T1<T>(this T arg, Action<T> act) { return new OneArgAction<T>(act, arg); }
  }
}

using System;
using System.Collections.Generic;

namespace CT
{
  /** Specialized argument holder for efficiency.  Note that this is comparable both in its own type
   * and as an Action (no argument supplied), which is useful for standard MT.Queue functions. */
  public class OneArgAction<T>
  {
    public T arg;
    public Action<T> act;

    public OneArgAction(Action<T> iact, T iarg) { arg = iarg; act = iact; }

    public void Call() { act(arg); }

    /// <summary>
    /// Two instances are equal when both the argument and the delegate are equal, so equivalent
    /// queued calls can be found and removed.
    /// </summary>
    public override bool Equals(object obj)
    {
      OneArgAction<T> o = obj as OneArgAction<T>;
      if (o == null) return false;
      if (!Object.Equals(o.arg, arg)) return false;
      return act == o.act;
    }

    public override int GetHashCode()
    {
      int ret = 0;
      if (arg != null) ret += arg.GetHashCode();
      if (act != null) ret += act.GetHashCode();
      return ret;
    }

    public override string ToString()
    {
      if (act != null && arg != null) return act.ToString() + "(" + arg.ToString() + ")";
      return "Missing action or argument";
    }
  } 
}

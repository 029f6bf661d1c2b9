using System;
using System.Collections.Generic;
using System.Linq;
using CT;

namespace CT
{
  public class WeakAction<T> : WeakReference
  {
    internal System.Reflection.MethodInfo Method;
    public System.Reflection.MethodInfo TargetMethod { get { return Method; } }
    public new object Target { get { var t = base.Target; if (t == WeakAction.dummynull) return null; return t; } }
    /// <summary>
    /// A static method has no target, so a shared placeholder object stands in for it. Without it,
    /// IsAlive would report false and the action would look dead.
    /// </summary>
    public WeakAction(Action<T> d) : base(d.Target ?? WeakAction.dummynull) { Method = d.Method; }

    bool _CallCore(T arg1, out object v)
    {
      v = Target;
      // A collected target returns true so that Call drops the call silently.
      if (!IsAlive) return true; // the .net treatment - no need to remove explicitly
      if (v == null) return false; // static method - fall through
      Action<Action> dispatch = null;
      if ((dispatch = EventTargets.TestContextAffine(v)) != null)
      {
        // When the host reports that the target needs its own context, the call is posted there.
        // _C checks liveness again, because the target may have been collected before the
        // dispatched call runs.
        dispatch(()=>_C(arg1));
        return true;
      }
      return false; // object not context-affine - fall through.
    }

    public void Call(T arg1)
    {
      object v = null;
      if (_CallCore(arg1, out v)) return;
      // Reached for static methods and for targets that need no special context; the method runs
      // on the calling thread.
      Method.Invoke(v, new object[] { arg1 });
    }

    void _C(T arg1) 
    { 
      object v = Target;
      if (!IsAlive) return; // the .net treatment - no need to remove explicitly
      Method.Invoke(v, new object[]{arg1}); 
    }

    public override string ToString()
    {
      if (!IsAlive)
        return "Dead WeakAction<" + ((Type)typeof(T)) + "> on method " + Method.Name + " in type " + Method.DeclaringType;
      var o = Target;
      if (o == null)
        return "Static WeakAction<" + ((Type)typeof(T)) + "> on method " + Method.Name + " in type " + Method.DeclaringType;
      return "WeakAction<" + ((Type)typeof(T)) + "> on method " + Method.Name + " of " + o;
    }
  }

  /// <summary>
  /// Weak action whose object can be properly garbage-collected but also still has a method we can call 
  /// and remove a weak data.
  /// </summary>
  public class WeakAction : WeakReference
  {
    internal static object dummynull = new byte[8];
    internal System.Reflection.MethodInfo Method;
    public System.Reflection.MethodInfo TargetMethod { get { return Method; } }

    static HashSet<Type> targettypes = new HashSet<Type>();
    public new object Target { get { var t = base.Target; if (t == dummynull) return null; return t; } }
    public WeakAction(Action d) : base(d.Target ?? dummynull) { Method = d.Method; }

    /// <summary>
    /// Records each target type seen, for DumpTargetTypes to report.
    /// </summary>
    void CheckAnon(object o)
    {
      if (o == null) return;
      lock (targettypes)
      {
        targettypes.Add(o.GetType());
      }
    }

    public static void DumpTargetTypes()
    {
      List<Type> ttypes = null;
      lock (targettypes)
      {
        ttypes = targettypes.ToList();
      }
      ErrorManagement.WriteToLog("Types used as targets of WeakAction:\r\n");
      foreach (Type t in ttypes)
      {
        ErrorManagement.WriteToLog(t.FullName + "\r\n");
      }
    }

    /// <summary>
    /// Return true if it successfully got context-affine dispatch.
    /// </summary>
    bool _CallCore(out object v)
    {
      v = Target;
      if (!IsAlive) return true; // the .net treatment - no need to remove explicitly
      if (v == null) return false; // static method - fall through
      Action<Action> dispatch = null;
      if ((dispatch = EventTargets.TestContextAffine(v)) != null)
      {
        dispatch(_C);
        return true;
      }
      return false; // object not context-affine - fall through.
    }

    public void Call()
    {
      object v = null;
      if (_CallCore(out v)) return;
      Method.Invoke(v, null);
    }

    void _C() 
    {
      object v = Target;
      if (!IsAlive) return; // the .net treatment - no need to remove explicitly
      Method.Invoke(v, null); 
    }

    /// <summary>
    /// The resulting Action keeps a strong reference to this WeakAction object, but not to its
    /// target.
    /// </summary>
    public static implicit operator Action(WeakAction a)
    {
      return a.Call;
    }

    public override string ToString()
    {
      if (!IsAlive)
        return "Dead WeakAction on method " + Method.Name + " in type " + Method.DeclaringType;
      var o = Target;
      if (o == null)
        return "Static WeakAction on method " + Method.Name + " in type " + Method.DeclaringType;
      return "WeakAction on " + Method.Name + " of " + o;
    }
  }

  /// <summary>
  /// Only needed in the event that someone tries to remove a weak action
  /// i.e. +=, which calls .equals on the delegate's target.
  /// </summary>
  public class WeakHash : HashSet<WeakAction>
  { 
    public WeakHash() : base(WeakActionCompare.Compare) { }
  }

  /// <summary>
  /// Only needed in the event that someone tries to remove a weak action
  /// i.e. +=, which calls .equals on the delegate's target.
  /// </summary>
  public class WeakActionCompare<T> : IEqualityComparer<WeakAction<T>>
  {
    public static WeakActionCompare<T> Compare = new WeakActionCompare<T>();
    public bool Equals(WeakAction<T> x, WeakAction<T> y)
    {
      // Two dead actions are never equal, even when they share a method. Their hash is 0, so they
      // gather in one hash bucket.
      if (x == y) return true;
      if (x == null || y == null) return false;
      if (x.Method != y.Method) return false;
      if (!x.IsAlive || !y.IsAlive) return false;
      return x.Target == y.Target;
    }
    public int GetHashCode(WeakAction<T> obj)
    {
      if (obj == null || !obj.IsAlive) return 0;
      int ret = obj.Method.GetHashCode();
      object o = obj.Target;
      if (o != null) ret += o.GetHashCode();
      return ret;
    }
  }

  /// <summary>
  /// Only needed in the event that someone tries to remove a weak action
  /// i.e. +=, which calls .equals on the delegate's target.
  /// </summary>
  public class WeakActionCompare : IEqualityComparer<WeakAction>
  {
    public static WeakActionCompare Compare = new WeakActionCompare();
    public bool Equals(WeakAction x, WeakAction y)
    {
      if (x == y) return true;
      if (x == null || y == null) return false;
      if (x.Method != y.Method) return false;
      if (!x.IsAlive || !y.IsAlive) return false;
      return x.Target == y.Target;
    }
    public int GetHashCode(WeakAction obj)
    {
      if (obj == null || !obj.IsAlive) return 0;
      int ret = obj.Method.GetHashCode();
      object o = obj.Target;
      if (o != null) ret += o.GetHashCode();
      return ret;
    }
  }
}

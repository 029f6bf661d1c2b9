/*
 * Tracks event listeners without holding either the event source or the handler's target strongly.
 * A table maps a weak key for each source to a set of weak handler records. _AddListener and
 * _RemoveListener edit that table under its lock. _Fire copies the live handlers under the lock
 * and calls them after releasing it. Each call goes through EventTargets.TestContextAffine, a
 * replaceable hook that can route the call to another dispatcher. PropertyChanges is a typed front
 * end with one shared instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Linq;
using System.Collections.Concurrent;
using CT.Net;
using CT;
using System.ComponentModel;

namespace CT
{
  /// <summary>
  /// Base class for event managers that hold both sources and targets weakly.
  /// </summary>
  public class EventManager
  {
    /// <summary>
    /// When true, the first fire for a source removes its whole listener set, so each registration
    /// fires at most once.
    /// </summary>
    public bool Resetable = false;
    /// <summary>
    /// Keys and values both implement IAlive; the dictionary's periodic GC drops entries whose
    /// source has died or whose target set reports no live targets.
    /// </summary>
    WeakDictionary<SourceKey, TargetSet> registered = new WeakDictionary<SourceKey, TargetSet>();

    /// <summary>
    /// A new SourceKey for the same live object equals the stored one, so lookups find it. Handlers
    /// that match on method and target collapse into one entry in the set.
    /// </summary>
    protected void _AddListener(object source, Delegate handler)
    {
      var key = new SourceKey(source);
      TargetSet targets = null;
      lock (registered)
      {
        if (!registered.TryGetValue(key, out targets))
        {
          targets = new TargetSet();
          registered[key] = targets;
        }
        targets.Add(new TargetData(handler));
      }
    }

    /// <summary>
    /// Does nothing if the source was never registered. Drops the source's entry once its last
    /// handler is removed.
    /// </summary>
    protected void _RemoveListener(object source, Delegate handler)
    {
      var key = new SourceKey(source);
      TargetSet targets = null;
      lock (registered)
      {
        if (!registered.TryGetValue(key, out targets)) return;
        if (targets.Remove(new TargetData(handler)))
        {
          if (!targets.Any()) registered.Remove(key);
        }
      }
    }

    /// <summary>
    /// Returns null when the source has no entry, otherwise a copy of its live handlers.
    /// </summary>
    internal List<TargetData> _Firing(object source)
    {
      var key = new SourceKey(source);
      List<TargetData> ret = null;
      lock (registered)
      {
        TargetSet targets = null;
        if (!registered.TryGetValue(key, out targets)) return ret;
        // Reading IsAlive rebuilds the set so it holds only live targets, so the copy taken next
        // has no dead entries.
        bool pruned = targets.IsAlive; // drops the dead targets
        // Handlers run from this copy after the lock is released, so they can add or remove
        // listeners without changing the set that is being iterated.
        ret = targets.ToList();
        if (Resetable) registered.Remove(key);
        else if (!ret.Any()) registered.Remove(key);
      }
      return ret;
    }

    protected void _Fire(object source, EventArgs args)
    {
      var targets = _Firing(source);
      if (targets == null) return;
      // Call returns false for a target that died after the copy was taken; that result is
      // ignored.
      foreach (var t in targets) t.Call(source, args);
    }

    public class SourceKey : WeakReference, IAlive
    {
      /// <summary>
      /// Two keys are equal only if both are alive and point to the same object by reference. A
      /// dead key equals nothing and hashes to 0.
      /// </summary>
      public SourceKey(object ob) : base(ob) { }

      public override bool Equals(object obj)
      {
        if (!IsAlive) return false;
        SourceKey other = obj as SourceKey;
        if (other == null) return false;
        if (!other.IsAlive) return false;
        return this.Target == other.Target;
      }

      public override int GetHashCode()
      {
        if (this == null || !IsAlive) return 0;
        object o = Target;
        if (o == null) return 0;
        return o.GetHashCode();
      }
    }

    public class TargetData : WeakReference, IAlive
    {
      /// <summary>
      /// With the constructor shown, this holds the handler's MethodInfo, so the method property
      /// returns it directly and Orig is null.
      /// </summary>
      public object callhandle;

      public MethodInfo method
      {
        get
        {
          MethodInfo mi = callhandle as MethodInfo;
          if (mi != null) return mi;
          Delegate d = Orig;
          if (d != null) return d.Method;
          return null;
        }
      }

      public Delegate Orig { get { return callhandle as Delegate; } }

      /// <summary>
      /// A static handler has a null Target, so the shared StaticTarget object is stored instead.
      /// This keeps the weak reference alive and marks the handler as static for Call.
      /// </summary>
      public TargetData(Delegate d) : base(d.Target ?? StaticTarget) { callhandle = d.Method; }

      static readonly object StaticTarget = new object();

      /// <summary>
      /// Matches on method and the same live target object. This is what lets _RemoveListener find
      /// an entry using a freshly built TargetData.
      /// </summary>
      public override bool Equals(object obj)
      {
        if (!IsAlive) return false;
        TargetData other = obj as TargetData;
        if (other == null) return false;
        if (method != other.method) return false;
        if (!other.IsAlive) return false;
        return this.Target == other.Target;
      }

      public override int GetHashCode()
      {
        if (this == null || !IsAlive) return 0;
        int ret = method.GetHashCode();
        object o = Target;
        if (o != null) ret += o.GetHashCode();
        return ret;
      }

      /// <summary>
      /// Returns true once the call has run or been handed to a dispatcher, not when the handler
      /// finishes.
      /// </summary>
      public bool Call(object src, EventArgs e)
      {
        if (!IsAlive) return false;
        // The lambdas below capture targ, which holds the target strongly until the dispatched
        // call is released.
        object targ = Target;
        if (targ == StaticTarget)
        {
          method.Invoke(null, new object[] { src, e });
          return true;
        }
        Action<Action> dispatch = EventTargets.TestContextAffine(targ);
        Delegate d = Orig;
        if (d != null)
        {
          if (dispatch != null) dispatch(() => InvokeDirectly(d, src, e));
          else InvokeDirectly(d, src, e);
          return true;
        }
        MethodInfo m = method;
        if (dispatch != null) dispatch(() => m.Invoke(targ, new object[] { src, e }));
        else m.Invoke(targ, new object[] { src, e });
        return true;
      }

      public void InvokeDirectly(Delegate d, object src, EventArgs e)
      {
        d.DynamicInvoke(src, e);
      }
    }

    public class TargetSet : WeakHash<TargetData>
    {
    }
  }

  public class EventTargets
  {
    /// <summary>
    /// This function can be replaced by the UI host to provide hints about whether a new
    /// event-dispatch target requires dispatch etc.
    /// </summary>
    static Action<Action> NoTest(object ign) { return null; }
    /// <summary>
    /// The default returns null for every object, so all handlers run synchronously on the firing
    /// thread until a host replaces this.
    /// </summary>
    public static Func<object, Action<Action>> TestContextAffine = NoTest;

    /// <summary>
    /// The default ignores the object and runs the functor at once on the current thread.
    /// </summary>
    public static Action<object, Action> RunInContextAffine = (object ign, Action functor) =>
    {
      functor();
    };


    public static Func<object, Func<object>, object> GetInContextAffine = (object ign, Func<object> functor) =>
    {
      return functor();
    };

    /// <summary>
    /// The result is boxed to pass through the object-typed hook and cast back to T.
    /// </summary>
    public static T GetInObjectContext<T>(object obj, Func<T> functor)
    {
      var oo = GetInContextAffine(obj, ()=>(object)functor());
      return (T)oo;
    }
  }

  public class PropertyChanges : EventManager
  {
    public static PropertyChanges EventManager = new PropertyChanges();

    public void Fire(object source, PropertyChangedEventArgs args)
    {
      _Fire(source, args);
    }
    public void AddListener(object source, PropertyChangedEventHandler handler)
    {
      _AddListener(source, handler);
    }
    public void RemoveListener(object source, PropertyChangedEventHandler handler)
    {
      _RemoveListener(source, handler);
    }
  }

  /// <summary>
  /// Uses the same equality as SourceKey: both must be alive and point to the same object.
  /// </summary>
  public class WeakKey<K> : WeakReference, IAlive
  {
    public WeakKey(K ob) : base(ob) { }

    public override bool Equals(object obj)
    {
      if (!IsAlive) return false;
      WeakKey<K> other = obj as WeakKey<K>;
      if (other == null) return false;
      if (!other.IsAlive) return false;
      return this.Target == other.Target;
    }

    public override int GetHashCode()
    {
      if (this == null || !IsAlive) return 0;
      object o = Target;
      if (o == null) return 0;
      return o.GetHashCode();
    }
  }
}

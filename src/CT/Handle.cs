using System;
using System.Collections.Concurrent;
using System.Xml.Schema;
using CT;
using CT.Net;

namespace CT
{
  public class Handle : IHandle, IMarkDirty
  {
    public Handle() { }
    public Handle(Action f) { Ready = f; }
    public Handle(Action f, Action c) { Ready = f; Changed = c; }
    // copies the events of another handle
    public Handle(IHandle h)
    {
      // A null source gives a handle with no events at all.
      if (h == null) return;
      Ready = h.Ready;
      Changed = h.Changed;
      Anticipate = h.Anticipate;
      FastChanged = h.FastChanged;
      // no 'prepare' because it's supposed to have happened exactly once
      // no lock/scent because they're only for internal sanity verification
    }

    /// <summary>
    /// A target that implements IWeakTarget is never strong. An IWimpyTarget is strong only while
    /// its weak flag is false. Static delegates and ordinary targets count as strong.
    /// </summary>
    public static bool HasStrongTarget(Action a)
    {
      if (a == null) return false;
      IWeakTarget wt = a.Target as IWeakTarget;
      if (wt != null) return false;
      IWimpyTarget wimp = a.Target as IWimpyTarget;
      return wimp == null || !wimp.weak;
    }

    /// <summary>
    /// Exact complement of HasStrongTarget for non-null actions. A null action is neither strong
    /// nor weak.
    /// </summary>
    public static bool HasWeakTarget(Action a)
    {
      if (a == null) return false;
      IWeakTarget wt = a.Target as IWeakTarget;
      if (wt != null) return true;
      IWimpyTarget wimp = a.Target as IWimpyTarget;
      return wimp != null && wimp.weak;
    }

    /// <summary>
    /// Direct access to the Ready event.  Once the Changed event is set, Changed returns
    /// that instead of this one.
    /// </summary>
    public Action Ready { get; set; }

    /// <summary>
    /// Returns the Changed event if there is one, or the Ready event if not.
    /// </summary>
    public Action Changed
    {
      get
      {
        // Assigning null to Changed makes it fall back to Ready again.
        return _ch ?? Ready;
      }
      set
      {
        _ch = value;
      }
    }
    private Action _ch = null;

    private bool _indet = false;

    /// <summary>
    /// Dependency does not depend on our status.  Setter should not be called unless the Indeterminate
    /// state is properly maintained by the underlying model.
    /// </summary>
    public virtual bool Indeterminate
    {
      get
      {
        if (this == null) return false;
        return _indet;
      }
      set
      {
        if (this == null) return;
        _indet = value;
      }
    }

    /// <summary>
    /// If this handle is a proxy for another, we should realize that one ASAP if
    /// this one is realized.  Not recursive.  Proxy-ness is flushed when a realizer is detached.
    /// </summary>
    public bool Anticipate
    {
      get;
      set;
    }

    /// <summary>
    /// Access to internal changed event for firing convenience.  Might be null.
    /// </summary>
    public Action FastChanged
    {
      get;
      set;
    }

    public bool Locked { get; set; }
    public bool Scented { get; set; }

    public void Visited(object obj, string pth)
    {
    }

    /// <summary>
    /// Fires the FastChanged event, if there is one.
    /// </summary>
    public virtual void SetDirty()
    {
      if (FastChanged != null)
        FastChanged();
    }
    /// <summary>
    /// Marks the handle dirty; by default the same as SetDirty.
    /// </summary>
    public virtual void SetDirtyAndClear() { SetDirty(); }

    /// <summary>
    /// Indicates whether this handle has asynchronous support.  We prefer MT to ready/changed
    /// variations for a couple of reasons, including thread-restart safety.
    /// </summary>
    public bool Async
    {
      get
      {
        // True only when Ready is set; a handle that has only Changed set reports false.
        return Ready != null;
      }
    }

    public static Action<Action> MTDispatch = TrackedJob.BestCall;

    /// <summary>Requests that the handle be validated.  May be synchronous.</summary>
    public void Validate() { }
  }

  /// <summary>
  /// Simple extensions for Ihandles
  /// </summary>
  public static class HandleExtensions
  {
    /// <summary>
    /// Record the visit on this handle
    /// </summary>
    public static void RecordVisit(this IHandle h, object obj, string pth)
    {
      if (h == null || obj == null || string.IsNullOrEmpty(pth)) return;
      h.Visited(obj, pth);
    }

    /// <summary>MarkDirty.GetAction in extension form (006 ListDef, 012, 019 call it so).</summary>
    public static Action GetAction(this IMarkDirty m) { return MarkDirty.GetAction(m); }
    /// <summary>MarkDirty.GetResponsiveHandle in extension form (019, 024 call it so).</summary>
    public static Handle GetResponsiveHandle(this IMarkDirty m) { return MarkDirty.GetResponsiveHandle(m); }
  }

  public static class ISymbolExtender
  {
    public static object Property(ISymbol isy, string justkey)
    {
      if (isy == null) return null;
      return isy.Property(null, justkey);
    }
    public static T Property<T>(ISymbol isy, IMarkDirty m, string key)
    {
      if (isy == null) return default(T);
      object p = isy.Property(m, key);
      if (p == null || !(p is T)) return default(T);
      return (T)p;
    }
  }

  public static class ILookupHelper
  {
    public static ISymbol LookupSymbol(this ILookupSymbol looker, string sym)
    {
      return looker.LookupSymbol(null, sym);
    }
  }

  public static class HelpIRestartable
  {
    public static T Start<T>(this T ir) where T : IRestartableResource
    {
      ir.Restart();
      return ir;
    }
  }
}

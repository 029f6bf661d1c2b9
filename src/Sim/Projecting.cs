using System;
using System.Collections.Generic;
using CT;
using CTData;
using BriveRex;

namespace Sim
  {
  /// <summary>
  /// Ordering uses dt only; cursor keeps month-stepping state between AddMonths and half-month
  /// calls.
  /// </summary>
  public struct XDate : IComparable<XDate>
    {
    public DateTime dt;
    public DateCursor cursor;
    int IComparable<XDate>.CompareTo(XDate o)
      {
      return dt.CompareTo(o.dt);
      }
    public XDate(int ign)
      {
      dt = DateTime.MinValue;
      cursor = new DateCursor();
      }
    public static int operator -(XDate a, XDate b)
      {
      // Whole days, rounded to the nearest; overflows Int32 for very distant dates.
      return Convert.ToInt32(a.dt.Subtract(b.dt).TotalDays);
      }
    public static XDate operator +(XDate to, int days)
      {
      // The result has a fresh cursor; the source cursor is not carried over.
      return new XDate(0) { dt = to.dt.AddDays(days) };
      }
    public void AddMonths(int mo)
      {
      dt = CursoredDate.AddMonths(dt, cursor, mo);
      }
    public void AddHalfMonth()
      {
      dt = CursoredDate.AddHalfMonth(dt, cursor);
      }
    public void SubtractHalfMonth()
      {
      dt = CursoredDate.SubtractHalfMonth(dt, cursor);
      }
    }
  /// <summary>
  /// Acts as a common data area for all simulation events.
  /// </summary>
  public class State  : Dictionary<string, object>
    {
    /// <summary>
    /// Missing keys read as null instead of throwing, so typed getters below default to 0 or false.
    /// </summary>
    public new object this[string s]
      {
      get
        {
        object v = null;
        if (this.TryGetValue(s, out v)) return v;
        return null; // no such.
        }
      set
        {
        base[s] = value;
        }
      }
    public decimal GetNumber(string s)
      {
      return ((this[s] as decimal?).GetValueOrDefault());
      }
    public bool GetFlag(string s)
      {
      return ((this[s] as bool?).GetValueOrDefault());
      }
    public int GetInt(string s)
      {
      var k = this[s];
      if (k == null) return 0;
      // Values stored as decimal are rounded to int; other types read as 0.
      if (k is decimal) return Convert.ToInt32((decimal)k);
      return (this[s] as int?).GetValueOrDefault();
      }
    public virtual void Reset()
      {
      this.Clear();
      }
    }
  public class Event : IComparable<Event>
    {
    public XDate d = new XDate(0);
    public int priority = 0;
    public int CompareTo(Event ev)
      {
      var x = d.dt.CompareTo(ev.d.dt);
      // Same date ties break by priority, lower first; events with equal date and priority have no
      // fixed order since List.Sort is unstable.
      if (x == 0) x = priority - ev.priority;
      return x;
      }
    public virtual void Happen(State st)
      {
      }
    }

  /// <summary>
  /// Summing up implies a simulation of something. We automate the simulation with a
  /// set of events, sorted by time. Once they're sorted, we just execute them in order,
  /// and passing a State object, which keeps track of state for the simulation. The exact
  /// nature of the state is up to the event handlers.
  /// </summary>
  public class Projection 
    {
    public List<Event> events = new List<Event>();
    // Since events will sort, we can use a list instead of a queue.
    public State state = null;
    public List<Type> executionOrder= new List<Type>();

    public virtual CTDataProviderBase MainContext(CTDataProviderBase caller, ListOp arg)
      {
      return caller;
      }
    public virtual void Init(Handle notif, object ctxt)
      {
      }
    public virtual object Harvest(CTDataProviderBase seed)
      {
      return null;
      }
    public virtual void PostProcess()
      {
      }

    public void Run()
      {
      // Without a state nothing runs, including PostProcess.
      if (events == null || state == null) return;
      events.Sort();
      foreach (var e in events)
        {
        e.Happen(this.state);
        }
      PostProcess();
      }
    }
  public class ProjectionKey : WeakReference
    {
    internal UInt16 id;

    public ProjectionKey(object j, UInt16 iid)
      : base(j)
      {
      id = iid;
      }

    public override bool Equals(object obj)
      {
      if (obj == this) return true;
      ProjectionKey k = obj as ProjectionKey;
      // Dead references never compare equal, even to a key with the same id.
      if (k == null || this == null) return false;
      if (k.id != this.id) return false;
      if (!k.IsAlive || !this.IsAlive) return false;
      return k.Target == this.Target;
      }
    public override int GetHashCode()
      {
      if (this == null) return 0;
      // The hash changes once the target is collected, so a key can become unfindable in a hash
      // table.
      int who = id;
      if (!this.IsAlive) return who;
      var qq = this.Target;
      if (qq == null) return who;
      who += qq.GetHashCode();
      return who;
      }

    public object generate_projection(IMarkDirty m)
      {
      if (!this.IsAlive) return null;
      object o = Target;
      if (o == null) return null;
      var sp = SpecialProjection.Create(id);
      if (sp == null) return null;
      var argg = MarkDirty.GetResponsiveHandle(m);
      sp.Init(argg, o);
      sp.Run();
      // Returns null when the target was collected or no projection exists for this id. An engine
      // that read an unsettled input leaves its handle indeterminate: m is told so.
      var ans = sp.Harvest(o as CTDataProviderBase);
      return argg.Indeterminate ? m.Indet(ans) : ans;
      }
    }


  }

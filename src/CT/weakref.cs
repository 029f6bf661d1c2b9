using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CT
{
  /** Anything that can tell if its lifetime is over.  Nobody needs to own this
    * individual object; it can be pooled or multiplexed or what-have-you. */
  public interface IAlive
  {
    bool IsAlive { get; }
  }

  /** A hashset of objects that might be null.  Properly reports null, and
   * holds a strong reference to its objects. */
  public class WeakHash<V> : HashSet<V>, IAlive where V : IAlive
  {
    /// <summary>
    /// Reading IsAlive also prunes dead entries, so the getter changes the set. It returns false
    /// when the set is empty, or when every entry has died.
    /// </summary>
    public bool IsAlive
    {
      get
      {
        lock (this)
        {
          if (!this.Any()) return false;
          if (this.All(k => k.IsAlive)) return true;
          var lk = this.Where(k => k.IsAlive).ToList();
          Clear();
          if (!lk.Any()) return false;
          foreach (var k in lk) Add(k);
          return true;
        }
      }
    }
  }

  /** This dictionary holds weak references to both keys and values.
   * Operations (querying, removing) might trigger GC for consistency 
   * with user expectations. */
  public class WeakDictionary<K, V> : Dictionary<K, V> where K : IAlive where V : IAlive
  {
    int counter = 0;
    public int GCThresh = 10000;

    /// <summary>
    /// Every lookup and write counts toward GCThresh. The 10001st call, counted from the last
    /// sweep, triggers a sweep of the whole table first.
    /// </summary>
    public bool TryGetValue(K key, out V val)
    {
      GCTime();
      return base.TryGetValue(key, out val);
    }
    public bool Remove(K key)
    {
      GCTime();
      return base.Remove(key); ;
    }
    public new V this[K key]
    {
      get
      {
        GCTime();
        return base[key];
      }
      set
      {
        GCTime();
        base[key] = value;
      }
    }
    void GCTime()
    {
      counter++;
      if (counter > GCThresh) GC();
    }
    /// <summary>
    /// Keeps only pairs where both the key and the value are alive. The counter is reset outside
    /// the lock.
    /// </summary>
    public void GC()
    {
      counter = 0;
      lock (this)
      {
        if (!this.Any()) return;
        if (this.All(k => k.Key.IsAlive && k.Value.IsAlive)) return;
        var lk = this.Where(k => k.Key.IsAlive && k.Value.IsAlive).ToList();
        Clear();
        foreach (var k in lk) Add(k.Key, k.Value);
      }
    }
  }

  /// <summary>
  /// Anything that can react to automatic change notifications
  /// Inherit from this definition to mark a class as ready to be notified (using weak 
  /// references) when it is no longer in use.  Typically intended to allow for property
  /// disconnection/detachment.
  /// </summary>
  public interface IWeakTarget
  {
  }

  /// <summary>
  /// For event managers to pick up on delegates that are weak, even though WimpyNexusProperty
  /// is only weak conditionally.
  /// </summary>
  public interface IWimpyTarget
  {
    bool weak { get; }
  }

}

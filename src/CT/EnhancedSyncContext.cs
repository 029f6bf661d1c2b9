/*
 * Provides one shared SynchronizationContext whose scheduling calls are all forwarded to
 * TrackedJob. Post queues the callback as background work, while Send, Do and Get run work through
 * TrackedJob's main-thread calls. The instance also keeps a lock-guarded table of named objects.
 * Every thread that reaches the instance reads and writes that same table. WPFSyncContext.Obtain
 * hands out the same instance as Cur.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace CT 
{
  public class EnhancedSyncContext : SynchronizationContext, IDisposable
  {
    /// <summary>
    /// Single instance returned by Cur and by WPFSyncContext.Obtain; the internal constructor keeps
    /// code outside the assembly from making another.
    /// </summary>
    private static EnhancedSyncContext cur = new EnhancedSyncContext();
    public static object improve = null;

    internal EnhancedSyncContext() { }

    public static EnhancedSyncContext Cur()
    {
      return cur;
    }

    // convenience getter

    public Repository Session { get { return Repository.InProcess; } }

    /** .NET API */

    public void RunDelayed(Action a, int milli)
    {
      TrackedJob.RunDelayed(a, milli);
    }

    public int BlockInMainThread { get; set; }

    public bool IsInMainThread()
    {
      return TrackedJob.IsInMainThread();
    }

    public void DispatchDelayed(Action d, int milli)
    {
      TrackedJob.DispatchDelayed(d, milli);
    }

    public void SchedAfter(Action a)
    {
      TrackedJob.SchedAfter(a);
    }

    public bool SchedBackground(Action a)
    {
      return TrackedJob.SchedBackground(a);
    }

    public void RunAsync(Action a)
    {
      TrackedJob.RunAsync(a);
    }

    public void RunAsync(Action a, int prio)
    {
      TrackedJob.RunAsync(a, prio);
    }

    /// <summary>
    /// Wraps the callback and its state in an SPWithObject so TrackedJob.SchedBackground can take
    /// them as a parameterless Action; the bool it returns is dropped.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state)
    {
      TrackedJob.SchedBackground(new SPWithObject { sop = d, state = state }.Do);
    }

    /// <summary>
    /// Binds a SendOrPostCallback to the state it must receive; Do calls the callback with that
    /// stored state.
    /// </summary>
    public class SPWithObject
    {
      public SendOrPostCallback sop;
      public object state;
      public void Do()
      {
        sop(state);
      }
    }
    /// <summary>
    /// Unlike Post, this goes through TrackedJob.InMainThread rather than the background queue.
    /// </summary>
    public override void Send(SendOrPostCallback d, object state)
    {
      var spo = new SPWithObject { sop = d, state = state };
      TrackedJob.InMainThread(spo.Do);
    }

    public string Statistics { get { return TrackedJob.Statistics; } }

    public T Get<T>(Func<T> f)
    {
      return TrackedJob.GetInMainThread(f);
    }

    public void Do(Action a)
    {
      TrackedJob.InMainThread(a);
    }

    public static bool Unsched(Action a)
    {
      return TrackedJob.UnschedBackground(a);
    }

    public void UnschedAll()
    {
    }

    public static TrackedJobLoad MeasureLoad { get { return TrackedJobLoad.Tracker; } }

    

    // Within a thread.
    Dictionary<string, object> thread_local_objects = new Dictionary<string, object>();

    /// <summary>
    /// Returns default(T) when the name is null or missing, when the stored value is null, or when
    /// the stored value is not a T; for example, a stored string read as int gives 0.
    /// </summary>
    public T GetThreadLocal<T>(string name)
    {
      if (name == null) return default(T);
      lock (thread_local_objects)
      {
        object res;
        if (!thread_local_objects.TryGetValue(name, out res)) return default(T);
        if (res == null) return default(T);
        if (res is T) return (T)res;
        return default(T);
      }
    }
    /// <summary>
    /// Checks under the lock and then runs the creator with the lock released. It checks again
    /// before storing. If another caller stored a T in the meantime, that value is returned and the
    /// new one is dropped, so all callers end up sharing one object.
    /// </summary>
    public T FindOrCreateThreadLocal<T>(string name, Func<T> creator)
    {
      if (name == null) return default(T);
      lock (thread_local_objects)
      {
        object res;
        // improved concurrency
        if (thread_local_objects.TryGetValue(name, out res) && res != null && res is T) return (T)res;
      }
      // The creator runs through Get, which uses TrackedJob.GetInMainThread, so the lock is never
      // held while waiting on the main thread.
      T neu = Get<T>(creator);
      lock (thread_local_objects)
      {
        object res;
        // Serialize just in case:  one or other thread will use whichever one is in there first.
        if (thread_local_objects.TryGetValue(name, out res) && res != null && res is T) return (T)res;
        // Replaces an entry that is null or not a T.
        thread_local_objects[name] = neu;
      }
      return neu;
    }

    public void SetThreadLocal<T>(string name, T value)
    {
      if (name == null) return;
      lock (thread_local_objects)
      {
        thread_local_objects[name] = value;
      }
    }

    /// <summary>
    /// After this, GetThreadLocal returns default(T) for every name until values are set again; Cur
    /// still returns this same instance.
    /// </summary>
    public virtual void Dispose()
    {
      UnschedAll();
      thread_local_objects.Clear();
    }
  }

  public class WPFSyncContext
  {
    public static object improvecontext = null;

    /// <summary>
    /// The arguments are ignored.
    /// </summary>
    public static EnhancedSyncContext Obtain(params object[] ignored)
    {
      return EnhancedSyncContext.Cur();
    }

    public static void SetSynchronizationContext(object ign)
    {
    }
  }
}

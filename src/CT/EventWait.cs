using System;
using System.Threading;
using CT;

namespace CT
{
  /**
   * Ever thought, "Gosh, I'd like to pass my EventWaitHandle around, but people could just fire it 
   * themselves?"
   * 
   * SafeEventWait lets you give it a wait-handle (or not, and have it construct a manually resetting wait handle).
   * Then it lets people set that thing, but not otherwise retrieve or mutate it.
   */
  public class SafeEventWait : IDisposable
  {
    EventWaitHandle h;

    public SafeEventWait(EventWaitHandle ewh)
    {
      h = ewh;
    }

    public SafeEventWait()
    {
      h = new ManualResetEvent(false);
    }

    public bool Fired { get; private set; }
    /// <summary>
    /// Fired is set before the handle is signalled, so a waiter that wakes up sees true. Once the
    /// handle has been disposed, a call just records the flag.
    /// </summary>
    public void TrySet()
    {
      Fired = true;
      var hh = h;
      if (hh == null) return;
      try { hh.Set(); }
      catch (ObjectDisposedException) { } // normal
    }
    /// <summary>
    /// Waiters are released but Fired reads false, which is how a failure is told apart from
    /// success. The exception argument is not used.
    /// </summary>
    public void TrySetFailed(Exception ign)
    {
      Fired = false;
      var hh = h;
      if (hh == null) return;
      try { hh.Set(); }
      catch (ObjectDisposedException) { } // normal
    }
    /// <summary>
    /// Returns false at once after Dispose, instead of blocking.
    /// </summary>
    public bool WaitOne()
    {
      var tt = h;
      if (tt == null) return false;
      return tt.WaitOne();
    }
    public bool WaitOne(TimeSpan span)
    {
      var tt = h;
      if (tt == null) return false;
      return tt.WaitOne(span);
    }
    public void Reset()
    {
      var tt = h;
      if (tt == null) return;
      tt.Reset();
    }
    public void Dispose()
    {
      var tattaglia = h;
      if (tattaglia == null) return;
      // CompareExchange lets only one of several concurrent Dispose calls close the handle.
      tattaglia = Interlocked.CompareExchange(ref h, null, tattaglia);
      if (tattaglia == null) return;
      tattaglia.Close();
    }
  }

  public class SafeWaitFor<T> : SafeEventWait
  {
    public T value { get; private set; }

    public void TrySet(T v)
    {
      value = v;
      TrySet();
    }
  }
}

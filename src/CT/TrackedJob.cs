using System;
using System.Collections.Generic;

using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using CommonExtensions;

namespace CT
{
	using Math = System.Math;
  public class TrackedJob
  {
    
    // vital: middle level code (base classes, common processing) wants to find the overall datastorage context
    // but there can be multiple such, and they vary by thread....
    // the vague notion of a session holds the one we're working with.
    [ThreadStatic]
    public static Repository SessionForThread;
    public static object GetThreadState()
    {
      return SessionForThread; 
    }

    public static void SetThreadState(object o)
    {
      SessionForThread = o as Repository;
    }

    public static XElement Describe(System.Reflection.MethodInfo mi, IEnumerable<TrackedJob> group) // or lambda
    {
      var l = group.ToList();
      var rv = new XElement("Job", 
        new XAttribute("Method", mi.DeclaringType.Name + "." + mi.Name), 
        new XAttribute("objects", l.Count()));
      if (l.All(jj=> jj.formainthread)) rv.SetAttributeValue("type","mainthread");
      else if (l.All(jj => ! jj.formainthread)) rv.SetAttributeValue("type", "pool");
      else rv.SetAttributeValue("type", "mixed_thread");
      if (l.All(jj => jj.mytimer != null)) rv.SetAttributeValue("delayed", "True");
      else if (l.Any(jj => jj.mytimer != null)) rv.SetAttributeValue("delayed", "mixed");
      
      if (l.Count() == 1)
      {
        var x = l.First().wrapped.Target;
        var d = x == null ? "static" : x.ToString();
        // Target text is truncated to 128 characters so large objects do not swamp the report.
        if (d.Length > 128) d = d.Substring(0, 128) + "...";
        rv.Value = d;
      }
        
        
      return rv;
    }
    public static string Statistics
    {
      get
      {
        var rv = new XElement("Tracked_Jobs");
        List<TrackedJob> main, pool, main_deferred, main_nondefer, pool_deferred, pool_nondef, running2;
        lock (tracker)
        {
          main = tracker.Values.Where(v => v.formainthread).ToList();
          pool = tracker.Values.Where(v => !v.formainthread).ToList();
          main_deferred = main.Where(j => j.mytimer != null).ToList();
          main_nondefer = main.Where(j => j.mytimer == null).ToList();
          pool_deferred = pool.Where(j => j.mytimer != null).ToList();
          pool_nondef = pool.Where(j => j.mytimer == null).ToList();
          running2 = running.Values.Where(j => !j.formainthread).ToList();
          rv.Add(new XElement("Thread_Type",
            new XAttribute("Type", "Main"),
            new XAttribute("Ready", main_nondefer.Count),
            new XAttribute("Delayed", main_deferred.Count),
            new XAttribute("Total", main.Count)
            ));
          rv.Add(new XElement("Thread_Type",
            new XAttribute("Type", "Pool"),
            new XAttribute("Running", running2.Count),
            new XAttribute("Ready", pool_nondef.Count),
            new XAttribute("Delayed", pool_deferred.Count),
            new XAttribute("Total", pool.Count)
            ));
          rv.Add(new XElement("Thread_Type",
            new XAttribute("Type", "Communication"),
            new XAttribute("Ready", busywith.Count),
            new XAttribute("Delayed", 0),
            new XAttribute("Total", busywith.Count)
            ));
          rv.Add(new XElement("Thread_Type",
            new XAttribute("Type", "--ALL--"),
            new XAttribute("Ready", main_nondefer.Count + pool_nondef.Count + busywith.Count),
            new XAttribute("Delayed", main_deferred.Count + pool_deferred.Count),
            new XAttribute("Total", busywith.Count + tracker.Count)
            ));
          // now accumulate jobs by callback, to find what specifically is busy.
          var extant_tasks = tracker.ToList().Concat(running).ToList();
          // Entries are grouped by the delegate's method, so many closures over the same lambda
          // show up as one Job element with a count.
          var grouped = extant_tasks.GroupBy(ac => ac.Key.Method).ToList();
          foreach (var grp in grouped)
          {
            var job = Describe(grp.Key, grp.Select(tt => tt.Value));
            rv.Add(job);
          }

          foreach (var act in busywith)
            rv.Add(new XElement("Job", new XAttribute("type", "Communication"), act));
        }
        return rv.ToString();
      }
    }

    public static void ResetHogs()
    {
      lock (hogs)
      {
        hogs.Clear();
        totalpooltick = totalmaintick = 0;
        pooljobsrun = mainjobsrun = 0;
        CT.AllPullProperties.WastedCalcs = 0;
        CT.AllPullProperties.SyncCalcs = 0;
      }
    }
      
    public static string Hogs
    {
      get
      {
        
        List<XElement> newstuff=null;
        int mren=0,pren=0;
        double mtk=0,ptk=0;
        lock (hogs)
        {
          // Copies are made under the lock so the XML can be built outside it while EndTimer keeps
          // appending.
          newstuff = hogs.Select(xi => new XElement(xi)).ToList();
          mren = mainjobsrun; mtk = totalmaintick;
          pren = pooljobsrun; ptk = totalpooltick;
        }
        // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency, not through
        // TimeSpan ticks.
        var mstk = Convert.ToInt64((mtk / Stopwatch.Frequency) * 1000);
        var pstk = Convert.ToInt64((ptk / Stopwatch.Frequency) * 1000);
        long avg = 0;
        // Average milliseconds per job, in whole milliseconds; for example, 1500 ms over 4 jobs
        // reports 375.
        if (mren > 0) avg = mstk / mren;
        newstuff.Add(new XElement("Summary", 
          new XAttribute("type","main"),
          new XAttribute("jobs_run", mren),
          new XAttribute("Elapsed_milliseconds", mstk),
          new XAttribute("avg", avg)
          ));
        avg = 0;
        if (pren > 0) avg = pstk / pren;
        newstuff.Add(new XElement("Summary",
          new XAttribute("type", "pool"),
          new XAttribute("jobs_run", pren),
          new XAttribute("Elapsed_milliseconds", pstk),
          new XAttribute("avg", avg)
          ));
        newstuff.Sort((x1, x2) => 
        { 
          var z1 = x1.AttributeVal("type");
            var z2 = x2.AttributeVal("type");
            var c = String.Compare(z1, z2);
            if (c == 0)
            {
              int co1 = Convert.ToInt32(x1.AttributeVal("Elapsed_milliseconds"));
              int co2 = Convert.ToInt32(x2.AttributeVal("Elapsed_milliseconds"));
              // Sorts descending by elapsed time within each type; the type-only Summary elements
              // have their own type values.
              return (co2 - co1);
            }
            else return c; 
        
        });
        XElement rslt = new XElement("Time_Hogs", 
          new XAttribute("WastedCalcs", AllPullProperties.WastedCalcs), 
          new XAttribute("SyncCalcs", AllPullProperties.SyncCalcs), 
          AllPullProperties.LagInfo(), 
          newstuff);
        return rslt.ToString();
      }
    }
    public static void AddBusy(String withaction)
    {
      lock (tracker)
      {
        // Each label counts once; duplicate adds and removes of absent labels neither change the
        // set nor signal a load change.
        if (!busywith.Add(withaction)) return;
      }
      // The load signal is raised outside the lock.
      TrackedJobLoad.Tracker.Doubt();
    }

    public static void DropBusy(String withaction)
    {
      lock (tracker)
      {
        if (!busywith.Remove(withaction)) return;
      }
      TrackedJobLoad.Tracker.Doubt();
    }
    
    private static HashSet<string> busywith = new HashSet<string>();
    public static Dictionary<Action, TrackedJob> tracker = new Dictionary<Action, TrackedJob>();
    // used to wrap various calls to allow normalized exception handling, performance analysis.
    // Stacking priorities: user-centric TP before background TP, inline (SoonAfter) before both.
    public enum Urgency { Undefined=-1, Lowest = 0, Background = 1, SoonAfter = 2, Inline=3, TestMainThread=4 };
    public Action wrapped;
    
    // see above for invention of "urgency"
    public const int LowPriority = 20;
    const int infinity = -1;
    public long waitsince;
    public class UrgencyQ
    {
      public Urgency urge;
      internal List<TrackedJob> q = new List<TrackedJob>();
      public UrgencyQ(Urgency c) { urge = c; }

      public void Add(TrackedJob j)
      {
        
        // Only the empty-to-nonempty transition schedules Look; a running chain keeps draining the
        // list, so scheduling on every Add would start extra concurrent drainers.
        var wasempty = q.Empty();
        q.Add(j);
        if (wasempty)
        {
          TrackedJob._SchedBG(Look, urge);
        }
      }
      public bool Kill(TrackedJob j) 
      { 
        return q.Remove(j); 
      }

      void Look()
      {
        TrackedJob tj=null;
        lock (TrackedJob.tracker)
        {
          if (q.Empty())
          {
             return;
          }
          tj = q.First();
          q.RemoveAt(0);
          tracker.Remove(tj.wrapped);
          // A job leaves tracker and enters running under one lock, so IsPendingOrRunning never
          // sees a gap while it moves between the two.
          TrackedJob.running[tj.wrapped] = tj;
          PreventStarvation(tj.waitsince);
        }
        var previous = SessionForThread;
        SessionForThread = tj.passed;
        try
        {
          tj.BeginTimer(false);
          CallWrap(tj.wrapped);
          tj.EndTimer();
        }
        finally
        {
          SessionForThread = previous;          
          EndRunning(tj);          
          // The queue always reschedules itself after each job, even when the job threw; Look
          // returns early on an empty queue, so this ends the chain, and Add starts a new one only
          // when the list goes from empty to one.
          TrackedJob._SchedBG(Look, urge);
        }
      }

      private void PreventStarvation(long reftime)
      {
        // let's say, only check if we're the background thread
        if (urge != Urgency.Background) return;
        // would complicate this to check all others just in case, must be something odd or flawed in our setup.
        // only interested in stemming starvation of heavier tasks below.

        UrgencyQ below = null;
        // Urgency values are consecutive integers, so urge - 1 is the next lower queue; for Lowest
        // there is no entry at -1 and the lookup fails.
        if (!queues.TryGetValue(urge - 1, out below)||below==null) return;
        var tj = below.q.FirstOrDefault();
        if (tj == null) return;
        // any job that has been waiting at least 30 times longer than its time-in-queue since being started - here is some prio starvation
        long now = DateTime.Now.Ticks;
        long dtime = now - reftime; // time of job run
        dtime *= 30; // to account for frequent need in slower q
        if ((now - tj.waitsince) < dtime) return;
        // A promoted job moves to the tail of this queue and its atprio changes, so a later
        // UnschedBackground kills it from the queue it now sits in.
        below.q.RemoveAt(0);
        tj.atprio = urge;
        q.Add(tj);
        return;
      }

    }
    public static Dictionary<Urgency, UrgencyQ> queues = (new[] { new UrgencyQ(Urgency.Lowest),new UrgencyQ(Urgency.Background), new UrgencyQ(Urgency.SoonAfter) }).ToDictionary(k=>k.urge);
    public static Action<Action> CallWrap = arg => arg();
    public static Func<Action, Urgency, Object> WhenScheduling 
      = (a, u) => impl.InitializeScheduling(a, u);

    public static Action<Exception> WhenException = null;
    public static Func<Object,Action,bool> WhenJoining = null;


    // this is used as an indicator field by EventTarget dispatching, so it won't get multiple translators if EventTargets is recreated
    public static ITrackedJobImpl impl = new NoTrackedJobImpl();

    public static Func<bool> IsInMainThread = () => impl.GeneralIsInMainThread();

    public static PriorityList<TrackedJob> pooljobs = new PriorityList<TrackedJob>(tj => tj.tprio);

    public static bool SchedAfter(Action f)
    {
      var j = new TrackedJob(f) { atprio = Urgency.SoonAfter, formainthread = true };
      return j.InsertJob();
    }
    public static int PendingJobs()
    {
      return PendingJobs(WhoCares);
    }

    private static bool WhoCares(TrackedJob j)
    {
      return true;
    }

    public static int PendingJobs(Func<TrackedJob, bool> filter)
    {
      lock (tracker)
      {
       return _ActiveJobCount(filter);
      }
    }

    public static void ClearExcessJobs() // called during shutdown
    {
      lock (tracker)
      {
        // Delayed jobs are left alone here; only ready and queued jobs are stopped.
        var i = tracker.Where(v => v.Value.mytimer == null).Select(j => j.Key).ToList(); // pulled for active processes
        foreach (var ii in i) StopJob(ii);
        var j = busywith.ToList();
        // DropBusy takes the same lock again, which works because Monitor locks are reentrant on
        // the same thread.
        foreach (var jj in j) DropBusy(jj);
        if (!running.Any()) return;
      }
      // code dropped as actions that understand and handle pool shutdown will do so and get out.
    }
    internal static int _ActiveJobCount(Func<TrackedJob, bool> filter)
    {
      int rv = busywith.Count();
      // Only non-delayed pending jobs count, plus running ones; the busywith count assigned above
      // is overwritten, so communication entries are left out.
      var ns = tracker.Values.Where(jb=> jb.mytimer == null ).Union(running.Values).Where(filter).ToList();
      rv = ns.Count;
      return rv;
    }
    // we want to let a job avoid being resubmitted if already pending
    public static bool IsPendingOrRunning(Action a)
    {
      lock (tracker)
      {
        return (tracker.ContainsKey(a) || running.ContainsKey(a));
      }
    }
    public static bool IsPending(Action a)
    {
      lock (tracker)
      {
        return tracker.ContainsKey(a);
      }
    }
    public static bool SchedBackground(Action f)
    {
      var j = new TrackedJob(f) { formainthread = true, atprio = Urgency.Background };
      return j.InsertJob();
    }
    public static bool SchedLowest(Action f)
    {
      var j = new TrackedJob(f) { formainthread = true, atprio = Urgency.Lowest };
      return j.InsertJob();
    }
    
    public static bool UnschedBackground(Action f)
    {
      TrackedJob j = null;
      lock (tracker)
      {
        if (!tracker.TryGetValue(f, out j))
          return false;
        tracker.Remove(f);
        UrgencyQ junk2 = null;
        if (queues.TryGetValue(j.atprio, out junk2))
          junk2.Kill(j);
      }
      if (j.mytimer != null)
        {
          // If the main-thread implementation does not recognise the timer, the timer is treated
          // as a thread-pool Timer and disposed after being set to never fire.
          if (!impl.StopMainThreadTimer(j.mytimer))
          { 
          System.Threading.Timer mytim = j.mytimer as System.Threading.Timer;
          if (mytim != null)
          {
            mytim.Change(infinity, infinity);
            mytim.Dispose();
          }
        }
      }
      TrackedJobLoad.Tracker.Doubt();
      return true;
    }

    public static void RunAsync(Action d)
    {
      RunAsync(d, 0);
    }

    public static void RunAsync(Action d, int prio)
    {
      var j = new TrackedJob(d) { formainthread = false, tprio = prio, atprio = Urgency.Undefined };
      j.InsertJob();
    }

    public static void DispatchDelayed(Action d, int milliseconds)
    {
      if (d == null) return;
      // Main-thread timers must be created on the main thread, so calls from other threads are
      // redirected through SchedAfter first.
      if (!IsInMainThread())
      {
        SchedAfter(() => DispatchDelayed(d, milliseconds));
        return;
      }
      var tim = impl.GetMainThreadTimer(milliseconds, false);
      var j = new TrackedJob(d) { atprio = Urgency.Undefined, formainthread = true, mytimer = tim, milliseconds = milliseconds };
      impl.SetMainThreadTimerAction(tim, j);
      if (j.InsertJob()) impl.StartMainThreadTimer(tim);
    }

    public static void RunDelayed(Action d, int milliseconds)
    {
      if (d == null) return;
      if (milliseconds <= 0)
      {
        RunAsync(d);
        return;
      }
      var j = new TrackedJob(d) { atprio = Urgency.Undefined, formainthread = false, tprio = 0, milliseconds = milliseconds };
      // The timer is created stopped and started only after InsertJob accepts the job, so a
      // duplicate never fires its own unregistered timer.
      var tim = new Timer(j.DoCallBack, null, infinity, infinity);
      j.mytimer = tim;
      if (!j.InsertJob()) return;
      tim.Change(milliseconds, infinity);
    }

    public static void StopJob(Action a)
    {
      UnschedBackground(a);
    }

    public static void StopTimer(Action a)
    {
      UnschedBackground(a);
    }

    public static void RunSTA(Action a, string nm)
    {
      if (a == null) return;
      var th = new Thread(STACore.Starter) { IsBackground = true };
      // Apartment state can only be set before Start; on failure the thread is never started, and
      // the failure is only logged.
      if (!th.TrySetApartmentState(ApartmentState.STA))
        ErrorManagement.WriteToLog("Unable to set up an STA thread: " + nm + "\r\n");
      else
        th.Start(new STACore { wrapped = a, usename = nm });
    }

    public static void BestCall(Action a)
    {
      if (a == null) return;
      var target = a.Target;
      if (target == null)
      {
        a();
        return;
      }
      // Delegates with targets are routed through the target's context-affine invoker when there
      // is one; otherwise they run inline on the caller's thread.
      var affine = EventTargets.TestContextAffine(target);
      if (affine != null) affine(a);
      else a();
    }
  
    // may need to remove tasks from system when users navigate away during long ops.  That obviously is a cruelty to the futures, but avoids occupying the page w/ nonsense.
    // returning a handle gets us some abstraction,allowing us to chose to suspend or turn off the handled job some useful time (pool threads, timers scheduled threads, )
    
    // first aim: minimal intervention into processing of the wrapped action, in order to observe it


    // the idea here is to call .Change on existing job, not to schedule a new one.
    // though if nothing there, then it is new.
    // callbacks may find busy wait for the update, so require them to be clever about it, if you use this.
    private Repository passed = SessionForThread;
    public object mytimer { get; private set; }
    int milliseconds = 0;
    public bool formainthread = true;

    public TrackedJob(Action n)
    {
      wrapped = n;
      waitsince = DateTime.Now.Ticks;
    }

    // changing because this is now effectively reentrant, eg, dispatcherframe
    public Urgency atprio = Urgency.Undefined;
    public int tprio = 0;
    private Stopwatch stopwatch = null;
    
    public override string ToString()
    {
      var rv = String.Empty;
      if (formainthread) rv = "Main," + atprio + ",";
      else rv = "Pool," + tprio + ",";
      if (mytimer != null) rv += "delayed,";
      rv += wrapped.Method.ToString();
      if (wrapped.Target != null) 
      {
        var s = wrapped.Target.ToString();
        if (s.Length > 200) s = s.Substring(0, 200) + "...";
        rv = rv + ";" +s;
      }
      return rv;
    }

    static Stopwatch sharedwatch = new Stopwatch();
    /// <summary>
    /// Queue jobs on the main thread share one stopwatch, and pool jobs get their own because
    /// several can run at once; EndTimer chooses by whether stopwatch is set.
    /// </summary>
    private void BeginTimer(bool isolated)
    {
      Stopwatch use = null; 
      if (isolated)
      {
        if (stopwatch == null) stopwatch = new Stopwatch();
        use = stopwatch;
      }
      else
      {
        stopwatch = null;
        use = sharedwatch;
      }
      use.Reset();
      use.Start();
    }
    public static List<XElement> hogs = new List<XElement>();
    public static int mainjobsrun = 0;
    public static int pooljobsrun = 0;
    public static long totalmaintick = 0;
    public static long totalpooltick = 0;
    private void EndTimer()
    {
      Stopwatch use = stopwatch ?? sharedwatch;
      use.Stop();
      long ms = use.ElapsedMilliseconds;
      long ticks = use.ElapsedTicks;
      XElement desc = null;
      // Only jobs longer than 100 ms are recorded as hogs; every job counts toward the totals.
      if (ms > 100)
      {
          desc = Describe(wrapped.Method, new[] { this });
          desc.SetAttributeValue("Elapsed_milliseconds",ms);
      }
      lock (hogs)
      {
        if (desc != null) hogs.Add(desc);
        if (formainthread)
        {
          mainjobsrun++;
          totalmaintick += ticks;
        }
          else
        {
          pooljobsrun++;
          totalpooltick += ticks;
        }
      }
    }
      
    // Summary:
    //     Executes a specified delegate on the specified thread pool thread. because this is only meant
    // to be run from ManagedPool methods, it is enough to trap and detour exceptions back to the allocating thread.
    // does the wrapping and  saving and retrieving for the running job as a delegate

    internal void DoCallBack(object i)
    {
      Do();
    }

    private static void EndRunning(TrackedJob tj)
    {
      if (tj == null) return;
      var f = tj.wrapped;
      if (f == null) return;
      lock (tracker)
      {
        if (!running.Remove(f)) return;
      }
      TrackedJobLoad.Tracker.Doubt();
      return;
    }

    /// <summary>
    /// The the invocation and noticing that the TrackedJob is to be enqueued to carry out its Invoke target.
    /// carrying it out 
    /// </summary>
    // removing pooltimer argument because it is no longer *a* pool timer; pool timers leave trail at scheduling time.
    internal static Dictionary<Action, TrackedJob> running = new Dictionary<Action, TrackedJob>();
    public void Do()
    {
      Exception e;
      Repository old;
      lock (tracker)
      {
        TrackedJob jj = null;
        if (!tracker.TryGetValue(wrapped, out jj))
          return;
        // Do runs only for the job object registered for this action; a stale timer or pool
        // callback for a replaced or removed job finds no entry, or a different one, and does
        // nothing.
        if (jj != this) return; // tbe mismatch of TrackedJob to its wrapped method is impossible, because this is only called from the pool given a trackedjob.
        running[wrapped] = this;
      }
      e = null;
      old = SessionForThread;
      try
      {
        
        // Unscheduling first removes the tracker entry and disposes a one-shot timer, so the job
        // no longer counts as pending while it runs, only as running.
        UnschedBackground(wrapped);

        SessionForThread = passed;
        BeginTimer(true);
        CallWrap(wrapped);
        EndTimer();
      }
      catch (Exception ee)
      {
        // Main-thread exceptions propagate to the dispatcher; pool exceptions are held and passed
        // to WhenException after cleanup, so EndRunning always runs first.
        if (formainthread) throw;
        e = ee;
      }
      finally
      {
        SessionForThread = old;        
        // Both Do and UrgencyQ.Look end with EndRunning; without it the action stays in running
        // and IsPendingOrRunning keeps refusing resubmission.
        EndRunning(this); // called within every endpoint, here and in the queue.     
        if ((e != null)&&(WhenException!=null)) WhenException(e);
      }
    }
    

   /// <summary>
   /// from AsyncOps.
   /// </summary>
   /// <param name="f"></param>
  public static void InMainThread(Action f)
  {
    if (IsInMainThread())
    {
      f?.Invoke();
    }
    else
      _SchedBG(f,Urgency.Inline);
  }

   public static T GetInMainThread<T>(Func<T> f)
   {
     return impl.GetInMainThread<T>(f);
   }

    

    public static bool CanDispatch
    {
      get
      {
       return impl.CanDispatch;
      }
    }
    // this is the mainline function to execute previously submitted tracked jobs

    
    // load is measured on 0-100 scale. -- maybe 0 - 10xx ... just load/cores with duration adjustment.
    // context1:  user event responsiveness.  As far as I measure it (in foot pedal usage, not a Windows standard test),
    // foot pedal scrolling once per second (all I can reliably do)
    // probably will be less by half w/ touch recognition.

    // context2: (heavy load) background jobs *don't* launch, and time to complete jobs is not diminished by more than 25%

    // anything sensible, except the default XB1 config of pool size 4 for 8 cores in the current WinXB1 build

    public static int compute_loadfactor()
    {
      int rv = PendingJobs();
      if (rv <= 0) rv = 0;
      else
      {
        // Logarithmic scale: 1 pending job gives 1, 10 give 26, 100 give 51, and 10000 give 101,
        // capped to 100. Zero pending gives 0.
        rv = 1 + Convert.ToInt32(Math.Round(Math.Log10(rv) * 25));
        if (rv > 100) rv = 100;
      }
      return rv;
    }

    // faster makes more responsive, but consumes more processor doing what it does...
    
    private static void EatPoolJobs(object unused)
    {

      ThreadGather.Detect();
      TrackedJob tj;
      bool stillmore;
      lock (tracker)
      {
        // Next pulls the entry chosen by tprio, the key given to pooljobs.
        tj = TrackedJob.pooljobs.Next();
        if (tj == null) return;
        stillmore = !pooljobs.Empty();
      }
      // and, okay, we're in.
      if (stillmore)
        System.Threading.ThreadPool.QueueUserWorkItem(EatPoolJobs);
      tj.Do();
    }
   
    public bool InsertJob()
    {
      if (this == null) return false;
      var f = wrapped;
      if (f == null) return false; // can there be a passed NULL action?
      TrackedJob j = null;
      lock (tracker)
      {
        // The action delegate is the identity of a job, so resubmitting the same action never
        // queues a second copy; it can only adjust the existing one, and the call returns false.
        if (tracker.TryGetValue(f, out j)) // we don't handle complex cases where the same target method is combined with heterogeneous priorities - that's a bit complicated internally
        {
          // A job cannot switch between main thread and pool while pending; such a request is
          // refused.
          if (j.formainthread != formainthread)
          {
            return false;
          }

          // if these are timers use the pool timer extant as a timer, even if we need it to act as a job queued in the priority lists.
          if ((j.mytimer != null) || (this.mytimer != null))
          {
            // occupying the processor out of turn...

            if (j.formainthread)
            {
              // For main-thread timers the new request's timer information is handed to the
              // existing timer, and the existing job stays in place.
              impl.TransferMainThreadTimerInfo(this.mytimer, j.mytimer);
              return false;
            }
            else
            {
              Timer jtim = j.mytimer as Timer;
              Timer mytim = this.mytimer as Timer;
              if (jtim == null || mytim == null) return false;
              // For pool timers the existing timer is restarted with the new delay, so repeated
              // calls push the run time back.
              jtim.Change(milliseconds, infinity);
              return false;
            }
          }

          // use the priority of the found job.
          if (j.atprio < this.atprio) // main thread jobs
          {
            UrgencyQ kill = null;
            if (queues.TryGetValue(j.atprio, out kill) && kill != null) kill.Kill(j);
            j.atprio = this.atprio;
            if (queues.TryGetValue(j.atprio, out kill) && kill != null) kill.Add(j);
          }
          else
          if ((!j.formainthread) && (j.tprio > this.tprio))
          {
            // these only have prio against pool things
            {
              pooljobs.Remove(j);
              j.tprio = this.tprio;
              pooljobs.Add(j);

            }
          }
          return false;
        }
        
        j = this; // adding as a structure - for now the exact same one...
        tracker.Add(f, j);
        if (!j.formainthread)
        {
          // is this really a pool job ... for run now?
          if (!(j.milliseconds > 0))
          {
            var wereempty = pooljobs.Empty();
            pooljobs.Add(j);
            // now make sure a thread is guaranteed to wake up and execute it.
            if (wereempty)
            {
              System.Threading.ThreadPool.QueueUserWorkItem(EatPoolJobs);
            }
          }
        }
        else
        {
          UrgencyQ urgq = null;
          if (queues.TryGetValue(j.atprio, out urgq)) urgq.Add(j);
        }
        
      }
      TrackedJobLoad.Tracker.Doubt();
      return true;
    }
    

    /// <summary>
    /// Every queue drain and Inline call passes through here, so WhenScheduling must be set before
    /// any main-thread job is submitted.
    /// </summary>
    public static object _SchedBG(Action n, Urgency urge)
    {
      if (WhenScheduling == null)
      {
        throw new Exception("TrackedJob.WhenScheduling handler has not been defined.\r\nNOTE: Expressions Blend projects need references to DataContext to be uncommented.\r\nAVOID  d:DataContext=...");
      }
      return WhenScheduling(n, urge);

    }

    public static bool SupportsScheduling
    {
      get
      {
        return impl.SupportsScheduling || WhenScheduling!=null;
      }
    }

    public static bool TrackedJobInit()
    {
      return  impl.Init();
    }

    public class STACore
    {


      public string usename = null;
      public Action wrapped = null;
      public void Do()
      {
        var th = Thread.CurrentThread;
        if ((th.Name==null) && !string.IsNullOrEmpty(usename))
          th.Name = usename;
        ThreadGather.Detect(th);
        try
        {
          wrapped();
        }
        catch (Exception e)
        {
          ErrorManagement.WriteToLog("Error executing STA job " + usename + "\r\n");
          ErrorManagement.ReportException(e);
        }
      }

      public static void Starter(object obj)
      {
        var jobpacket = obj as STACore;
        if (jobpacket == null) return;
        // use obj as an STAPacket to get specified.
        jobpacket.Do();
        

      }

    }
  }


}

/*
 * Caches folder records by numeric id and by GUID, and fetches the ones it lacks from the server
 * in batches. Find returns cached entries, and when a caller is tracking dirtiness or forces it,
 * it inserts placeholder entries and queues their keys through Nagle. SendReq drains that queue
 * into one GetFolderInfo request. ArrivalProcessor.OnData merges the reply through Update, and
 * folder change messages from the pub/sub channels also flow into Update. Both dictionaries are
 * guarded by locking the cache instance, and the pending queue is guarded by its own lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using CT;
using CT.Net;

namespace BankBoxPortal
{
  ////// FOLDER CACHE
  public class FolderCache
  {
    /// <summary>
    /// Zero and negative ids are treated as absent and filtered out wherever ids are collected.
    /// </summary>
    public static bool Positive(long i) { return i > 0; }
    public List<FI> Find(IMarkDirty m,
                         List<long> ids = null, List<Guid> uuids = null, bool jumpTheLine = false)
    {
      //// Put together a list of identifiers/tokens to work with.
      var found = new List<FI>();
      var toid  = new List<long>();
      if (ids   != null)   toid = ids  .Distinct().Where(FolderCache.Positive).ToList();
      var tog   = new List<Guid>();
      if (uuids != null) { tog  =uuids .Distinct().ToList(); tog.Remove(Guid.Empty); }

      // After dropping duplicates, non-positive ids and Guid.Empty, nothing may be left, so an
      // empty list is returned without taking the lock.
      if (!toid.Any() && !tog.Any()) return found;

      //// Fetch and launder our data structure, so we can modify it without
      //// worrying about multi-threaded races.
      List<object> about = new List<object>();
      lock (this)
      {
        FI f;
        foreach (var i in toid)
        {
          if (instorage.TryGetValue(i, out f)) found.Add(f);
          else if (m != null || jumpTheLine)
          {
            // A placeholder is stored at once, so a second Find for the same id before the reply
            // arrives reuses this entry instead of queuing another fetch.
            found.Add(f = instorage[i] = new FI(true, true){ IdSync = i});
            about.Add(i);
          }
        }
        foreach (var gr in tog)
        {
          if (      byguid.TryGetValue(gr, out f)) found.Add(f);
          else if (m != null || jumpTheLine)
          {
            found.Add(f = byguid[gr] = new FI(true, false) { UUIDAbs = gr });
            about.Add(gr);
          }
        }
      }
      // An entry reached by both an id and a GUID appears once in the result.
      found = found.Distinct().ToList();
      // Without a tracker and without jumpTheLine, this is a pure lookup: missing keys are simply
      // absent from the result and nothing is fetched.
      if ((m == null && !jumpTheLine) || !found.Any()) { return found; }

      //// We have to get these folders.
      if (m != null)
        if (found.Count(t => !t.pullf_referenceStable.Get(m)) > 0)
          m.Indeterminate = true;

      // The about list can be empty when everything was already cached; Nagle then returns at
      // once.
      Nagle(about, jumpTheLine);
      return found;
    }
    public FI Find(IMarkDirty m, Guid g)
    {
      return Find(m, null, new List<Guid>(new Guid[] { g })).FirstOrDefault();
    }
    public FI Find(IMarkDirty m, long id)
    {
      return Find(m, new List<long>(new long[] { id })).FirstOrDefault();
    }    
    Dictionary<long, FI>    instorage = new Dictionary<long, FI>();
    Dictionary<Guid, FI>    byguid = new Dictionary<Guid, FI>();

    /// <summary>
    /// Pending GUIDs and longs share one queue; its emptiness tells Nagle whether a delayed send is
    /// already scheduled.
    /// </summary>
    List<object> idstogo = new List<object>();

    void Nagle(List<object> o, bool forcenow = false)
    { /// Gather a set of IDs and GUIDs to get,
      /// and trigger the fetch if necessary.
      if (o == null || !o.Any()) return;
      var todoguid = o.OfType<Guid>().Distinct().ToList();
      todoguid.Remove(Guid.Empty);
      var todoid = o.OfType<long>().Distinct().Where(FolderCache.Positive).ToList();
      if (!todoguid.Any() && !todoid.Any()) return;
      var emptied = false;

      lock (idstogo)
      {
        // Only the caller that finds the queue empty schedules SendReq, so keys added within the
        // 300 delay ride in the same request.
        emptied = !idstogo.Any();
        if (todoguid != null)
          foreach (var id in todoguid)  idstogo.Add(id);
        if (todoid != null)
          foreach (var id in todoid) idstogo.Add(id);
      }
      // forcenow sends at once, taking along whatever is already pending.
      if    (forcenow) SendReq();
      else if (emptied)
        CT.TrackedJob.RunDelayed(SendReq, 300);
    }

    IPubSub ips = null;
    void SetupPubSub()
    {
      if (ips != null) return;
      // The same method is passed as the handle's callbacks; because ips stays null when the
      // lookup fails, a later call retries the subscription.
      var h = new Handle(SetupPubSub, SetupPubSub){ FastChanged = SetupPubSub };
      ips = CT.Repository.InProcess.Get<IPubSub>(h, "IPubSub");
      if (ips == null) return;
      ips.Subscribe<folderjson>("folder#new", FolderStatusChange);
      ips.Subscribe<folderjson>("folder#statuschange", FolderStatusChange);
    }
    void FolderStatusChange(folderjson j, string channel, long id)
    {
      if (j == null) return;
      FI th = new FI(true, false);
      if (!j.TransferTo(th)) return;
      // A message that fails validation in TransferTo, or arrives when jobs can't be dispatched,
      // is dropped.
      if (!CT.TrackedJob.CanDispatch) return;
      Update(new FI[]{th});
    }

    /// <summary>
    /// When signal is given, changed entries are only collected in it and the caller must Fire
    /// them; otherwise they are fired here.
    /// </summary>
    void Update(IEnumerable<FI> todo, HashSet<FI> signal = null)
    {
      var hs = signal ?? new HashSet<FI>();
      var ns = new HashSet<FI>();
      lock (this)
      {
        FI target, otherold;
        foreach (var td in todo)
        {
          var u = td.UUIDAbs;
          var id = td.IdSync;
          // An existing object is always kept and updated in place, so references already handed
          // out stay valid.
          if (instorage.TryGetValue(id, out target))
          { td.Transfer(target); hs.Add(target);
            if (byguid.TryGetValue(u, out otherold))
              ns.Add(otherold);
            // If the GUID pointed at a different object, that entry is marked reference-stable and
            // the GUID is moved to the id's object.
            byguid[u] = target;
          }
          else if (byguid.TryGetValue(u, out target))
          { td.Transfer(target); hs.Add(target); ns.Add(target);
            instorage[id] = target;
          }
          else instorage[id] = byguid[u] = td;
        }
        foreach (var t in ns) t.pullf_referenceStable.Set(true);
        if (signal == null) Fire(hs);
      }
    }
    static void Fire(HashSet<FI> signal)
    {
      if (signal == null) return;
      foreach (var t in signal) {
        // Each signalled entry gets exactly one call: its indeterminate flag is cleared if set,
        // otherwise FakeSet is called.
        if (t.pullf_indeterminate.Look) t.pullf_indeterminate.Set(false);
        else                            t.pullf_indeterminate.FakeSet();
      }
    }
    public class folderjson
    {
      public Guid   uuid { get; set; }
      public int    appid { get; set; }
      public int    checkedOutBy { get; set; }
      public string checkedOutBySession { get; set; }
      public int    customer { get; set; }
      public int    provider { get; set; }
      public string AppLocation { get; set; }
      public DateTime createdon { get; set; }
      public DateTime? lastmodified{ get; set; }
      public string name { get; set; }
      public DateTime? nextaction { get; set; }
      public string status { get; set; }
      public string target { get; set; }
      public string deleteflag { get; set; }
      public bool folderviable{ get; set; }
      public bool seed { get; set; }
      public bool shared { get; set; }
      public int    contentLength { get; set; }
      /// <summary>
      /// Returns false without copying when uuid is empty or appid is not positive, so a bad
      /// message never creates a cache key.
      /// </summary>
      internal bool TransferTo(FI a)
      {
        if (a         == null) return false;
        if (uuid      == Guid.Empty) return false;
        if (appid     <= 0)    return false;
        a.UUIDAbs                = uuid;
        a.IdSync                 = appid;
        a.target                 = target;
        a.CheckedOutByAbs        = checkedOutBy;
        a.CheckedOutBySessionAbs = checkedOutBySession;
        a.CreatedAbs             = createdon;
        a.NextActionAbs          = nextaction;
        a.Seed                   = seed;
        a.FolderViableAbs        = folderviable;
        a.CreatorSync            = customer;
        a.CompanySync            = provider;
        a.Length                 = contentLength;
        a.Status                 = status;
        // A missing lastmodified becomes DateTime.MinValue.
        a.Accessed               = lastmodified.GetValueOrDefault();
        a.FolderName             = name;
        a.pullf_indeterminate.Set(false);
        a.pullf_referenceStable.Set(true);
        return true;
      }
    }

    void SendReq()
    { /// Fetch the set of things one would like information about from the server.
      List<object> togo = null;
      // The queue is copied and cleared under its lock, so keys queued after this point start a
      // new batch.
      lock(idstogo) { togo = idstogo.ToList(); idstogo.Clear();  }
      if (!togo.Any()) return;

      SetupPubSub();

      var ap = new ArrivalProcessor(this, togo);
      WebManager wm = new WebManager("Looking up folder info");
      wm.Url = CT.Values.AgentTLSServiceAspx;
      wm.SetParam("method", "GetFolderInfo");
      // Keys are space-separated, with GUIDs in "N" format (32 hex digits, no hyphens); for
      // example id 5 plus one GUID gives "folderids=5 " followed by those digits.
      wm.AppendData("folderids=" + string.Join(" ", togo.Select(o => o is Guid ? ((Guid)o).ToString("N") : o.ToString())));
      wm.OnError = ap.OnError;
      wm.FetchXml(ap.OnData);
    }
    public class ArrivalProcessor
    {      
      FolderCache    Target;      
      List<object>   About;
      public ArrivalProcessor(FolderCache target, List<object> about)
      { Target = target; About = about; }
      public void OnError(Exception ex)
      {
        var g = About.OfType<Guid>().ToList();
        var i = About.OfType<long>().ToList();
        // On a transport failure, every requested key gets the exception message as its error.
        _InformError(g, i, ex.Message);
      }
      void _InformError(List<Guid> badg, List<long> badi, string s, HashSet<FI> waitnotify = null)
      {
        var ws = waitnotify ?? new HashSet<FI>();
        lock (Target)
        {          
          FI target;
          foreach (var gc in badg)
          {
            // Keys no longer in the cache are skipped.
            if (!Target.byguid.TryGetValue(gc, out   target)) continue;
            target.Error = s; ws.Add(target);
          }
          foreach (var bi in badi)
          {
            if (!Target.instorage.TryGetValue(bi, out target)) continue;
            target.Error = s; ws.Add(target);
          }
        }
        if (waitnotify == null)
          foreach (var w in ws) w.pullf_indeterminate.Set(false);
      }

      public static bool NotNull<T>(T i) where T : class { return i != null; }
      public void OnData(XElement x)
      {
        var fldseen = x.DescendantsAndSelf("folder").Select(FI.From).Where(NotNull).ToList();
        // When the reply holds several folder elements with the same id, the last one wins for the
        // missing-key check, but Update still receives every parsed element.
        var fldsbyid = fldseen.GroupBy(j => j.IdSync)
                              .ToDictionary(gb => gb.Key, gb => gb.Last());
        var fldsbyg = fldsbyid.Values.ToDictionary(fi => fi.UUIDAbs);
        
        var missnguid = About.OfType<Guid>().Where(c => !fldsbyg.ContainsKey(c)).ToList();
        var missnids  = About.OfType<long>().Where(c => !fldsbyid.ContainsKey(c)).ToList();

        HashSet<FI> toexpend = new HashSet<FI>();

        // Requested keys absent from the reply are marked "Folder not found"; the errors and the
        // updates share one set, so each affected entry is fired once at the end.
        _InformError(missnguid, missnids, "Folder not found", toexpend);
        Target.Update(fldseen, toexpend);
        Fire(toexpend);
      }    
    }
  }
}

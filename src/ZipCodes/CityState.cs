/*
 * Resolves zip codes to city, county and state by batching lookups into one web call and caching
 * the results in the static KnownZips dictionary. FindZip answers from the cache, or adds a
 * pending entry holding the caller's callback and queues it in bunched, where SendBunch picks it
 * up about 300 ms later. OnGotReply parses the XML reply and fills each pending entry, while
 * FailAll marks the whole batch as failed; both clear pending and then fire the waiting callbacks
 * once. Zip is the built-in entry point: it either returns at once after registering a callback,
 * or blocks for up to ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DoScript;
using CommonExtensions;
using CT;
using CT.Net;

namespace ZipCodes {
  /// <summary>
  /// One lookup result, where message carries error text; each upper-case property and its
  /// mixed-case twin return the same field.
  /// </summary>
  public class CityCountyState {
    public string CITY { get { return city; } }
    public string City { get { return city; } }
    public string STATE { get { return state; } }
    public string State { get { return state; } }
    public string COUNTY_NAME { get { return county; } }
    public string County { get { return county; } }

    public string MESSAGE { get { return message; } }
    public string Error { get { return message; } }
    public string ALTCITY { get { return altcity; } }
    public string AlternateCity { get { return altcity; } }

    public override string ToString() {
      // Null fields concatenate as empty, so Springfield, IL, Sangamon with no alternate city and
      // no message gives "Springfield,IL,Sangamon;/".
      return string.Empty + city + "," + state + "," + county + ";" + altcity + "/" + message;
    }
    internal string city;
    internal string county;
    internal string state;
    internal string message;
    internal string altcity;
  }

  /// <summary>
  /// A cache entry: a non-null pending means a lookup is in flight, and once it completes either
  /// citycountystate or Error is set.
  /// </summary>
  public class ZipInfo {
    
    public override string ToString() {
      string s = "ZIP " + zip;
      if (pending != null) s += ",pending";
      if (citycountystate != null) {
        foreach (CityCountyState ccs in citycountystate) s += "{" + ccs + "}\r\n";
      }
      if (Error != null) s += Error;
      return s;
    }
    public int zip = 0;
    public CityCountyState[] citycountystate = null;
    /// <summary>
    /// Set to null just before its callbacks fire, which is how FindZip and OnGotReply tell that an
    /// entry is finished.
    /// </summary>
    public OneShotEvent pending = null;
    public string Error = null;
  }
  [Extension]
  public class ZipStore : Dictionary<int, ZipInfo> {
    static public CityCountyState FindZip(Action whenready, int zip) { return FindZip(whenready, zip, 0); }
    /// <summary>
    /// Returns null while a lookup is pending, or for an unknown zip with a null callback.
    /// OnGotReply stores one result per zip, so any position above 0 yields the "No alternative"
    /// message.
    /// </summary>
    static public CityCountyState FindZip(Action whenready, int zip, uint position) {
      if (zip<1 || zip>99999) return new CityCountyState { message = "zip code " + zip + " is out of range" };
      ZipInfo info = null;
      lock (KnownZips) {
        ZipInfo hit = null;
        if (KnownZips.TryGetValue(zip, out hit)) {
          if (hit.pending != null) {
            if (whenready != null) hit.pending.Add(whenready);
            return null;
          }
          if (hit.Error != null) return new CityCountyState { message = hit.Error };
          if (hit.citycountystate == null) return null; // cannot happen
          if (hit.citycountystate.Length <= position) return new CityCountyState { message = "No alternative for position " + position + " exists" };
          return hit.citycountystate[position];
        }
        if (whenready == null) return null; // nothing to do
        info = new ZipInfo { zip = zip, pending = new OneShotEvent() };
        info.pending.Add(whenready);
        KnownZips[zip] = info;
        // Only the request that finds the batch empty schedules SendBunch; later requests just
        // join the list before it runs.
        if (!bunched.Any()) {
          TrackedJob.RunDelayed(SendBunch, 300); // wait that long for a bunch of requests to flow in
        }
        bunched.Add(info);
      }
      return null;
    }

    static void SendBunch() {
      List<ZipInfo> tobunch = null;
      lock (KnownZips) {
        // The copy and clear happen under the lock, so requests arriving during the web call start
        // a new batch.
        tobunch = bunched.ToList();
        bunched.Clear();
      }
      if (!tobunch.Any()) return;
      WebManager dm = null;
      dm = new WebManager("Looking up zip codes") {
        RetryCount = 1,
        AskUserToRetry = ErrorManagement.AbortRetryIgnore,
        Url = CT.Values.PublicWebCall("zip.aspx"),
        OnError = ex=>FailAll(ex, tobunch)
      };
      dm.SetParam("method", "ZipLookups");
      // For example, zips 10001 and 90210 are sent as "10001,90210".
      dm.SetParam("codes", string.Join(",", tobunch.Select(j => j.zip.ToString()).ToArray()));
      dm.Fetch(s => OnGotReply(s, tobunch));
    }
    public static string LastError = null;
    /// <summary>
    /// Capitalizes the first letter or digit of each run and lowercases the rest, since any other
    /// character restarts a run: "NEW YORK" becomes "New York", "O'NEILL" becomes "O'Neill".
    /// </summary>
    static public string NormalizeCase(string s) {
      if (s == null) return s;
      StringBuilder sb = new StringBuilder();
      var up = true;
      foreach (char c in s) {
        if (char.IsLetterOrDigit(c)) {
          if (up) {
            up = false;
            sb.Append(char.ToUpper(c));
          } else sb.Append(char.ToLower(c));
        } else {
          up = true;
          sb.Append(c);
        }
      }
      return sb.ToString();
    }
    /// <summary>
    /// Error is set and pending cleared before the combined event fires, so a callback that calls
    /// FindZip gets the error message instead of null.
    /// </summary>
    static public void FailAll(Exception ex, List<ZipInfo> tobunch) {
      OneShotEvent alldone = new OneShotEvent();
      string msg = LastError = ex.Message;
      foreach (var info in tobunch) {
        info.Error = msg;
        alldone.Add(info.pending);
        info.pending = null;
      }
      alldone.Fire();
      ErrorManagement.WriteToLog("Zip code lookup(s) failed");
      ErrorManagement.ReportException(ex);
    }
    static public void OnGotReply(string s, List<ZipInfo> tobunch) {
      XElement xml = null;
      try { xml = XElement.Parse(s); }
      catch (Exception ex) { FailAll(ex, tobunch); return; }
      // DescendantsAndSelf matches both a root that is itself a zip element and zip elements
      // nested below the root.
      List<XElement> zips = xml.DescendantsAndSelf("zip").ToList();
      List<CityCountyState> all = new List<CityCountyState>();
      OneShotEvent allnotified = new OneShotEvent();
      foreach (XElement zip in zips) {
        int code = zip.Attributes("code").Select(z => { int n; return int.TryParse(z.Value, out n) ? n : 0; }).FirstOrDefault();
        // A missing or malformed code attribute yields 0 and is skipped, as is any code outside 1..99999.
        if (code<1 || code>99999) continue;
        string state = zip.Attributes("State").Select(z => z.Value).FirstOrDefault();
        string city = "?", altcity="", county = "?", message = zip.Attributes("error").Select(z => z.Value).FirstOrDefault();
        // Without a State, city and county stay "?" and altcity stays empty, but any error
        // attribute is still kept as the message.
        if (string.IsNullOrEmpty(state)) {
          state = "?";
          if (!string.IsNullOrEmpty(message)) ErrorManagement.WriteToLog("ERROR in lookup of zip code " + code + ": State missing or blank: " + message + "\r\n");
        } else {
          city = zip.Attributes("City").Select(z => z.Value).FirstOrDefault();
          city = NormalizeCase(city);
          county = zip.Attributes("County").Select(z => z.Value).FirstOrDefault();
          county = NormalizeCase(county);
          altcity = zip.Attributes("AlternateCity").Select(z => z.Value).FirstOrDefault();
          altcity = NormalizeCase(altcity);
        }
        CityCountyState ccs = new CityCountyState() { city = city, state = state, county = county, message = message, altcity = altcity };
        lock (KnownZips) {
          ZipInfo info = null;
          // Codes that were never requested, or are already resolved, are skipped, so if a zip
          // appears twice in the reply the first answer is kept.
          if (!KnownZips.TryGetValue(code, out info)) continue;
          if (info.pending == null) continue;
          if (ccs==null) info.citycountystate = null;
          else info.citycountystate = new CityCountyState[] { ccs };
          allnotified.Add(info.pending);
          info.pending = null;
        } // lock KnownZips
        if (ccs != null) all.Add(ccs);
      }
      // Each batched zip the reply did not cover gets an error, so its callers are notified
      // instead of waiting forever.
      lock (KnownZips) {
        foreach (ZipInfo info in tobunch) {
          if (info.pending == null) continue;
          info.Error = "No data returned for zip code " + info.zip;
          allnotified.Add(info.pending);
          info.pending = null;
        }
      }
      // Callbacks fire after the locks are released.
      allnotified.Fire();
      // Only results with a real state, and a city that is neither "?" nor empty, are passed to
      // Geo.GeoInfo.AddCity.
      foreach (CityCountyState ccs in all) {
        if (ccs != null && GoodCityState(ccs.state)) {
          if (GoodCityState(ccs.city))
            Geo.GeoInfo.AddCity(ccs.state, ccs.city);
          if (GoodCityState(ccs.altcity))
            Geo.GeoInfo.AddCity(ccs.state, ccs.altcity);
        }
      }
    }
    static bool GoodCityState(string s) {
      if (s == null) return false;
      if (s.Length == 0 || s == "?") return false;
      return true;
    }
    static public ZipStore KnownZips = new ZipStore();
    static List<ZipInfo> bunched = new List<ZipInfo>();
    [BuiltIn]
    [BuiltIn(UseName = "ZipLookup")]
    static public object Zip(object env, params object[] actuals) {
      if (actuals.Length < 1) return new CityCountyState { message = "No zip code given" };
      decimal d = Policy.Cast.ToDecimal(actuals[0]);
      d = d.RoundWhole();
      if (d<1 || d>99999) return new CityCountyState { message = "Zip code is out of range" };
      int z = Convert.ToInt32(d);
      Action ready = null;
      IDoEnvironment dm = env as IDoEnvironment;
      if (dm != null) {
        if (dm.FullHandle != null) {
          ready = dm.FullHandle.Ready ?? dm.FullHandle.Changed ?? dm.FullHandle.FastChanged;
        }
      }
      CityCountyState ccs = null;
      string msg = "Zipcode lookup in progress.";
      if (ready != null) {
        // Launch lookup, if appropriate
        ccs = FindZip(ready, z);
      } else {
        // Blocking path: it waits up to ten seconds for TrySet, then reads the cache again with a
        // null callback, which never starts a new lookup.
        using (SafeEventWait done = new SafeEventWait()) {
          ccs = FindZip(done.TrySet, z);
          if (ccs != null) return ccs;
          if (!done.WaitOne(TimeSpan.FromSeconds(10.0))) msg = "Zipcode lookup timed out.";
          ccs = ZipStore.FindZip(null, z);
          // A null result here means the entry is still pending or was never stored.
          if (ccs == null) msg = "Lookup returned incomplete data.";
        }
      }
      if (ccs == null) return new CityCountyState { message = msg };
      return ccs;
    }
  }

}

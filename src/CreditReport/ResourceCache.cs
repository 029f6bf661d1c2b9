using System;
using System.Collections.Generic;

using CT;
using CT.Net;

namespace CreditReport {
  /// <summary>
  /// Process-wide cache keyed by URI; all access to the dictionary is under a lock on it.
  /// </summary>
  public class ResourceCache {
    public static Dictionary<string, object> cache = new Dictionary<string, object>();

    /// <summary>
    /// Call this to put something in a place and return whatever it is that's there (or not).
    /// If whatever's there isn't in yet, this initiates a fetch if the cache has no opinion (returns null as a signal)
    /// Or returns the cache's value if it's in and complete
    /// </summary>
    public static object Get(string uri, Action retry) {
      // A cached entry is either a OneShotEvent while the fetch is pending, or the stored result
      // once done. Null means "not ready; the retry callback will be called".
      if (string.IsNullOrEmpty(uri)) return null;
      object dat = null;
      lock (cache) {
        if (!cache.TryGetValue(uri,out dat)) {
          var evt = new OneShotEvent();
          dat = evt;
          evt.Add(retry);
          cache[uri] = evt;
        } else {
          // A stored null result is reported as an empty string so callers can tell it from
          // "pending".
          if (dat == null)                   return string.Empty;
          if (dat is string)                 return dat as string;
          if (dat is OneShotEvent) {
            (dat as OneShotEvent).Add(retry);
                                            return null;
          }  
          return dat;
        }
      }
      // The fetch starts outside the lock, and only for the first caller of a URI.
      var wm = new WebManager("Looking up " + uri) { Url = uri };
      wm.OnError = ex => Store(uri, ex);
      wm.Fetch(res => Store(uri, res));
      return null;
    }

    /// <summary>
    /// Stores only over a pending event, so a second result for the same URI is dropped. Errors are
    /// stored as the exception object.
    /// </summary>
    static void Store(string uri,object dat) {
      OneShotEvent osev = null;
      lock (cache) {
        object datwas = null;
        if (!cache.TryGetValue(uri, out datwas)) return;
        if (datwas == null || !(datwas is OneShotEvent)) return;
        osev = datwas as OneShotEvent;
        cache[uri] = dat;
      }
      // Waiters are notified outside the lock, so their retry callbacks can call Get again.
      osev.Fire();
    }
  }//  ResourceCache class

}//  CreditReport namespace

/*
 * Loads a company's DNA opinions XML for a target and publishes it through pull fields, from which
 * the affected ids, the scoped-by ids and a layered scope stack are derived on demand. The XML
 * comes from a local test file when TestSupport.InAlpha is set and that file exists, and otherwise
 * from a web call. Restart clears the current state and reloads. It runs at construction, on a
 * pub/sub message for the company/target channel, and one second after the local file changes.
 * Edits to the loaded XElement schedule a debounced SaveChanges. Depending on Source, that method
 * either writes the file back or posts a signed copy to the web service.
 */
using System;
using CT;
using CTData;
using BriveRex;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Text;
using CT.Net;
using System.Security.Cryptography;

namespace TorraVio
{
  public class dnaopinionlookup : PropertyNotifier, IRestartableResource, IPullPropertySource
  {
    /// <summary>
    /// Both must be set before Restart runs, because Restart builds the file path and the web
    /// parameters from them.
    /// </summary>
    string company, target;
    
    void CheckSource() {
      this._Raise("Source");
    }

    /// <summary>
    /// Collects every id attribute at any depth below the root and parses it with MakeInt, with
    /// duplicates collapsing; for example, two op elements with id "12" and one with id "7" give
    /// {7, 12}. While no result is loaded it returns an indeterminate value through m.Indet. An
    /// error element has no ids and so gives an empty set.
    /// </summary>
    HashSet<int> compute_affected(IMarkDirty m)
    { var r = pullf_result.Get(m);
      if (r == null)
        return m.Indet<HashSet<int>>(null);
      return new HashSet<int>(from k in r.Descendants().Attributes("id") select MakeInt(k));
    }

    /// <summary>
    /// Only the q attributes of when elements that begin with "dna:ancestor" count, and each yields
    /// its first run of digits. For example, "dna:ancestor 345" gives 345, and a value with no
    /// digits gives 0.
    /// </summary>
    HashSet<int> compute_scopedby(IMarkDirty m)
    { var r = pullf_result.Get(m);
      if (r == null)
        return m.Indet<HashSet<int>>(null);
      return new HashSet<int>(from k in from j in r.Descendants("when").Attributes("q") where j.Value.StartsWith("dna:ancestor") select j select MakeIntFromDigits(k));      
    }

    /// <summary>
    /// With no Scope elements, the opinion goes straight under the root. Otherwise it goes into the
    /// first Scope that has no when conditions, and such a Scope is appended if none exists.
    /// Mutating the loaded element raises Changed, which schedules a save.
    /// </summary>
    public void AddUnscopedOpinion(XElement x)
    { if (x == null)
        return;
      var r = pullf_result.Look;
      if (r == null)
        return;
      if (!r.Elements("Scope").Any())
      { r.Add(x);
        return;
      }
      var s0 = r.Elements("Scope").Where(j => !j.Elements("when").Any()).FirstOrDefault();
      if (s0 == null)
      { s0 = new XElement("Scope", x);
        r.Add(s0);
      }
      else
       s0.Add(x);
    }

    /// <summary>
    /// Blank or non-numeric ids map to 0; GetOpinion rejects n &lt;= 0, so those ids are never
    /// looked up.
    /// </summary>
    static int MakeInt(XAttribute x)
    { string s = x?.Value;
      if (string.IsNullOrWhiteSpace(s))
        return 0;
      else
      { int n = 0;
        if(int.TryParse(s, out n))
          return n;
        else
          return 0;
      }
    }

    static int MakeIntFromDigits(XAttribute x)
    { string s = x?.Value;
      if (string.IsNullOrWhiteSpace(s))
        return 0;
      else
      { string z = new string(s.SkipWhile(c => !char.IsDigit(c)).TakeWhile(char.IsDigit).ToArray());
        if (z.Length == 0)
          return 0;
        else
        { int n = 0;
          // A digit run that overflows int gives 0.
          if(int.TryParse(z, out n))
            return n;
          else
            return 0;
        }
      }
    }

    /// <summary>
    /// Both constructors call this to wire the generators. Only a change of Source raises a
    /// property notification ("Source"); the other fields notify nothing.
    /// </summary>
    void Pulls()
    { pullf_result.MainThreadNotify = MarkDirty.DoNothing;
      pullf_source.MainThreadNotify = CheckSource;
      pull_affected.generate = compute_affected;
      pull_affected.MainThreadNotify = MarkDirty.DoNothing;
      pull_scopedby.generate = compute_scopedby;
      pull_scopedby.MainThreadNotify = MarkDirty.DoNothing;
      pull_scopestack.generate = compute_scopestack;
      pull_scopestack.MainThreadNotify = MarkDirty.DoNothing;
    }

    /// <summary>
    /// Set only by the exception constructor.
    /// </summary>
    public Exception Error { get; private set; }

    protected PullField<XElement> pullf_result = new PullField<XElement>();
    protected PullField<string> pullf_source = new PullField<string>();
    public PullProperty<HashSet<int>> pull_affected = new PullProperty<HashSet<int>>();
    public PullProperty<HashSet<int>> pull_scopedby = new PullProperty<HashSet<int>>();
    /// <summary>
    /// The watcher is created at most once. lastalphafile holds the path from the latest change
    /// event and is used only for the reload log line.
    /// </summary>
    FileSystemWatcher watcher = null;
    string lastalphafile = null;


    protected PullProperty<DHCSet> pull_scopestack = new PullProperty<DHCSet>();

    /// <summary>
    /// This constructor does not call Restart, so nothing is loaded and the result field is never
    /// set.
    /// </summary>
    public dnaopinionlookup(Exception ex)
    { Pulls();
      Error = ex;
    }

    public dnaopinionlookup(string t, string c)
    { Pulls();
      company = c; target = t; // need to do these before Restart
      Restart();
      // Any message on the "dh#target#company.dna.opinions" channel triggers a full reload.
      var ps = Repository.InProcess.Get<IPubSub>("IPubSub");
      ps?.Subscribe<string>("dh#"+target+"#"+company+".dna.opinions", OnPubSub);
    }

    void OnPubSub(string recvd, string channel, long tmstamp)
    { ErrorManagement.WriteToLog("$$$$$ notified of dna opinions change, company "+company+", target "+target+". Reloading...$$$$$\r\n");
      Restart();
    }

    void SensitizeFile(string fi)
    { if (watcher != null)
        return;
      // Empty paths, paths starting with "//" and files that do not exist get no watcher.
      if(string.IsNullOrEmpty(fi) || fi.StartsWith("//"))
        return;
      if (!System.IO.File.Exists(fi))
        return;
      string drive = System.IO.Path.GetDirectoryName(fi);
      string file = System.IO.Path.GetFileName(fi);
      // Watches only this one file name in its directory; both changes and deletions go to
      // Watcher_Changed.
      watcher = new FileSystemWatcher(drive, file);
      watcher.IncludeSubdirectories = false;
      
      watcher.Changed += Watcher_Changed;
      watcher.Deleted += Watcher_Changed;
      watcher.EnableRaisingEvents = true;
    }

    void Watcher_Changed(object sender, FileSystemEventArgs e)
    { lastalphafile = e.FullPath;
      // Unscheduling before dispatching debounces the events, so a burst of changes within one
      // second causes a single reload.
      TrackedJob.UnschedBackground(DelayedNotify);
      TrackedJob.DispatchDelayed(DelayedNotify, 1000); // delayed by a second to allow for multiple notifications
    }

    void DelayedNotify()
    { ErrorManagement.WriteToLog("$$$$ notified of dna opinion change, local file "+lastalphafile+".  Reloading...$$$$$\r\n");
      Restart();
    }

    /// <summary>
    /// Unhooks MonitorOpinion from the current result, so an element that is being replaced can no
    /// longer schedule saves.
    /// </summary>
    void Detach()
    { var chk = pullf_result.Look;
      if (chk != null)
        chk.Changed -= MonitorOpinion;
    }

    public bool Restart()
    { Detach();
      // The result is cleared first, so readers see no data rather than stale data until the new
      // load finishes.
      pullf_result.Set(null);
      Source = null;
      // A missing company or target stores an error element as the result instead of throwing;
      // every path returns true.
      if (String.IsNullOrWhiteSpace(company))
      { pullf_result.Set(new XElement("error", "No company specified."));
        return true;
      }
      if (String.IsNullOrWhiteSpace(target))
      { pullf_result.Set(new XElement("error", "No target specified."));
        return true;
      }
      // In alpha mode an existing local file takes precedence; when the file is absent, loading
      // falls through to the web call.
      if (TestSupport.InAlpha)
      { string fi = "C:/TEST/" + target + "/" + company + ".dna.opinions.xml";
        if (System.IO.File.Exists(fi))
        { Source = fi;
          SensitizeFile(fi);
          try
          { XElement x = null;
            using (System.IO.FileStream f = new System.IO.FileStream(fi, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            { using (System.IO.StreamReader r = new System.IO.StreamReader(f))
              { x = XElement.Load(r);
                // The handler is hooked before the element is published, so every later edit
                // schedules a save.
                x.Changed += MonitorOpinion;
              }
            }
            Detach();
            pullf_result.Set(x);
          }
          catch (Exception ex)
          { MyOnError(ex);
          }
          return true;
        }
      }

      WebManager h = new WebManager("Retrieving dna opinions")
      { Url = Values.PublicWebCall("datahws2.aspx"),
      };
      h.SetParam("method", "GetScopedData");
      h.SetParam("target", target);
      h.SetParam("company", company + ".dna.opinions");
      h.RetryCount = 1;
      h.AskUserToRetry = ErrorManagement.AbortRetryIgnore;
      h.OnError = MyOnError;
      // SaveChanges treats a Source that starts with "http" as a web source and posts to it
      // instead of writing a file.
      Source = h.Url+" { target: "+target+", company: "+company + ".dna.opinions }";
      // The response body goes to ProcessString, and failures go to MyOnError.
      h.Fetch(ProcessString);
      return true;
    }

    void MonitorOpinion(object sender, XObjectChangeEventArgs e)
    { TrackedJob.UnschedBackground(SaveChanges);
      TrackedJob.RunDelayed(SaveChanges, 1000);
    }

    /// <summary>
    /// Computes an HMAC-SHA256 over the UTF-8 bytes of the serialized XML and returns it as base64.
    /// The result is sent in the CT-PARAM-signature header.
    /// </summary>
    string SignatureOf(string tohash)
    { var m = Encoding.UTF8.GetBytes(tohash);
      HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes("SIGNATURE_KEY_PLACEHOLDER"));
      var s = h.ComputeHash(m);
      string s64 = System.Convert.ToBase64String(s);
      return s64;
    }

    void SaveChanges()
    { var x = pullf_result.Look;
      if (x == null)
        return;
      // Serializes a copy, so edits made during the save do not touch the element being written.
      var m = new XElement(x);
      string s = Source;
      // A null Source means nothing has been loaded, so there is nothing to save.
      if (s == null)
        return;
      try
      { if (s.StartsWith("http"))
        { WebManager h = new WebManager("Saving dna opinions")
          { Url = Values.SecureWebCall("datahws2.aspx"),
          };
          h.SetParam("method", "SetScopedData");
          var s0 = m.ToString();
          var sig = SignatureOf(s0);
          h.SetHeader("CT-PARAM-signature", sig);
          h.AppendData("changeto=");
          h.AppendData(s0);
          h.RetryCount = 1;
          h.AskUserToRetry = ErrorManagement.AbortRetryIgnore;
          h.OnError = SaveError;
          // A response containing "ERROR" anywhere counts as a failure; exceptions thrown by
          // FetchOrThrow are caught below.
          var resp = h.FetchOrThrow();
          if (resp != null)
          { if (resp.Contains("ERROR"))
            { SaveError(new Exception(resp));
            }
          }
          return;
        }
        // FileMode.Create truncates the file. If a watcher is set on it, this write also triggers
        // a reload one second later.
        using (System.IO.FileStream f = new System.IO.FileStream(s, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
        { using (XmlTextWriter w = new XmlTextWriter(f, Encoding.UTF8))
          { var wt = XmlWriter.Create(w, new XmlWriterSettings { Indent = true, NewLineOnAttributes = false, OmitXmlDeclaration = true, IndentChars = "  ", Encoding = Encoding.UTF8 });
            using (wt)
              m.WriteTo(wt);
          }
        }
      }
      catch (Exception ex)
      { SaveError(ex);
      }
    }

    void SaveError(Exception ex)
    { ErrorManagement.DoMessageNotification("Error saving dna opinion changes: "+ex.Message);
      ErrorManagement.WriteToLog("Error saving dna opinion changes:\r\n");
      ErrorManagement.ReportException(ex);
    }
    
    public string Source
    { get { return pullf_source.Get(null); }
      set { pullf_source.Set(value); }
    }

    /// <summary>
    /// Blank responses, and responses that do not start with '&lt;', are treated as error messages
    /// from the server. Parse failures are also routed to MyOnError.
    /// </summary>
    void ProcessString(string s)
    { if (string.IsNullOrWhiteSpace(s))
        MyOnError(new Exception("The web request returned empty or blank data, not xml or an error message."));
      else
      { if (!s.StartsWith("<"))
          MyOnError(new Exception("The web request returned: "+s));
        else
        { try
          { XElement x = XElement.Parse(s);
            x.Changed += MonitorOpinion;
            Detach();
            pullf_result.Set(x);
          }
          catch (Exception ex)
          { MyOnError(ex);
          }
        }
      }
    }

    void MyOnError(Exception ex)
    { pullf_result.Set(new XElement("error", ex.Message));
      ErrorManagement.WriteToLog("Unable to retreive dna opinons, target "+target+", company "+company+":\r\n");
      ErrorManagement.ReportException(ex);
    }

    public string Inspect()
    { XElement x = pullf_result.Look;
      if (x == null)
        return "no content";
      return x.ToString();
    }

    public string InspectItem(string subcomponent)
    { return "No items can be inspected";
    }

    public bool Refresh(string subcomponent)
    { return false;
    }

    /// <summary>
    /// Unknown property names return null; the scope stack is not available through this method.
    /// </summary>
    public object Pull(IMarkDirty m, string propertyname)
    { switch (propertyname)
      { case "Affected": return pull_affected.Get(m);
        case "Result": return pullf_result.Get(m);
        case "ScopedBy": return pull_scopedby.Get(m);
      }
      return null;
    }

    /// <summary>
    /// Builds a single layer labelled "dna.opinions" from the whole result, using "op" elements
    /// keyed by "id".
    /// </summary>
    DHCSet compute_scopestack(IMarkDirty m)
    { XElement x = pullf_result.Get(m);
      if (x == null)
        return null;
      DHCSet ds = new DHCSet("op", "id");
      ds.label = "DNA Opinions";
      ds.AddLayerLowToHigh(x, "dna.opinions");
      return ds;
    }

    /// <summary>
    /// Returns null unless n is positive and appears among the affected ids. It then tries scope
    /// evaluation against the supplied data provider and ancestors, and finally falls back to a
    /// direct id match.
    /// </summary>
    public System.Xml.Linq.XElement GetOpinion(IHandle h, CTDataProviderBase cx, int n, string[] ancestors=null)
    { if (n <= 0)
       return null;
      string nodepath = n.ToString();
      var l = pull_affected.Get(h);
      if (l == null)
        return null;
      if (!l.Contains(n))
       return null;
      var op = pullf_result.Get(h);
      if (op == null)
        return null;
      // Scope evaluation applies only when the result has Scope elements. Its output is keyed by
      // the id as a string, for example "12".
      if (op.Elements("Scope").Any())
      { DHCSet ss = pull_scopestack.Get(h);
        if (ss != null)
        { FlatSheet input = ss.FrameSet("");
          DHCSet.PrepareInput(h, input, cx, ancestors);
          FlatOut output = ss.Evaluate("", input);
          Outcome z;
          if (output.TryGetValue(nodepath, out z))
          { if (z != null)
            { return z.xoutcome;
            }
          }
        }
      }
      // Searches only the direct children of the root, so an opinion nested inside a Scope is
      // found only through scope evaluation above.
      return op.Elements().Attributes("id").Where(j => j.Value == nodepath).Select(t => t.Parent).FirstOrDefault();

    }

  }
}

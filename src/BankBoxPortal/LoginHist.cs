/*
 * Keeps the list of email names used to log in, ordered by how recently each was used with the
 * current Target, and stores it in the registry as XML. compute_rawsource loads the stored XML,
 * and compute_collection sorts it into the names exposed by Collection. Note moves a name to the
 * front, stamps it with the current time for Target and saves, which marks the raw source dirty so
 * the collection is rebuilt. The constructor registers the instance in the in-process repository
 * under "LoginHist".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using System.Xml.Linq;

using CT;

namespace BankBoxPortal
{
  public class LoginHist : PropertyNotifier
  {
    public LoginHist()
    {
      Pulls();
      Repository.InProcess.SetValue("LoginHist", this);
    }
    public string Target
    {
      get { return        pullf_target.Get(null); }
      set                 {pullf_target.Set(value); }
    }
    private PullField<string>                       pullf_target = new PullField<string>();
    void CheckTarget() { _Raise("Target");  }
    public PullCollection<string>                   pull_collection = new PullCollection<string>();
    PullProperty<XElement>                          pull_rawsource = new PullProperty<XElement>(new XElement("emailsused"));
    private void Pulls()
    {
      pullf_target.MainThreadNotify            =  CheckTarget;
      pull_collection.generate                 =  compute_collection;
      pull_collection.MainThreadNotify         = CheckCollection;
      pull_rawsource.generate                  = compute_rawsource;
      pull_rawsource.MainThreadNotify          = MarkDirty.DoNothing;
    }
    XElement compute_rawsource(IMarkDirty m)
    {
      XElement ret = null;
      // The "EmailsUsed" key takes precedence; the "LoginHist" key is read only when it is empty,
      // and its element children are converted into email entries named by their text.
      var stuff = CT.CTRegistry.Read("EmailsUsed") as string;
      if     (!String.IsNullOrEmpty(stuff))
        try     { ret = XElement.Parse(stuff); }
        catch   { }
      else
      { stuff = CT.CTRegistry.Read("LoginHist") as string;
        if   (!String.IsNullOrEmpty(stuff))
          try   { ret = XElement.Parse(stuff); ret = new XElement("emailsused", 
              ret.Elements("element").Select(e => new XElement("email", new XAttribute("name", e.Value)))); }
          catch { }
      }

      // Unparseable or absent data yields an empty root rather than null.
      if   (ret == null) ret = new XElement("emailsused");
      // Entries named "anonymous" and entries with a missing or empty name are removed, so later
      // code can read the name attribute without a null check.
      var old = ret.Elements().Attributes("name").Where(n => n.Value == "anonymous").Select(p => p.Parent).ToList();
      old.Remove();
      old = ret.Elements().Where(e => e.Attribute("name") == null
                                       || string.IsNullOrEmpty(e.Attribute("name").Value)).ToList();
      old.Remove();
      return ret;
    }
    public IList<string> Collection
    {
      get { return pull_collection.collection; }
    }
    void CheckCollection() { _Raise("Collection");  }
    IList<string> compute_collection(IMarkDirty m)
    {
      var tar = pullf_target.Get(m);
      var raw = pull_rawsource.Get(m); if (raw == null) raw = new XElement("emailsused");
      /// Iterate in a very complicated manner imbeding an order value 
      /// just in case two entries have the same time stamps.
      var seq = raw.Elements().Select( (x, i) => { x.RemoveAnnotations(typeof(int))
                                                  ;x.AddAnnotation(i); return x; }).ToList();
      // Most recent stamp for the current target comes first, and equal times keep stored order.
      // For example, A stamped 10:00, B unstamped and C stamped 11:00 sort as C, A, B; with no
      // target every date is MinValue and stored order is kept.
      seq.Sort( (xa, xb) => {var ret = DateTime.Compare(DateAccess(xb,tar), DateAccess(xa,tar));
                              if (ret == 0)
                                ret = ((int)xa.Annotation(typeof(int))) - ((int)xb.Annotation(typeof(int)));
                              return ret; });
      return seq.Select( l => l.Attribute("name").Value).ToList();
    }
    static DateTime DateAccess(XElement i, string targ)
    {
      if (String.IsNullOrEmpty(targ)) return DateTime.MinValue;
      // Only the stamp whose targ equals the target counts; a missing stamp or an unparseable tm
      // gives MinValue.
      var s = i.Elements("stamp").Attributes("targ")
        .Where(tr => tr.Value == targ)
        .Select(p=>p.Parent)
        .Attributes("tm").FirstOrDefault();
      if   (s == null) return DateTime.MinValue;
      DateTime d;
      if (!DateTime.TryParse(s.Value, out d)) d = DateTime.MinValue;
      return d;
    }
    public void Save(XElement newval)
    {
      // The registry write runs as a background job, and marking the raw source dirty afterwards
      // makes the collection recompute from the saved value.
      TrackedJob.RunAsync(()=>{ CT.CTRegistry.Write("EmailsUsed", newval.ToString());
                                pull_rawsource.SetDirty(); });
    }
    private static bool Stamp(XElement x, string t)
    {  if (String.IsNullOrEmpty(t)) return false;
       var f = x.Elements("stamp").Attributes("targ")
        .Where(tr => tr.Value == t)
        .Select(p=>p.Parent)
        .FirstOrDefault();
       if   (f == null)
       { f = new XElement("stamp", new XAttribute("targ", t)); x.Add(f); }
       // The time is written in the sortable universal "u" pattern, which DateTime.TryParse reads
       // back in DateAccess.
       f.SetAttributeValue("tm", DateTime.UtcNow.ToString("u"));
       return true;
    }
    public void Note(string ontop)
    {
      if (String.IsNullOrEmpty(ontop)) return;
      if (ontop == "anonymous") return;
      // When called on the main thread, the work is re-queued as a background job and runs there
      // instead.
      if (TrackedJob.IsInMainThread())
      {
        TrackedJob.RunAsync(()=>Note(ontop));
        return;
      }
      XElement e = null;
      // The cached XElement is edited in place, so the raw source changes before Save marks it
      // dirty.
      var current = pull_rawsource.Get(null);
      var targ = Target;
      if  (current.HasElements)
      {
        var head = current.Elements().First();
        // When the name is already first, it is only re-stamped, and it is saved only when a
        // target exists.
        if    (head.Attribute("name").Value == ontop)
        { if  (Stamp(head, targ)) Save(current);
          return; }
        e = current.Elements().Attributes("name").Where(n=>n.Value == ontop).Select(p=>p.Parent).FirstOrDefault();
      }
      if (e == null) { e = new XElement("email", new XAttribute("name", ontop)); current.AddFirst(e); }
      Stamp(e, targ);
      // The entry is moved to the front whether it was found or just created, so the stored order
      // puts the latest login first.
      e.Remove(); current.AddFirst(e);
      Save(current);
    }
  }
}

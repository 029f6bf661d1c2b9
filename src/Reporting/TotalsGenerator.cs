/*
 * Builds an XML "totals" element from database values, using a reporting schema to decide which
 * values appear and how each is formatted. ReportInfo fetches that schema for a target path and
 * keeps the attribute declarations that map to a database item. The generator wires four pull
 * properties: the database and target repository come from the session, ReportInfo comes from the
 * target repository, and the report data is built from both. SetDirty schedules DriveMe after a
 * short delay, and DriveMe pulls the report data. The report data is cut short, with only what is
 * known so far, whenever the schema, database, container or UUID is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CT;
using CT.Net;
using CTData;
using BriveRex;

namespace Reporting
  {
  public class TotalsGenerator : IMarkDirty, IWeakTarget
    {
    /// <summary>
    /// Holds the fetched reporting schema for one target path; compute_reportinfo creates it once
    /// per target repository and returns null until pullf_doc yields a non-null document.
    /// </summary>
    public class ReportInfo
      {
      /// <summary>
      /// The namespace of the schema
      /// </summary>
      public string rns { get; private set; }

      public PullField<XDocument> pullf_doc = new PullField<XDocument>();
      /// <summary>
      /// Replaced as a whole in OnSchema; it is empty until the schema arrives or when parsing
      /// fails.
      /// </summary>
      public List<XElement> attributesmapped = new List<XElement>();

      public ReportInfo(string tpath)
        {
        // The resolved location serves both as the fetch Url and as the namespace given to the
        // totals element.
        rns = CT.Values.StaticResource(tpath, "reporting.xsd");
        var wm = new WebManager(rns)
        { 
          Url = rns, 
          RetryCount = 2,
          AskUserToRetry = ErrorManagement.AbortOrRetry
        };
        // The fetched text is delivered to OnSchema.
        wm.Fetch(OnSchema);
        }

      private void OnSchema(string data)
        {
        try
          {
          // Malformed text throws here and lands in the catch, which resets both members.
          XDocument xdoc = XDocument.Parse(data);
          // We won't validate the schema here. The xmlvalidation/Xod elsewhere can handle that.
          // Extract whatever information we need out of it...
          // We want to find all elements ("attributes")...
          attributesmapped = xdoc.Descendants(XName.Get("attribute", xsdns)).Where(n => n.Attributes(XName.Get("data", mapns)).Any()).ToList();
          // The list is assigned before the document is published, so compute_reportdata, which
          // only reaches the list after pullf_doc yields non-null, finds it filled.
          pullf_doc.Set(xdoc);
          }
        catch (Exception e)
          {
          // After a failure the document is null, so compute_reportinfo returns null and the
          // totals element stays bare.
          attributesmapped = new List<XElement>();
          pullf_doc.Set(null);
          ErrorManagement.DoMessageNotification("The reporting schema was not valid: " + e.Message);
          }
        }
      }

    static string xsdns = "http://www.w3.org/2001/XMLSchema";
    /// <summary>
    /// An attribute in this namespace, named "data", gives the database item behind each schema
    /// attribute.
    /// </summary>
    static string mapns = "http://www.melnefen.net/corereporting.xsd";

    /// <summary>
    /// compute_db and compute_targrepos return null while this is null.
    /// </summary>
    Repository sess = null;
    PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
    PullProperty<Repository> pull_targrepos = new PullProperty<Repository>();
    PullProperty<ReportInfo> pull_reportinfo = new PullProperty<ReportInfo>();
    public PullProperty<XElement> pull_reportdata = new PullProperty<XElement>();

    /// <summary>
    /// Must run before SetDirty in the constructor, since the scheduled DriveMe pulls report data
    /// through these generators.
    /// </summary>
    private void Pulls()
      {
      pull_db.generate = compute_db;
      pull_db.MainThreadNotify = MarkDirty.DoNothing;

      pull_reportinfo.generate = compute_reportinfo;
      pull_reportinfo.MainThreadNotify = MarkDirty.DoNothing;

      pull_reportdata.generate = compute_reportdata;
      pull_reportdata.MainThreadNotify = CheckReportData;

      pull_targrepos.generate = compute_targrepos;
      pull_targrepos.MainThreadNotify = MarkDirty.DoNothing;
      }

    public TotalsGenerator(Repository session)
      {
      sess = session;
      Pulls();
      SetDirty();
      }

    public bool Indeterminate
      {
      get { return false; }
      set {}
      }

    public void Validate()
      {
      }

    /// <summary>
    /// Debounces: while a DriveMe job is pending, further calls add nothing, so several calls
    /// within the 500 ms delay (1500 ms when RetardExecution is set) produce one run.
    /// </summary>
    public void SetDirty()
      {
      if (TrackedJob.IsPending(DriveMe)) return;
      var delay = DataHMonitor.RetardExecution ? 1500 : 500;
      TrackedJob.RunDelayed(DriveMe, delay);
      }

    public void SetDirtyAndClear()
      {
      SetDirty();
      }

    /// <summary>
    /// Getting the value with this generator as the marker runs compute_reportdata through the
    /// pull; the result itself is discarded.
    /// </summary>
    void DriveMe()
      {
      var prime = pull_reportdata.Get(this);
      }

    private CTDataProviderBase compute_db(IMarkDirty m)
      {
      if (sess == null) return null;
      return sess.Get<CTDataProviderBase>(MarkDirty.GetHandle(m), "DB");
      }
    Repository compute_targrepos(IMarkDirty m)
      {
      if (sess == null) return null;
      return sess.Get<Repository>(MarkDirty.GetHandle(m), "TargetInfo");
      }

    /// <summary>
    /// Follows the target repository to its "Target" path, then gets or creates the ReportInfo
    /// stored under "ReportInfo" in that repository.
    /// </summary>
    ReportInfo compute_reportinfo(IMarkDirty m)
      {
      var ti = pull_targrepos.Get(m);
      if (ti == null) return null;
      var tpath = ti.Get<string>(MarkDirty.GetHandle(m), "Target");
      if (string.IsNullOrEmpty(tpath)) return null;
      var ri = ti.GetOrCreate(MarkDirty.GetHandle(m), "ReportInfo", () => new ReportInfo(tpath));
      var doc = ri.pullf_doc.Get(m);
      if (doc == null) return null;
      return ri;
      }

    /// <summary>
    /// Computes directly with a null marker, bypassing pull_reportdata; with no marker, TestIndet
    /// is false, so no indeterminate comments are added.
    /// </summary>
    public XElement ReportData
      {
      get
        {
        return compute_reportdata(null);
        }
      }
    void CheckReportData()
      {
      }

    /// <summary>
    /// Returns true at most once per seen flag: the first time m is indeterminate it sets seen; a
    /// null marker or an already set flag gives false.
    /// </summary>
    static bool TestIndet(IMarkDirty m, ref bool seen)
      {
      if (m == null || seen) return false;
      if (m.Indeterminate)
        {
        seen = true;
        return true;
        }
      return false;
      }

    private XElement compute_reportdata(IMarkDirty m)
      {
      bool indet = false;
      indet = TestIndet(m, ref indet);

      XElement xe = new XElement("totals");
      var rinfo = pull_reportinfo.Get(m);
      if (TestIndet(m, ref indet))
        {
        xe.Add(new XComment("The totals definition was indeterminate."));
        }
      if (rinfo == null) return xe;
      // Without report info the element keeps the plain name "totals"; from here it is named in
      // the schema's namespace.
      xe.Name = XName.Get("totals", rinfo.rns);
      var jm = MarkDirty.GetClearingHandle(m);
      CTDataProviderBase db = pull_db.Get(jm);
      if (TestIndet(m, ref indet)) xe.Add(new XComment("database context was indeterminate."));
      if (db == null || db.MyContainer == null) return xe;
      // A missing or non-Guid "uuid" becomes Guid.Empty, and the element is returned without a
      // UUID.
      var vd = (db.MyContainer.GetAssoc(m, "uuid") as Guid?).GetValueOrDefault();
      if (TestIndet(m, ref indet)) xe.Add(new XComment("Database UUID was indeterminate."));
      if (vd == Guid.Empty)
        {
        return xe;
        }
      
      // Format "N" writes 32 hex digits with no hyphens.
      xe.SetAttributeValue("UUID", vd.ToString("N"));
      var attributesmapped = rinfo.attributesmapped;
      foreach (var a in attributesmapped)
        {
        var ss = a.Attribute("name");
        if (ss == null || string.IsNullOrEmpty(ss.Value)) continue;
        var dmap = a.Attribute(XName.Get("data", mapns));
        if (dmap == null || string.IsNullOrEmpty(dmap.Value)) continue;
        var hac = MarkDirty.GetHandle(m);
        // Null values and values that are Exceptions skip the attribute, so a failing item is left
        // out.
        var val = db.GetValueOf(hac, dmap.Value);
        if (TestIndet(m, ref indet)) xe.Add(new XComment("Item was indeterminate: " + dmap.Value));
        if (val == null) continue;
        var ee = val as Exception;
        if (ee != null) continue;
        var sst = a.Attribute("type");
        // Type names are matched literally with the "xs:" prefix; any other prefix falls through
        // to plain ToString.
        string xtype = "xs:string";
        if (sst != null)
          {
          xtype = sst.Value;
          if (string.IsNullOrEmpty(xtype)) xtype = "xs:string";
          }
        // Numbers use the invariant culture, so 1234.5 is written "1234.5" even where the current
        // culture uses a decimal comma.
        string str = (xtype == "xs:decimal" || xtype == "xs:double") ? Convert.ToString(val, CultureInfo.InvariantCulture) : val.ToString();
        // An empty text is written only for xs:string; other types with empty text are omitted.
        if (xtype == "xs:string" || !string.IsNullOrEmpty(str))
          {
          if (xtype == "xs:dateTime")
            {
            str = null;
            try
              {
              DateTime q = Convert.ToDateTime(val);
              // Dates before minimumYear are dropped; others use the sortable pattern
              // yyyy-MM-ddTHH:mm:ss.
              if (!(q.Year < CT.DateOp.minimumYear)) str = q.ToString("s"); // xs:dateTime doesn't allow language/culture.
              }
            catch { str = null; }
            if (str == null) continue;
            }
          if (xtype == "xs:integer")
            {
            str = null;
            // Convert.ToInt32 rounds to even, so 2.5 gives "2" and 3.5 gives "4"; values beyond
            // Int32 throw and the attribute is dropped.
            try { str = Convert.ToInt32(val).ToString(); }
            catch { str = null; }
            if (str == null) continue;
            }
          // Attributes sharing a name overwrite earlier ones.
          xe.SetAttributeValue(ss.Value, str);
          }
        }
      return xe;
      }
    public bool Async
      {
      get { return false; }
      }
    public Action MTReady
      {
      get
        {
        return null;
        }
      }
    }
  }

/*
 * Adds three wrapper data providers, registered under the "smart", "email" and "enum" data spaces,
 * plus a small property holder. Each wrapper keeps the provider it was built around in `wrapped`
 * and sends lookups, reads and writes through it. The smart wrapper does the most work. It
 * compiles scheme scripts into dynamic symbols, reads and writes schematic items by position,
 * builds and serializes item containers from XML, and copies values between providers by walking a
 * scheme's "dna" tree. The email wrapper returns pulled messages, and the enum wrapper joins list
 * values into one string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using BriveRex;
using System.Xml.Linq;
using CTData;
using Norbelor;
using TorraVio;
using CommonExtensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace ExtendedDataSpace
{
  [Provider]
  public class SmartDataDS : CTDataProviderWrapper
  {
    public SmartDataDS(CTDataProviderBase b) : base(b) { }

    /// <summary>
    /// Returns null when there is no original provider, so the data space resolves to nothing
    /// instead of a wrapper around null.
    /// </summary>
    [DataSpace("smart")]
    public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
    {
      if (orig == null) return null;
      return new SmartDataDS(orig);
    }

    /// <summary>
    /// A path of "header/&lt;guid&gt;" selects the scheme's "header" script, and a bare guid
    /// selects "itemheader". The script is prefixed with "@ " and compiled on a new Dictum, then
    /// fetched by its FZ id. Compile or allocation failures come back as a SymbolError object, not
    /// null.
    /// </summary>
    [ForLookup("smart")]
    public static ISymbol GetSym(IHandle h, string sym, ILookupTran ilkt)
    {
      var ds = ilkt as CTDataProviderBase;
      if (ds == null) return null;
      if (String.IsNullOrWhiteSpace(sym)) return null;
      // "default" skips the scheme lookup and resolves $$19 directly, but only when the lookup
      // also implements ILookupSymbol.
      if (sym == "default")
      {
        var lks = ilkt as ILookupSymbol;
        if (lks != null) return ILookupHelper.LookupSymbol(lks, "$$19");
        return null;
      }
      var type = "itemheader";
      // "header/" is seven characters, so Substring(7) leaves just the guid text for TryParse.
      if (sym.StartsWith("header/"))
      {
        type = "header";
        sym = sym.Substring(7);
      }
      Guid g;
      if (!Guid.TryParse(sym, out g)) return null;
      var sd = TorraVio.smartdata.FindSmart(h, ds);
      if (sd == null) return null;
      var xe = sd.FindScheme(g);
      if (xe == null) return null;
      var script = xe.Elements(type).Select(j => j.Value).FirstOrDefault();
      // When a scheme has no script of the wanted type, a fallback formula is used, so the symbol
      // still compiles.
      if (String.IsNullOrWhiteSpace(script))
      {
        if (type == "header")
          script = "Return('Schematic " + g + "')"; //no header found, display something
        else
          script = "Return(GetV('$$19'))"; //immediate after selection
      }

      var ds2 = new CT.DataSpecialization(ds.SpecialData);
      var sc = "@ " + script;
      var newsym = new Dictum.Dictum(ilkt, ds2);
      newsym.desc = "SDC " + type + " " + sym;
      newsym.len = 64000;
      newsym.SetType(' ');
      var err = newsym.SetFormula(sc);
      if (!String.IsNullOrEmpty(err))
      {
        ErrorManagement.DoMessageNotification("Unable to compile formula for " + newsym.desc + ":" + err);
        return new OutputDS.SymbolError { TheError = new Exception(newsym.desc + " script compile error:" + err) };
      }
      // The FZ lookup can return null after a successful compile; that case is reported as out of
      // dynamic symbol space.
      var fzid = Dictum.Dictum.GetFZId(newsym);
      var syme = Dictum.Dictum.LookupFZ(fzid);
      if (syme == null)
      {
        ErrorManagement.DoMessageNotification("Unable to allocate dynamic symbol for " + newsym.desc);
        ErrorManagement.WriteToLog("Out of dynamic symbol space for smartdata " + newsym.desc + "\r\n");
        return new OutputDS.SymbolError { TheError = new Exception("Out of dynamic symbol space.") };
      }
      return syme;
    }

    public override ISymbol LookupSymbol(IHandle h, string path)
    {
      return SymbolFor(h, path);
    }

    /// <summary>
    /// The handle is forwarded to GetSym despite the parameter name. Symbols are always resolved
    /// against the wrapped provider, not this wrapper.
    /// </summary>
    public override ISymbol SymbolFor(IHandle ignored, string path)
    {
      return SmartDataDS.GetSym(ignored, path, this.wrapped);
    }

    /// <summary>
    /// The failure is returned, not thrown. Probe requests get an empty ProbeResult so probing
    /// never reports an error.
    /// </summary>
    object NoSet(SetFlags flgsin)
    {
      if (0 != (flgsin & SetFlags.Probe))
        return new ProbeResult();
      else
        return new Exception("path not settable in smart: namespace");
    }

    /// <summary>
    /// Only item paths are writable, for example "items/&lt;guid&gt;[position()='2']/field".
    /// Splitting on '[' and ']' gives "&lt;guid&gt;" and "position()='2'". Dropping the
    /// 12-character "position()='" prefix and trimming the quote leaves "2", which selects the item
    /// whose remaining path is written.
    /// </summary>
    public override object SetValueOf(string path, object val, SetFlags flgsin)
    {
      if (0 != (flgsin & (SetFlags.Lock | SetFlags.Unlock)))
        return new Exception(path + ": Lock/unlock flags not valid with this symbol");
      if (0 != (flgsin & SetFlags.Anticipated) || (val != null && (val is Anticipation)))
      {
        return new Exception(path + ": Anticipated data is not supported");
      }
      if (path == null)
      {
        if (0 != (flgsin & (SetFlags.Probe | SetFlags.Create)))
          return new ProbeResult();
        else
          return new Exception("No path");
      }

      var s = this.wrapped;
      // The split is limited to three parts so that slashes in the field path stay together in
      // patheles[2].
      var patheles = path.Split(new[] { '/' }, 3);
      if (patheles.Length < 3)
        return NoSet(flgsin);
      string typeofelement = patheles[0];
      if (typeofelement != "items" && typeofelement != "allitems")
        return NoSet(flgsin);

      var context = patheles[1];
      var parms = context.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
      if (parms.Length != 2) return NoSet(flgsin);
      Guid tpg;
      if (!Guid.TryParse(parms[0], out tpg)) return NoSet(flgsin);
      // Without an owner value from getcompany, no item list can be looked up, so the write is
      // refused.
      string owner = s?.getcompany(null);
      if (String.IsNullOrWhiteSpace(owner))
        return NoSet(flgsin);
      string filt = parms[1];
      if (!filt.StartsWith("position()='") || !filt.EndsWith("'")) return NoSet(flgsin);
      filt = filt.Substring(12).TrimEnd('\'');
      int idx = 0;
      if (!int.TryParse(filt, out idx) || idx < 0) return NoSet(flgsin);


      const int thresh = 4000;

      // The item lookup runs with a 4000 ms limit. A null result is treated as an empty list, so
      // index 0 can still create the first item.
      var se = new CT.SyncEval<List<CTDataProviderBase>>(ih => SmartItems.LookupDeep(ih, tpg, owner, s, typeofelement == "items"));
      se.AllowDefault = false;
      var eods = se.Provide(TimeSpan.FromMilliseconds(thresh));
      if (eods == null) eods = new List<CTDataProviderBase>();
      // An index equal to the count appends exactly one new item; anything beyond that would leave
      // a gap and is refused.
      if (idx > eods.Count) return NoSet(flgsin); //can't add more than 1 to end
      CTDataProviderBase target = null;
      if (idx == eods.Count)
      {
        // A probe reports that the write would change data and expand the path, without creating
        // the item.
        if (0 != (flgsin & SetFlags.Probe))
          return new ProbeResult { willChangeData = true, willPathExpand = true }; //we know we can do this
        target = SmartItems.New(tpg, owner, s);
      }
      else
        target = eods[idx];
      if (target == null) return null;
      // The rest of the path, flags included, is handed to the chosen item's own SetValueOf.
      return target.SetValueOf(patheles[2], val, flgsin);
    }

    /// <summary>
    /// A single segment or "header/&lt;guid&gt;" is read through a compiled symbol. "items" and
    /// "allitems" return the whole list when no position filter is given. With a filter they return
    /// the item, or a field of it. An index equal to the count reads through PotentialData, so
    /// fields of an item that does not exist yet still have values.
    /// </summary>
    public override object GetValueOf(IHandle cb, string path)
    {
      if (path == null) return path;
      if (path == "default")
      {
        return SmartItems.GetSmartDescription(cb, this.wrapped);
      }
      var pathles = path.Split(new[] { '/' }, 3);
      if (pathles.Length==1)
      {
        var sy = GetSym(cb, path, this.wrapped);
        if (sy == null) return null;
        return this.wrapped.GetValueOf(cb, sy.ToString());
      }
      var type = pathles[0];
      if (type == "header")
      {
        if (pathles.Length != 2) return null;
        Guid g;
        if (!Guid.TryParse(pathles[1], out g)) return null;
        var sy = GetSym(cb, path, this.wrapped);
        if (sy == null) return null;
        return this.wrapped.GetValueOf(cb, sy.ToString());
      }
      if (type == "items" || type=="allitems")
      {
        string context = pathles[1];
        var parms = context.Split(new[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
        if (parms.Length>2)
          return null;
        // A deeper path needs a position filter, because a field cannot be read from the whole
        // list.
        if (parms.Length<2 && pathles.Length>2)
          return null;
        Guid tpg;
        if (!Guid.TryParse(parms[0], out tpg)) return null;
        // Unlike the setter, the owner lookup here passes the action taken from the handle.
        string owner = wrapped?.getcompany(MarkDirty.GetAction(cb));
        if (String.IsNullOrWhiteSpace(owner))
          return null;
        // "items" passes true and "allitems" false as LookupDeep's last argument.
        var eods = SmartItems.LookupDeep(cb, tpg, owner, this.wrapped, type=="items");
        if (eods == null) return null;
        if (parms.Length<2)
          return eods;
        
        string filt = parms[1];
        if (!filt.StartsWith("position()='") || !filt.EndsWith("'")) return null;
        filt = filt.Substring(12).TrimEnd('\'');
        int idx = 0;
        if (!int.TryParse(filt, out idx) || idx < 0 || idx > eods.Count) return null;
        CTDataProviderBase sd;
        if (idx==eods.Count)
        {
          if (pathles.Length <= 2)
            return null;
          string fent = pathles[2];

          // $$1 is never served for the not-yet-created item.
          if (fent == "$$1")
            return null;
          var st = TorraVio.smartdata.FindSchematicItemType(this.wrapped, tpg);
          if (st != null)
          {
            var pd = new PotentialData(this.wrapped, st);
            return pd.GetValueOf(cb, fent);
          }
          return null;
        }
        sd = eods[idx];
        if (pathles.Length <=2) return sd; // no path into object

        return sd.GetValueOf(cb, pathles[2]);
      }

      return null;

    }

    /// <summary>
    /// The platform is searched in order: the session, the session's TargetInfo repository, then
    /// the in-process repository. The session is then replaced by TargetInfo when that exists. The
    /// blob may be an XElement or XML text; blank text or text that fails to parse gives null.
    /// </summary>
    public static IDataContainer BuildSmartContainer(Repository sess, object blob)
    {
      if (sess == null) return null;
      if (blob == null) return null;
      var plat = sess.Get<Platform>("Platform") ?? sess.Get<Repository>("TargetInfo")?.Get<Platform>("Platform") ?? Repository.InProcess.Get<Platform>("Platform");
      sess = sess.Get<Repository>("TargetInfo") ?? sess;
      if (plat == null) return null;
      var x = blob as XElement;
      if (x==null)
      {
        var s = Convert.ToString(blob);
        if (String.IsNullOrWhiteSpace(s)) return null;
        try
        {
          x = XElement.Parse(s);
        }
        catch
        {
          return null;
        }
      }
      return new Norbelor.DataContainer(sess, x, false, plat, true);
    }

    /// <summary>
    /// Controls how WalkTransfer writes leaf values. Clear also writes null or empty values, and
    /// Preset adds SetFlags.Preset to each write.
    /// </summary>
    public enum TransferLimit
    {
      Normal = 0,
      Prohibit = 1,
      Preset = 2,
      Clear=3
    }

    /// <summary>
    /// True for attribute names of at least four characters whose first two characters are letters
    /// and whose third is '0'. For example, "ab0x" matches and "ab1x" or "a10x" do not.
    /// </summary>
    public static bool IsEnumOnCommitSymbol(XAttribute xs)
    {
      if (xs == null) return false;
      var nam = xs.Name.LocalName;
      if (String.IsNullOrWhiteSpace(nam)) return false;
      if (nam.Length<4) return false;
      if (nam[2]!='0') return false;
      if (!Char.IsLetter(nam[0])) return false;
      if (!Char.IsLetter(nam[1])) return false;
      return true;
    }

    /// <summary>
    /// Attributes matching IsEnumOnCommitSymbol are stripped from the "obj" children before the XML
    /// is turned into text. "&lt;cvagent/&gt;" is returned when there is no XML.
    /// </summary>
    public static string SerializeSmartContainer(IDataContainer idc)
    {
      var o = idc as Norbelor.DataContainer;
      var xe = o?.core?.CurrentXml(true);
      if (xe == null) return "<cvagent/>";
      var removal = xe.Elements("obj").Attributes().Where(IsEnumOnCommitSymbol).ToList();
      if (removal.Any())
        removal.Remove();
      return xe.ToString();

    }
   
    /// <summary>
    /// Matches element names of "N" followed by one or more digits. "N12" matches; "N", "NA1" and
    /// "n1" do not.
    /// </summary>
    static bool IsNNode(XElement schemanode)
    {
      if (schemanode == null) return false;
      var s = schemanode.Name.LocalName;
      if (s.Length < 2) return false;
      return s.StartsWith("N") && s.Skip(1).All(Char.IsDigit);
    }


    /// <summary>
    /// A "transfer" attribute of "False" prunes the whole subtree. "True", "clear" and "preset" set
    /// the limit that descendants inherit. Source and target paths grow by each node name, with any
    /// "f" attribute appended without a separator. A node with any N-named child recurses into all
    /// its children, and non-N children return at once. Otherwise the node is a leaf whose value is
    /// copied.
    /// </summary>
    static void WalkTransfer(string prefix, XElement node, CTDataProviderBase d, string targetprefix, CTDataProviderBase target, TransferLimit lim=TransferLimit.Normal)
    {
      if (!IsNNode(node)) return;
      string myname = node.Name.LocalName;
      string transfer = node.Attributes("transfer").Select(c => c.Value).FirstOrDefault();
      if (transfer == "False") return;
      if (transfer == "True") lim = TransferLimit.Normal;
      else if (transfer == "clear") lim = TransferLimit.Clear;
      else if (transfer == "preset") lim = TransferLimit.Preset;


      prefix = prefix.JoinPath(myname);
      targetprefix = targetprefix.JoinPath(myname);
      string f = node.Attributes("f").Select(v => v.Value).FirstOrDefault();
      if (f != null)
      {
        prefix = prefix + f;
        targetprefix = targetprefix + f;
      }

      if (node.HasElements && node.Elements().Any(IsNNode))
      {
        foreach (var n in node.Elements())
          WalkTransfer(prefix, n, d, targetprefix, target, lim); //recurse
      }
      else
      {
        // A leaf must resolve to a single symbol; list symbols cannot be copied as one value and
        // are logged and skipped.
        var sym = d.SymbolFor(prefix);
        if (sym == null || sym.islist)
        {
          ErrorManagement.WriteToLog("Transfer Smart Data: ERROR using node path " + prefix + ": terminal node does not resolve to a transferrable symbol.\r\n");
          return;
        }
        // The source read has ten seconds, and ThrowOnTimeout is set for when that runs out.
        var se = new CT.SyncEval<object>(h => d.GetValueOf(h, prefix));
        se.ThrowOnTimeout = true;
        var val = se.Provide(TimeSpan.FromSeconds(10.0));
        // Null and empty values are copied only under Clear. An Exception value is always skipped.
        if (val==null)
        {
          if (lim != TransferLimit.Clear)
            return;
        }
        if (val is Exception)
          return;
        if (val != null && val.ToString().Length == 0)
        {
          if (lim != TransferLimit.Clear)
            return;
        }
        var setflags = SetFlags.Force;
        if (lim == TransferLimit.Preset)
          setflags |= SetFlags.Preset;
        var res = target.SetValueOf(targetprefix, val, setflags);
        // A null result is expected for an empty value. For a non-empty value it falls through and
        // is logged as "Unknown Error".
        if (res == null)
        {
          if (val == null || String.IsNullOrEmpty(val.ToString())) return; //expected null result since trans value is empty
        }

        var r = res as CTDataProviderBase;
        if (r != null)  // path expansion started
          return;
        Exception er = res as Exception;
        if (er == null) er = new Exception("Unknown Error");
        else if (er is HumanScentException) return;
        var m = Convert.ToString(er);
        if (m.Length > 50) m = m.Substring(0, 50) + "...";
        ErrorManagement.WriteToLog("Error overlaying value in smart data init: path " + targetprefix + ": " + m +"\r\n");
        
      }

    }

    /// <summary>
    /// The scheme is found in the target's smart data using the source's scheme id. It returns
    /// false when the scheme is missing, the source's item key is empty, or the scheme has no "dna"
    /// children. The walk runs inside a "smart" SyncWrap. Afterwards the item key, in 32-digit "N"
    /// form, is written with the Transfer flag under a forms path built from the scheme id.
    /// </summary>
    public static bool TransferSmartData(CTDataProviderBase d, CTDataProviderBase target, string onpath, TransferLimit lim)
    {
      var sd = TorraVio.smartdata.FindSmart(null, target);
      if (sd == null) return false;
      var schemeid = SmartItems.GetScheme(d).GetValueOrDefault();
      var scheme = sd.FindScheme(schemeid);
      if (scheme == null) return false;
      var ik = SmartItems.GetItemKey(d).GetValueOrDefault();
      if (ik == Guid.Empty) return false;
      var dna = scheme.Element("dna");
      if (dna == null || !dna.HasElements)
        return false;
      onpath = onpath ?? String.Empty;

      using (new Policy.SyncWrap("smart"))
      {
        foreach (var node in dna.Elements())
          WalkTransfer(String.Empty, node, d, onpath, target, lim);
      }

      //tie transferred data to form if is tied to a form
      var mydspath = TorraVio.dna.JoinPath(onpath, "forms:86/1/_" + schemeid.ToString("N"));
      target.SetValueOf(mydspath, ik.ToString("N"), SetFlags.Transfer);
      return true;
    }

    /// <summary>
    /// The same as TransferSmartData with the Normal limit.
    /// </summary>
    public static bool OverlaySmartData(CTDataProviderBase src, CTDataProviderBase target, string onpath)
    {
      return TransferSmartData(src, target, onpath, TransferLimit.Normal);
    }


  }


}

namespace ExtendedDataSpace
{
  /// <summary>
  /// Only a path whose first '.'-separated segment is "all" returns anything: the session
  /// EmailMonitor's pulled list, copied with ToList. Any other path, or a missing session or
  /// monitor, gives null.
  /// </summary>
  [Provider]
  public class EmailDS : CTDataProviderWrapper
  {
    public EmailDS(CTDataProviderBase b) : base(b) { }

    [DataSpace("email")]
    public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
    {
      if (orig == null) return null;
      return new EmailDS(orig);
    }
    public override object GetValueOf(IHandle cb, string path)
    {
      if (String.IsNullOrWhiteSpace(path)) return null;
      if (this.wrapped==null) return null;
      var pat = path.Split(new[] { '.' });
      switch (pat[0])
      {
        case "all":
          if (this.wrapped.Session == null)
          {
            return null;
          }
          var em = this.wrapped.Session.Get<CTData.EmailMonitor>(cb, "EmailMonitor");
          if (em == null)
          {
            return null;
          }
          return em.pull_precurrent.Get(cb).ToList();
      }
      return null;

    }
  }
}

namespace ExtendedDataSpace
{
  [Provider]
  public class EnumDS : CTDataProviderWrapper
  {
    public EnumDS(CTDataProviderBase b) : base(b) { }

    [DataSpace("enum")]
    public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
    {
      if (orig == null) return null;
      return new EnumDS(orig);
    }
    /// <summary>
    /// Reads the same path from the wrapped provider and joins each list entry's SafeSerial with
    /// spaces. Null and Exception values pass through unchanged, and an empty list gives null.
    /// </summary>
    public override object GetValueOf(IHandle cb, string path)
    {
      if (String.IsNullOrWhiteSpace(path)) return null;
      if (this.wrapped == null) return null;
      var val = this.wrapped.GetValueOf(cb, path);
      if (val==null) return val;
      if (val is Exception) return val;
      var al = this.wrapped.ConvertToList(val);
      if (al==null || !al.Any()) return null;
      return String.Join(" ", al.Select(ta => ta.SafeSerial));

    }
  }
}

namespace ExtendedDataSpace
{
  /// <summary>
  /// A plain holder of four settable properties with no logic of its own.
  /// </summary>
  public class spot
  {
    public int pg { get; set; }
    public string ord { get; set; }
    public string esignby { get; set; }
    public bool ok { get; set; }
  }
}

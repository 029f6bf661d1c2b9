/*
 * Builds the observable list of credit vendors from a vendor XML document, with base URLs
 * optionally replaced from a local customization file. Fill runs once: it loads overrides into
 * customization keyed by vendor Id, processes a local alternate copy of the resource if one
 * exists, and also starts a web fetch, with both routes going through ProcessReply. ProcessReply
 * turns each vendor element into a profile with CreateVendor, applies any override, records it in
 * DefinedVendors, then ExpandSubKey rebuilds the visible collection with per-subkey clones in a
 * fixed sort order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using CommonExtensions;
using CT;
using CT.Net;

using Area = System.Windows.Application;

namespace CreditReport {

  /// <summary>
  /// This is a collection subtype. In that it SHOULD currently be bound only to ObservableCollection&lt;Vendor>, that's 
  /// how it's typed here: technically we could use Collection&lt;ProfileBound> but I currently see absolutely no reason to.
  /// </summary>
  public class AllVendorList : ObservableCollection<Vendor> {
    /// <summary>
    /// Each vendor element's "base" attribute is matched against these by Name, and the defined
    /// vendor is a clone of the match.
    /// </summary>
    List<ProfileBound> BaseVendors = new List<ProfileBound>(new ProfileBound[] { new MismoV2_1(), new MismoV2_3() });
    List<ProfileBound> DefinedVendors = new List<ProfileBound>();

    void ProcessError(Exception ex) {
      Add(new ErrorVendor("ERROR: " + ex.Message));
    }

    /// <summary>
    /// Problems come back as an ErrorVendor instead of an exception. Name and Id uniqueness is
    /// checked only against vendors already in DefinedVendors, so when two elements share a name,
    /// the later one becomes the error.
    /// </summary>
    Vendor CreateVendor(XElement x) {
      var bclass = x.AttributeVal("base");
      var b = BaseVendors.FirstOrDefault(bv => bv.Name == bclass);
      if (b == null) return new ErrorVendor("No such credit vendor base class: '" + bclass + "'");

      string nam = x.AttributeVal("Name");
      if (string.IsNullOrEmpty(nam)) return new ErrorVendor("ERROR: Unnamed vendor");
      if (DefinedVendors.Any(alred => alred.Name == nam)) return new ErrorVendor("ERROR: repeat of vendor name '" + nam + "'");

      var id = x.AttributeVal("Id");
      if (string.IsNullOrEmpty(id)) return new ErrorVendor("ERROR: vendor has no Id attribute");
      Guid uuid = Guid.Empty;
      if (!Guid.TryParse(id, out uuid)) return new ErrorVendor("ERROR: bad Id value: " + id);
      if (uuid == Guid.Empty) return new ErrorVendor("ERROR: vendor id cannot be empty");
      if (DefinedVendors.Any(alred => alred.UUID == uuid)) return new ErrorVendor("ERROR: repeat of vendor id '" + uuid + "'");

      var prf = (b.Clone(nam, uuid) as ProfileBound);
      prf.ExtractFromXml(x);

      // Each code-behind attribute is optional, but one that is present and does not resolve
      // replaces the whole vendor with an error, even after its XML was extracted.
      if (x.Attribute("SendUri") != null) {
        var sfun = VendorCodeBehinds.GetSendUri(x.AttributeVal("SendUri"));
        if (sfun == null) { return new ErrorVendor("Cannot Find the SendUri code-behind for " + nam); }
        prf.senduri = sfun;
      } if (x.Attribute("PostData") != null) {
        var pfun = VendorCodeBehinds.GetPostData(x.AttributeVal("PostData"));
        if (pfun == null) { return new ErrorVendor("Cannot Find the PostData code-behind for " + nam); }
        prf.postdata = pfun;
      } if (x.Attribute("SpecialPreparation") != null) {
        var afun = VendorCodeBehinds.GetSpecialPrep(x.AttributeVal("SpecialPreparation"));
        if (afun == null) { return new ErrorVendor("Cannot Find the SpecialPreparation code-behind for " + nam); }
        prf.specialprep = afun;
      }

      return prf;
    }

    /// <summary>
    /// Filled by Fill from the local customization file and keyed by vendor Guid.
    /// </summary>
    Dictionary<Guid, Override> customization = new Dictionary<Guid, Override>();

        /// <summary>
        /// Only a non-empty URL from the override is applied; other override fields are ignored
        /// here.
        /// </summary>
        void ApplyCustom(ProfileBound pb) {
      Override ov;
      if (!customization.TryGetValue(pb.UUID, out ov)) return;

      if (!string.IsNullOrEmpty(ov.URL)) pb._baseuri = ov.URL;
    }

    public class Override : ProfileBound {
    }

    void ProcessReply(string reply) {
      if (string.IsNullOrEmpty(reply)) return;//  e.g. Manual credit report
      reply = reply.RemoveUTF8();
      try {
        var x = XElement.Parse(reply, LoadOptions.PreserveWhitespace);
        var vendors = x.Elements("vendor");

        foreach (var vxe in vendors) {
          var pb = CreateVendor(vxe) as ProfileBound;
          if (pb != null) {
            ApplyCustom(pb);
            DefinedVendors.Add(pb);
          }
        }
        // Runs once after every vendor element in this reply has been processed.
        ExpandSubKey();
      } catch (Exception ex) { ProcessError(ex); }
    }

    internal void ExpandSubKey() {
      var setOut = new List<Vendor>(DefinedVendors.SelectMany(df => {
        if (df is ErrorVendor) return new Vendor[] { df };
        var skeys = ProfileManager.Query(ExpandSubKey, df.UUID.ToString("N"), XName.Get("subkey"));
        if (skeys == null || !skeys.Any()) return new Vendor[] { df };
        // The result holds the base vendor first, then one entry per subkey.
        var clones = skeys.Select(ski => FindOrCreateClone(df, ski)).ToList();
        clones.Insert(0, df);
        return clones.ToArray();
      }));
      // Usability is compared first, then default, then deprecation, then display text. For
      // example, a usable but deprecated vendor sorts ahead of an unusable default one.
      setOut.Sort((a1, a2) => {
        if (a1.IsUsable != a2.IsUsable) return a1.IsUsable ? -1 : 1;
        if (a1.IsDefault != a2.IsDefault) return a1.IsDefault ? -1 : 1;
        if (a1.IsDeprecated != a2.IsDeprecated) return a1.IsDeprecated ? 1 : -1;
        return a1.ToString().CompareTo(a2.ToString());
      });
      CTUtil.UpdateValueCollection(this, setOut);
    }

    /// <summary>
    /// A blank subkey returns the defined vendor itself. Otherwise the clone is cached under a key
    /// built from UUID and subkey, so later rebuilds reuse the same clone object.
    /// </summary>
    Vendor FindOrCreateClone(Vendor of, string subkey) {
      if (string.IsNullOrEmpty(subkey) || subkey.Trim().Length==0) {
        return DefinedVendors.FirstOrDefault(dv => dv.UUID == of.UUID);
      }
      var key = Vendor.KeyFromParts(of.UUID, subkey);
      Vendor clo = null;
      if (!cloned.TryGetValue(key,out clo) || clo==null) {
        clo = of.Clone(subkey);
        cloned[key] = clo;
      }
      return clo;
    }
    Dictionary<string, Vendor> cloned = new Dictionary<string, Vendor>();

    /// <summary>
    /// Set before any work is done, so any later call to Fill returns at once.
    /// </summary>
    bool filled = false;
    internal void Fill() {
      if (filled) return;
      filled = true;
      var custp = @"C:/TEST/loan/creditvendors-custom.xml";
      if (File.Exists(custp)) {
        try {
          var xe = XElement.Load(custp);
          // Entries without a parseable, non-empty Id are skipped, a repeated Id keeps the last
          // entry, and any load error is swallowed.
          customization.Clear();
          foreach (var vxe in xe.DescendantsAndSelf("vendor")) {
            var id = vxe.AttributeVal("Id");
            if (string.IsNullOrEmpty(id)) continue;
            var uuid = Guid.Empty;
            if (!Guid.TryParse(id, out uuid)) continue;
            if (uuid == Guid.Empty) continue;
            var ov = new Override() { uuid = uuid };
            ov.ExtractFromXml(vxe);
            customization[ov.UUID] = ov;
          }
        } catch { }
      }
      var uri = Values.StaticResource("loan", "creditvendors.xml");
      var fufn = TestSupport.TestAlternate(uri);
      // When the local alternate file exists it is processed right away, and the web fetch below
      // still runs.
      if (fufn != null) { ProcessReply(File.ReadAllText(fufn)); }
      var wm = new WebManager("Fetching credit vendor information") {
        Url = uri, InMainThread = TrackedJob.InMainThread, OnError = ProcessError,
        RetryCount = 2, AskUserToRetry = ErrorManagement.AbortRetryIgnore,
      };

      wm.Fetch(ProcessReply);
    }

    /// <summary>
    /// Returns null when no vendor is marked default.
    /// </summary>
    public Vendor DefaultVendor { get { return this.FirstOrDefault(v => v.IsDefault); } }

    public void Refresh() {
      foreach (var pb in this) pb.Refresh();
    }

  }//  AllVendorList class

}//  CreditReport namespace

/*
 * Builds folder records from XML elements and copies them between instances. Two PullField flags
 * record whether the data is still indeterminate and whether its references are stable. From
 * rejects an element unless it has a positive appid and a parseable, non-empty uuid. It then fills
 * the properties from attributes, parsing the numbers and dates. Finally it marks the result
 * determinate and stable. The constructor is internal, so outside code obtains instances through
 * From.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using CT;
using CT.Net;

namespace BankBoxPortal
{
  public class FI : CT.IFolder
  {
    /// <summary>
    /// The initializer value is overwritten, since the constructor sets both flags from its
    /// arguments.
    /// </summary>
    public PullField<bool> pullf_indeterminate = new PullField<bool>(true);
    public PullField<bool> pullf_referenceStable = new PullField<bool>(true);


#region Internal
    // Mustn't be publicly user-constructable.
    internal FI(bool indet = true, bool stable = false)
    {
      pullf_indeterminate.Set(indet);
      pullf_referenceStable.Set(stable);
    }

    public bool CheckedOutAbs
    {
      // Any positive id counts as checked out, while zero, for example from an unparsable
      // attribute, means not checked out.
      get { return CheckedOutByAbs > 0; }
    }

    public long CheckedOutByAbs { get; internal set; }

    public string CheckedOutBySessionAbs { get; internal set; }

    public long CompanySync { get; internal set; }

    public DateTime CreatedAbs { get; internal set; }

    public long CreatorSync { get; internal set; }

    public bool? FolderViableAbs { get; internal set; }

    public long IdSync { get; internal set; }

    public long Length { get; internal set; }

    public bool LoadedAbs
    {
      get { return false; }
    }

    public DateTime? NextActionAbs { get; internal set; }

    public bool Seed { get; internal set; }

    public string target { get; internal set; }

    public Guid UUIDAbs { get; internal set; }

    public string FolderName { get; internal set; }

    public string Status { get; internal set; }

    public DateTime Accessed { get; internal set; }

    public string Error { get; internal set; }

    public void Transfer(FI dest)
    {
      // Copying onto itself or onto null does nothing, and Accessed, Error and both flags on dest
      // are left unchanged.
      if (ReferenceEquals(this, dest)) return;
      if (dest == null) return;

      dest.CheckedOutByAbs = CheckedOutByAbs;
      dest.CheckedOutBySessionAbs = CheckedOutBySessionAbs;
      dest.CompanySync = CompanySync;
      dest.CreatedAbs = CreatedAbs;
      dest.CreatorSync = CreatorSync;
      dest.FolderName = FolderName;
      dest.FolderViableAbs = FolderViableAbs;
      dest.IdSync = IdSync;
      dest.Length = Length;
      dest.NextActionAbs = NextActionAbs;
      dest.Seed = Seed;
      dest.Status = Status;
      dest.target = target;
      dest.UUIDAbs = UUIDAbs;
    }

    static public long AsLong(string s)
    {
      long l = 0;
      // Null, non-numeric or out-of-range text yields 0, so "42" gives 42 and "abc" gives 0.
      if (!long.TryParse(s, out l)) l = 0;
      return l;
    }

    static public FI From(XElement from)
    {
      if (from == null) return null;

      long lid = AsLong(from.AttributeVal("appid"));
      // A zero or negative appid, including any value AsLong turned into 0, rejects the element.
      if (lid <= 0) return null;

      string sguid = from.AttributeVal("uuid");
      if (string.IsNullOrWhiteSpace(sguid)) return null;

      Guid guid;
      if (!Guid.TryParse(sguid, out guid) || guid == Guid.Empty) return null;

      FI f = new FI(indet: true, stable: false) {
        IdSync = lid,
        UUIDAbs = guid,
        CreatedAbs = DateTime.MinValue,
        Accessed = DateTime.MinValue,
      };

      // FI's have a real, valid UUID.
      f.Seed = from.Attributes("seed").Any(sd => sd.Value == "True");
      f.Status = from.AttributeVal("status");
      f.CheckedOutByAbs = AsLong(from.AttributeVal("checkedOutBy"));
      f.CheckedOutBySessionAbs = from.AttributeVal("checkedOutBySession");
      f.CreatorSync = AsLong(from.AttributeVal("customer"));
      f.CompanySync = AsLong(from.AttributeVal("provider"));
      f.target = from.AttributeVal("target");

      // Stays DateTime.MinValue when no valid creation date is given in XML.
      string created = from.AttributeVal("createdon");
      // An unparsable createdon is ignored rather than thrown.
      if (!string.IsNullOrEmpty(created))
      {
        DateTime dt;
        if (DateTime.TryParse(created, out dt)) f.CreatedAbs = dt;
      }

      // These use DateTime.Parse, so a present but malformed value throws FormatException instead
      // of being skipped.
      if (from.Attribute("nextaction") != null)
        f.NextActionAbs = DateTime.Parse(from.Attribute("nextaction").Value); 

      if (from.Attribute("lastmodified") != null)
        f.Accessed = DateTime.Parse(from.Attribute("lastmodified").Value);  // might be DateTime.Min if not given in XML.

      f.Length = AsLong(from.AttributeVal("contentLength"));

      // Only the exact text "True" matches, so "true" leaves FolderViableAbs null, and nothing
      // here ever sets it false.
      if (from.Attributes("folderviable").Any(a => a.Value == "True"))
      {
        f.FolderViableAbs = true;
      }

      f.FolderName = from.AttributeVal("name");

      // We loaded from XML, we got what we got.
      f.pullf_indeterminate.Set(false);
      f.pullf_referenceStable.Set(true);   // We have both an id (long) and a UUID, which are networkwide, never changing numbers, so true.
      return f;
    }
  }
#endregion Internal public
}

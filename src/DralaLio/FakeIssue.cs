/*
 * Holds one issue as editable properties for waiver screens. Setting ProposedWaiver raises change
 * notices for itself and for WaiverValid, which is true only when the text has non-space
 * characters. Age is null until Noticed is set.
 */
using System;
using BriveRex;
using CT;

namespace DralaLio
{
  public class FakeIssue : PropertyNotifier, IWaivable
  {
    public bool WaiverValid
    {
      get { return !string.IsNullOrEmpty(pw) && pw.Trim().Length > 0; }
    }

    public bool NeedsExplanation
    {
      get { return true; }
    }

    public bool Acknowledged { get; set; }

    private string pw;
    public string ProposedWaiver
    {
      get
      {
        return pw;
      }
      set
      {
        pw = value;
        _Raise("ProposedWaiver");
        _Raise("WaiverValid");
      }
    }

    public string FullComment { get; set; }

    public DateTime? Expected { get; set; }

    public DateTime? Noticed { get; set; }

    public string Age
    {
      get
      {
        if (!Noticed.HasValue)
          return null;
        return Issue.AgeFrom(Noticed.Value);
      }
    }

    public void CommitWaiver()
    {
    }
  }
}

using System;
using CT;

namespace SuperPayment
  {
  public class PaymentShapes : payshape.PaymentSeries
    {
    public string script = null;

    public void Reset()
      {
      script = null;
      Clear();
      }

    /// <summary>
    /// Input starting with '=' is kept as a script after the '=' is removed, and no sequence is
    /// scanned. Anything else is parsed as a payment series.
    /// </summary>
    public void Scan(string s)
      {
      Reset();
      if (string.IsNullOrEmpty(s)) return;
      s = s.TrimStart();
      if (s.Length==0) return;
      // IF starts with = tis is a script with no numeric value other than a constant
      if (s[0]=='=')
        {
        script = s.Substring(1);
        }
      else
        // otherwise it is the base class with sequenced values
        base.Scan(s);
      }
    }
}

/*
 * Turns one SignData into positioned elements for the signature layer. A date block comes first
 * when the entry has a date box. Checks then run in order, and the first failure adds a red
 * errorblock over the ink area and returns. Biometric entries pass when an image is recovered from
 * the stored data with the document hash. Other entries pass when a seal recomputed from the
 * signer and hash matches the stored seal. A passing entry becomes the signer's image when
 * e-signed and one is available, otherwise a text line.
 */
using CT;
using CTData;
using BriveRex;
using FormClass;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DralaLio
{
  public class MergedSignature
  {
    /// <summary>
    /// Red wrapping message placed over the entry's ink area, used by every failure path.
    /// </summary>
    static public TextBlock errorblock(string msg, SignData f)
    {
      TextBlock rt = new TextBlock()
      {
        Background = Brushes.Red,
        Foreground = Brushes.White,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12.2,
        VerticalAlignment = VerticalAlignment.Top,
        HorizontalAlignment = HorizontalAlignment.Left,
      };
      rt.Text = msg;
      Thickness? t = Corners<Thickness>.From(f.ink);
      rt.SetLocation(t.Value);
      return rt;
    }

    static public List<FrameworkElement> From(SignData s, string hasher)
    {
      List<FrameworkElement> rl = new List<FrameworkElement>();
      // A null entry yields an empty list rather than an error block.
      if (s == null) return rl;

      if (s.datebox != null)
      {
        TextBlock t = new TextBlock()
        {
          HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
          VerticalAlignment = System.Windows.VerticalAlignment.Top,
          TextWrapping = System.Windows.TextWrapping.Wrap,
          FontSize = 12.2,
        };

        Thickness? dt;
        // A signed entry without a time keeps an empty date block; datefmt overrides the default
        // month-day-year format.
        if (s.issigned)
        {
          if (s.when.HasValue)
          {
            string fmt = "MMM d, yyyy";
            string fmts = s.datefmt;
            if (!string.IsNullOrEmpty(fmts))
              fmt = fmts;
            t.Text = s.when.Value.ToString(fmt);
          }
        }
        else
        {
          t.Text = "Date?";
          t.Background = Brushes.Red;
          t.Foreground = Brushes.White;
        }
        dt = Corners<Thickness>.From(s.datebox);
        t.SetLocation(dt.Value);
        rl.Add(t);
      }

      // Unsigned entries stop here, before the hash is read, so a null hash from DocMerger is
      // harmless for them.
      if (!s.issigned)
      {
        rl.Add(errorblock("Signature Needed", s));
        return rl;
      }

      if (string.IsNullOrEmpty(hasher))
      {
        rl.Add(errorblock("Cannot retrieve document thumbprint", s));
        return rl;
      }

      if (s.isbiometric)
      {
        if (string.IsNullOrEmpty(s.biometric))
        {
          rl.Add(errorblock("Signature information missing.", s));
          return rl;
        }
        if (SignRec.ImageRecovery == null)
        {
          rl.Add(errorblock("Image retrieval not defined.", s));
          return rl;
        }
        // A null image is taken as a mismatch between the stored data and the current hash.
        ImageSource wim = SignRec.ImageRecovery(s.biometric, hasher);
        if (wim == null)
        {
          rl.Add(errorblock("Signature not valid: document may have changed", s));
          return rl;
        }
        Image bm = new Image()
        {
          Source = wim,
          VerticalAlignment = VerticalAlignment.Top,
          HorizontalAlignment = HorizontalAlignment.Left,
          Stretch = Stretch.Fill,
          MaxWidth = 200,
        };
        bm.SetLocation(Corners<Thickness>.From(s.ink).Value);
        rl.Add(bm);
        return rl;
      }

      if (string.IsNullOrEmpty(s.by))
      {
        rl.Add(errorblock("Certifier missing", s));
        return rl;
      }
      if (string.IsNullOrEmpty(s.seal))
      {
        rl.Add(errorblock("Certification not valid: document is unsealed.", s));
        return rl;
      }

      // The E! prefix makes e-signed and certified seals differ for the same signer and hash.
      string pre = s.esigned ? "E!" : string.Empty;
      string chksum = SignRec.GetSeal(pre + s.by + hasher);
      if (chksum != s.seal)
      {
        rl.Add(errorblock("Certification not valid: document may have changed.", s));
        return rl;
      }
      if (s.esigned && SignRec.ImageForUser != null)
      {
        ImageSource sigimage = SignRec.ImageForUser(s.by);
        if (sigimage != null)
        {
          Image ibm = new Image()
          {
            Source = sigimage,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Stretch = Stretch.Fill,
            MaxWidth = 200,
          };
          ibm.SetLocation(Corners<Thickness>.From(s.ink).Value);
          rl.Add(ibm);
          return rl;
        }
      }

      // otherwise, turn it into a text block.
      {
        TextBlock t = new TextBlock()
        {
          TextWrapping = System.Windows.TextWrapping.Wrap,
          FontSize = 12.2,
          VerticalAlignment = System.Windows.VerticalAlignment.Top,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        string msg = null;
        if (s.esigned)
          msg = "E-Signed by " + s.by;
        else
          msg = "Certified by " + s.by;
        // The date goes into the text only when no date box shows it, so it never appears twice.
        if (s.when.HasValue && s.datebox == null)
        {
          msg += s.when.Value.ToString(" - MMM d, yyyy");
        }
        t.Text = msg;
        t.SetLocation(Corners<Thickness>.From(s.ink).Value);
        rl.Add(t);
        return rl;
      }
    }
  }
}

using System;
using System.Linq;
using System.Text;
namespace BriveRex
{
  /// <summary>
  /// This class knows how to lay out characters in chart form.
  /// Binding the Staggered property to a TextBlock, with ancilary settings
  /// - FontSizeValue = LH
  /// - LineHeightValue = RLH
  /// - LineStackingStrategyValue = BlockLineHeight
  /// - TextLeadingTrimSpecValue = VisualWithTrailing
  /// - StackPanelChartFontSpacingValue = true
  /// results in the string "Text" being spread across TotalHeight units
  /// </summary>
  public class diagdata
  {const double minheight = 800;
    string _txt = null;
    double totalheight = minheight;
    public double LH {get;internal set;}
    public double RLH {get {return LH;}}
    public string Staggered { get; internal set; }
    /// <summary>The text to be transformed</summary>
    public string Text
    {get { return _txt;}
      set
      {if (string.Equals(_txt,value)) return;_txt=value;DoLayout();}}

    public double TotalHeight
    {get {return totalheight;}
      set
      {if (value <minheight) value = minheight;
        if (value == totalheight) return;
        totalheight = value;DoLayout();}}
    private void DoLayout()
    {var t = Text;
      // Null, empty or whitespace-only text gives no staggered string and LH 10.
      if (string.IsNullOrEmpty(t))
      {Staggered = null;
        LH = 10;
        return;
      }
      t = t.Trim();
      var l = t.Length;
      if (l == 0)
      {Staggered = null;
        LH = 10;
        return;
      }
      // Line height is TotalHeight over the trimmed length: 800 over "Text" gives 200 per
      // character.
      var lh = TotalHeight / l;
      var sb = new StringBuilder();
      var indent = 0;
      // Each character gets its own line, indented by its index: "Text" becomes "T", " e", "  x",
      // "   t".
      foreach(var c in t)
      {for(var i=0;i<indent;i++)sb.Append(' ');
        indent+=1;
        sb.Append(c);
        sb.Append("\r\n");
      }
      t = sb.ToString();
      // Removes the final line break.
      Staggered = t.TrimEnd();
      LH = lh;
    }

    public diagdata()
    { LH = 10;}
  }
}

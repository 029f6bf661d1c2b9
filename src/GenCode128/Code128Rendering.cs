using System.Collections.Generic;
using Barcoding;

namespace GenCode128
{
  /// <summary>
  /// Turns the codes of a Code128Content into bar widths.
  /// </summary>
  public static class Code128Rendering
  {
    /// <summary>
    /// The quiet zone on each side is 10 modules wide.
    /// </summary>
    const int cQuietWidth = 10;

    /// <summary>
    /// Every module is BarWeight wide. Without a quiet zone the widths start with a bar; with one
    /// they start and end with the white quiet zone.
    /// </summary>
    public static BarCodeResult MakeBarcodeImage(string InputData, int BarWeight, bool AddQuietZone)
    {
      Code128Content content = new Code128Content(InputData ?? string.Empty);
      List<int> widths = new List<int>();
      if (AddQuietZone) widths.Add(cQuietWidth * BarWeight);
      foreach (int code in content.Codes)
        foreach (char c in Code128Code.Patterns[code])
          widths.Add((c - '0') * BarWeight);
      if (AddQuietZone) widths.Add(cQuietWidth * BarWeight);

      BarCodeResult result = new BarCodeResult();
      result.startsBlack = !AddQuietZone;
      result.SetWidths(widths);
      int total = 0;
      foreach (int w in result.barwidths) total += w;
      result.MinimumPixelWidth = total;
      result.MinimumPixelHeight = 1;
      return result;
    }
  }
}

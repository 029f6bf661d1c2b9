using System;
using System.Collections.Generic;
using System.Linq;

namespace Barcoding
{
  /// <summary>
  /// Code 39: each character is five bars and four spaces, three of the nine wide, with a narrow
  /// space between characters and '*' as start and stop.
  /// </summary>
  public class Code39
  {
    const int narrow = 2;
    const int wide = 5;
    const int quiet = 10 * narrow;

    /// <summary>
    /// Patterns give the nine elements bar first, 'w' wide and 'n' narrow; code is the value used
    /// for the modulo 43 check character.
    /// </summary>
    public static readonly chardata[] Table = Build(
      "0nnnwwnwnn", "1wnnwnnnnw", "2nnwwnnnnw", "3wnwwnnnnn", "4nnnwwnnnw", "5wnnwwnnnn", "6nnwwwnnnn",
      "7nnnwnnwnw", "8wnnwnnwnn", "9nnwwnnwnn", "Awnnnnwnnw", "Bnnwnnwnnw", "Cwnwnnwnnn", "Dnnnnwwnnw",
      "Ewnnnwwnnn", "Fnnwnwwnnn", "Gnnnnnwwnw", "Hwnnnnwwnn", "Innwnnwwnn", "Jnnnnwwwnn", "Kwnnnnnnww",
      "Lnnwnnnnww", "Mwnwnnnnwn", "Nnnnnwnnww", "Ownnnwnnwn", "Pnnwnwnnwn", "Qnnnnnnwww", "Rwnnnnnwwn",
      "Snnwnnnwwn", "Tnnnnwnwwn", "Uwwnnnnnnw", "Vnwwnnnnnw", "Wwwwnnnnnn", "Xnwnnwnnnw", "Ywwnnwnnnn",
      "Znwwnwnnnn", "-nwnnnnwnw", ".wwnnnnwnn", " nwwnnnwnn", "$nwnwnwnnn", "/nwnwnnnwn", "+nwnnnwnwn",
      "%nnnwnwnwn", "*nwnnwnwnn");

    static chardata[] Build(params string[] rows)
    {
      return rows.Select((r, i) => new chardata { c = r[0], pattern = r.Substring(1), code = r[0] == '*' ? -1 : i }).ToArray();
    }

    string humantext = string.Empty;

    /// <summary>
    /// Lower case letters are encoded as upper case; any other character outside the table is
    /// refused. The check character is the sum of the codes modulo 43.
    /// </summary>
    public BarCodeResult encode(string data, bool checkDigit, bool addQuietZone)
    {
      string text = (data ?? string.Empty).ToUpperInvariant();
      List<chardata> chars = new List<chardata>();
      foreach (char ch in text)
      {
        chardata cd = Table.FirstOrDefault(t => t.c == ch && t.code >= 0);
        if (cd == null) throw new ArgumentException("Code 39 cannot encode the character '" + ch + "'");
        chars.Add(cd);
      }
      if (checkDigit)
      {
        int sum = chars.Sum(cd => cd.code);
        chars.Add(Table[sum % 43]);
      }
      humantext = "*" + new string(chars.Select(cd => cd.c).ToArray()) + "*";

      chardata star = Table.Last();
      List<int> widths = new List<int>();
      if (addQuietZone) widths.Add(quiet);
      bool first = true;
      foreach (chardata cd in new[] { star }.Concat(chars).Concat(new[] { star }))
      {
        if (!first) widths.Add(narrow);
        first = false;
        foreach (char p in cd.pattern) widths.Add(p == 'w' ? wide : narrow);
      }
      if (addQuietZone) widths.Add(quiet);

      BarCodeResult result = new BarCodeResult();
      result.startsBlack = !addQuietZone;
      result.SetWidths(widths);
      result.MinimumPixelWidth = widths.Sum();
      result.MinimumPixelHeight = 1;
      return result;
    }

    /// <summary>
    /// The text of the last encode, between the '*' start and stop marks, check character included.
    /// </summary>
    public string getHumanText()
    {
      return humantext;
    }
  }
}

namespace GenCode128
{
  /// <summary>
  /// The Code 128 symbol table (code sets A and B) and the rules for picking codes for characters.
  /// </summary>
  public static class Code128Code
  {
    public enum CodeSetAllowed
    {
      CodeA,
      CodeB,
      Both
    }

    const int cSHIFT = 98;
    const int cCODEA = 101;
    const int cCODEB = 100;
    const int cSTARTA = 103;
    const int cSTARTB = 104;
    const int cSTOP = 106;

    /// <summary>
    /// Bar and space widths in modules, bar first, for codes 0 to 106 (106 is the stop pattern,
    /// which has a seventh, final bar).
    /// </summary>
    public static readonly string[] Patterns = {
      "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
      "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
      "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
      "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
      "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
      "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
      "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
      "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
      "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
      "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
      "114131", "311141", "411131", "211412", "211214", "211232", "2331112" };

    /// <summary>
    /// Control characters (below 32) exist only in set A, lower case and 96-127 only in set B.
    /// </summary>
    public static CodeSetAllowed CodesetAllowedForChar(int CharAscii)
    {
      if (CharAscii >= 32 && CharAscii <= 95) return CodeSetAllowed.Both;
      return (CharAscii < 32) ? CodeSetAllowed.CodeA : CodeSetAllowed.CodeB;
    }

    static bool CharCompatibleWithCodeset(int CharAscii, CodeSet currcs)
    {
      CodeSetAllowed csa = CodesetAllowedForChar(CharAscii);
      return csa == CodeSetAllowed.Both
        || (csa == CodeSetAllowed.CodeA && currcs == CodeSet.CodeA)
        || (csa == CodeSetAllowed.CodeB && currcs == CodeSet.CodeB);
    }

    /// <summary>
    /// The symbol value of a character, the same in both sets: 32-127 map to 0-95, and the set A
    /// controls 0-31 map to 64-95.
    /// </summary>
    static int CodeValueForChar(int CharAscii)
    {
      return (CharAscii >= 32) ? CharAscii - 32 : CharAscii + 64;
    }

    public static int StartCodeForCodeSet(CodeSet cs)
    {
      return cs == CodeSet.CodeA ? cSTARTA : cSTARTB;
    }

    public static int StopCode()
    {
      return cSTOP;
    }

    /// <summary>
    /// Codes for one character. When the character is not in the current set, the set is switched
    /// if the next character also needs the other set, and otherwise the character alone is
    /// shifted, leaving CurrCodeSet as it was.
    /// </summary>
    public static int[] CodesForChar(int CharAscii, int LookAheadAscii, ref CodeSet CurrCodeSet)
    {
      if (CharCompatibleWithCodeset(CharAscii, CurrCodeSet))
        return new int[] { CodeValueForChar(CharAscii) };

      if (LookAheadAscii != -1 && !CharCompatibleWithCodeset(LookAheadAscii, CurrCodeSet))
      {
        int sw = (CurrCodeSet == CodeSet.CodeA) ? cCODEB : cCODEA;
        CurrCodeSet = (CurrCodeSet == CodeSet.CodeA) ? CodeSet.CodeB : CodeSet.CodeA;
        return new int[] { sw, CodeValueForChar(CharAscii) };
      }
      return new int[] { cSHIFT, CodeValueForChar(CharAscii) };
    }
  }
}

/*
 * Turns an ASCII string into Code 128 symbol values: a start code chosen from the first two
 * characters, then each character's codes, a position-weighted checksum modulo 103, and the stop
 * code. The constructor does all the work, and Codes returns the stored array.
 */
using System.Collections;

namespace GenCode128
{
	public class Code128Content
	{
    private int[] mCodeList;

    public Code128Content(string AsciiData)
    {
      mCodeList = StringToCode128(AsciiData);
    }

    public int[] Codes
    {
      get { return mCodeList; }
    }

    /// <summary>
    /// Each of the first two characters adds 1 if only CodeA allows it and subtracts 1 if only
    /// CodeB does. CodeA wins only on a positive total, so ties, including empty input, go to
    /// CodeB.
    /// </summary>
    private CodeSet GetBestStartSet(Code128Code.CodeSetAllowed csa1,
      Code128Code.CodeSetAllowed csa2)
    {
      int a = 0;

      a += (csa1 == Code128Code.CodeSetAllowed.CodeA) ? 1 : 0;
      a += (csa1 == Code128Code.CodeSetAllowed.CodeB) ? -1 : 0;

      a += (csa2 == Code128Code.CodeSetAllowed.CodeA) ? 1 : 0;
      a += (csa2 == Code128Code.CodeSetAllowed.CodeB) ? -1 : 0;

      return (a > 0) ? CodeSet.CodeA : CodeSet.CodeB;
    }

    private int[] StringToCode128(string AsciiData)
    {
      byte[] StringBytes = System.Text.Encoding.ASCII.GetBytes(AsciiData);

      Code128Code.CodeSetAllowed csa1 = (StringBytes.Length > 0) ? 
        Code128Code.CodesetAllowedForChar(StringBytes[0]) : 
        Code128Code.CodeSetAllowed.Both;
      Code128Code.CodeSetAllowed csa2 = (StringBytes.Length > 1) ? 
        Code128Code.CodesetAllowedForChar(StringBytes[1]) : 
        Code128Code.CodeSetAllowed.Both;

      CodeSet startSet = GetBestStartSet(csa1, csa2);

      ArrayList VList = new ArrayList(StringBytes.Length + 3);

      VList.Add(Code128Code.StartCodeForCodeSet(startSet));

      for (int i = 0; i < StringBytes.Length; i++)
      {
        int nCurrChar = StringBytes[i];
        int nNextChar = (StringBytes.Length > (i + 1)) ? 
          StringBytes[i + 1] : -1;

        VList.AddRange(Code128Code.CodesForChar(nCurrChar, nNextChar, 
          ref startSet));
      }

      int nSum = (int)VList[0];
      
      for (int i = 1; i < VList.Count; i++)
      {
        // The start value has weight 1 and each later value its index, so 104 then 33 gives 137,
        // and 137 % 103 = 34.
        nSum += i * (int)VList[i];
      }

      VList.Add(nSum % 103);

      VList.Add(Code128Code.StopCode());

      int[] Result = VList.ToArray(typeof(int)) as int[];
      
      return Result;
    }

	
	}
}

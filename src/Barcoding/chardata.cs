/*
 * Plain record pairing a character with its pattern and numeric code.
 */
namespace Barcoding
{
  public class chardata
	{
		public char c;
		public string pattern;
		public int code;
	}

}

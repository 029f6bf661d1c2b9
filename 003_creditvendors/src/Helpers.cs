using System;
using System.Linq;
using System.Text;


namespace creditvendors
{
    /// <summary>
    /// Extension helpers for building form-encoded request bodies and query strings.
    /// </summary>
    public static class Helpers
    {
        public static readonly char[] safepunc = new char[] {
        '-', '_', '.', '!', '*', '\'', '(', ')'
    };

        public static string UrlEncode(this string inpu)
        {
            // Null and empty input both give an empty string.
            if (String.IsNullOrEmpty(inpu)) return String.Empty;
            StringBuilder res = new StringBuilder(inpu.Length);
            byte b2;
            foreach (char c in inpu)
            {
                if (char.IsLetterOrDigit(c))
                    res.Append(c);
                else if (safepunc.Contains(c))
                    res.Append(c);
                else if (c == ' ')
                    res.Append('+');
                else
                {
                    // Convert.ToByte throws OverflowException for any char above 255, so
                    // non-Latin-1 input fails here instead of being encoded.
                    b2 = Convert.ToByte(c);
                    res.Append('%');
                    // Yields exactly two uppercase hex digits, e.g. '&' becomes "%26".
                    res.Append(b2.ToString("X2"));
                }
            }
            return res.ToString();
        }

    }
}

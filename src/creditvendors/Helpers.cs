/*
 * URL-encodes strings for form and query values as an extension method on string, keeping ASCII
 * letters, digits and a small set of punctuation, turning spaces into "+", and percent-encoding
 * everything else byte by byte as UTF-8.
 */
using System;
using System.Linq;
using System.Text;


namespace creditvendors
{
    public static class Helpers
    {
        /// <summary>
        /// These are passed through unescaped alongside ASCII letters and digits.
        /// </summary>
        public static readonly char[] safepunc = new char[] {
        '-', '_', '.', '!', '*', '\'', '(', ')'
    };

        public static string UrlEncode(this string inpu)
        {
            if (String.IsNullOrEmpty(inpu)) return String.Empty;
            StringBuilder res = new StringBuilder(inpu.Length);
            byte b2;
            foreach (char c in inpu)
            {
                // The c < 128 check stops non-ASCII letters from passing through; for example, "é"
                // goes to the byte branch and becomes "%C3%A9".
                if (c < 128 && char.IsLetterOrDigit(c))
                    res.Append(c);
                else if (safepunc.Contains(c))
                    res.Append(c);
                else if (c == ' ')
                    res.Append('+');
                else
                {
                    // Other characters are encoded as their UTF-8 bytes.
                    foreach (byte b in Encoding.UTF8.GetBytes(c.ToString()))
                    {
                        b2 = b;
                        res.Append('%');
                        res.Append(b2.ToString("X2"));
                    }
                }
            }
            return res.ToString();
        }

    }
}

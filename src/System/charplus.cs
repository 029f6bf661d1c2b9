/*
 * Reports whether a character is a hexadecimal digit: anything Char.IsDigit accepts, or A to F in
 * either case.
 */
using System;

namespace System
{
    public class CharPlus
    {
        public static bool IsHexDigit(char c)
        {
            if (Char.IsDigit(c)) return true;
            var upper = Char.ToUpper(c);
            return upper >= 'A' && upper <= 'F';
        }
    }
}

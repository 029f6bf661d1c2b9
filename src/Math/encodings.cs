/*
 * Packs formula operands into bytes and reads them back: strings carry a marker byte holding or
 * announcing their length, decimals are split into four eight-digit groups whose non-zero parts
 * follow a flag byte, and symbols take four bytes. The first byte alone tells DecodeOperand which
 * form follows: 0 is zero, 64 a long string, 128 and above a short string, any other value a
 * number header. The ExpectedEncodeSize overloads return the same byte counts that EncodeStr and
 * EncodeDecimal write.
 */
using System;

namespace Math
{
    public class Encodings
    {
        /// <summary>
        /// Copies the bytes of CT.LittleEndian.Int(sz) to position and returns their count;
        /// DecodeOperand reads this length back as four bytes after the 64 marker.
        /// </summary>
        public static int EncodeJump(int sz, byte [] into, int position)
        {
            var pair = CT.LittleEndian.Int(sz);
            pair.CopyTo(into, position);
            return pair.Length;
        }

        /// <summary>
        /// Must agree with EncodeStr: one marker byte plus one byte per character, and four length
        /// bytes more once the string has 128 characters; e.g. 127 characters give 128, 128
        /// characters give 133.
        /// </summary>
        public static int ExpectedEncodeSize(string str)
        {
            if (String.IsNullOrEmpty(str))
                return 1;

            var size = 1 + str.Length;
            if (size > 128)
                size += 4;
            return size;            
        }
        public static int EncodeStr(string str, byte[] into, int offset)
        {
            var at = offset;
            if (String.IsNullOrEmpty(str))
            {
                // Null or empty is a lone 128, which DecodeOperand reads as a short string of
                // length 0.
                into[at++] = 128;
                return 1;
            }

            var len = str.Length;
            // Lengths 1 to 127 fit in the marker as 128 + len, e.g. 5 characters give 133; longer
            // strings get marker 64 followed by the length.
            if (len<128)
                into[at++] = Convert.ToByte(len + 128);

            else
            {
                into[at++] = 64;
                at += EncodeJump(len, into, at);
            }
            // ASCII gives one byte per character, so the byte count matches the length written
            // above.
            var data = System.Text.Encoding.ASCII.GetBytes(str);
            data.CopyTo(into, at);
            at += data.Length;
            return at-offset;
        }
        /// <summary>
        /// Splits num into four eight-digit groups: p[3] and p[2] are the high and low halves of a
        /// 16-digit integer part, p[1] and p[0] the first and last eight fraction digits. Negatives
        /// are stored as 10^16 + num, so integer parts from 5e15 up mean negative; e.g. 12.5 gives
        /// {0, 50000000, 12, 0} and -1 gives {0, 0, 99999999, 99999999}.
        /// </summary>
        static uint []fourparts(decimal num)
        {
            // Values beyond the range are clamped to the lowest negative and highest positive
            // patterns.
            if (num <= -5000000000000000M)
                return new [] { 0u, 0u, 0u, 50000000u };
            if (num >= 4999999999999999.9999999999999M)
                return new [] { 99999999u, 99999999u, 99999999u, 49999999u }; 

            var divN = 10000000000000000M;
            var n = divN;
            if (num < 0)
                n = n + num;
            else
                n = num;
            // A tiny negative such as -1e-20 makes 10^16 + num round to 10^16, which has no
            // 16-digit form, so it becomes zero.
            if (n >= divN)
                n = 0;
            var p = new uint[4];
            // The fixed format puts the separator at index 16 and rounds to 16 fraction digits, so
            // the substrings always land on whole digit groups.
            var s = n.ToString("0000000000000000.0000000000000000");
            p[0] = Convert.ToUInt32(s.Substring(17 + 8, 8));
            p[1] = Convert.ToUInt32(s.Substring(17, 8));
            p[2] = Convert.ToUInt32(s.Substring(8, 8));
            p[3] = Convert.ToUInt32(s.Substring(0, 8));
            return p;
        }

        /// <summary>
        /// Reverses fourparts: integer part f[3] * 10^8 + f[2], fraction (f[0] * 10^-8 + f[1]) *
        /// 10^-8, and 10^16 subtracted when the integer part is 5e15 or more, so {0, 0, 99999999,
        /// 99999999} becomes -1 again.
        /// </summary>
        static Decimal fromfour(uint[] f)
        {
            if (f == null || f.Length<4
                || f[0]>999999999
                || f[1]>999999999
                || f[2]>999999999
                || f[3]>999999999)
                throw new Exception("Invalid data for conversion to NumericOp");


            var B9  = new Decimal(100000000);
            var B17 = new Decimal(0.00000001);

            Decimal rl =  (Decimal)f[3] * B9;
            rl += (Decimal)f[2];

            var bignum = rl >= 5000000000000000;
            Decimal fraction = (Decimal)f[0] * B17;
            fraction += (Decimal)f[1];
            fraction *= B17;
            rl += fraction;

            if (bignum)
                rl -= 10000000000000000;
            return rl;

            
        }

        /// <summary>
        /// Mirrors EncodeDecimal: one header byte, four bytes per non-zero fraction group, then
        /// either all four bytes of p[2] plus p[3] without its trailing zero bytes, or p[2] alone
        /// trimmed the same way; for 12.5 that is 1 + 4 + 1 = 6.
        /// </summary>
        public static int ExpectedEncodeSize(decimal d)
        {
            var parts = fourparts(d);
            var sz = 1;
            if (parts[0] != 0) sz += 4;
            if (parts[1] != 0) sz += 4;
            if (parts[3] != 0)
            {
                sz += 8;
                var tr = CT.LittleEndian.Int((int)parts[3]);
                // Drops one byte for each zero among indexes 3 down to 1, stopping at the first
                // non-zero; index 0 is always counted.
                for (var i = 3; i > 0; i--, sz--)
                    if (tr[i] != 0)
                        break;
                return sz;
            }

            if (parts[2] != 0)
            {
                sz += 4;
                var tr = CT.LittleEndian.Int((int)parts[2]);
                for (var i = 3; i > 0; i--, sz--)
                    if (tr[i] != 0)
                        break;
            }
            return sz;
        }
        public static int EncodeDecimal(decimal num, byte[] into, int offset)
        {
            if (num == 0)
            {
                // DecodeOperand checks for this single 0 byte before reading a numeric header.
                into[offset] = 0;
                // 0: is zero
                return 1;
            }
            var parts = fourparts(num);
            var data = new byte[17];
            data[0] = 0;

            var len = 1;
            if (parts[0] != 0)
            {
                // Bits 16 and 32 flag the fraction groups and the low nibble counts integer bytes,
                // so the header stays at most 56 and never matches a string marker.
                data[0] |= 16;
                var pair = CT.LittleEndian.Int((int)parts[0]);
                pair.CopyTo(data, len);
                len += pair.Length;
            }
            if (parts[1] != 0)
            {
                data[0] |= 32;
                var pair = CT.LittleEndian.Int((int)parts[1]);
                pair.CopyTo(data, len);
                len += pair.Length;
            }

            if (parts[3] != 0)
            {
                var tr = CT.LittleEndian.Int((int)parts[3]);
                byte b;
                for (b = 3; b > 0; b--)
                    if (tr[b] != 0) break;
                b++;
                // b + 4 counts all four bytes of p[2] plus the b kept bytes of p[3]; DecodeOperand
                // reads them into one eight-byte buffer, p[2] first.
                data[0] |= Convert.ToByte(b + 4); 

                var pair = CT.LittleEndian.Int((int)parts[2]);
                pair.CopyTo(data, len);
                len += pair.Length;
                for (byte i=0;i<b;i++)
                    data[len++] = tr[i];
            }
            else
            {
                if (parts[2] != 0)
                {
                    var tr = CT.LittleEndian.Int((int)parts[2]);
                    byte b;
                    for (b = 3; b > 0; b--)
                        if (tr[b] != 0) break;
                    b++;
                    // Here the low nibble is only the 1 to 4 kept bytes of p[2]; for 12.5, p[2] =
                    // 12 keeps one byte and the header becomes 32 | 1 = 33.
                    data[0] |= b;
                    for (byte i = 0; i < b; i++)
                        data[len++] = tr[i];
                }
            }
            for (var i=0;i<len;i++,offset++)
            {
                into[offset] = data[i];
            }
            return len;
        }

        /// <summary>
        /// Writes four bytes: the first character (plus 128 when invert), the second character, and
        /// the text from index 2 parsed as a UInt16, e.g. AB12 gives A, B and 12. The first
        /// character must be below 128 for the inverted flag to decode, and the rest must be a
        /// number from 0 to 65535 or Convert throws.
        /// </summary>
        public static int EncodeSymbol(string symbol, byte[] into, int atpos, bool invert)
        {
            var at = atpos;

            var first = (int)symbol[0];
            if (invert)
                first += 128;

            into[at++] = Convert.ToByte(first);
            into[at++] = Convert.ToByte(symbol[1]);
            var n = Convert.ToUInt16(symbol.Substring(2));
            CT.LittleEndian.UShort(n).CopyTo(into, at);
            at += 2;
            return at - atpos;

        }
        /// <summary>
        /// A set high bit on the first byte means inverted and is masked off; the number is
        /// appended as plain digits, so AB007 comes back as AB7.
        /// </summary>
        public static string DecodeSymbol(byte[] from, int atpos, out bool inverted)
        {
            var first = (byte)from[atpos];
            inverted = first > 127;
            if (inverted)
                first &= 127;
                var str = Convert.ToChar(first).ToString() ?? "";
            str += Convert.ToChar(from[atpos + 1]).ToString();
            var number = CT.LittleEndian.ToUShort(from, atpos + 2);
            str += number;
            return str;

        }

        /// <summary>
        /// Uses only the first character as a base-36 digit: 7 gives 7, Z or z gives 35; null or
        /// empty gives 0 and punctuation throws.
        /// </summary>
        public static byte EncodeBase36(string s)
        {
            if (s == null || s.Length < 1)
                return 0;
            var ch = s[0];
            if (char.IsDigit(ch))
                return Convert.ToByte(ch - '0');
            if (char.IsLetter(ch))
            {
                if (char.IsUpper(ch))
                    return Convert.ToByte((s[0] - 'A') + 10);
                return Convert.ToByte((s[0] - 'a') + 10);
            }
            throw new FormatException("unable to convert a numeric value encoded as 0..9A..Z");
        }

        /// <summary>
        /// Reads one operand at pos and sets sz to the bytes consumed, marker included, so the next
        /// operand starts at pos + sz.
        /// </summary>
        public static CT.Op DecodeOperand(byte[] from, int pos, out int sz)
        {
            sz = 0;
            var pre = from[pos];
            if (pre >= 128)
            {
 
                var size = pre - 128;    // 0..127 length 
                // E.g. marker 133 means five characters and six bytes in all.
                sz = size + 1;
                var str = "";
                if (size > 0)
                {
                    str = System.Text.Encoding.ASCII.GetString(from, pos + 1, size);
                }
                return new CT.StringOp(str);
            }
            if (pre == 64) 
            {
                var size = CT.LittleEndian.ToInt(from, pos + 1);
                // Marker, four length bytes and the characters.
                sz = size + 5;
                var str = "";
                if (size > 0)
                {
                    str = System.Text.Encoding.ASCII.GetString(from, pos + 5, size);
                }
                return new CT.StringOp(str);
            }

            if (pre==0)
            {
                sz = 1;
                return new CT.NumericOp(0M);
            }

            // Groups whose flag is clear stay 0, matching the zero groups EncodeDecimal left out.
            var scopy = new uint[4];
            var isstart = pos;
            pos++;
            if ((pre & 16) != 0)
            {
                scopy[0] = Convert.ToUInt32(CT.LittleEndian.ToInt(from, pos));
                pos += 4;
            }
            if ((pre & 32) != 0)
            {
                scopy[1] = Convert.ToUInt32(CT.LittleEndian.ToInt(from, pos));
                pos += 4;
            }

            pre &= 15;

            // Eight bytes so p[2] and p[3] can each be read as a full four-byte group even when
            // fewer bytes were stored; the unread ones stay zero.
            var three = new byte[8];

            for (byte i = 0; i < pre; i++, pos++)
                three[i] = from[pos];

            scopy[2] = Convert.ToUInt32(CT.LittleEndian.ToInt(three, 0));
            scopy[3] = Convert.ToUInt32(CT.LittleEndian.ToInt(three, 4));

            var d = fromfour(scopy);
            sz = pos - isstart;
            return new CT.NumericOp(d);

        }


    }
}

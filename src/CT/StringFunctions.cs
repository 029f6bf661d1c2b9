/*
 * Turns numbers and dates into text through small pattern languages, and compares XML trees by
 * structure. A numeric pattern is split at '|' into positive, zero and negative sections. Each
 * section is tokenized into literal, digit-width and command items on either side of a '^' mark.
 * Formatting feeds the integer digits right to left and the fraction digits left to right through
 * those items, which cut, pad or drop text as the digits run out. Spell and Rank turn integers
 * into English words and ordinals for the number commands and the date directives; DateFmt first
 * moves the date to local time through MakeLocalTime. The two comparers give deep equality and
 * matching hash codes for XAttribute and XElement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Collections;

namespace CT
{
	using Math = System.Math;
    /// <summary>
    /// Holds the nested pattern types and the static helpers; it keeps no instance state of its
    /// own.
    /// </summary>
    public class StringFunctions
    {
        /// <summary>
        /// One item of a parsed section. It is a literal text run when field and command are both
        /// false, a digit field when field is true (v holds its width as decimal digits), or a
        /// one-letter command when command is true. within is set by FormatCase.Push, and the
        /// neighbour properties depend on it.
        /// </summary>
        public class PuncField
        {
            public FormatCase within = null;
            /// <summary>
            /// Finds the next item in whichever of the owner's two lists holds this one; null when
            /// unowned, not found, or last. The lists are searched separately, so neighbours never
            /// cross the '^' boundary.
            /// </summary>
            public PuncField ToRight
            {
                get
                {
                    if (within == null) return null;

                    List<PuncField> from = null;
                    if (within.beforedec.Contains(this))
                        from = within.beforedec;
                    else if (within.afterdec.Contains(this))
                        from = within.afterdec;
                    else return null;

                    int i = from.IndexOf(this) + 1;
                    if (i >= from.Count) return null;
                    return from[i];
                }
            }

            /// <summary>
            /// Mirror of ToRight: the previous item in the same list, or null at the start.
            /// </summary>
            public PuncField ToLeft
            {
                get
                {
                    if (within == null) return null;

                    List<PuncField> from = null;
                    if (within.beforedec.Contains(this))
                        from = within.beforedec;
                    else if (within.afterdec.Contains(this))
                        from = within.afterdec;
                    else return null;

                    int i = from.IndexOf(this) - 1;
                    if (i < 0) return null;
                    return from[i];
                }
            }
            
            /// <summary>
            /// Returns this item's text and consumes digits from the right end of from, which
            /// Format passes as the remaining integer digits while walking the items from right to
            /// left. The value "$" in from is a marker: a field has just taken the last digits
            /// without padding. The next item reads it as empty and may drop a separator. xtra is
            /// the left fill char (0 for none); orig is the signed value, used only by commands.
            /// </summary>
            public string FillRightToLeft(ref string from, char xtra, decimal orig)
            {
                if (string.IsNullOrEmpty(from))
                {
                    // With no digits left, an optional literal or command that still has an item
                    // to its left is dropped. The leftmost literal, such as a leading currency
                    // sign, falls through and is still written.
                    if (optional && (command || ToLeft != null)) return "";
                }

                // Consumes the marker, so from is truly empty for every step below.
                bool donekey = from == "$";
                if (donekey) from = "";

                string w = "";

                if (command)
                    w = OnCommand(orig);
                else if (!field)
                {
                    // A separator just left of the field that used up the last digits is omitted
                    // when another field lies beyond it. E.g. "3,3" with 123 gives "123", not
                    // ",123". With no field to its left, the literal stays.
                    if (donekey && optional && ToLeft != null && ToLeft.field)
                        w = "";
                    else w = v;
                }
                else
                {
                    // We need to grab the back part after this
                    int n = Convert.ToInt32(v);
                    // The field is at least as wide as the digits left. With a fill char, the rest
                    // is padded on the left to the full width and from is emptied; e.g. width 3,
                    // fill '0' and digits "5" give "005". Without fill, the field takes what is
                    // left and sets the "$" marker, or plain empty when nothing was left.
                    if (n >= from.Length)
                    {
                        string r = from;
                        if (xtra != 0)
                        {
                            if (n > from.Length)
                                r = new string(xtra, n - from.Length) + r;
                            from = "";
                        }
                        else if (r == "")
                            from = "";
                        else from = "$";
                        w = r;
                    }
                    else
                    {
                        // Otherwise it takes exactly the last n digits and leaves the rest for
                        // items further left: width 3 on "1234" yields "234" and leaves "1".
                        int p = from.Length - n;
                        string np = from.Substring(p);
                        from = from.Substring(0, p);
                        w = np;
                    }
                }

                return w;
            }

            /// <summary>
            /// Digit width of a field, 0 for literals and commands; Format sums it over the
            /// fraction items to pick how many places to round to.
            /// </summary>
            public int capacity
            {
                get
                {
                    if (command || !this.field)
                        return 0;
                    return Convert.ToInt32(v);
                }
            }
            
            /// <summary>
            /// Same scheme as FillRightToLeft, but consumes from the front of from and pads on the
            /// right. Format uses it for fraction digits, and for the whole integer when a section
            /// starts with '^'. Unlike the right-to-left version, any optional item is dropped once
            /// from is empty.
            /// </summary>
            public string FillLeftToRight(ref string from, char xtra, decimal orig)
            {
                if (string.IsNullOrEmpty(from))
                {
                    if (optional) return "";
                }

                bool donekey = from == "$";
                if (donekey) from = "";

                string w = "";

                if (command)
                    w = OnCommand(orig);
                else if (!field)
                {
                    // A literal right after the field that took the last digits is dropped if a
                    // field follows it.
                    if (donekey && optional && ToRight != null && ToRight.field)
                        w = "";
                    else w = v;
                }
                else
                {
                    // We need to grab the front part after this
                    int n = Convert.ToInt32(v);
                    // E.g. width 2, fill '0' and fraction "5" give "50"; without fill the field
                    // gives "5" and sets the marker.
                    if (n >= from.Length)
                    {
                        string r = from;
                        if (xtra != 0)
                        {
                            if (n > from.Length)
                                r = r + new string(xtra, n - from.Length);
                            from = "";
                        }
                        else if (r == "")
                            from = "";
                        else from = "$";
                        w = r;
                    }
                    else
                    {
                        // Takes the first n digits and leaves the rest for the items to the right.
                        string r = from.Substring(0, n);
                        from = from.Substring(n);
                        w = r;
                    }
                }

                return w;
            }
            /// <summary>
            /// Text for a '%' command, worked out from the signed value. R gives the English
            /// ordinal of the magnitude, r its two-letter ending, d the minimal decimal with a '-'
            /// for negatives, and p the value formatted by the positive section. Any other letter
            /// is emitted as itself. Commands never consume digits.
            /// </summary>
            private string OnCommand(decimal d)
            {
                switch (v[0])
                {
                    case 'R':
                        return Rank(Math.Abs(d));
                    case 'r':
                        return shortrank(Math.Abs(d));
                    case 'd':
                        bool isneg = d < 0;
                        if (isneg)
                            d = -d;
                        
                        // E.g. -12.50 gives "12.5" here and "-12.5" after the sign is restored.
                        string iet = FormatCase.MinimalForm(d);
                        if (isneg)
                            iet = "-" + iet;
                        return iet;
                    case 'p':
                        // Lets a negative section such as "(%p)" wrap the positive layout: with
                        // pattern "3|-|(%p)", -42 gives "(42)", because MinimalForm drops the
                        // sign.
                        return within.PosCase.Format(d);

                }
                return v;
            }
            /// <summary>
            /// Literal text, a field width as digits, or a command letter.
            /// </summary>
            public string v = "";
            /// <summary>
            /// Whether the item may vanish once the digits run out. Parse sets this false for digit
            /// fields and for literals marked by '~'; AdjustOptional sets it false for literals
            /// next to a field when a fill char is set.
            /// </summary>
            public bool optional = true;
            public bool command = false;
            public bool field = false;

        }
        /// <summary>
        /// One '|' section of a numeric pattern: the items before and after '^' plus its fill
        /// chars. Parse builds it and Format applies it to a value.
        /// </summary>
        public class FormatCase
        {
            /// <summary>
            /// States of the Parse tokenizer. normal reads items; each of the other four consumes
            /// exactly the one character that follows '%', '&lt;', '&gt;' or '~'.
            /// </summary>
            public enum parsestate
            {
                normal,
                command,
                lefty,
                righty,
                opt
            }

            /// <summary>
            /// Owning Formatter; PosCase uses it to reach the positive section.
            /// </summary>
            public Formatter within = null;
            public List<PuncField> beforedec = new List<PuncField>();
            public List<PuncField> afterdec = new List<PuncField>();
            /// <summary>
            /// Pad char for integer fields, set by '&lt;x'; '\0' means no padding. Only the first
            /// '&lt;' sets it, later ones are literals; rightfill works the same way with '&gt;'.
            /// </summary>
            public char leftfill = '\0';
            public char rightfill = '\0';
            /// <summary>
            /// Item being built during Parse and not yet placed in a list.
            /// </summary>
            public PuncField cur = null;
            /// <summary>
            /// Set by the first '^'; from then on Push appends to afterdec. A second '^' is a
            /// literal.
            /// </summary>
            public bool fillafter = false;

            public FormatCase(Formatter w)
            {
                within = w;
            }

            /// <summary>
            /// Section that a 'p' command formats with: the owner's positive section. When there is
            /// no owner, or this is the positive section, it is a fresh empty section instead,
            /// which formats to "" and keeps p from calling itself.
            /// </summary>
            public FormatCase PosCase
            {
                get
                {
                    if (within == null) return new FormatCase(within);
                    if (ReferenceEquals(this, within.pos)) return new FormatCase(within);
                    return within.pos;
                }
            }
            /// <summary>
            /// Moves cur into the list for the current side and records ownership; does nothing
            /// when no item is pending. Each new item kind calls it first, so adjacent items stay
            /// separate.
            /// </summary>
            public void Push()
            {
                if (cur != null)
                {
                    if (fillafter)
                    {
                        afterdec.Add(cur);
                        cur.within = this;
                    }
                    else
                    {
                        beforedec.Add(cur);
                        cur.within = this;
                    }

                    cur = null;
                }
            }
            /// <summary>
            /// Tokenizes one section from the front of s and leaves s holding the text after that
            /// section's '|', or empty, so Formatter can call it repeatedly. Returns false only for
            /// null or empty input. Digits join into one field until a non-digit comes: "3,3" gives
            /// field 3, literal ",", field 3, while "3~3" gives two width-3 fields instead of one
            /// width-33 field.
            /// </summary>
            public bool Parse(ref string s)
            {
                beforedec.Clear();
                afterdec.Clear();
                fillafter = false;
                cur = null;

                if (string.IsNullOrEmpty(s))
                    return false;

                // Characters consumed, counting the closing '|'; used to cut s afterwards.
                int bc = 0;
                parsestate ps = parsestate.normal;
                bool finishup = false;
                foreach (char c in s)
                {
                    bc++;
                    bool addchar = false;

                    switch (ps)
                    {
                        case parsestate.normal:
                            {
                                if (c == '|')
                                {
                                    finishup = true;
                                }
                                else if (c == '%')
                                {
                                    ps = parsestate.command;
                                }
                                else if (c == '<' && leftfill == 0)
                                {
                                    ps = parsestate.lefty;
                                }
                                else if (c == '>' && rightfill == 0)
                                {
                                    ps = parsestate.righty;
                                }
                                else if (c == '^' && !fillafter)
                                {
                                    Push();
                                    fillafter = true;
                                }
                                else if (c == '~')
                                {
                                    ps = parsestate.opt;
                                }
                                else
                                {
                                    addchar = true;
                                }
                            }
                            break;
                        case parsestate.command:
                            {
                                // Any character after '%' becomes a one-letter command item,
                                // closed at once so that following text starts a new item.
                                Push();
                                cur = new PuncField();
                                cur.command = true;
                                cur.v += c;
                                Push();
                                ps = parsestate.normal;
                            }
                            break;
                        case parsestate.lefty:
                            {
                                leftfill = c;
                                ps = parsestate.normal;
                            }
                            break;

                        case parsestate.righty:
                            {
                                rightfill = c;
                                ps = parsestate.normal;
                            }
                            break;

                        case parsestate.opt:
                            {
                                // '~' closes the pending item. A following digit starts a new
                                // field; any other char starts a literal that is never dropped,
                                // and later non-digit chars join that same literal.
                                Push();
                                ps = parsestate.normal;
                                if (Char.IsDigit(c))
                                {
                                    addchar = true; // This falls into the field def below
                                }
                                else
                                {
                                    cur = new PuncField();
                                    cur.optional = false;
                                    cur.v += c;
                                }
                            }
                            break;
                    }

                    if (addchar)
                    {
                        // A digit extends the current field, or closes a pending literal and
                        // starts a new field.
                        if (Char.IsDigit(c))
                        {
                            if (cur != null)
                            {
                                if (!cur.field)
                                    Push();
                            }

                            if (cur == null)
                            {
                                cur = new PuncField();
                                cur.field = true;
                                cur.optional = false;
                            }

                            cur.v += c;
                        }
                        else
                        {
                            // A non-digit closes a pending field and starts or extends a literal,
                            // which is optional by default.
                            if (cur != null)
                            {
                                if (cur.field)
                                    Push();
                            }

                            if (cur == null)
                            {
                                cur = new PuncField();
                            }

                            cur.v += c;
                        }
                    }

                    // Stops after the '|' so that the rest belongs to the next section.
                    if (finishup) break;
                }

                // Flushes the last pending item.
                Push();

                s = s.Substring(bc);

                // Runs after every item is owned, because ToLeft and ToRight rely on within.
                AdjustOptional();

                return true;
            }
            
            /// <summary>
            /// With a fill char, fields always yield text, so literals touching a field on that
            /// side are made mandatory. E.g. "&lt;03,3" formats 5 as "000,005" because the ',' is
            /// kept.
            /// </summary>
            private void AdjustOptional()
            {
                if (leftfill != 0)
                {
                    for (int i = 0; i < this.beforedec.Count; i++)
                    {
                        PuncField f = beforedec[i];
                        if (f.field)
                        {
                            if (f.ToLeft != null)
                                f.ToLeft.optional = false;
                            if (f.ToRight != null)
                                f.ToRight.optional = false;
                        }
                    }
                }

                if (rightfill != 0)
                {
                    for (int i = 0; i < this.afterdec.Count; i++)
                    {
                        PuncField f = afterdec[i];
                        if (f.field)
                        {
                            if (f.ToLeft != null)
                                f.ToLeft.optional = false;
                            if (f.ToRight != null)
                                f.ToRight.optional = false;
                        }
                    }
                }
            }

            /// <summary>
            /// Absolute value in invariant culture, without trailing fraction zeros or leading
            /// zeros, but with one zero kept before the point. 12.500 gives "12.5", 0.50 gives
            /// "0.5", and 0 or 0.00 gives "0".
            /// </summary>
            public static string MinimalForm(decimal d)
            {
                d = Math.Abs(d);
                
                string res = d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (res.Contains("."))
                {
                    res = res.TrimEnd('0').TrimEnd('.');
                }

                res = res.TrimStart('0');
                if (res == "")
                    res = "0";
                else if (res.StartsWith("."))
                    res = "0" + res;

                return res;
            }

            /// <summary>
            /// Rounds to as many places as the fraction fields hold in total, then splits the
            /// unsigned digits at the point. The fraction goes left to right through afterdec with
            /// rightfill; the integer goes right to left through beforedec with leftfill. The point
            /// appears only if the pattern has a literal for it: "&gt;03.^2" formats 12.5 as
            /// "12.50".
            /// </summary>
            public string Format(decimal origd)
            {
                int afterdecsum = 0;
                if (afterdec.Any())
                {
                    afterdecsum = afterdec.Sum(a => a.capacity);
                }

                // Rounds away from zero: with one fraction digit, 2.45 becomes 2.5; with no
                // fraction fields, the value rounds to an integer.
                decimal res = decimal.Round(origd,afterdecsum,MidpointRounding.AwayFromZero);

                string _mainpart_ = MinimalForm(res);
                // A section that starts with '^' has no integer items, so the truncated integer
                // digits are laid out left to right instead. E.g. "^3-4" gives 1234567 as
                // "123-4567".
                if (beforedec.Count == 0)
                {
                    decimal aft = Math.Floor(Math.Abs(origd));
                    _mainpart_ = MinimalForm(aft);
                    string af = "";
                    foreach (var p in afterdec)
                    {
                        af += p.FillLeftToRight(ref _mainpart_,rightfill,origd);
                    }
                    return af;
                }

                // With no point, Split gives one part and the fraction stays empty.
                string[] cc = _mainpart_.Split('.');
                string decpart = "";
                string fraction = "";
                if(cc.Length > 1)
                    fraction = cc[1];

                foreach (var p in afterdec)
                {
                    decpart += p.FillLeftToRight(ref fraction,rightfill,origd);
                }

                string intpart = cc[0];

                // Reversed so that the rightmost integer item takes the lowest digits first; each
                // result is prepended.
                foreach (var p in beforedec.Reverse<PuncField>())
                {
                    decpart = p.FillRightToLeft(ref intpart,leftfill,origd) + decpart;
                }

                return decpart;
            }
        }
        /// <summary>
        /// A full pattern of up to three '|' sections, chosen by the sign of the value.
        /// </summary>
        public class Formatter
        {
            /// <summary>
            /// Sections for positive, zero and negative values. After a successful Parse none is
            /// null, and zero and neg may be the same object as pos.
            /// </summary>
            public FormatCase pos = null;
            public FormatCase zero = null;
            public FormatCase neg = null;
            /// <summary>
            /// Each section's Parse trims s, so the next call sees the next section. With one
            /// section, every sign uses it; with two, negatives fall back to the positive section.
            /// E.g. "3|-" formats 0 as "-" and -5 as "5".
            /// </summary>
            public bool Parse(string s)
            {
                neg = zero = pos = null;
                pos = new FormatCase(this);
                if (!pos.Parse(ref s))
                    return false;
                zero = new FormatCase(this);
                if (!zero.Parse(ref s))
                {
                    neg = zero = pos;
                    return true;
                }
                neg = new FormatCase(this);
                if (!neg.Parse(ref s))
                    neg = pos;
                return true;
            }

            /// <summary>
            /// Only picks the section; digits stay unsigned, so a negative section must add any
            /// sign through literals or a command.
            /// </summary>
            public string Format(decimal d)
            {
                if (d < 0)
                    return neg.Format(d);

                if (d > 0)
                    return pos.Format(d);

                return zero.Format(d);
            }
        }
        /// <summary>
        /// Words for one group of 0 to 999, then its scale word, then tail holding the lower groups
        /// already built. A zero group returns tail alone, so no bare "Thousand" appears. E.g. 305
        /// with "Thousand" and tail "Six" gives "Three Hundred Five Thousand Six".
        /// </summary>
        internal static string Engl3(decimal a, string suffix, string tail)
        {
            if (a == 0)
                return tail;
            string s = "";
            int hund = 0;
            // tens holds the last two digits and hund the hundreds digit: 305 gives 5 and 3.
            int tens = Convert.ToInt32(decimal.Remainder(a, 100));
            hund = Convert.ToInt32((a - tens) / 100);
            // Also serves as the ones-word table; index 0 is empty.
            string[] hundreds = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" };
            if (hund >= 1 && hund <= 9)
            {
                s = hundreds[hund];
                s = s + " " + "Hundred";
            }
            if (tens != 0)
            {
                if (s != "")
                    s = s + " ";
                // For 20 to 99 it writes the tens word and then any ones word: 42 gives "Forty
                // Two".
                if (tens > 19)
                {
                    int fc = tens / 10;
                    string[] twentys = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
                    s = s + twentys[fc];
                    int rc = tens % 10;
                    if (rc != 0)
                    {
                        s = s + " " + hundreds[rc];
                    }
                }
                else
                {
                    if (tens < 10)
                        s = s + hundreds[tens];
                    else
                    {
                        string[] teens = { "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
                        s = s + teens[tens - 10];
                    }
                }
            }
            if (suffix != "")
                s = s + " " + suffix;
            if (tail != "")
                s = s + " " + tail;
            return s;
        }

        /// <summary>
        /// Converts a decimal number into english phrase.
        /// </summary>
        /// <param name="v">The decimal that will be converted</param>
        /// <param name="places">If Zero, then v will be treated as an integer.  Otherwise the
        /// fraction is written with this many decimal places</param>
        /// <returns>Returns the English phrase</returns>
        public static string Spell(decimal v, int places)
        {
            v = CommonExtensions.MathExtensions.RoundRightOfDecimal(v, places);
            bool isNeg = false;
            if (v < 0)
            {
                v = -v;
                isNeg = true;
            }
            // dec is the fraction and notDec the integer part: 1234.5 gives 0.5 and 1234.
            decimal dec = decimal.Remainder(v, 1);
            decimal notDec = v - dec;
            string res = "";
            // Runs at most once. Each block turns the lowest three digits into words and divides
            // by 1000, stopping when nothing remains. "Zero" is used only when the integer part
            // itself is 0.
            while (true)
            {
                if (notDec == 0)
                {
                    res = "Zero";
                    break;
                }
                decimal part = decimal.Remainder(notDec, 1000);
                res = Engl3(part, "", res);
                notDec -= part;
                notDec = notDec / 1000;

                if (notDec == 0)
                {
                    break;
                }
                part = decimal.Remainder(notDec, 1000);
                res = Engl3(part, "Thousand", res);
                notDec -= part;
                notDec = notDec / 1000;

                if (notDec == 0)
                {
                    break;
                }
                part = decimal.Remainder(notDec, 1000);
                res = Engl3(part, "Million", res);
                notDec -= part;
                notDec = notDec / 1000;

                if (notDec == 0)
                {
                    break;
                }
                // Past billions, any remaining higher digits turn the phrase into a capped "More
                // Than" text instead of exact words.
                part = decimal.Remainder(notDec, 1000);
                notDec -= part;
                notDec = notDec / 1000;
                if (notDec != 0)
                    res = "More Than " + Engl3(999, " Billion", res);
                else
                    res = Engl3(part, "Billion", res);
                break;
            }





            // Writes the fraction as digits over a power of ten. With places 2, a fraction of 0.5
            // becomes 50 and the text ends " and 50/100". The zeros in the custom format pad it to
            // places digits, so 0.05 gives "05".
            if (places > 0)
            {
                for (int i = 0; i < places; i++)
                    dec *= 10;
                string pt = " and " + new string('0', places);
                res = res + dec.ToString(pt);
                res = res + "/1" + new string('0', places);
            }
            // Negatives are wrapped in parentheses rather than given a sign.
            if (isNeg)
                res = "(" + res + ")";
            return res;
        }

        /// <summary>
        /// Two-letter ordinal ending, cut from the spelled ordinal: 1 gives "st", 22 gives "nd", 13
        /// gives "th"; "" for negatives.
        /// </summary>
        public static string shortrank(decimal d)
        {
            string ls = Rank(d);
            if (ls == "") return ls;
            return ls.Substring(ls.Length - 2);
        }
        /// <summary>
        /// Rewrites the last word of the spelled integer into its ordinal by its final letters.
        /// One→First, Two→Second, Three→Third, Five or Twelve→Fifth or Twelfth, Eight→Eighth,
        /// Twenty→Twentieth, Nine→Ninth; anything else adds "th", as in Hundredth or Thirteenth.
        /// </summary>
        public static string Rank(decimal d)
        {
            if (d < 0)
                return "";

            string s = Spell(d, 0);
            int i = s.Length;
            string fin = s.Substring(i - 3, 3);
            if (fin == "One")
                s = s.Substring(0, i - 3) + "First";
            else if (fin == "Two")
                s = s.Substring(0, i - 3) + "Second";
            else if (fin == "ree")
                s = s.Substring(0, i - 3) + "ird";
            else if (fin.Substring(1) == "ve")
                s = s.Substring(0, i - 2) + "fth";
            else if (fin[2] == 't')
                s += "h";
            else if (fin[2] == 'y')
                s = s.Substring(0, i - 1) + "ieth";
            else if (fin[2] == 'e')
                s = s.Substring(0, i - 1) + "th";
            else s += "th";
            return s;
        }

        /// <summary>
        /// Converts to local time, using an offset from timeinfo when it supplies one and the
        /// system time zone otherwise. Values already marked Local come back unchanged.
        /// </summary>
        public static DateTime MakeLocalTime(DateTime orig, Repository timeinfo)
        {
            if (timeinfo == null)
                return orig.ToLocalTime();
            if (orig.Kind == DateTimeKind.Local)
                return orig;

            // int.MinValue, passed as the fallback argument, is taken to mean that no offset is
            // available, so the system conversion is used.
            int s = timeinfo.Call<int>("LocalTimeOffset", int.MinValue);
            if (s == int.MinValue)
                return orig.ToLocalTime();
            // Only a value marked Utc may be shifted by a fixed offset; an unmarked time throws.
            if(orig.Kind == DateTimeKind.Unspecified)
                throw new Exception("Attempting to apply local time conversion to non-UTC time");
            // Shifts by s seconds and marks the result Local so that it is not converted again.
            return new DateTime(orig.AddSeconds(s).Ticks, DateTimeKind.Local);
        }

        /// <summary>
        /// Post-processing chosen by a char between '%' and a directive: '#' TrimZero, '$' Spell,
        /// '+' Rank, and '-' nk, which runs shortrank.
        /// </summary>
        internal enum DateFieldModif
        {
            None,
            TrimZero,
            Spell,
            Rank,
            nk
        }

        /// <summary>
        /// Renders a date through a '%' directive pattern. Each directive becomes either a .NET
        /// date format string, applied to the local date, or finished text. An optional modifier
        /// then reshapes it, and the text up to the next '%' is copied. E.g. "%#d/%m" on the third
        /// of March gives "3/03".
        /// </summary>
        public static string DateFmt(string fmt, DateTime d, Repository timeinfo)
        {
            if (string.IsNullOrEmpty(fmt)) return "";

            DateTime orig = d;
            d = MakeLocalTime(d, timeinfo);

            if (d.Year <= DateOp.minimumYear)
                return "";

            // A "C#" prefix passes the rest straight to DateTime.ToString.
            if (fmt.StartsWith("C#"))
            {
                return d.ToString(fmt.Substring(2));
            }
            else if (fmt.IndexOf("%") < 0)
                return fmt;

            // Splitting on '%' turns "%%" into an empty piece. The first loop rejoins it as '%'
            // plus the following piece, marked by that leading '%' as literal: "50%%x" splits into
            // "50", "", "x" and yields "50" and "%x".
            string[] cr = fmt.Split('%');
            List<string> ccr = new List<string>(cr.Length);
            ccr.Add(cr[0]);
            int i = 1;
            while (i < cr.Length)
            {
                if (cr[i] == "")
                {
                    string l = "";
                    if (i < cr.Length - 1)
                        l = cr[i + 1];
                    ccr.Add("%" + l);
                    i += 2;
                }
                else
                {
                    ccr.Add(cr[i]);
                    i++;
                }

            }
            // Second pass: pieces that start with '%' are copied as they are. The others begin
            // with an optional modifier and a directive letter; the rest of the piece is literal
            // text.
            string lr = ccr[0];
            i = 1;
            while (i < ccr.Count)
            {
                string s = ccr[i];
                char t = s[0];
                if (t == '%')
                {
                    lr += s;
                    i++;
                    continue;
                }

                string tr = "";
                string sx = s.Substring(1);
                DateFieldModif modif = DateFieldModif.None;
                // true when tr is a format string to run through d.ToString. Cases that build
                // finished text set it false. Cases that leave modif alone let a modifier act on
                // their output.
                bool tt = true;
                if ((t == '#') || (t == '$') || (t == '-') || (t == '+'))
                {
                    // A modifier char with nothing after it is not a modifier; it reaches the
                    // default case and is copied.
                    if (sx.Length > 0)
                    {
                        switch (t)
                        {
                            case '#':
                                modif = DateFieldModif.TrimZero;
                                break;
                            case '$':
                                modif = DateFieldModif.Spell;
                                break;
                            case '+':
                                modif = DateFieldModif.Rank;
                                break;
                            case '-':
                                modif = DateFieldModif.nk;
                                break;
                        }
                        t = sx[0];
                        sx = sx.Substring(1);
                    }
                }

                switch (t)
                {
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                    case '4':
                    case '5':
                    case '6':
                    case '7':
                    case '8':
                    case '9':
                        // One to three digits give a character code; codes outside 1 to 254 give
                        // nothing. Any modifier is dropped and the rest stays literal: "%123x"
                        // reads 123 and keeps "x".
                        tr = t.ToString();
                        tt = false;
                        modif = DateFieldModif.None;

                        if (sx.Length > 0)
                        {
                            if (Char.IsDigit(sx[0]))
                            {
                                if (sx.Length > 1 && Char.IsDigit(sx[1]))
                                {
                                    tr += sx.Substring(0, 2);
                                    sx = sx.Substring(2);
                                }
                                else
                                {
                                    tr += sx.Substring(0, 1);
                                    sx = sx.Substring(1);
                                }
                            }
                        }

                        int o = Convert.ToInt32(tr);
                        if (o < 1 || o >= 255)
                        {
                            tr = "";
                            break;
                        }
                        byte b = Convert.ToByte(o);
                        char c = Convert.ToChar(b);
                        tr = c.ToString();

                        break;
                    case 'a': // Day of week first 3
                        tr = "ddd";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'A': // Day of week fully
                        tr = "dddd";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'b': // Month fully
                    case 'B': // Month fully
                        tr = "MMMM";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'c': // General
                        // With '#', the full date/time pattern "F" is used instead of the general
                        // "g".
                        if (modif == DateFieldModif.TrimZero)
                            tr = "F";
                        else tr = "g";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    // Two-digit day; modif is kept, so "#d" trims the zero and "+d" turns the day
                    // into an ordinal.
                    case 'd': // D2
                        tr = "dd";
                        break;
                    case 'D': // US Date
                        tr = "MM/dd/yy";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'E': // Year
                        tr = Spell(Convert.ToDecimal(d.Year), 0);
                        tt = false;
                        modif = DateFieldModif.None;
                        break;
                    // Whole seconds since the Unix epoch, taken from the original instant
                    // converted to UTC; an unmarked original is measured from the localized value
                    // instead.
                    case 'G':
                        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        DateTime ud = orig.Kind == DateTimeKind.Unspecified ? d.ToUniversalTime() : orig.ToUniversalTime();
                        tr = Convert.ToInt64(ud.Subtract(dt).TotalSeconds).ToString();
                        tt = false;
                        modif = DateFieldModif.None;
                        break;
                    case 'h':
                        tr = "MMM";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'H': //24 hour
                        tr = "HH";
                        break;
                    case 'I':
                        tr = "hh";
                        break;
                    // Three-digit day of year; modif is kept, so "#j" trims it.
                    case 'j':
                        tr = d.DayOfYear.ToString();
                        tr = tr.PadLeft(3, '0');
                        tt = false;
                        break;
                    case 'k':
                        tr = shortrank(Convert.ToDecimal(d.Day));
                        tt = false;
                        modif = DateFieldModif.None;
                        break;
                    case 'K':
                        tr = Rank(Convert.ToDecimal(d.Day));
                        tt = false;
                        modif = DateFieldModif.None;
                        break;
                    case 'm':
                        tr = "MM";
                        break;
                    case 'M':
                        tr = "mm";
                        break;
                    case 'n':
                        tr = "\n";
                        tt = false;
                        modif = DateFieldModif.None;
                        break;
                    // .NET reads a lone 'd' or 'M' as a custom pattern only with a '%' prefix,
                    // giving the day or the minute without a leading zero.
                    case 'N':
                        tr = "%d";
                        break;
                    case 'O':
                        tr = "%M";
                        break;
                    case 'p':
                        tr = "tt";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'r': // 12 hour clock
                        tr = "hh:mm:ss tt";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'S':
                        tr = "ss";
                        break;
                    case 't':
                        tr = "\t";
                        tt = false;
                        modif = DateFieldModif.None;
                        break;
                    case 'T':
                        tr = "HH:mm:ss";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    // Week number with weeks starting on Sunday. x becomes the day of year of that
                    // week's Sunday, and the result is x/7 rounded up, or 0 when that Sunday is in
                    // the previous year. E.g. day 10 on a Wednesday gives x = 7 and "01".
                    case 'U':
                        int x = d.DayOfYear;
                        if (d.DayOfWeek != DayOfWeek.Sunday)
                        {
                            x = x - Convert.ToInt32(d.DayOfWeek);
                        }
                        int y = 0;
                        if (x > 0 && x % 7 != 0) y++;
                        x = (x / 7 + y);
                        tr = x.ToString();
                        tr = tr.PadLeft(2, '0');
                        tt = false;
                        break;
                    case 'w':
                        tr = Convert.ToInt32(d.DayOfWeek).ToString();
                        tt = false;
                        break;
                    // Same count with weeks starting on Monday; DayOfWeek is remapped so that
                    // Monday is 0 and Sunday is 6.
                    case 'W':
                        int x2 = d.DayOfYear;
                        if (d.DayOfWeek != DayOfWeek.Monday)
                        {
                            int y2 = Convert.ToInt32(d.DayOfWeek);
                            if (y2 == 0)
                                y2 = 6;
                            else y2--;
                            x2 = x2 - y2;
                        }
                        int y3 = 0;
                        if (x2 > 0 && x2 % 7 != 0) y3++;
                        x2 = (x2 / 7 + y3);

                        tr = x2.ToString();
                        tr = tr.PadLeft(2, '0');
                        tt = false;
                        break;
                    case 'x':
                        if (modif == DateFieldModif.TrimZero)
                            tr = "D";
                        else tr = "d";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'X':
                        tr = "t";
                        tt = true;
                        modif = DateFieldModif.None;
                        break;
                    case 'y':
                        tr = "yy";
                        break;
                    case 'Y':
                        tr = "yyyy";
                        break;
                    // Zone name from what timeinfo returns for "LocalTimeZone", else the system
                    // zone's current standard or daylight name. Multi-word names shrink to their
                    // initials: "Pacific Standard Time" gives "PST".
                    case 'z':
                        tr = null;
                        if (timeinfo != null)
                        {
                            tr = timeinfo.Call<string>("LocalTimeZone", null);
                        }
                        if (string.IsNullOrEmpty(tr))
                        {
                            if (d.IsDaylightSavingTime())
                                tr = System.TimeZone.CurrentTimeZone.DaylightName;
                            else tr = System.TimeZone.CurrentTimeZone.StandardName;
                        }
                        if (tr.IndexOf(' ') > 0)
                        {
                            string[] op = tr.Split(new char[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                            tr = "";
                            foreach (string k in op)
                                tr += k.Substring(0, 1).ToUpper();
                        }
                        modif = DateFieldModif.None;
                        tt = false;
                        break;
                    case 'Z':
                        if (d.IsDaylightSavingTime())
                            tr = System.TimeZone.CurrentTimeZone.DaylightName;
                        else tr = System.TimeZone.CurrentTimeZone.StandardName;
                        modif = DateFieldModif.None;
                        tt = false;
                        break;
                    // Unknown letters are copied literally and any modifier is dropped.
                    default:
                        tt = false;
                        modif = DateFieldModif.None;
                        tr = t.ToString();
                        break;
                }
                // Formats with the current culture, so month and day names follow it.
                if (tt)
                    tr = d.ToString(tr);

                // TrimZero strips leading zeros but keeps a lone "0". The other modifiers convert
                // the text with Converta.ToDecimal and hand it to Spell, Rank or shortrank.
                switch (modif)
                {
                    case DateFieldModif.None:
                        break;
                    case DateFieldModif.TrimZero:
                        tr = tr.TrimStart('0');
                        if (tr == "")
                            tr = "0";
                        break;
                    case DateFieldModif.Spell:
                        {
                            decimal dc = Converta.ToDecimal(tr);
                            tr = Spell(dc, 0);
                        }
                        break;
                    case DateFieldModif.Rank:
                        {
                            decimal dc = Converta.ToDecimal(tr);
                            tr = Rank(dc);
                        }
                        break;
                    case DateFieldModif.nk:
                        {
                            decimal dc = Converta.ToDecimal(tr);
                            tr = shortrank(dc);
                        }
                        break;
                }

                // Directive output, followed by the literal rest of the piece.
                s = tr + sx;
                ccr[i] = s;
                lr += s;
                i++;
            }

            return lr;
        }

        /// <summary>
        /// Parses the pattern again on every call and returns "" when the pattern is empty.
        /// </summary>
        public static string GeneralFormat(string s, decimal d)
        {
            Formatter f = new Formatter();
            if (!f.Parse(s))
                return "";

            return f.Format(d);
        }

    }

    /// <summary>
    /// Two attributes are equal when their names, namespace included, and their values match
    /// exactly. The hash adds the hashes of those same two parts, so equal attributes hash alike.
    /// </summary>
    public class AttributeCompare : IEqualityComparer<System.Xml.Linq.XAttribute>
    {
        public static AttributeCompare Cmp = new AttributeCompare();
        public bool Equals(System.Xml.Linq.XAttribute x, System.Xml.Linq.XAttribute y)
        {
            if(object.ReferenceEquals(x, y))
                return true;

            if(x == null || y == null)
                return false;

            if(x.Name != y.Name)
                return false;

            return string.Equals(x.Value, y.Value);
        }

        public int GetHashCode(System.Xml.Linq.XAttribute obj)
        {
            if(obj == null)
                return 0;

            return obj.Name.GetHashCode() + obj.Value.GetHashCode();
        }
    }
    /// <summary>
    /// Deep structural equality for elements: the same name and attribute set, then either the same
    /// text for leaf elements or pairwise-equal child elements in order.
    /// </summary>
    public class XElementCompare : IEqualityComparer<System.Xml.Linq.XElement>
    {
        public static XElementCompare Cmp = new XElementCompare();
        /// <summary>
        /// Sort key for attributes, the expanded name text, so that attribute order does not affect
        /// equality.
        /// </summary>
        public static string GetXName(System.Xml.Linq.XAttribute a)
        {
            return a.Name.ToString();
        }
        public bool Equals(System.Xml.Linq.XElement x, System.Xml.Linq.XElement y)
        {
            if (object.ReferenceEquals(x, y))
                return true;

            if (x == null || y == null)
                return false;

            if (x.Name != y.Name)
                return false;


            // Leaf elements compare by text. Elements with children skip Value, which joins all
            // descendant text, and compare the child elements instead.
            if (x.HasElements != y.HasElements)
                return false;

            if (!x.HasElements)
            {
                if (!string.Equals(x.Value ?? string.Empty, y.Value ?? string.Empty))
                    return false;
            }


            if (x.HasAttributes != y.HasAttributes)
                return false;

            if (x.HasAttributes)
            {
                // Both attribute lists are sorted by name, then compared pair by pair with
                // AttributeCompare.
                if (x.Attributes().OrderBy(GetXName).SequenceEqual(y.Attributes().OrderBy(GetXName), AttributeCompare.Cmp) == false)
                    return false;
            }

            if (x.HasElements)
            {
                // Child elements are compared in document order, recursing through Cmp.
                if (!x.Elements().SequenceEqual(y.Elements(), Cmp))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Name-only hash, used for child elements so that hashing does not recurse through the
        /// tree; it still agrees with Equals.
        /// </summary>
        public static int ShallowHashCode(System.Xml.Linq.XElement x)
        {
            if (x == null)
                return 0;

            return x.Name.GetHashCode();
        }

        /// <summary>
        /// Adds the name hash, every attribute hash, and either the child names or the leaf text.
        /// Each of these parts is also compared by Equals, so equal elements hash equal.
        /// </summary>
        public int GetHashCode(System.Xml.Linq.XElement obj)
        {
            int ihc = ShallowHashCode(obj);
            if(obj.HasAttributes)
                ihc += obj.Attributes().Sum(AttributeCompare.Cmp.GetHashCode);
            if(obj.HasElements)
                ihc += obj.Elements().Sum(ShallowHashCode);
            else ihc += (obj.Value ?? string.Empty).GetHashCode();
            return ihc;
        }
    }
}

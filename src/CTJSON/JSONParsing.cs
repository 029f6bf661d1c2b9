/*
 * Parses JSON text into plain .NET objects: decimal or double for numbers, string, bool, null,
 * object[] for arrays and Dictionary<string, object> for objects. A hand-written lexer (GetToken)
 * reads one token at a time from a TextReader. It returns punctuation as a char, end of input as
 * '\0', and lexical errors as Exception instances rather than throwing them. TokenStream wraps the
 * lexer with one token of lookahead. The recursive-descent functions ObjectParse, ArrayParse and
 * SingleParse consume that stream and throw when they meet an error token or an unexpected one.
 * Parse ignores data after the first value, while ParseExact rejects it.
 */
using CT;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CTJSON
{
    public static class JSONParsing
    {
        /// <summary>
        /// Maps end of input (-1) to '\0' so callers can test a single char. A literal NUL
        /// character in the input therefore also reads as end of input.
        /// </summary>
        static char Next(System.IO.TextReader r)
        {
            int cinn = r.Read();
            if (cinn == -1) return '\0';
            return Convert.ToChar(cinn);
        }

        /// <summary>
        /// Uses the same -1 to '\0' mapping as Next, but does not consume the character.
        /// </summary>
        static char Peek(System.IO.TextReader r)
        {
            int cinn = r.Peek();
            if (cinn == -1) return '\0';
            return Convert.ToChar(cinn);
        }

        /// <summary>
        /// Consumes whitespace and returns the first non-white character, which has already been
        /// consumed, or '\0' at end of input.
        /// </summary>
        public static char EatWhite(System.IO.TextReader rdr)
        {
            for (; ; )
            {
                char cinn = Next(rdr);
                if (cinn == '\0') return cinn;
                if (!char.IsWhiteSpace(cinn)) return cinn;
            }
        }

        /// <summary>
        /// Appends an optional fraction and exponent to buff, which already holds the integer part.
        /// Returns an Exception on malformed input, or null on success. Characters are peeked
        /// before they are taken, so the character after the number stays in the reader for the
        /// next token.
        /// </summary>
        private static Exception GetFrac(System.IO.TextReader rdr, List<char> buff)
        {
            char cinn = Peek(rdr);
            if (cinn == '.')
            {
                buff.Add(Next(rdr));
                // The dot must be followed by at least one digit, so "1." fails here.
                cinn = Next(rdr);
                if (!char.IsDigit(cinn)) return new Exception("Expecting digit after '" + new string(buff.ToArray()) + "'");
                buff.Add(cinn);
                while (char.IsDigit(cinn = Peek(rdr))) buff.Add(Next(rdr));
            }

            // At this point cinn holds the last peeked character: the one after the fraction
            // digits, or the one after the integer part when there was no dot.
            if (char.ToUpper(cinn) == 'E')
            {
                buff.Add(Next(rdr));
                cinn = Next(rdr);
                bool haddigit = char.IsDigit(cinn);
                // The exponent may start with a sign or a digit, and a sign must be followed by a
                // digit (checked below). Example: "2e+5" gives buff "2e+5", while "2e+" fails at
                // the digit check that follows.
                if (cinn != '+' && cinn != '-' && !haddigit) return new Exception("Expecting exponent after '" + new string(buff.ToArray()) + "'");
                buff.Add(cinn);
                if (!haddigit)
                {
                    cinn = Next(rdr);
                    if (!char.IsDigit(cinn)) return new Exception("Expecting digit after '" + new string(buff.ToArray()) + "'");
                    buff.Add(cinn);
                }
                while (char.IsDigit(Peek(rdr))) buff.Add(Next(rdr));
            }

            return null;
        }

        /// <summary>
        /// Chooses the numeric type from the text. Anything with an exponent becomes a double and
        /// everything else a decimal, both parsed with the invariant culture so '.' is always the
        /// separator. Example: "12.50" gives decimal 12.50, and "-0.5e+3" gives double -500.
        /// </summary>
        private static object ToNumber(List<char> l)
        {
            string s = new string(l.ToArray());
            if (s.Contains('E') || s.Contains('e'))
            {
                return Convert.ToDouble(s, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                return Convert.ToDecimal(s, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Reads one token. Punctuation and end of input come back as char, keywords as bool or
        /// null, strings as string, and numbers as decimal or double. Lexical errors come back as
        /// an Exception instance that callers must check for. Any other character is returned as a
        /// char so the parser can report it.
        /// </summary>
        private static object GetToken(System.IO.TextReader rdr)
        {
            char cinn = EatWhite(rdr);
            switch (cinn)
            {
                case '\0':
                case ',':
                case ':':
                case '[':
                case ']':
                case '{':
                case '}':
                    return cinn;
            }
            // Keyword checks require the exact letters and then peek, so a following letter or
            // digit, as in "trueish", is an error rather than a split token.
            if (cinn == 't')
            {
                cinn = Next(rdr);
                if (cinn != 'r') return new Exception("Expecting 'r' after 't'");
                cinn = Next(rdr);
                if (cinn != 'u') return new Exception("Expecting 'u' after 'tr'");
                cinn = Next(rdr);
                if (cinn != 'e') return new Exception("Expecting 'e' after 'tru'");
                cinn = Peek(rdr);
                if (char.IsLetterOrDigit(cinn)) return new Exception("Unexpected character '" + cinn.ToString() + "' after 'true'");
                return true;
            }
            else if (cinn == 'f')
            {
                cinn = Next(rdr);
                if (cinn != 'a') return new Exception("Expecting 'a' after 'f'");
                cinn = Next(rdr);
                if (cinn != 'l') return new Exception("Expecting 'l' after 'fa'");
                cinn = Next(rdr);
                if (cinn != 's') return new Exception("Expecting 's' after 'fal'");
                cinn = Next(rdr);
                if (cinn != 'e') return new Exception("Expecting 'e' after 'false'");
                cinn = Peek(rdr);
                if (char.IsLetterOrDigit(cinn)) return new Exception("Unexpected character '" + cinn.ToString() + "' after 'false'");
                return false;
            }
            else if (cinn == 'n')
            {
                cinn = Next(rdr);
                if (cinn != 'u') return new Exception("Expecting 'u' after 'n'");
                cinn = Next(rdr);
                if (cinn != 'l') return new Exception("Expecting 'l' after 'nu'");
                cinn = Next(rdr);
                if (cinn != 'l') return new Exception("Expecting 'l' after 'nul'");
                cinn = Peek(rdr);
                if (char.IsLetterOrDigit(cinn)) return new Exception("Unexpected character '" + cinn.ToString() + "' after 'null'");
                // The literal null is returned as a null reference, which TokenStream and
                // ObjectParse treat as a valid token and not as absence.
                return null;
            }
            // Collects the characters of a string or number token.
            List<char> buff = new List<char>();
            if (cinn == '"')
            {
                for (; ; )
                {
                    // Raw control characters inside quotes, such as a literal newline, are
                    // rejected; every other character is kept as read.
                    cinn = Next(rdr);
                    if (cinn == '\0') return new Exception("Expecting closing quote for string");
                    if (cinn == '"') return new string(buff.ToArray());
                    if (cinn == '\\')
                    {
                        cinn = Next(rdr);
                        if (cinn == '\0') return new Exception("Expecting escape sequence");
                        if (cinn == '"' || cinn == '\\' || cinn == '/') buff.Add(cinn);
                        else if (cinn == 'b') buff.Add('\b');
                        else if (cinn == 'f') buff.Add('\f');
                        else if (cinn == 'n') buff.Add('\n');
                        else if (cinn == 'r') buff.Add('\r');
                        else if (cinn == 't') buff.Add('\t');
                        else if (cinn == 'u')
                        {
                            char[] hex = new char[4];
                            hex[0] = Next(rdr);
                            hex[1] = Next(rdr);
                            hex[2] = Next(rdr);
                            hex[3] = Next(rdr);
                            // Exactly four hex digits are read, each 0-9 or A-F in either case.
                            // The value becomes a single UTF-16 code unit, so a surrogate pair
                            // arrives as two consecutive escapes.
                            if (!hex.All((j) => char.IsDigit(j) || (char.IsLetter(j) && char.ToUpper(j) >= 'A' && char.ToUpper(j) <= 'F')))
                            {
                                return new Exception("Invalid unicode escape sequence");
                            }
                            UInt16 val = Convert.ToUInt16(new string(hex), 16);
                            buff.Add(Convert.ToChar(val));
                        }
                        else return new Exception("Invalid escape sequence: '\\" + cinn.ToString() + "'");
                    }
                    else if (!char.IsControl(cinn)) buff.Add(cinn);
                    else return new Exception("Invalid character in string constant");
                }
            }
            // A leading minus must be followed directly by a digit, so "-x" and "- 1" are errors.
            if (cinn == '-')
            {
                buff.Add(cinn);
                cinn = Next(rdr);
                if (!char.IsDigit(cinn)) return new Exception("Expecting digit after '-'");
            }
            // A leading zero takes no further integer digits: "012" yields 0 and leaves "12" as
            // the next token.
            if (cinn == '0')
            {
                buff.Add(cinn);
                Exception err = GetFrac(rdr, buff);
                if (err != null) return err;
                return ToNumber(buff);
            }
            else if (char.IsDigit(cinn))
            {
                buff.Add(cinn);
                while (char.IsDigit(Peek(rdr))) buff.Add(Next(rdr));
                Exception err = GetFrac(rdr, buff);
                if (err != null) return err;
                return ToNumber(buff);
            }
            // Unrecognised characters are handed back as char tokens so the parser can reject them
            // with context.
            return cinn;
        }

        /// <summary>
        /// Gives the parser one token of lookahead over GetToken. lastcap records whether lasttoken
        /// holds a peeked token that has not yet been taken. A separate flag is needed because null
        /// is itself a valid token.
        /// </summary>
        public class TokenStream
        {
            public System.IO.TextReader rdr;
            public object lasttoken = null;
            public bool lastcap = false;
            /// <summary>
            /// Repeated Peek calls return the same token without reading further.
            /// </summary>
            public object Peek()
            {
                if (!lastcap)
                {
                    lasttoken = GetToken(rdr);
                    lastcap = true;
                }
                return lasttoken;
            }

            /// <summary>
            /// Returns the peeked token if there is one and clears the flag; otherwise reads a
            /// fresh token.
            /// </summary>
            public object Get()
            {
                if (lastcap)
                {
                    lastcap = false;
                    return lasttoken;
                }
                return GetToken(rdr);                
            }

            /// <summary>
            /// Consumes the next token only when it equals the given punctuation character, so
            /// callers can test for optional punctuation without losing the token.
            /// </summary>
            public bool NextIs(char punc)
            {
                if (object.Equals(Peek(), punc))
                {
                    Get();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Parses an object if the next token is '{', and otherwise returns null without consuming
        /// a token. Each member needs a string key, ':' and then a value. A repeated key keeps the
        /// last value: {"a":1,"a":2} gives a = 2.
        /// </summary>
        private static Dictionary<string, object> SingleParse(TokenStream s)
        {
            if (!s.NextIs('{')) return null;
            Dictionary<string, object> d = new Dictionary<string, object>();
            if (s.NextIs('}')) return d;

            do
            {
                // An Exception token is not a string, so a lexical error in a key position is
                // reported through the "Expecting string" message rather than being thrown itself.
                object tok = s.Get();
                string name = tok as string;
                if (name == null) throw new Exception("Expecting string, not '" + (tok ?? "null") + "'");
                tok = s.Get();
                if (!object.Equals(tok, ':')) throw new Exception("Expecting ':', not '" + (tok ?? "null") + "'");
                object val = ObjectParse(s);
                d[name] = val;
            }
            while (s.NextIs(','));

            object etok = s.Get();
            if (!object.Equals(etok, '}')) throw new Exception("Expecting '}', not '" + (etok  ?? "null") +"'");

            return d;
        }

        /// <summary>
        /// Parses one value of any kind by trying an array, then an object, then a scalar token.
        /// Each attempt consumes a token only when it matches, so the order does not change what is
        /// accepted. Error tokens from the lexer are thrown here.
        /// </summary>
        private static object ObjectParse(TokenStream s)
        {
            object[] sm = ArrayParse(s);
            if (sm != null) return sm;
            Dictionary<string, object> d = SingleParse(s);
            if (d != null) return d;
            object tok = s.Get();
            // A null token is the JSON literal null, which is a valid value.
            if (tok == null) return tok;
            if (tok is Exception) throw tok as Exception;
            if (tok is decimal || tok is string || tok is bool || tok is double) return tok;
            // Stray punctuation and end of input end up here, for example "]" or an empty
            // document.
            throw new Exception("Expecting json object, not '" + tok + "'");
        }

        /// <summary>
        /// Parses an array if the next token is '[', and otherwise returns null without consuming a
        /// token; "[]" gives an empty array. Trailing commas are rejected because each comma must
        /// be followed by a value.
        /// </summary>
        private static object[] ArrayParse(TokenStream s)
        {
            if (!s.NextIs('[')) return null;
            if (s.NextIs(']')) return new object[0];

            List<object> b = new List<object>();

            do
            {
                b.Add(ObjectParse(s));
            }
            while (s.NextIs(','));

            if (!s.NextIs(']')) throw new Exception("Expecting ']'");

            return b.ToArray();
        }

        /// <summary>
        /// Extension method that parses the first JSON value in src and ignores whatever follows
        /// it.
        /// </summary>
        public static object Parse(this string src)
        {
            using (System.IO.StringReader r = new System.IO.StringReader(src))
            {
                TokenStream ts = new TokenStream { rdr = r };
                return ObjectParse(ts);
            }
        }

        /// <summary>
        /// Parses one JSON value and requires that only whitespace follows it; for example, "1 2"
        /// throws "End of data expected".
        /// </summary>
        public static object ParseExact(string src)
        {
            using (System.IO.StringReader r = new System.IO.StringReader(src))
            {
                TokenStream ts = new TokenStream { rdr = r };
                object o = ObjectParse(ts);
                object tk = ts.Get();
                if (object.Equals(tk, '\0')) return o;
                throw new Exception("End of data expected, not '" + (tk ?? "null") + "'");
            }
        }
    }
}

/*
 * Packs integers into little-endian bytes and back, models a two-character profile extension with
 * rules for which extensions persist or are allowed anywhere, and writes a compiled formula to a
 * stream. Formula.ToStream uses LittleEndian.Int for its bytecode length prefix and reads each
 * dependency's extension characters and id to build four-byte dependency records. Template only
 * groups a context, a rule formula and a model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CT;

namespace CT
{
    public class LittleEndian
    {
        /// <summary>
        /// Writes the lowest byte first; for example -2 is reinterpreted as 0xFFFFFFFE and becomes
        /// FE FF FF FF.
        /// </summary>
        static public byte[] Int(int ni)
        {
            byte[] b = new byte[4];

            uint i = unchecked((uint)ni);

            b[0] = Convert.ToByte(i & 0xFF);
            i >>= 8;
            b[1] = Convert.ToByte(i & 0xFF);
            i >>= 8;
            b[2] = Convert.ToByte(i & 0xFF);
            i >>= 8;
            b[3] = Convert.ToByte(i);

            return b;
        }

        /// <summary>
        /// Reverses Int: reads four bytes starting at off, so b[off] is the lowest byte; the caller
        /// must supply at least off+4 bytes.
        /// </summary>
        static public int ToInt(byte[] b, int off)
        {
            uint i = Convert.ToUInt32(b[off + 3]);
            i <<= 8;
            i += b[off + 2];
            i <<= 8;
            i += b[off + 1];
            i <<= 8;
            i += b[off];
            return (int)i;
        }

        /// <summary>
        /// Reads two bytes at off, low byte first; bytes 34 12 give 0x1234.
        /// </summary>
        static public ushort ToUShort(byte[] b, int off)
        {
            ushort i = Convert.ToUInt16(b[off + 1]);
            i <<= 8;
            i += b[off];
            return i;
        }

        /// <summary>
        /// Inverse of ToUShort: 0x1234 becomes { 0x34, 0x12 }.
        /// </summary>
        static public byte[] UShort(ushort u)
        {
            byte[] b = new byte[2];
            b[0] = Convert.ToByte(u & 0xFF);
            b[1] = Convert.ToByte(u >> 8);
            return b;
        }
    }

    public struct Extension
    {
        public char x1;
        public char x2;

        public Extension(string s)
        {
            x1 = x2 = (char)0;
            Assign(s);
        }

        /// <summary>
        /// Accepts exactly two characters; null or any other length throws, so a failed Assign
        /// leaves x1 and x2 as they were.
        /// </summary>
        public void Assign(string s)
        {
            if (s == null || s.Length != 2) throw new Exception("Invalid profile extension");
            x1 = s[0];
            x2 = s[1];
        }

        public override string ToString()
        {
            return string.Empty + x1.ToString() + x2.ToString();
        }

        public bool Persistable
        {
            get
            {
                // F-codes decide alone: only FA persists, so FZ and FR do not. RT and pr never
                // persist; any other pair falls through to the checks below.
                switch (x1)
                {
                    case 'F':
                        return x2 == 'A';

                    case 'R':
                        if (x2 == 'T') return false;
                        break;

                    case 'p':
                        if (x2 == 'r') return false;
                        break;
                }

                // After the special cases, "$$" and any two-letter pair persist, so "AB" and "MF"
                // are persistable while "R1" is not.
                if (Systematic) return true;
                if (char.IsLetter(x1) && char.IsLetter(x2)) return true;

                return false;
            }
        }

        // Is this symbol valid in any profile extension?
        public bool AllowedAnywhere
        {
            get
            {
                // True only for every pair starting with 'F', and for RT, pr and MF.
                switch (x1)
                {
                    default: return false;
                    case 'F': return true;  // FA, FR, FM, FZ, etc
                    case 'R':               // RT
                        if (x2 == 'T') return true;
                        break;

                    case 'p': // pr
                        if (x2 == 'r') return true;
                        break;

                    case 'M':
                        if (x2 == 'F') return true;
                        break;
                }
                return false;
            }
        }

        public bool Systematic
        {
            get
            {
                return x1 == '$' && x2 == '$';
            }
        }

        public bool IsMF
        {
            get
            {
                return (x1 == 'M' && x2 == 'F');
            }
        }
    }

    public class Formula
    {
        public string source = null;
        public OperandType ret = OperandType.stringtype;
        public List<Object> deps = null;
        public byte[] bytecode = null;
        public bool constant = false;
        public bool contextfree = false;

        /// <summary>
        /// Layout: an optional flag byte ('c' if constant, else 'x' if context-free), an optional
        /// 'D' block, the return type byte, the ASCII source ended by a zero byte, a four-byte
        /// little-endian bytecode length, then the bytecode.
        /// </summary>
        public void ToStream(Stream m)
        {
            if (constant) m.WriteByte(Convert.ToByte('c'));
            else if (contextfree) m.WriteByte(Convert.ToByte('x'));

            if (deps != null && deps.Count > 0)
            {
                m.WriteByte(Convert.ToByte('D'));

                // Each dependency is either a SymbolInfo or a Term wrapping one; a Term also
                // carries the soft/back flags.
                foreach (object o in deps)
                {
                    TermType tt = TermType.normal;
                    SymbolInfo sy = o as SymbolInfo;
                    if (sy == null)
                    {
                        Term t = o as Term;
                        sy = t.about;
                        tt = t.ttype;
                    }

                    // Record is extension char 1, extension char 2, id low byte, id high byte.
                    byte[] b = new byte[] { 
                Convert.ToByte(sy.ext.x1),
                Convert.ToByte(sy.ext.x2),
                Convert.ToByte(sy.id & 0xFF),
                Convert.ToByte(sy.id >> 8) };

                    // Soft and back flags ride in the top bit of the two extension bytes, so both
                    // flags fit in the same four bytes.
                    if ((tt & TermType.soft) == TermType.soft) b[0] |= 0x80;
                    if ((tt & TermType.back) == TermType.back) b[1] |= 0x80;

                    m.Write(b, 0, 4);
                }
                // A zero byte ends the dependency list.
                m.WriteByte(Convert.ToByte(0));
            }

            m.WriteByte(Convert.ToByte(ret));

            byte[] x = null;
            if (!string.IsNullOrEmpty(source))
            {
                x = Encoding.ASCII.GetBytes(source);
                m.Write(x, 0, x.Length);
            }
            // The terminator is written even when source is null or empty, so a reader always
            // finds it.
            m.WriteByte(0x00);

            int vbl = 0;
            if (bytecode != null) vbl = bytecode.Length;
            x = LittleEndian.Int(vbl);
            m.Write(x, 0, x.Length);

            if (vbl > 0) m.Write(bytecode, 0, vbl);
        }
    }

    public class Template
    {
        public Tran context = null;
        public Formula rule = null;
        public Tran model = null;
    }
}

/*
 * Builds ad hoc FZ dictionary symbols ("dictums") from a property string and a formula, and
 * assigns each distinct one a process-wide id. Allocate parses length, precision, type and
 * description, compiles the formula with SetFormula, and asks GetFZId for an id; equal dictums, by
 * Equals and GetHashCode, share one id, and LookupFZ maps the id back. A static cache also lazily
 * builds the four systematic main-folder symbols (ids 1 to 4) from transactions resolved through a
 * caller-supplied lookup. Both caches are static: the FZ tables are guarded by a lock on
 * byformula, and the transaction and main-folder caches are set with Interlocked.CompareExchange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


using CT;
using CT.Net;

using Math;


namespace Dictum
{
    public class Dictum : SymbolInfo
    {
        /// <summary>
        /// One slot for each main-folder id 1 to 4, at index id-1.
        /// </summary>
        protected static SymbolInfo[] mainfolderdictums = new SymbolInfo[4];
        protected static SymbolInfo allobjectdictum = null;
        protected static SymbolInfo rootdictum = null;
        protected static SymbolInfo userdictum = null;

        protected static CT.Tran anytrany = null;
        protected static CT.Tran mainfoldertran = null;
        protected static CT.Tran roottran = null;

        /// <summary>
        /// byformula dedupes equal dictums; byid holds them in id order, so id n is at index n-1.
        /// </summary>
        protected static Dictionary<Dictum, Dictum> byformula = new Dictionary<Dictum,Dictum>();
        protected static System.Collections.Generic.List<Dictum> byid = new System.Collections.Generic.List<Dictum>(256);

        /// <summary>
        /// Fetches "1.$$" once and caches it; a null result is not cached, so a later call tries
        /// again. CompareExchange keeps whichever instance was stored first.
        /// </summary>
        protected static CT.Tran AnyTran(Func<string, CT.Tran> gettran)
        {
            if (anytrany != null) return anytrany;

            Tran t = gettran("1.$$");
            if (t == null) return null;

            Interlocked.CompareExchange(ref anytrany, t, null);

            return t;
        }

        protected static CT.Tran MainFolderTran(Func<string, CT.Tran> gettran)
        {
            if (mainfoldertran != null) return mainfoldertran;

            Tran t = gettran("51.$$");
            if (t == null) return null;

            Interlocked.CompareExchange(ref mainfoldertran, t, null);

            return t;
        }

        protected static CT.Tran RootTran(Func<string, CT.Tran> gettran)
        {
            if (roottran != null) return roottran;

            Tran t = gettran("2.$$");
            if (t == null) return null;

            Interlocked.CompareExchange(ref roottran, t, null);

            return t;
        }

        /// <summary>
        /// Builds a systematic, non-editable tag symbol with extension MF and length 1 whose tag
        /// list is the "1.$$" transaction; returns null if that transaction cannot be resolved.
        /// </summary>
        protected static SymbolInfo MakeMF(Func<string, CT.Tran> gettran)
        {
            Tran t = AnyTran(gettran);
            if (t == null) return null;

            SymbolInfo mf = new SymbolInfo();
            mf.owner = t;
            mf.systematic = true;
            mf.editable = false;
            mf.entrytype = 'T';
            mf.typeofcompare = OperandType.list;
            mf.ext.Assign("MF");
            mf.len = 1;
            mf.prec = 0;
            mf.tags = new TagInfo();
            mf.tags.tags = t;

            return mf;
        }

        public static SymbolInfo GetMainFolderSymbol(Func<string, CT.Tran> gettran, ushort id)
        {
            // Only ids 1 to 4 are valid; id 3 uses slot 2 and becomes "Root", with its tags taken
            // from "2.$$".
            if (id > 4 || id == 0) return null;

            ushort i = id;
            i--;

            if (mainfolderdictums[i] == null)
            {
                SymbolInfo mf = MakeMF(gettran);
                if (mf == null) return null;

                mf.desc = "Main Folder";
                mf.id = id;

                switch (id)
                {
                    case 1:
                        mf.desc = "Main Folder";
                        mf.tags.tags = MainFolderTran(gettran);
                        break;

                    case 2:
                        mf.desc = "All Objects";
                        // "All Objects" keeps the "1.$$" tags but gets length 64000 instead of 1.
                        mf.len = 64000;
                        break;

                    case 3:
                        mf.desc = "Root";
                        mf.tags.tags = RootTran(gettran);
                        break;

                    case 4:
                        mf.desc = "User";
                        break;
                }

                // If two threads build the same slot, the first stored symbol wins and both return
                // it.
                Interlocked.CompareExchange(ref mainfolderdictums[i], mf, null);
            }

            return mainfolderdictums[i];
        }

        /// <summary>
        /// Hooked into the compiler below; delegates to the context when it can look up
        /// transactions, otherwise returns a new ListOp built from the first operand's State.
        /// </summary>
        private Op SpecialData(string name, Op[] r, object cx, Handle h)
        {
            ILookupTran ilt = cx as ILookupTran;
            if (ilt == null) return new ListOp(r[0].State);

            return ilt.SpecialData(name, r, cx, h) as Op;
        }

        public Dictum(ILookupTran ilt, DataSpecialization overridden)
        {
            // Falls back to the in-process repository's "Platform" value; the resolver must
            // implement both ILookupTran and ILookupSymbol, and "1.$$" must resolve, or
            // construction throws.
            ilt = ilt ?? Repository.InProcess.GetValue(null, "Platform") as ILookupTran;
            if (ilt == null) throw new Exception("Cannot create dictum without ILookkupTran definition");

            ILookupSymbol ils = ilt as ILookupSymbol;
            if (ils == null) throw new Exception("Cannot create diction without ILookupSymbol definition");

            entrytype = ' ';
            ext.Assign("FZ");
            owner = ilt.LookupTran("1.$$") as Tran;
            if (owner == null) throw new Exception("Unable to resolve base transaction type 1.$$");
            len = 0;
            editable = false;
            // Id 0 until GetFZId assigns a real, 1-based id.
            id = 0;
        }

        public void ClearFormula()
        {
            defined = enumerated = false;
            formula = null;
            editable = true;
        }

        /// <summary>
        /// Maps the type character to a comparison type; tags are cleared first and only 'T' gets a
        /// tag list, from the owner transaction. Unknown characters compare as strings.
        /// </summary>
        public void SetType(char c)
        {
            tags = null;

            switch (c)
            {
                case '#':               // signed integer
                case '$':               // money
                case '%':               // percent double
                case 'Y':               // year
                    typeofcompare = OperandType.numeric;
                    break;

                case 'D':               // date
                    typeofcompare = OperandType.date;
                    break;

                case 'T':               // tag
                    typeofcompare = OperandType.list;
                    tags = new TagInfo();
                    tags.tags = owner;
                    break;

                case 'x':               // XML
                    typeofcompare = OperandType.xmltype;
                    break;

                case 'O':               // Object
                    typeofcompare = OperandType.comobject;
                    break;

                default:
                    typeofcompare = OperandType.stringtype;
                    break;
            }

            entrytype = c;
        }

        public void SetChoices(List<string> ling)
        {
            // Choices apply only to entry types M, R and W; for them any formula is cleared first.
            if (entrytype != 'M' && entrytype != 'R' && entrytype != 'W') return;

            ClearFormula();
            choices = ling;
        }

        /// <summary>
        /// Given a source string, set the formula information for this dictum
        /// </summary>
        /// <param name="src"></param>
        /// <returns>null if successful; error message otherwise</returns>
        public string SetFormula(string src)
        {
            // Clearing first means any failure below leaves the dictum undefined and editable.
            ClearFormula();

            // A string-typed dictum with a set type skips compiling and reports success while
            // staying undefined.
            if (typeofcompare == OperandType.stringtype && entrytype != ' ') return null;

            Math.Compiler c = new Math.Compiler();
            c.symbolresolver.SetDefaults();
            c.symbolresolver.OnSpecialDataFunction = SpecialData;
            c.Flags.Allow.Enum = true;
            c.identity = this;

            if (!c.Compile(src, typeofcompare))
            {
                if (c.errorsAndWarnings.Length < 1) return "ERROR: compiling math failed";
                else return c.errorsAndWarnings[0];
            }

            if (c.generatedCode == null || c.generatedCode.Length == 0)
            {
                return "ERROR: no code generated";
            }

            Formula f = new Formula();
            f.bytecode = c.generatedCode;
            // A formula that depends on data but not on context gives constant false and
            // contextfree true, so ToStream writes the 'x' flag.
            f.constant = !c.dependsOnContext && !c.dependsOnData;
            f.contextfree = !c.dependsOnContext;
            f.ret = typeofcompare;
            f.source = src;

            formula = f;
            defined = true;
            editable = false;

            return null;
        }

        #region Equality

        public static bool SameBytes(byte[] a, byte[] b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return a.SequenceEqual(b);
        }

        public static bool SameList(List<string> a, List<string> b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// Description and formula source are not compared, so two dictums differing only in those
        /// count as equal and share an FZ id.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj)) return true;
            Dictum d = obj as Dictum;
            if (d == null) return false;

            if (d.entrytype != entrytype) return false;
            if (d.prec != prec) return false;
            if (d.len != len) return false;
            if (d.defined != defined) return false;
            if (defined && !SameBytes(d.formula.bytecode, formula.bytecode)) return false;
            if (!SameList(choices, d.choices)) return false;

            if (Property(null, "key") != d.Property(null, "key")) return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Sums the same fields Equals compares, so equal dictums get equal hashes; the id is
            // left out, so assigning it later does not move a dictum in byformula.
            int i = entrytype.GetHashCode() + prec.GetHashCode() + len.GetHashCode() + defined.GetHashCode();

            if (choices != null)
            {
                foreach(string s in choices) i += s.GetHashCode();
            }

            if (formula != null && formula.bytecode != null)
            {
                foreach(byte b in formula.bytecode) i += b.GetHashCode();
            }

            object o = Property(null, "key");
            if (o != null) i += o.GetHashCode();

            return i;
        }

        #endregion
        /// <summary>
        /// Returns the id of an equal dictum already registered; otherwise registers equiv itself
        /// and gives it the next id. For example, the first dictum gets 1 and a later equal one
        /// also returns 1, without being stored. Returns 0 for null or when the list is full.
        /// </summary>
        public static int GetFZId(Dictum equiv)
        {
            if (equiv == null) return 0;

            Dictum byId = null;
            lock (byformula)
            {
                if (byformula.TryGetValue(equiv, out byId)) return byId.id;

                if (byid.Count == int.MaxValue) return 0;

                byId = equiv;
                byid.Add(byId);
                byId.id = byid.Count; // 1-based
                byformula[byId] = byId;
            }

            return byId.id;
        }

        /// <summary>
        /// Valid ids run from 1 to the number registered; anything else returns null.
        /// </summary>
        static public SymbolInfo LookupFZ(int id)
        {
            if (id < 1) return null;
            if (id > int.MaxValue) return null;
            lock (byformula)
            {
                if (id > byid.Count) return null;
                return byid[id - 1];
            }
        }

        /*
         * Format for '#'
         * <length>Type(<description>)
         * 
         * Format for '$' '%' 'D'
         * <length>.<precision>Type(<description>)
         * 
         * props := length ('.' precision)? type description?
         */
        public static string Allocate(System.Action<string> ondebug, ILookupTran Resolver, string props, string source, ref string error)
        {
            // A no-op default lets the debug calls below skip null checks.
            ondebug = ondebug ?? ((string ign) => { });

            props = props ?? string.Empty;
            string alloclwp = props;
            error = null;

            Dictum d = new Dictum(Resolver, null);

            // process length info
            props = props.TrimStart();
            char[] digits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
            // Counts leading digits; "10.2$(Amount)" gives 2, so the length is 10.
            int li = props.Length - props.TrimStart(digits).Length;
            if (li == 0)
            {
                error = "First argument must be of form ###.##Type(Description)  or ###Type(Description)";
                return null;
            }

            string len = props.Substring(0, li);
            props = props.Substring(li);
            int t = Convert.ToInt32(len, 10);
            if (t < 1 || t > 65000)
            {
                error = "The length specifier must be between 1 and 65000";
                return null;
            }
            d.len = Convert.ToUInt16(t);

            // process precision if it exists
            if (props.StartsWith("."))
            {
                // After the dot, "2$(Amount)" sets precision 2; a dot with no digits leaves
                // precision unchanged and parsing continues.
                props = props.TrimStart('.');
                li = props.Length - props.TrimStart(digits).Length;
                if (li > 0)
                {
                    len = props.Substring(0, li);
                    props = props.Substring(li);
                    t = Convert.ToInt32(len, 10);
                    if (t < 0 || t > 255)
                    {
                        error = "The precision specifier must be between 0 and 255";
                        return null;
                    }

                    d.prec = Convert.ToByte(t);
                }
            }

            // acquire type
            if (props.Length > 0)
            {
                // The first remaining character is the type: '$' in the example. With nothing
                // left, SetType is not called.
                d.SetType(props[0]);
                props = props.Substring(1);
            }

            // store description
            d.desc = props;

            // assign the formula
            string err = d.SetFormula(source);
            if (!string.IsNullOrEmpty(err))
            {
                error = err;

                ondebug("GetDict failed: " + alloclwp);
                ondebug("Formula error: " + err);

                return null;
            }

            int fzid = GetFZId(d);

            if (fzid == 0)
            {
                error = "Too many FZ symbols";
                ondebug("Too many FZ symbols");
                return null;
            }

            // Success returns the symbol name such as "FZ1"; failures return null and set error.
            return "FZ" + fzid;
        }

        /// <summary>
        /// Passes a null debug action and discards the error text, so callers see only null on
        /// failure.
        /// </summary>
        public static string GetDict(string props, string code, ILookupTran lookup)
        {
            string err = null;
            return Allocate(null, lookup, props, code, ref err);
        }
    }
}

/*
 * Built-in functions that scripts call through the environment: math formula evaluation, string
 * filtering and case, comparisons, list access and grouping, symbol and form metadata, script
 * inclusion, business-day tests and identifier check digits. Each method marked BuiltIn receives
 * the call's arguments as an object array, converts them with shared helpers such as GetString,
 * GetDecimal and GetDate, and returns a plain value. Failures are mostly reported by returning an
 * error string, null, an empty value or an Exception object instead of throwing. Several methods
 * read the environment's Context, Resolver, Target and handle members, and GetDict and MakeSpec
 * write error text back into the environment dictionary under fixed keys.
 */
namespace DoScript
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Cache;
    using System.Numerics;
    using System.Text;
    using System.Xml.Linq;

    using BizDays;

    using CT;
    using CT.Net;

    using BriveRex;
    
    using Escrow;

    /// <summary>
    /// environment structure for interpretation
    /// </summary>
    public partial class Environment : Dictionary<string, object>, IDoEnvironment
    {
        /// <summary>
        /// Evaluate a source string
        /// </summary>
        /// <param name="actuals">
        /// The actuals. \iac{(optional)} Third is type '#' or 'D' or 'T' if given
        /// </param>
        /// <returns>
        /// the result of evaluation
        /// </returns>
        [BuiltIn]
        public object Evaluate(object[] actuals)
        {
            // Assigned inside the guard so the text is converted once; a missing, null or empty
            // first argument ends the call with an error string.
            string src; 
            if (actuals.Length < 1 || actuals[0] == null || string.IsNullOrEmpty(src = GetString(actuals[0])))
            {
                return "ERROR: no source";
            }

            // Defaults to the current context; a second argument can replace it through
            // TranslateAltContext, which gets the local by ref.
            object context1 = this.Context;
            OperandType type = OperandType.String;
            if (actuals.Length > 1)
            {
                var options = TranslationOptions.None;
                // A third argument is what marks the context translation as optional, and it also
                // carries the result type flag read below.
                bool optional = actuals.Length > 2;
                if (optional) options = TranslationOptions.Optional;

                // A non-null result is a failure value and goes straight back to the script.
                var ex2 = this.TranslateAltContext(actuals[1], options, ref context1);
                if (ex2 != null) return ex2;

                if (optional)
                {
                    // Only "#", "D" and "T" are accepted; any other text, including an empty one,
                    // ends with an error naming the flag. Without a third argument the result type
                    // stays String.
                    string s = GetString(actuals[2]);
                    if (s == "#") type = OperandType.Number;
                    else if (s == "D") type = OperandType.Date;
                    else if (s == "T") type = OperandType.list;
                    else return "ERROR: invalid type flag: " + s;
                }
            }

            // A fresh compiler is built per call with default symbol handling, but it shares this
            // environment's special-data hook so formulas see the same special functions as the
            // caller.
            var c = new global::Math.Compiler();
            c.symbolresolver.SetDefaults();
            c.symbolresolver.OnSpecialDataFunction = this.Resolver.OnSpecialDataFunction;
            // On failure the first reported message is returned; the generic text covers a failure
            // with no messages.
            if (!c.Compile(src, type))
            {
                if (c.errorsAndWarnings.Length < 1) return "ERROR: compiling math failed";
                return c.errorsAndWarnings[0];
            }

            if (c.generatedCode == null || c.generatedCode.Length == 0)
            {
                return "ERROR: no code generated";
            }

            var formula = new Formula();
            formula.bytecode = c.generatedCode;
            // A formula counts as constant only when it depends on neither context nor data; one
            // that reads data but not context is still context-free.
            formula.constant = !c.dependsOnContext && !c.dependsOnData;
            formula.contextfree = !c.dependsOnContext;
            formula.ret = type;
            formula.source = src;

            // The evaluator gets the environment's resolver, the chosen context and, when handles
            // exist, a handle wrapping them, so symbol lookups match the caller's scope.
            var ev = new Evaluator(formula);
            if (this.Allhandles != null) ev.about = new Handle(this.Allhandles);
            ev.dictresolver = this.Resolver;
            ev.context = context1;
            try
            {
                Op op = ev.Evaluate();
                // Unwraps the result: strings become text, numbers their numeric value, dates
                // their date value; any other operand is returned as is.
                if (op is StringOp)
                {
                    return op.AsString();
                }
                else if (op is NumericOp)
                {
                    return ((NumericOp)op).num;
                }
                else if (op is DateOp)
                {
                    return ((DateOp)op).dt;
                }
                else
                {
                    return op;
                }
            }
            catch (Exception ex)
            {
                // Runtime errors come back as the Exception object, so the script sees a value
                // rather than an abort.
                return ex;
            }
        }

        /// <summary>
        /// The filter excluding.
        /// </summary>
        /// <param name="actuals">
        /// The actuals.
        /// </param>
        /// <returns>
        /// filtered result
        /// </returns>
        [BuiltIn]
        public object FilterExcluding(object[] actuals)
        {
            // No arguments give an empty string; an empty or null source is returned unchanged.
            if (actuals.Length < 1) return string.Empty;
            string src = GetString(actuals[0]);
            if (string.IsNullOrEmpty(src)) return src;

            string excl = string.Empty;
            if (actuals.Length >= 2)
            {
                excl = GetString(actuals[1]);
                if (excl == null) excl = string.Empty;
            }

            string result = string.Empty;
            // With nothing to exclude the source is returned untouched.
            if (excl.Length < 1)
            {
                return src;
            }

            // One excluded character is removed with a single Replace; for example "a-b-c" with
            // "-" gives "abc".
            if (excl.Length == 1)
            {
                return src.Replace(excl, string.Empty);
            }

            // Several excluded characters go through a set, so each source character is tested
            // once; "a-b_c" with "-_" gives "abc".
            var excludedChars = new HashSet<char>(excl.ToCharArray());
            foreach (var ch in src)
            {
                if (!excludedChars.Contains(ch)) result += ch;
            }

            return result;
        }

        /// <summary>
        /// The filter including.
        /// </summary>
        /// <param name="actuals">
        /// The actuals.
        /// </param>
        /// <returns>
        /// filtered result
        /// </returns>
        [BuiltIn]
        public object FilterIncluding(object[] actuals)
        {
            // No arguments give an empty string; an empty or null source is returned as it is.
            if (actuals.Length < 1) return string.Empty;
            string src = GetString(actuals[0]);
            if (string.IsNullOrEmpty(src)) return src;

            string incl = string.Empty;
            if (actuals.Length >= 2)
            {
                incl = GetString(actuals[1]);
                if (incl == null) incl = string.Empty;
            }

            string result = string.Empty;
            // Unlike FilterExcluding, an empty include list keeps nothing and yields an empty
            // string.
            if (incl.Length < 1)
            {
                return result;
            }

            // One included character only needs a count: "banana" with "a" counts 3 and returns
            // "aaa".
            if (incl.Length == 1)
            {
                char ch = incl[0];
                int cc = 0;
                foreach (var c in src)
                {
                    if (c == ch) cc++;
                }

                return new string(ch, cc);
            }

            // Several included characters are kept in source order; "banana" with "bn" gives
            // "bnn".
            var includedChars = new HashSet<char>(incl.ToCharArray());
            foreach (var ch in src)
            {
                if (includedChars.Contains(ch)) result += ch;
            }

            return result;
        }

        /// <summary>
        /// The First
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// first item
        /// </returns>
        [BuiltIn]
        public object First(object[] actuals)
        {
            // Returns null for no argument or a non-enumerable one; an empty sequence also gives
            // null through FirstOrDefault. A string counts as enumerable, so its first character
            // comes back.
            if (actuals.Length < 1) return null;
            var src = actuals[0] as System.Collections.IEnumerable;
            if (src == null) return null;
            return src.Cast<object>().FirstOrDefault();
        }

        /// <summary>
        /// The FirstDisbursementDate
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// next disbursement date
        /// </returns>
        [BuiltIn]
        public object FirstDisbursementDate(object[] actuals)
        {
            // Every failure path returns this null date operand rather than throwing.
            DateOp nullDt = new DateOp(TriState.NULL);
            if (actuals.Length < 1) return nullDt;
            var now = DateTime.Now;
            // An optional second argument replaces the current time as the starting point; a date
            // before the minimum year is treated as no date.
            if (actuals.Length > 1)
            {
                now = GetDate(actuals[1]);
                if (now.Year < DateOp.minimumYear) return nullDt;
            }

            // The first argument is converted to a list statically, and only if that fails through
            // the current context; without a data-provider context the result is the null date.
            var arr = CTDataProviderBase.StaticConvertToList(actuals[0]);
            if (arr == null)
            {
                var ctx = this.Context as CTDataProviderBase;
                if (ctx == null) return nullDt;
                arr = ctx.ConvertToList(actuals[0]);
            }

            if (arr == null || arr.Length < 1) return nullDt;
            // Only the first item of the list is used as the escrow definition.
            var item = arr.First();

            var defn = new EscrowDef();
            // A true result from Copy ends with the null date.
            var stat = defn.Copy(item, this.fullhandle);
            if (stat) return nullDt;
            var st = new YCalendar(now);
            // Counting starts from the later of the starting date and the definition's first date.
            if (defn.firstdate.CompareTo(st) > 0) st = defn.firstdate;
            int oDay = 1;
            // The definition gives the number of months to the next disbursement and, through
            // oDay, the day of that month.
            int nMonths = defn.ToNextDisbursement(st, false, out oDay);
            // The calendar is advanced by the month count and then set to the returned day before
            // its date is wrapped as the result.
            st.AddMonths(nMonths);
            st.SetDay(oDay);
            return new DateOp(st.core.dt);
        }

        /// <summary>
        /// The GetByteCode
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// byte code as base64 string.
        /// </returns>
        [BuiltIn]
        public object GetByteCode(object[] actuals)
        {
            // Returns the compiled bytecode as Base64, or an error string for missing arguments,
            // blank source or a compile error.
            if (actuals.Length < 1) return "ERROR: args";
            string src = GetString(actuals[0]);
            if (string.IsNullOrEmpty(src)) return "ERROR: arg1 is blank";
            char outType = ' ';
            string typeIn=null;
            if (actuals.Length > 1)
            {
                typeIn = GetString(actuals[1]);
                // Only the first character of the second argument is used as the type code;
                // without one the type stays a space.
                if (typeIn.Length > 0) outType = typeIn[0];
            }

            var markedFor = new Dictum.Dictum(this.Resolver, null);
            // The length limit is set before the formula so compilation runs under it.
            markedFor.len = 64000;
            markedFor.SetType(outType);
            // SetFormula returns an empty or null string on success and a message on failure.
            string rets = markedFor.SetFormula(src);
            if (!string.IsNullOrEmpty(rets)) return "ERROR: Compiler: " + rets;

            return Convert.ToBase64String(markedFor.formula.bytecode);
        }

        /// <summary>
        /// The get dictionary.
        /// </summary>
        /// <param name="actuals">
        /// The actuals. \iac{2}
        /// </param>
        /// <returns>
        /// The <see cref="object"/>.
        /// </returns>
        [BuiltIn]
        public object GetDict(object[] actuals)
        {
            // Needs a name and an outer string; errors go into the environment under
            // "GetDictError" while the return value is null.
            if (actuals.Length < 2)
            {
                this["GetDictError"] = "insufficient arguments";
                return null;
            }

            string nameString = GetString(actuals[0]);
            string outerString = GetString(actuals[1]);
            string err = null;
            // Allocate reports problems through err and returns its text result separately, so a
            // result is returned even when an error was recorded.
            string rets = Dictum.Dictum.Allocate(this.Resolver.OnDebugString, this.Resolver, nameString, outerString, ref err);
            if (err != null)
            {
                this["GetDictError"] = err;
            }

            return rets;
        }

        /// <summary>
        /// get an environment value
        /// </summary>
        /// <param name="actuals">
        /// the name of an environment variable to return \iac{1}
        /// </param>
        /// <returns>
        /// value; null if nothing there
        /// </returns>
        [BuiltIn]
        public object GetEnv(object[] actuals)
        {
            if (actuals.Length < 1) return null;
            // Reads the entry in this environment dictionary whose key is the first argument's
            // text.
            string src = GetString(actuals[0]);
            return this[src];
        }
    
        /// <summary>
        /// The GetFormClass
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// the requested formclass
        /// </returns>
        [BuiltIn]
        public object GetFormClass(object[] actuals)
        {
            // With no arguments the form class is refreshed through Gfc and the cached field is
            // returned.
            if (actuals.Length < 1)
            {
                this.Gfc();
                return this.formclass;
            }

            decimal src = GetDecimal(actuals[0]);
            // The number must lie in (0, 2,000,000,000], which keeps Convert.ToInt32 below
            // int.MaxValue. Fractions are rounded to the nearest even integer, so 2.5 becomes 2.
            if (src <= 0M) return null;
            if (src > 2000000000) return null;
            int n = Convert.ToInt32(src);
            // A second argument names the container explicitly; an empty one gives null instead of
            // falling back to Target.
            if (actuals.Length > 1)
            {
                string cont = GetString(actuals[1]);
                if (string.IsNullOrEmpty(cont)) return null;
                return Extenders.Extension.GetFormClassGeneral(this.fullhandle, n, cont);
            }

            // Without a container argument the environment's Target is used, and a missing Target
            // gives null.
            string target = this.Target;
            if (string.IsNullOrEmpty(target)) return null;
            return Extenders.Extension.GetFormClassGeneral(this.fullhandle, n, target);
        }

        /// <summary>
        /// The GetFormulaSource
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// Lambda source for a symbol's formula
        /// </returns>
        [BuiltIn]
        public object GetFormulaSource(object[] actuals)
        {
            // Any miss, whether no argument, no data-provider context, no symbol or no formula,
            // gives an empty string.
            if (actuals.Length < 1) return string.Empty;
            var context = this.Context as CTDataProviderBase;
            if (context == null) return string.Empty;
            string path = GetString(actuals[0]);
            var got = CT.ILookupHelper.LookupSymbol(context, path) as SymbolInfo;
            if (got == null) return string.Empty;
            if (got.formula == null) return string.Empty;
            return got.formula.source;
        }

        /// <summary>
        /// The GetSymbolInfo
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// symbol info requested
        /// </returns>
        [BuiltIn]
        public object GetSymbolInfo(object[] actuals)
        {
            // Returns one property of a symbol as text, or an XML element for "all". An empty
            // property name gives the symbol's name.
            if (actuals.Length < 1) return string.Empty;
            CTDataProviderBase context = this.Context as CTDataProviderBase;
            if (context == null) return string.Empty;
            string path = GetString(actuals[0]);
            // A null path gives null, while other misses give an empty string.
            if (path == null) return null;
            string propname = string.Empty;
            if (actuals.Length > 1)
            {
                propname = GetString(actuals[1]);
                if (propname == null) propname = string.Empty;
            }

            // A path with a colon may carry a namespace. The last parsed step's namespace switches
            // the lookup to that namespace's provider and the path to the part after it.
            if (path.Contains(':'))
            {
                // Without a namespace resolver, or when the namespace is not found, the result is
                // null.
                if (context.NamespaceResolver == null) return null;
                var pp = new CTDataProviderBase.PathParser(context);
                pp.Parse(path);
                if (pp.gstep != null && pp.gstep.Any())
                {
                    var gv = pp.gstep.Last();
                    if (!string.IsNullOrEmpty(gv.namesp))
                    {
                        context = context.NamespaceResolver.FindNamespace(gv.namesp, context);
                        if (context == null) return null;
                        path = gv.pathafter;
                    }
                }
            }

            // A "path." prefix asks about the first segment of a two-part path; the prefix is
            // stripped and the rest is the property name.
            if (propname.StartsWith("path."))
            {
                propname = propname.Substring(5);
                var parts = path.Split('/');
                if (parts.Length == 2)
                {
                    string part = parts[0];
                    // A braced first segment is answered without any lookup: its text for "idxx",
                    // "T" for "entrytype" and "3" (the list code below) for "typeofcompare".
                    if (part.StartsWith("{") && part.EndsWith("}"))
                    {
                        if (propname == "idxx")
                        {
                            return part;
                        }
                        else if (propname == "entrytype")
                        {
                            return "T";
                        }
                        else if (propname == "typeofcompare")
                        {
                            return "3";
                        }
                    }

                    // For other properties the first segment becomes the path looked up.
                    path = part;
                }
                else
                {
                    // A path without exactly two '/'-separated parts cannot be used, and the
                    // empty-path check below returns an empty string.
                    path = null;
                }
            }

            if (string.IsNullOrEmpty(path)) return string.Empty;
            // The lookup helper is tried first, and the context's own SymbolFor is the fallback.
            var rr = CT.ILookupHelper.LookupSymbol(context, path);
            if (rr == null)
            {
                rr = context.SymbolFor(path);
            }

            if (rr == null) return string.Empty;
            switch (propname)
            {
                case "description":
                    return rr.SName;
                case "idxx":
                    return rr.ToString();
                case "editable":
                    return YesNo(rr.CanEdit);
                case "precision":
                    return rr.FractionLimit.ToString();
                case "length":
                    return rr.CharLimit.ToString();
                case "entrytype":
                    return string.Empty + rr.EntryType.ToString();
                case "typeofcompare":
                    // Flags are tested in this order and the first match wins: 0 numeric, 1
                    // string, 2 date, 3 list, 5 XML, otherwise 255.
                    if (rr.isnumeric) return "0";
                    if (rr.isstring) return "1";
                    if (rr.isdate) return "2";
                    if (rr.islist) return "3";
                    if (rr.isxml) return "5";
                    return "255";
                case "owner":
                    return rr.Owner.ToString();
                case "all":
                    // Builds one attribute per public property of the symbol's runtime type, with
                    // null values written as empty strings.
                    var xe = new XElement("symbol");
                    var props = rr.GetType().GetProperties();
                    for (int i = 0; i < props.Length; i++)
                    {
                        var pinfo = props[i];
                        // A property whose getter throws is left out instead of failing the whole
                        // dump.
                        try
                        {
                            var val = pinfo.GetValue(rr, null);
                            if (val == null) val = string.Empty;
                            else val = val.ToString();
                            xe.SetAttributeValue(pinfo.Name, val);
                        }
                        catch
                        {
                        }
                    }

                    // Extended properties, when the symbol provides a dictionary of them, are
                    // added as attributes in the "extended_props" namespace, keyed by their names.
                    var xdict = rr.Property(null, "all_properties") as CT.SymbolInfo.PropDict;
                    if (xdict != null)
                    {
                        foreach (var kv in xdict)
                        {
                            var val = CT.SymbolInfo.PropDict.ValueIn(kv.Value);
                            if (val == null) val = string.Empty;
                            else val = val.ToString();
                            xe.SetAttributeValue(XName.Get(kv.Key, "extended_props"), val);
                        }
                    }

                    return xe;
                default:
                    // An empty property name returns the description; any unknown name returns an
                    // empty string.
                    if (propname == string.Empty)
                    {
                        return rr.SName;
                    }

                    return string.Empty;
            }
        }
        
        /// <summary>
        /// The GetType
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// name of type of actual #1
        /// </returns>
        [BuiltIn(UseName="GetType")]
        public object FGetType(object[] actuals)
        {
            // No argument gives null and a null argument gives an empty string; otherwise the full
            // runtime type name, such as "System.String", is returned.
            if (actuals.Length < 1) return null;
            var d = actuals[0];
            if (d == null) return string.Empty;
            return d.GetType().FullName;
        }

        /// <summary>
        /// The greater than.
        /// </summary>
        /// <param name="actuals">
        /// The actuals. \iac{2 or 3}
        /// </param>
        /// <returns>
        /// \c{yes} or \c{no}. More flexible than the \monty{gt} verb that accepts only numbers. When using strings, this comparison is intended to be used on numeric strings to represent numeric comparison; for non-numeric comparison, use the \monty{lexical_gt} verb.
        /// </returns>
        [BuiltIn]
        public object GreaterThan(object[] actuals)
        {
            // Fewer than two arguments return the text "args" rather than yes or no.
            if (actuals.Length < 2) return "args";
            
            // A third argument chooses a numeric or date comparison; if it names neither,
            // comparison falls through to text.
            if (actuals.Length > 2)
            {
                this.TypeExtraction(actuals[2], out var isNum, out var isDate);
                if (isNum)
                {
                    decimal actual1 = GetDecimal(actuals[0]);
                    decimal actual2 = GetDecimal(actuals[1]);
                    return YesNo(actual1 > actual2);
                }
                else if (isDate)
                {
                    DateTime actual1 = GetDate(actuals[0]);
                    DateTime actual2 = GetDate(actuals[1]);
                    return YesNo(actual1 > actual2);
                }
            }

            // Text comparison uses string.Compare, so without a type flag "10" against "9" gives
            // no, because '1' sorts before '9'.
            string src = GetString(actuals[0]);
            string exp = GetString(actuals[1]);
            return YesNo(string.Compare(src, exp) > 0);
        }

        /// <summary>
        /// The Groups
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// array of arrays
        /// </returns>
        /// <remarks>
        /// Args: (0) arg1 is an array or a string that can be parsed into an array. (1) is a group function that determines how arg1 is broken into parts; if omitted then the first character in each new part  is evaluated using string.IsNullOrEmpty() unless arg3 includes the 'i' flag. (2) is a list of flags. Order is not important. Flags: 'i' ignore the value of arg2 and break into parts using arg1.IsNullOrEmpty(); 'm(#)' where the # is the maximum number of parts to make (default = 2).
        /// </remarks>
        [BuiltIn]
        public object Groups(object[] actuals)
        {
            // Non-enumerable input gives null, an empty sequence an empty array, and one item a
            // single group holding it.
            if (actuals.Length < 1) return null;
            var src = actuals[0] as System.Collections.IEnumerable;
            if (src == null) return src;
            var arr = src.Cast<object>().ToList();
            if (!arr.Any()) return new object[0];
            if (arr.Count == 1)
            {
                return new object[] { arr.ToArray() };
            }

            // Without a callable grouping function the whole list becomes one group.
            if (actuals.Length < 2) return new[] { arr.ToArray() };
            SgmlBlock func = actuals[1] as SgmlBlock;
            if (func == null) return new object[] { arr.ToArray() };
            // The key for each item is the result of calling the script function by name with that
            // item as its only argument.
            Func<object, object> getKey = (xx) => this.CallProto(func.name, new[] { xx });
            int cut = int.MaxValue;
            if (actuals.Length > 2)
            {
                string flags = GetString(actuals[2]);
                // The 'i' flag groups equal keys across the whole list, not just adjacent runs,
                // and returns the groupings directly; it is checked before 'm'.
                if (flags.Contains('i'))
                {
                    return arr.GroupBy(getKey).ToArray();
                }

                // 'm' followed by digits sets the most groups to make, for example "m3" gives at
                // most three. Without digits the limit stays unlimited.
                int ix = flags.IndexOf('m');
                if (ix >= 0)
                {
                    var np = flags.Substring(ix + 1).TakeWhile(Char.IsDigit).ToArray();
                    var ss = new string(np);
                    if (ss.Length > 0) cut = Convert.ToInt32(ss);
                }
            }

            // A limit of 0 or 1 gives a single group without computing keys.
            if (cut <= 1)
            {
                return new[] { arr.ToArray() };
            }

            // Splits into runs of adjacent items with equal keys. Each new run lowers the budget,
            // and once it reaches 1 the remaining items join the last run without key calls.
            List<object> ret = new List<object>();
            var build = new List<object>();
            var item = arr.First();
            build.Add(item);
            arr.RemoveAt(0);
            var key = getKey(item);
            while (arr.Count > 0)
            {
                var next = arr.First();
                arr.RemoveAt(0);
                // Example with keys A A B C C and "m2": A,A form a run, B closes it and lowers the
                // budget to 1, then C and C join B, giving [[A,A],[B,C,C]].
                if (cut <= 1)
                {
                    build.Add(next);
                    continue;
                }

                var nkey = getKey(next);
                // Keys are compared with object.Equals, so equal boxed values match but values of
                // different types do not.
                if (object.Equals(nkey, key))
                {
                    build.Add(next);
                }
                else                
                {
                    ret.Add(build.ToArray());
                    build.Clear();
                    build.Add(next);
                    --cut;
                    key = nkey;
                }
            }

            // The open run is always added, so the result has at least one group.
            ret.Add(build.ToArray());
            return ret.ToArray();
        }

        /// <summary>
        /// The IncludeScript
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// may return error strings
        /// </returns>
        [BuiltIn]
        public object IncludeScript(object[] actuals)
        {
            // Every argument is a script location, and each is handled independently: problems are
            // appended to the returned text and the loop moves to the next one.
            if (actuals.Length < 1) return string.Empty;
            string errs = string.Empty;
            Uri baseUri = null;
            try
            {
                // The base comes from the target's scripts resource. Trimming trailing 's'
                // characters from a value ending ".../scripts/s" leaves ".../scripts/", so
                // relative names resolve inside that folder rather than replacing its last
                // segment.
                baseUri = new Uri(CT.Values.StaticResource(this.Target, "scripts/s").TrimEnd('s'));
            }
            catch
            {
            }

            // One-based argument position, used in the message for a null argument.
            int pos = 0;
            foreach (var actual in actuals)
            {
                pos++;
                if (actual == null)
                {
                    errs += "No url given in arg" + pos + "\r\n";
                    continue;
                }

                Uri uri;
                if (!Uri.TryCreate(actual.ToString(), UriKind.RelativeOrAbsolute, out uri))
                {
                    errs += "Invalid url: " + actual.ToString() + "\r\n";
                    continue;
                }

                // Relative locations need the base; if it could not be built, that argument is
                // reported and skipped.
                if (!uri.IsAbsoluteUri)
                {
                    if (baseUri == null)
                    {
                        errs += "No workingdir defined\r\n";
                        continue;
                    }

                    Uri uuu;
                    if (Uri.TryCreate(baseUri, uri, out uuu))
                        uri = uuu;
                    else
                    {
                        errs += "Invalid relative url: " + uri.OriginalString + "\r\n";
                        continue;
                    }
                }

                // A last segment without a dot gets ".txt", so ".../common" is fetched as
                // ".../common.txt".
                string last = uri.Segments[uri.Segments.Length - 1];
                if (!last.Contains("."))
                {
                    uri = new Uri(uri.AbsoluteUri + ".txt");
                }

                // A test hook may substitute another location; when it does, that URI is used for
                // the fetch.
                string ifall = CT.TestSupport.TestAlternateUrl(uri.AbsoluteUri);
                if (ifall != null) uri = new Uri(ifall);
                string script = null;
                // HTTP locations are fetched with cache revalidation and one retry; a fetch error
                // is reported and the script skipped.
                if (UriHelper.IsHttpUri(uri))
                {
                    var web = new WebManager("Fetching script in IncludeScript()")
                                  {
                                      Url = uri.AbsoluteUri, 
                                      CacheLevel = RequestCacheLevel.Revalidate, 
                                      RetryCount = 1
                                  };
                    Exception dex = null;
                    script = web.Fetch(ref dex);
                    if (dex != null)
                    {
                        errs += "Error fetching script " + actual + ": " + dex.Message + "\r\n";
                        continue;
                    }
                }
                else
                {
                    string path = uri.AbsoluteUri;
                    // File URIs are read through their local path; other non-HTTP URIs use the
                    // substituted text if there is one, otherwise the absolute URI.
                    if (uri.IsFile) path = uri.LocalPath;
                    else if (ifall != null) path = ifall;
                    Exception ex = null;
                    try
                    {
                        var got = this.ReadFile(path);
                        // A null read result skips the script without any message.
                        if (got == null)
                        {
                            continue;
                        }

                        // ReadFile may return an Exception as a value, which is treated like a
                        // thrown one.
                        ex = got as Exception;
                        if (ex == null) script = got.ToString();
                    }
                    catch (Exception ex2)
                    {
                        ex = ex2;
                    }

                    if (ex != null)
                    {
                        errs += "Error fetching script " + actual + ": " + ex.Message + "\r\n";
                        continue;
                    }
                }

                // An empty script is skipped silently.
                if (string.IsNullOrEmpty(script))
                {
                    continue;
                }

                // Each script is parsed on its own; a parse failure reports the location and every
                // compiler message, and nothing from it is run.
                var comp = new Compiler();
                comp.Src = script;
                if (!comp.Parse())
                {
                    errs += "Unable to compile script: " + actual.ToString() + "\r\n";
                    if (comp.Errors != null)
                    {
                        foreach (string s in comp.Errors)
                            errs += s + "\r\n";
                    }

                    continue;
                }
                else
                {
                    // The parsed script runs in this environment, so definitions it makes stay
                    // visible to the caller.
                    this.Feed(comp.Parsed, false);
                    // The flow state is reset after the script runs, so a stop or return state it
                    // leaves does not carry into the calling script.
                    this.state = FlowControl.OK;
                    if (this.Newvalue == null)
                    {
                        continue;
                    }

                    // Any non-empty value the script leaves behind is appended to the returned
                    // text, which therefore mixes script output with error messages.
                    string ss0 = this.Newvalue.ToString();
                    if (string.IsNullOrEmpty(ss0))
                    {
                        continue;
                    }

                    errs += ss0;
                    errs += "\r\n";
                }
            }

            return errs;
        }

        /// <summary>
        /// The IsBusinessDay
        /// </summary>
        /// <param name="actuals">
        /// actuals
        /// </param>
        /// <returns>
        /// <c>yes</c> or <c>no</c>; maybe null if intermediate values not complete
        /// </returns>
        [BuiltIn]
        public object IsBusinessDay(object[] actuals)
        {
            if (actuals.Length < 1) return "arg";
            // The company comes from the environment; a null or an Exception from that lookup is
            // returned unchanged.
            DateTime test = GetDate(actuals[0]);
            object ctry = this.GetCompany();

            if (ctry == null || ctry is Exception) return ctry;
            var ret = Manager.IsBusinessDay(this.fullhandle, ctry.ToString(), test);
            // A null answer means the calendar data are not complete yet, so the handles are
            // marked indeterminate and null is returned.
            if (ret == null && this.Allhandles != null) ((IMarkDirty)this.Allhandles).Indeterminate = true;
            if (ret is bool) return (bool)ret ? "yes" : "no";
            return ret;
        }

        /// <summary>
        /// The IsFunction
        /// </summary>
        /// <param name="actuals">
        /// actuals
        /// </param>
        /// <returns>
        /// Yes or No
        /// </returns>
        [BuiltIn(UseName="IsFunction")]
        public object FIsFunction(object[] actuals)
        {
            if (actuals.Length < 1) return "arg";
            // Returns whatever CallProto gives for that name with a null argument array.
            string src = GetString(actuals[0]);
            return this.CallProto(src, null);
        }

        /// <summary>
        /// The IsTag
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// Yes or No
        /// </returns>
        [BuiltIn]
        public object IsTag(object[] actuals)
        {
            if (actuals.Length < 1) return "arg";
            // Converts the argument to a list statically, falling back to the current
            // data-provider context; a non-empty list gives yes.
            var ay = CTDataProviderBase.StaticConvertToList(actuals[0]);
            if (ay == null)
            {
                var ctx = this.Context as CTDataProviderBase;
                if (ctx == null) return "no context";
                ay = ctx.ConvertToList(actuals[0]);
            }

            if (ay == null || ay.Length < 1) return "no";
            return "yes";
        }

        /// <summary>
        /// The IsType
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// Yes or No
        /// </returns>
        [BuiltIn]
        public object IsType(object[] actuals)
        {
            if (actuals.Length < 2) return "args";
            string typename = GetString(actuals[0]);
            object testme = actuals[1];
            if (testme == null)
            {
                // A null value counts as matching only an empty or null type name.
                return YesNo(string.IsNullOrEmpty(typename));
            }

            // The lookup ignores case and returns null instead of throwing. Types outside the core
            // library and the calling assembly need an assembly-qualified name.
            var tt = System.Type.GetType(typename, false, true);
            if (tt == null) return "unknown type: " + typename;
            return YesNo(tt.IsInstanceOfType(testme));
        }

        /// <summary>
        /// The Last
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// last item
        /// </returns>
        [BuiltIn]
        public object Last(object[] actuals)
        {
            // Null for no argument, a non-enumerable argument or an empty sequence; otherwise the
            // whole sequence is walked to reach its last item.
            if (actuals.Length < 1) return null;
            var src = actuals[0] as System.Collections.IEnumerable;
            if (src == null) return null;
            return src.Cast<object>().LastOrDefault();
        }
    
        /// <summary>
        /// The Left
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// chars
        /// </returns>
        [BuiltIn]
        public object Left(object[] actuals)
        {
            if (actuals.Length < 2) return "args";
            // Null text or a null count gives an empty string, and so does any conversion error
            // caught below.
            if (actuals[0] == null) return string.Empty;
            if (actuals[1] == null) return string.Empty;
            try
            {
                string src = GetString(actuals[0]);
                decimal dd = GetDecimal(actuals[1]);
                // The count is floored, so "hello" with 2.9 gives "he"; zero or less gives an
                // empty string and a count at or beyond the length gives the whole text.
                dd = Decimal.Floor(dd);
                if (dd <= 0M)
                {
                    return string.Empty;
                }

                if (dd >= src.Length)
                {
                    return src;
                }

                int ii = Convert.ToInt32(dd);
                return src.Substring(0, ii);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The less than.
        /// </summary>
        /// <param name="actuals">
        /// The actuals. \iac{2 or 3}
        /// </param>
        /// <returns>
        /// \c{yes} or \c{no}. More flexible than the \monty{lt} verb that accepts only numbers. When using strings, this comparison is intended to be used on numeric strings to represent numeric comparison; for non-numeric comparison, use the \monty{lexical_lt} verb.
        /// </returns>
        [BuiltIn]
        public object LessThan(object[] actuals)
        {
            // Mirrors GreaterThan with the opposite test: an optional third argument picks a
            // numeric or date comparison, otherwise the text is compared.
            if (actuals.Length < 2) return "args";
            if (actuals.Length > 2)
            {
                this.TypeExtraction(actuals[2], out var isNum, out var isDate);
                if (isNum)
                {
                    decimal actual1 = GetDecimal(actuals[0]);
                    decimal actual2 = GetDecimal(actuals[1]);
                    return YesNo(actual1 < actual2);
                }
                else if (isDate)
                {
                    DateTime actual1 = GetDate(actuals[0]);
                    DateTime actual2 = GetDate(actuals[1]);
                    return YesNo(actual1 < actual2);
                }
            }

            string src = GetString(actuals[0]);
            string exp = GetString(actuals[1]);
            return YesNo(string.Compare(src, exp) < 0);
        }

        /// <summary>
        /// The LineFeed
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// string for line feed chars
        /// </returns>
        [BuiltIn]
        public object LineFeed(object[] actuals)
        {
            // Called without arguments it returns "\n"; any argument, whatever its value, gives
            // "\r\n".
            if (actuals.Length < 1) return "\n";
            return "\r\n";
        }

        /// <summary>
        /// The MainWindow
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// MainWindow object
        /// </returns>
        [BuiltIn]
        public object MainWindow(object[] actuals)
        {
            // Looked up from the in-process repository under the key "MainWindow".
            return CT.Repository.InProcess.GetValue(null, "MainWindow");
        }

        /// <summary>
        /// make a spec from two pieces
        /// </summary>
        /// <param name="actuals">
        /// the parts of the spec \iac{2+}
        /// </param>
        /// <returns>
        /// the spec
        /// </returns>
        [BuiltIn]
        public object MakeSpec(object[] actuals)
        {
            // Builds a spec string "name=value" prefixed by its own length. With three arguments
            // the name is the first two joined and the value is the third.
            if (actuals.Length < 2) return string.Empty;
            string nonval = GetString(actuals[0]);
            if (string.IsNullOrEmpty(nonval)) return string.Empty;
            SymbolInfo sym = null;
            bool testv = false;
            object val = actuals[1];
            // With two arguments the value is always used; with three, an empty value suppresses
            // the spec through the check below.
            if (actuals.Length == 2)
            {
                sym = this.Resolver.OnLookupQuestion(null, nonval);
            }
            else
            {
                nonval += GetString(val);
                val = actuals[2];
                testv = true;
                sym = this.Resolver.OnLookupQuestion(null, nonval);
            }

            // An unknown name is stored under "makeSpecError" and an empty string is returned.
            if (sym == null)
            {
                this["makeSpecError"] = nonval;
                return string.Empty;
            }

            // For a list symbol the value becomes its items joined by single spaces, with a null
            // item written as "X"; an empty list becomes null.
            if (sym.islist)
            {
                var context = this.Context as CTDataProviderBase;
                if (context == null) return string.Empty;
                var arr = context.ConvertToList(val);
                if (arr == null || arr.Length < 1) val = null;
                else
                {
                    var sb = string.Empty;
                    foreach (var ctx in arr)
                    {
                        if (sb.Length > 0) sb += " ";
                        if (ctx == null) sb += "X";
                        else sb += ctx.ToString();
                    }

                    val = sb;
                }
            }

            if (testv)
            {
                // try to mirror the 'notempty' verb
                if (val == null || val.ToString() == string.Empty ||
                    val is DateTime && ((DateTime)val).Year <= CT.DateOp.minimumYear ||
                    val is decimal && (decimal)val == 0M)
                    return string.Empty;
            }

            // Length prefix example: "ab" with value 1 gives "ab=1", four characters, so the
            // result is "4ab=1". A null value leaves nothing after the "=".
            nonval = nonval + "=" + val;
            nonval = string.Empty + nonval.Length + nonval;
            return nonval;
        }
   
        /// <summary>
        /// The MakeLower
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// lowered actual
        /// </returns>
        [BuiltIn]
        public object MakeLower(object[] actuals)
        {
            if (actuals.Length < 1) return string.Empty;
            // Uses the current culture's casing rules.
            return GetString(actuals[0]).ToLower();
        }

        /// <summary>
        /// The MakeUpper
        /// </summary>
        /// <param name="actuals">
        /// actuals.
        /// </param>
        /// <returns>
        /// uppered actual
        /// </returns>
        [BuiltIn]
        public object MakeUpper(object[] actuals)
        {
            if (actuals.Length < 1) return string.Empty;
            // Uses the current culture's casing rules.
            return GetString(actuals[0]).ToUpper();
        }

        /// <summary>
        /// The Max
        /// </summary>
        /// <param name="actuals">
        /// max value of actuals
        /// </param>
        /// <returns>
        /// max value
        /// </returns>
        [BuiltIn]
        public object Max(object[] actuals)
        {
            // Each argument is converted to decimal, so the result is a decimal even when text is
            // passed; no arguments give null.
            if (actuals.Length < 1) return null;
            return actuals.Select(k => GetDecimal(k)).Max();
        }

        /// <summary>
        /// MERSCheckDigit
        /// </summary>
        /// <param name="actuals">
        /// Actuals - (1) is the string for which Check Digit generation is needed
        /// </param>
        /// <returns>
        /// Returns the check digit value as the sum of the generated checksum as per the logic avaialble in the MERS documentation - Standard Operating Procedures 3.01.01.01
        /// </returns>
        [BuiltIn]
        public object MERSCheckDigit(object[] actuals)
        {
            // Returns the text "args" when no argument is given, otherwise whatever GenerateMers
            // returns for the first argument's text.
            if (actuals.Length < 1) return "args";
            return GenerateMers(GetString(actuals[0]));
        }

        /// <summary>
        /// Returns all digits equivalent of a character, that is, if it is a letter, the posisitons of the letter in the alphabet + 9 are returned in a 2 digit number
        /// </summary>
        /// <param name="c"> Character to convert </param>
        /// <returns>characters of the equivalent string</returns>
        private static IEnumerable<char> EquivDigits(char c)
        {
            // Digits map to themselves; letters map case-insensitively to two digits starting at
            // 10, so 'A' is "10", 'b' is "11" and 'Z' is "35".
            if (Char.IsDigit(c))
            {
                return new[] { c };
            }

            if (Char.IsLetter(c))
            {
                return (10 + Convert.ToInt32(Char.ToUpper(c) - 'A')).ToString("D2").ToArray();
            }

            // Any other character throws; ULI catches that and returns the exception.
            throw new Exception("No conversion to digits for '" + c + "'.");
        }

        /// <summary>
        /// Function for validating the FinCEn ULI input argument
        /// </summary>
        /// <param name="actuals">Argument 1 is the LEI, Argument 2 is the Loan number, if loan number is not supplied, as many characters are taken from the end of the context UUId and used as Loan Number</param>
        /// <returns> If successful returns ULI else returns exception </returns>
        [BuiltIn]
        public object ULI(object[] actuals)
        {
            // Every validation failure is returned as an Exception object rather than thrown.
            if (actuals.Length < 1) return new Exception("Please provide a Legal Entity Identifier as arg1");
            // Get the 20 character Lei
            var lei = GetString(actuals[0]);
            // The LEI must be non-blank, letters or digits only and exactly 20 characters long.
            if (string.IsNullOrWhiteSpace(lei)) return new Exception("The provided LEI is empty");
            if (!lei.All(char.IsLetterOrDigit)) return new Exception("The provided LEI contains invalid characters. It must be alphanumeric only.");
            if (lei.Length != 20) return new Exception("The provided LEI is of incorrect length " + lei.Length + ". It must be 20 characters long.");
            StringBuilder sb = new StringBuilder();

            // Get the optional loan number, if not supplied use the context UUID
            if (actuals.Length > 1)
            {
                // A given loan number must be non-blank, letters or digits only and at most 23
                // characters; it is used as is.
                var inputLoanNumber = GetString(actuals[1]);
                if (string.IsNullOrWhiteSpace(inputLoanNumber)) return new Exception("The provided Loan Number is empty.");
                if (!inputLoanNumber.All(char.IsLetterOrDigit)) return new Exception("The provided Loan Number contains invalid characters. It must be alphanumeric only.");
                if(inputLoanNumber.Length > 23) return new Exception("The provided Loan Number is too long.  It must be limited to 23 characters.");
                sb.Append(inputLoanNumber);
            }
            else
            {
                // Without a loan number the current context must be a data provider inside a
                // container with a non-empty GUID key.
                var ctxt = this.Context as CTDataProviderBase;
                if (ctxt == null) return new Exception("The current context is not a CTDataProviderBase");
                if (ctxt.MyContainer == null) return new Exception("The current context is not within an identifiable data container.");
                var uuid = ctxt.MyContainer.GetKey<Guid>();
                if (uuid == Guid.Empty) return new Exception("The current container's UUID is empty.");
                // The leading "0" keeps the hex parse non-negative; without it a first hex digit
                // of 8 or more would parse as a negative two's-complement value.
                var uuidBigInt = BigInteger.Parse("0" + uuid.ToString("N"), System.Globalization.NumberStyles.AllowHexSpecifier);
                // Emits base-62 digits least significant first, each inserted at the front. A
                // 128-bit value needs at most 22 such digits, so once the value reaches zero the
                // remaining places up to 23 are filled with Base62[0].
                do
                {
                    var lastByte = (uuidBigInt % 62);
                    uuidBigInt = uuidBigInt / 62;
                    // The remainder is 0 to 61, which fits in the first byte of its byte array, so
                    // that byte is the index.
                    var nextChar = Base62[lastByte.ToByteArray().First()];
                    sb.Insert(0, nextChar);
                }
                while (sb.Length < 23);
            }

            // Prepend the Lei to the front 
            sb.Insert(0, lei);

            // Add the format characters '00' to the end before calculating the remainder
            var s = sb.ToString() + "00";

            try
            {
                // Every character becomes its digit equivalent, so "A1" becomes "101", and the
                // whole string is read as one large integer.
                var checkString = new string(s.SelectMany(EquivDigits).ToArray());
                var checkNumber = BigInteger.Parse(checkString);
                // The check is 98 minus the remainder modulo 97, giving 2 to 98; "D2" pads it, so
                // a remainder of 90 gives 8, written "08".
                var checkDigits = 98 - (checkNumber % 97);
                // the two check digits are appended to the sequence without the '00'
                return sb.ToString() + checkDigits.ToString("D2");
            }
            catch (Exception ex)
            {
                // Conversion or parse errors are returned as the exception value.
                return ex;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CT;
using System.Collections;
using DoScript;
using System.IO;

namespace TorraVio
{
    /// <summary>
    /// Collects up what a piece of code might depend on.
    /// </summary>
    public class InputDeps
    {
        /// <summary>
        /// Default time limit in seconds.
        /// </summary>
        public const int standardLimitSeconds = 15;

        public Platform platform;

        /// <summary>
        /// This is the evaluated result which should also be the ones node translated if overridden.
        /// </summary>
        public Dictionary<SteppedString, HashSet<string>> Result = new Dictionary<SteppedString, HashSet<string>>();
        public System.DateTime quitafter = DateTime.Now + TimeSpan.FromSeconds(standardLimitSeconds);

        /// <summary>
        /// This allows me to see exceptional behaviour and possibly prevent infinite loops.
        /// </summary>
        private readonly List<int> lastpasses = new List<int>();
        public void Init(string samplescript, Platform pform, ITran istarttype, Dictionary<string, string> repl,Dictionary<string, string[]> drepl, Func<string, string> nodetrans)
        {
            // The istarttype is essential in these Walk analyze cases for the optimize call so we can remove
            // things like "attribute data of <called symbol with selfreferent condition" or 
            // "marked data of"
            this.starttype = istarttype;

            Result.Clear();
            lastpasses.Clear();
            this.platform = pform;
            this.replacements = repl;
            this.dreplacements = drepl;
            this.nodetranslator = nodetrans;

            // The deadline restarts on every Init, so a reused instance gets a fresh 15 seconds,
            // not the time left from the field initializer.
            this.quitafter = DateTime.Now + TimeSpan.FromSeconds(standardLimitSeconds);

            // On empty script or no platform, Result is left cleared, and DoPass then returns
            // false at once.
            if (string.IsNullOrEmpty(samplescript)) return;
            if (platform == null) return;
            List<string> temp = Walker.GetSymbols(samplescript, platform, starttype).Distinct().ToList();
            if (!temp.Any()) return;
            // Each distinct symbol becomes a path with an empty protection set; the sets later
            // gather symbols already expanded along that path, to catch circular references.
            this.Result = temp.ToDictionary(str => new SteppedString(str), str => new HashSet<string>());
        }

        public ITran starttype;

        /// <summary>
        /// This recursor returns true if it did a pass and a false if it expects it never continues as this scenario does not stop in a timely fashion.
        /// </summary>
        /// <param name="until"></param>
        public bool DoPass(DateTime until)
        {
            // shouldn't happen.
            if (!Result.Any()) return false;
            DateTime now = DateTime.Now;
            // The deadline is checked before and after the analysis, so a caller looping on DoPass
            // gets a TimeoutException instead of a false "finished".
            if (now >= until) throw new TimeoutException();
            BoolStopper stopper = new BoolStopper();
            // The stopper is armed to trip at the deadline; AnalyzePaths calls stopper.Test often,
            // so a long pass ends by throwing TimeoutException instead of overrunning.
            TrackedJob.RunDelayed(stopper.Set, Convert.ToInt32((until - now).TotalMilliseconds));
            bool didapass = AnalyzePaths(Result, stopper.Test);
            // The scheduled Set is removed so that a later pass reusing the same timing cannot be
            // tripped by this pass's timer.
            TrackedJob.UnschedBackground(stopper.Set);

            if (!didapass) return false;
            now = DateTime.Now;
            if (now >= until) throw new TimeoutException();
            // Progress is measured by the total length of all result paths; the last three passes
            // are kept so a plateau or an oscillation can end the loop early.
            int sum = Result.Keys.Sum(str => str.Path.Length);
            lastpasses.Add(sum);
            if (lastpasses.Count < 3) return true;
            while (lastpasses.Count > 3) lastpasses.RemoveAt(0);
            // Three equal sums in a row means no pass added or rewrote anything, so another pass
            // would do the same work.
            if (lastpasses[0] == lastpasses[1] && lastpasses[0] == lastpasses[2]) return false; // stopped growing
            // A drop followed by a rise, with over 5000 characters in total, stops the loop so
            // that results which keep rewriting themselves cannot run until the deadline.
            if (lastpasses[0] > lastpasses[1] && lastpasses[1] <= lastpasses[2] && lastpasses.Sum() > 5000) return false; // grew a lot, and new results are surprising

            return true;
        }

        #region Expression facilities

        public class InputCollector:Dictionary<string, bool>
        {
            public DateTime quitafter = DateTime.Now + TimeSpan.FromSeconds(standardLimitSeconds);

            public void Add(string s)
            {
                if (s == null) return;
                if (this.ContainsKey(s)) return;
                this[s] = false;
            }
        };

        public class MyResolver : CT.Resolver
        {
            CT.ResolvingQuery old = null;
            CT.ResolvingOpFunction oldsp = null;
            Platform pl = null;
            Dictionary<string, string> replacements = null;
            Dictionary<string, string[]> dreplacements = null;
            Func<string, string> nodetranslator = null;

            public List<ListExpr> CollectedExprs = new List<ListExpr>();

            public MyResolver(Platform pli, Dictionary<string, string> repl, Dictionary<string, string[]> drepl, Func<string, string> ntrans)
            {
                this.pl = pli;
                this.replacements = repl;
                this.dreplacements = drepl;
                this.nodetranslator = ntrans;
                SetDefaults();
                old = this.OnQuery;
                oldsp = this.OnSpecialDataFunction;
                this.OnQuery = (this.NQ);
                this.DataUsed =(this.DD);
                this.ScriptUsed = (this.SU);
                this.NonDeterministic = (this.NonD);
                this.OnSpecialDataFunction = (this.Enumerate);
            }
            void SU(object context, string script)
            {
                var ctx = context as InputCollector;            
                if (ctx == null) return;
                if (string.IsNullOrEmpty(script)) return;
                if (pl == null) return;

                InputDeps temp = new InputDeps();
                // A null start type is passed here, so nested scripts are not pruned against the
                // caller's type.
                temp.Init(script, pl, null, replacements, dreplacements, nodetranslator);
                // A nested script gets at most 16 passes and shares the outer collector's
                // deadline, so recursion through scripts cannot extend the overall time limit.
                for (int i = 0; i < 16; i++)
                {
                    if (!(temp.DoPass(ctx.quitafter))) break;
                }
                foreach (var item in temp.Result.Keys)
                    ctx.Add(item.Path);
            }
            void DD(object context, SymbolInfo s)
            {
                var ctx = context as  InputCollector;
                if (ctx == null) return;
                ctx.Add(s.ToString());
            }

            Op NQ(object context, ListOp list, SymbolInfo symb, char statistic, Handle notif)
            {
                var ctx = context as InputCollector;
                if (ctx != null)
                {
                    // Symbols reached through a list are recorded as "listexpr/symbol" so the
                    // dependency keeps the path it was reached by.
                    if (list == null || list.expr == null) ctx.Add(symb.ToString());
                    else ctx.Add(list.expr.IdealString() + "/" + symb);
                }

                // The recorded query is then passed on to the resolver's default handler, so
                // evaluation proceeds normally.
                return old(context, list, symb, statistic, notif);
            }

            /// <summary>
            /// Both branches of a non-deterministic point are explored: a copy of the evaluator
            /// runs from the other offset to the end, so symbols on the untaken path are also
            /// recorded.
            /// </summary>
            void NonD(Evaluator ev, int offset)
            {
                Evaluator evnow = new Evaluator(ev);
                evnow.ip = offset;
                while (evnow._Step()) { }
            }


            /// <summary>
            /// Enumerate calls are not evaluated; their list expressions are collected once each,
            /// matched by reference or by text, and the list is returned unchanged.
            /// </summary>
            public Op Enumerate(string nm, Op[] args, object ctxt, CT.Handle n)
            {
                if (nm == "Enumerate")
                {
                    ListOp list = args[0] as ListOp;
                    ListExpr expr = list.expr;
                    for (int i = 0; i < CollectedExprs.Count; i++)
                    {
                        ListExpr test = CollectedExprs[i];
                        if (expr == test) return list;
                        if (expr == null) break; // shouldn't happen at all, as empty list is still a list with an empty Expr.
                        if (test == null) break; // shouldn't happen ever!
                        if (expr.ToString() == test.ToString()) return list;
                    }
                    CollectedExprs.Add(expr);
                    return list;
                }
                return oldsp(nm, args, ctxt, n);
            }
        }

        /// <summary>
        /// Evaluates a formula while recording the symbols it uses into the collector.
        /// Evaluation failures are swallowed. For list formulas, returns the enumerated list expressions joined as a binary expression.
        /// </summary>
        /// <param name="idep"></param>
        /// <param name="f"></param>
        /// <param name="uses"></param>
        /// <returns></returns>
        public static string SeeFormula(InputDeps idep, Formula f, ref InputCollector uses)
        {
            // Only formulas that return a list produce a list expression; others only fill the
            // collector.
            bool ret = false;
            if (f.ret == OperandType.list) ret = true;
            Evaluator ev = new Evaluator(f);

            MyResolver resolv = new MyResolver(idep.platform, idep.replacements, idep.dreplacements, idep.nodetranslator);
            ev.dictresolver = resolv;
            ev.context = uses; ;
            ev.about = null;

            try
            {
                ev.Evaluate();
            }
            catch (Exception)
            {
                // Endless loop or expression exception. We always want to drop this in any case.                
            }
            if (!ret || !resolv.CollectedExprs.Any()) return null;
            // Several enumerated expressions are joined in the "//" form that BinaryBranch parses.
            // For example "A", "B" and "C" give "A//B//+//C//+".
            string got = resolv.CollectedExprs.First().IdealString();
            foreach (var item in resolv.CollectedExprs.Skip(1))
            {
                got += "//" + item.IdealString() + "//+";
            }
            return got;
        }

        #region Depsless evaluation
        /// <summary>
        /// This scans a piece of code for the symbols it uses but without the expression analysis it can do. Thus, only use it as a final resort.
        /// </summary>
        public static List<string> ScanFormula(string code, char type, ILookupTran pform)
        {
            Platform plat = pform as Platform;
            if (plat == null) return null;

            if (string.IsNullOrEmpty(code)) return null;

            CT.ErrorManagement.WriteToLog("Encountered an Evaluate() call when scanning a script for symbol usage.\r\n");
            return null;
        }
        #endregion

        /// <summary>
        /// Sees a symbol as a simple, computable value and returns its ListExpression.
        /// </summary>
        /// <param name="sym"></param>
        /// <returns></returns>
        public static string SimpleSymbol(InputDeps idep, string sym, out List<string> tocompute, HashSet<string> cprot)
        {
            tocompute = new List<string>();
            // Starred symbols and circular markers are returned as they are; a non-empty result
            // that equals the input makes AnalyzePaths keep the path unchanged.
            if (string.IsNullOrEmpty(sym) || idep == null) return sym; // returns this on emptiness or something indescribabe.
            if (sym.StartsWith("*")) return sym; // return this as it is unknowable generically.
            if (sym.StartsWith("circular_")) return sym; // logical error circular referencing. Junk this.
            Platform pl = idep.platform;
            if (pl == null) return null;

            if (idep.replacements != null && idep.replacements.ContainsKey(sym))
            {
                string got = idep.replacements[sym];
                // A replacement that is blank removes the symbol; otherwise the symbols of the
                // replacement text become new paths to compute, and no list expression is
                // returned.
                if (string.IsNullOrWhiteSpace(got)) return null; // drop!
                List<string> res = Walker.GetSymbols(got, pl, null).Distinct().ToList();
                if (res.Any()) tocompute = res;

                return null; // as it is post-decoded.
            }

            // special cases
            SymbolInfo ssi = pl.SymbolFor(null, sym) as SymbolInfo;
            if (ssi == null) return null; // a * or similar that can't be computed further. We may need "tags of symbolname" expansions to account for constraints and the like.
            // cprot holds symbols already expanded along this path; meeting one again gives a
            // circular_ marker, which is never expanded further.
            if (cprot.Contains(sym)) return "circular_" + sym;
            bool isstring = ssi.EntryType == 'T';

            // A symbol without a usable compiled formula is a stored entry: text entries stay as
            // they are, and other entries are pushed on as dependencies of their own.
            if (ssi.formula == null || !ssi.defined || ssi.formula.bytecode == null || ssi.formula.bytecode.Length == 0)
            {
                if (isstring)
                {
                    return sym; // entry
                }

                tocompute.Add(sym);
                return null; // node cannot be determined, unresolvable.
            }
            // check if we have a Dependencies property and a ListExpression property on the symbol.
            if ((ssi.Property(null, "Dependencies") as bool?).HasValue)
            {
                // hit circularreference. Return circular!
                return "circular_" + sym;
            }
            // Check if we've no prior evaluated value/expr, otherwise evaluate this once and store the result.
            List<string> store = (ssi.Property(null, "Dependencies") as List<string>);
            if (store != null)
            {
                tocompute = store;
                return (ssi.Property(null, "ListExpression") as string);
            }
            // no stored dependencies yet.

            // early-circular reference prevention.
            ssi.SetProperty("Dependencies", true);

            // we didn't, so we'll evaluate this once and ever and try again.
            InputCollector ic = new InputCollector();
            ic.quitafter = idep.quitafter;
            string listexpr = SeeFormula(idep, ssi.formula, ref ic);
            ssi.SetProperty("ListExpression", listexpr);
            tocompute.AddRange(ic.Keys);
            // cache the result.
            ssi.SetProperty("Dependencies", tocompute);

            return listexpr;
        }
        #endregion

        /// <summary>
        /// BINARY EXPANSION FACILITIES follow
        /// </summary>

        #region Decoding facilities.

        public class bintok
        {
            /// <summary>
            /// expr holds text; push ends an operand; add, sub, mult and permute combine the top
            /// two stack items; join links texts that follow each other with no push between them.
            /// </summary>
            public enum toktype { expr, push, add, mult, sub, permute, join }
            public toktype Kind = toktype.expr;
            public string val; // for toktype.expr
            public bintok left = null; // for non-expr. not necessarily exclusive.
            public bintok right = null;

            public bintok(string s)
            {
                this.val = s;

            }
            public bintok(toktype t)
            {
                this.Kind = t;

            }
        }
        public class clippedstring
        {
            public string val;
            public bool clipped = false;

            public static clippedstring join(clippedstring a, clippedstring b)
            {
                if (a == null) return b;
                if (b == null) return a;
                // Once a value is clipped, nothing more may be appended to it, so anything that
                // would follow a clipped operand is dropped.
                if (a.clipped) return a;

                return new clippedstring(a.val + b.val) { clipped = b.clipped };
            }

            public clippedstring(string s)
            {
                this.val = s;

            }
        }

        /// <summary>
        /// The "//" text is split into postfix tokens: each "//" pushes the text before it, and a
        /// following +, -, * or ~ is an operator. An unknown character after "//" is skipped as if
        /// there were no operator.
        /// </summary>
        IEnumerable<bintok> binarytokenseq(string orig)
        {
            while (true)
            {
                if (string.IsNullOrEmpty(orig)) yield break;
                if (!orig.Contains("//")) { yield return new bintok(orig); yield break; }
                string[] spl = orig.Split(new string[] { "//" }, 2, StringSplitOptions.None);
                if (spl[0].Length > 0)
                {
                    yield return new bintok(spl[0]);
                }
                yield return new bintok(bintok.toktype.push);
                orig = spl[1];
                if (orig.Length == 0) yield break;
                switch (orig[0])
                {
                    case '+': yield return new bintok(bintok.toktype.add); orig = orig.Substring(1); break;
                    case '-': yield return new bintok(bintok.toktype.sub); orig = orig.Substring(1); break;
                    case '*':
                        if (orig.Length >= 2 && orig[1] != '/') break;
                        yield return new bintok(bintok.toktype.mult); orig = orig.Substring(1); break;
                    case '~': yield return new bintok(bintok.toktype.permute); orig = orig.Substring(1); break;
                    default: break; // just drop it, we can't handle this functionality.
                }
            }
        }

        IEnumerable<clippedstring> BinPossible(bintok b)
        {
            if (b == null) return new clippedstring[] { };
            if (b.Kind == bintok.toktype.expr) return new clippedstring[] { new clippedstring(b.val) };
            var aa = BinPossible(b.left).ToList();
            var bb = BinPossible(b.right).ToList();
            if (b.Kind == bintok.toktype.join)
                return from ai in aa
                       from bi in bb
                       select clippedstring.@join(ai, bi);
            // Add gives the union of both sides' options; sub, mult and permute keep the left
            // options whole and add the right options clipped.
            if (b.Kind == bintok.toktype.add)
                return aa.Union(bb);
            // we clip the non-first operands because we can't do much more about them anyway.
            var al = from j in bb select new clippedstring(j.val) { clipped = true };            
            return aa.Union(al);
        }
        private string[] BinaryBranch(string expr)
        {
            if (string.IsNullOrEmpty(expr)) return new string[] { };
            Stack<bintok> stk = new Stack<bintok>();
            bintok register = null;
            Exception Ex = null;
            foreach (bintok tok in binarytokenseq(expr))
            {
                switch (tok.Kind)
                {
                    case bintok.toktype.expr:
                        // empty register always with expr.
                        if (register == null) register = tok;
                        else
                            register = new bintok(bintok.toktype.join) { left = register, right = tok };
                        break;
                    case bintok.toktype.push:
                        if (register == null) Ex = new Exception("No expression to push");
                        else
                        {
                            stk.Push(register);
                            register = null;
                        }
                        break;
                    default:
                        if (register != null) Ex = new Exception("Register not empty");
                        else if (stk.Count < 2) Ex = new Exception("Stack underflow");
                        else
                        {
                            // The first pop is the most recent push, so "left" is the later
                            // operand in the text.
                            tok.left = stk.Pop();
                            tok.right = stk.Pop();
                            register = tok;
                            // these toktype are all binary          
                        }
                        break;
                }
                // Any parse error makes the whole expression count as one literal path instead of
                // failing the pass.
                if (Ex != null) return new string[] { expr };
            }
            if (register == null) return new string[] { expr };
            return BinPossible(register).Select(c => c.val).ToArray();
        }
        #endregion


        /// <summary>
        /// Replaces in all, it's actually a replace operation.
        /// Used to decode both symbols and special numbers.
        /// </summary>
        /// <param name="test"></param>
        /// <param name="applyto"></param>
        /// <returns></returns>
        static IEnumerable<string> ApplyDirect(KeyValuePair<string, string[]> test, string applyto)
        {
            // One map key can turn a path into several paths, one for each listed substitute; a
            // path without the key passes through unchanged.
            if (!applyto.Contains(test.Key)) { yield return applyto; yield break; }
            foreach (string sub in test.Value)
            {
                yield return applyto.Replace(test.Key, sub);
            }
        }



        private static bool IsNNode(string s)
        {
            if (s == null) return false;
            if (s.Length < 2) return false;
            if (!s.StartsWith("N")) return false;
            // Only "N" followed by at least one digit counts as a translatable node name.
            return s.Skip(1).All(char.IsDigit);
        }
        private bool ApplyDecoding(Dictionary<SteppedString, HashSet<string>> paths)
        {
            if (paths == null) return false;
            
            if (nodetranslator == null) return false;

            Dictionary<SteppedString, HashSet<string>> ToAdd = new Dictionary<SteppedString, HashSet<string>>();
            List<SteppedString> ToRemove = new List<SteppedString>();
            bool somethingchanged = false;
            foreach (var entry in paths)
            {
                // in here we have many NB symbols that must be translated.
                SteppedString current = entry.Key;
                if (string.IsNullOrEmpty(current.Path)) continue;

                if (!current.mysteps.Any(k => IsNNode(k.mainsymb)))
                {
                    continue;
                }
                string newpath = string.Empty;
                bool didsomething = false;
                foreach (SteppedString.Step step in current.mysteps)
                {                    
                    string item = step.ToString();

                    if (IsNNode(step.mainsymb))
                    {  // it's a translatable node.
                        string repl = nodetranslator(step.mainsymb); 
                        if (!string.IsNullOrEmpty(repl)) 
                        { 
                            item = item.Replace(step.mainsymb, repl); 
                            didsomething = true; 
                        }
                        else if (step.filters == null || !step.filters.Any())
                        {
                            // this particular symbol could not be decoded and therefore the symbol list is valueless from here.
                            didsomething = true;
                            // didsomething is set so that the shortened path replaces the old one.
                            continue; 
                        }
                    }
                    // put back the value.
                    if (newpath.Length > 0) newpath += "/";
                    newpath += item;
                }

                if (didsomething)
                {

                    // Removals and additions are gathered first and applied after the loop,
                    // because the dictionary cannot change while it is being enumerated.
                    ToRemove.Add(entry.Key);
                    ToAdd[new SteppedString(newpath)] = entry.Value;
                    somethingchanged = true;
                }

            }

            foreach (var item in ToRemove) paths.Remove(item);

            foreach (var item in ToAdd) paths[item.Key] = item.Value;

            return somethingchanged;
        }
        private bool ApplyReplacements(Dictionary<SteppedString, HashSet<string>> paths)
        {
            if (paths == null) return false;
            if (dreplacements == null || !(dreplacements.Any())) return false;

            Dictionary<SteppedString, HashSet<string>> ToAdd = new Dictionary<SteppedString, HashSet<string>>();
            List<SteppedString> ToRemove = new List<SteppedString>();
            bool somethingchanged = false;
            foreach (var entry in paths)
            {
                string current = entry.Key.Path;
                if (string.IsNullOrEmpty(current)) continue;
                List<string> final = new List<string>();
                final.Add(current);
                // Every map is applied to every option so far, so the number of options is the
                // product of the substitute counts. For example, 2 maps with 3 substitutes each
                // can give 9 paths.
                foreach (var map in dreplacements)
                {
                    List<string> newfinal = new List<string>();
                    foreach (var test in final)
                    {
                        newfinal.AddRange(ApplyDirect(map, test));                        
                    }
                    final = newfinal;
                }
                // Paths that nothing changed are left in place, so the "changed" result stays
                // false for a stable set.
                if (final.Count == 1 && final.First() == entry.Key.Path) continue; // don't move it over.

                somethingchanged = true;
                ToRemove.Add(entry.Key);
                foreach (var item in final) ToAdd[new SteppedString(item)] = entry.Value;
            }

            foreach (var item in ToRemove) paths.Remove(item);

            foreach (var item in ToAdd) paths[item.Key] = item.Value;

            return somethingchanged;
        }

        /// <summary>
        /// NOTE: our reduction process drops item "NB3/some numeric/sym" and item "NB9/some/thing else" for "NB3/some numeric/sym" becaue we can reduce NB3 to every desired 3xx symbol.
        /// This matters also terribly for NB3/Rune count.
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="stopper"></param>
        /// <returns></returns>
        private bool AnalyzePaths(Dictionary<SteppedString, HashSet<string>> paths, Action stopper)
        {
            // Replacements and node translation run before symbol expansion, so expansion works on
            // paths that are already rewritten.
            if (stopper == null) stopper = CT.MarkDirty.DoNothing;
            bool isrepl = ApplyReplacements(paths);
            stopper();
            if (ApplyDecoding(paths)) isrepl = true;
            stopper();
            // reads the paths, and makes it more and more constructive towards something sane.
            // the important output currently is Result.
            // We have two things to do here..
            // (1) decode symbols into actual symbol output.
            // (2) check for binary patterns.
            List<KeyValuePair<SteppedString, HashSet<string>>> newpaths = paths.ToList();
            // A snapshot is iterated because new paths are added to the dictionary during the
            // loop; those new paths are handled in the next pass.
            foreach (var pos in newpaths)
            {
                stopper();
                HashSet<string> dropthese = new HashSet<string>();

                SteppedString step = pos.Key;
                HashSet<string> prot = pos.Value;
                bool usedsubs = false;
                HashSet<string> tonew = new HashSet<string>();
                string whereat = string.Empty;
                foreach (var me in step.mysteps)
                {
                    stopper();
                    string symbol = me.mainsymb;
                    // decode.
                    List<string> needit = new List<string>();
                    // A non-empty result that differs from the symbol means the symbol stood for a
                    // formula; the original path is then removed after this step.
                    string uniquehash = SimpleSymbol(this,symbol, out needit,prot) ?? string.Empty;
                    if (uniquehash.Length > 0 && uniquehash != symbol)
                    {
                        usedsubs = true;
                        dropthese.Add(symbol);
                        tonew.Add(uniquehash); // on usage it says symbol with added usage of uniquehash on whereat
                    }
                    // so this is one of two things.

                    // Either move over the symbol or translate it back.
                    foreach (string need in needit)
                    {
                        stopper();
                        string[] statics = BinaryBranch(need);
                        foreach (var st in statics) tonew.Add(CT.Paths.Combine(whereat, st));
                    }
                    // whereat builds the prefix up to the current step, so each found dependency
                    // is placed under the path it was reached from.
                    whereat = CT.Paths.Combine(whereat, uniquehash);
                    // then the filters.
                    foreach (var _filter in me.filters)
                    {
                        stopper();
                        string filter = _filter;
                        string subfilter = filter.Split('=').First().Trim();

                        // These require no dependency analysis
                        if (subfilter != "position()" && subfilter != "$$40")
                        {
                            // they do require that we make a sort entry.
                            if (subfilter == "sort()")
                            {
                                string sthing = filter.Split('\'').Skip(1).FirstOrDefault();
                                if (sthing != null)
                                {
                                    List<string> needthings = new List<string>();
                                    SimpleSymbol(this,sthing, out needthings, prot);
                                    foreach (string need in needthings)
                                    {
                                        stopper();
                                        string[] statics = BinaryBranch(need);
                                        foreach (var st in statics) tonew.Add(CT.Paths.Combine(whereat, st));
                                    }
                                }
                            }
                            else
                            {
                                // decode filter regardless.
                                List<string> needthings2 = new List<string>();
                                SimpleSymbol(this, subfilter, out needthings2, prot); // needs computing if it is not cached.
                                foreach (string need in needthings2)
                                {
                                    stopper();
                                    string[] statics = BinaryBranch(need);
                                    foreach (var st in statics) tonew.Add(CT.Paths.Combine(whereat, st));
                                }
                            }
                        }

                        // Discovery
                        whereat += "[" + filter;
                    }
                }

                // insert "tonew" all over the place as these are sort nodes containing dependencies.

                foreach (var optiondepth in tonew)
                {
                    stopper();
                    string[] assignvalue = BinaryBranch(optiondepth);
                    foreach (string m in assignvalue)
                    {
                        stopper();
                        SteppedString mynew = new SteppedString(m);

                        if (!paths.ContainsKey(mynew))
                        {                            
                            // New paths inherit the parent's protection set as a copy, so circular
                            // detection follows each branch separately.
                            paths[mynew] = new HashSet<string>(prot);
                            isrepl = true;
                        }
                    }
                }
                // A path with an expanded formula is replaced by its expansions; otherwise its
                // dropped symbols are saved as protection.
                if (usedsubs) paths.Remove(step);
                else
                {
                    // save the tags.
                    foreach (var dds in dropthese) prot.Add(dds);
                }
            }
            return isrepl;
        }
        public Dictionary<string, string> replacements = null;
        public Func<string, string> nodetranslator = null;
        public Dictionary<string, string[]> dreplacements = null;

        public class BoolStopper
        {
            bool stop = false;
            public void Set() { stop = true; }
            public void Test() { if (stop) throw new TimeoutException(); }
        }

        #region optimization after scanning

        /// <summary>
        /// Should deal with Result. Call this after refining the model.
        /// Only simplifies top-level nodes to leaf-nodes.
        /// </summary>
        public void Simplify(Platform pl)
        {
            if (!Result.Any()) return;
            if (pl == null) pl = this.platform;
            if (pl == null) return;

            var ToDelete = new List<SteppedString>(Result.Keys);

            foreach (SteppedString item in ToDelete)
            {
                SteppedString s = null;
                if (SimplifyOne(pl, item, ref s))
                {
                    // replace with "s"
                    var hdp = Result[item];
                    Result.Remove(item);
                    if (Result.ContainsKey(s))
                    {
                        var hdp2 = Result[s];
                        foreach (var h in hdp) hdp2.Add(h);
                    }
                    else
                    {
                        Result[s] = hdp;
                    }
                }
            }
        }

        /// <summary>
        /// Simplifies a path by bounced references... if we see a * on the symbol and then the value of the symbol can then have a length of 1 rune, it also shortens out the * and it's content.
        /// </summary>
        /// <returns></returns>
        private bool SimplifyOne(Platform pl, SteppedString doit, ref SteppedString simpler)
        {
            simpler = null;
            bool didworks = false;
            var tokens = doit.mysteps.ToList();
            // A "*X" step directly followed by "X", where X is a list limited to one character, is
            // removed as a pair; the scan then starts again from the beginning.
            for (int i = 0; i < tokens.Count - 1; i++)
            {
                SteppedString.Step s = tokens[i];
                if (!s.mainsymb.StartsWith("*")) continue;

                SteppedString.Step ne = tokens[i + 1];
                if (ne.mainsymb.StartsWith("*")) continue;

                // is it accessing the same symbol?
                if (ne.mainsymb != s.mainsymb.Substring(1)) continue;

                // move on to the next symbol as these match.
                i++;

                var f = pl.LookupSymbol(ne.mainsymb);
                if (f == null) continue;
                if (!f.islist) continue;
                if (f.CharLimit != 1) continue;
                didworks = true;
                // remove both steps and start over.
                i--;
                tokens.RemoveAt(i);
                tokens.RemoveAt(i);
                // The loop's i++ turns this -1 into 0, so the scan restarts at the first token
                // after each removal.
                i = -1;
            }

            if (!didworks) return false;
            string code = string.Join("/", tokens.Select(c => c.orig).ToArray());
            simpler = new SteppedString(code);
            return true;
        }

        #region Pruning
        // These are helper methods that can be useful before showing it to the user.

        /// <summary>
        /// Finds the platform that owns the given transaction.
        /// </summary>
        /// <param name="startfrom"></param>
        /// <returns></returns>
        public Platform PlatformFor(ITran startfrom)
        {
            Tran t = startfrom as Tran;
            if (t == null) return null;
            TDict td = t.within;
            if (td == null) return null;
            Profile p = td.within;
            if (p == null) return null;
            return p.within;
        }

        /// <summary>
        /// This removes language-level topologically invalid dependencies noting also that the * always has to resolve to a symbol. It won't initially and a healthy number of *s might not resolve immediately.
        /// For instance Corresponded up-down "*Measure/tags of sel symbol/title".
        /// </summary>
        /// <param name="startfrom"></param>
        public void RemoveStupid(ITran startfrom)
        {
            Tran t = startfrom as Tran;
            if (t == null) return;
            Platform pl = this.platform;
            if (pl == null) pl = PlatformFor(startfrom);
            
            if (!Result.Any()) return;

            if (pl == null) return;
            
            // Paths are grouped by their first node, cut at '/', '\\', '[' or ':', so that one
            // lookup decides for the whole group.
            var groups = Result.Keys.GroupBy(str => str.Path.Split('/', '\\', '[', ':').First()).ToList();
            foreach (var grp in groups)
            {
                string currnode = grp.Key;
                if (currnode.StartsWith("*"))
                {
                    // Special means there we've unable to determine what it's evaluating, so we need to find samples from such symbols.
                    // We are using a cut-down rule-set to error correct when it's a topological dependency.

                    string thesymb = currnode.Substring(1);
                    var sis = pl.LookupSymbol(thesymb) as SymbolInfo;
                    if (sis == null || sis.tags == null) continue;
                    Tran assoc = sis.tags.tags;
                    if (assoc == null) continue;
                    // A starred group stays only if the start type derives from the symbol's
                    // tagged type; a plain group stays only if the symbol can exist in the start
                    // type. Groups whose symbol is unknown always stay.
                    if (pl.ADerivedFromB(t, assoc)) continue;
                    foreach (var item in grp)
                    {
                        Result.Remove(item);
                    }
                }
                else // must be a Z, because N won't open a dependency on a *.
                {
                    SymbolInfo temp = pl.LookupSymbol(currnode) as SymbolInfo;
                    if (temp == null) continue;
                    if (pl.CanExistIn(t, temp)) continue;
                    foreach (var item in grp)
                    {
                        Result.Remove(item);
                    }
                }
            }
        }
        #endregion
            
        #endregion

    }
}

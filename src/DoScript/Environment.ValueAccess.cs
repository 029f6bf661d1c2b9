/*
 * Provides script built-ins and helpers that read files or web resources, resolve value paths
 * against data providers, and keep process-wide shared values with change notifications. GetV and
 * GetT first rewrite context-led path prefixes with TestContextLed, then read through _GetV either
 * directly or with a timed synchronous wait. InitBuiltIns scans loaded assemblies by reflection to
 * fill the static Builtins and Creatable tables, and it must run before those tables are used. The
 * shared-value methods all lock the static Sharedstuff dictionary and fire notification events
 * only after releasing the lock. Failures are usually returned as Exception objects or short
 * strings rather than thrown.
 */
using CT;
using CT.Net;
using CTData;
using BriveRex;
using Deadlock;
using DictManager;
using FormClass;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Cache;
using System.Reflection;
using System.Text;

namespace DoScript {
#pragma warning disable CS0067
    public partial class Environment : Dictionary<string, object>, IDoEnvironment, INotifyPropertyChanged {

        /// <summary>
        /// Returns the file or URL contents as a string, or an Exception object instead of
        /// throwing; a null argument yields an empty string.
        /// </summary>
        object ReadFile(object o) {
            object got;

            if (o == null) return string.Empty;
            string sd = GetString(o);

            // The resolver maps the script's path to a real location, and an empty result is
            // treated as nothing to read.
            sd = this.Resolver.actualPath(sd);
            if (String.IsNullOrEmpty(sd)) return string.Empty;
            try {
                string alt = CT.TestSupport.TestAlternateUrl(sd);
                    if (alt != null) {
                        sd = alt;
                    }
                string up = sd.ToUpper();
                if (up.StartsWith("FTP:")) {
                    got = new Exception("FTP protocol not supported.");
                    return got;
                }
                if (up.StartsWith("HTTP:") || up.StartsWith("HTTPS:")) {
                    Uri u = new Uri(sd);
                    // A URL with a path segment equal to "cscripts/" (case-insensitive) returns
                    // empty here, as the existing comment says.
                    if (u.Segments.Any(s => string.Equals(s, "cscripts/",StringComparison.CurrentCultureIgnoreCase))) {
                        got = string.Empty;  // system scripts can only be read from disk cache
                        return got;
                    }
                    WebManager wm = new WebManager("Reading file from web");
                    wm.Url = sd;
                    Action readyb = Allhandles?.Ready;
                    // Only in asynchronous mode with a Ready callback: a cache-only fetch is tried
                    // first so a cached copy returns at once.
                    if (!Synchronous && readyb != null) {
                        wm.CacheLevel = RequestCacheLevel.CacheOnly;
                        Exception blockno = null;
                        string atleast = wm.Fetch(ref blockno);
                        if (blockno == null) {
                            got = atleast ?? String.Empty;
                            return got;
                        }
                        // On a cache miss a fresh manager starts a revalidating background fetch
                        // whose completion calls Ready, marks the handles indeterminate and
                        // returns empty for now, so the caller is expected to re-evaluate later.
                        wm = new WebManager("Reading file from web");
                        wm.Url = sd;
                        wm.CacheLevel = RequestCacheLevel.Revalidate;
                        wm.InMainThread = TrackedJob.InMainThread;
                        wm.Fetch((string got2) => readyb());
                        if (Allhandles != null) Allhandles.Indeterminate = true;
                        got = string.Empty;
                        return got;
                        }
                        // Synchronous path: a fetch error is returned as the Exception object, and
                        // a null body becomes an empty string.
                        Exception ex = null;
                        got = wm.Fetch(ref ex);
                        if (ex != null) {
                        got = ex;
                        return got;
                }
                    got = got ?? string.Empty;
                    return got;
                }
                if (up.StartsWith("FILE:")) {
                    // Converts a file: URI to its local path; a malformed URI is ignored and the
                    // original string is passed to StreamReader.
                    try {
                        Uri u = new Uri(sd);
                        if (u.IsFile) sd = u.LocalPath;
                    } catch {

                    }
                }
                using (StreamReader sr = new StreamReader(sd)) {
                    got = sr.ReadToEnd();
                    return got;
                }
            } catch (Exception x) {
                got = x;
                return got;
            }
        }

        protected static void LetMePeek(CT.Evaluator v) {
            int moby = 0;
            moby++;
        }


        /// <summary>
        /// A leading "#" marks a decimal and a leading "D" marks a date; any other name is looked
        /// up as a symbol on the context, and both flags stay false when there is no provider or
        /// symbol.
        /// </summary>
        public void TypeExtraction(object o, out bool isdecimal, out bool isdate) {
            isdecimal = isdate = false;
            string s = GetString(o);
            if (s.StartsWith("#")) isdecimal = true;
            else if (s.StartsWith("D")) isdate = true;
            else {
                CTDataProviderBase usectx = Context as CTDataProviderBase;
                if (usectx != null) {
                    ISymbol sm = usectx.SymbolFor(s);
                    if (sm != null) {
                        isdecimal = sm.isnumeric;
                        isdate = sm.isdate;
                    }
                }
            }
        }

        // this routine takes references from a script with a fancier syntax than DoScript understands, and makes them palatable

        /* MF1/ abbreviates to master form
         */
        bool TestContextLed(ref string path, ref object ob) {
            // Returns true when ob may have been redirected (MF1/ or {…} prefixes), false when the
            // caller's context stands; path is always left with the prefix removed or rewritten.
            if (String.IsNullOrEmpty(path)) return false;
            else if (path.StartsWith("./")) {
                path = path.Substring(2);
                return false;
            }
            else {
                bool gotMf = false;
                // MF1/ swaps the context for the container's main folder, or null when no provider
                // or container exists.
                if (path.StartsWith("MF1/")) {
                    path = path.Substring(4);
                    var dp = ob as CTDataProviderBase;
                    if (dp == null) ob = null;
                    else {
                        var dc = dp.MyContainer;
                        if (dc == null) ob = null;
                        else ob = dc.MainFolder;
                    }
                    gotMf = true;
                }
                // forms: and g: references are rewritten with the current form, page and ordinal
                // filled in; g: is rewritten only when the rest is all digits, as in "g:12".
                if (path.StartsWith("forms:")) {
                    var one = path.Substring(6);
                    var pox = new FormPageOrd(one, MyForm, MyPage, MyOrdinal);
                    if (!pox.Empty) path = "forms:" + pox;
                    return gotMf;
                }
                else if (path.StartsWith("g:")) {
                    var one = path.Substring(2);
                    if (one.All(Char.IsDigit)) {
                        var pox = new FormPageOrd(null, MyForm, MyPage, "g" + one);
                        if (!pox.Empty) path = "g:" + pox;
                    }
                    return gotMf;
                }
                // An MF1/ path that matched nothing further reports true even if the path is now
                // empty, which GetV and GetT use to return the folder itself.
                if (gotMf) return true;
                else if (!path.StartsWith("{")) return false;
                else {
                    // For "{abc}/Name", m is 4, mid becomes "abc" and path becomes "Name"; without
                    // a closing brace m is -1 and false is returned.
                    int m = path.IndexOf('}');
                    if (m < 1) return false;
                    string mid = path.Substring(1, m - 1);
                    path = path.Substring(m + 1);
                    if (path.StartsWith("/")) path = path.Substring(1);
                    var dp = ob as CTDataProviderBase;
                    if (dp == null) return true;
                    // The context is cleared before deserializing, so a container that yields
                    // nothing leaves ob null rather than the old provider.
                    ob = null;
                    var dc = dp.MyContainer;
                    if (dc == null) return true;
                    var lc = dc.Deserialize(mid);
                    if (lc != null && lc.Length > 0) ob = lc[0];
                    return true;
                }
            }
        }
        /// <summary>
        /// Timers live in Sharedstuff under "timer_" plus the id; the entry is removed under the
        /// lock and the timer is stopped outside it, and false means no entry or a value that is
        /// not an Action.
        /// </summary>
        bool StopTimer(string id) {
            SharedItem si = null;
            id = "timer_" + id;
            lock (Sharedstuff) {
                if (!Sharedstuff.TryGetValue(id, out si)) return false;
                if (!Sharedstuff.Remove(id)) return false;
                if (si == null) return false;
            }
            var f = si.Val as Action;
            if (f == null) return false;
            TrackedJob.StopTimer(f);
            return true;
        }

        [BuiltIn]
        public object AuthenticationToken(object[] actuals) {
            var pov = Context as CTDataProviderBase;
            var sess = pov?.Session;
            if (sess == null) return new Exception("No context/session for authorization");
            Func<IMarkDirty, string> pullmethod = (IMarkDirty m) => sess.Pull<string>(m, "AuthenticationToken");
            // In synchronous mode the pull is waited on for at most one second with defaults
            // disallowed; otherwise it is pulled with Allhandles as the IMarkDirty target.
            if (Synchronous) {
                var syncbf = new SyncEvalPull<string>(pullmethod);
                syncbf.AllowDefault = false;
                return syncbf.Provide(TimeSpan.FromSeconds(1));
            }
            else return pullmethod(Allhandles);
        }

        [BuiltIn]
        public object Strip(object[] actuals) {
            if (actuals.Length < 1) return String.Empty;
            return GetString(actuals[0]).Trim();
        }

        /// <summary>
        /// Returns the environment entry of that name only when it holds an SgmlBlock, otherwise
        /// null.
        /// </summary>
        SgmlBlock FindSgml(string name) {
            object ob = null;
            if (!this.TryGetValue(name, out ob) || ob == null) return null;
            if (!(ob is SgmlBlock)) return null;
            return ob as SgmlBlock;
        }
        object CallSgml(SgmlBlock sg, params object[] args) {
            object got;
            // Arguments are bound one-based, so args {x, y} become arg1 = x and arg2 = y; higher
            // argN entries from earlier calls are not cleared.
            for (int i = 1; i <= args.Length; i++) {
                this["arg" + i] = args[i - 1];
            }
            got = this.EvaluateScript(sg.contents, 'i');
            // Resetting state to OK keeps a Return inside the block, which sets Returned, from
            // carrying over to the caller's flow.
            state = FlowControl.OK;
            return got;
        }

        /// <summary>
        /// PrependArg(env, [a, b]) gives [env, a, b]; static built-ins receive the environment this
        /// way as their first parameter.
        /// </summary>
        internal static object[] PrependArg(object x, object[] y) { return new object[] { x }.Concat(y).ToArray(); }

        /// <summary>
        /// Creates an object registered by name in Creatable, via a parameterless constructor or a
        /// static factory, and hands it cx as its default context when it implements
        /// ICTDataProviderDefault.
        /// </summary>
        public static object CreateManagedRegistered(string s, object cx) {
            MethodBase mb = null;
            if (!Creatable.TryGetValue(s,out mb) || mb == null) {
                return new Exception("No entry found to create managed object " + s);
            }
            object thing = null;
            if (mb is ConstructorInfo) thing = (mb as ConstructorInfo).Invoke(new object[] { });
            else thing = mb.Invoke(null,new object[] { });
            var asDefault = thing as ICTDataProviderDefault;
            if (asDefault != null) asDefault.DefaultContext = cx;
            return thing;
        }

        private static void InitBuiltIns() {
            // Double-checked lock: the unlocked test skips the lock once initialized, and the
            // second test stops a thread that waited from scanning again.
            if (biInit > 0) return;
            lock (biCritsec) {
                if (biInit > 0) return;
                PreloadAssemblies();
                Creatable = new Dictionary<string, MethodBase>();
                Builtins = new Dictionary<string, PrototypeEntry>();
                var asses = AppDomain.CurrentDomain.GetAssemblies().Where(ass => !ass.GlobalAssemblyCache).ToList();
                foreach (var ass in asses) {
                    // Only non-GAC assemblies carrying DoScriptInitAttribute are scanned.
                    if (!ass.GetCustomAttributes(typeof(DoScriptInitAttribute), false).Any()) continue;
                    foreach (var type in ass.LoadableTypes().Where(typo => typo.IsClass)) {
                        var cm = type.GetCustomAttributes(typeof(CreateManagedAttribute), false).OfType<CreateManagedAttribute>().FirstOrDefault();
                        if (cm != null) {
                            // A type-level CreateManaged with a name registers the parameterless
                            // constructor; without a name, the first method carrying the attribute
                            // is registered under that method attribute's name.
                            if (cm.ByName != null) {
                                var cinfo = type.GetConstructor(Type.EmptyTypes);
                                if (cinfo != null) Creatable[cm.ByName] = cinfo;
                            }
                            else {
                                var m = type.GetMethods().Where(mi => mi.GetCustomAttributes(typeof(CreateManagedAttribute), false).OfType<CreateManagedAttribute>().Any()).FirstOrDefault();
                                if (m != null) {
                                    cm = m.GetCustomAttributes(typeof(CreateManagedAttribute), false).OfType<CreateManagedAttribute>().FirstOrDefault();
                                    if (cm.ByName != null) Creatable[cm.ByName] = m;
                                }
                            }
                        }
                        // Built-ins are collected only from classes carrying ExtensionAttribute.
                        var ext = type.GetCustomAttributes(typeof(ExtensionAttribute), false).OfType<ExtensionAttribute>().FirstOrDefault();
                        if (ext == null) continue;
                        var ms = type.GetMethods().ToList();
                        foreach (var m in ms) {
                            var ba = m.LoadableAttributes<BuiltInAttribute>();
                            if (!ba.Any()) continue;
                            var mcopy = m;
                            // One method may be published under several names, its UseName values
                            // or its own name, and a later registration of the same name replaces
                            // an earlier one.
                            var names = ba.Select(bii => bii.UseName ?? m.Name).Distinct().ToList();
                            // Static methods get the environment prepended to the argument array;
                            // for instance methods the first delegate argument becomes the
                            // invocation target.
                            var pe = m.IsStatic ? new PrototypeEntry((env,aray) => mcopy.Invoke(null,PrependArg(env,aray))) : new PrototypeEntry(m.Invoke);
                            foreach (var n in names) Builtins[n] = pe;
                        }
                    }
                }
                biInit++;
            }
        }

        /// <summary>
        /// With adjustments the read waits up to adjustments.timeout seconds using the timeout and
        /// default options, and any exception is returned as the value; without them it reads
        /// directly with fullhandle.
        /// </summary>
        internal object _GetV(string pway, CTDataProviderBase b, getvargs adjustments) {
            if (b == null) return new Exception("Invalid context");
            if (adjustments != null) {
                try {
                    var bf = new SyncEval<object>((h) => b.GetValueOf(h, pway));
                    bf.ThrowOnTimeout = adjustments.throwontimeout;
                    bf.AllowDefault = adjustments.allowdefault;
                    return bf.Provide(TimeSpan.FromSeconds(adjustments.timeout));
                }
                catch (Exception x) {
                    return x;
                }
            }
            else return b.GetValueOf(fullhandle, pway);
        }

        [BuiltIn()]
        [BuiltIn(UseName = "GetValueOf")]
        [BuiltIn(UseName = "GetU")]
        [BuiltIn(UseName = "GetUnBoundValueOf")]
        public object GetV(params object[] actuals) {
            object ctx = null;

            // Arguments are path, optional alternate context, and optional JSON options; with no
            // arguments the string "args" is returned.
            if (actuals.Length < 1) return "args";
            ctx = Context;

            // If the alternate context cannot be translated, an empty string is returned.
            if (actuals.Length > 1 && TranslateAltContext(actuals[1], TranslationOptions.None, ref ctx) != null) return string.Empty;
            string path = GetString(actuals[0]);
            bool gotMf = TestContextLed(ref path, ref ctx);
            var pov = ctx as CTDataProviderBase;
            if (pov == null) return new Exception("Invalid context");
            // A bare "MF1/" returns the main-folder provider itself rather than a value.
            if (gotMf && String.IsNullOrEmpty(path)) return pov;
            getvargs adjustments = null;
            if (actuals.Length > 2) {
                var disjson = GetString(actuals[2]);
                try {
                    // Malformed JSON is ignored, leaving adjustments null and the read direct.
                    adjustments = JsonConvert.DeserializeObject<getvargs>(disjson);
                } catch {

                }
            }
            return _GetV(path, pov, adjustments);
        }


        [BuiltIn()]
        [BuiltIn(UseName = "GetTotalOf")]
        public object GetT(params object[] actuals) {
            if (actuals.Length < 1) return "args";
            var path = GetString(actuals[0]);
            // An empty path falls back to GetV with the same arguments.
            if (string.IsNullOrEmpty(path)) return GetV(actuals);
            getvargs modifs = null;
            if (actuals.Length > 2) { // optional third parameter describes Json object with getv options
                var disjson = GetString(actuals[2]);
                try {
                    modifs = JsonConvert.DeserializeObject<getvargs>(disjson);
                } catch {

                }
            }

            Object ctx = Context;
            // gotMf is also true for {…} prefixes, so both redirect forms read from the redirected
            // ctx; the "+" suffix asks the provider for a total.
            var gotMf = TestContextLed(ref path, ref ctx);
            if (gotMf) {
                if (String.IsNullOrEmpty(path)) return ctx; // MF1 all by itself evaluates as object to represent whole master form
                return _GetV(path + "+", ctx as CTDataProviderBase, modifs);
            }
            if (actuals.Length == 1) return _GetV(path + "+", Context as CTDataProviderBase, null);
            // Multiple translation may yield an array of providers, which is totaled across below.
            var s = TranslateAltContext(actuals[1], TranslationOptions.Multiple, ref ctx);
            if (s != null) return string.Empty;
            var arrayctx = ctx as CTDataProviderBase[];
            if (arrayctx != null) {
                if (arrayctx.Length == 0) return string.Empty;
                if (arrayctx.Length == 1) return _GetV(path + "+", arrayctx[0], modifs);
                // The first provider's symbol decides how the array is combined: numeric values
                // are summed as decimals, list values are merged, and any other kind returns an
                // Exception.
                var sym = arrayctx[0].SymbolFor(path);
                if (sym == null) return string.Empty;
                path = path + "+";
                if (sym.isnumeric) return arrayctx.Sum<CTDataProviderBase>((j) => GetDecimal(_GetV(path, j, modifs)));
                if (!sym.islist) return new Exception("Totaling only applies to values of numeric or tag type");
                List<CTDataProviderBase> lst = new List<CTDataProviderBase>();
                // Merged list items are deduplicated and kept in first-seen order; null items are
                // skipped.
                HashSet<CTDataProviderBase> seen = new HashSet<CTDataProviderBase>();
                foreach (var item in arrayctx) {
                    var lst2 = item.ConvertToList(_GetV(path, item, modifs));
                    foreach (var item2 in lst2) {
                        if (item2 == null) continue;
                        if (!seen.Add(item2)) continue;
                        lst.Add(item2);
                    }
                }
                return lst.ToArray();
            }
            var d = ctx as CTDataProviderBase;
            if (d == null) return string.Empty;
            return _GetV(path + "+", d, modifs);
        }
        [BuiltIn]
        public object Contextualize(params object[] actuals) {
            // Form and page must parse as integers; every failure is reported as a string starting
            // with "ERROR:".
            if (actuals.Length < 4) return "ERROR: provide script, form, page, and ordinal";
            string script = GetString(actuals[0]);
            string form = GetString(actuals[1]);
            string page = GetString(actuals[2]);
            string ordinal = GetString(actuals[3]);
            int p = 0; int f = 0;
            if (!int.TryParse(form, out f)) return "ERROR: bad form number: " + form;
            if (!int.TryParse(page, out p)) return "ERROR: bad page number: " + page;
            return Walker.Contextualize(script, f, p, ordinal);
        }
        [BuiltIn]
        public object FindControl(params object[] actuals) {
            if (actuals.Length < 1) return "ERROR: one arg required";
            if (actuals[0] == null) return "ERROR: arg1 is null";
            string name = GetString(actuals[0]);
            if (String.IsNullOrEmpty(name)) return "ERROR: arg1 is empty";
            // The search needs "thisControl" in the environment; a negative or missing instance
            // becomes 0.
            if (!ContainsKey("thisControl")) return "ERROR: thisControl is not defined for the script environment.";
            int instance = 0;
            if (actuals.Length > 1) instance = Convert.ToInt32(GetDecimal(actuals[1]));
            if (instance < 0) instance = 0;
            object tested = getMyControl();


            // A control implementing IFindByName is asked first and ignores the instance;
            // otherwise the extension search uses the name and instance.
            var byname = (tested as IFindByName)?.FindByName(Readyhandle,name);
            if (byname != null) return byname;


            return Extenders.Extension.FindControlByName(tested, name, instance);
        }

        /// <summary>
        /// Escapes backslashes and double quotes with a backslash, so a"b becomes a\"b; input with
        /// neither is returned unchanged.
        /// </summary>
        static string _Literal(string of) {
            if (String.IsNullOrEmpty(of)) return of;
            if (of.IndexOfAny(new char[] { '\\', '"' }) < 0) return of;
            StringBuilder res = new StringBuilder();
            foreach (char ch in of) {
                if (ch == '\\' || ch == '"') res.Append('\\');
                res.Append(ch);
            }
            return res.ToString();
        }

        [BuiltIn()]
        private object Literal(params object[] actuals) {
            StringBuilder res = new StringBuilder();
            res.Append('"');
            if (actuals.Length > 0) {
                string of = GetString(actuals[0]);
                if (of != null) {
                    foreach (char ch in of) {
                        if (ch == '\\' || ch == '"') res.Append('\\');
                        res.Append(ch);
                    }
                }
            }
            res.Append('"');
            return res.ToString();
        }

        [BuiltIn()]
        public object BeginBatchSet(params object[] actuals) {
            // Only one batch may be open; a second begin returns an Exception and leaves the open
            // batch intact.
            if (collecting != null) return new Exception("Nesting BeginBatchSet() not allowed");
            collecting = new BatchSet();
            return null;
        }

        [BuiltIn()]
        public object EndBatchSet(params object[] actuals) {
            // The batch is detached before planning, so sets made after this point are no longer
            // collected; ending with no open batch returns null.
            BatchSet prev = collecting;
            if (prev == null) return null;
            collecting = null;
            prev.Plan();
            // Passing "plan" returns the planned batch without executing it.
            if (actuals.Length > 0 && GetString(actuals[0]) == "plan") return prev;
            prev.Execute();
            return prev;
        }

        /// <summary>
        /// Fires the item's notification event outside the lock; an unknown name does nothing.
        /// </summary>
        public static void DingShared(string s) {
            if (String.IsNullOrEmpty(s)) return;
            OneShotEvent o = null;
            lock (Sharedstuff) {
                SharedItem i = null;
                if (!Sharedstuff.TryGetValue(s, out i)) return;
                if (i == null) return;
                o = i.Ch;
            }
            o?.Fire();
        }


        [BuiltIn()]
        public static object SetShared(object env, params object[] actuals) {
            if (actuals.Length < 2) return "args";
            string s = GetString(actuals[1]);
            if (String.IsNullOrEmpty(s)) return "target is blank";
            object v = actuals[0];
            OneShotEvent o = null;
            lock (Sharedstuff) {
                SharedItem i = null;
                if (Sharedstuff.TryGetValue(s, out i) && i != null) {
                    // An equal value returns "unchanged" and fires nothing.
                    if (Object.Equals(i.Val,v)) return "unchanged";
                    o = i.Ch;
                    // Setting null removes the item, but its subscribers are still fired.
                    if (v == null) Sharedstuff.Remove(s);
                    else i.Val = v;
                }
                else {
                    // A new item has no subscribers yet, so nothing is fired for it.
                    if (v == null) return "unchanged";
                    Sharedstuff[s] = i = new SharedItem { Val = v };
                }
            }
            o?.Fire(); // ding
            return "yes";
        }
        [BuiltIn()]
        public object GetShared(params object[] actuals) {
            if (actuals.Length < 1) return new Exception("args");
            string s = GetString(actuals[0]);
            if (String.IsNullOrEmpty(s)) return new Exception("source is blank");
            var h = new Handle(Dependencyhandle);
            return StaticGetShared(h, s);
        }
        /// <summary>
        /// A missing name gets an empty placeholder holding the subscriber, so a later SetShared
        /// finds an existing item and fires it; the current value, null for a placeholder, is
        /// returned.
        /// </summary>
        public static object StaticGetShared(IHandle h, string s) {
            lock (Sharedstuff) {
                SharedItem i = null;
                if (!Sharedstuff.TryGetValue(s, out i) || i == null) {
                    Sharedstuff[s] = i = new SharedItem();
                }
                i.Ch.Add(h);
                return i.Val;
            }
        }
        [BuiltIn()]
        public object GetAuditRecords(params object[] actuals) {
            // Any missing path or unusable context yields an empty IAudit array.
            if (actuals.Length == 0) return new IAudit[0];
            string path = GetString(actuals[0]);
            if (string.IsNullOrEmpty(path)) return new IAudit[0];
            CTDataProviderBase mine = Context as CTDataProviderBase;
            if (actuals.Length > 1) {
                object where = null;
                // With a second argument the records come only from the translated context, not
                // the current one.
                var s = TranslateAltContext(actuals[1], TranslationOptions.None, ref where);
                if (s != null) return new IAudit[0];
                mine = where as CTDataProviderBase;
            }
            if (mine == null) return new IAudit[0];
            return mine.GetAuditRecords(fullhandle, path);
        }

        [BuiltIn()]
        public object Return(params object[] actuals) {
            // No arguments return an empty string, one returns it as is, and two or more return an
            // Exception whose message is the first argument.
            if (actuals.Length == 0) Newvalue = string.Empty;
            else if (actuals.Length == 1) Newvalue = actuals[0];
            else Newvalue = new Exception(GetString(actuals[0]));
            // The Returned state stops the calling script; CallSgml resets it to OK afterward.
            state = FlowControl.Returned;
            return Newvalue;
        }
        [BuiltIn()]
        public object PaymentGroups(params object[] actuals) {
            List<object> wrap = new List<object>();

            if (actuals.Length < 1) return wrap;
            var vb = actuals[0] as IEnumerable;
            if (vb == null) return wrap;

            // Entries that are not data providers, or whose Pmt1 is 0, are dropped; if none
            // remain, an empty list is returned.
            List<Pmt> l = vb.OfType<CTDataProviderBase>().Select((c) => new Pmt(c)).ToList();
            l.RemoveAll((j) => j.Pmt1 == 0);
            var items = l.ToList();

            // First pass: runs of equal consecutive Pmt1, at most three; if the runs use up every
            // entry they are returned as is.
            while (items.Any() && wrap.Count < 3) {
                var match = items.First().Pmt1;
                var list = items.TakeWhile((fn) => fn.Pmt1 == match).Select((d) => d.B).ToList();
                wrap.Add(list);
                items = items.Skip(list.Count).ToList();
            }

            if (!items.Any()) return wrap;

            wrap.Clear();
            int qq = 0;
            // A leading run of Intonly entries becomes its own first group only if nothing follows
            // it, or if nothing after it is Intonly and the next Pmt1 differs from the run's last
            // one.
            if (l.First().Intonly) {
                var ll = l.TakeWhile(f => f.Intonly).ToList();
                var q = ll.Select(it => it.B).ToList();
                var r = l.Skip(q.Count).ToList();
                if (!r.Any() || (!r.Any((f => f.Intonly)) && r.First().Pmt1 != ll.Last().Pmt1)) {
                    wrap.Add(q);
                    if (!r.Any()) return wrap;
                    l = r;
                    qq = 1;
                }
            }
            // The trailing run of equal Pmt1 becomes the last group and everything between becomes
            // one middle group; for Pmt1 5,5,7,8,9,9 the result is [5,5,7,8] then [9,9].
            if (l.Any()) {
                l.Reverse();
                var match = l.First().Pmt1;
                var q = l.TakeWhile((tx) => tx.Pmt1 == match).Reverse().Select((it) => it.B).ToList();
                wrap.Insert(qq, q);
                l = l.Skip(q.Count).ToList();
                if (l.Any()) {
                    l.Reverse();
                    wrap.Insert(qq, l.Select((it) => it.B).ToList());
                }
            }

            return wrap;
        }

    }
}

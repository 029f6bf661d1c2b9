/*
 * Holds the script environment's built-in functions from T to Y, together with the machinery that
 * dispatches calls and evaluates do-script source. CallProto is the single entry point for calls:
 * it looks in the Builtins table first, then handles a few names inline, and finally falls back to
 * LookForSGML. LookForSGML runs a user-defined SgmlBlock in an environment and thread chosen by
 * the block's "env" and "thread" attributes. EvaluateScript parses source, stamps a default "env"
 * mode on every parsed block and feeds the result to this environment under a SyncWrap. Built-ins
 * report booleans as "yes"/"no" strings and return Exceptions instead of throwing them. RequestWeb
 * shares the static errorholders table with RecordError and CheckForError.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text;
using System.Reflection;
using System.Numerics;
using System.IO;
using System.Xml.Linq;
using System.Net.Cache;
using System.ComponentModel;
using CT;
using CT.Net;
using CommonExtensions;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Threading;
using BriveRex;
using System.Collections;
using Policy;
using BelroRel;
namespace DoScript

{
	using Math = System.Math;

	public partial class Environment : Dictionary<string,object>, IDoEnvironment, INotifyPropertyChanged

	{
        static private HashSet<PropertyInfo> needtobeinmt = new HashSet<PropertyInfo> ();
		/// <summary>
		/// Replaceable delegates whose defaults return false, null or do nothing, so that code in
		/// this file can call them without checking for null; here only ApplyCollectionSensitivity
		/// is called, from PropertyValue.
		/// </summary>
		public class Extenders
		{

			public Func<IHandle,object,FormPageOrd,Environment,object> FindControlOutput = (IHandle i, object o, FormPageOrd f, Environment env) => false;

			public Func<IHandle,int,string,ISymbol> GetFormClassGeneral = (IHandle han, int fn, string targ) => null;

			public Func<object,int?> GetPageNumber = (object ob) => null;

			public Func<object,int?> GetFormNumber = (object ob) => null;

			public Func<object,object> GetFormClassForControl = (object ob) => null;

			public Func<object,bool> GetIsPrinting = (object obj) => false;

			public Func<object,string,int,object> FindControlByName = (object a ,string b,int c ) => null;

			public Action<System.Collections.IEnumerable,IHandle> ApplyCollectionSensitivity = (System.Collections.IEnumerable a, IHandle b) => {};

			public Func<string,object> ParseXaml = (string ign) => null;

			/// <summary>
			/// The one shared instance that callers read through Extenders.Extension; replacing a
			/// delegate on it changes behaviour for every Environment.
			/// </summary>
			public static Extenders Extension = new Extenders();
		}

		public partial class Propertybinder
		{
			private INotifyPropertyChanged on;
			private string propertyname;
			private IHandle h;
		}

		public static InstructionHandler OnDebugMath = null;

        static int biInit = 0;
        static CritSec biCritsec = new CritSec();
        /// <summary>
        /// Maps a built-in name to a delegate that CallProto invokes with this environment and the
        /// actuals array wrapped as a single element; CallProto calls InitBuiltIns before every
        /// lookup.
        /// </summary>
        internal static Dictionary<string, PrototypeEntry> Builtins = null;
        internal static Dictionary<string, MethodBase> Creatable = null;

        static public Action PreloadAssemblies = () => {};



		public static Dictionary<string,SharedItem> Sharedstuff = new Dictionary<string,SharedItem>();

        static private string Base62 = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public object DataContext { get { return Context; } }
        public IHandle FullHandle { get { return fullhandle; } }

        /// <summary>
        /// Subscriptions are kept by CT.PropertyChanges.EventManager rather than by a backing
        /// delegate field, and _Raise fires through the same manager, so both must keep using it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { CT.PropertyChanges.EventManager.AddListener(this, value); }
            remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        internal void _Raise(string s)
        {
            CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        /// <summary>
        /// Returns the items of the shorter list whose Key also occurs among the longer list's
        /// keys, in the shorter list's order; e.g. keys [a,b,c] and [b,d] swap so [b,d] is
        /// filtered, giving [b]. Fewer than two arguments gives null.
        /// </summary>
        [BuiltIn]
        public object TagIntersect (object[] actuals)
        {
            if (actuals.Length < 2)
                return null;
            List<CTDataProviderBase> left = AsObjectList(actuals[0], Context, true);
            // An empty side is returned as is, which is an empty list.
            if (left.Count < 1)
                return left;
            List<CTDataProviderBase> right = AsObjectList(actuals[1], Context, true);
            if (right.Count < 1)
                return right;

            // Keeping the shorter list as the one filtered means the result holds objects from
            // whichever argument was shorter, not always from the first.
            if (right.Count < left.Count)
            {
                var temp = right;
                right = left;
                left = temp;
            }
            HashSet<object> keys = new HashSet<object>(from t in right select t == null ? null : t.Key);
            // The index advances only when an item is kept, because RemoveAt shifts the next item
            // into slot i; null items are always dropped.
            for (int i = 0; i < left.Count;)
            {
                var item = left[i];
                if (item != null && keys.Contains(item.Key))
                    ++i;
                else 
                    left.RemoveAt(i);
            }
            return left;
        }
        [BuiltIn]
        public object TagPermute (object[] actuals)
        {
            if (actuals.Length < 1)
                return null;
            // With a single argument the list is converted and returned unchanged.
            if (actuals.Length < 2)
                return AsObjectList(actuals[0], Context, true);

            List<CTDataProviderBase> Obsp = AsObjectList(actuals[0], Context, true);
            if (Obsp.Count < 1)
                return Obsp;
            List<CTDataProviderBase> Pobsp = AsObjectList(actuals[1], Context, true);
            if (Pobsp.Count < 1)
                return Obsp;

            HashSet<object> keys = new HashSet<object>(from t in Obsp select t == null ? null : t.Key);
            // Drops from the second list any item that is null or whose key is missing from the
            // first.
            for (int i = 0; i < Pobsp.Count;)
            {
                var item = Pobsp[i];
                if (item != null && keys.Contains(item.Key))
                    ++i;
                else
                    Pobsp.RemoveAt(i);
            }
            keys = new HashSet<object>(from t in Pobsp select t == null ? null : t.Key);
            // Drops from the first list the nulls and the keys already kept from the second, so no
            // key appears twice.
            for (int i = 0; i < Obsp.Count;)
            {
                var item = Obsp[i];
                if (item == null || keys.Contains(item.Key))
                    Obsp.RemoveAt(i);
                else
                    ++i;
            }
            Pobsp.AddRange(Obsp);
            return Pobsp;
        }
        [BuiltIn]
        public object TagUnion (object[] actuals)
        {
            if (actuals.Length < 1)
                return null;
            if (actuals.Length < 2)
                return AsObjectList(actuals[0], Context, true);

            List<CTDataProviderBase> left = AsObjectList(actuals[0], Context, true);
            List<CTDataProviderBase> right = AsObjectList(actuals[1], Context, true);
            if (left.Count < 1)
                return right;
            if (right.Count < 1)
                return left;
            // On equal counts no swap happens, so the first argument is kept whole.
            if (left.Count < right.Count)
            {
                var temp = right;
                right = left;
                left = temp;
            }
            HashSet<object> keys = new HashSet<object>(from t in left select t == null ? null : t.Key);
            for (int i = 0; i < right.Count;)
            {
                var item = right[i];
                if (item == null || keys.Contains(item.Key))
                    right.RemoveAt(i);
                else 
                    ++i;
            }
            left.AddRange(right);
            return left;
        }

        [BuiltIn]
        public object Take (object[] actuals)
        {
            if (actuals.Length < 1)
                return null;
            var left = actuals[0] as System.Collections.IEnumerable;
            if (left == null)
                return null;
            if (actuals.Length < 2)
                return left;
            // Convert.ToInt32 rounds halves to even: 2.5 takes 2 and 3.5 takes 4.
            decimal d = GetDecimal(actuals[1]);
            int how = Convert.ToInt32(d);
            // A zero or negative count yields null rather than an empty sequence.
            if (how <= 0)
                return null;
            // The result is a lazy LINQ sequence, so the source is not read until the caller
            // enumerates it.
            return left.Cast<object>().Take(how);
        }

        [BuiltIn]
        public object TestPath (object[] actuals)
        {
            if (actuals.Length < 1)
                return "args";
            object start = Context;
            if (actuals.Length > 1)
            {
                var error = TranslateAltContext(actuals[1], Environment.TranslationOptions.None, ref start);
                if (error != null)
                    return error;
            }
            string path = GetString(actuals[0]);
            CTDataProviderBase sp = start as CTDataProviderBase;
            if (sp == null)
                return new Exception("Invalid start context");
            return sp.TestPath(fullhandle, path);
        }

        [BuiltIn]
		public object ToPseudoObjects (object[] actuals)
		{
			if (actuals.Length < 1)
				return null;
			object ob = actuals[0];
			if (ob == null)
				return null;
			try
			{
				IEnumerable<XElement> xes = ob as IEnumerable<XElement>;
				XElement OneX = null;
				if (xes == null)
				{
					OneX = XElement.Parse(ob.ToString());
					xes = OneX.Elements();
				}
                // With a name argument, parsed text is searched through the whole tree, root
                // included, while a supplied sequence is only filtered at its top level.
                if (actuals.Length > 1)
                {
                    string wanted = GetString(actuals[1]);
                    if (OneX != null) xes = OneX.DescendantsAndSelf(wanted);
                    else xes = xes.Where(k => k.Name == XName.Get(wanted));
                }


				// OneX is null when a sequence was supplied, so the container then has no root
				// element.
				XDataContainer xdc = new XDataContainer(OneX, Context as CTDataProviderBase);
				// ToList forces ProviderFor to run inside the try, so its failures, like parse
				// errors, come back as returned Exceptions.
				return xes.Select(n => xdc.ProviderFor(n)).ToList();
			}
			catch (Exception x)
			{
				return x;
			}
		}


        [BuiltIn]
        public object UnderlyingXml (object[] actuals)
        {
            CTDataProviderBase start = Context as CTDataProviderBase;
            // When an argument is given it replaces Context even if it is not a provider, and the
            // result is then null.
            if (actuals.Length >= 1)
                start = actuals[0] as CTDataProviderBase;
            if (start == null)
                return null;
            return start.UnWrap<XElement>();
        }

        [BuiltIn]
        public object Where (object[] actuals)
        {
            if (actuals.Length < 1)
                return null;
            var left = actuals[0] as System.Collections.IEnumerable;
            if (left == null)
                return null;
            if (actuals.Length < 2)
                return left;
            SgmlBlock deleg = actuals[1] as SgmlBlock;
            Func<object, bool> callit = null;
            if (deleg != null)
            {
                // The block is called by name through CallProto, so a built-in of the same name
                // takes precedence over it.
                callit = (ob) => GetString(CallProto(deleg.name, new object[] { ob })) == "yes";
            }
            else
            {
                string callcode = GetString(actuals[1]);
                // Empty predicate code returns the input unfiltered.
                if (string.IsNullOrEmpty(callcode))
                    return left;
                callit = (ob) =>
                    {
						string almostname = string.IsNullOrEmpty(Identity)?"where delegate":"where delegate within "+Identity;
                        // A fresh child environment per item keeps one item's variables from
                        // leaking into the next evaluation.
                        Environment d = new Environment(this){ Identity = almostname};
                        d["arg1"] = ob;
                        return GetString(d.EvaluateScript(callcode,'i')) == "yes";
                    };
            }
            // ToList runs every predicate now, not lazily after this environment may have changed.
            return left.Cast<Object>().Where(callit).ToList();
        }

        [BuiltIn]
        public object WithList (Object[] actuals)
        {
            // Missing arguments, empty code, a non-provider Context or an empty list all give an
            // empty string.
            if (actuals.Length < 3)
                return string.Empty;
            string callcode = GetString(actuals[2]);
			if (string.IsNullOrEmpty(callcode))
				return string.Empty;
			CTDataProviderBase aoc = Context as CTDataProviderBase;
			if (aoc == null)
				return string.Empty;
			CTDataProviderBase[] arr = aoc.ConvertToList(actuals[0]);
			if (arr.Count() < 1)
				return string.Empty;
			string varname = GetString(actuals[1]);

            string r = string.Empty;
			foreach (var f in arr)
			{
				string almost = string.IsNullOrEmpty(Identity)?"withlist delegate":"withlist delegate within"+Identity;
				Environment d = new Environment(this){Identity = almost};
				// An empty variable name makes each element the child's Context instead of a named
				// variable.
				if (varname.Length == 0)
					d.Context = f;
				else
					d[varname] = f;
				object o = d.EvaluateScript(callcode,'i');
				// Null results add nothing, but any other result, an Exception included, adds its
				// ToString().
				if (o != null)
					r += o.ToString();
			}
			return r;
			
        }
        [BuiltIn]
        public object WriteStream (Object[] actuals)
        {
            if (actuals.Length < 2)
                return "args";
            Stream sink = actuals[0] as Stream;
            if (sink == null)
                return "first param not a stream";
            byte[] wantsent = actuals[1] as byte[];
            if (wantsent == null)
            {
                // A null payload writes nothing and still reports "yes".
                if (actuals[1] == null)
                    return "yes";
                string s = actuals[1].ToString();
                wantsent = Encoding.ASCII.GetBytes(s);
            }
            sink.Write(wantsent, 0, wantsent.Length);
            return "yes";
        }


        [BuiltIn]
        public object WriteLog (object[] actuals)
        {
            if (actuals.Length < 1)
                return "args";
            foreach (var x in actuals)
            {
				string tolog = GetString(x);
				if (string.IsNullOrEmpty(tolog))
					continue;
				var tolog_trimmed = tolog.TrimEnd('\r','\n');
				if (string.IsNullOrEmpty(tolog_trimmed))
					continue;
				// the point is to have only one newline at the end of this....
				if (tolog_trimmed.Length == tolog.Length)
					ErrorManagement.WriteToLog(tolog+"\r\n");
				else
					ErrorManagement.WriteToLog(tolog);
			}
            return string.Empty;
        }
		/// <summary>Replace XML tokens with safe XML token encodings</summary>
		/// <param name="actuals">
		/// <list type="number">
		/// <listheader><description></description></listheader>
		/// <item><term>Value: </term><description>String to be encoded</description></item>
		/// </list>
		/// </param>
		/// <returns>Converted String</returns>
		/// <remarks>Conversion works on: sub, &lt;, &gt;, &amp;, &apos;, &quot; codes.</remarks>		
		[BuiltIn]
		public object XMLEscape (object[] actuals)
		{
			if (actuals.Length < 1)
				return string.Empty;
			string v = GetString(actuals[0]);
			return v.XmlEscape();
		}


        [BuiltIn(UseName = "XName")]
        public object FXName (object[] actuals)
        {
            if (actuals.Length < 1)
                return null;
            if (actuals.Length == 1)
                return XName.Get(GetString(actuals[0]));
            return XName.Get(GetString(actuals[0]), GetString(actuals[1]));
        }

        [BuiltIn]
        public object YearsFromDecimal (object[] actuals)
        {
            if (actuals.Length < 1)
                return decimal.Zero;
            return Math.Truncate(GetDecimal(actuals[0]));
        }

        /// <summary>
        /// Runs a user-defined block by name. In test mode it returns "user" or "no"; otherwise an
        /// unknown name becomes an error listing each argument.
        /// </summary>
        private object LookForSGML(string name, bool testonly, object[] actuals)
        {
            SgmlBlock sg = FindSgml(name);
            if (sg == null)
            {
                if (testonly)
                    return "no";
				string blame = "Undefined function: " + name;
				foreach (var x in actuals)

					blame += "\n  arg=" + GetString(x)+"";
				return Err(new Exception(blame));
            }

            if (testonly)
                return "user";

            // "n" applies only to blocks with no env attribute, and EvaluateScript normally fills
            // that attribute with its mode character.
            string env = "n";
            if (sg.attribs.ContainsKey("env"))
            {
                env = sg.attribs["env"];
            }
            bool run_as_thread = false;    //only if env...thread exists, and is set to "m" or "n"
            bool defer_until_main_thread = false;
            // thread="n" always runs the block on a background job; thread="m" defers it only when
            // the caller is not already on the main thread.
            if (sg.attribs.ContainsKey("thread"))
            {
                string thr = sg.attribs["thread"];
                if (thr == "n")
                    run_as_thread = true;
                else if (thr == "m")
                    defer_until_main_thread = ! TrackedJob.IsInMainThread.Invoke();
            }
            // A block that runs later or on another thread never uses the caller's environment
            // directly; "s" becomes "c", so it gets a child environment with copied attributes.
            if (env == "s" && (run_as_thread | defer_until_main_thread))
                env = "c";
            Environment useenv = null;
            if (env == "s")
            {
                useenv = this;
            }
            else
            {
				string almostname = "user function "+name + (string.IsNullOrEmpty(Identity)?"":" within "+Identity);
                useenv = new Environment(this){ Identity = almostname };
                // "c" copies attributes, "i" copies nothing, and every other value copies
                // prototypes.
                if (env == "c")
                    useenv.CopyAttribs(this);
                else if (env == "i")
                {

                }
                else // env == n
                    useenv.CopyProtos(this);
            }
            // Arguments become arg1..argN, and arg(N+1) through arg9 are set to empty strings so
            // values from an outer call are not seen. With nine or more arguments nothing is
            // cleared.
            for (int i = 1; i <= actuals.Length; ++i)
                useenv["arg" + i] = actuals[i - 1];
            for (int i = actuals.Length + 1; i < 10; ++i)
                useenv["arg" + i] = string.Empty;
            object answer = null;
            // Both asynchronous branches return null at once; the block's result is not returned
            // to this caller.
            if (run_as_thread)
            {
                string sgbl = sg.contents;
                TrackedJob.RunAsync(()=> useenv.EvaluateScript(sgbl,'i'));
            }
            else if (defer_until_main_thread)
            {

				// CompensateSession runs on the current Context before the block is scheduled on
				// the main thread.
				CompensateSession(Context);
                TrackedJob.SchedAfter(()=>useenv.EvaluateScript(sg.contents,'i'));
            }
            else
            {
                answer = useenv.EvaluateScript(sg.contents,'i');
                // Resets the flow-control state the block left behind; with env "s" this is the
                // caller's own state.
                useenv.state = FlowControl.OK;
            }
            return answer;
        }

        /// <summary>
        /// calls a builtin or user proto 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="actuals">Actual parameters, or NULL is test only</param>
        /// <returns></returns>
        // provider Context is conflated with Environment A which can have separate Context
        public object CallProto(string name, object[] actuals)
        {
            // A null actuals array is test mode: "yes" for built-ins and the inline names, "user"
            // for blocks, "no" for unknown names.
            bool testonly = actuals == null;
            InitBuiltIns(); // this implies that environment classes aren't going to be thread-independent...
            PrototypeEntry pe;
            if (Builtins.TryGetValue(name, out pe))
            {
                if (testonly)
                    return "yes";
                // The whole actuals array is passed as one element of the outer array.
                return pe(this, new object[] { actuals });
            }
            else switch (name)
                {
                    case "DoHelper":
                        if (testonly)
                            return "yes";
						return new Exception("DoHelper has been deprecated");
					case "DoPresets":
						if (testonly)
							return "yes";
						return new Exception("DoPresets has been deprecated");
					case "Not":
						if (testonly)
							return "yes";
						// Only a first argument reading exactly "yes" gives "no"; anything else,
						// null included, gives "yes".
						if (actuals.Length < 1)
							return "args";
						if (GetString(actuals[0]) == "yes")
							return "no";
						return "yes";
					case "Null":
						if (testonly)
							return "yes";
						return null;	//frontend systems want this - often they set up warnings on null...
					case "RefreshRates":
						if (testonly) return "yes";
						return null;
					default:
						return LookForSGML(name, testonly, actuals);
				}
        }

        private static List<int> LineNumbersAround(string s)
        {
            List<int> rslt = new List<int>();
            if (string.IsNullOrEmpty(s))
                return rslt;
            string[] bits = s.Split(' ');
            int lineno = 0;
            if (bits.Length >= 3 && bits[1] == "Line" && Int32.TryParse(bits[2], out lineno))
            {
                rslt.AddRange(new int[] { lineno, lineno-2, lineno-1, lineno + 1, lineno + 2 });
                return rslt;
            }
            return rslt;
        }


        /// <summary>
        /// Evaluates a do-script.
        /// </summary>
        /// <param name="dfaultprotosEnvAttrib">
        /// I = child blocks to inherit/no protos/no attribs
        /// E = inherit env protos and attribs from calling context
        /// C = all protos and attribs from calling context
        /// N = env protos, no attribs
        /// S = sgml call env means to use the caller's env, not a 
        /// </param>
        /// <param name="source"></param>
        /// <returns></returns>
        public object EvaluateScript(string source,char dfaultprotosEnvAttrib)
        {
            // Parses the source and, on failure, logs it and returns an Exception for the first
            // parse error. On success it feeds the parsed items to this environment and returns
            // Newvalue.
            Compiler ons = new Compiler();
            ons.Src = source;

            if (! ons.Parse())
            {
                List<string> bits = new List<string>();
                bits.Add("Unable to parse do-script");
                HashSet<int> linenos = new HashSet<int>();
                if (ons.Errors != null && ons.Errors.Length != 0)
                {
                    linenos = new HashSet<int>(ons.Errors.SelectMany(j => LineNumbersAround(j)).Distinct());
                    bits.AddRange(ons.Errors);
                }
                if (source != null)
                {
                    int hci = source.GetHashCode();
                    // Only the first failure of a given source text, as identified by its hash
                    // code, writes the excerpt and stack trace; later failures only return the
                    // Exception.
                    if (scriptsreported.Add(hci))
                    {
                        // The first three lines are always shown next to the lines around each
                        // error.
                        linenos.Add(1); linenos.Add(2);linenos.Add(3);
                        StringReader splitter = new StringReader(source);
                        int lineno = 1;
                        for (; ; )
                        {
                            string wholeline = splitter.ReadLine();
                            if (wholeline == null)
                                break;
                            if (linenos.Contains(lineno))
                                bits.Add(lineno.ToString("00#")+">"+wholeline);
                            ++lineno;
                        }
                        ErrorManagement.WriteToLog(string.Join("\r\n", bits)+"\r\n");
                        ErrorManagement.ReportStackTrace("Do-script parsing call stack:");
                    }
                }
                return new Exception(ons.Errors[0]);
            }

            foreach (var x in ons.Parsed.OfType<SgmlBlock>())
            {
                // Every top-level block is owned by this environment and, unless it has its own
                // env attribute, gets the mode character, which LookForSGML later reads.
                x.belongsto = this;
                if (dfaultprotosEnvAttrib != 0 && !x.attribs.ContainsKey("env"))
                    x.attribs["env"] = new string(dfaultprotosEnvAttrib, 1);
            }
			// this wraps the whole thing in a mutex to lock providers from poking the data while in s-session
			// it really doesn't matter if we compensate more than it actually needs....
			using (new Policy.SyncWrap(Identity))
			{
				this.Feed(ons.Parsed, false);	// false because from operator +
			}
			return this.Newvalue;
        }

		static HashSet<int> scriptsreported = new HashSet<int>();

		/// <summary>
		/// Special large-scale function for calling scripts
		/// </summary>
		/// <param name="calledfrom">the responding body for Log errors</param>
		/// <param name="ctxt">context for eval</param>
		/// <param name="script">Do-Script</param>
		/// <returns></returns>
		public static string RunScript (Resolver calledfrom, object ctxt, string script)
		{
			if (string.IsNullOrEmpty(script))
				return string.Empty;
			Environment env = new Environment();
			env.Context = ctxt;
			env.Resolver = calledfrom;
			object o = env.EvaluateScript(script, 'i');

			if (o == null)
				return string.Empty;
			else if (o is Exception)
				return (o as Exception).Message;
			return GetString(o);
		}

		/// <summary>
		/// Computes a Luhn-style check digit over the last ndigits characters. Weights 2,1,2,...
		/// are applied starting from the rightmost digit, and a product's digit sum is taken as
		/// value mod 9, with 0 read as 9. E.g. "12": 2*2=4, then 1*1=1, sum 5, result 5.
		/// </summary>
		static int Getcheck (string walkback, int ndigits)
		{

			int sum = 0, w = 2;	// weight alternates between 2 and 1;

			// Returns -1 for null text, a negative count, text shorter than the count, or any
			// non-digit among the characters read.
			if (walkback == null || ndigits < 0 || walkback.Length < ndigits)
				return -1;

			var bby = walkback.Reverse().Take(ndigits).ToList();
			foreach (char a in bby)
			{
				if (!char.IsDigit(a))
					return -1;
				int val = a - '0';

				val *= w;
				w = 3-w;	// alternate weight 2,1,2,1,2,1  ....
				if (val == 0)
					continue;
				val %= 9;
				if (val == 0)
					val = 9;
				sum += val;
				sum %= 10;
			}
			// Turns the sum mod 10 into the digit that brings the total to a multiple of ten; a
			// sum of 0 stays 0.
			if (sum > 0)
				sum = 10 - sum;
			return sum;
		}
		/// <summary>
		/// Appends the check digit of the whole string, so "12" gives "125". Null text or a
		/// non-digit character gives "ERROR".
		/// </summary>
		static string GenerateMers (string fr)
		{
			if (fr == null)
				return "ERROR";
			int ch = Getcheck(fr, fr.Length);
			if (ch < 0 || ch > 9)
				return "ERROR";
			return fr + Convert.ToChar('0' + ch);
		}
		[BuiltIn]
		public object PropertyValue (params object[] actuals)
		{
			if (actuals.Length < 2)
				return null;
			object ob = actuals[0];
			if (ob == null)
				return null;
			// The name must be an actual string; any other type gives null.
			string propname = actuals[1] as string;
			if (string.IsNullOrEmpty(propname))
				return null;

            IPullPropertySource cpips = ob as IPullPropertySource;

            if (cpips != null)
            {
                object pulled = cpips.Pull(fullhandle, propname);
                // A null pulled value is returned as is and does not fall through to reflection.
                if (pulled == null || !(pulled is NoSuchPullPropertyException))
                    return pulled;
            }
			PropertyInfo pi = ob.GetType().GetProperty(propname);
			if (pi == null)
				return null;
			if (! pi.CanRead)
				return null;
			// Only asynchronous environments that have handles bind to change notifications and
			// make collection values sensitive.
			if (! Synchronous && Anyhandles) // anyhandls "breaks" it
			{
				INotifyPropertyChanged npc = ob as INotifyPropertyChanged;
				if (npc != null)
				{
					new Propertybinder(npc, propname, fullhandle);
				}
			}
			object value = pi.GetValue(ob, null);
			// applycollectionsensitivity does nothing if non-collection or if handles are null
			var ie = value as System.Collections.IEnumerable;
			if (ie != null && !Synchronous && Anyhandles)
			{
				Extenders.Extension.ApplyCollectionSensitivity(ie, fullhandle);
			}
			return value;
		}

		[BuiltIn]
		public object FormDate (params object[] actuals)
		{
			// A first argument that is not an integer gives 0, which skips the lookup and yields
			// the current UTC time.
			int which = MyForm;	//this could be -1
			if (actuals.Length != 0)
			{
				string what = GetString(actuals[0]);
				if (!int.TryParse(what, out which))
					which = 0;
			}
			CTDataProviderBase Swho = Context as CTDataProviderBase;
			if (Swho != null && !IAmPrinting && which > 0)
			{
				DateTime dt = Cast.ToDate(Swho.GetValueOf(fullhandle, "image:" + which + "/1/$creationdate"));
				// Dates from 2000 or earlier are treated as missing, and the current UTC time is
				// returned instead.
				if (dt.Year > 2000)	//SOOO much depends on this
					return dt;	//a true DateTime from our perspective (much better than a UtcDate!)
			}
			return DateTime.UtcNow;
		}


        /// <summary>
        /// Records the latest outcome per URI, written by RequestWeb's completion and error
        /// callbacks. Every access locks the dictionary.
        /// </summary>
        public static Dictionary<Uri, AgedObject> errorholders = new Dictionary<Uri, AgedObject>();

        public static void RecordError(Uri u, object x)
        {
            lock (errorholders)
            {
                errorholders[u] = new AgedObject(x);
            }
        }
        /// <summary>
        /// Null if this Uri doesn't have an error that is the provided age or younger
        /// </summary>
        public static object CheckForError(Uri u, uint maxage)
        {
            AgedObject x = null;
            lock (errorholders)
            {
                if (!errorholders.TryGetValue(u, out x))
                    return null;
                // The entry is removed when DiscardAge reports it older than maxage.
                if (x.DiscardAge(maxage))
                    errorholders.Remove(u);
            }
            return x.o;
        }
        /// <summary>
        /// Support for {'RequestWeb',Uri,Options}.  Allowed options are:
        /// w  (write cache)  - only works on synchronous calls (ie. only works on slugs apis, not in Do files)
        /// c  (cache only, no net lookups)
        /// n  no cache use, get fresh
        /// 
        /// PostData - To post data pass in the following as additional actual params:
        ///     [1] An absolute URI string that to the SEARCHRESULTS page of the site you are trying to POST to
        ///     [2] The string data to be POSTed to the SEARCHRESULTS page (i.e. the foid information)
        /// </summary>
        /// <example>
        /// abba (order by {taglist/demos/@from:asstring} on {RequestWeb,{.tag},n})/serialnum
        /// </example>
        /// <param name="actuals"></param>
        /// <returns></returns>
        [BuiltIn]
        public object RequestWeb(params object[] actuals)
        {
            if (actuals.Length < 1)
                return new Exception("args");
            string path = GetString(actuals[0]);
            Uri u;
            // Only absolute addresses for which UriHelper.IsHttpUri returns true are accepted.
            if (!Uri.TryCreate(path, UriKind.Absolute, out u) || !UriHelper.IsHttpUri(u))
                return new Exception("arg1 must be an absolute web-based address");
            string postData = null;

            // A third argument switches to a synchronous POST; the options in the second argument
            // are then ignored.
            if (actuals.Length > 2) 
            {
                if (!Synchronous)
                {
                    return new Exception("Posting data requires synchronous call");
                }
                postData = GetString(actuals[2]);   
                if (postData == null)
                    return new Exception("The POST data cannot be null");
                WebManager webMngr = new WebManager ("do-script post");
                webMngr.Url = u.AbsoluteUri;
                webMngr.AppendData(postData);
                Exception popUpError = null;
                string result = webMngr.Fetch(true, ref popUpError);
                return (popUpError != null) ? popUpError : result;
            }

            // The fetch blocks the caller when the script is synchronous or is already off the
            // main thread; only main-thread asynchronous calls take the background path below.
            bool forcenetactivity = false; bool forcemyactivity = Synchronous || ! TrackedJob.IsInMainThread.Invoke(); 
            if (actuals.Length>1)
            {
                string opts = GetString(actuals[1]);
                // Options are checked in the order w, c, n, so "wc" acts as w, and "cn" acts as c.
                if (opts.Contains ('w')) {
                    if (!forcemyactivity)
                        return new Exception("Cannot do asynchronous call to RequestWeb without cache usage");
                    WebManager wwmg = new WebManager ("Accessing web location synchronously, end-to-end: "+u)
                    {
                        Url = u.ToString(),
                        CacheLevel = System.Net.Cache.RequestCacheLevel.NoCacheNoStore
                    };
                    Exception popUpError = null;
                    string result = wwmg.Fetch(true, ref popUpError);
                    if (popUpError != null)
                        return popUpError;
                    return result;
                }
                if (opts.Contains ('c'))
                {
                    WebManager csmg = new WebManager ("Accessing web cache: "+u)
                    {
                        Url = u.ToString(),
                        CacheLevel = System.Net.Cache.RequestCacheLevel.CacheOnly,
                        MaxAge = 1000000
                    };
                    Exception popUpError = null;
                    string result = csmg.Fetch(true, ref popUpError);
                    if (popUpError != null)
                        return popUpError;
                    return result;
                }
                if (opts.Contains ('n'))
                    forcenetactivity = true;
            }
            // Blocking fetch: with 'n' it reloads, otherwise a cached copy is accepted with a very
            // large MaxAge.
            if (forcemyactivity)
            {
                WebManager mmg = new WebManager ("Accessing web location: "+u)
                {
                    Url = u.ToString()
                };
                if (forcenetactivity)
                    mmg.CacheLevel = System.Net.Cache.RequestCacheLevel.Reload;
                else
                {
                    mmg.CacheLevel = System.Net.Cache.RequestCacheLevel.CacheIfAvailable;
                    mmg.MaxAge = 1000000;   // essentially infinity
                }
                Exception popUpError = null;
                string result = mmg.Fetch (true, ref popUpError);
                if (popUpError != null)
                    return popUpError;
                return result;
            }
            // A failure recorded for this URI within the window (60 with 'n', otherwise 300) is
            // returned without another request.
            uint err_maxage = 300;  // 5 minutes
            if (forcenetactivity) err_maxage = 60;  //  1 minute


            var failure = CheckForError(u, err_maxage);
            if (failure != null)
                return failure;
            RequestCacheLevel rl = RequestCacheLevel.Revalidate;
            if (forcenetactivity)
                rl = RequestCacheLevel.Reload;
            // The one-shot event carries this environment's handles, and both the completion and
            // the error callback fire it once the outcome is recorded.
            OneShotEvent ons = new OneShotEvent();
            ons.Add(Allhandles);
            Action<string> OnCompletion = (string val) =>
            {
                RecordError(u, val);    // it clears the error if it is not a string
                ons.Fire();
            };
            var nmg = new WebManager("Calling web server async: " + u)
            {
                Url = u.ToString(),
                CacheLevel = rl,
                MaxAge = (int)err_maxage,
                OnError = (System.Exception ex) =>
                {
                    RecordError(u, ex);
                    ons.Fire();
                }
            };
            nmg.Fetch (OnCompletion);
            // The caller gets null now, with DataNotReady set to show that the value is still
            // pending.
            this.DataNotReady = true;
            return null;
        }
        [BuiltIn]
        public object Error(params object[] actuals)
        {
            // No argument or a blank one gives an Exception with the message "Unspecified".
            if (actuals.Length == 0)
                return new Exception("Unspecified");
            string expli = GetString (actuals [0]);
			if (string.IsNullOrWhiteSpace(expli))
				expli = "Unspecified";
            return new Exception (expli);
        }
        [BuiltIn]
        public object Conceal(params object[] actuals)
        {
            if (actuals.Length == 0)
                return new ConcealClass();
            string expli = GetString (actuals [0]);
            return new ConcealClass (expli);
        }
        [BuiltIn]
        public object DisableInput(params object[] actuals)
        {
            if (actuals.Length == 0)
                return new DisableClass();
            string expli = GetString (actuals [0]);
            return new DisableClass (expli);
        }
        [BuiltIn]
        public object Default(params object[] actuals)
        {
            return new DefaultClass();
        }

        [BuiltIn]
        public object Volatile(params object[] actuals)
        {
            if (Synchronous)
                return new Exception("Unable to trigger a volatile response in synchronous scripts.");
            bool scramble = false; decimal how = default(decimal);
            if (actuals.Length != 0)
                scramble = GetString(actuals[0]) == "yes";
            if (actuals.Length > 1)
                how = GetDecimal(actuals[1]);

			// this is now useful, in that it returns the current time, so
			// they can tell when the thread is running
			string ts = DateTime.Now.ToString("HH:mm:ss.fff");
            // A delay below 1 without "yes" in the first argument only returns the time; e.g. 0.4
            // and "no" schedules nothing.
            if (how < Decimal.One)
            {
                if (!scramble)
                    return ts;
            }
            Action ready = Allhandles.Ready;
            if (ready == null)
            {
                // With no Ready action set, Changed is used, then FastChanged, and the choice is
                // stored in Ready for later calls.
                Action chg = Allhandles.Changed != null ? Allhandles.Changed : Allhandles.FastChanged;
                if (chg == null)
                    return new Exception("Unable to trigger a volatile response:  no change handler registered.");
                Allhandles.Ready = ready = chg;
            }
			// Scrambling marks the handles as Indeterminate before the delayed action runs.
			if (scramble)
            	Allhandles.Indeterminate = true;
			// The decimal delay is rounded with Convert.ToInt32, so 0.4 becomes 0 when "yes" was
			// given.
			TrackedJob.RunDelayed(ready, Convert.ToInt32(how));
			return ts;
		}

    }
}

/*
 * Interprets parsed DoScript without running it, and rewrites scripts so they carry a form and
 * page context. Walker walks statements over a set of State objects and follows only what
 * evaluates to a Constant. When an if test's outcome is unknown, it forks the state. Callers hook
 * in through Witheach, which sees statements, and Withfunc, which handles calls the walker does
 * not. GetSymbols plugs in a Withfunc that records the data paths a script reads. Contextualize
 * feeds parsed statements through ContextReviser, which rebuilds only changed nodes, inlines Cell
 * calls through a CellDict, and re-emits the script behind a marker prolog so it is not revised
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CT;

namespace DoScript
{
	/// <summary>
	/// Keeps walk state across calls: wstate and constlabel steer jumps, retval holds the last
	/// Return value, and Userfunctions and activefuncs persist. Nested function bodies walked
	/// through WalkString therefore share all of these with their caller.
	/// </summary>
	public class Walker 
	{
		private void DoNothing(DoStatement d) {}
		/// <summary>
		/// Invoked on each expression WalkSimple evaluates and on each non-value statement Walk
		/// visits, even ones skipped by a jump. Setting it to null makes both methods do nothing.
		/// </summary>
		public Action<DoStatement> Witheach = null;
		/// <summary>
		/// Fallback for calls that are neither user functions nor Return. It receives the current
		/// state, the single-part function name and the already evaluated arguments, and its result
		/// becomes the call's value.
		/// </summary>
		public Func<State,string,List<object>,object> Withfunc = null;

		/// <summary>
		/// normal runs statements. skipping follows a jump until a matching or default label, which
		/// gives jumpmatched, and a break while jumpmatched gives breaking. Skipping and breaking
		/// drop sibling statements until the enclosing compound, if, while or foreach finishes and
		/// resets to normal.
		/// </summary>
		public enum walkstate { normal, skipping, jumpmatched, breaking }
		private walkstate wstate = walkstate.normal;
		/// <summary>
		/// Label text chosen by the last jump whose target evaluated to a single constant in every
		/// state.
		/// </summary>
		private string constlabel = null;
		public Dictionary<string, string> Userfunctions = new Dictionary<string, string>();
		/// <summary>
		/// Set only by Return; WalkString hands back whatever it holds when the walk ends.
		/// </summary>
		private object retval = null;
		/// <summary>
		/// Names of user functions whose bodies are being walked, used to stop recursion.
		/// </summary>
		private HashSet<string> activefuncs = new HashSet<string>();

		public Walker()
		{
			Witheach = DoNothing;
		}
		/// <summary>
		/// Placed in a state's "this" entry by GetSymbols, so GetV-style calls can tell a
		/// context-typed root from a plain path root.
		/// </summary>
		public class CTDataProviderSim
		{
			Constant DD40 = null;
			public CTDataProviderSim(ITran ty)
			{
				if (ty != null)
					DD40 = new Constant(ty.ToString());
			}

			/// <summary>
			/// The Constant "$$40" maps to a Constant holding the context type's ToString() when a
			/// type was given. Everything else, including "$$40" without a type, goes through
			/// Policy.Cast.ToString.
			/// </summary>
			public object GetValueOf(object sym)
			{
				if (sym == null)
					return null;
				var c = sym as Constant;
				if (c!=null && c.value=="$$40")
				{
					if (DD40 != null)
						return DD40;
				}
				return Policy.Cast.ToString(sym);
			}
		}

		/// <summary>
		/// Copy-on-write variable store: a clone shares its parent's dictionary until either side
		/// writes a changed value, and then the writer takes a private copy. Setting a variable to
		/// null removes it, so unset and null-valued names both read as null.
		/// </summary>
		public class State
		{
			Dictionary<string, object> refer;
			/// <summary>
			/// Cap on clone generations. At or past it, Clone returns the same instance and writes
			/// no longer copy, so a shared dictionary is then changed in place for every holder.
			/// </summary>
			public const int maxgen = 10;
			/// <summary>
			/// Each clone raises its source's generation and takes the new value. For example,
			/// cloning a fresh state twice leaves the source at 2 and the clones at 1 and 2.
			/// </summary>
			public int generation { get; private set; }
			private object _Get(string s)
			{
				object o;
				if (!refer.TryGetValue(s, out o))
					return null;
				return o;
			}
			
			public object this[string s]
			{
				get
				{
					return _Get(s);
				}
				set
				{
					// Writes that change nothing return early, so they never trigger a copy.
					var prior = _Get(s);
					if (Object.Equals(prior,value))
						return ;
					// The copy drops the "+" flag only in the new dictionary; the other holder
					// still sees it and copies on its own next write.
					if (shared && generation<maxgen)
					{
						refer = new Dictionary<string, object>(refer);
						shared = false;
					}
					if (value == null)
						refer.Remove(s);
					else
						refer[s] = value;
				}
			}
			
			/// <summary>
			/// The flag lives as a "+" entry inside the dictionary itself, so every state sharing
			/// that dictionary sees it.
			/// </summary>
			public bool shared
			{
				get { return refer.ContainsKey("+"); }
				private set
				{
					if (value)
						refer["+"] = true;
					else
						refer.Remove("+");
				}
			}

			/// <summary>
			/// Marks a state that has run Return, after which WalkSimple yields null for it. It is
			/// stored as a "." entry, so it also goes through copy-on-write.
			/// </summary>
			public bool terminal
			{
				get { return this["."] != null; }
				set 
				{ 
					if (value)
						this["."] = true;
					else
						this["."] = null;
				}
			}


			public State()
			{
				refer = new Dictionary<string, object>();
				generation = 0;
			}

			/// <summary>
			/// Shares the source's dictionary rather than copying it and flags it shared, which is
			/// why later writes on either state copy first.
			/// </summary>
			public State(State from)
			{
				refer = from.refer;
				shared = true;
				from.generation++;
				generation = from.generation;
			}

			public State Clone()
			{
				if (generation<maxgen)
					return new State(this);
				return this;
			}

			/// <summary>
			/// Two states are equal when they hold the same dictionary object, so a HashSet keeps
			/// only one of several states still sharing storage.
			/// </summary>
			public override bool Equals(object obj)
			{
				State s = obj as State;
				if (s == null)
					return false;
				if (s == this)
					return true;
				return s.refer == refer;
			}

			/// <summary>
			/// A constant hash puts every state in one bucket, leaving HashSet membership to Equals
			/// alone.
			/// </summary>
			public override int GetHashCode()
			{
				return 0;
			}
		}

		/// <summary>
		/// Parses and walks a script over the given states; null or empty states start from one
		/// fresh State. The set passed in may grow, since if statements add forked states to it.
		/// Returns null when parsing fails or yields nothing, otherwise the retval field.
		/// </summary>
		public object WalkString(string doscript,HashSet<State> states)
		{
			Compiler c = new Compiler();
			c.Src = doscript;
			if (!c.Parse())
				return null;
			var list = c.Parsed;
			if (list == null || !list.Any())
				return null;
			if (states == null || !states.Any())
				states = new HashSet<State>(new State[]{ new State() });

			foreach (var d in list)
				Walk(d,states);
			return retval;
		}

		/// <summary>
		/// Evaluates one value expression in one state. It returns a Constant when the value is
		/// known, another object from Withfunc or from a partial append, or null when unknown.
		/// </summary>
		public object WalkSimple(ValueExpr d,State s)
		{
			if (d == null)
				return null;
			if (Witheach == null)
				return null;
			Witheach(d);
			if (s == null)
				return null;
			// After Return, the rest of the script contributes nothing in this state.
			if (s.terminal)
				return null;
			if (d is Constant)
				return d;
			{
				var a = d as AssignStatement;
				if (a != null)
				{
					NameToken lhs = a.lhs;
					// Only a single-part name without arguments is stored. Other targets still
					// have their right side walked for its effects.
					bool plain = (lhs.funcargs == null || !lhs.funcargs.Any()) && lhs.parts != null && lhs.parts.Length == 1;
					string ss = plain ? lhs.parts[0] : null;
					object val = WalkSimple(a.rhs,s);
					if (plain)
					{
						s[ss] = val;
					}
					return val;
				}
			}
			{
				var a = d as AppendStatement;
				if (a != null)
				{
					// { } hold back until all the items are known
					string str = string.Empty;
					bool all = true;
					foreach (var ts in a.tocombine)
					{
						var o = WalkSimple(ts,s);
						if (o==null)
						{
							all = false;
							continue;
						}
						var c = o as Constant;
						if (c!=null)
							str += (c.value ?? String.Empty);
						else
						{
							str += o.ToString();
							all = false;
						}
					}
					// Only an all-constant join yields a Constant. With any unknown part the
					// result is a plain string that leaves out the null parts: "a" plus an unknown
					// gives "a", which if tests treat as unknown.
					if (all)
						return new Constant(str);
					return str;
				}
			}
			{
				// An SGML block both defines a user function under its name and binds that name to
				// the block's constant.
				var sgml = d as SgmlBlock;
				if (sgml != null)
				{
					string contents = sgml.contents;
					Userfunctions[sgml.name] = contents;
					Constant sym = sgml.GetConstant();
					s[sgml.name] = sym;
					return sym;
				}
			}
			{
				var n = d as NameToken;
				if (n != null)
				{
					//recognize special function calls
					if (n.funcargs != null)
					{
						// Arguments are evaluated first in every case, so their side effects
						// happen even when the call itself stays unknown.
						var args = n.funcargs.Select(arg=>WalkSimple(arg,s)).ToList();
						if (n.parts != null && n.parts.Length == 1)
						{
							string funcname = n.parts[0];

							string body;
							if (Userfunctions.TryGetValue(funcname,out body))
							{
								// A call to a function already being walked gives an unknown value.
								if (!activefuncs.Add(funcname))
									return null;
								// Arguments are bound as arg1, arg2 and so on in the caller's own
								// state, so they stay visible after the call.
								for (int iarg = 0; iarg < args.Count; iarg++)
								{
									string argname = "arg"+(iarg+1);
									s[argname] = args[iarg];
								}
								// The body runs in the caller's state, not a copy, and WalkString
								// re-parses it on every call.
								var states = new HashSet<State>(new State[]{s});
								var retval = WalkString(body,states);
								// Clears the terminal flag a Return in the body set, so the caller
								// keeps walking after the call.
								s.terminal = false;
								activefuncs.Remove(funcname);
								return retval;
							}

							// Return records its first argument, or null, as the walker result and
							// as "newvalue", then stops the state.
							if (funcname == "Return")
							{
								retval = args.FirstOrDefault();
								s["newvalue"] = retval;
								s.terminal = true;
								return retval;
							}

							if (Withfunc != null)
							{
								return Withfunc(s,funcname,args);
							}
						}
						return null;
					}

					// A bare single-part name is a literal if the token says it is constant,
					// otherwise a variable read. Dotted names are unknown.
					if (n.parts != null && n.parts.Length == 1)
					{
						if (n.IsConstant)
						{
							return n.GetConstant();
						}
						return s[n.parts[0]];
					}
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks one statement over every state in the set, honouring wstate. Value expressions go
		/// to WalkSimple; control statements are handled here.
		/// </summary>
		public void Walk(DoStatement d,HashSet<State> states)
		{
			if (d == null)
				return;
			if (d is ValueExpr)
			{
				var o = d as ValueExpr;
				if (states == null)
					return;
				if (wstate == walkstate.skipping)
					return;
				if (wstate == walkstate.breaking)
					return;
				foreach (var state in states)
					WalkSimple(o,state);
				return;
			}
			if (Witheach == null)
				return;
			Witheach(d);
			if (states == null)
				return;
			{
				var label = d as LabelStatement;
				if (label != null)
				{
					// Labels are inspected only while skipping; a default label or one matching
					// the jump's constant ends the skip.
					if (wstate == walkstate.skipping 
						&& (label.IsDefault() || label.tomatch == constlabel))
						wstate = walkstate.jumpmatched;
				}
				else
				{
					if (wstate == walkstate.skipping)
						return;
					if (wstate == walkstate.breaking)
						return;
					{
						if (d is JumpStatement)
						{
							var j = d as JumpStatement;
							{
								// A jump is followed only when its target is a Constant in every
								// state and all states agree. Targets "a","a" jump to a, while
								// "a","b" or one unknown leave the flow unchanged.
								var all = states.Select(s=>WalkSimple(j.tolabel,s)).ToList();
								if (!all.All(c=>c is Constant))
									return;
								var all2 = all.Select(c=>c as Constant).Select(c=>c.value).Distinct().ToList();
								if (all2.Count!=1)
									return;
								constlabel = all2.First();
								wstate = walkstate.skipping;
							}
						}
						else if (d is BreakStatement)
						{
							// A break outside jumpmatched is ignored.
							if (wstate == walkstate.jumpmatched)
								wstate = walkstate.breaking;
						}
						else
						{
							var ifsay = d as IfStatement;
							if (ifsay != null)
							{
								var next = new HashSet<State>();
								foreach (var state in states)
								{
									var valtest = WalkSimple(ifsay.test,state);
									var sing = new HashSet<State>();
									sing.Add(state);
									// A known test walks one branch in this state; sing collects
									// any states that branch forks off.
									if (valtest is Constant)
									{
										if (((Constant)valtest).value == "yes")
											Walk(ifsay.truecase,sing);
										else
											Walk(ifsay.falsecase,sing);

										next.UnionWith(sing);
									}
									else if (state.generation<10)
									{
										// An unknown test forks. The clone is taken before the
										// true branch writes, so it keeps the pre-branch values
										// for the false branch.
										var clone = state.Clone();

										Walk(ifsay.truecase,sing);
										next.UnionWith(sing);
										sing.Clear();
										sing.Add(clone);
										Walk(ifsay.falsecase,sing);
										next.UnionWith(sing);
									}
									else
									{
										// Past the generation cap, both branches run in turn on
										// the same state, merging their effects instead of
										// forking.
										Walk(ifsay.truecase,sing);
										Walk(ifsay.falsecase,sing);
									}
								}
								// Forked states join the caller's set, so statements after the if
								// run in them too.
								states.UnionWith(next);
								wstate = walkstate.normal;
							}
							else if (d is WhileStatement)
							{
								// Loops are not iterated: the test and the body are walked once
								// per state.
								var w = d as WhileStatement;
								foreach (var state in states)
									WalkSimple(w.test,state);
								Walk(w.loop,states);
								wstate = walkstate.normal;
							}
							else if (d is ForeachStatement)
							{
								var fe = d as ForeachStatement;
								foreach (var state in states)
									WalkSimple(fe.group,state);
								Walk(fe.loop,states);
								wstate = walkstate.normal;
							}
							else if (d is CompoundStatement)
							{
								var c = d as CompoundStatement;
								if (c.list != null)
									foreach (var dd in c.list)
										Walk(dd,states);
								wstate = walkstate.normal;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Normalizes a call result to a sequence of paths. Null or blank gives none, a string
		/// sequence passes through, and anything else becomes one string.
		/// </summary>
		private static IEnumerable<string> NWay(object o)
		{
			if (o==null)
				return new string[0];
			if (o is IEnumerable<string>)
				return o as IEnumerable<string>;
			string s = Policy.Cast.ToString(o);
			if (string.IsNullOrWhiteSpace(s))
				return new string[0];
			return new string[]{s};
		}

		/// <summary>
		/// Returns the distinct data paths src reads, collected as a side effect while the walker
		/// evaluates calls through the Withfunc below. contextType, if given, seeds "this" so paths
		/// can resolve against it.
		/// </summary>
		public static List<string> GetSymbols(string src,ILookupTran lookup,ITran contextType = null)
		{
			Walker walker = new Walker();
			HashSet<string> result = new HashSet<string>();
			walker.Withfunc = delegate(State state,string name,List<object> args)
			{
				if (args.Count<1)
					return null;
				// When InputBinding is set to anything but "yes", every call is left unknown; an
				// unset InputBinding counts as yes.
				var loading = state["InputBinding"];
				if (loading != null && loading.ToString() != "yes")
					return null;
				var firstarg = args[0];
				// Every function here, Equal and Not included, gives null when its first argument
				// converts to an empty or blank string.
				string syms = Policy.Cast.ToString(firstarg);
				if (string.IsNullOrWhiteSpace(syms))
					return null;
				// The root comes from the state's "this" or from a second argument. A
				// CTDataProviderSim returns the resolved symbol itself, a list of roots yields one
				// combined path per root, and anything else is combined as a single root string.
				if (name == "GetV" || name == "GetT" || name == "GetValueOf" || name == "GetTotalOf")
				{
					//treat "self" as 'this' and not 'state'
					var self = state["this"];
					if (args.Count > 1)
						self = args[1];
					var dp = self as CTDataProviderSim;
					if (dp != null)
					{
						firstarg = dp.GetValueOf(firstarg);
						syms = Policy.Cast.ToString(firstarg);	//resolve "$$40" type spec
						result.Add(syms);
						return firstarg;
					}
					if (self is List<string>)
					{
						var lecomp = new List<string>();
						foreach (var s in (self as List<string>))
						{
							string comb = Paths.Combine(s,syms);
							result.Add(comb);
							lecomp.Add(comb);
						}
						return lecomp;
					}
					string root = Policy.Cast.ToString(self);
					syms = Paths.Combine(root,syms);
					result.Add(syms);
					return syms;
				}
				else if (name == "TagUnion")
				{
					if (args.Count<1)
						return null;
					// Flattens every argument into one list of paths.
					return args.SelectMany(t=>NWay(t)).ToList();
				}
				else if (name == "WithList")
				{
					// The third argument is itself a script, and its own symbols are combined with
					// each subject. Subjects a and b with sub-symbol x add Combine(a,x) and
					// Combine(b,x); the call itself stays unknown.
					if (args.Count>=3)
					{
						var wlsubj = NWay(firstarg);
						var path = Policy.Cast.ToString(args[2]);
						if (wlsubj.Any() && !String.IsNullOrEmpty(path))
						{
							var subsym = GetSymbols(path,lookup,null);
							if (subsym != null && subsym.Any())
							{
								var gre = wlsubj.SelectMany(j=>subsym.Select(k=>Paths.Combine(j,k))).ToList();
								foreach (var well in gre)
								{
									result.Add(well);
								}
							}
						}
					}
					return null;
				}
				else if (name == "First")
				{
					// Appends a position 0 predicate to each path. One path comes back as a
					// string, several as a list, none as null.
					var thecomb = NWay(firstarg).Select(j=>Paths.Combine(j,"[position()='0']")).ToList();
					if (thecomb.Count == 0)
						return null;
					if (thecomb.Count == 1)
						return thecomb.First();
					return thecomb;
				}
				else if (name == "Distinct")
				{
					return firstarg;
				}
				else if (name == "Equal")
				{
					// Compares the text of two Constants to give "yes" or "no"; any non-constant
					// argument makes the result unknown.
					if (args.Count != 2)
						return null;
					var constants = args.OfType<Constant>().ToList();
					if (constants.Count == 2)
						return new Constant(string.Equals(constants[0].value,constants[1].value) ? "yes" : "no");
					return null;
				}
				else if (name == "Not")
				{
					if (args.Count != 1)
						return null;
					var gt = firstarg as Constant;
					if (gt == null)
						return null;
					// Anything other than "yes" negates to "yes".
					if (gt.value == "yes")
						return new Constant("no");
					return new Constant("yes");
				}
				else if (name == "Skip")
				{
					if (args.Count>=3)
					{
						// Only a third argument of "1" is handled, turning the call into a
						// position predicate built from the second argument.
						var ot = Policy.Cast.ToString(args[2]);
						if (string.Equals(ot,"1"))
						{
							var selec = "[position()='" + args[1]  + "']";
							var gt = NWay(firstarg).Select(j=>Paths.Combine(j,selec)).ToList();
							if (gt.Count == 0)
								return null;
							if (gt.Count == 1)
								return gt.First();
							return gt;
						}
					}
					return null;
				}
				else if (name == "GetDict" && args.Count>1 && lookup != null)
				{
					string dlc = Policy.Cast.ToString(args[1]);
					if (dlc == null)
						return null;

					// Resolved by a named in-process call that takes the symbol, the second
					// argument and the lookup.
					return Repository.InProcess.Call<string,string,ILookupTran,string>("GetDict",syms,dlc,lookup);
				}
				else if (name == "Evaluate" && lookup != null)
				{
					// A non-empty second argument becomes a path prefix followed by a slash. The
					// first character of the third argument replaces the default space delimiter.
					string prefix = string.Empty;
					char delim = ' ';
					if (args.Count>1)
					{
						var a = Policy.Cast.ToString(args[1]);
						if (!String.IsNullOrEmpty(a))
							prefix = a + "/";
					}
					if (args.Count>2)
					{
						var a = Policy.Cast.ToString(args[2]);
						if (!String.IsNullOrEmpty(a))
							delim = a[0];
					}
					// Names returned by the ScanFormula call are recorded with the prefix, while
					// the call's own value stays unknown.
					var list = Repository.InProcess.Call<string,char,ILookupTran,List<string>>("ScanFormula",syms,delim,lookup);
					if (list != null)
					{
						foreach (var str in list.Select(j=>prefix + j))
						{
							result.Add(str);
						}
					}
					return null;
				}
				return null;
			};

			HashSet<State> st = null;
			// Without a context type, WalkString starts from a single empty state.
			if (contextType != null)
			{
				var fc = new Walker.State();
				fc["this"] = new CTDataProviderSim(contextType);
				st = new HashSet<State>(new State[]{fc});
			}

			walker.WalkString(src,st);
			return result.ToList();
		}

		/// <summary>
		/// Rebuilds a statement tree so data references carry this form, page and ordinal. Process
		/// returns the input object when nothing below it changed and a new node otherwise, so each
		/// parent can tell whether to rebuild. revised records that some rewrite happened, and
		/// prolog gathers the text placed before the regenerated script.
		/// </summary>
		public class ContextReviser
		{
			public int form;
			public int PageNumber;
			public string ordinal;

			public StringBuilder prolog = new StringBuilder();


			public const string markersymbol = "script_contextualized";
			/// <summary>
			/// Starts every prolog. Contextualize and CellDict.Register recognize revised code by
			/// finding this text, CRLF included, in a script.
			/// </summary>
			public const string marker = "script_contextualized=1\r\n";
			public bool revised = false;
			public bool alreadymarked = false;

			public CellDict CellDict = null;

			public ContextReviser(int f,int p,string o)
			{
				form = f;
				PageNumber = p;
				ordinal = o;
				prolog.Append(marker);
			}

			/// <summary>
			/// Ensures the thisForm setup line enters the prolog once, however often thisFormClass
			/// appears.
			/// </summary>
			bool fclass = false;
			private void AddFormClassSetup()
			{
				if (fclass)
					return;
				fclass = revised = true;
				prolog.AppendLine("thisForm=" + form + " GetFormClass()");
			}

			/// <summary>
			/// Once a marker assignment has been seen, every later statement is returned untouched.
			/// </summary>
			public DoStatement Process(DoStatement statement)
			{
				if (alreadymarked)
					return statement;
				if (statement == null)
					return null;
				{
					var nt = statement as NameToken;
					if (nt != null)
					{
						if (nt.funcargs == null)
						{
							if (nt.parts[0] == "thisFormClass")
								AddFormClassSetup();
							return statement;
						}
						if (nt.parts.Length == 1)
						{
							string s0 = nt.parts[0];
							if (s0 == "GetV" || s0 == "GetValueOf" || s0 == "GetUnBoundValueOf")
							{
								var a0 = nt.funcargs.FirstOrDefault();
								if (a0 != null && a0.IsConstant)
								{
									var str = a0.GetConstant()?.value;
									if (str != null)
									{
										// "forms:" is tried before "g:". Everything after the
										// found prefix is replaced and the text before it is kept.
										foreach (var pre in new string[]{"forms:","g:"})
										{
											int iFO = str.IndexOf(pre);
											if (iFO>=0)
											{
												var rest = str.Substring(iFO+pre.Length).Trim();
												if (pre == "g:" && !str.Contains("datestring:"))
												{
                                                    // A "g:" reference is rewritten only when the rest
                                                    // is all digits: "g:12" becomes "g:" plus
                                                    // FormPageOrd(null, form, page, "g12"). Other text
                                                    // is left for the generic argument pass.
                                                    if(!rest.All(c => Char.IsDigit(c))) continue;
												
													revised = true;
													str = str.Substring(0,iFO+pre.Length) + new FormPageOrd(null,form,PageNumber,"g"+rest);
													var newargs = new List<ValueExpr>();
													newargs.Add(new Constant(str));
													newargs.AddRange(nt.funcargs.Skip(1).Select(fitem=>Process(fitem)).OfType<ValueExpr>());
													return new NameToken(s0){funcargs=newargs};
												}
												else
												{
													// forms: explicit
													var componnent = new FormPageOrd(rest,form,PageNumber,ordinal);
													if (componnent.ToString()==rest)
														continue;
													revised = true;
													str = str.Substring(0,iFO+pre.Length) + componnent;
													var newargs = new List<ValueExpr>();
													newargs.Add(new Constant(str));
													newargs.AddRange(nt.funcargs.Skip(1).Select(fitem=>Process(fitem)).OfType<ValueExpr>());
													return new NameToken(s0){funcargs=newargs};
												}
											}
										}
									}
								}
							}
							else if (s0 == "Cell")
							{	
								var a0 = nt.funcargs.FirstOrDefault();
								if (a0 != null && a0.IsConstant)
								{
									var str = a0.GetConstant()?.value;
									var fpo = new FormPageOrd(str,form,PageNumber,ordinal);
									var so = fpo.ToString();
									// Cells on another form or page, or any cell when no CellDict
									// is set, keep a Cell call whose only argument is the
									// normalized text. Cells on this form and page are inlined
									// through the CellDict and called by the returned name with no
									// arguments.
									if (CellDict == null || fpo.f!=form || fpo.p != PageNumber)
									{
										if (so != str)
										{
											// update Cell args
											revised = true;
											var cellCall = new NameToken("Cell");
											cellCall.funcargs = new ValueExpr[]{new Constant(so)}.ToList();
											return cellCall;
										}
										return statement;
									}
									revised = true;
									return new NameToken(CellDict.Register(fpo.ord)){funcargs = new List<ValueExpr>()};
								}
							}
							else if (s0 == "FormDate")
							{
                                // Only a bare FormDate() gets this form's id as its argument.
                                if (nt.funcargs.Any()) return statement;
                                revised = true;
								
								Func<int, DoStatement> getFunction =
									formId =>
									{
										var newArgs = new List<ValueExpr>();

										newArgs.Add(new Constant(formId.ToString()));

										return new NameToken(s0) { funcargs = newArgs };
									};

								return getFunction(form);
							}
						}

						// All other calls, and the cases above that matched nothing, recurse into
						// their arguments and rebuild only if one changed.
						if (!nt.funcargs.Any())
							return statement;

						var funcargs = nt.funcargs.Select(fitem=>Process(fitem)).OfType<ValueExpr>().ToList();

						if (!funcargs.SequenceEqual(nt.funcargs))
						{
							return new NameToken(String.Empty)
							{
								parts = nt.parts.ToArray(),
								funcargs = funcargs
							};
						}
						return statement;
					}
				}
				{
					var a = statement as AssignStatement;
					if (a != null)
					{
						var nt = a.lhs;
						if (nt.funcargs==null && nt.parts.Length==1)
						{
							var p0 = nt.parts[0];
							// A literal script_contextualized=1 assignment marks the script as
							// already revised and halts further rewriting.
							if (p0 == markersymbol)
							{
								if (a.rhs.IsConstant && a.rhs.GetConstant().value=="1")
								{
									alreadymarked = true;
									return statement;
								}
							}
						}
						var val = Process(a.rhs) as ValueExpr;
						if (val != a.rhs)
							return new AssignStatement(a.lhs){rhs = val};
						return statement;
					}
				}
				{
					var a = statement as JumpStatement;
					if (a != null)
					{
						var val = Process(a.tolabel) as ValueExpr;
						if (val != a.tolabel)
							return new JumpStatement(){tolabel=val};
						return statement;
					}
				}
				{
					var a = statement as AppendStatement;
					if (a != null)
					{
						var vals = a.tocombine.Select(tc=>Process(tc) as ValueExpr).ToList();
						if (vals.SequenceEqual(a.tocombine))
							return statement;
						return new AppendStatement(){tocombine=vals};
					}
				}
				{
					var ifsay = statement as IfStatement;
					if (ifsay != null)
					{
						var rt = Process(ifsay.test) as ValueExpr;
						var rt1 = Process(ifsay.truecase) as ActionStatement;
						var rt2 = Process(ifsay.falsecase) as ActionStatement;

						// Null branches stay null, because Process returns null for null.
						if (rt != ifsay.test || rt1 != ifsay.truecase || rt2 != ifsay.falsecase)
						{
							return new IfStatement{test = rt,falsecase=rt2,truecase=rt1};
						}
						return statement;
					}
				}
				{
					var ifsay = statement as WhileStatement;
					if (ifsay != null)
					{
						var rt = Process(ifsay.test) as ValueExpr;
						var rt1 = Process(ifsay.loop) as ActionStatement;

						if (rt != ifsay.test || rt1 != ifsay.loop)
						{
							return new WhileStatement{loop = rt1,test = rt};
						}
						return statement;
					}
				}
				{
					var fse = statement as ForeachStatement;
					if (fse != null)
					{
						var rt1 = Process(fse.group) as ValueExpr;
						var rt = Process(fse.loop) as ActionStatement;
						if (rt1 != fse.group || rt != fse.loop)
						{
							return new ForeachStatement{loopvar = fse.loopvar,group=rt1,loop=rt};
						}
						return statement;
					}
				}
				{
					var comp = statement as CompoundStatement;
					if (comp != null)
					{
						var newlist = comp.list.Select(k=>Process(k)).ToList();
						if (!newlist.SequenceEqual(comp.list))
							return new CompoundStatement{list=newlist};
						return statement;
					}
				}
				return statement;
			}
		}
		/// <summary>
		/// Maps cell ordinals to cell script text for inlining. Register fills it, revising each
		/// cell's script with this same dictionary so nested cells land here too. Emit writes each
		/// entry as an env="n" element named cellcall_ plus the ordinal, the name Register returns
		/// to the call site.
		/// </summary>
		public class CellDict : Dictionary<string,string>
		{
			int form;
			int pg;
			/// <summary>
			/// Supplies a cell's script by ordinal. The default throws, so Register needs it
			/// replaced first.
			/// </summary>
			public Func<string,string> LookupBuddy = delegate(string ordinary)
			{
				throw new Exception("No definition for cell script lookup");
			};

			public CellDict(int f,int p)
			{
				form = f;
				pg = p;
			}

			public string Emit()
			{
                var sb = new StringBuilder();

                foreach (KeyValuePair<string, string> pair in this)
                {
                    var elementName = "cellcall_" + pair.Key;

                    sb.AppendLine("<" + elementName + " env=\"n\" >");
                    sb.AppendLine(pair.Value);
                    sb.AppendLine("</" + elementName + ">");
                    sb.AppendLine();
                }
				return sb.ToString();
			}

			/// <summary>
			/// Each ordinal is fetched once. Code that already carries the marker, or that fails to
			/// parse, is stored exactly as fetched.
			/// </summary>
			public string Register(string ord)
			{
				if (!ContainsKey(ord))
				{
					var cellcode = LookupBuddy(ord) ?? String.Empty;
					
					if (!cellcode.Contains(ContextReviser.marker))
					{

						this[ord] = null;
						// THIS representation of circular cell references will break for the case: A calls B, which calls C, which calls B 
						// The problem is this "null" isn't getting valued till we have scanned the whole cell reference, at which point it smashes

						var c = new Compiler();
						c.Src = cellcode;
						if (c.Parse())
						{
							// The nested reviser keeps this form and page but takes the cell's
							// ordinal as its own context.
							var redo = new ContextReviser(form,pg,ord);
							redo.CellDict = this;
							List<DoStatement> statements;
							try
							{
								statements = c.Parsed.Select(old=>redo.Process(old)).ToList();
							}
							catch  (Exception x)
							{
								// Circularity errors add this cell as a step in their call chain
								// on the way out.
								var y = x as CommonExtensions.CircularityException;
								if (y!=null)
									y.AddCall("Cell(" + ord + ")");
								throw;
							}
							// Only revised code is rebuilt, as its prolog plus regenerated
							// statements. Cell bodies are emitted only by Contextualize, since
							// every nested reviser shares this dictionary.
							if (!redo.alreadymarked && redo.revised)
							{
								foreach (var d in statements)
									redo.prolog.AppendLine(d.DoLingo());

								cellcode = redo.prolog.ToString();
							}
						}
					}
					this[ord] = cellcode;
				}
				// A null entry here means this ordinal is still being revised further up the call
				// stack.
				if (this[ord] == null)
					throw new CommonExtensions.CircularityException("Cell(" + ord + ")");
				return "cellcall_" + ord;
			}
		}
		
		/// <summary>
		/// Returns the script unchanged when it is empty, already marked or unparsable, and a
		/// lookup turns on cell inlining. A revised result is ordered as marker, any thisForm line,
		/// cell blocks, then regenerated statements.
		/// </summary>
		public static string Contextualize(string script,int form,int pg,string ordinal,Func<string,string> lookup = null)
		{
			if (String.IsNullOrEmpty(script))
				return script;
			if (script.Contains(ContextReviser.marker))
				return script;
			var compiler = new Compiler();
			compiler.Src = script;
			if (!compiler.Parse())
				return script;

			var crevise = new ContextReviser(form,pg,ordinal);
			if (lookup != null)
				crevise.CellDict = new CellDict(form,pg){LookupBuddy = lookup};

            try
            {
                var statements = compiler.Parsed.Select(old => crevise.Process(old)).ToList();
                if (crevise.alreadymarked)
                    return script;

                // An unrevised script still gets the marker, so later calls skip it.
                if (!crevise.revised)
                    return ContextReviser.marker + script;

            
                if (crevise.CellDict != null)
                    crevise.prolog.Append(crevise.CellDict.Emit());

                foreach (var d in statements)
                    crevise.prolog.AppendLine(d.DoLingo());

                return crevise.prolog.ToString();
            }
            catch (Exception ex)
            {
                // Any failure, circular cells included, yields a marked error text rather than an
                // exception.
                return ContextReviser.marker + "ERROR: " + ex.Message;
            }
		}
	}
}

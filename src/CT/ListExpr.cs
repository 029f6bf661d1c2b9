using System;
using System.Collections.Generic;
using System.Linq;
using CTData;
using BriveRex;
using CommonExtensions;
using System.Collections;

namespace CT
{
	/// <summary>
	/// Expression tree node. Unary nodes read their input from left; binary nodes (Union, Exclude,
	/// Intersect, Permute) combine left and right. args holds the per-type operand: FilterArgs,
	/// SortArgs, LoadArgs, SubsetArgs, SymbolInfo, Tran or an object list.
	/// </summary>
	public class ListExpr:IListExpr
	{

		// these are simple versions of Op objects used to make evaluations on lists in a simple environment (no DB etc.)
		// they may be useful in factoring out DBizeness.
		public abstract class SimpleArgs
		{
            public virtual string Ideal
            {
                get
                {
                    return string.Empty;
                }
            }
            public virtual bool NonLinear
            {
                get
                {
                    return false;
                }
            }
		};
        public abstract class InternalArgs : SimpleArgs, ICloneable
        {
            public SymbolInfo symb = null;
            public Resolver resolver = null; //to notify of data usage
            public IHandle notif;

            public abstract InternalArgs InternalClone();
            public object Clone()
            {
                return InternalClone();
            }
        }
		public class FilterArgs: InternalArgs
		{
            private string _cmp = null; // =,!=,<,>,<>,><,<=,>=,!,| (not case sensitive)
            public string compare
            {
                get { return _cmp; }
                set
                {
                    _cmp = value;
                    // Aliases are rewritten so that Ideal and SatisfiedWithValue only need to
                    // handle the canonical "<>" and "><" forms.
                    if (_cmp == "!=") //weird assignment
                        _cmp = "<>";
                    else if (_cmp == "!!")
                        _cmp = "><";
                }
            }
            private bool _ign = false;
            public bool ignorecase
            {
                get { return _ign; }
                set
                {
                    _ign = value;
                    // Once ignorecase is on, the stored comparand is normalized in place. This
                    // happens in whichever order the two properties are set, so the comparand and
                    // the cloned data value are normalized the same way.
                    if (_ign && cwith != null)
                        cwith.normalize();
                }
            }
            private Op cwith = null;
            public Op comparewith
            {
                get { return cwith; }
                set
                {
                    cwith = value;
                    if (_ign && cwith != null)
                        cwith.normalize();
                }
            }
            public FilterArgs(SymbolInfo si, string c, bool b, Op o)
            {
                symb = si;
                compare = c;
                ignorecase = b;
                comparewith = o;
            }
            public override bool NonLinear
            {
                get
                {
                    // Only a case-sensitive equality on an editable symbol is linear. Anything
                    // else must be evaluated against live objects.
                    return ignorecase || (_cmp != "=") || symb==null || !symb.CanEdit; //but machine processing will prefer to let the runtime database search most of the time.
                }
            }
            public override string Ideal
            {
                get
                {
                    string r = "[" + symb + "=";
                    // Each compare operator is encoded as one letter, lowercase when ignorecase is
                    // on. Plain "=" with ignorecase becomes "i", and every other operator falls
                    // through to the disjunction code.
                    if (_cmp != "=" || ignorecase)
                    {
                        if (_cmp == "=") r += "i";
                        else if (_cmp == "<=") r += (ignorecase ? "u" : "U");
                        else if (_cmp == ">=") r += (ignorecase ? "l" : "L");
                        else if (_cmp == "<") r += (ignorecase ? "b" : "B");
                        else if (_cmp == ">") r += (ignorecase ? "a" : "A");
                        else r += (ignorecase ? "d" : "D"); //disjunction is allowed (aka or-compare)
                    }
                    return r + "'" + (cwith.ToString().SlashEncode()) + "']";
                }
            }
            public override string ToString()
            {
                string r = symb.ToString() + compare + comparewith.AsString();
                if (ignorecase)
                    r += "(ign. case)";
                return r;
            }
            internal bool SatisfiedWithValue(Op a /*data object*/)
            {
                if (ignorecase)
                {
                    a = a.Clone();
                    a.normalize();
                }
                // Or-compare. The filter value's first character is the delimiter, for example
                // ",a,b,c" gives a, b and c. A value of length 1 or less yields no candidates, so
                // nothing matches.
                if (compare.Contains('|')) //special marker for disjunctional (or-compare): filtered value is compared with a set of values we unpack from the value in the filter.
                {
                    // unpacks the value in the filter (ccomp) into a list of values using the delimiter.
                    string s = comparewith.ToString();
                    string[] ss = new string[] { };
                    if (s.Length > 1)
                    {
                        char delim = s[0];
                        s = s.Substring(1); //next char is the delimiter (usually comma)
                        ss = s.Split(delim);
                    }
                    foreach (var str in ss)
                    {
                        var ccmp = a.Clone();
                        // Each candidate is parsed into a clone of the data value so that it is
                        // compared with the same Op type.
                        ccmp.Input(str);
                        if (ccmp.compare(a) == 0)
                            return true;
                    }
                    return false;
                }
                // The sign of the result picks which of the characters in compare must be present.
                // "<>" accepts both sides and rejects equality, "><" accepts only equality, and
                // "<=" accepts less-than or equal.
                int result = comparewith.compare(a);
                if (result<0)
                    return compare.IndexOf('<') >= 0;
                if (result > 0)
                    return compare.IndexOf('>') >= 0;
                return compare.IndexOf('=') >= 0;
            }
            public bool Satisfies(CTDataProviderBase b) // override or return a value to control traversal of b's properties
            {
                if (b == null)
                    return false;
                if (resolver != null)
                    resolver.DataUsed(b, symb); // notify of data used
                var a = Resolver.OnGetData(notif, b, symb); // although this is a dataquery, we still don't want notifications about the matter - the loading phase in filters _is_, but data we're looking at is expected to be loaded, right?
                return SatisfiedWithValue(a);
            }
            public override InternalArgs InternalClone()
            {
                return new FilterArgs(symb, compare, ignorecase, comparewith.Clone());
            }
            public override bool Equals(object obj)
            {
                FilterArgs fa = obj as FilterArgs;
                if (fa == null)
                    return false;
                // Comparands are compared by value and symbols by reference. GetHashCode stays
                // reference-based, so equal instances can still hash differently.
                return symb == fa.symb && _cmp == fa.compare && _ign == fa.ignorecase && cwith.compare(fa.comparewith)==0;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
		};
        public class SortArgs : InternalArgs
        {
            public bool descending;

            public SortArgs(SymbolInfo si, bool b)
            {
                symb = si;
                descending = b;
            }
            public override string ToString()
            {
                string x = symb.ToString();
                if (descending)
                    x += "(desc.)";
                return x;
            }
            public override string Ideal
            {
                get
                {
                    return "[sort()=" + (descending ? "d" : "") + "'" + symb + "']";
                }
            }
            public override bool NonLinear
            {
                get
                {
                    return true;
                }
            }
            public int compare(object a, object b)
            {
                var aa = Resolver.OnGetData(notif, a,symb);
                var bb = Resolver.OnGetData(notif, b,symb);
                if (descending)
                    return bb.compare(aa);
                return aa.compare(bb);
            }
            public override InternalArgs InternalClone()
            {
                return new SortArgs(symb, descending);
            }
            public override bool Equals(object obj)
            {
                SortArgs fa = obj as SortArgs;
                if (fa == null)
                    return false;
                return symb == fa.symb && descending == fa.descending;
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        };
		public class LoadArgs : InternalArgs
		{
			public Tran t = null;
			public char whatkind;
            public override string Ideal
            {
                get
                {
                    return "MF2[$$40='" + t + "']";
                }
            }
            public override bool NonLinear
            {
                get
                {
                    return true;
                }
            }
			public override string ToString() 
			{
				return whatkind + t.ToString();
			}
			public override bool Equals (object obj)
			{
				LoadArgs fa = obj as LoadArgs;
				if (fa == null)
					return false;
				return t == fa.t && whatkind == fa.whatkind;
			}
			public override int GetHashCode()
			{
				return base.GetHashCode ();
			}

			public LoadArgs(Tran ti, char w)
			{
				t = ti;
				whatkind = w;
			}
            public override InternalArgs InternalClone()
            {
                return new LoadArgs(t, whatkind);
            }
		};
		public class SubsetArgs : SimpleArgs
		{
			internal int offset = 0;
			internal int len = 0;
            public override bool NonLinear
            {
                get
                {
                    // A single item at a non-negative offset is linear. A range, or "last" (a
                    // negative offset), is nonlinear.
                    return len>1 || offset<0;
                }
            }
            public override string Ideal
            {
                get
                {
                    if (len==1 && !(offset<0))
                        return "[position()='"+offset+"']";
                    else if (offset<0)
                        return "[position()='last']";
                    // The range is inclusive. For example offset 3 with len 2 renders as "3..4".
                    return "[position()='"+offset+".."+(offset+len-1)+"']";
                }
            }
			public override bool Equals (object obj)
			{
				SubsetArgs s = obj as SubsetArgs;
				if (s == null)
					return false;
				return s.len==len && s.offset==offset;
			}
			public override int GetHashCode()
			{
				// The offset is shifted by 2 so that offset -1 (last) does not give a zero hash
				// for every length.
				return len*(offset+2);
			}
		};

		public ListExpr() {}

		public enum NodeType
		{
			/*unary*/ Undefined,
			/*unary*/ Load, // the generic and exhaustive load operator. result is always a list, regardless of cardinality.
			/*unary*/ LoadThis, // can evaluate to a list of only one / or if null, no items. Operation void if starting object has not been provided at evaluation.
			/*unary*/ LoadUser, // evaluates to a list of only one user, or null. (logged in user)
			/*unary*/ LoadRoot, //often a unique node.
			/*unary*/ LoadStatic, // evaluates to a list of pre-supplied objects, which might not be objects, but might also.
			/*unary*/ Filter, // filter XOR
			/*unary*/ FilterType, // takes a classifier tran operand, returns the subset of items that are of the indicated type.
			/*unary*/ Subset, // xpath [#] applied at the root of the expression tree only.
			/*unary*/ Follow, // cannot be split for linearity, even though categorically it is a unary operation.
			/*unary*/ FollowBack, // cannot be split for linearity, even though categorically it is a unary operation.
			/*binary*/ Union,
			/*binary*/ Exclude,
			/*binary*/ Intersect,
			/*binary*/ Permute,
			/*not used for typing*/ Sort,
			/*not used for typing*/ Projection, //returns just the data in the indicated question/symbol.
			// a list of pre-supplied objects, under the names the callers use
			empty = LoadStatic, xlist = LoadStatic, ObjectList = LoadStatic,
		};

		public NodeType type = NodeType.Undefined;
		public ListExpr left = null;
		public ListExpr right = null;
		public object args = null;

		/// <summary>
		/// The field initializer runs before any static constructor. _InitClass clears the delegate
		/// so that registration happens only once.
		/// </summary>
		private static Action InitClass = _InitClass; //ahead of static ctor
		private static char[] opchars = new char[] { '!', '=', '<', '>', '|' };
		private static void _InitClass() //hooks early static ctor. Called by the data provider on init
		{
			InitClass = null; //just once
            Repository.InProcess.SetFunc<IListExpr>("LoadThis", () => MakeLoadThis());
		}
        private static IListExpr MakeLoadThis()
        {
            return new ListExpr {type=NodeType.LoadThis};
        }

		public bool IsFilter()
		{
			return type == NodeType.Filter;
		}
        public string OneString()
        {
            if (type == NodeType.LoadStatic)
            {
                var l = args as List<object>;
                string retval = "{";
                if (l!=null)
                {
                    int count = 1;
                    foreach (var o in l)
                    {
                        var d = o as CTDataProviderBase;
                        if (d==null)
                        retval+= " X"+count++;
                    else
                        retval+=" "+(d.SafeSerial??d.ToString());
                    }
                }
                retval += "}";
                return retval;
            }
			string s = type.ToString();
			if (args!=null)
				s+=args.ToString();
			return s;
        }
        public bool NotLinear
        {
            get
            {
                // Set operations, static, user, root, projection, undefined and sort nodes count
                // as nonlinear, and Load always does. Other nodes defer to the NonLinear property
                // of their SimpleArgs, and nodes without SimpleArgs are linear.
                if (!(type != NodeType.LoadStatic
                    && type != NodeType.Exclude
                    && type != NodeType.Intersect
                    && type != NodeType.Union
                    && type != NodeType.Permute
                    && type != NodeType.LoadUser
                    && type != NodeType.LoadRoot
                    && type != NodeType.Projection
                    && type != NodeType.Undefined
                    && type != NodeType.Sort)
                    || type==NodeType.Load)
                    return true;
                var s = args as SimpleArgs;
                if (s == null)
                    return false;
                return s.NonLinear;
            }
        }
        public string IdealOneString(bool appended)
        {
            if (type == NodeType.LoadStatic)
                return (appended ? "//" : string.Empty) + OneString();
            else if (type == NodeType.Follow)
                return (appended ? "/" : string.Empty) + args.ToString();
            else if (type == NodeType.FollowBack)
                return (appended ? "/*" : "*") + args.ToString();
            else if (type == NodeType.Exclude)
                return (appended ? "//" : string.Empty) + "-";
            else if (type == NodeType.Intersect)
                return (appended ? "//" : string.Empty) + "*";
            else if (type == NodeType.Union)
                return (appended ? "//" : string.Empty) + "+";
            else if (type == NodeType.Permute)
                return (appended ? "//" : string.Empty) + "~";
            else if (type == NodeType.FilterType)
                return (appended ? string.Empty : "!!!!") + "[$$40='" + args.ToString() + "']";
            else if (type == NodeType.LoadRoot)
                return appended ? "//MF3" : "MF3";
            else if (type == NodeType.LoadThis)
                return appended ? "//" : string.Empty;
            else if (type == NodeType.LoadUser)
                return (appended ? "//" : string.Empty) + "MF4";
            else if (type == NodeType.Load)
                return (appended ? "//" : string.Empty) + (args as SimpleArgs).Ideal;
            else if (type == NodeType.Filter)
                return (appended ? string.Empty : "!!!!") + (args as SimpleArgs).Ideal;
            else if (type == NodeType.Sort)
                return (appended ? string.Empty : "!!!!") + (args as SimpleArgs).Ideal;
            else if (type == NodeType.Subset)
                return (appended ? string.Empty : "!!!!") + (args as SimpleArgs).Ideal;
            return OneString(); // for debug purposes
        }

        /// <summary>
        /// This method sticks to Xpath as much as possible, with the result that predicates (aka filters) are sequenced oddly.
        /// this doesn't play well with the query compiler since it would in many cases require an entire parallel track of function
        /// implementation.
        /// </summary>
        public override string ToString()
        {
            return ExprString();
        }
        public string ExprString()
        {
            if (type == NodeType.LoadStatic)
            {
                return OneString();
            }
            string retval = string.Empty;
            if (left != null)
                retval+= left.ExprString();
            if (right != null)
                retval+= right.ExprString();
            retval += OneString();
            return retval;
        }
        public string IdealString()
        {
            // focuses on exposing the linear structure for processing by most of the query compiler by serializing the left and right branches first, and as a second order of business doing an XPath-like notation that degenerates to linear if the tree was not right.
            string retval = string.Empty;
            if (left!=null)
                retval+=left.IdealString();
            if (right!=null)
            {
                // The right branch is separated from the left by "//", so a binary operator
                // renders as left//right//op.
                if (retval.Length>0)
                    retval += "//";
                retval+=right.IdealString();
            }
            // appended tells the node whether something precedes it, which decides whether a "//"
            // separator is prefixed. An unanchored filter, sort, subset or type filter gets a
            // "!!!!" marker instead.
            retval += IdealOneString(retval.Length > 0);
            return retval;
        }
		internal bool SameAs(ListExpr same)
		{
            if (same == null)
                return false;
			if(type!=same.type)
				return false;
			if (left==null)
			{
				if (same.left!=null)
					return false;
			}
			else if (!left.SameAs(same.left))
				return false;
			if (right==null)
			{
				if (same.right!=null)
					return false;
			}
			else if (!right.SameAs(same.right))
				return false;
			// LoadStatic lists are compared element by element, using reference equality first and
			// then object.Equals. All other args use their own Equals.
			if (args==null && same.args==null)
				return true;
			else if (args==null || same.args==null)
				return false;
			else if (type==NodeType.LoadStatic)
            {
                var mine = args as List<object>;
                var them = same.args as List<object>;
                if (mine == null || them == null
                    || mine.Count != them.Count)
                    return false;
                if (mine == them)
                    return true;
                for (int i = 0; i < mine.Count; i++)
                {
                    var a = mine[i];
                    var b = them[i];
                    if (a == b)
                        continue;
                    if (!object.Equals(a, b))
                        return false;
                }
                return true;
            }
			else
				return args.Equals(same.args);
		}

        /// <summary>
        /// Estimates whether this query expression could be context sensitive. False positives allowed, by necessity (can't completely tell without executing the exp. but overly sensitive? )
        /// </summary>
        public bool CSense()
        {
            if (type == NodeType.LoadThis)
                return true;
            if (type == NodeType.Projection)
                return true;
            // This assumes every Filter node carries FilterArgs.
            if (type==NodeType.Filter)
            {
                var fa = args as FilterArgs;
                if (fa.comparewith.contextSensitive)
                    return true;
            }
            if (left != null && left.CSense())
                return true;
            if (right!=null && right.CSense())
                return true;
            return false;
        }
        public static bool NotNull(CTDataProviderBase b)
        {
            return b != null;
        }
        public static CTDataProviderBase[] Nothing()
        {
            return new CTDataProviderBase[0];
        }
        protected CTDataProviderBase[] onething(CTDataProviderBase b)
        {
            return new[] { b };
        }

		// internal evaluation method operating on active objects.
        public IEnumerable<CTDataProviderBase> Eval(IHandle notif, CTDataProviderBase context) //convenience overload for prev. evaluation methods
		{
			return EvalList(context,notif);
		}
		public IEnumerable<CTDataProviderBase> EvalList(CTDataProviderBase context, IHandle notif, Resolver optional = null) // notes which list elements are queried on the 2nd pass of list evaluation. resolver is externally synchronized variable to accumulate data usage. 
		{
			switch (type)
			{
			case NodeType.LoadThis:
			{
                if (context == null) // unusual but possible edge condition
                    return Nothing();
                return onething(context);
			}
			case NodeType.LoadStatic:
			{
				var ol = args as List<object>;
				if (ol == null || ol.Count<1)
					return Nothing();
				// Non-object entries, including placeholders, are dropped. The result is deferred
				// until it is enumerated.
				return ol.OfType<CTDataProviderBase>(); // force everything to be a truth object //note this operation is deferred until further queries on the list are executed (robbing evaluation determinism which could take two forms: 1) false negatives in the presence of "unknown query errors" (like some SQL internal errors due to pathological form of query), and 2) linear complexity instead of log-complexity (for 1 or more unnecessarily deferred entire DB queries))
			}
			case NodeType.Intersect:
			{
				var leftside = left.EvalList(context, notif, optional);
				var rightside = right.EvalList(context, notif, optional);
				// The set operations use default equality and remove nulls from the output.
				return leftside.Intersect(rightside).Where(NotNull);
			}
			case NodeType.Union:
			{
				var leftside = left.EvalList(context,notif, optional);
				var rightside = right.EvalList(context, notif, optional);
				return leftside.Union(rightside).Where(NotNull);
			}
			case NodeType.Exclude:
			{
				var leftside = left.EvalList(context, notif, optional);
				var rightside = right.EvalList(context, notif, optional);
				return leftside.Except(rightside).Where(NotNull); // note that for dbs, set operations on off-db objects will produce results different from SQL relational operations. But since Datadicts don't store non-active objects, the direction can be changed. Or we can elmiminate them in the resolvers.
			}
			case NodeType.Permute:
			{
				var leftside = left.EvalList(context, notif, optional).Where(NotNull); // no nulls allowed for permutation, ever.
				var rightside = right.EvalList(context, notif, optional).Where(NotNull);
				// Permute returns the shared items in right-side order, followed by the left-only
				// items.
				var interleft = rightside.Intersect(leftside); // any version of this that pushes things down the pipeline eventually need to make sure there are no nulls on intersect/except ouptuts
				var exceptleft = leftside.Except(rightside);
				return interleft.Union(exceptleft);
			}
			case NodeType.Filter:
			{
				// previously known as LoadLocal. Evaluation strategy may differ.
				var leftside = left.EvalList(context, notif, optional);
				var op = args as FilterArgs;
                // The shared FilterArgs instance is changed for each evaluation. Because
                // evaluation is deferred, a later EvalList call on the same tree replaces the
                // notif and resolver used by earlier enumerations.
                op.notif = notif;
                op.resolver = optional;
                return leftside.Where(op.Satisfies);
			}
			case NodeType.FilterType: //previously known as (part of) LoadLocal
			{
				var op = args as Tran; //Note that DDOWL names are allowable to fail, but not supported in linearized DDOWL.
				if (op == null)
					return Nothing();
				var leftside = left.EvalList(context,notif, optional);
				var t = new TypeFilter(op);
				return leftside.Where(t.Satisfied);
			}

			case NodeType.Load: // another body of side-effect code, previously known as LoadPowerObj and LoadPowerClass
			{
				var op = args as LoadArgs;
				// Only whatkind 'b', 'o' or 'c' with a type and a context can load. Anything else
				// yields an empty list.
				if (context == null || op==null || op.t==null || (op.whatkind!='b' && op.whatkind!='o' && op.whatkind!='c'))
					return Nothing();

				var bunchof = context.LoadAllOfType(notif, op.t, op.whatkind);

				return bunchof;
			}
			case NodeType.LoadRoot:
			{
				if (context == null) //unlikely etc
					return Nothing();
				var bo = context.GetRoot();
				if (bo==null) //not sure whether this will be possible or common
					return Nothing();
				return onething(bo);
			}
			case NodeType.Sort:
			{
				var enumerableobject = left.EvalList(context, notif, optional);
				var si = args as SortArgs;
                var kg = new KeyGetter(notif, si.symb);
                kg.resolver = optional;
				if (si.descending)
					return enumerableobject.OrderByDescending(kg.GetKey);
				return enumerableobject.OrderBy(kg.GetKey);
			}
			case NodeType.Subset:
			{
				var enumerableobject = left.EvalList(context, notif, optional);
				var ss = args as SubsetArgs;
				if (ss==null)
					return enumerableobject;
				int offs = ss.offset;
				int l = ss.len;
				// Offset -1 with len 1 means the last item. Positive offsets skip items, and
				// offset 0 or other negative values start at the first item.
				if (offs==-1 && l==1) //special case for last object test:
				{
					return enumerableobject.LastItem();
				}
				if (offs>0) // we rely on + and - infinity being pre. clamped.
					enumerableobject = enumerableobject.Skip(offs);
				return enumerableobject.Take(l);
			}
			case NodeType.Follow:
			{
				var fo = args as SymbolInfo;
                if (fo==null)
                    return Nothing();
				string what = fo.ToString();
				var enumerableobject = left.EvalList(context,notif, optional);
                var fler = new Follower(fo, notif);
                fler.resolver = optional;
				return enumerableobject.SelectMany(fler.Get);
			}
			case NodeType.FollowBack:
			{
				var fo = args as SymbolInfo;
                if (fo == null)
                    return Nothing();
				var enumerableobject = left.EvalList(context,notif, optional);
                var fler = new Follower(fo, notif);
                // Back-following does not report data usage to the resolver.
                fler.back = true;
				return enumerableobject.SelectMany(fler.Get);
			}
			default:
				throw new Exception("The following list expression node type cannot yet be evaluated: "+type);
			}
		}



		public bool HasPosition
		{
			get
			{
				if (type==NodeType.Subset)
					return true;
				if (left!=null && left.HasPosition)
					return true;
				if (right!=null) return right.HasPosition;
				return false;
			}
		}
		public ISymbol HasEnumOnCommit
		{
			get
			{
				if (type==NodeType.Filter)
				{
					var op = (args as FilterArgs).symb;
					if (op.enumerated)
						return op;
				}
				else if (type == NodeType.Follow || type == NodeType.FollowBack)
				{
					var op = (args as SymbolInfo);
					if (op.enumerated)
						return op;
				}
				if (left != null)
				{
					var o = left.HasEnumOnCommit;
					if (o != null)
						return o;
				}
				if (right != null) return right.HasEnumOnCommit;
				return null;
			}
		}
		public bool HasFilter
		{
			get
			{
				if (type == NodeType.Filter || type==NodeType.FilterType)
					return true;
				if (left!=null && left.HasFilter)
					return true;
				if (right!=null) return right.HasFilter;
				return false;
			}
		}
		public Exception FailsFilter(CTDataProviderBase b)
		{
			if (b==null)
				return new Exception("A null object cannot satisfy any filters");
			if (type==NodeType.FilterType)
			{
				var tr = args as Tran;
				var tf = tr != null ? new TypeFilter(tr) : null;
				if (tf != null && !tf.Satisfied(b))
					return new Exception("Cannot include list item of type "+b.MyType.Description+" in a list requiring "+tf.t.Description);
			}
			else if (type==NodeType.Filter)
			{
				var fa = args as FilterArgs;
				if (fa!=null && !fa.Satisfies(b))
					return new Exception("At least one list item fails a data requirement on "+fa.symb.SName);
			}
			if (left!=null)
			{
				var err = left.FailsFilter(b);
				if (err!=null)
					return err; //current rule is that only one filtered list goes into each filter expression.
			}
			if (right!=null)
				return right.FailsFilter(b);
			return null; // i.e. doesn't bark.
		}
		public Exception PassFilters(object o)
		{
			if (o==null)
				return null;
			if (!HasFilter)
				return null;
			var container = o as IEnumerable;
			if (container==null)
				return null;

			// Every element must be a data object, and the first failure is returned.
			foreach (var l in container)
			{
				var d = l as CTDataProviderBase;
				if (d==null)
					return new Exception("A placeholder or other non-object cannot be specified as a value in a filtered list");
				var err = FailsFilter(d);
				if (err!=null)
					return err;
			}
			return null;
		}
		public ITran[] ImpliedTypes
		{
			get
			{
				DictManager.CreatePath.Steps s = new DictManager.CreatePath.Steps();
				if (!s.Fill(this) || !s.Any())
					return new ITran[]{};
				var l = s.Last;
				return l.GetAllImpliedTypes().OfType<ITran>().ToArray();
			}
		}
		public Dictionary<ISymbol, object> ImpliedProperties
		{
			get
			{
				DictManager.CreatePath.Steps s = new DictManager.CreatePath.Steps();
				if (!s.Fill(this) || !s.Any())
					return null;
				var l = s.Last;
				return l.GetAllImpliedProperties();
			}
		}

		public object plainargs
		{
			get{return args;}
			set{args=value;}
		}

		public ListExpr SetAbstractThis() // converts an context ending list expression into a generic load from an otherwise abstract indicator (DataExpressions main caller))
		{
			// LoadStatic leaves are turned back into LoadThis, which reverses SetThis.
			if (type==NodeType.LoadStatic) //and therefore it's an endpoint too
			{
				ListExpr l = new ListExpr();
				l.type=NodeType.LoadThis;
				return l;
			}

			if (left != null) left = left.SetAbstractThis();
			if (right != null) right = right.SetAbstractThis();

			return this;
		}
        public IListExpr SetThisExpr(CTDataProviderBase bo)
        {
            return SetThis(bo);
        }
		public ListExpr SetThis(object o) // we could instead swap a literal in for a start reference in the code but whatevs (main caller 1-11-11 is the DictQueryParser)
		{
			// if we encounter an undefined leaf node, we swap it for a know expression.
			if (type==NodeType.LoadThis)
			{
				ListExpr l = new ListExpr();
				l.type=NodeType.LoadStatic;
				var ol = new ObjectList();
				ol.Add(o);
				l.args = ol;
				return l;
			}
			if (left != null) left = left.SetThis(o);
			if (right != null) right = right.SetThis(o);
			return this;
		}

		public bool StartsWithThis
		{
			get{
				if (type==NodeType.LoadThis)
					return true;
				// A binary node never starts with this. Only a left-only chain that ends in
				// LoadThis does.
				if (right!=null)
					return false;
				if (left==null)
					return false;
				return left.StartsWithThis;
			}
		}
		public bool IsLoadThis
		{
			get {return type==NodeType.LoadThis;}
		}
        public IListExpr NonLinearExpr(object resolver, out IListExpr leftover)
        {
            leftover = null;
            var r = resolver as Resolver;
            if (r == null)
                return null;
            ListExpr dummy = null;
			var anexpr = SplitNonLinear(r, out dummy /*sideffecty var (dummy) that we should never look at*/);
            leftover = dummy;
            return anexpr;
        }

        /// <summary>
        /// Splits off the trailing linear run of this tree and returns the nonlinear remainder, or
        /// null when the whole chain is linear. self receives the rerooted linear part, with
        /// LoadThis put in where the cut was made. Returning something nonlinear is allowed at
        /// worst to cost optimization, but marking a nonlinear node as linear gives wrong results.
        /// </summary>
        public ListExpr SplitNonLinear(Resolver resolver, out ListExpr self) // the body is the actual nonlinear expression with whatever's left on the left. self is the last operator of a nonlinear expression, and must be being rerooted. 
        {
            // note unosubled bug: in the presence of 2 or more //NL sections, the first is returned first, because we do an inorder traversal. Because of this, the main caller made "last od" hacks to save NL section termination positions deeper in the query
            self = null;

            // - tree structure of ListExpr and data resolvability make it possible that something could be linear by type but not by evaluation in the current context. this is true presently of contextual symbols: when the current context is evaluated, linearity depends on whether the symbol has a storage location (after answer subs.)
            // fault tolerance rules: False negative results (declaring something to be NL which isn't) are ok - at worst forgoes optimization. OTOH False positives are BAD (incorrect results, horrible exception handling)

            // several dbizations are possible by reordering this body and the preceding switch statement - sort not currently implemented yet
            // but if left is an intersect/union/except/permute, then we need to translate symmetric operations separately.
            // in many cases, things that look nonlinear in query compilation need to be left as-is
            // special fun: we could use population counts and general comparison and a prepass to decide how bad a wrapping for execution is, and generalize it a bit (simple algorithm, complex implementation)

            if (right != null) // note - same code exists in CompareWith - see pseudo function GetListFromList, which builds a list from the left subtree of the following kind - if one changes, both most likely need to change.
                return this; // an implicit right above indicates a binary operation, hence NL. external code will not use complex expressions on the right side of a binary operation (although internal code will) - so by leaving it on the right, all such nodes can be excluded in one fell stroke.

            if (left != null)
                // by process of elimination, anything we look at from here down is a unray operator
                // left doesn't directly interact, unless it's one of the follow operators, in which case we have to stop, because collapsing that node into this might require saving the return value of calling Adata() for each element in the list, or require the ability to go backward in the storage spaces (either direction is expensive).
                // description of operators considered: load types are encoded in right branch (binary)
                // remaining unary operators are subsets, filters, sort, and NL cases having to do with follow (and fb). EvalList must handle sort, otherwise sort is a comment, is ignored, and produces arbitrary results!!!!
            {
				if (type==NodeType.Sort) // a truly NL case - new lunition enables this at compile time. 
					return this;
                if (type == NodeType.FollowBack)
                {
                    var symb = args as SymbolInfo;
                    if (symb==null || !symb.editable)
                    {
						return this;
                    }
                }else if (type == NodeType.Follow)
                {
                    var symb = args as SymbolInfo;
					if (symb==null)
						return this;
                    if (!symb.editable)
                    {
						// this is another example where a backward search through the list tree is necessary, because we could chop the known tree part down.
						if (!symb.defined)
						{
							// Undefined, non-editable symbols with identifier 1 or 2 and extension
							// "MF" make the whole expression linear. self takes this node, and
							// null signals that there is no nonlinear remainder.
							if ((symb.Identifier == 1 || symb.Identifier == 2) && symb.Extension == "MF")
							{
								self = this;
								return null; // chop down the whole dog
							}
							return this;
						}

						// what this does is a rerooting - self has to be tacked back on whatever's left on the right because we're stating the position of a non-nl expression
						var symexp = Math.Compiler.ResultPaths(symb, resolver); // must execute query at compile time to inherit answers from environment
						if (symexp==null || symexp.Length!=1)
							return this; // at least one answer (which might (persumably) have yielded no list items), but it can only have one answer - more than one answer cannot be resolved at compile time (yet? runtime resolution coming)
						var ls = symexp[0]; // this could be large, but should be cached for the next line.
						if (ls==null)
							return this; //spurious result from resolver
						// ls is reassigned to the linear part of the resolved path. The result is
						// usable only when the whole resolved path is linear, meaning ex is null
						// and ls is non-null.
						var ex = ls.SplitNonLinear(resolver, out ls); // ls is cloned, because it could be the return value of Math.Compiler.ResultPaths()
						if (ls==null || ex!=null)
							return this;
						self = ls; // self is set to a direct part of the query we're evaluating - a new leaf node, and we link it up when the time comes
						// The left chain is split as well. The resolved linear path is then
						// appended onto the remaining left part, so self describes the full linear
						// prefix.
						var rex = left.SplitNonLinear(resolver, out left); // cuz we're looking at an answer
						if (left!=null)
							self = left.Append(ls);
						return rex;
					}
                }
                else if (type==NodeType.Subset)
                {
                    var ss = args as SubsetArgs;
                    if (ss == null || ss.NonLinear)
                        return this;
                }
                self = this; // everything else has to be moved to allow chopping off the leading edge of the NL expression.
				// This recursion overwrites left through the out parameter, so left may come back
				// null. It is then replaced by LoadThis below, and the detached linear part is
				// anchored to whatever supplies the context.
				var r = left.SplitNonLinear(resolver, out left); // in EvalList, LoadThis serves the role of the LINQ Last keyword, or something like it. It will replace the old load operator.
				if (left==null) // left can be null when main sets it to Last and calls us, or when we do the default case in FB or F
				{
					left=new ListExpr();
					left.type=NodeType.LoadThis;
				}
				return r;
            }
            
			// A bare LoadThis leaf is linear. Chopping it off anchors the expression to the
			// evaluation context.
			if (type == NodeType.LoadThis)
			{
				self = this;
				return null; // chop off the ldthis - we want to anchor the NL expr to what furnishes the context
			}

			if (type==NodeType.Load)
			{
				var os = args as LoadArgs;
				// Only whatkind 'b' or 'o' loads with a type count as a linear anchor. A 'c' load,
				// or a load with no type, stays nonlinear.
				if (os!=null && (os.whatkind=='b' || os.whatkind=='o') && os.t!=null)
				{
					// dunno - this might actually be useful in general - we usually active load stuff up-front to prevent race conditions and get an earlier exception. Right??
					self = this; //LoadPowerXXXX is a generator style thing, so it isn't evaluated more than once, and is effectively at the bottom now (left is null).
					return null;
				}
			}
			return this; // important: we must always return something for self, or multipull in the question tree will cease to matter (but that wouldn't break anything until something internal to Q: relies on it)
		}
		public IListExpr AppendExpr(IListExpr tail)
		{
			var exp = tail as ListExpr;
			if (exp==null)
				return null;
			return Append(exp);
		}
		public IListExpr AppendTransition(ISymbol s, bool back)
		{
			// detect if there is already a FB//F and eliminate both, for (only a) simple optimization.
			// also try to be consistent with how appends to //MF/SI/ path are done - makes this action very prominent in the reduction of nonliteral sequences.
			var rl = this;
			// Walks down through position, filter, permute and sort nodes to reach the nearest
			// transition underneath them.
			while (rl != null) // seek down the left branch past subsets, filters, permutes and sorts
			{
				if (!(rl.type == NodeType.Subset || rl.type==NodeType.Filter || rl.type==NodeType.FilterType || rl.type == NodeType.Permute || rl.type == NodeType.Sort))
					break;
				rl = rl.left;
			}
			// we break from the loop at the topmost transitions
			if (rl != null)
			{
				// A Follow followed by a FollowBack on the same symbol, or the reverse, cancels
				// out. The input below the first transition is returned, which also drops any
				// filters, sorts or subsets that sat above it.
				if ((back && rl.type==NodeType.Follow) || (!back && rl.type == NodeType.FollowBack))
				{
					var si = rl.args as ISymbol;
					if (si!=null && si==s)
						return rl.left; // a transition followed by its reverse cancels out.
				}
			}
			var _ = new ListExpr {type = back ? NodeType.FollowBack : NodeType.Follow, args=s};
			return Append(_);
		}
		public ListExpr Append(ListExpr tail)
		{
			if (tail == null)
				return this;
			// A leaf in tail is where this expression gets grafted on. A LoadThis leaf is replaced
			// by a clone of this, so each graft owns its own copy. Any other leaf is kept as it
			// is, and this is dropped.
			if (tail.left==null)
			{
				// we must clone this here so only we can own what we return (see EvalList for newbs)
				if (tail.type == NodeType.LoadThis)
					return Clone();
				return tail; // when find leaf node: tail is what propagates from bottom up thru recursion
			}
			// tail is modified in place. The caller gets tail back with its leaves replaced.
			tail.left = Append(tail.left); // for deserializing the Ideal string, don't need right
			if (tail.right != null)
				tail.right = Append(tail.right);
			return tail;
		}

		public ListExpr Clone() // no constructor so we just do this
		{
			ListExpr le = new ListExpr();
			le.type=type;
			if (args!=null)
			{
                // When args is cloneable it is deep-copied. Otherwise the same args instance is
                // shared with the clone.
                if (args is ICloneable)
                    le.args = (args as ICloneable).Clone() as ICloneable; //symbol info isn't cloneable?
                else
					le.args = args;
			}
			if (left!=null)
				le.left=left.Clone();
			if (right!=null)
				le.right=right.Clone();
			return le;
		}

        public class ListExprException : Exception
        {
            public ListExprException(object[] a, Exception detail):base("List Expression Error:"+CTJSON.JSONSerialization.Serialize(a),detail)
            {}
        }
		/// <summary>
		/// Reads the list steps at the start of a data path, the form IdealString writes: "*sym"
		/// (follow back) and "sym[...]" (follow) steps with "[position()='n']", "[position()='last']",
		/// "[position()='a..b']", "[$$40='type']" and "[sym=X'value']" predicates (X is Ideal's
		/// one-letter compare code, none for a plain =). Stops before a plain step, a namespace step
		/// or a step it cannot read; outstr is the rest of the path. Null when no step was read.
		/// </summary>
		public static IListExpr ParseDataPathExtensions(CTDataProviderBase b, string instr, out string outstr)
		{
			outstr = instr;
			if (b == null || string.IsNullOrEmpty(instr)) return null;
			var toks = new List<object> { "LoadThis" };
			string rem = instr;
			bool any = false;
			while (rem.Length > 0)
			{
				int slash = PathBreak(rem, '/');
				string seg = slash < 0 ? rem : rem.Substring(0, slash);
				int br = PathBreak(seg, '[');
				string head = br < 0 ? seg : seg.Substring(0, br);
				// plain steps and namespaces are left to the caller's path walk
				if (head.Contains(':') || (br < 0 && !head.StartsWith("*"))) break;
				var steps = new List<object>();
				string name = head.TrimStart('*');
				if (name.Length > 0)
				{
					var si = b.LookupSymbol(null, name) as SymbolInfo;
					if (si == null) break;
					steps.Add(si);
					steps.Add(head.StartsWith("*") ? "FollowBack" : "Follow");
				}
				bool ok = true;
				while (ok && br >= 0 && br < seg.Length)
				{
					int end = PathBreak(seg.Substring(br + 1), ']');
					if (end < 0) { ok = false; break; }
					ok = Predicate(b, seg.Substring(br + 1, end), steps);
					br += end + 2;
				}
				if (!ok || steps.Count == 0) break;
				toks.AddRange(steps);
				any = true;
				rem = slash < 0 ? string.Empty : rem.Substring(slash + 1);
			}
			if (!any) return null;
			outstr = rem;
			var bld = new Builder { startobj = b };
			bld.Init(toks.ToArray());
			return bld.Get().SetAbstractThis(); // starts from the object it is evaluated on (a path's step, a wrapper), as the path creator's Fill needs
		}
		// The first c outside brackets and quotes, or -1.
		static int PathBreak(string s, char c)
		{
			int depth = 0;
			bool quoted = false;
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\'' ) quoted = !quoted;
				else if (quoted) continue;
				else if (s[i] == c && depth == 0) return i;
				else if (s[i] == '[' || s[i] == '(') depth++;
				else if ((s[i] == ']' || s[i] == ')') && depth > 0) depth--;
			}
			return -1;
		}
		static bool Predicate(CTDataProviderBase b, string inner, List<object> steps)
		{
			int eq = inner.IndexOf('=');
			int q1 = inner.IndexOf('\'');
			if (eq <= 0 || q1 <= eq || !inner.EndsWith("'") || inner.Length < q1 + 2) return false;
			string left = inner.Substring(0, eq), code = inner.Substring(eq + 1, q1 - eq - 1);
			string val = inner.Substring(q1 + 1, inner.Length - q1 - 2);
			if (left == "position()")
			{
				int a, z;
				var ab = val.Split(new string[] { ".." }, StringSplitOptions.None);
				if (val == "last") steps.AddRange(new object[] { -1, 1, "Subset" });
				else if (ab.Length == 1 && int.TryParse(val, out a)) steps.AddRange(new object[] { a, 1, "Subset" });
				else if (ab.Length == 2 && int.TryParse(ab[0], out a) && int.TryParse(ab[1], out z) && z >= a) steps.AddRange(new object[] { a, z - a + 1, "Subset" });
				else return false;
				return true;
			}
			if (left == "$$40")
			{
				var t = b.LookupTran(val) as Tran;
				if (t == null) return false;
				steps.AddRange(new object[] { t, "FilterType" });
				return true;
			}
			var si = b.LookupSymbol(null, left) as SymbolInfo;
			if (si == null || code.Length > 1) return false;
			string cmp = "=";
			bool ign = code.Length == 1 && char.IsLower(code[0]);
			switch (code.ToUpperInvariant())
			{
				case "": case "I": cmp = "="; break;
				case "U": cmp = "<="; break;
				case "L": cmp = ">="; break;
				case "B": cmp = "<"; break;
				case "A": cmp = ">"; break;
				case "D": cmp = "|"; break;
				default: return false;
			}
			steps.AddRange(new object[] { si, cmp, val.SlashDecode(), ign, "Filter" });
			return true;
		}

		public class Builder
		{
			public object[] p = null;

			public void Init(string c)
			{
				p = c.Split(',');
			}
			public void Init(params object[] b)
			{
				p = b;
			}
			public void Append(string c)
			{
				var b = c.Split(',');
				_Append(b);
			}
			public void _Append(object[] b)
			{
				if (b==null || b.Length==0)
					return;
				if (p==null)
					p = b;
				else
				{
					var g = new object[p.Length + b.Length];
					p.CopyTo(g, 0);
					b.CopyTo(g, p.Length);
					p = g;
				}
			}
			public void Append(params object[] b)
			{
				_Append(b);
			}
			public ListExpr Get()
			{
                if (p == null || p.Length == 0)
                    return null;
                try
                {
                    return GetExpr(p.Length - 1);
                }
                catch (Exception e)
                {
                    throw new ListExprException(p, e);
                }
			}

            public CTDataProviderBase startobj = null;
			/// <summary>
			/// Builds the node that ends at pos. Operand tokens come before their operator, and the
			/// input expression comes before the operands, so parsing runs backwards.
			/// </summary>
			public ListExpr GetExpr(int pos)
			// assumes the calling routine has already checked that it's dealing with string arrays etc.
			{
				var o = p[pos];
				var e = new ListExpr();
				bool isOper = false;
				if (o is ListExpr)
				{
					// An embedded ListExpr is used as an operator template. Its children are
					// removed and its left input is rebuilt from the preceding tokens.
					e = (o as ListExpr).Clone();
					// strip off the children, because the way it works now, those would be redundant at most and wrong at worse.
					e.left=e.right=null;
					isOper=true;
				}
				else 
				{
					var s = o as string;
					if (s=="Last")
					{
						e.type=NodeType.Subset;
						// Offset -1 is the convention EvalList and SubsetArgs use for "last".
						e.args=new SubsetArgs{len=1,offset=-1}; // offset convention is -1 to set the position for the "last" element at the right edge of the expression sequence
						isOper=true;
					}
					else
						e.type = (NodeType) Enum.Parse(typeof(NodeType),s);
				}
				switch (e.type)
				{
                case NodeType.LoadThis:
                    // LoadThis is resolved immediately into a static list holding startobj, or an
                    // empty list if startobj is not set.
                    e.type = NodeType.LoadStatic;
                    e.args = new ObjectList(); // empty if the starting object has not been established. Doesn't trip strong typing in xml lists or have to wait for validation anywhere.
                    if (startobj!=null)
                        (e.args as ObjectList).Add(startobj);
					return e;
				case NodeType.Follow:
				case NodeType.FollowBack:
					if (isOper)
					{
						e.left=GetExpr(pos-1);
						return e;
					}
					o = p[pos-1];
					if (o is SymbolInfo)
						e.plainargs=o;
					else
						e.plainargs=startobj.LookupSymbol(o as string) as SymbolInfo;

					e.left=GetExpr(pos-2);
					return e;

				case NodeType.Filter:
					if (isOper)
					{
						e.left=GetExpr(pos-1);
						return e;
					}
					// Non-operator filter layout, read backwards from pos: symbol at pos-4,
					// compare string at pos-3, value at pos-2, ignore-case flag at pos-1, and the
					// input expression ends at pos-5. For example "sym,=,x,false,Filter" would be
					// followed by its input.
					o = p[pos-4];
					SymbolInfo sss = o as SymbolInfo;
					if (sss == null)
						sss = startobj.LookupSymbol(o as string) as SymbolInfo;
					if (sss == null)
						throw new Exception("No such symbol:" + o);
					var cmp = p[pos-3] as string;
					bool ors = cmp!=null && cmp.Contains('|');
					o = p[pos-2];
					Op op = o as Op;
					if (op==null)
					{
                        // When the value is not already an Op, its type follows the symbol's
                        // compare type. An or-compare always uses a string so that it can be split
                        // later.
                        if (ors || sss.typeofcompare==OperandType.stringtype)
							op = new StringOp(Policy.Cast.ToString(o));
						else if (sss.typeofcompare==OperandType.numeric)
							op = new NumericOp(Policy.Cast.ToDecimal(o));
						else if (sss.typeofcompare==OperandType.list && o==null) // seems to be broken in the server, but ok here. May be able to deprecate this operand type in the dictionary.
                            op = new ListOp(TriState.Constant); // an ET_LIST op is usually looking a hopping criteria names (i.e. MF/SI/MS/37 liststorage corresponds to a literal list where the checked criteria has a field value of "2"
                        else if (sss.typeofcompare == OperandType.date)
                        {
                            op = new DateOp(Policy.Cast.ToDate(o, true));
                        }else if (sss.typeofcompare == OperandType.xmltype)
                        {
                            var x = new XmlOp(); 
                            if (o!=null)
                                x.Input(Convert.ToString(o));
                            op = x;
                        }
					}
					if (op==null)
						throw new Exception("No value for filter operation");
					bool b = Convert.ToBoolean(p[pos-1]);
					e.args=new FilterArgs(sss,cmp,b,op);
					e.left=GetExpr(pos-5);
					return e;
				case NodeType.FilterType:
					if (isOper)
					{
						e.left=GetExpr(pos-1);
						return e;
					}
					o = p[pos-1];
					if (o is Tran)
						e.plainargs=o;
					else
						e.plainargs=startobj.LookupTran(o as string) as Tran;
					if (e.args==null)
						throw new Exception("No such type: "+o);
					e.left=GetExpr(pos-2);
					return e;
				case NodeType.Sort:
					if (isOper)
					{
						e.left=GetExpr(pos-1);
						return e;
					}
					o = p[pos-2];
					SymbolInfo siq = o as SymbolInfo;
					if (siq == null)
						siq = startobj.LookupSymbol(o as string) as SymbolInfo;
					if (siq == null)
						throw new Exception("No such question: " + o);
					bool descending = Convert.ToBoolean(p[pos-1]);
					e.args=new SortArgs(siq,descending);
					e.left=GetExpr(pos-3);
					return e;

				case NodeType.Load:
					// A Load node has no input. An operator template is returned as it is, without
					// args, and EvalList then produces nothing for it.
					if (isOper)
						return e;
					o = p[pos-2];
					Tran t = o as Tran;
					if (t==null)
						t=startobj.LookupTran(o as string) as Tran;
					if (t==null)
						throw new Exception("No Such type: "+o);
					o = p[pos-1];
					char wt = '\0';
					if (o is char)
						wt = (char) o;
					else
						wt = Convert.ToString(o)[0];
					e.args=new LoadArgs(t,wt);
					return e;

				case NodeType.Subset:
					if (isOper)
					{
						e.left=GetExpr(pos-1);
						return e;
					}
					e.args=new SubsetArgs {offset=Convert.ToInt32(p[pos-2]), len=Convert.ToInt32(p[pos-1])};
					e.left=GetExpr(pos-3);
					return e;
				default:
					throw new Exception("Can't GetExpr from type " + e.type);
				}
			}
		}
		public class TypeFilter
		{
			public ITran t = null;
			public TypeFilter(Tran ti)
			{
				t = ti;
			}
			public bool Satisfied(CTDataProviderBase b)
			{
				if (b==null)
					return false;
				return b.IsOfType(t);
			}
		}
		public class Follower
		{
			public SymbolInfo ifo;
            public IHandle notif;

			public Follower(SymbolInfo fo, IHandle n)
			{
				ifo = fo;
                notif = n;
                if (notif == null)
                    notif = new Handle();
			}

            public Resolver resolver = null;
			public bool back = false;
			public IEnumerable<CTDataProviderBase> Get(CTDataProviderBase arg)
			{
				if (arg == null)
					return ListExpr.Nothing();
				object o = null;
				if (back)
					 o = arg.LoadBackRef(notif, ifo);
				else
                {
                    if (resolver != null)
                        resolver.DataUsed(arg, ifo); // notify of data usage
                    o = arg.GetStep(notif, ifo);
                }

                return arg.ConvertToList(o);
			}
		}
		public class KeyGetter : InternalArgs
		{
			public KeyGetter(IHandle n, SymbolInfo s)
			{
				symb = s;
				notif = n;
                if (notif == null)
                    notif = new Handle();
			}
			public Op GetKey(CTDataProviderBase b)
			{
                if (b == null)
                    return symb.DfltDat; // for lack of anything else?
                if (resolver != null)
                    resolver.DataUsed(b, symb); // notify of data usage
				return Resolver.OnGetData(notif, b, symb);
			}

            public override InternalArgs InternalClone()
            {
                return new KeyGetter(notif, symb) { resolver = resolver };
            }
		}
		public class ObjectList:List<object>,ICloneable
		{
			public ObjectList() {}
			public ObjectList(System.Collections.IEnumerable any)
			{
				var pruned = any.OfType<object>().ToList();
				// Nulls are kept, and any other item that is not a data object is removed.
				pruned.RemoveAll(t=>t!=null && !(t is CTDataProviderBase));
				AddRange(pruned);
			}
			public object Clone()
			{
				return new ObjectList(this);
			}
		}
	}
}

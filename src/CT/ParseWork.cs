/*
 * Routes symbol, transaction and profile lookups to a session repository, and converts values
 * between data providers and typed operands. TranExtra is fed one symbol at a time through See and
 * remembers a few notable symbols. ProfileDict is a locked name-to-Profile map that keeps
 * insertion order. Resolver finds its Repository from the current EnhancedSyncContext and narrows
 * it with bestplace before calling named handlers on it. It also holds replaceable delegate hooks,
 * which SetDefaults fills with versions that return typed operands carrying only a constancy
 * level, empty values or no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using CommonExtensions;

namespace CT
{
  /// <summary>
  /// Each field stays null until See is given a symbol that matches its rule, so readers must
  /// handle null for every one of them.
  /// </summary>
  public class TranExtra
  {
    public SymbolInfo lookingatyou = null, publicsym=null, backbonesym=null;
    public List<SymbolInfo> enumOnCommit = null;
    /// <summary>
    /// The first three tests form an else-if chain, so one symbol fills at most one of backbonesym,
    /// publicsym and lookingatyou. The enumOnCommit test runs independently, so the same symbol can
    /// also be collected there.
    /// </summary>
    public void See(SymbolInfo intran)
    {
      if (intran.backbone && intran.typeofcompare == OperandType.list)
      {
        // The ?? keeps the first qualifying backbone list symbol, and later matches are ignored.
        // publicsym below follows the same first-wins rule.
        backbonesym = backbonesym ?? intran;
      }
      else if (intran.pub && intran.typeofcompare == OperandType.stringtype)
      {
        publicsym = publicsym ?? intran;
      }
      else if (intran.entrytype == 'Y' && (lookingatyou == null || lookingatyou.ext.Systematic) && intran.defined && intran.desc=="'Looking At You'")
        lookingatyou = intran;
      if (intran.enumerated && intran.formula != null && intran.formula.bytecode != null && intran.editable)
      {
        // The list is created lazily, so enumOnCommit remains null, not empty, when no editable
        // enumerated symbol with compiled bytecode has been seen.
        enumOnCommit = enumOnCommit ?? new List<SymbolInfo>();
        enumOnCommit.Add(intran);
      }

    }

  }
  /// <summary>
  /// Every access locks on the instance. Both collections stay null until the first FindOrAdd, and
  /// Clear returns them to that state.
  /// </summary>
  public class ProfileDict
  {
    Dictionary<string, Profile> _me = null;
    /// <summary>
    /// Holds the same Profile objects as _me in the order they were first added.
    /// </summary>
    List<Profile> strictorder = null;
    public void Clear()
    {
      lock (this) { _me = null; strictorder = null; }

    }

    /// <summary>
    /// The lock is held while the list is copied, so callers get a snapshot they can iterate while
    /// other threads add profiles. Before any add it returns a new empty list.
    /// </summary>
    internal List<Profile> Values
    {
      get
      {
        lock (this)
        {
          if (strictorder == null) return new List<Profile>();
          return strictorder.ToList();
        }
      }
    }
    /// <summary>
    /// A null key or a never-populated map returns false instead of reaching Dictionary, which
    /// throws on a null key.
    /// </summary>
    public bool ContainsKey(string s)
    {
      if (s == null) return false;
      lock (this)
      {
        if (_me == null) return false;
        return _me.ContainsKey(s);
      }
    }
    /// <summary>
    /// A missing or null name yields null rather than KeyNotFoundException.
    /// </summary>
    public Profile this[string s]
    {
      get
      {
        if (s == null) return null;
        lock (this)
        {
          if (_me == null) return null;
          Profile res;
          if (!_me.TryGetValue(s, out res)) return null;

          return res;

        }
      }
    }
    /// <summary>
    /// fwdref distinguishes a forward reference (true), a real declaration (false) and a plain use
    /// (null). A new name is stored with fwdref ?? false. For an existing name only a declaration
    /// matters. For example, FindOrAdd("A", true, pf) creates a forward reference, and
    /// FindOrAdd("A", false, pf) then clears the flag. A further FindOrAdd("A", false, pf) throws
    /// the duplicate-declaration exception.
    /// </summary>
    public Profile FindOrAdd(string s, bool? fwdref, Platform pf)
    {
      if (s == null) return null;
      Profile res;

      lock (this)
      {
        if (_me == null)
        {
          _me = new Dictionary<string, Profile>();
          strictorder = new List<Profile>();// can use _me.Values, but want to ensure consistent ordering between builder and reader
        }
        if (!_me.TryGetValue(s, out res))
        {
          _me[s] = res = new Profile { ext = new Extension(s), within = pf, fwdref = fwdref.GetValueOrDefault() };
          strictorder.Add(res);
          // The platform is flagged as modified only when a profile is actually created.
          pf.modified = true;
        }
        else if (fwdref.HasValue && !fwdref.Value)
        {
          if (!res.fwdref) throw new Exception("Attempt to declare profile " + s + " a second time");
          else res.fwdref = false;
        }
      }
      return res;

    }
  }
  /// <summary>
  /// The instance lookup methods resolve their repository through Scope, so they only work on a
  /// thread whose context yields an EnhancedSyncContext with a session. The static overloads take
  /// the repository explicitly.
  /// </summary>
  public class Resolver : ILookupTran, ILookupSymbol
  {
    static public Repository Scope
    {
      get
      {
        // The current context is used if it is an EnhancedSyncContext. Otherwise
        // EnhancedSyncContext.Cur() is tried, and the exception text records which of the two
        // failed.
        SynchronizationContext ctxt = SynchronizationContext.Current;
        EnhancedSyncContext v = ctxt as EnhancedSyncContext ?? EnhancedSyncContext.Cur(); ;
        if (v == null)
          if (ctxt != null)
            throw new Exception("Unable to resolve session: Synchronization context is not an EnhancedSyncContext. It is " + ctxt.GetType().Name);
          else throw new Exception("Unable to resolve session: Synchronization context is null");
        var res = v.Session;
        if (res == null) throw new Exception("Unble to resolve session: The EnhancedSyncContext contains a null session identifier.");
        return res;
      }
    }

    /// <summary>
    /// Top always goes to the in-process repository and SessionOnly to start itself. Any other
    /// level prefers a "TargetInfo" repository stored in start and falls back to start, so ToTarget
    /// without TargetInfo simply returns start.
    /// </summary>
    static public Repository bestplace(Repository start, ResolvingLevels l)
    {
      if (l == ResolvingLevels.Top) return Repository.InProcess;
      else if (l == ResolvingLevels.SessionOnly) return start;
      Repository res = start.Get<Repository>("TargetInfo");
      if (res != null) return res;
      return start;
    }

    static public SymbolInfo OnLookupQuestion(Repository sess, Action a, string sym)
    {
      sess = bestplace(sess, ResolvingLevels.ToTarget);
      // The answer comes from whatever handler the repository has registered under
      // "OnLookupQuestion". The handle's callback is passed along with the symbol name.
      return sess.Call<Action, string, SymbolInfo>("OnLookupQuestion", a, sym);
    }
    public SymbolInfo OnLookupQuestion(Action a, string sym)
    {
      return OnLookupQuestion(Scope, a, sym);
    }

    public ISymbol LookupSymbol(IHandle h, string sym)
    {
      var hnd = h;
      Action xx = null;
      // The first non-null of FastChanged, Changed and Ready becomes the callback. A null handle
      // sends a null callback.
      if (hnd != null) xx = hnd.FastChanged ?? hnd.Changed ?? hnd.Ready;
      return this.OnLookupQuestion(xx, sym);
    }

    /// <summary>
    /// As Platform.SymbolFor: "name:rest" goes to the lookup registered under name, any other path
    /// resolves its last part.
    /// </summary>
    public ISymbol SymbolFor(IHandle h, string str)
    {
      if (string.IsNullOrEmpty(str)) return null;
      if (str.Contains(':'))
      {
        // With a count of 2 only the first colon splits, so "a:b:c" looks up the function
        // registered as "a" and passes it "b:c".
        string[] p = str.Split(new[] { ':' }, 2);
        ExtendedDataSpace.InitAttribute.LookupFunc lf = ExtendedDataSpace.InitAttribute.MapLookup(p[0]);
        // An unregistered prefix gives null rather than an exception.
        return lf == null ? null : lf(h, p[1], this);
      }
      // "x/y/z" looks up "z". A string without a slash is looked up whole.
      return LookupSymbol(h, str.Split('/').Last());
    }


    static public Tran OnLookupTran(Repository sess, string sym)
    {
      sess = bestplace(sess, ResolvingLevels.ToTarget);
      return sess.Call<string, Tran>("OnLookupTran", sym);
    }
    public Tran OnLookupTran(string sym)
    {
      return OnLookupTran(Scope, sym);
    }
    

    public ITran LookupTran(string s)
    {
      return this.OnLookupTran(s);

    }

    static public bool VerifyProfile(Repository sess, string ext)
    {
      sess = bestplace(sess, ResolvingLevels.ToTarget);
      return sess.Call<string, bool>("VerifyProfile", ext);
    }
    public bool VerifyProfile(string ext)
    {
      return VerifyProfile(Scope, ext);
    }

    bool ILookupTran.VerifyProfile(string s)
    {
      return this.VerifyProfile(s);
    }



    public object SimpleSpecialData(string name, System.Collections.IEnumerable enumargs, object cx, IHandle h)
    {
      // Without a hook the result is null, not an exception.
      if (this.OnSpecialDataFunction == null) return null;
      Op[] args = new Op[0];
      // Elements that are not Op are dropped by OfType, and a null sequence becomes an empty
      // array. A handle that is not a Handle reaches the hook as null.
      if (enumargs != null) args = enumargs.OfType<Op>().ToArray();
      Handle hnd = h as Handle;
      return this.OnSpecialDataFunction(name, args, cx, hnd);
    }
    public object SpecialData(string name, System.Collections.IEnumerable args, object ctxt, IHandle notif)
    {
      return this.SimpleSpecialData(name, args, ctxt,notif);
    }


    static public string ResourceDir(Repository r)
    {
      r = bestplace(r, ResolvingLevels.ToTarget);
      // The target name read here is the same one OnGetTarget returns. An empty or missing name
      // ends with null.
      string s = r.Get<string>("Target");
      if (string.IsNullOrEmpty(s)) return null;
      string s1 = Values.StaticResource(s, "f");

      // Values.StaticResource is asked for a file named "f", and the trailing 'f' characters are
      // trimmed from the path it returns to keep the leading part.
      return s1.TrimEnd(new char[] { 'f' });
    }
    public string ResourceDir()
    {
      return ResourceDir(Scope);
    }


    static public string OnGetTarget(Repository r)
    {
      r = bestplace(r, ResolvingLevels.ToTarget);
      return r.Get<string>("Target");
    }
    public string OnGetTarget()
    {
      return OnGetTarget(Scope);
    }

    /// <summary>
    /// Resolved through Scope on every read, so it throws outside a session context.
    /// </summary>
    public string Target { get { return this.OnGetTarget(); } }

  // Event Hooks

    public Func<ushort, Op> OnGetEnvironmentVar = null;
    /// <summary>
    /// Every hook is null until it is assigned or SetDefaults runs, and Copy shares them by
    /// reference.
    /// </summary>
    public Func<object, string, List<Op>, object> OnInterop = null;
    public Func<object> OnGetMainCOMObject = null;
    public Func<object> OnGetDefaultObject = null;
    public Func<object[]> OnGetAllObjects = null;
    public Action OnUnlockSymbols = null;
    public Action<string> OnDebugString = null;
    public Action<Exception> OnDebugException = null;
    public Func<List<string>> GetDebugStrings = null;
    public Func<object, string, Op> OnDivert = null;
    public Func<object, ushort, Op> OnGuide = null;
    public Func<object, ushort, Op> OnProjection = null;
    public ResolvingMathFunction OnMathFunction=null;
    public Func<string, Op[], string> OnStringFunction = null;
    public Func<string, Op> OnFeature = null;
    public Func<char, Op> OnWantObject = null;
    public ResolvingOpFunction OnSpecialDataFunction = null;
    public Action<bool> OnEnableDependencies = null;
    public ResolvingQuery OnQuery = null;
    public ResolvingSimulation OnSimulate=null;

    /// <summary>
    /// SetDefaults does not set this hook, so it keeps whatever value it had.
    /// </summary>
    public Action<Evaluator, int> NonDeterministic = null;


    /// <summary>
    /// SetDefaults leaves this hook untouched too, yet LinkValueIn calls it for every string input
    /// that TestObjectValidity rejects.
    /// </summary>
    public Func<string, ListExpr> OnDeserializeObjects = null;

    public Func<object, bool> TestObjectValidity = null;
    public Func<object, bool, DateTime> OnGetModifyTime = null;
    public Func<int> OnConnectionCount = null;

    public Func<string> WorkingDir = null;
    public Func<object> GetUser = null;
    // When a script respects a datum, register so; and likewise when a script itself is loaded
    public Action<object, SymbolInfo> DataUsed = null;
    public Action<object, string> ScriptUsed = null;

    /// <summary>
    /// Only delegate references are copied. Hooks that SetDefaults bound to instance methods, such
    /// as DfltSpecial or WorkingDir, still run against the resolver they were taken from.
    /// </summary>
    public Resolver Copy()
    {
      Resolver r = new Resolver();
      r.OnGetEnvironmentVar = this.OnGetEnvironmentVar;
      r.OnInterop = this.OnInterop;
      r.OnGetMainCOMObject = this.OnGetMainCOMObject;
      r.OnGetDefaultObject = this.OnGetDefaultObject;
      r.OnGetAllObjects = this.OnGetAllObjects;
      r.OnUnlockSymbols = this.OnUnlockSymbols;
      r.OnDebugString = this.OnDebugString;
      r.OnDebugException = this.OnDebugException;
      r.GetDebugStrings = this.GetDebugStrings;
      r.OnDivert = this.OnDivert;
      r.OnGuide = this.OnGuide;
      r.OnProjection = this.OnProjection;
      r.OnMathFunction = this.OnMathFunction;
      r.OnStringFunction = this.OnStringFunction;
      r.OnFeature = this.OnFeature;
      r.OnWantObject = this.OnWantObject;
      r.OnSpecialDataFunction = this.OnSpecialDataFunction;
      r.OnEnableDependencies = this.OnEnableDependencies;
      r.OnQuery = this.OnQuery;
      r.OnSimulate = this.OnSimulate;
      r.NonDeterministic = this.NonDeterministic;
      r.OnDeserializeObjects = this.OnDeserializeObjects;
      r.TestObjectValidity = this.TestObjectValidity;
      r.OnGetModifyTime = this.OnGetModifyTime;
      r.OnConnectionCount = this.OnConnectionCount;
      r.WorkingDir = this.WorkingDir;
      r.GetUser = this.GetUser;
      r.DataUsed = this.DataUsed;
      r.ScriptUsed = this.ScriptUsed;
      return r;
    }
    /// <summary>
    /// Apart from the lambdas, the defaults answer with an operand whose type and TriState describe
    /// how constant the result would be, computed without reading real data.
    /// </summary>
    public void SetDefaults()
    {
      this.OnGetEnvironmentVar = (shrt) => new StringOp(TriState.NonConst);
      this.OnInterop = (comobj, mthdnm, listofops) => "OBJECT";
      this.OnGetMainCOMObject = () => "OBJECT";
      this.OnGetDefaultObject = () => null;
      this.OnGetAllObjects = () => new Object[0];
      this.OnUnlockSymbols = () => { };
      this.OnDebugString = (string strval) => { };
      this.OnDebugException = (exp) => { };
      this.GetDebugStrings = () => new List<string>();
      this.OnDivert = DfltDivert;
      this.OnGuide = DfltGuide;
      this.OnProjection = (a, b) => new StringOp(TriState.CSense);
      this.OnMathFunction = (a, b, c, d) => decimal.Zero;
      this.OnStringFunction = (name, array) => string.Empty;
      this.OnFeature = (nm) => new NumericOp(TriState.NonConst);
      this.OnWantObject = DfltWantObject;
      this.OnSpecialDataFunction = DfltSpecial;
      this.OnEnableDependencies = (bool boolval) => { };
      this.OnQuery = DfltQry;
      this.OnSimulate = DfltSimulate;
      this.TestObjectValidity = (ob) => false;
      this.OnGetModifyTime = (ob, creation) => DateOp.minimumdate;
      this.OnConnectionCount = () => 1;
      // Bound to ResourceDir, so calling WorkingDir needs a session context through Scope.
      this.WorkingDir = this.ResourceDir;
      this.GetUser = () => null;
      this.DataUsed = (b, fo) => { };
      this.ScriptUsed = (cx, scr) => { };

    }
    Op DfltDivert(object ignored, string id)
    {
      // Only ids of the form "$$" plus a decimal number are accepted. Convert.ToUInt16 then throws
      // on non-digits or values above 65535.
      if (id == null || id.Length < 3 || id[0] != '$' || id[1] != '$')
      {
        throw new Exception("Divert not implemented");
      }
      id = id.Substring(2);
      UInt16 num = System.Convert.ToUInt16(id);
      // These are the ones that map from Divert symbol to target data type
      switch (num)
      {
        // For example "$$113" strips to 113 and yields a DateOp. Any number not listed throws.
        case 111:
        case 112:
        case 128:
        case 129:
        case 133:
        case 135:
          return new StringOp(TriState.CSense);
        case 113:
        case 114:
          return new DateOp(TriState.CSense);
        case 120:
          return new NumericOp(TriState.NonConst);
        default:
          throw new Exception("Divert not implemented");

      }
    }
    Op DfltGuide(object ignore, UInt16 num)
    {
      // 4 and 6 give strings, and every other number gives a list.
      switch (num)
      {
        case 4:
        case 6:
          return new StringOp(TriState.CSense);
        default:
          return new ListOp(TriState.CSense);
      }
    }

    /// <summary>
    /// Nothing is evaluated here. Each case returns an operand of the function's result type whose
    /// constancy follows from the arguments, and most cases index args directly, so they require
    /// that many arguments.
    /// </summary>
    Op DfltSpecial(string nm, Op[] args, object ctxt, Handle notif)
    {

      switch (nm)
      {
        case "CreditLiab":
          TriState levelofconstance = TriState.NonConst;
          // The result is constant when args[0] is constant and is either not logic or paired with
          // a constant args[1]. It is also constant when args[0] varies but args[1] is constant
          // and not logic. For example, a constant logic args[0] with a varying args[1] stays
          // NonConst.
          if (args[0].constant) {if (!args[0].logic || args[1].constant ) levelofconstance = TriState.Constant; } 
          else if (args[1].constant && !args[1].logic) levelofconstance = TriState.Constant;
          return new ListOp(levelofconstance);

        case "GetSandBox":
          return new StringOp(TriState.NonConst); // path(s) inevitably differ from run to run
        case "getPresets":
          return new StringOp(string.Empty);
        case "getPresetTags":
          return new ListOp(TriState.NonConst);
        case "RD_Rate":
          return new NumericOp(TriState.NonConst);
        case "RD_Decision":
          return new StringOp(string.Empty);
        case "restrict":
          return new StringOp(string.Empty);
        case "Reference":
          return new StringOp(string.Empty);
        case "ReachedDate":
          return new NumericOp(TriState.NonConst);
        case "SetValueOf":
          return new StringOp(TriState.NonConst);
        case "Enumerate":
          // The list inherits the constancy of its first argument.
          return new ListOp(args[0].State);
        case "Events":
          if (args[0].constant || args[1].constant) // constant FALSE!
          {
            return new ListOp(TriState.Constant);
          }
          else
          {
            // The two lists are followed back through the symbols "$$21" and "$$20" respectively
            // and then intersected. The result is marked constant because it is carried as an
            // expression rather than data.
            var nd1 = new ListExpr();
            nd1.type = ListExpr.NodeType.FollowBack;
            nd1.left = (args[0] as ListOp).expr;
            nd1.plainargs = OnLookupQ(notif, "$$21");
                        
            var nd2 = new ListExpr();
            nd2.type = ListExpr.NodeType.FollowBack;
            nd2.left = (args[1] as ListOp).expr;
            nd2.plainargs = OnLookupQ(notif, "$$20");
                      
            var nd3 = new ListExpr();
            nd3.type = ListExpr.NodeType.Intersect;
            nd3.left = nd1;
            nd3.right = nd2;
            var resval = new ListOp(TriState.Constant);
            resval.expr = nd3;
            return resval;
          }
      

        case "Interpolate":
          // A constant third argument gives an empty string. Otherwise the three states are
          // combined with a bitwise OR.
          if (args[2].State == TriState.Constant) return new StringOp(string.Empty);
          else return new StringOp(args[0].State | args[1].State | args[2].State);

        case "VariationOfParameters":
          // args[2] is a string, because it is used for its name
          StringOp name = (StringOp)args[2];
          // The symbol named by args[2] supplies the result type through a clone of its default
          // datum. The cast throws if args[2] is not a StringOp.
          var s = OnLookupQ(notif, name.str);
          var z = s.DfltDat.Clone();
          z.State = args[1].State | args[0].State;
          return z;
        case "ForceCache":
          var val = args[1];
          StringOp name1 = (StringOp)args[2];
          var s1 = OnLookupQ(notif, name1.str);
          var z1 = s1.DfltDat.Clone();
          z1.State = args[0].State;
          // The value must have exactly the runtime type of the symbol's default datum. A string
          // value for a numeric symbol throws here.
          if (z1.GetType() != val.GetType())
          {
            throw new Exception("Symbol " + s1 + " cannot be assigned a value of type " + val.GetType());
          }
          return z1;

        default:
          throw new Exception("Unknown special data function: " + nm);

      }
    }
    /// <summary>
    /// 'u' and 'r' select user or root loading. Any other character leaves the expression type the
    /// ListOp constructor gave it.
    /// </summary>
    Op DfltWantObject(char c)
    {
      var ch = new ListOp(TriState.NonConst); ;
      if (c == 'u') ch.expr.type = ListExpr.NodeType.LoadUser;
      else if (c == 'r') ch.expr.type = ListExpr.NodeType.LoadRoot;
      return ch;
    }
    public Op DfltQry(object context, ListOp lop, SymbolInfo fo, char c, Handle notif)
    {

      // This check runs before the switch, so even the 'L' and 't' cases, which return null, need
      // both arguments.
      if (lop == null || fo == null) throw new Exception("Query requires both a list and a symbol");
      switch (c)
      {
        case '+':
          {
            var oo = fo.DfltDat.Clone();
            oo.State = lop.State;
            return oo;
          }
        case 's':
        case 'c':
          {
            return new StringOp(lop.State);
          }
        case 'L':
          {
            return null;

          }
        case 't':
          {
            return null;
          }
        case 'd':
          {
            return new DateOp(lop.State);
          }
        case 'e':
          {
            // A constant list yields the constant number 1. Otherwise the number takes the list's
            // constancy.
            if (lop.constant) return new NumericOp(decimal.One);
            return new NumericOp(lop.State);
          }
        default:
          throw new Exception("No such statistic: " + c);


      }
    }
    /// <summary>
    /// The arguments are ignored. The result is always a varying list whose expression is a
    /// Projection node.
    /// </summary>
    Op DfltSimulate(Handle notif, Resolver r, object ctxt, string nm, ListOp cop, string varia)
    {
      var resval = new ListOp(TriState.NonConst);
      resval.expr.type = ListExpr.NodeType.Projection;
      return resval;

    }
    /// <summary>
    /// For example "ctplus:a/b" becomes ResourceDir combined with "a/b", or just "a/b" when no
    /// resource directory resolves. Strings without the prefix are returned as they are.
    /// </summary>
    public string actualPath(string s)
    {
      if (s == null) return s;
      const string prefix = "ctplus:";
      if (!s.StartsWith(prefix)) return s;
      var sp = this.ResourceDir();
      s = s.Substring(prefix.Length);
      if (string.IsNullOrEmpty(sp)) return s;
      return System.IO.Path.Combine(sp, s);
    }

    static public Op OnGetData(IHandle notif, object bnode, SymbolInfo sym)
    {
      if (sym == null) return null;
      var b = bnode as BriveRex.CTDataProviderBase;
      // Without a data provider the symbol's default datum is cloned, so the caller gets a
      // correctly typed operand with default content.
      if (b == null) return sym.DfltDat.Clone();

      var mdx = b.GetStep(notif, sym);
      // The provider's raw step value is converted according to the symbol's compare type, with
      // the provider as context for list parsing.
      return ToOperand(mdx, sym.typeofcompare, b);
    }
    static public Op ToOperand(object ob, OperandType t, BriveRex.CTDataProviderBase convContext)
    {
      // Respects the possibility that we don't know the return type until we get the answer

      switch (t)
      {
        case OperandType.stringtype:
          {
            // An Exception is not special-cased in this branch, so it becomes its ToString text
            // like any other object.
            if (ob == null) return new StringOp(TriState.Constant);
            else if (ob is StringOp) return ob as StringOp;
            else if (ob is BriveRex.IndeterminateValue)
            {
              var idv = new StringOp(TriState.Constant);
              idv.indeterminate = true;
              return idv;
            }
            return new StringOp(ob.ToString());
          }
        case OperandType.numeric:
          {
            // Strings are parsed through NumericOp.Input. Other objects go through
            // Convert.ToDecimal, so an int 5 becomes 5m and a non-convertible type throws.
            if (ob == null || ob is Exception) return new NumericOp();
            else if (ob is NumericOp) return ob as NumericOp;
            else if (ob is Decimal) return new NumericOp((Decimal)ob);
            else if (ob is String)
            {
              NumericOp r1 = new NumericOp();
              r1.Input(ob as String);
              return r1;
            }
            else if (ob is BriveRex.IndeterminateValue)
            {
              var idv = new NumericOp();
              idv.indeterminate = true;
              return idv;
            }
            else
            {
              var v3 = Convert.ToDecimal(ob);
              return new NumericOp(v3);
            }
          }
        case OperandType.date:
          {
            return DateOp.FromObject(ob);
          }
        case OperandType.comobject:
          {
            // Any other object is wrapped as the COM operand's payload.
            if (ob == null || ob is Exception) return new COMOp();
            else if (ob is COMOp) return ob as COMOp;
            else if (ob is BriveRex.IndeterminateValue)
            {
              var idv = new COMOp();
              idv.indeterminate = true;
              return idv;
            }
            return new COMOp { o = ob };
          }
        case OperandType.xmltype:
          {
            // Strings and ExplicitBlank are parsed from their text. Unhandled types throw instead
            // of being wrapped.
            if (ob == null || ob is Exception) return new XmlOp();
            else if (ob is XmlOp) return ob as XmlOp;
            else if (ob is XFrag) return new XmlOp(ob as XFrag);
            else if (ob is XElement) return new XmlOp(ob as XElement);
            else if (ob is String || ob is BriveRex.ExplicitBlank)
            {
              XmlOp ch = new XmlOp();
              ch.Input(ob.ToString());
              return ch;
            }
            else if (ob is BriveRex.IndeterminateValue)
            {
              var idv = new XmlOp();
              idv.indeterminate = true;
              return idv;
            }
            else throw new Exception("Unable to convert value of type "+ob.GetType().Name+" to  Xml");

          }
        case OperandType.list:
          if (ob == null || ob is Exception || ob is BriveRex.ExplicitBlank) return new ListOp(TriState.Constant); // there never is no list - if not explicit, then its a blank.
          else if (ob is ListOp) return ob as ListOp;
          else
          {
            // Only a string with a provider is handed to ConvertToList. A string without one falls
            // through to the exception, since a string is not a sequence of providers.
            if (ob is string && convContext != null)
            { // Could be a list expression, 
              ob = convContext.ConvertToList(ob);
            }
            if (ob is IEnumerable<BriveRex.CTDataProviderBase>)
            {
              var ql = ob as IEnumerable<BriveRex.CTDataProviderBase>;
              var res1 = new ListOp(TriState.Constant);
              res1.SetList(ql);
              return res1;
            }
            else if (ob is BriveRex.IndeterminateValue)
            {
              var idv = new ListOp(TriState.Constant);
              idv.indeterminate = true;
              return idv;
            }

            throw new Exception("Unable to convert value of type " + ob.GetType().Name + " to List");
          }
        default:
          throw new Exception("No conversions available to operand of type " + t);
      }
    }

    /// <summary>
    /// This is roughly the reverse of ToOperand and yields the plain .NET value for an operand. An
    /// explicit blank takes priority over the operand's type.
    /// </summary>
    static public object BestReturnType(Op fop)
    {
      if (fop == null) return null;
      else if (fop.plicit) return BriveRex.ExplicitBlank.Value;
      else if (fop is StringOp)
        return (fop as StringOp).str;
      else if (fop is NumericOp)
      {
        var n = fop as NumericOp;
        // The underlying object, when present, is preferred over the decimal.
        if (n.underlying != null) return n.underlying;
        return n.num;
      }
      else if (fop is DateOp)
      {
        DateTime d = (fop as DateOp).dt;
        // Dates at or below the minimum year are treated as unset and returned as an empty string.
        if (d.Year <= DateOp.minimumYear) return string.Empty;
        else return d;
      }
      else if (fop is ListOp)
      {
        var q = fop as ListOp;
        // Only a statically loaded list built on a List<object> produces items. Anything else
        // gives an empty provider array, and elements that are not providers become null entries.
        if (q.expr == null || q.expr.type != ListExpr.NodeType.LoadStatic)
          return new BriveRex.CTDataProviderBase[0];
        var res1 = q.expr.args as List<object>;
        if (res1 == null || res1.Count == 0) return new BriveRex.CTDataProviderBase[0];
        BriveRex.CTDataProviderBase[] a1 = new BriveRex.CTDataProviderBase[res1.Count];
        int i1 = 0;
        foreach (var ob in res1) a1[i1++] = ob as BriveRex.CTDataProviderBase;
        return a1;
      }
      else if (fop is XmlOp)
        return new XFrag((fop as XmlOp).GetContainer());
      else if (fop is COMOp)
        return (fop as COMOp).o;
      else return fop;


    }
    /// <summary>
    /// The result is a single live object, null, or an Exception that is returned rather than
    /// thrown. Strings are first deserialized and must produce a static list.
    /// </summary>
    public object LinkValueIn(object o)
    {
      if (o == null) return o;
      if (this.TestObjectValidity(o)) return o;
      if (o is string)
      {
        var str = o as string;

        var q = this.OnDeserializeObjects(str);
        if (q == null) return null;
        if (q.type == ListExpr.NodeType.LoadStatic)
          o = q.args;
        else
          return new Exception("Invalid value");
      }
      if (o is System.Collections.IEnumerable)
      {
        var ab = o as System.Collections.IEnumerable;
        var ator = ab.GetEnumerator();
        // An empty sequence gives null. The result is its element only when there is exactly one
        // element and TestObjectValidity accepts it. Two valid elements, for example, end in the
        // "Invalid value" exception.
        if (!ator.MoveNext()) return null;
        var objext = ator.Current;
        if (objext != null && this.TestObjectValidity(objext) && !ator.MoveNext())
          return objext;
      }
      return new Exception("Invalid value");


    }
    public SymbolInfo OnLookupQ(Handle h, string v)
    {
      if (h == null) return this.OnLookupQuestion((Action)null, v);
      // Unlike LookupSymbol, only Ready is passed as the callback, never FastChanged or Changed.
      return this.OnLookupQuestion(h.Ready, v);

    }
  }
}

/*
 * Interprets parsed DoScript statement trees against a dictionary that doubles as the variable
 * scope, mapping a set of reserved names onto fields, handles and computed values. Feed and
 * Execute walk statements and share one FlowControl state that records jumps, breaks and returns.
 * ExprValue evaluates expressions, reading or calling dotted names through Decompose and assigning
 * through Compose. Those walks cross nested environments, late-bound COM objects and reflected
 * .NET properties and methods. Most failures become Exception values rather than throws; Err also
 * stops the script and reports the error. The static GetString, GetDecimal and GetDate helpers
 * coerce script values, which are mostly strings such as "yes" and "no".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DoScript
{
  [Extension]
  public partial class Environment : Dictionary <string,object>, IDoEnvironment, INotifyPropertyChanged
  {
    /// <summary>
    /// Binds the current thread's tracked-job session to the session of c, but only when c is a
    /// BriveRex.CTDataProviderBase; any other value, including null, leaves the thread session
    /// unchanged.
    /// </summary>
    static public void CompensateSession(object c)
    {
      BriveRex.CTDataProviderBase o = c as BriveRex.CTDataProviderBase ;
      if (o!=null) CT.TrackedJob.SessionForThread = o.Session;
    }

    public string Identity = null;
    /// <summary>
    /// Form class cache that Gfc fills at most once; MyFormClass falls back to it when the control
    /// yields no form class, so it may still be null.
    /// </summary>
    CT.ISymbol formclass = null;
    /// <summary>
    /// Holds the Ready and Changed callbacks and the Indeterminate flag behind Allhandles,
    /// Readyhandle, Dependencyhandle and DataNotReady; GetCompany passes it to asynchronous
    /// lookups.
    /// </summary>
    CT.IHandle fullhandle = new CT.Handle();
    public object Context = null, Vent = null;
    public bool Synchronous = true;
    public object Newvalue = null;
    public ComGateway Gateway = null;
    /// <summary>
    /// Label text set by a JumpStatement; while state is Jumped, Feed skips statements until a
    /// label with this text or a default label appears.
    /// </summary>
    protected string labelseeking = null;
    /// <summary>
    /// Shared by Feed, Execute, Ret and Err: OK runs normally, Jumped skips to a label, Broken
    /// leaves a loop, and Returned stops all further statements.
    /// </summary>
    protected FlowControl state = FlowControl.OK;
    internal CTData.BatchSet collecting = null;

    /// <summary>
    /// The gateway is bound to this environment and is what scripts get when they read "Objects".
    /// </summary>
    public Environment()
    { Gateway = new ComGateway(this); }
    /// <summary>
    /// Shares the handle object, resolver and gateway with basedon rather than cloning them, so
    /// callbacks set through either environment reach both. Dictionary entries, flow state,
    /// Newvalue and the form class cache are not carried over; use CopyProtos or CopyAttribs for
    /// entries.
    /// </summary>
    public Environment(Environment basedon){
      Allhandles = basedon.Allhandles;
      Context=basedon.Context; Vent=basedon.Vent; Synchronous=basedon.Synchronous;
      Resolver=basedon.Resolver;
      Gateway=basedon.Gateway;
      Identity=basedon.Identity;
    }
    /// <summary>
    /// Copies only entries holding SgmlBlock prototypes, replacing any same-named entry here.
    /// </summary>
    public void CopyProtos(Environment from){
      foreach(string key in from.Keys)
      {
        SgmlBlock blk = from[key] as SgmlBlock;
        if (blk!=null) this[key] = blk;
      }
    }
    /// <summary>
    /// Copies every entry through the indexer, overwriting same-named entries here.
    /// </summary>
    public void CopyAttribs(Environment from){
      foreach(string key in from.Keys)
      {
        this[key] = from[key];
      }
    }

    public object MyControl
    {
      get {return this["thisControl"];}
      // Ignores a value equal to the current one, so the change notification fires only on a real
      // change.
      set {if (Object.Equals(value,MyControl)) return; this["thisControl"] = value; _Raise("MyControl");}
    }
    internal object getMyControl() {
      return PropertyValue(this,"MyControl");
    }
    /// <summary>
    /// A page number from the control wins only when it is above 1 or negative. For 0, 1 or none, a
    /// nonzero "thisPage" entry is used instead, else 1. Example: control on page 1 with thisPage
    /// "3" gives 3; no control and no thisPage gives 1.
    /// </summary>
    public int MyPage
    {
      get
      {
        object o = this.getMyControl();
        int pageof = Extenders.Extension.GetPageNumber(o)??0;
        if (pageof>1 || pageof<0) return pageof;
        int pagefromenv = Convert.ToInt32(GetDecimal(this["thisPage"]));
        if (pagefromenv!=0) return pagefromenv;
        return 1;
      }
    }
    /// <summary>
    /// Order tried: a nonzero form number from the control, then the control's own Identifier if it
    /// is a form symbol, then the "thisForm" entry, which may give 0.
    /// </summary>
    public int MyForm
    {
      get {
        object o = this.getMyControl();
        int? formof = Extenders.Extension.GetFormNumber(o);
        if (formof.HasValue && formof.Value!=0) return formof.Value;
        CT.ISymbol sym = o as CT.ISymbol;
        if (sym!=null && sym.isform && sym.Identifier!=0) return sym.Identifier;
        return Convert.ToInt32(GetDecimal(this["thisForm"]));
      }
    }

    /// <summary>
    /// Null unless Context is a data provider.
    /// </summary>
    string Target {get
      {
        BriveRex.CTDataProviderBase cdpb = Context as BriveRex.CTDataProviderBase;
        if (cdpb==null) return null;
        return cdpb.Target;
      }}
    /// <summary>
    /// Does nothing when the cache is already filled, the form number is 0 or less, or there is no
    /// target key, so a later call can still fill it.
    /// </summary>
    void Gfc()
    {
      if (formclass!=null) return;
      int form = this.MyForm;
      if (form<=0) return;
      string enqkey = Target;
      if (String.IsNullOrEmpty(enqkey)) return;
      formclass = Extenders.Extension.GetFormClassGeneral(fullhandle,form,enqkey);
    }
    /// <summary>
    /// A control that is itself a form symbol is its own form class.
    /// </summary>
    public object MyFormClass
    {
      get {
        object ctrl = getMyControl();
        CT.ISymbol sym = ctrl as CT.ISymbol;
        if (sym!=null && sym.isform) return ctrl;
        object c = Extenders.Extension.GetFormClassForControl(ctrl);
        if (c==null) return formclass;
        return c;
      }
    }
    /// <summary>
    /// With no control, or a string in its place, the ordinal comes from the "thisOrdinal" entry.
    /// Input-bound controls supply their own Ordinal; any other control falls back to its Name
    /// property, read through GetInContextAffine.
    /// </summary>
    public string MyOrdinal
    {
      get {
        object ui = getMyControl();
        if (ui==null||ui is string) {
          return GetString(this["thisOrdinal"]);
        }
        else {
          BriveRex.IBindToInput b2i = ui as BriveRex.IBindToInput;
          if (b2i!=null) return b2i.Ordinal;
          else return GetString(CT.EventTargets.GetInContextAffine(ui,()=>PropertyValue(ui,"Name")));
        }
      }
    }
    public bool IAmPrinting
    {
      get {
        return Extenders.Extension.GetIsPrinting(this.getMyControl());
      }
    }
    /// <summary>
    /// Hides the dictionary's indexer, so script reads of reserved names never reach stored
    /// entries. Flags are reported as the strings "yes" or "no". Missing names yield an empty
    /// string instead of throwing, so an absent variable reads the same as an empty one.
    /// </summary>
    public object this[string s]
    {
      get {
        switch(s)
        {
        case "this"        : return Context;
        case "thisEvent"   : return Vent;
        case "thisEnvironment" : return this;
        case "ME"          : return this;
        case "thisFolder"  : return Resolver.OnGetDefaultObject();
        case "thisFormClass": return this.MyFormClass;
        case "thisUser"    : return Resolver.GetUser();
        case "ctplusdir"   : return Resolver.ResourceDir();
        case "workingdir"  : return Resolver.WorkingDir();
        // Builds a fresh handle from the Ready and Changed callbacks only; the flag and
        // FastChanged are not included.
        case "winhandle"   : return new CT.Handle(this.Readyhandle,this.Dependencyhandle);
        case "asynchronous": return YesNo(!this.Synchronous);
        case "DataNotReady": return YesNo(this.DataNotReady);
        case "newvalue"    : return Newvalue;
        case "Objects"     : return this.Gateway;
        case "NoX"         : return new DotSafeClass(this);
        case "IsObject": return "yes";
        case "PrintingPaper": return YesNo(this.IAmPrinting);
        default: object ret; if (!this.TryGetValue(s,out ret)) return string.Empty; return ret;
        }
      }
      set {
        switch(s)
        {
        // On failure the context becomes an Exception value, so later reads of "this" see an error
        // object rather than the previous context. On success it becomes the first data provider
        // the value translates to.
        case "this": if (TranslateAltContext(value,TranslationOptions.None,ref Context) != null) Context = new Exception("Context is undefined"); break;
        case "thisEvent": if (TranslateAltContext(value,TranslationOptions.None,ref Vent) != null) Vent = new Exception("Event is undefined"); break;
        // These names are read-only; assigning to them is silently ignored.
        case "thisUser": case "thisFormClass": case "ME": case "thisEnvironment": break;
        // A single Action becomes both the Ready and Changed callback. A Handle is copied. Null or
        // any other type resets to an empty handle through the Allhandles setter.
        case "winhandle"   : if (value==null) Allhandles = null;
                             else if (value is Action) Readyhandle = Dependencyhandle = value as Action;
                             else if (value is CT.Handle) Allhandles = new CT.Handle(value as CT.Handle);
                             else Allhandles = null;
                             break;
        // Only the exact string "yes" turns asynchronous mode on; anything else, including an
        // empty value, keeps execution synchronous.
        case "asynchronous": Synchronous = (GetString(value) != "yes"); break;
        case "DataNotReady": DataNotReady = (GetString(value) == "yes"); break;
        case "newvalue"    : Newvalue = value; break;
        // Only names not reserved above are stored in the dictionary itself.
        default: base[s] = value; break;
        }
      }
    }
    public CT.IHandle Allhandles {
      get {return fullhandle;}
      // Null is replaced by an empty handle, so fullhandle is never null for the members below.
      set {fullhandle = value; if (fullhandle==null) fullhandle = new CT.Handle();}
    }
    internal bool Anyhandles
    {
      get {
        CT.IHandle h = Allhandles;
        // True when any one of the Changed, Ready or FastChanged callbacks is set.
        if (h.Changed!=null) return true;
        if (h.Ready!=null) return true;
        if (h.FastChanged!=null) return true;
        return false;
      }
    }
    public Action Readyhandle {
      get {return fullhandle.Ready;}
      set {fullhandle.Ready = value;}
    }
    public bool DataNotReady {
      // Requires the handle object to implement IMarkDirty; the explicit cast throws
      // InvalidCastException otherwise.
      get {return ((CT.IMarkDirty)fullhandle).Indeterminate;}
      set {((CT.IMarkDirty)fullhandle).Indeterminate = value;}
    }
    public Action Dependencyhandle {
      get {return this.fullhandle.Changed;}
      set {this.fullhandle.Changed = value;}
    }
    public CT.Resolver Resolver {get;set;}

    /// <summary>
    /// Runs statements in order. A statement is executed only while not Jumped, and the matching
    /// label itself is skipped. Returned ends the feed at once. Broken ends this list but stays set
    /// for the caller, which is Execute's loop or compound handling, to clear.
    /// </summary>
    public void Feed(IEnumerable<DoStatement> list,bool breakable)
    {
      foreach(DoStatement ds in list)
      {
        if (state == FlowControl.Jumped)
        {// await label
          LabelStatement ls = ds as LabelStatement;
          if (ls==null) {continue;}
          // A default label stops the search whatever text the jump carried.
          if (ls.tomatch == labelseeking || ls.IsDefault()) state = FlowControl.OK;
          continue;
        }
        Execute(ds,breakable);
        if (state == FlowControl.Returned) return;
        if (state == FlowControl.Broken) {break;}
      }
    }
    protected void Execute(DoStatement d, bool breakable)
    {
      if (d==null) return;
      if (d is JumpStatement)
      {
        // The target is evaluated as an expression, so a script can jump to a label computed at
        // run time.
        labelseeking = GetString(ExprValue((d as JumpStatement).tolabel));
        state = FlowControl.Jumped;
      }
      else if (d is IfStatement)
      {
        IfStatement ifs = d as IfStatement;
        // Only the exact string "yes" counts as true; every other value, errors included, takes
        // the false branch.
        string flow = GetString(ExprValue(ifs.test));
        if (flow=="yes") Execute(ifs.truecase,breakable);
        else Execute(ifs.falsecase,breakable);
      }
      else if (d is WhileStatement)
      {
        WhileStatement ws = d as WhileStatement;
        // Caps the loop at 10,000 passes; a test that stays "yes" then throws
        // ExcessIterationException instead of returning an error value.
        for(int apnd = 10000;apnd>0;apnd--)
        {
          string flow = GetString(ExprValue(ws.test));
          if (flow != "yes") return;
          Execute(ws.loop,true);
          if (state!=FlowControl.OK)
          {
            // Break or an unresolved jump ends only this loop and is cleared here; Returned is
            // kept so enclosing statements stop too.
            if (state!=FlowControl.Returned) state = FlowControl.OK;
            return;
          }
        }
        throw new ExcessIterationException("While statement reached limit of 10,000 iterations");
      }
      else if (d is ForeachStatement)
      {
        ForeachStatement fs = d as ForeachStatement;
        object groupo = ExprValue(fs.group);
        // An error while evaluating the group goes through Err and sets Returned, so the loop
        // never starts.
        if (state == FlowControl.Returned) return;
        IEnumerable ie = groupo as IEnumerable;
        // Null and non-enumerable groups silently do nothing. A string is enumerable, so a string
        // group loops once per character.
        if (ie==null) return;
        IEnumerator ien = ie.GetEnumerator();
        if (ien == null) return;
        for(int i=0;i<10000;i++)
        {
          if (!ien.MoveNext()) return;
          // Assigned through the indexer, so a loop variable with a reserved name such as
          // "newvalue" goes to its setter instead of the dictionary.
          this[fs.loopvar] = ien.Current;
          Execute(fs.loop,true);
          if (state!=FlowControl.OK)
          {
            if (state!=FlowControl.Returned) state = FlowControl.OK;
            return;
          }
        }
        throw new ExcessIterationException("Foreach statement reached limit of 10,000 iterations");
      }
      else if (d is BreakStatement)
      {
        state = FlowControl.Broken;
      }
      else if (d is CompoundStatement)
      {
        CompoundStatement cs = d as CompoundStatement;
        // Passes breakable down, so a break inside a block nested in a loop still reaches the
        // loop.
        Feed(cs.list,breakable);
        // Outside any loop, a break only leaves this block.
        if (state == FlowControl.Broken && !breakable) state = FlowControl.OK;
        // Still Jumped here means no matching label followed the jump in this list. Clearing it
        // resumes execution after the block, so jumps cannot reach labels in enclosing or earlier
        // statements.
        if (state == FlowControl.Jumped) state = FlowControl.OK;
      }
      else if (d is ValueExpr)
      {
        // Expression statements run for their side effects; the value is discarded.
        ExprValue(d as ValueExpr);
      }
    }
    protected object Ret(object o)
    {
      Newvalue = o;
      state = FlowControl.Returned;
      return o;
    }
    /// <summary>
    /// The exception becomes the result and stops the script. A top-level exception is wrapped with
    /// this environment's details when Identity is set. Exceptions with an inner exception, such as
    /// reflection failures, are reported as they are.
    /// </summary>
    protected object Err(Exception o)
    {
      Newvalue = o;
      state = FlowControl.Returned;
      if (o.InnerException==null && !string.IsNullOrEmpty(Identity))
        CT.ErrorManagement.ReportException(DescriptivEx.Make(this,o.Message));
      else CT.ErrorManagement.ReportException(o);
      return o;
    }

    protected static string YesNo(bool b) {if (b) return "yes"; else return "no";}

    public static string GetString(object o)
    {
      // Null becomes an empty string. IConvertible values go through Convert.ToString, which uses
      // the current culture, so 1.5 may appear as "1,5" in some cultures.
      if (o==null) return string.Empty;
      else if (o is string || o is SgmlBlock) return o.ToString();
      else if (o is IConvertible) return Convert.ToString(o);
      else return o.ToString();
    }
    public static decimal GetDecimal(object o)
    {
      // Null and error values both count as zero.
      if (o==null) return Decimal.Zero;
      else if (o is Exception) return Decimal.Zero;
      string s = o.ToString();
      decimal d;
      if (o is string || o is SgmlBlock)
      {
        // Only a lowercase "0x" prefix is read as hex, into a 32-bit int. "0x1F" gives 31,
        // "0xFFFFFFFF" gives -1, and bad digits give 0. "0X1F" misses this branch and fails
        // decimal parsing, so it also gives 0.
        if (s.StartsWith("0x"))
        {
          s = s.Substring(2);
          int ihex=0;
          if (!Int32.TryParse(s,System.Globalization.NumberStyles.HexNumber,null,out ihex)) ihex=0;
          return Convert.ToDecimal(ihex);
        }
        // NumberStyles.Any with the current culture accepts signs, currency symbols, thousands
        // separators and exponents; unparseable text gives 0.
        if (!Decimal.TryParse(s,System.Globalization.NumberStyles.Any,null,out d)) d=0;
        return d;
      }
      else if (o is IConvertible) return Convert.ToDecimal(o);
      else if (Decimal.TryParse(s,out d)) return d;
      else return Decimal.Zero;
    }
    public static DateTime GetDate(object o)
    {
      CT.DateOp bd;
      if (o == null) {bd = new CT.DateOp(CT.TriState.tsNull); return bd.dt;}
      // DateTime values are converted to UTC; ToUniversalTime treats an unspecified kind as local
      // time.
      if (o is DateTime) return ((DateTime)o).ToUniversalTime();
      else if (o is CT.DateOp) return (o as CT.DateOp).dt;
      bd = new CT.DateOp(CT.TriState.tsNull);
      string s = GetString(o);
      bd.Input(s);
      // Falls back to the framework parser only when DateOp left its lower-limit value for
      // non-empty text. The fallback tolerates extra whitespace, does not fill in today's date,
      // and treats the text as local time before converting it to UTC.
      if (bd.islowerlimit && !String.IsNullOrEmpty(s))
      {
        DateTime dt2 = CT.DateOp.minimumdate;
        if(DateTime.TryParse(s,null,
          System.Globalization.DateTimeStyles.AllowLeadingWhite |
          System.Globalization.DateTimeStyles.AllowTrailingWhite |
          System.Globalization.DateTimeStyles.AllowInnerWhite |
          System.Globalization.DateTimeStyles.NoCurrentDateDefault |
          System.Globalization.DateTimeStyles.AdjustToUniversal |
          System.Globalization.DateTimeStyles.AssumeLocal
          ,out dt2)) return dt2;
      }
      return bd.dt;
    }
    object GetCompany()
    {
      BriveRex.CTDataProviderBase cdpb = Context as BriveRex.CTDataProviderBase;
      // Returned as a value, not thrown, like the other failures here.
      if (cdpb==null) return new Exception("Company context unknown");
      object o ;
      if (Synchronous) o = cdpb.GetValueOf("presentationDS:Company");
      else {
        // In asynchronous mode the handle travels with the request; if the handle is then marked
        // indeterminate, null signals that the data is not ready yet.
        o = cdpb.GetValueOf(fullhandle,"presentationDS:Company");
        if (((CT.IMarkDirty)fullhandle).Indeterminate) return null;
      }
      if (o==null) return string.Empty;
      if (o is Exception) return o;
      return o.ToString();
    }

    /// <summary>
    /// Returns an Exception describing a failure, or null. Null does not mean m was found: with no
    /// arguments only an exact parameterless overload is taken, so other overloads leave m null.
    /// Without overloads, the single method is returned whatever its parameter count, and Decompose
    /// checks the counts.
    /// </summary>
    protected static Exception GetBestMethod(Type t,string nam, object[] args, string overallnam, out MethodInfo m)
    {
      m = null;
      int len = args.Length;
      bool wasambig = false;
      try {
        if (len==0) m = t.GetMethod(nam,Type.EmptyTypes);
        else m = t.GetMethod(nam);
      }
      catch(AmbiguousMatchException) {wasambig = true;}
      if (wasambig)
      {
        // Reached only for overloaded names: keeps overloads whose parameter count matches the
        // argument count, counting all overloads of the name for the message.
        MethodInfo[] cltb = t.GetMethods();
        if (cltb==null || cltb.Length==0) return null;
        List<MethodInfo> xlt = new List<MethodInfo>();
        int cx = 0;
        foreach(MethodInfo mx in cltb)
        {
          if (mx.Name == nam)
          {
            cx++;
            ParameterInfo[] pis = mx.GetParameters();
            int cnt = 0;
            if (pis != null) cnt = pis.Length;
            if (cnt == len) xlt.Add(mx);
          }
        }
        if (xlt.Count>1)
        {
          // Selects among same-count overloads by the runtime types of the arguments, treating
          // null as object.
          Type[] qce = new Type[len];
          // look for types with same name and same count of parameters.
          for(int cj=0;cj<len;cj++)
          {
            object a = args[cj];
            if (a==null) qce[cj] = typeof(System.Object);
            else qce[cj] = a.GetType();
          }
          try {
            m = t.GetMethod(nam,qce);
            if (m==null) return new Exception(overallnam+": more than one method named '"+nam+"' has an argument count of "+len+", and argument types did not select one method over the others");
            return null;
          }
          catch(Exception e2) {return e2;}
        }
        if (xlt.Count<1)
        {
          // Example: three overloads named Add, none taking two arguments, gives "of 3 methods
          // named 'Add', none have an argument count of 2".
          return new Exception(overallnam+": of "+cx+" method" + (cx>1?"s":"") + " named '"+nam+"', none have an argument count of "+len);
        }
        m = xlt[0];
        return null;
      }
      return null;
    }
    protected object ExprValue(ValueExpr v)
    {
      // Each part is turned into a string and joined: "a", 1.5 and null give "a1.5".
      if (v is AppendStatement)
      { // complicated way of catenating strings.
        string s = string.Empty;
        AppendStatement apps = v as AppendStatement;
        foreach(ValueExpr ve in apps.tocombine)
        {
          s += GetString(ExprValue(ve));
        }
        return s;
      }
      else if (v is AssignStatement)
      {
        AssignStatement ass = v as AssignStatement;

        object val = ExprValue(ass.rhs);
        // The assignment's value is what Compose returns: the assigned value, an Exception or
        // null.
        return this.Compose(this,ass.lhs,0,val);
      }
      else if (v is SgmlBlock)
      {
        SgmlBlock proto = v as SgmlBlock;
        // Evaluating a prototype block registers it under its own name, then yields its contents.
        this[proto.name] = proto;
        return proto.contents;
      }
      else if (v is Constant) return (v as Constant).value;
      else if (v is NameToken)
      {
        NameToken n = v as NameToken;
        object[] args = null;
        if (n.funcargs != null)
        {
          args = new Object[n.funcargs.Count];
          int ci = 0;
          foreach(ValueExpr ve in n.funcargs)
          {
            args[ci++] = ExprValue(ve);
            // Arguments are evaluated left to right; an argument that ends the script, for example
            // through Err, stops the call and yields the recorded result.
            if (state==FlowControl.Returned) return Newvalue;
          }
        }
        return Decompose(this,n,0,args);
      }
      // Expression kinds not handled above evaluate to an empty string.
      return string.Empty;
    }
    /// <summary>
    /// Null is assigned as is. Otherwise an incompatible value is converted: enum properties parse
    /// the value's text, for example "Left"; other types use Convert.ChangeType on the underlying
    /// type, so "12" can set an int? property. A conversion or setter failure is returned as an
    /// Exception, without Err, so flow state is unchanged.
    /// </summary>
    object AssignProperty(PropertyInfo pri,object at, object v)
    {
      if (v!=null && !pri.PropertyType.IsAssignableFrom(v.GetType()))
      {
        try {
          if (pri.PropertyType.IsEnum)
            v = Enum.Parse(pri.PropertyType,v.ToString());
          else
            v = Convert.ChangeType(v,Nullable.GetUnderlyingType(pri.PropertyType) ?? pri.PropertyType);
        }
        catch(Exception ue) {return ue;}
      }

      try {
        pri.SetValue(at,v,null);
        return v;
      }
      catch(TargetInvocationException tie) {return tie.InnerException;}
      catch(Exception e) {return e;}
    }
    /// <summary>
    /// Walks the dotted name from level, reading each intermediate part and assigning the last one.
    /// Example: for a.b.c = 5 from this environment, it reads a, then property b on it, then sets c
    /// to 5. A null intermediate value ends the walk silently with null.
    /// </summary>
    object Compose(object at,NameToken n,int level,object v)
    {
      if (at==null) return null;
      if (n==null || n.parts==null) return Err(new Exception("No nametoken to assign to"));
      if (n.funcargs != null) return Err(new Exception("Cannot assign to a function: "+n));
      if (level<0) return null;
      // Only reached when the name has no parts at all.
      if (level>=n.parts.Length) return v;
      string nam = n.parts[level];
      bool last = level == n.parts.Length-1;

      IDoEnvironment ide = at as IDoEnvironment;
      if (ide!=null)
      {
        if (last)
        {
          // Goes through the target's indexer, so reserved names apply, for example assigning
          // "this" switches the context.
          ide[nam] = v;
          return v;
        }
        else
        {
          at = ide[nam];
          return this.Compose(at,n,level+1,v);
        }
      }
      else
      {
        Type t = at.GetType();
        if (t.IsCOMObject)
        {
          if (last)
          {
            try {
              t.InvokeMember(nam,BindingFlags.SetProperty,null,at,new object[]{v});
              return v;
            }
            catch(Exception e) {
              Exception ex = e.InnerException ?? e;
              // COM failures go through Err and stop the script, unlike the reflected property
              // failures below, which are returned as values.
              return Err(new Exception("Error setting COM object property '"+nam+"' in "+n+": "+ex.Message));
            }
          }
          else
          {
            try {
              at = t.InvokeMember(nam,BindingFlags.GetProperty,null,at,new object[0]);
            }
            catch(Exception e) {
              Exception ex = e.InnerException ?? e;
              return Err(new Exception("Error getting COM object property '"+nam+"' in "+n+": "+ex.Message));
            }
            return this.Compose(at,n,level+1,v);
          }
        }

        PropertyInfo pri = t.GetProperty(nam);
        if (pri==null) return new Exception(nam+": No such property in "+n);
        if (last)
        {
          if (!pri.CanWrite) return new Exception(nam+": property not writeable in "+n);
          // The setter runs through GetInContextAffine with the target object, as reads of control
          // names do.
          return CT.EventTargets.GetInContextAffine(at,()=>AssignProperty(pri,at,v));
        }
        if (!pri.CanRead) return new Exception(nam+": property not readable in "+n);
        try {
          at = pri.GetValue(at,null);
        }
        catch(TargetInvocationException tie) {return tie.InnerException;}
        catch(Exception e) {return e;}
        return this.Compose(at,n,level+1,v);
      }
    }
    /// <summary>
    /// True only for COM objects that hand out an IDispatch pointer, which is released at once; any
    /// failure gives false.
    /// </summary>
    private bool HasIDispatch(object o)
    {
      if (o==null) return false;
      Type cls = o.GetType();
      if (!cls.IsCOMObject) return false;
      try {
        IntPtr ip = Marshal.GetIDispatchForObject(o);
        Marshal.Release(ip);
      }
      catch { return false;}
      return true;
    }
    /// <summary>
    /// Reads a dotted name from level, or calls the method named by its last part when arguments
    /// are given. A DotSafeClass wrapper is unwrapped at each level and remembered. Lookups that
    /// fail under it then return its Avert result instead of stopping the script with an error.
    /// </summary>
    private object Decompose(object at,NameToken n,int level,object[] args)
    {
      DotSafeClass unlockto = at as DotSafeClass;
      if (unlockto!=null) at = unlockto.wrapped;
      if (n==null || n.parts==null) return null;
      if (level<0) return null;
      if (level>=n.parts.Length) return at;

      string nam = n.parts[level];
      Type cls = null;
      if (at!=null) cls = at.GetType();

      // Intermediate parts, and a final part without arguments, are read rather than called.
      if (level<n.parts.Length-1 || n.funcargs==null)
      {
        IDoEnvironment ide = at as IDoEnvironment;
        if (ide!=null) // std.NAME.other
        {
          at = ide[nam];
          return Decompose(at,n,level+1,args);
        }

        PropertyInfo pri = null;
        Exception cxe = null;
        if (cls!=null && cls.IsCOMObject) // std.NAME.other - might be a COM object
        {
          try {
            at = cls.InvokeMember(nam,BindingFlags.GetProperty,null,at,new object[0]);
          }
          catch (Exception e) {cxe = e;}
        }
        else
        {
          pri = cls==null ? null : cls.GetProperty(nam);
          if (pri==null) cxe = new Exception("No such property");
        }
        // Pseudo-properties apply only when no real property answered; null values always land
        // here. For example, "abc".Count has no Count property, so it counts the 3 characters,
        // while a list's own Count property wins.
        if (pri==null)
        {
          if (cxe!=null)
          switch(nam)
          {
          case "IsBlank": at = YesNo(string.IsNullOrEmpty(GetString(at))); break;
          case "IsObject": at = YesNo(HasIDispatch(at)); break;
          case "IsConceal":   at = YesNo(at!=null && at is BriveRex.ConcealClass); break;
          case "IsError": at = YesNo(at!=null && at is Exception); break;
          case "IsExplicitBlank": at = YesNo(at!=null && at is BriveRex.ExplicitBlank); break;
          case "IsNotReady":  at = YesNo(at!=null && at is BriveRex.IndeterminateValue); break;
          case "Count": 
            IEnumerable enm = at as IEnumerable;
            int cnt = 0;
            if (enm!=null) cnt = enm.OfType<Object>().Count();
            at = cnt;
            break;
          // NoX wraps the current value so later missing members do not raise errors; an
          // already-wrapped value is reused.
          case "NoX": if (unlockto!=null) at = unlockto; else at = new DotSafeClass(at); break;
          default: if (cxe==null) break;
            // Unknown names under a wrapper give its Avert result; otherwise the error stops the
            // script.
            if (unlockto!=null) return unlockto.Avert();
            Exception ei = cxe.InnerException ?? cxe;
            return Err(new Exception("Error accessing property '"+nam+"' in "+n+": "+ei.Message));
          }
        }
        else
        {
          if (!pri.CanRead) return Err(new Exception(nam+": property not readable in"+n));
          try {
            at = pri.GetValue(at,null);
          }
          catch (TargetInvocationException tie) {
            Exception tii = tie.InnerException;
            // Deadlocks propagate as exceptions. Any other getter failure becomes the result
            // without Err, so the script keeps running with an Exception value.
            if (tii is CT.DeadLockException) throw tii;
            return tii;
          }
          catch(CT.DeadLockException) {throw;}
          catch(Exception e) {return e;}
        }
        return Decompose(at,n,level+1,args);
      }
      else
      {
        // Final part with arguments: calls a prototype on environments, late-bound COM methods, or
        // a reflected .NET method picked by GetBestMethod.
        if (at == null) return null;
        if (at is IDoEnvironment)
        {
          IDoEnvironment ide = at as IDoEnvironment;
          return ide.CallProto(nam,args);
        }
        if (cls!=null && cls.IsCOMObject)
        {
          try {
            return cls.InvokeMember(nam,BindingFlags.InvokeMethod,null,at,args==null ? new Object[0] : args);
          }
          catch(Exception e) {
            Exception ei = e.InnerException ?? e;
            return Err(new Exception("COM error invoking "+n+": "+ei.Message));
          }
        }
        MethodInfo mi = null;
        Exception goer = GetBestMethod(cls,nam,args==null ? new Object[0] : args,n.ToString(),out mi);
        if (goer!=null) return Err(goer);
        if (mi==null)
        {
          if (unlockto!=null) return unlockto.Avert();
          return Err(new Exception("No such method: "+n));
        }
        ParameterInfo[] pis = mi.GetParameters();
        if (pis==null || pis.Length==0)
        {
          if (n.funcargs.Count>0) return Err(new ArgumentException("Too many arguments for method: "+n));
          return CallMethod(at,mi,args);
        }
        // More arguments than parameters is an error. Fewer is allowed only when every missing
        // parameter is optional: calling M(a, b = 2) with one argument passes, then CallMethod
        // fills in b.
        if (pis.Length<n.funcargs.Count) return Err(new ArgumentException("Too many arguments for method: "+n));
        if (pis.Length>n.funcargs.Count)
        {
          for(int pidx=n.funcargs.Count;pidx<pis.Length;pidx++)
          {
            if (pis[pidx].IsOptional) continue;
            return Err(new ArgumentException(n+": Missing required argument " + (pidx+1) + ": "+pis[pidx].Name));
          }
        }
        return CallMethod(at,mi,args);
      }
    }
    /// <summary>
    /// Converts each argument in place to its parameter type through Policy.Cast.ToType; a failure
    /// stops the script with the parameter's 1-based position. Missing trailing parameters get
    /// Type.Missing, which Invoke replaces with their declared defaults.
    /// </summary>
    object CallMethod(object on,MethodInfo mi,object[] actuals)
    {
      ParameterInfo[] pis = mi.GetParameters();
      for(int i=0;i<actuals.Length;i++)
      {
        ParameterInfo info = pis[i];
        object v = actuals[i];
        try {
          v = Policy.Cast.ToType(v,info.ParameterType);
        }
        catch {
          return Err(new Exception(mi.Name+": Unable to convert parameter "+(i+1)+" to type "+info.ParameterType.Name));
        }
        actuals[i] = v;
      }
      if (actuals.Length<pis.Length)
      {
        int given = actuals.Length;
        Array.Resize(ref actuals,pis.Length);
        for(int i=given;i<pis.Length;i++) actuals[i] = Type.Missing;
      }
      try {
        return mi.Invoke(on,actuals);
      }
      catch(Exception e) {return Err(e);}
    }
    Exception TranslateAltContext(object from,TranslationOptions opt,ref object into)
    {
      // Uses the current context as the fallback for converting references the static conversion
      // cannot handle.
      return TranslateAltContext(Context,from,opt,ref into);
    }
    /// <summary>
    /// Returns an Exception on failure and leaves into untouched, which is why the indexer setter
    /// substitutes an error value itself. Null or an empty string fails unless Optional is set.
    /// With Multiple, into receives all non-null providers. Otherwise the first entry must be
    /// non-null: a list of [null, p] fails even though p exists.
    /// </summary>
    public static Exception TranslateAltContext(object initctxt, object from,TranslationOptions opt,ref object into)
    {

      BriveRex.CTDataProviderBase[] list;
      string s=from as string;
      if (from==null || (s!=null && string.IsNullOrEmpty(s)))
      {
        if ((opt&TranslationOptions.Optional) != TranslationOptions.None) return null;
        return new Exception("Null context");
      }
      list = BriveRex.CTDataProviderBase.StaticConvertToList(from);
      if (list==null)
      {
        BriveRex.CTDataProviderBase cdp = initctxt as BriveRex.CTDataProviderBase;
        if (cdp==null) 
        {
          return new Exception("Unable to translate object reference: default context undefined");
        }
        list = cdp.ConvertToList(from);
        if (list==null)
        {
          if ((opt&TranslationOptions.Optional) != TranslationOptions.None) return null;
          return new Exception("Unable to interpret object reference from value of type "+from.GetType());
        }
      }
      if ((opt&TranslationOptions.Multiple) != TranslationOptions.None)
      {
        into = list.Where((BriveRex.CTDataProviderBase j)=>j!=null).ToArray();
        return null;
      }
      if (list.Length<1 || list[0]==null)
      {
        if ((opt&TranslationOptions.Optional) != TranslationOptions.None) return null;
        return new Exception("Data context is undefined");
      }
      into = list[0];
      return null;
    }
    /// <summary>
    /// Null input, or a value needing conversion with no usable context, gives an empty list. A
    /// single provider gives a one-item list. The enumerable path always copies into a new list,
    /// and drops nulls only when asked.
    /// </summary>
    private List<BriveRex.CTDataProviderBase> AsObjectList(object a,object ctxt, bool excludenullAndCopy)
    {
      if (a==null) return new List<BriveRex.CTDataProviderBase>();
      IEnumerable<BriveRex.CTDataProviderBase> ecdp = a as IEnumerable<BriveRex.CTDataProviderBase>;
      if (ecdp!=null)
      {
        if (excludenullAndCopy) ecdp = ecdp.Where((BriveRex.CTDataProviderBase n)=>n!=null);
        return new List<BriveRex.CTDataProviderBase>(ecdp);
      }
      BriveRex.CTDataProviderBase cdp = a as BriveRex.CTDataProviderBase;
      if (cdp!=null)
      {
        List<BriveRex.CTDataProviderBase> simplelist = new List<BriveRex.CTDataProviderBase>();
        simplelist.Add(cdp);
        return simplelist;
      }
      BriveRex.CTDataProviderBase cbfr = ctxt as BriveRex.CTDataProviderBase;
      if (cbfr==null) return new List<BriveRex.CTDataProviderBase>();
      BriveRex.CTDataProviderBase[] ary = cbfr.ConvertToList(a);
      if (excludenullAndCopy) return ary.Where((BriveRex.CTDataProviderBase n)=>n!=null).ToList();
      return ary.ToList();
    }
  }
}

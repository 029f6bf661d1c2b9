/*
 * Declares the contracts of a data model built on CTDataProviderBase objects. IDataContainer
 * holds, creates and clones sets of them, IListExpr evaluates to a sequence of them from a context
 * object, and IPathCreator expands or finalises such expressions. IStep ties an expression to a
 * position and to other expressions, and it is what IDataContainer.WhyCreated receives. CloneType
 * and ModifyStatus give several names to each of a few values, so containers and callers can each
 * use their own word for the same state.
 */
using System ;
using System.Collections.Generic ;
using System.Xml.Linq ;
using CT ;
using CTData ;

namespace BriveRex 
{
  /// <summary>
  /// Carries an input expression, a position and further expressions; IDataContainer.WhyCreated
  /// takes one together with a source and a target object.
  /// </summary>
  public interface IStep {
    bool Chains { get ; }
    IListExpr In {  get ; }
    int Position { get ; }
    List<IListExpr> Other { get ; }
  }

  public interface IXmlFieldHolder {
    IXmlFieldHolder ParentHolder(IMarkDirty m) ;
    XElement Wraps(IMarkDirty m) ;
  }

  public interface IXPullField { XmlBinderBase mybinder { get ; } 
    void SetDirty() ;
  }

  /// <summary>
  /// Alias members share an underlying value, so CloneType.Deep == CloneType.Variation and Shallow
  /// == Flex == OneTimeCopy. A switch cannot list two names of one value, and ToString on such a
  /// value may print any of its names.
  /// </summary>
  public enum CloneType { SandBox, // used for 'simulations'
            Variation, // used for trouble animals
            OneTimeCopy,  // used for new create
            NotClone, // an original, no clone
            // the names the containers use for the same kinds
            Empty = SandBox, Shallow = OneTimeCopy, Flex = OneTimeCopy, Deep = Variation, VariationContainer = Variation,
            value = Variation, Ordinary = NotClone, Unsaved = NotClone
  }

  public interface TroubleCodeProvider {
    TroubleCode Interrogate(IMarkDirty h, CTDataProviderBase b, int formnumber) ;
    TroubleCode Interrogate(IMarkDirty h, CTDataProviderBase b, int formnumber, int page) ;
    TroubleCode Interrogate(IMarkDirty h, CTDataProviderBase b, FormPageOrd fpo) ;
    bool StopAllPrint(IMarkDirty h) ;
  }

  public interface IBizCalendar { 
    bool IsBizDay(IHandle onch, DateTime d) ;
    int BizDaysBetween(IHandle onch, DateTime a, DateTime b) ;
    DateTime AddBizDays(IHandle onch, DateTime a, int days) ;  
  }

  public interface IDesireEAddress { string desiredEAddress { get ; } }

  public interface IFindByName { // for Inmail and later MFObjects
    object FindByName(Action n, string s) ;
  }

  public interface ISpecialMatch { 
    bool Matches(object spec) ;
  }

  public interface IPathCreator { 
    /// <summary>
    /// Expand and SetFinal report problems through a ref string, while their Simulate counterparts
    /// take the same inputs without it and return an Exception instead.
    /// </summary>
    CTDataProviderBase Expand(CTDataProviderBase start, IListExpr expr, ITran owner, ref string err) ;
    Exception SimulateExpand(CTDataProviderBase start, IListExpr expr, ITran owner) ;
    /// <summary>
    /// Because start is passed by ref, a call can leave the caller's variable pointing at a
    /// different object than the one passed in.
    /// </summary>
    bool SetFinal(ref CTDataProviderBase start, IListExpr expr, CTDataProviderBase[] tolist, ref string err) ;
    Exception SimulateSetFinal(ref CTDataProviderBase start, IListExpr expr, CTDataProviderBase[] tolist) ;
  }

  public interface IListExpr {  
    IEnumerable<CTDataProviderBase> Eval(IHandle n, CTDataProviderBase ctxt) ;
    IListExpr NonLinearExpr(object Resolver, out IListExpr remain) ;
    IListExpr SetThisExpr(CTDataProviderBase tothis) ;
    bool StartsWithThis { get ; }
    bool IsLoadThis { get ; } 
    IListExpr AppendTransition(ISymbol t, bool back) ;
    IListExpr AppendExpr(IListExpr tail) ;  
    bool HasPosition { get ; }
    ITran [] ImpliedTypes { get ; }
    Dictionary<ISymbol, object> ImpliedProperties { get ; }
    ISymbol HasEnumOnCommit { get; }
    Exception PassFilters(object o) ;
    string OneString() ;
    bool IsFilter() ;
  }

    public interface ICTNamespaceResolver
  {
    CTDataProviderBase FindNamespace(string name, CTDataProviderBase orig) ;
  }

  public interface IDataContainer  {
    // first listed are 'unit test' use only.
    CTDataProviderBase Root { get ; }
    CTDataProviderBase MainFolder { get; }
    IDataContainer FindSandbox(string nm) ;
    IDataContainer CreateSandbox(string nm) ;
    string GetSandboxId(IDataContainer ofc) ;
    IDataContainer master { get ; set ; }
    object GetAssoc(IHandle h, string nm) ;
    /// <summary>
    /// One overload takes an IHandle and the other an IMarkDirty, while SetAssoc takes neither,
    /// only a name and a value.
    /// </summary>
    object GetAssoc(IMarkDirty m, string nm) ;
    object SetAssoc(string nm, object v) ;
    string SandboxId { get ; } 
    ICTNamespaceResolver NS { get ; set ; }
    Repository Session { get; }
    Repository TargetRepository { get ; }
    object GetPlatform(IHandle h) ;
    bool IsValidObject(object d) ;

    CTDataProviderBase [] Deserialize(string label) ;
    CTDataProviderBase CreateOne(ITran type) ;
    /// <summary>
    /// CloneType names share values, so passing Flex, Shallow or OneTimeCopy here is the same
    /// argument.
    /// </summary>
    IDataContainer CloneContainer(CloneType type, string modifs) ;
    IDataContainer VariationOf { get; }
    CloneType KindOfClone { get ; } 
    void PutToBackground(Action a) ;
    void TakeFromBackground(Action a) ;
    void AddError(Exception ex) ;
    object GetKey(Type keytype) ;
    bool SetKey(object key) ;
    bool IsReadOnly { get; } 
    bool Writeable { get ; }
    bool Viable { get ; set ; }
    bool TestOnly { get; set; }
     
    bool Discarded { get; set; }
    void SetListActivation(Dictionary<string, bool> current) ;
    bool? GetListActivation(IHandle h, string key) ;
    CTDataProviderBase [] AllocatePseudoObjects(int n) ;
    void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, IStep step) ;
    void LogAuditRecord(string entity, string ctxt, string symbol, string oldvalue, string newvalue) ;
    ModifyStatus Modifications { get ; set ; }
    event EventHandler OnAltered ;
  }

  /// <summary>
  /// There are only three distinct values: 0, 1 and 2, for Accepted, MemoryModified and TempSaved.
  /// Every other member is an alias, so Dirty, Modified and Initial all compare equal.
  /// </summary>
  public enum ModifyStatus { Accepted, MemoryModified, TempSaved,
    // the names the containers and their callers use for the same states
    NoChange = Accepted, None = Accepted, NoModification = Accepted, Goednooits = Accepted, read = Accepted,
    Modified = MemoryModified, Dirty = MemoryModified, Initial = MemoryModified, Saved = TempSaved, TempSave = TempSaved }

  /// <summary>
  /// No explicit values are given, so members number from TestOnly = 0 through shareable = 16 in
  /// declaration order, and inserting a member renumbers every one after it.
  /// </summary>
  public enum ContainerConstants { TestOnly, norbelor, full_norbelor, HasFatalErrors, createdon, journal, 
    accountsreferenced, longid, nextaction, dherrors, creator, creatorid, creatorob, folderviable, 
    AllObjects, DataCore, shareable }

  public interface IScriptHandler 
  {
    object Execute(object caller, CTDataProviderBase ctxt, string txt, params object[] args) ;
    object ExecuteAsync(IHandle n, object caller, CTDataProviderBase ctxt, string txt, params object[] args) ;
    List<string> GetSymbols(string txt, ILookupTran lookup) ; 
  }
  /// <summary>
  /// Exposes a binding's form number, page number and ordinal together with the XElements it is
  /// bound to; Affected has a setter and EndAffected takes an untyped token.
  /// </summary>
  public interface IBindToInput { 
    int FormNumber { get ; }
    int PageNumber { get ; }
    string Ordinal { get ; }
    FormPageOrd MainFPO { get ; } // every page gets a new page ordinal
    CTDataProviderBase Context { get ; }
    int Global { get; }
    HashSet<string> Physms { get; } // spot physicals encountered doing '[put]' 
    XElement BoundToGlobal { get ; set ; } // created in UDA
    XElement BoundToFPO { get ; set ; }
    XElement BoundToDNA { get ; } // that which bound this, if child is physm ...
    XElement BoundOutline { get; } 
    bool Affected { get ; set ; } // this 'one way' setter maintained by BindToInputMgr, above WC4UDA ...
    void EndAffected(object token) ;
  }
}

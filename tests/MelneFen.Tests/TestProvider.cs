/*
 * Two minimal test doubles. TestProvider keeps a data object's values in a dictionary keyed by
 * symbol name, so a read returns what SetStep last stored under that name, or null. Most of its
 * other members answer null, empty, false or nothing. TestContainer provides a folder container
 * whose only kept state is its own session Repository and a few settable properties, and it
 * accepts instances of its type parameter as valid objects.
 */
using System;
using System.Collections.Generic;
using BriveRex;
using CT;

namespace MelneFen.Tests
{
	/// <summary>
	/// The tests' data object: its values by symbol name in data; what a test doesn't override answers
	/// nothing (no type, container, resolver or references).
	/// </summary>
	public class TestProvider : CTDataProviderBase
	{
		public Dictionary<string, object> data = new Dictionary<string, object>();
		/// <summary>
		/// Lookup uses s.SName alone, so two symbols with the same short name share one entry. A
		/// name never set reads as null, the same as a stored null.
		/// </summary>
		protected override object _GetStep(IHandle n, ISymbol s) { object v; return data.TryGetValue(s.SName, out v) ? v : null; }
		/// <summary>
		/// Overwrites any earlier value whatever the flags, and returns the provider itself, not an
		/// Exception.
		/// </summary>
		public override object SetStep(ISymbol s, object val, SetFlags flgs) { data[s.SName] = val; return this; }
		public override ISymbol LookupSymbol(IHandle h, string s) { return null; }
		/// <summary>
		/// Consumes nothing: the whole instruction comes back unchanged in outstr, with no list
		/// expression.
		/// </summary>
		public override IListExpr ExtendedStep(string instr, out string outstr) { outstr = instr; return null; }
		public override ITran LookupTran(string s) { return null; }
		public override ITran MyType { get { return null; } }
		public override IDataContainer MyContainer { get { return null; } }
		public override object MyResolver { get { return null; } }
		public override string Target { get { return "loan"; } }
		public override IPathCreator PathCreator { get { return null; } }
		/// <summary>
		/// Empty arrays rather than null, so callers can enumerate the result without a null check.
		/// </summary>
		public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp) { return new CTDataProviderBase[0]; }
		public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb) { return new CTDataProviderBase[0]; }
		/// <summary>
		/// Both report false and leave the OneShotEvent unused, so no back-reference is recorded.
		/// </summary>
		public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig) { return false; }
		public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig) { return false; }
		public override void RemoveHandlers(params Action[] handlers) { }
	}

	/// <summary>
	/// The tests' folder container over objects of type TObject: a session repository, and nothing
	/// kept (no associations, serials, sandboxes or key) unless a test's container overrides it.
	/// </summary>
	public class TestContainer<TObject> : IDataContainer where TObject : CTDataProviderBase
	{
		/// <summary>
		/// Created once per container and also returned by TargetRepository, so both names reach
		/// the same Repository.
		/// </summary>
		public Repository Session { get; } = new Repository();
		public virtual CTDataProviderBase[] Deserialize(string label) { return new CTDataProviderBase[0]; }
		public virtual object GetAssoc(IHandle h, string nm) { return null; }
		public virtual object GetAssoc(IMarkDirty m, string nm) { return null; }
		/// <summary>
		/// Stores nothing: the value is handed back, and both GetAssoc overloads still read null.
		/// </summary>
		public virtual object SetAssoc(string nm, object v) { return v; }
		public CTDataProviderBase Root { get; set; }
		/// <summary>
		/// Virtual, so a derived container can supply a folder; here it is null.
		/// </summary>
		public virtual CTDataProviderBase MainFolder { get { return null; } }
		public IDataContainer FindSandbox(string nm) { return null; }
		public IDataContainer CreateSandbox(string nm) { return null; }
		public string GetSandboxId(IDataContainer ofc) { return null; }
		public IDataContainer master { get; set; }
		public string SandboxId { get { return null; } }
		public ICTNamespaceResolver NS { get; set; }
		public Repository TargetRepository { get { return Session; } }
		public object GetPlatform(IHandle h) { return null; }
		/// <summary>
		/// True for any TObject instance, and false for null or for other kinds of providers.
		/// </summary>
		public bool IsValidObject(object d) { return d is TObject; }
		public CTDataProviderBase CreateOne(ITran type) { return null; }
		public IDataContainer CloneContainer(CloneType type, string modifs) { return null; }
		public IDataContainer VariationOf { get { return null; } }
		public CloneType KindOfClone { get { return CloneType.SandBox; } }
		/// <summary>
		/// Actions passed here are dropped, not run.
		/// </summary>
		public void PutToBackground(Action a) { }
		public void TakeFromBackground(Action a) { }
		public void AddError(Exception ex) { }
		public virtual object GetKey(Type keytype) { return null; }
		public bool SetKey(object key) { return false; }
		public bool IsReadOnly { get { return false; } }
		public bool Writeable { get { return true; } }
		/// <summary>
		/// Viable and TestOnly start true; Discarded starts false.
		/// </summary>
		public bool Viable { get; set; } = true;
		public bool TestOnly { get; set; } = true;
		public bool Discarded { get; set; }
		public void SetListActivation(Dictionary<string, bool> current) { }
		public bool? GetListActivation(IHandle h, string key) { return null; }
		public CTDataProviderBase[] AllocatePseudoObjects(int n) { return null; }
		public void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, IStep step) { }
		public void LogAuditRecord(string entity, string ctxt, string symbol, string oldvalue, string newvalue) { }
		public ModifyStatus Modifications { get; set; }
		/// <summary>
		/// Handlers are discarded on both add and remove, so OnAltered reaches no subscriber.
		/// </summary>
		public event EventHandler OnAltered { add { } remove { } }
	}
}

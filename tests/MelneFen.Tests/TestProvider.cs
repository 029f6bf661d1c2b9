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
		protected override object _GetStep(IHandle n, ISymbol s) { object v; return data.TryGetValue(s.SName, out v) ? v : null; }
		public override object SetStep(ISymbol s, object val, SetFlags flgs) { data[s.SName] = val; return this; }
		public override ISymbol LookupSymbol(IHandle h, string s) { return null; }
		public override IListExpr ExtendedStep(string instr, out string outstr) { outstr = instr; return null; }
		public override ITran LookupTran(string s) { return null; }
		public override ITran MyType { get { return null; } }
		public override IDataContainer MyContainer { get { return null; } }
		public override object MyResolver { get { return null; } }
		public override string Target { get { return "loan"; } }
		public override IPathCreator PathCreator { get { return null; } }
		public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp) { return new CTDataProviderBase[0]; }
		public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb) { return new CTDataProviderBase[0]; }
		public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig) { return false; }
		public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig) { return false; }
		public override void RemoveHandlers(params Action[] handlers) { }
	}
}

/*
 * An object node that layers local changes over another provider. Systematic symbols, and symbols
 * without a usable local data node, are read from the wrapped provider, while sets go to the local
 * layer. Providers returned from loads, back references and list conversions are replaced with the
 * owning VaryComponent's version through MyVersion, which keeps navigation inside the variation.
 * Type, symbol, resolver, profile and error queries are delegated, and the reference-tracking
 * calls throw VaryException.
 */
using System;
using CT;
using BriveRex;
using System.Collections.Generic;
using System.Linq;
using Norbelor;
using static Policy.Cast;

namespace ExtendedDataSpace
{
    /// <summary>
    /// It derives from NotImplementedException, so handlers for that type also catch it.
    /// </summary>
    public class VaryException: NotImplementedException
    {
	public VaryException(string s): base(s) {}
    }
    public class VaryNode: ObjNode
    {
	internal VaryComponent owner;
	internal CTDataProviderBase wraps;
	public VaryNode(VaryComponent c, CTDataProviderBase iwraps)
	{
	    owner = c;
	    wraps = iwraps;
	}
	public override object serialize()
	{
	    return wraps.serialize();
	}
	public override string ToString()
	{
	    return "Variation+" + wraps;
	}
	public override IDataContainer MyContainer
	{
	    get { return owner; }
	}
	public override ITran LookupTran(string s)
	{
	    return wraps.LookupTran(s);
	}
	public override ISymbol LookupSymbol(IHandle h, string s)
	{
	    return wraps.LookupSymbol(h, s);
	}
	public override ITran MyType
	{
	    get
	    {
		return wraps.MyType;
	    }
	}
	public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
	{
	    var r = wraps.LoadAllOfType(notif, typ, subtyp);
	    if (r==null)
		return r;
	    // Null results pass through; otherwise the items are mapped and materialised into a list.
	    return r.Select(i => owner.MyVersion(i)).ToList();
	}
        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            var r = wraps.LoadBackRef(notif, symb);
	    if (r==null)
		return r;
	    return r.Select(i=>owner.MyVersion(i)).ToList();
	}
	public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
	{
	    throw new VaryException("AddReferredToBy not implemented by VaryNode in VaryComponent");
	}
	public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
	{
	    throw new VaryException("DropReferredToBy not implemented by VaryNode in VaryComponent");
	}
	/// <summary>
	/// True when the identifier is in one of the listed groups and the extension is allowed for
	/// that group. For example, identifier 3 with MF is systematic, while identifier 3 with $$ is
	/// not.
	/// </summary>
	public static bool SystematicSymbol(ISymbol s)
	{
	    if (s == null)
		return false;
	    switch (s.Identifier)
	    {
		case 1:
		case 2:
		    var newstype = s.Extension;
		    return (newstype == "$$" || newstype == "DD" || newstype == "MF");
		case 3:
		case 4:
		    return s.Extension == "MF";
		case 7:
		case 12:
		case 19:
		case 40:
		case 44:
		case 72:
		case 122:
		case 155:
		    var t = s.Extension;
		    return (t == "$$" || t == "DD");
		default:
		    return false;
	    }
	}
        /// <summary>
        /// Systematic symbols are read from the wrapped provider, skipping local data nodes. List
        /// results are converted so their items become this variation's versions.
        /// </summary>
        public override object GetStep(IHandle n, ISymbol s)
	{
	    if (wraps == null || s == null)
		return base.GetStep(n, s);
	    bool syssym = SystematicSymbol(s);
	    if (syssym)
	    {
		object r = wraps.GetStep(n, s);
		if (r != null && s.islist)
		    return ConvertToList(r);
		return r;
	    }
	    return base.GetStep(n, s);
        }
	protected override object _GetStep(IHandle n, ISymbol s)
	{
	    var ss = s as SymbolInfo;
	    if (ss == null)
		return new System.Exception("Unable to interpret as SymbolInfo: "  + s);
	    object ret = null;
	    bool done = false;

	    DatNode dn;
	    // A local Field node, or a Property node that is not dirty, supplies the local value. A
	    // dirty Property falls through to the steps below, and any other node kind ends with a
	    // null result.
	    if (GetDatNode(s.ToString(), out dn))
	    {
		if (dn.vtype == DatNode.ValueType.Field)
		{
		    ret = Current(n, dn);
		    done = true;
		}
		else if (dn.vtype == DatNode.ValueType.Property)
		{
		    if (dn.pull_value.Dirty == false)
		    {
			ret = Current(n, dn);
			done = true;
		    }
		}
		else
		    done = true;
	    }
	    if (!done)
	    {
		// A non-enumerated symbol whose formula has bytecode is evaluated through the base
		// implementation on this node. Everything else reads the wrapped provider's value.
		if (!ss.enumerated && ss.formula != null && ss.formula.bytecode != null && ss.formula.bytecode.Length > 0)
		{
		    ret = base._GetStep(n, s);
		}
		else
		    ret = wraps.GetStep(n, s);
	    }
	    if (ret!=null && ss.islist)
		return ConvertToList(ret);
	    return ret;
	}
	public override object SetStep(ISymbol s, object val, SetFlags flgs)
	{
	    var et = string.Concat(s);
	    DatNode casdn = null;
	    // On the first local write to a symbol, the wrapped value is stored locally with flag 1
	    // before val is applied.
	    if (!GetDatNode(et,out casdn))
	    {
		object qF = base._GetStep(null, s);
		object qA = wraps.GetStep(null, s);
		base.SetStep(s, qA, (SetFlags)1);

		var wrapper = wraps;
		var act = new Action(() => {
		    wrapper.SetStep(s, null, SetFlags.Delete);
		});
		// Every callback of this handle runs act, which deletes s on the wrapped provider. The
		// handle is attached by reading s through base._GetStep and is removed once the set
		// returns.
		var hnd = new Handle(act, act) {
		    FastChanged=act
		};
		object qM = base._GetStep(hnd, s);
		var qB = base.SetStep(s, val, flgs);
		RemoveHandlers(new System.Action[] {act});
		return qB;
	    }
	    return base.SetStep(s, val, flgs);
	}
	/// <summary>
	/// Writes straight to the local layer with no flags, skipping the copy-in that SetStep performs
	/// on a first write.
	/// </summary>
	internal void SetVariation(ISymbol s, object val)
	{
	    var qbefore = base._GetStep(null, s);
	    base.SetStep(s, val, 0);
	}
	public override bool VerifyProfile(string s)
	{
	    return wraps.VerifyProfile(s);
	}
	public override object MyResolver
	{
	    get
	    {
		return wraps.MyResolver;
	    }
	}
	public override System.Collections.Generic.List<string> ErrorList
	{
	    get
	    {
		return wraps.ErrorList;
	    }
	}
	public override object SpecialData(string nm, System.Collections.IEnumerable enumargs, object cx, IHandle cb)
	{
	    return wraps.SpecialData(nm, enumargs, cx, cb);
	}
	public override IListExpr ExtendedStep(string instr, out string outstr)
	{
	    return ListExpr.ParseDataPathExtensions(this, instr, out outstr);
	}
	/// <summary>
	/// Items are replaced in place; for example, a three-item array returns the owner's versions of
	/// those three items. Null or empty arrays pass through unchanged.
	/// </summary>
	public override CTDataProviderBase[] ConvertToList(object result)
	{
	    var ret = base.ConvertToList(result);
	    if (ret == null || !ret.Any())
		return ret;
	    for (int i = 0; i < ret.Length; ++i)
		ret[i] = owner.MyVersion(ret[i]);
	    return ret;
	}
	/// <summary>
	/// Performs the same delete on the wrapped provider as the action built in SetStep, but as a
	/// named class holding s and the provider.
	/// </summary>
	public class SetStepClosure
	{
	    public ISymbol s;
	    public CTDataProviderBase wrapper;
	    public void Act()
	    {
		wrapper.SetStep(s, null, SetFlags.Delete);
	    }
	}
    }
}

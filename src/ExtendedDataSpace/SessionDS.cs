/*
 * Exposes session values as a data space that wraps the main folder found among the two providers
 * it is built from. The paths Target and Company are answered by the wrapped provider itself, and
 * every other path is read from its session. A leading tilde sends the stored value through
 * ExtractFromSession. Symbols are container symbols carrying the path as their name.
 */
using CT;
using BriveRex;
using System.Collections.Generic;
using System.Xml.Linq;
using System;

namespace ExtendedDataSpace
{
    [Provider] public class SessionDS: CTDataProviderWrapper, ILookupSymbol
    {
	/// <summary>
	/// This field is public and assignable, so the conversion used by tilde paths can be swapped.
	/// GetValueOf compares its result by reference against NonConvertible.Value.
	/// </summary>
	public static Func<object,IMarkDirty,object> ExtractFromSession = new Func<object,IMarkDirty,object>(BaseExtractSession);
	/// <summary>
	/// Stored delegates of the three recognised signatures are invoked with the callback. Any other
	/// non-null value yields the NonConvertible sentinel.
	/// </summary>
	public static object BaseExtractSession(object t, IMarkDirty cb)
	{
	    if (t == null)
		return null;
	    if (t is Func<IMarkDirty,string>)
	        return ((Func<IMarkDirty,string>)t)(cb);
	    else if (t is Func<IMarkDirty,HashSet<int>>)
	        return ((Func<IMarkDirty,HashSet<int>>)t)(cb);
	    else if (t is Func<IMarkDirty,XElement>)
	        return ((Func<IMarkDirty,XElement>)t)(cb);
	    else
		return SessionDS.NonConvertible.Value;
	}
	/// <summary>
	/// This sentinel is compared by reference, which tells "cannot convert" apart from a real null
	/// result.
	/// </summary>
	public class NonConvertible { public static NonConvertible Value = new NonConvertible(); }
	public SessionDS(CTDataProviderBase wr): base(wr) {}
	[DataSpace("session")]
	public static CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
	{
	    CTDataProviderBase orig = ListDS.FindMainFolder(new CTDataProviderBase[] { mainf, specif });
	    if (orig == null)
		return null;
	    return new SessionDS(orig);
	}
	public override object GetValueOf(IHandle cb, string path)
	{
	    if (wrapped == null)
		return null;
	    if (path == "Target")
		return wrapped.Target;
	    // Ready is passed when it is set, otherwise Changed; when cb is null, null is passed.
	    if (path == "Company")
		return wrapped.getcompany(cb?.Ready??cb?.Changed);
	    var s = wrapped.Session;
	    if (s == null)
		return null;
	    if (path.StartsWith("~"))
	    {
		// For example, "~cart" reads session key "cart" and converts it. A sentinel result becomes
		// a "Not extractable:" message that includes the raw value.
		path = path.Substring(1);
		object g = s.GetValue(cb,path);
		if (g == null)
		    return null;
		object x = ExtractFromSession(g, cb);
		if (x == SessionDS.NonConvertible.Value)
		    return "Not extractable: " + g;
		return x;
	    }
	    return s.GetValue(cb, path);
	}
	public override ISymbol LookupSymbol(IHandle h, string path)
	{
	    return SymbolFor(h, path);
	}
	public override ISymbol SymbolFor(IHandle ignored, string path)
	{
	    return new ContainerDS.Sym(wrapped) { nm = path };
	}
    }
}

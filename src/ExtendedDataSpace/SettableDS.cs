/*
 * Answers whether each path of the wrapped provider accepts a value: it calls SetValueOf with
 * fixed flags, using the current value or a substitute. It returns "1" when a ProbeResult comes
 * back and null otherwise. An "n," prefix is stripped, and with that prefix a path that would
 * expand is also reported as null.
 */
using CT;
using BriveRex;
using System;

namespace ExtendedDataSpace
{
    [Provider] public class SettableDS: CTDataProviderWrapper
    {
	public SettableDS(CTDataProviderBase b) : base(b) {}
	[DataSpace("settable")]
	public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
	{
	    if (orig == null)
		return null;
	    return new SettableDS(orig);
	}
	public override ISymbol SymbolFor(IHandle cb, string path)
	{
	    if (path == null)
		return null;
	    if (path.StartsWith("n,"))
		path = path.Substring(2);
	    return base.SymbolFor(cb,path);
	}
	public override object GetValueOf(IHandle cb, string path)
	{
	    if (wrapped == null)
		return null;
	    if (path == null)
		return null;
	    bool showexpansion = true;
	    if (path.StartsWith("n,"))
	    {
		path = path.Substring(2);
		showexpansion = false;
	    }
	    var x = wrapped.GetValueOf(cb,path);
	    // A missing or empty value is replaced by one suited to the symbol. Lists answer "1" at
	    // once, dates use a fixed string, and every other kind uses "1".
	    if (x == null || x.ToString().Length==0)
	    {
		ISymbol symb = wrapped.SymbolFor(cb,path);
		if (symb == null)
		    return null;
		if (symb.islist)
		    return "1";
		if (symb.isdate)
		    x = "01012014090000";
		else
		    x = "1";
	    }
	    else if (x is Exception)
		return null;
	    object ret = wrapped.SetValueOf(path, x, (SetFlags)4097);
	    var ex = ret as Exception;
	    if (ex!=null)
		return null;
	    var pr = ret as ProbeResult;
	    if (pr == null)
		return null;
	    // For example, if the path would expand, "n,x" returns null while "x" returns "1".
	    if (!showexpansion && pr.willPathExpand)
		return null;
	    return "1";
	}
    }
}

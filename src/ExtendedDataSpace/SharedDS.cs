/*
 * Maps paths onto the scripting environment's shared values; reads and writes never consult the
 * wrapped folder. A write rejects lock/unlock flags and anticipated data, deletes when the Delete
 * flag is set, and otherwise stores the value and returns the previous one. Symbols are container
 * symbols named by the path.
 */
using CT;
using BriveRex;
using System;
using System.IO;
using static Policy.Cast;

namespace ExtendedDataSpace
{
    [Provider] public class SharedDS: CTDataProviderWrapper, ILookupSymbol
    {
	public SharedDS(CTDataProviderBase wr) : base(wr) {}
	[DataSpace("shared")]
	public static CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
	{
	    CTDataProviderBase orig = ListDS.FindMainFolder(new CTDataProviderBase[] { mainf, specif });
	    if (orig == null)
		return null;
	    return new SharedDS(orig);
	}
	public override object GetValueOf(IHandle cb, string path)
	{
	    if (string.IsNullOrEmpty(path))
		return null;
	    return DoScript.Environment.StaticGetShared(cb, path);
	}
	public override object SetValueOf(string path, object val, SetFlags flgsin)
	{
	    // Errors are returned as Exception objects rather than thrown, so callers must inspect the
	    // result.
	    if (string.IsNullOrEmpty(path))
		return new Exception("Path must not be empty");
	    if ((flgsin & (SetFlags.Probe_noExpandNotSuggest | SetFlags.Probe_noExpandSuggest)) != 0)
		return new Exception($"{path}: Lock/unlock flags not valid with this symbol");
	    if ((flgsin & SetFlags.Probe_newFolderIndicated) != 0
		|| (val!=null && val is Anticipation))
		return new Exception($"{path}: Anticipated data is not supported");
	    if ((flgsin & SetFlags.Delete) != 0)
	    {
		DoScript.Environment.DingShared(path);
		return null;
	    }
	    // The old value is read before the store so the caller receives what was replaced. A
	    // delete returns null instead.
	    object ret = DoScript.Environment.StaticGetShared(null, path);
	    // SetShared takes the value first and the path second, packed in one array.
	    DoScript.Environment.SetShared(null, new object[] { val, path });
	    return ret;
	}
	public override ISymbol LookupSymbol(IHandle h, string path)
	{
	    return SymbolFor(h, path);
	}
	public override ISymbol SymbolFor(IHandle ignored, string path)
	{
	    return new ContainerDS.Sym(wrapped) {nm=path};
	}
    }
}

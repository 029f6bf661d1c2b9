/*
 * Registers the "dh" data space and a "dh" lookup. The lookup turns a dotted symbol path into a
 * ContainerDS.Sym named by its last segment and targeted at the supplying transaction.
 */
#region using
using System;

using System.Linq;

using BriveRex;
using DoScript;
using CT;
using Policy;
#endregion

namespace ExtendedDataSpace
{
  [Provider]
  public class DHDS : CTDataProviderWrapper
  {
    public DHDS(CTDataProviderBase b) : base(b) { }

    [DataSpace("dh")]
    public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
    {
      if (orig == null)
        return null;

      return new DnaDS(orig);
    }

    [ForLookup("dh")]
    public static ISymbol mk2(IHandle h, string sym, ILookupTran tsuppl)
    {
      if (tsuppl == null)
        return null;

      if (string.IsNullOrWhiteSpace(sym))
        return null;
      // For example, "a.b.c" gives a symbol named "c", and a path with no dots keeps its whole
      // text.
      var ra = sym.Split('.');
      var ret = new ExtendedDataSpace.ContainerDS.Sym(tsuppl.Target) { nm = ra.Last() };

      return ret;
    }

    public override ISymbol LookupSymbol(IHandle h, string path)
    {
      return SymbolFor(h, path);
    }
    public override ISymbol SymbolFor(IHandle ignored, string path)
    {
      return DHDS.mk2(ignored, path, wrapped);
    }

  }
}

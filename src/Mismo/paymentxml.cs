/*
 * Keeps two pieces of pull-based state for a data provider: a list of back-references whose reads
 * register the reader as a dependent, and a formula value whose generator evaluates a symbol's
 * formula with its owner as context. Both set MainThreadNotify to MarkDirty.DoNothing, and every
 * read and edit of the list goes through ModifyStored.
 */
namespace Mismo 
  {
  using System;
  using System.Linq;
  using System.Collections.Generic;
  using CT;
  using CommonExtensions;
  using BriveRex;

  public class AddedBackRef : PullField<List<CTDataProviderBase>>
    {
    public AddedBackRef()
      : base(new List<CTDataProviderBase>())
      {
      MainThreadNotify = MarkDirty.DoNothing;
      }
    /// <summary>
    /// Registers m as a dependent inside ModifyStored, then hands back a new array copied from the
    /// list; the lambda returns false because the list is only read.
    /// </summary>
    public CTDataProviderBase[] _Access(IMarkDirty m)
      {
      CTDataProviderBase[] result = new CTDataProviderBase[0];
      ModifyStored(self =>
        {
        AddDependent(m);
        List<CTDataProviderBase> list = self.Look;
        if (list!=null) result = list.ToArray();
        return false;
        });
      return result;
      }

    public bool Drop(CTDataProviderBase b) 
      {
      return ModifyStored(self =>
        {
        List<CTDataProviderBase> list = self.Look;
        if (list ==  null) return false;
        return list.Remove(b);
        }
      );
      }
    /// <summary>
    /// A provider already in the list is refused, and the lambda returns true only when an entry
    /// was appended.
    /// </summary>
    public bool Add(CTDataProviderBase b)
      {

      return ModifyStored(self =>
        {
        List<CTDataProviderBase> list = self.Look;
        if (list ==  null) return false;
        if (list.Contains(b)) return false;
        list.Add(b);
        return true; // passed the test...
        }
      );
      }
    }


  public class AddedCalc
    {
    public SymbolInfo i;
    public CTDataProviderBase owner;
    public PullProperty<Op> pull_value = new PullProperty<Op>{ MainThreadNotify = MarkDirty.DoNothing};


    public AddedCalc(CTDataProviderBase bi, SymbolInfo isi)
      {
      owner = bi;
      i = isi;
      pull_value.generate = GenerateMe;
      }

    /// <summary>
    /// Returns a StringOp message instead of evaluating when the symbol, owner, formula or bytecode
    /// is missing or the symbol is not defined. The resolver is null when owner.MyResolver is not a
    /// Resolver.
    /// </summary>
    public Op GenerateMe(IMarkDirty m)
      {
      if (i==null || owner==null || i.formula==null || i.formula.bytecode==null || !i.defined) 
        return new StringOp("Can't be computed");
      Evaluator e = new Evaluator(i.formula);
      e.dictresolver = owner.MyResolver as Resolver;
      e.context = owner;
      e.about = MarkDirty.GetHandle(m);


      // by default we want to recompute in due time
      try
        {
          Op r = e.Evaluate();
          i.Conform(r,true);
          if (e.about.Indeterminate) r.indeterminate = true;
          return r;
        }
      catch(CommonExtensions.CircularityException c)
        {
        // The symbol and owner are appended to the circularity's call chain before rethrowing, so
        // each level of a nested evaluation adds itself.
        c.AddCall(i.ToString() + " in "+owner.ToString());
        throw;
        }
      catch(Exception ex)
        {
        // Any other failure is reported and the symbol's DfltDat is returned in place of a result.
        ErrorManagement.ReportException(ex);
        return i.DfltDat;
        }
      }
    }
  }

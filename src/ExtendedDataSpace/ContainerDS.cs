/*
 * Exposes the associations stored on a data container as the "container" data space: reads and
 * writes of a path go to GetAssoc and SetAssoc on the wrapped provider's container. Symbol lookups
 * return Sym objects. Two known paths get date-typed symbols with a minimum-date default, and any
 * other path gets a plain string symbol named by the path itself. Sym keeps its descriptive values
 * in public fields and any extra properties in a private dictionary.
 */
#region using
using System;
using System.Linq;

using BriveRex;
using CT;
#endregion

namespace ExtendedDataSpace
{

  #region dataspaces

  /// <summary>
  /// This is a dataprovider whose basis is associations on the NORBELOR container itself.
  /// For example, if a NORBELOR folder wants to be remembered, this allows you to SetValueOf container:folderviable
  /// Just as if you were writing to the database.
  /// </summary>
  [Provider]
  public class ContainerDS : CTDataProviderWrapper, ILookupSymbol
  {
    public ContainerDS(CTDataProviderBase b) : base(b) { }

    [DataSpace("container")]
    public static CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
    {
      // The specific provider takes precedence over the main folder; with neither there is nothing
      // to wrap.
      CTDataProviderBase bas = specif ?? mainf;
      if (bas == null)
        return null;

      return new ContainerDS(bas);
    }

    public override object GetValueOf(IHandle cb, String path)
    {
      // With no wrapped provider or no container, reads give null and writes return null instead
      // of this provider.
      if (wrapped == null || wrapped.MyContainer == null)
        return null;

      return wrapped.MyContainer.GetAssoc(cb, path);
    }

    public override object SetValueOf(string path, object val, SetFlags flgsin)
    {
      if (wrapped == null || wrapped.MyContainer == null)
        return null;
      // The value is stored unchanged, and the method returns the provider itself, not the stored
      // value.
      wrapped.MyContainer.SetAssoc(path, val);
      return this;
    }
    public override ISymbol LookupSymbol(IHandle h, string path)
    {
      return SymbolFor(h, path);
    }

    public override ISymbol SymbolFor(IHandle ignored, string path)
    {
      // "folderviable" keeps the default limit of 64000 characters, so it stays editable, while
      // "nextaction" sets the limit to 0, which makes CanEdit false. The cast requires the wrapped
      // provider to implement ILookupTran.
      if (path == "folderviable")
        return new Sym((ILookupTran)this.wrapped) { dv = DateTime.MinValue, et = 'D', nm = "container:folderviable" };
      else if (path == "nextaction")
        return new Sym((ILookupTran)this.wrapped) { dv = DateTime.MinValue, et = 'D', nm = "container:nextaction", climit = 0 };
      else
        return new Sym((ILookupTran)this.wrapped) { nm=path };
    }

    /// <summary>
    /// This is a symbol with properties stored in the datacontainer.
    /// </summary>
    public class Sym : CT.ISymbol
    {
      System.Collections.Generic.Dictionary<String, object> props = new System.Collections.Generic.Dictionary<string, object>();

      #region ISymbol Members


      public bool CanEdit
      {
        // A symbol is editable only while its character limit is positive.
        get { return CharLimit > 0; }
      }

      public int CharLimit
      {
        get { return climit; }
      }

      /// <summary>
      /// A null key and a missing key both give null.
      /// </summary>
      public object Property(IMarkDirty m, string key)
      {
        if (key == null)
          return null;

        object ret = null;
        if (!props.TryGetValue(key, out ret))
          ret = null;

        return ret;

      }

      public void SetProperty(string key, object o)
      {
        if (key == null)
          return;

        // Storing null removes the key, so a later read matches an absent entry.
        if (o == null)
          props.Remove(key);
        else
          props[key] = o;
      }

      public object DefaultValue
      {
        get { return dv; }
      }

      public char EntryType
      {
        get { return et; }
      }

      public string Extension
      {
        get { return string.Empty; }
      }

      public int FractionLimit
      {
        get { return 0; }
      }

      public object[] GetResultPaths(object resolver)
      {
        return new object[] { };
      }

      public int Identifier
      {
        get { return 0; }
      }

      public string Target
      {
        get;
        private set;
      }

      public bool IsContextFree
      {
        get { return false; }
      }

      public string SName
      {
        get { return nm; }
      }

      public CT.ITran Owner
      {
        get { return null; }
      }

      public bool isdate
      {
        get
        {
          return EntryType == 'D';
        }
      }

      public bool islist
      {
        get { return false; }
      }

      public bool isnumeric
      {
        get
        {
          // The numeric entry types are '#', '$' and '%'; 'D' marks a date and ' ' a string.
          return "#$%".Contains(EntryType);
        }
      }

      public bool isstring
      {
        get
        {
          return EntryType == ' ';
        }
      }

      public bool isxml
      {
        get { return false; }
      }

      public bool isform
      {
        get { return false; }
      }
      #endregion

      #region ISymbol Members

      public string ItemStream
      {
        get { return null; }
      }

      #endregion
      /// <summary>
      /// By default a symbol is a string with an empty default value and a 64000-character limit.
      /// </summary>
      public object dv = string.Empty;
      public char et = ' ';
      public int climit = 64000;
      public string nm = "container:";

      public Sym(ILookupTran by)
      {
        if (by != null)
          this.Target = by.Target;
      }
      public Sym(string targ)
      {
        this.Target = targ;
      }

      public override string ToString()
      {
        return nm;
      }

    }
  }

  #endregion

}

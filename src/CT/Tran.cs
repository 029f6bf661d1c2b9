using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CT
{
  /// <summary>
  /// A transaction (object type) of the data dictionary: one "t" element of a section. The string
  /// form is the id, a dot and the extension, for example "12.AB", which is what
  /// Platform.LookupTran reads back.
  /// </summary>
  public class Tran : ITran
  {
    public ushort id = 0;
    public Extension ext;
    public TDict within = null;
    public bool fwdref = false;

    public string desc = null;
    public ushort ver = 0;
    public int defaultForm = 0;
    public int defaultGoalsForm = 0;
    public bool duplicateElim = false;

    public List<Tran> derivedfrom = null;
    public List<Tran> deriveinto = null;
    public List<SymbolInfo> questions = null;
    public List<SymbolInfo> permute = null;
    public List<SymbolInfo> AmTaggedBy = null;
    public Dictionary<char, Tran> triggers = null;
    public List<Template> rules = null;
    public Formula security = null;
    public Formula instantiate = null;
    public Formula template = null;

    Platform MyPlatform
    {
      get { return within == null || within.within == null ? null : within.within.within; }
    }

    /// <summary>
    /// True when no persistable transaction derives from this one (as the inheritance matrix
    /// holds them): only such types are made into objects.
    /// </summary>
    public bool FinalDerivation
    {
      get { return deriveinto == null || !deriveinto.Any(d => d.ext.Persistable); }
    }

    TranExtra extra = null;
    /// <summary>
    /// The special questions of the type (public, backbone, 'Looking At You', enumerate on commit),
    /// seen over every dictionary question that may exist in it, its bases' included.
    /// </summary>
    public TranExtra Extra()
    {
      TranExtra x = extra;
      if (x != null) return x;
      x = new TranExtra();
      Platform pf = MyPlatform;
      if (pf != null)
        foreach (Profile p in pf.profiles.Values)
          foreach (SymbolInfo q in p.ques.Values)
            if (!q.ext.AllowedAnywhere && pf.CanExistIn(this, q)) x.See(q);
      return extra = x;
    }

    public override string ToString()
    {
      return id + "." + ext.ToString();
    }

    #region ITran Members
    public int Identifier { get { return id; } }
    public string Extension { get { return ext.ToString(); } }
    public string Description { get { return desc; } }
    public string Target { get { Platform pf = MyPlatform; return pf == null ? null : pf.Target; } }

    public bool DerivedFrom(ITran basetran)
    {
      Platform pf = MyPlatform;
      Tran b = basetran as Tran;
      return pf != null && b != null && pf.ADerivedFromB(this, b);
    }

    public bool MayContain(ISymbol symbol)
    {
      Platform pf = MyPlatform;
      SymbolInfo s = symbol as SymbolInfo;
      return pf != null && s != null && pf.CanExistIn(this, s);
    }

    public ISymbol PublicSymbol { get { return Extra().publicsym; } }
    public ISymbol Backbone { get { return Extra().backbonesym; } }
    public ISymbol LookingAtYou { get { return Extra().lookingatyou; } }
    #endregion

    /// <summary>
    /// One TDICT record: id, version, default forms, duplicate elimination, description, the
    /// bases (count and references) and the security, instantiation and templates formulas.
    /// </summary>
    internal void ToStream(Stream m)
    {
      DictWriter.UShort(m, id);
      DictWriter.UShort(m, ver);
      DictWriter.Int(m, defaultForm);
      DictWriter.Int(m, defaultGoalsForm);
      m.WriteByte((byte)(duplicateElim ? 1 : 0));
      DictWriter.Text(m, desc);
      DictWriter.UShort(m, (ushort)(derivedfrom == null ? 0 : derivedfrom.Count));
      if (derivedfrom != null) foreach (Tran b in derivedfrom) DictWriter.Ref(m, b);
      DictWriter.Formula(m, security);
      DictWriter.Formula(m, instantiate);
      DictWriter.Formula(m, template);
    }
  }

  /// <summary>
  /// The end types (final derivations) of a platform that derive from every transaction given:
  /// the types an object could be created as.
  /// </summary>
  public class TranSet
  {
    readonly List<Tran> finals;

    public TranSet(Tran t)
    {
      Platform pf = t.within == null || t.within.within == null ? null : t.within.within.within;
      if (pf == null) finals = t.FinalDerivation ? new List<Tran> { t } : new List<Tran>();
      else finals = pf.profiles.Values.SelectMany(p => p.trans.Values).Where(f => f.FinalDerivation && f.DerivedFrom(t)).ToList();
    }

    public void Intersect(Tran t)
    {
      finals.RemoveAll(f => !f.DerivedFrom(t));
    }

    public void Remove(Tran t)
    {
      finals.Remove(t);
    }

    public int EndCount { get { return finals.Count; } }

    public Tran GetFinal(int i)
    {
      return finals[i];
    }
  }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CT
{
  /// <summary>
  /// One profile (section) of the data dictionary, named by its two-character extension: its
  /// transactions and its questions, each numbered by id.
  /// </summary>
  public class Profile
  {
    public Extension ext;
    public Platform within = null;
    public bool fwdref = false;
    public string author = null;
    public string description = null;
    public readonly TDict trans;
    public readonly QDict ques;

    public Profile()
    {
      trans = new TDict(this);
      ques = new QDict(this);
    }

    /// <summary>
    /// Finds or makes transaction id. A definition (fwdref false) upgrades a forward reference;
    /// a second definition throws.
    /// </summary>
    public Tran AddTran(ushort id, bool fwdref)
    {
      lock (trans)
      {
        Tran t = trans[id];
        if (t == null)
        {
          t = new Tran { id = id, ext = ext, within = trans, fwdref = fwdref };
          trans.Put(id, t);
          if (within != null) within.modified = true;
        }
        else if (!fwdref)
        {
          if (!t.fwdref) throw new Exception("Attempt to declare transaction " + t + " a second time");
          t.fwdref = false;
        }
        return t;
      }
    }

    /// <summary>
    /// Finds or makes question id; added runs on a new question, present on one that exists.
    /// </summary>
    public SymbolInfo AddSymbol(ushort id, Action<SymbolInfo> added, Action<SymbolInfo> present)
    {
      SymbolInfo q;
      lock (ques)
      {
        q = ques[id];
        if (q == null)
        {
          q = new SymbolInfo { id = id, ext = ext, within = ques };
          ques.Put(id, q);
          if (within != null) within.modified = true;
          if (added != null) added(q);
          return q;
        }
      }
      if (present != null) present(q);
      return q;
    }

    public override string ToString()
    {
      return ext.ToString();
    }
  }

  /// <summary>
  /// Entries of a profile by id; a missing id gives null. idsize is one past the highest id, the
  /// span Platform gives the profile in its handles.
  /// </summary>
  public class IdTable<T> where T : class
  {
    public readonly Profile within;
    readonly List<T> slots = new List<T>();

    public IdTable(Profile p)
    {
      within = p;
    }

    public T this[ushort id]
    {
      get { lock (slots) return id < slots.Count ? slots[id] : null; }
    }

    internal void Put(ushort id, T v)
    {
      lock (slots)
      {
        while (slots.Count <= id) slots.Add(null);
        slots[id] = v;
      }
    }

    public int idsize
    {
      get { lock (slots) return slots.Count; }
    }

    /// <summary>
    /// The entries in id order.
    /// </summary>
    public List<T> Values
    {
      get { lock (slots) return slots.Where(v => v != null).ToList(); }
    }
  }

  /// <summary>
  /// The transactions of a profile.
  /// </summary>
  public class TDict : IdTable<Tran>
  {
    public TDict(Profile p) : base(p) { }

    /// <summary>
    /// TDICT: the record count (int32), then one record per transaction in id order.
    /// </summary>
    public void ToStream(Stream m)
    {
      List<Tran> all = Values;
      DictWriter.Int(m, all.Count);
      foreach (Tran t in all) t.ToStream(m);
    }
  }

  /// <summary>
  /// The questions of a profile.
  /// </summary>
  public class QDict : IdTable<SymbolInfo>
  {
    public QDict(Profile p) : base(p) { }

    /// <summary>
    /// Writes one record per question in id order and gives the stream offset of each.
    /// </summary>
    public uint[] ToStream(Stream m)
    {
      List<SymbolInfo> all = Values;
      uint[] offsets = new uint[all.Count];
      for (int i = 0; i < all.Count; i++)
      {
        offsets[i] = (uint)m.Position;
        all[i].ToStream(m);
      }
      return offsets;
    }
  }

  /// <summary>
  /// A rows by columns matrix of bits; GetRow gives the live row.
  /// </summary>
  public class BitMatrix
  {
    readonly BitArray[] rows;

    public BitMatrix(int nrows, int ncols)
    {
      rows = new BitArray[nrows];
      for (int i = 0; i < nrows; i++) rows[i] = new BitArray(ncols);
    }

    public bool Get(int r, int c)
    {
      return rows[r][c];
    }

    /// <summary>
    /// Sets the bit and tells whether it was set already.
    /// </summary>
    public bool Set(int r, int c)
    {
      bool was = rows[r][c];
      rows[r][c] = true;
      return was;
    }

    public BitArray GetRow(int r)
    {
      return rows[r];
    }
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommonExtensions;

namespace CT
{
  /// <summary>
  /// A question of the data dictionary: one "q" element of a section, or a runtime symbol (RT, MF,
  /// FZ). The string form is the extension followed by the id, for example "AB12", which is what
  /// Platform.LookupSymbol reads back.
  /// </summary>
  public class SymbolInfo : ISymbol
  {
    public int id = 0;
    public Extension ext;
    public QDict within = null;
    public Tran owner = null;
    public bool fwdref = false;

    public string desc = null;
    public ushort ver = 0;
    public char entrytype = ' ';
    public OperandType typeofcompare = OperandType.stringtype;
    public ushort len = 0;
    public byte prec = 0;
    public byte heuristic = 0;
    public bool systematic = false, pub = false, hidden = false, required = false, backbone = false;
    public bool vol = false, checkprop = false, cascadeFwd = false;
    public bool editable = true, defined = false, enumerated = false;

    public Formula formula = null;
    public TagInfo tags = null;
    public Tran qtrigger = null;
    public List<string> choices = null;
    public string businessrule = null;

    /// <summary>
    /// The free-form properties of a symbol, keyed by name ("key", "MyScript", "controltype", ...).
    /// </summary>
    public class PropDict : Dictionary<string, object>
    {
      /// <summary>
      /// The plain value of a stored property: an operand gives the value it would store.
      /// </summary>
      public static object ValueIn(object o)
      {
        Op op = o as Op;
        return op == null ? o : Resolver.BestReturnType(op);
      }
    }

    PropDict props = null;

    /// <summary>
    /// A null value removes the property.
    /// </summary>
    public void SetProperty(string key, object o)
    {
      if (key == null) return;
      lock (this)
      {
        if (o == null) { if (props != null) props.Remove(key); }
        else (props = props ?? new PropDict())[key] = o;
      }
    }

    /// <summary>
    /// "all_properties" gives the PropDict itself, "Tags" the transaction a tag question points at,
    /// "ItemStream" the choices as a Shova stream; any other key is looked up in the properties.
    /// </summary>
    public object Property(IMarkDirty m, string key)
    {
      switch (key)
      {
        case null: return null;
        case "all_properties": return props;
        case "Tags": return tags == null ? null : tags.tags;
        case "ItemStream": return ItemStream;
      }
      object o = null;
      lock (this)
      {
        if (props == null || !props.TryGetValue(key, out o)) return null;
      }
      return o;
    }

    /// <summary>
    /// The value of the symbol where no data is stored, as Resolver.ToOperand gives it for no
    /// value. A new instance each time: a folder's data node loads its value into it (Norbelor
    /// DatNode), so one shared instance would carry that value into every other folder.
    /// </summary>
    public Op DfltDat
    {
      get { return Resolver.ToOperand(null, typeofcompare, null); }
    }

    /// <summary>
    /// Fits a value to the symbol in place: a constant number is rounded to the precision; a
    /// string longer than the length (below 64000) is cut to it when truncate is set and refused
    /// otherwise.
    /// </summary>
    public void Conform(Op v, bool truncate = true)
    {
      NumericOp n = v as NumericOp;
      if (n != null)
      {
        decimal r = n.num.RoundRightOfDecimal(prec);
        if (n.constant && r != n.num) n.num = r;
        return;
      }
      StringOp s = v as StringOp;
      if (s == null || s.str == null || len == 0 || len >= 64000 || s.str.Length <= len) return;
      if (!truncate) throw new Exception("string has too many characters: " + this);
      s.str = s.str.Substring(0, len);
    }

    public override string ToString()
    {
      return ext.ToString() + id;
    }

    #region ISymbol Members
    public int Identifier { get { return id; } }
    public string Extension { get { return ext.ToString(); } }
    public bool isstring { get { return typeofcompare == OperandType.stringtype; } }
    public bool isnumeric { get { return typeofcompare == OperandType.numeric; } }
    public bool isdate { get { return typeofcompare == OperandType.date; } }
    public bool islist { get { return typeofcompare == OperandType.list; } }
    public bool isxml { get { return typeofcompare == OperandType.xmltype; } }
    public bool isform { get { return false; } }
    public ITran Owner { get { return owner; } }
    public string Target { get { return owner == null ? null : owner.Target; } }
    public int CharLimit { get { return len; } }
    public int FractionLimit { get { return prec; } }
    public char EntryType { get { return entrytype; } }
    public string SName { get { return desc; } }
    public object DefaultValue { get { return Resolver.BestReturnType(DfltDat); } }
    public bool CanEdit { get { return editable; } }
    public bool IsContextFree { get { return defined && formula != null && formula.contextfree; } }

    public object[] GetResultPaths(object resolver)
    {
      return Math.Compiler.ResultPaths(this, resolver as Resolver);
    }

    public string ItemStream
    {
      get
      {
        string s = null;
        lock (this) { if (props != null && props.ContainsKey("ItemStream")) s = props["ItemStream"] as string; }
        if (s != null || choices == null) return s;
        return Shova.BuildStream(choices.Select(c => new Shova { ShowValue = c, DataValue = c }));
      }
    }
    #endregion

    /// <summary>
    /// One DDICT record: id, entry type, length, precision, heuristic, flags, owner and tag
    /// references (extension and id, zero when none), description, choices, business rule and
    /// formula ('F' and Formula.ToStream, or a zero byte).
    /// </summary>
    internal void ToStream(Stream m)
    {
      DictWriter.UShort(m, (ushort)id);
      m.WriteByte(Convert.ToByte(entrytype));
      DictWriter.UShort(m, len);
      m.WriteByte(prec);
      m.WriteByte(heuristic);
      bool[] flags = { systematic, pub, hidden, required, backbone, vol, checkprop, cascadeFwd, editable, defined, enumerated };
      ushort f = 0;
      for (int i = 0; i < flags.Length; i++) if (flags[i]) f |= (ushort)(1 << i);
      DictWriter.UShort(m, f);
      DictWriter.Ref(m, owner);
      DictWriter.Ref(m, tags == null ? null : tags.tags);
      DictWriter.Text(m, desc);
      DictWriter.UShort(m, (ushort)(choices == null ? 0 : choices.Count));
      if (choices != null) foreach (string c in choices) DictWriter.Text(m, c);
      DictWriter.Text(m, businessrule);
      DictWriter.Formula(m, formula);
    }
  }

  /// <summary>
  /// What a tag question ('T') points at: the transaction type of the objects it holds.
  /// </summary>
  public class TagInfo
  {
    public Tran tags = null;
    public Tran locale = null;
    public string reverseName = null;
    public bool hidden = false;
    public byte heuristic = 0;
  }

  /// <summary>
  /// A formula dependency that is not a plain (hard) one: soft, back or softback.
  /// </summary>
  public class Term
  {
    public SymbolInfo about;
    public TermType ttype;

    public Term(SymbolInfo s, TermType t)
    {
      about = s;
      ttype = t;
    }
  }

  /// <summary>
  /// The little-endian pieces of the DDICT and TDICT records.
  /// </summary>
  internal static class DictWriter
  {
    public static void UShort(Stream m, ushort u)
    {
      m.Write(LittleEndian.UShort(u), 0, 2);
    }

    public static void Int(Stream m, int i)
    {
      m.Write(LittleEndian.Int(i), 0, 4);
    }

    /// <summary>
    /// UTF-8 text ended by a zero byte; null writes the zero byte only.
    /// </summary>
    public static void Text(Stream m, string s)
    {
      if (!string.IsNullOrEmpty(s))
      {
        byte[] b = Encoding.UTF8.GetBytes(s);
        m.Write(b, 0, b.Length);
      }
      m.WriteByte(0);
    }

    /// <summary>
    /// A transaction reference: the two extension characters and the id; four zero bytes for none.
    /// </summary>
    public static void Ref(Stream m, Tran t)
    {
      if (t == null) { Int(m, 0); return; }
      m.WriteByte(Convert.ToByte(t.ext.x1));
      m.WriteByte(Convert.ToByte(t.ext.x2));
      UShort(m, t.id);
    }

    public static void Formula(Stream m, Formula f)
    {
      if (f == null) { m.WriteByte(0); return; }
      m.WriteByte(Convert.ToByte('F'));
      f.ToStream(m);
    }
  }
}

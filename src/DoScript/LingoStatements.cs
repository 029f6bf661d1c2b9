/*
 * Defines the syntax tree for the script language; every node can turn itself back into source
 * text through DoLingo, which recurses into its child nodes. Value expressions also report whether
 * they reduce to a fixed string. GetConstant folds such subtrees (assignments, concatenations,
 * constants and sgml blocks) into one Constant. SgmlBlock can also bind to .NET events by building
 * delegates that forward each event to an IDoEnvironment through CallProto, and it exposes its
 * contents through IConvertible.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace DoScript {

/// <summary>
/// Root of every node; the default DoLingo renders an empty string, so a subclass that does not
/// override it adds nothing to the output.
/// </summary>
public class DoStatement
{
    public virtual string DoLingo() { return string.Empty; }
}

public class ActionStatement:DoStatement
{
};

public class ValueExpr:ActionStatement
{
    /// <summary>
    /// By default a value is not constant and GetConstant returns null, so callers check IsConstant
    /// before folding.
    /// </summary>
    public virtual bool IsConstant { get { return false; }  }
    public virtual Constant GetConstant() { return null; }
}


/// <summary>
/// Lingo statement - a set value
/// </summary>
public class AssignStatement:ValueExpr 
{
    /// <summary>
    /// Source is not set by the constructor, yet DoLingo, IsConstant and GetConstant all
    /// dereference it, so it must be assigned before any of them is called.
    /// </summary>
    public NameToken Target = null;
    public ValueExpr Source = null;
    // The names Walker and the script Environment use.
    public NameToken lhs { get { return Target; } set { Target = value; } }
    public ValueExpr rhs { get { return Source; } set { Source = value; } }
    public AssignStatement(NameToken lh) 
    {
        Target = lh;
    }
    public override string DoLingo()
    {
        return Target.ToString()+" = "+Source.DoLingo();
    }
    /// <summary>
    /// An assignment folds to its right side, so x = "a" folds to the constant "a".
    /// </summary>
    public override bool IsConstant {get{ return Source.IsConstant;}}
    public override Constant GetConstant() { return Source.GetConstant(); }
}

/// <summary>
/// Lingo Statement - appends some things together
/// </summary>
public class AppendStatement:ValueExpr
{
    /// <summary>
    /// Operands are kept in source order; rendering joins them with " + " and folding concatenates
    /// them in the same order.
    /// </summary>
    public List<ValueExpr> tocombine = new List<ValueExpr>();

    public override string DoLingo()
    {
        if (tocombine.Count<1) return string.Empty;

        string res = tocombine[0].DoLingo();

        for (int i=1;i < tocombine.Count;i++) 
        {
            res=res+" + "+tocombine[i].DoLingo();
        }

        return res;
    }
    /// <summary>
    /// All() is true on an empty list, so an empty append counts as constant and folds to an empty
    /// string.
    /// </summary>
    public override bool IsConstant { get { return tocombine.All(j => j.IsConstant); } }
    public override Constant GetConstant() { 
        if (!IsConstant) return null;
        // Concatenates with no separator, so "ab" and "c" fold to "abc"; this relies on each
        // constant child returning a non-null Constant.
        return new Constant(string.Concat( tocombine.Select(j => j.GetConstant().value)));
    }
}

/// <summary>
/// Lingo Statement - names something
/// </summary>
public class NameToken:ValueExpr
{
    /// <summary>
    /// Null means a plain name; any list, even an empty one, makes the name a call that is rendered
    /// with parentheses.
    /// </summary>
    public List<ValueExpr> funcargs = null;
    public string[] parts = null;

    public NameToken(string s) {
        // Splits a dotted name such as a.b.c into three parts; the scanner delivers such a name as
        // a single token.
        parts = s.Split('.');
    }

    public override string ToString()
    {
        if (parts.Length < 1) return string.Empty;

        string s = parts[0];

        for (int i = 1; i < parts.Length; i++) 
            s = s + "." + parts[i];

        return s;
    }

    public override string DoLingo()
    {
        string s = ToString();

        if (funcargs!=null) 
        {
            // With arguments x and "y" this renders f(x,"y"); an empty list renders f().
            s += "(";
            string c = string.Empty;
            foreach (ValueExpr a in funcargs) 
            {
                s = s + c + a.DoLingo();
                c = ",";
            }
            s += ")";
        }

        return s;
    }
}

/// <summary>
/// Lingo Statement - conditional execution
/// </summary>
public class IfStatement:ActionStatement
{
    public ValueExpr test = null;
    public ActionStatement truecase = null, falsecase = null;
    public override string DoLingo()
    {
        // The spaces around each keyword keep it apart from neighbouring output when statements
        // are concatenated; both branches are optional but test is required.
        string s = " if " + test.DoLingo() + " ";
        if (truecase != null) s += truecase.DoLingo();
        if (falsecase != null) s = s + " else " + falsecase.DoLingo();
        return s;
    }
}

/// <summary>
/// Lingo Statement - conditional looping
/// </summary>
public class WhileStatement:ActionStatement
{
    public ValueExpr test = null;
    public ActionStatement loop = null;
    public override string DoLingo()
    {
        // Both test and loop must be set, since each is dereferenced here.
        return " while " + test.DoLingo() + " " + loop.DoLingo();
    }
}

/// <summary>
/// Lingo Statement - a lead on for a case statement / jump statement
/// </summary>
public class LabelStatement:DoStatement
{
    public string tomatch = null;
    public LabelStatement(string t) { tomatch = t; }
    public override string DoLingo()
    {
        // Colons inside the label are escaped, so a:b renders as " :a\:b: ", which matches the
        // scanner's colon-delimited label token with backslash escapes.
        return " :" + tomatch.Replace(":","\\:") + ": ";
    }
    /// <summary>
    /// A label whose text is exactly "default" is treated as the default label.
    /// </summary>
    public bool IsDefault() { return tomatch=="default"; }
}

/// <summary>
/// Lingo statement - resumes process execution elsewhere in the tree
/// </summary>
public class JumpStatement:ActionStatement
{
    public ValueExpr tolabel = null;
    public override string DoLingo()
    {
        return " jump " + tolabel.DoLingo();
    }
}

/// <summary>
/// Lingo statement - a bunch of statements encapsulated into one compound statement
/// </summary>
public class CompoundStatement:ActionStatement
{
    public List<DoStatement> list= new List<DoStatement>();

    /// <summary>
    /// Renders "{ " then the first statement, with each later statement on its own line, then " }";
    /// an empty list renders "{  }".
    /// </summary>
    public override string DoLingo()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{ ");
        if (list.Count > 0)
            sb.Append(list.First().DoLingo());
        // The first statement is skipped here because it was appended above without a leading
        // newline.
        foreach (DoStatement das in list.Skip(1)) 
        {
            sb.AppendLine();
            sb.Append(das.DoLingo());
        }

        sb.Append(" }");

        return sb.ToString();
    }
}

/// <summary>
/// Lingo statement - looping over all the items of a name.
/// </summary>
public class ForeachStatement:ActionStatement
{
    public string loopvar = null;
    public ValueExpr group=null;
    public ActionStatement loop = null;

    public override string DoLingo()
    {
        // loopvar is written as plain text without quoting, so it must be a valid name on its own.
        return " foreach " + loopvar + " in " + group.DoLingo() + " " + loop.DoLingo();
    }
}

/// <summary>
/// Action - break from a while or foreach loop
/// </summary>
public class BreakStatement:ActionStatement
{
    public override string DoLingo()
    {
        return " break ";
    }
}

/// <summary>
/// Lingo Statement - a constant string value
/// </summary>
public class Constant : ValueExpr
{
    public string value = null;
    public Constant(string v) { value = v; }
    
    public override bool IsConstant { get { return true; } }
    public override Constant GetConstant() { return this; }
    public override string DoLingo()
    {
        // Picks a delimiter absent from the value. No '"' gives "x"; '"' without '\'' gives 'x';
        // both give |x| with '|' escaped. A null value renders as "". A backslash is doubled, as
        // the parser reads one as an escape.
        var v = value?.Replace("\\", "\\\\");
        // The outer if guards the whole inner if, so a null value goes straight to the
        // double-quote return below.
        if (v!=null)
        if (v.Contains('"')) 
        {
            if (v.Contains('\'')) return "|" + v.Replace("|", "\\|") + "|";
            return "'" + v + "'";
        }
        return "\"" + v + "\"";
    }
    public override string ToString()
    {
        // Returns the raw value without delimiters or escaping, unlike DoLingo.
        return value;
    }
}

/// <summary>
/// Lingo Statement - a string with sgml embedded (unpacked by the parser before reaching here)
/// </summary>
public class SgmlBlock : ValueExpr, IConvertible
{
    public string name = null;
    public string contents = null;
    public Dictionary<string, string> attribs = new Dictionary<string, string>();
    /// <summary>
    /// Environment that receives forwarded events; while it is null, EventDelegate drops every
    /// event.
    /// </summary>
    public IDoEnvironment belongsto;

    public SgmlBlock(string n) { name = n; }
    public override string DoLingo() {
        // The name, attribute values and contents are written exactly as stored, with each
        // attribute value placed between double quotes.
        string s = "<" + name;
        foreach (KeyValuePair<string, string> kp in attribs)
            s = s + " " + kp.Key + "=\"" + kp.Value + "\"";
        return s+">"+contents+"</"+name+">";
    }
    public override string ToString() { return contents; }
    public override bool IsConstant { get { return true; } }
    /// <summary>
    /// Always treated as constant; folding keeps only the contents and drops the name and the
    /// attributes.
    /// </summary>
    public override Constant GetConstant() { return new Constant(contents); }

    /// <summary>
    /// Carries the code in containing class and uses the event object here
    /// </summary>
    /// <param name="obj">the object that called the delegate</param>
    /// <param name="a">the eventargs for the event</param>
    public void EventDelegate(object obj, EventArgs a) {
        if (belongsto == null) return;
        // Calls the proto that has this block's name, passing the sender and the event args as a
        // two-element array.
        belongsto.CallProto(name, new object[]{obj,a});
    }

    // allows me to create delegates of this type
    public List<Delegate> handlersallocated = new List<Delegate>();
    /// <summary>
    /// Keeps one delegate for each delegate type: a cached delegate whose type is exactly t is
    /// returned first; otherwise a new one of type t, bound to this instance's EventDelegate, is
    /// created and cached. t must be a delegate type that EventDelegate can bind to.
    /// </summary>
    public Delegate BestDelegateMatch(Type t) {
        if (t==null) return null;
        Delegate impl = handlersallocated.FirstOrDefault(ha => ha.GetType() == t);
        if (impl!=null) return impl;
        EventHandler replaceme = new EventHandler(EventDelegate);
        impl=Delegate.CreateDelegate(t,replaceme.Target,replaceme.Method);
        if (impl!=null) 
            handlersallocated.Add(impl);
        return impl;
    }

    /// <summary>
    /// Each conversion parses contents, so contents "42" gives 42 from ToInt32.
    /// </summary>
    public TypeCode GetTypeCode() { return TypeCode.Object; }
    public bool ToBoolean(IFormatProvider provider) { return Convert.ToBoolean(contents,provider); }
    public byte ToByte(IFormatProvider provider) { return Convert.ToByte(contents,provider); }
    public char ToChar(IFormatProvider provider) { return Convert.ToChar(contents,provider); }
    public DateTime ToDateTime(IFormatProvider provider) { return Convert.ToDateTime(contents,provider); }
    public decimal ToDecimal(IFormatProvider provider) { return Convert.ToDecimal(contents,provider); }
    public double ToDouble(IFormatProvider provider) { return Convert.ToDouble(contents,provider); }
    public short ToInt16(IFormatProvider provider) { return Convert.ToInt16(contents,provider); }
    public int ToInt32(IFormatProvider provider) { return Convert.ToInt32(contents,provider); }
    public long ToInt64(IFormatProvider provider) { return Convert.ToInt64(contents,provider); }
    public sbyte ToSByte(IFormatProvider provider) { return Convert.ToSByte(contents,provider); }
    public float ToSingle(IFormatProvider provider) { return Convert.ToSingle(contents,provider); }
    public string ToString(IFormatProvider provider) { return contents; }
    public Object ToType(Type conversionType, IFormatProvider provider) { return Convert.ChangeType(contents,conversionType,provider); }
    public UInt16 ToUInt16(IFormatProvider provider) { return Convert.ToUInt16(contents,provider); }
    public UInt32 ToUInt32(IFormatProvider provider) { return Convert.ToUInt32(contents,provider); }
    public UInt64 ToUInt64(IFormatProvider provider) { return Convert.ToUInt64(contents,provider); }
    /// <summary>
    /// Equality compares contents and the attributes as an unordered set of key/value pairs; name
    /// and belongsto are ignored, so blocks with different names can be equal.
    /// </summary>
    public override bool Equals(Object obj)
    {
        if (this==obj) return true;
        if ((obj==null)||(this==null)) return false;
        SgmlBlock other = obj as SgmlBlock;
        if (other == null) return false;
        if (!string.Equals(contents,other.contents)) return false;
        if (attribs.Count!=other.attribs.Count) return false;
        if (attribs.Keys.Except(other.attribs.Keys).Any()) return false;
        if (other.attribs.Keys.Except(attribs.Keys).Any()) return false;
        // At this point both key sets are known to be identical, so the indexer lookup into
        // other.attribs always finds the key.
        if (attribs.Any(j=>other.attribs[j.Key]!=j.Value)) return false;
        return true;
    }
    public override int GetHashCode()
    {
        // Sums the hashes of contents and of each key and value, so the result does not depend on
        // dictionary order and, like Equals, ignores name.
        if (this == null) return 0;
        int res = 0;
        if (contents!=null) res+=contents.GetHashCode();
        res+=attribs.Count;
        foreach (KeyValuePair<string,string> kp in attribs) 
        {
            res+=kp.Key.GetHashCode();
            if (kp.Value!=null) res+=kp.Value.GetHashCode();
        }
        return res;
    }
}

}

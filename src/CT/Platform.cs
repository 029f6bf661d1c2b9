/*
 * Holds a set of profiles, each keyed by a two-character extension and owning a table of
 * transactions and a table of questions (symbols), and answers lookups over them. LoadXml replaces
 * everything with the contents of a data dictionary document. References to transactions and
 * questions not yet declared are created as forward references, and any still undeclared at the
 * end are rejected; AcceptChanges then runs. Transactions and questions of persistable profiles
 * get flat integer handles (thandle, qhandle). AcceptChanges builds two bit matrices over those
 * handles, one for which transaction derives from which and one for which question may appear in
 * which transaction. ADerivedFromB and CanExistIn read those matrices, and SaveProfile writes each
 * persistable profile out as three files.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Linq;
using System.IO;
using ExtendedDataSpace;

namespace CT
{
	using Math = System.Math;
  /// <summary>
  /// Resolves transaction and symbol references for ILookupTran and ILookupSymbol callers. Every
  /// handle function here numbers entries by enumerating profiles.Values in the same order, so
  /// adding or removing a persistable profile can shift the handles of profiles enumerated after
  /// it.
  /// </summary>
  public class Platform : ILookupTran, ILookupSymbol
  {
    /// <summary>
    /// Inverts thandle by subtracting each persistable profile's transaction idsize, in enumeration
    /// order, until the remainder falls inside one. Example: with persistable profiles of idsize
    /// 100 then 50, handle 120 skips the first (120-100=20) and returns trans[20] of the second.
    /// Negative or too-large handles give null.
    /// </summary>
    public Tran fromhandle(int v) {
      if (v < 0)
        return null;

      foreach (Profile profile in profiles.Values) {
        if (!profile.ext.Persistable)
          continue;
        if (v < profile.trans.idsize)
          return profile.trans[(ushort) v];
        v -= profile.trans.idsize; }

      return null; }

    /// <summary>
    /// Total transaction handle range, the sum of idsize over persistable profiles; it sizes both
    /// dimensions of the inheritance matrix and the rows of the presence matrix.
    /// </summary>
    public int nthandles() {
      if (profiles == null)
        return 0;

      int n = 0;
      foreach (Profile profile in profiles.Values)
        if (profile.ext.Persistable)
          n += profile.trans.idsize;

      return n; }

    /// <summary>
    /// Same as nthandles but over the question tables; it sizes the columns of the presence matrix.
    /// </summary>
    public int nqhandles() {
      if (profiles == null)
        return 0;

      int n = 0;
      foreach (Profile profile in profiles.Values)
        if (profile.ext.Persistable)
          n += profile.ques.idsize;

      return n; }

    /// <summary>
    /// Reads row a, column b of the closed inheritance matrix, so indirect bases count and a
    /// transaction counts as derived from itself, since DeriveIsA sets the diagonal. A null
    /// transaction or one in a non-persistable profile has no handle and gives false. Needs the
    /// matrix built by AcceptChanges.
    /// </summary>
    public bool ADerivedFromB(Tran a, Tran b) {
      int ah = thandle(a);
      if (ah < 0) return false;
      int bh = thandle(b);
      if (bh < 0) return false;

      return inheritancematrix.Get(ah, bh); }

    /// <summary>
    /// Both matrices are dropped along with the profiles because their handles index into the old
    /// profile set.
    /// </summary>
    public void Clear() {
      profiles.Clear();

      inheritancematrix = presencematrix = null;
      modified = false; }

    /// <summary>
    /// Finds or creates the profile for ext; fwdref true marks a profile that is only referenced,
    /// false one declared by a section element.
    /// </summary>
    private Profile Add(string ext, bool fwdref) {
      return profiles.FindOrAdd(ext, fwdref, this); }

    /// <summary>
    /// Builds a readable element path for error messages by testing each flag in a fixed order, so
    /// the path follows this order rather than the document's nesting. Example: InQFormula
    /// (1+2+4+8+256) gives /datadictionary/section/t/q/formula.
    /// </summary>
    internal string PathFromState(XmlStates s) {
      string path = "";

      if ((s & XmlStates.InDD) == XmlStates.InDD)
        path += "/datadictionary";

      if ((s & XmlStates.Section) == XmlStates.Section)
        path += "/section";

      if ((s & XmlStates.T) == XmlStates.T)
        path += "/t";

      if ((s & XmlStates.Q) == XmlStates.Q)
        path += "/q";

      if ((s & XmlStates.I) == XmlStates.I)
        path += "/inherit";

      if ((s & XmlStates.P) == XmlStates.P)
        path += "/permute";

      if ((s & XmlStates.C) == XmlStates.C)
        path += "/choice";

      if ((s & XmlStates.Temp) == XmlStates.Temp)
        path += "/template";

      if ((s & XmlStates.F) == XmlStates.F)
        path += "/formula";

      if ((s & XmlStates.Tags) == XmlStates.Tags)
        path += "/tags";

      if ((s & XmlStates.Biz) == XmlStates.Biz)
        path += "/biz";

      if ((s & XmlStates.Trig) == XmlStates.Trig)
        path += "/trigger";

      if ((s & XmlStates.Source) == XmlStates.Source)
        path += "/source";

      if ((s & XmlStates.ByteCode) == XmlStates.ByteCode)
        path += "/bytecode";

      if ((s & XmlStates.DependsOn) == XmlStates.DependsOn)
        path += "/dependsOn";

      return path; }

    /// <summary>
    /// Returns transaction id of profile xx, creating the profile and the transaction as forward
    /// references when absent; LoadXml uses it for every element that points at another
    /// transaction. The id must be decimal and fit in a ushort, otherwise Convert throws. The
    /// argument order (id, ext) is the reverse of FindQ's.
    /// </summary>
    public Tran FindTran(string id, string xx) {
      Profile profile = Add(xx, true);
      ushort aid = Convert.ToUInt16(id, 10);
      Tran v = profile.AddTran(aid, true);

      return v; }

    /// <summary>
    /// Accepts a loaded profile or one of the three extensions that LookupSymbol can serve without
    /// a loaded profile.
    /// </summary>
    public bool VerifyProfile(string str) {
      if (profiles.ContainsKey(str))
        return true;

      switch (str) {
      case "MF": case "FZ": case "RT":
        return true;
      }

      return false; }

    /// <summary>
    /// Parses references of the form id.ext, e.g. "12.AB" gives transaction 12 of profile AB. Text
    /// without exactly one dot, an id that is not a ushort, or a profile the dictionary returns as
    /// null all yield null.
    /// </summary>
    public ITran LookupTran(string str) {
      if (string.IsNullOrEmpty(str))
        return null;
      string[] toks = str.Split(new[] { '.' });
      if (toks.Length != 2)
        return null;
      ushort id = 0;
      if (! ushort.TryParse(toks[0], out id))
        return null;
      Profile q = profiles[toks[1]];
      if (q == null)
        return null;

      return q.trans[id]; }

    /// <summary>
    /// Returns an operand describing the result of a named special function, built from its
    /// argument operands and mostly used to tell whether that result is constant; ctxt is not read.
    /// Arguments that are not Op are dropped by OfType, which shifts the positions of the rest.
    /// Each case indexes args directly, so the caller must pass as many arguments as the named
    /// function uses.
    /// </summary>
    public object SpecialData(string nm, IEnumerable enumargs, Object ctxt, IHandle notif) {
      Op[] args = new Op[0];
      if (enumargs != null)
        args = enumargs.OfType<Op>().ToArray();

      switch (nm) {
      case "CreditLiab":
        TriState ostate = TriState.NonConst;
        // The result is constant when the first argument is a constant non-logic value, when both
        // are constant, or when the first varies but the second is a constant non-logic value;
        // every other combination is NonConst.
        if (args[0].constant) {
          if (! args[0].logic || args[1].constant)
            ostate = TriState.Constant; }
        else {
          if (args[1].constant)
            if (! args[1].logic)
              ostate = TriState.Constant; }
        return new ListOp(ostate);

      case "GetSandBox":
        return new StringOp(TriState.NonConst);

      case "getPresets":
        return new StringOp("");

      case "getPresetTags":
        return new ListOp(TriState.NonConst);

      case "RD_Rate":
        return new NumericOp(TriState.NonConst);

      case "RD_Decision":
        return new StringOp("");

      case "restrict":
        return new StringOp("");

      case "Reference":
        return new StringOp("");

      case "ReachedDate":
        return new NumericOp(TriState.NonConst);

      case "SetValueOf":
        return new StringOp(TriState.NonConst);

      case "Enumerate":
        // The enumeration carries the state of its first argument unchanged.
        return new ListOp(args[0].State);

      case "Events":
        // A constant argument makes the whole result a constant list. Otherwise the result is the
        // intersection of two FollowBack expressions, one over each argument's list expression,
        // each paired with a fixed symbol looked up through notif.
        if (args[0].constant || args[1].constant)
          return new ListOp(TriState.Constant);
        ListExpr pexpr = new ListExpr();
        pexpr.type = ListExpr.NodeType.FollowBack;
        pexpr.left = (args[0] as ListOp).expr;
        pexpr.plainargs = LookupSymbol(notif, "$$21");
        ListExpr ofcexpr = new ListExpr();
        ofcexpr.type = ListExpr.NodeType.FollowBack;
        ofcexpr.left = (args[1] as ListOp).expr;
        ofcexpr.plainargs = LookupSymbol(notif, "$$20");
        ListExpr iexpr = new ListExpr();
        iexpr.type = ListExpr.NodeType.Intersect;
        iexpr.left = pexpr;
        iexpr.right = ofcexpr;
        ListOp iop = new ListOp(TriState.Constant);
        iop.expr = iexpr;
        return iop;

      case "Interpolate":
        // A constant third argument gives an empty string result; otherwise the result's state is
        // the bitwise OR of all three argument states.
        if (args[2].State == TriState.Constant)
          return new StringOp("");
        return new StringOp(args[0].State | args[1].State | args[2].State);

      case "VariationOfParameters":
        // The third argument names a symbol whose default data is cloned, so the result has that
        // symbol's operand type; its state is the OR of the first two arguments' states.
        StringOp qid = (StringOp) args[2];
        SymbolInfo qref = LookupSymbol(notif, qid.str) as SymbolInfo;
        Op x = qref.DfltDat.Clone();
        x.State = args[1].State | args[0].State;
        return x;

      case "ForceCache":
        // Works like VariationOfParameters, but the state comes from the first argument only. The
        // value in the second argument must have exactly the same Op type as the symbol's default,
        // otherwise the exception names both.
        Op expr = args[1];
        StringOp qid2 = (StringOp) args[2];
        SymbolInfo qref2 = LookupSymbol(notif, qid2.str) as SymbolInfo;
        Op x2 = qref2.DfltDat.Clone();
        x2.State = args[0].State;
        if (x2.GetType() != expr.GetType()) {
          throw new Exception("Symbol " + qref2 + " cannot be assigned a value of type " + expr.GetType()); }
        return x2;

      default:
        // A name not listed here raises an exception rather than returning null.
        throw new Exception("Unknown special data function: " + nm);
      }
    }

    /// <summary>
    /// Returns question id of profile xx, creating the profile and the question as forward
    /// references when absent. An existing question is returned unchanged, since no callback is
    /// given for that case. LoadXml uses it for dependency and permute lists, which may name
    /// questions declared later in the document.
    /// </summary>
    public SymbolInfo FindQ(string xx, string id) {
      Profile profile = Add(xx, true);
      ushort aid = Convert.ToUInt16(id, 10);
      SymbolInfo si = profile.AddSymbol(aid, added => added.fwdref = true, null);

      return si; }

    /// <summary>
    /// Accepts two forms. In prefix:rest, the prefix selects a lookup function registered in
    /// InitAttribute and that function resolves the rest. Otherwise the text is a slash path whose
    /// last segment is an ext-plus-number name. Example: "a/b/AB12" looks up "AB12".
    /// </summary>
    public ISymbol SymbolFor(IHandle h, string str) {
      if (string.IsNullOrEmpty(str))
        return null;
      if (str.Contains(':')) {
        // Splitting into at most two parts keeps any later colons inside the text handed to the
        // lookup function; an unknown prefix gives null.
        string[] p = str.Split(new[] { ':' }, 2);
        // the part up to the first colon is a key into the lookup table.
        InitAttribute.LookupFunc lf = InitAttribute.MapLookup(p[0]);
        if (lf == null)
          return null;

        return lf(h, p[1], this); }

      string lastpart = str.Split('/').Last();
      return LookupSymbol(h, lastpart); }

    public ISymbol LookupSymbol(IHandle h, string lastpart) {
      if (lastpart == null)
        return null;
      if (lastpart.Length < 3)
        return null;
      // The name is split into a two-character ext and a ushort number, e.g. "AB123" gives profile
      // AB, question 123. Names shorter than three characters or with a non-numeric tail have
      // already returned null.
      string xx = lastpart.Substring(0, 2);
      string num = lastpart.Substring(2);
      ushort usher = 0;
      if (! ushort.TryParse(num, out usher))
        return null;

      // Without a loaded profile only three exts resolve. MF numbers 1 to 4 come from the main
      // folder table and FZ numbers from LookupFZ. RT creates the runtime profile and continues
      // below; every other case ends as null.
      Profile p = profiles[xx];
      if (p == null) {
        if (xx == "MF") {
          if (usher >= 1 && usher <= (ushort) 4)
            return Dictum.Dictum.GetMainFolderSymbol(str => LookupTran(str) as Tran, usher); }
        else if (xx == "FZ") {
          return Dictum.Dictum.LookupFZ(usher); }
        else if (xx == "RT")
          p = AddRunTimeProfile(); }

      if (p == null)
        return null;
      // Numbers above 65000 are refused even for the runtime profile, whose missing symbols would
      // otherwise be created below.
      if (usher > 65000)
        return null;

      SymbolInfo q = p.ques[usher];
      // Runtime symbols are made on first lookup with a fixed description and length, owned by
      // transaction 1 of the $$ profile.
      if (q == null && xx == "RT") {
        Action<SymbolInfo> ninit = si => {
          si.desc = "Runtime Symbol " + usher;
          si.len = 64000;
          si.owner = LookupTran("1.$$") as Tran; };
        q = p.AddSymbol(usher, ninit, null); }

      return q; }

    /// <summary>
    /// Accepts the document as an XmlReader, a Stream or a string of XML text; null or any other
    /// type leaves the platform empty after Clear. A structural error throws, and whatever was
    /// parsed up to that point stays in the profiles.
    /// </summary>
    public void LoadXml(object o) {
      Clear();

      if (o == null)
        return;
      XmlReader r = o as XmlReader;
      if (r == null) {
        if (o is Stream)
          r = XmlReader.Create(o as Stream);
        else if (o is string) {
          StringReader sr = new StringReader(o as string);
          r = XmlReader.Create(sr); }
        else
          return; }

      // foo saves the state of each enclosing element. It is pushed on every start tag and popped
      // on every end tag or right after an empty element, so s tracks the mask of the open
      // elements. The cur variables hold the innermost open section, transaction, question,
      // template and formula, and each is cleared when its element closes.
      Stack<XmlStates> foo = new Stack<XmlStates>();
      XmlStates s = XmlStates.AtTop;
      Profile curprofile = null;
      Tran curtran = null;
      SymbolInfo curques = null;
      Template curtemplate = null;
      Formula curformula = null;

      while (r.Read()) {
        // processing instructions and the declaration are skipped over
        while (r.NodeType == XmlNodeType.ProcessingInstruction ||
               r.NodeType == XmlNodeType.XmlDeclaration)
          r.Skip();

        switch (r.NodeType) {
        case XmlNodeType.Attribute:
        case XmlNodeType.EntityReference:
        case XmlNodeType.Entity:
        case XmlNodeType.EndEntity:
          break;

        case XmlNodeType.Element:
          foo.Push(s);

          // Elements are dispatched on their first letter and then matched by full name. Each
          // element ORs its own flag into s and, where position matters, compares s with an exact
          // In* mask, so it is accepted at only one nesting path. Example: q passes only when s is
          // InQues, i.e. directly inside t in a section in the datadictionary.
          switch (r.Name[0]) {
          case 'd':
            if (r.Name == "datadictionary") {
              s |= XmlStates.InDD;
              break; }
            if (r.Name == "dependsOn") {
              s |= XmlStates.DependsOn;
              break; }
            throw new Exception("Unexpected element: " + r.Name);

          case 's':
            if (r.Name == "source") {
              s |= XmlStates.Source;
              break; }
            if (r.Name == "section") {
              s |= XmlStates.Section;
              // The ext attribute names the profile, which is found or created as declared rather
              // than as a forward reference; it becomes the current profile for the t elements
              // inside.
              string xx = r.GetAttribute("ext");
              curprofile = Add(xx, false);

              break; }
            throw new Exception("Unexpected element: " + r.Name);

          case 't':
            if (r.Name == "t") {
              s |= XmlStates.T;
              string aid2 = r.GetAttribute("id");
              ushort tid2 = Convert.ToUInt16(aid2);
              // Transactions are declared, not forward-referenced, in the current section; an id
              // that is missing, non-numeric or too large for a ushort throws.
              curtran = curprofile.AddTran(tid2, false);
              break; }
            if (r.Name == "tags") {
              s |= XmlStates.Tags;

              // cannot declare a tags in the middle of a formula
              if (s != XmlStates.InTags || curques == null || curques.tags != null)
                throw new Exception("Unexpected 'tags' element");
              
              // The tagged transaction may be declared later, so it is found or created as a
              // forward reference. The link is kept both ways: the question points to the
              // transaction, and the transaction lists every question that tags it.
              Tran loc = FindTran(r.GetAttribute("id"), r.GetAttribute("ext"));
              curques.tags = new TagInfo();
              curques.tags.tags = loc;
              if (loc.AmTaggedBy == null)
                loc.AmTaggedBy = new List<SymbolInfo>();
              loc.AmTaggedBy.Add(curques);
              break; }
            if (r.Name == "trigger") {
              s |= XmlStates.Trig;
              
              string aid2 = r.GetAttribute("event");
              // Convert.ToChar needs the event attribute to be exactly one character.
              char trigtype = Convert.ToChar(aid2);
              string xx = r.GetAttribute("id");
              string yy = r.GetAttribute("ext");
              Tran ttran = FindTran(xx, yy);
              
              // Inside a question only event 'q' is allowed, and only once. Inside a transaction
              // each event character may appear once and maps to its target transaction.
              if (s == XmlStates.InQTrigger) {
                if (trigtype != 'q')
                  throw new Exception("Invalid trigger event type for question: " + trigtype);
                if (curques == null)
                  throw new Exception("Unexpected trigger element");
                if (curques.qtrigger != null)
                  throw new Exception("Only one trigger on event 'q' allowed");
                curques.qtrigger = ttran;
                break; }
              
              // must be a transaction trigger
              if (s != XmlStates.InTTrigger || curtran == null)
                throw new Exception("Unexpected trigger element");
              // no repeated events allowed within a transaction
              if (curtran.triggers == null)
                curtran.triggers = new Dictionary<char, Tran>();
              else if (curtran.triggers.ContainsKey(trigtype))
                throw new Exception("Repeated event type '" + trigtype + "' for transaction trigger");
              curtran.triggers.Add(trigtype, ttran);
              
              break; }
            if (r.Name == "template") {
              s |= XmlStates.Temp;

              if (s != XmlStates.InTemplate || curtran == null)
                throw new Exception("Unexpected template element");

              string cc = r.GetAttribute("ctxt");
              // ctxt and model are both id.ext references; each must split into exactly two parts
              // and is resolved as a forward reference.
              string[] pp = cc.Split(new[] { '.' });
              if (pp.Length != 2)
                throw new Exception("Invalid format for ctxt attribute");

              string mm = r.GetAttribute("model");
              string[] qq = mm.Split(new[] { '.' });
              if (qq.Length != 2)
                throw new Exception("Invalid format for model attribute");

              // Each template is appended to the transaction's rules and becomes the current
              // template, so that a formula nested in it becomes its rule.
              curtemplate = new Template();
              curtemplate.context = FindTran(pp[0], pp[1]);
              curtemplate.model = FindTran(qq[0], qq[1]);
              if (curtran.rules == null)
                curtran.rules = new List<Template>();
              curtran.rules.Add(curtemplate);
              break; }
            throw new Exception("Unexpected element: " + r.Name);
            
          case 'q':
            if (r.Name != "q")
              throw new Exception("Unexpected element: " + r.Name);
            s |= XmlStates.Q;
            if (s != XmlStates.InQues || curtran == null)
              throw new Exception("Unexpected q element");

            string clash = r.GetAttribute("id");
            ushort qid = Convert.ToUInt16(clash);
            // A new id creates a question. An existing question is accepted only if it was a
            // forward reference, which this declaration now resolves; a second real declaration of
            // the same id throws.
            curques = curprofile.AddSymbol(qid, null, present => {
              if (present.fwdref)
                present.fwdref = false;
              else
                throw new Exception("Attempt to redeclare question " + curprofile.ext.ToString() + qid)
                  ;});
            curques.owner = curtran;
            if (curtran.questions == null)
              curtran.questions = new List<SymbolInfo>();
            curtran.questions.Add(curques);
            break;
            
          case 'f':
            if (r.Name != "formula")
              throw new Exception("Unexpected element: " + r.Name);
            s |= XmlStates.F;
            // ret selects the operand type of the formula's result; a missing or unrecognised ret
            // throws.
            string use = r.GetAttribute("use");
            string ret = r.GetAttribute("ret");
            OperandType ot = OperandType.stringtype;
            if (ret == "string") { }
            else if (ret == "number")
              ot = OperandType.numeric;
            else if (ret == "list")
              ot = OperandType.list;
            else if (ret == "date")
              ot = OperandType.date;
            else if (ret == "object")
              ot = OperandType.comobject;
            else if (ret == "xml")
              ot = OperandType.xmltype;
            else
              throw new Exception("Unknown formula return type: " + ret);
            // Where the formula sits decides its role. In a question, use is Enumerate, Derive
            // (which also makes the question not editable) or Edit. In a transaction it is one
            // each of Security, Instantiation and Templates, and in a template it is the single
            // rule. curformula is set in every case so that the source, bytecode and dependsOn
            // content which follows lands in it.
            if (s == XmlStates.InQFormula) {
              if (curques == null || curques.formula != null)
                throw new Exception("Unexpected element: " + r.Name);
              curques.formula = curformula = new Formula();
              curformula.ret = ot;
              if (use == "Enumerate") {
                curques.enumerated = true;
              }
              else if (use == "Derive") {
                curques.defined = true;
                curques.editable = false; }
              else if (use != "Edit")
                throw new Exception("Illegal usage of formula in 'q' element: " + use);
              break; }
            if (s == XmlStates.InTFormula) {
              if (curtran == null ||
                  (use == "Security" && curtran.security != null) ||
                  (use == "Instantiation" && curtran.instantiate != null) ||
                  (use == "Templates" && curtran.template != null))
                throw new Exception("Unexpected element: " + r.Name);
              switch (use) {
              case "Security":
                curtran.security = curformula = new Formula();
                break;
              case "Instantiation":
                curtran.instantiate = curformula = new Formula();
                break;
              case "Templates":
                curtran.template = curformula = new Formula();
                break;
              default:
                throw new Exception("Illegal usage of formula in 't' element: " + use);
              }
              curformula.ret = ot;
              break; }
            if (s != XmlStates.InTempFormula || curtemplate == null ||
                curtemplate.rule != null)
              throw new Exception("Unexpected element: " + r.Name);
            curtemplate.rule = curformula = new Formula();
            curformula.ret = ot;
            break;
            
          case 'b':
            if (r.Name == "bytecode") {
              s |= XmlStates.ByteCode;
              break; }
            if (r.Name == "biz") {
              s |= XmlStates.Biz;
              break; }
            throw new Exception("Unexpected element: " + r.Name);
            
          case 'i':
            if (r.Name != "inherit")
              throw new Exception("Unexpected element: " + r.Name);
            s |= XmlStates.I;
            if (s != XmlStates.InHerit || curtran == null)
              throw new Exception("Unexpected inherit element");

            // Base transactions are resolved as forward references and linked both ways,
            // derivedfrom on the current transaction and deriveinto on the base; naming the same
            // base twice throws. AcceptChanges later turns derivedfrom into the inheritance
            // matrix.
            Tran der = FindTran(r.GetAttribute("id"), r.GetAttribute("ext"));

            if (curtran.derivedfrom == null)
              curtran.derivedfrom = new List<Tran>();
            else if (curtran.derivedfrom.Contains(der))
              throw new Exception("Multiple inheritance from same transaction");
            curtran.derivedfrom.Add(der);
            if (der.deriveinto == null)
              der.deriveinto = new List<Tran>();
            der.deriveinto.Add(curtran);

            break;
            
          case 'c':
            if (r.Name != "choice")
              throw new Exception("Unexpected element: " + r.Name);
            s |= XmlStates.C;
            if (s != XmlStates.InChoice || curques == null)
              throw new Exception("Unexpected choice element");

            // Choice values are kept in document order and must be distinct; a missing value
            // attribute is stored as null.
            string v = r.GetAttribute("value");

            if (curques.choices == null)
              curques.choices = new List<string>();
            else if (curques.choices.Contains(v))
              throw new Exception("Duplicate choice specified");
            curques.choices.Add(v);

            break;

          case 'p':
            if (r.Name != "permute")
              throw new Exception("Unexpected element: " + r.Name);
            s |= XmlStates.P;
            // permute only checks its position here; its symbol list arrives as text content.
            if (s != XmlStates.InPermute || curtran == null)
              throw new Exception("Unexpected permutaion element");
            break;
            
          default:
            throw new Exception("Unexpected element: " + r.Name); }

          break;

        case XmlNodeType.EndElement:
          // When a question whose formula has no bytecode closes, the flags set by that formula's
          // use attribute are undone and editability goes back to following the systematic
          // attribute.
          if (r.Name == "q") {
            if (curques != null) {
              if (curques.formula != null && curques.formula.bytecode == null) {
                // the formula exists solely for it's tags
                curques.enumerated = false;
                curques.defined = false;
                curques.editable = !curques.systematic;
              }

              curques = null;
            }
          }
          else if (r.Name == "template")
            curtemplate = null;
          else if (r.Name == "t")
            curtran = null;
          else if (r.Name == "section")
            curprofile = null;
          else if (r.Name == "formula")
            curformula = null;

          // Restores the enclosing element's state. The pointer for the closed element kind was
          // cleared just before, so later siblings cannot attach to it.
          s = foo.Pop();

          break; // end element

        // Only whitespace reported as SignificantWhitespace reaches this case. Ordinary Whitespace
        // nodes fall to the default and are ignored, so indentation never trips the content
        // checks.
        case XmlNodeType.Text:
        case XmlNodeType.CDATA:
        case XmlNodeType.SignificantWhitespace:
          {
            if ((s & XmlStates.DependsOn) == XmlStates.DependsOn) {
              // dependsOn, source and bytecode are checked by masking their flag off and requiring
              // the rest to equal one of the three formula states exactly, so they must sit
              // directly inside a formula.
              switch (s & ~XmlStates.DependsOn) {
              case (XmlStates.InTFormula):
              case (XmlStates.InQFormula):
              case (XmlStates.InTempFormula):
                char[] splitter = new[] { ' ' };
                // Dependencies are space-separated ext-plus-number names, optionally prefixed by
                // '+', '*' or '~' for a softback, back or soft term. Example: "+AB12" becomes a
                // softback Term on question 12 of AB, while "AB12" is added as the bare
                // SymbolInfo. Both are found or created as forward references.
                string[] termDep = r.Value.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
                curformula.deps = new List<object>();
                foreach (string xref in termDep) {
                  if (xref.Length < 3)
                    throw new Exception("Invalid dependency reference: " + xref);
                  string xx = null;
                  string ref_ = null;
                  TermType tt = TermType.normal;
                  if (xref[0] == '+' || xref[0] == '~' || xref[0] == '*') {
                    // backlink or soft backlink
                    if (xref[0] == '+')
                      tt = TermType.softback;
                    else if (xref[0] == '*')
                      tt = TermType.back;
                    else
                      tt = TermType.soft;
                    xx = xref.Substring(1, 2);
                    ref_ = xref.Substring(3); }
                  else {
                    xx = xref.Substring(0, 2);
                    ref_ = xref.Substring(2); }
                  SymbolInfo si = FindQ(xx, ref_);
                  if (tt == TermType.normal)
                    curformula.deps.Add(si);
                  else
                    curformula.deps.Add( new Term(si, tt) ); }
                break;
              default:
                throw new Exception("Content not permitted in tag path " + PathFromState(s));
              }
              break;
            }

            if ((s & XmlStates.Source) == XmlStates.Source) {
              switch (s & ~XmlStates.Source) {
              case (XmlStates.InTFormula):
              case (XmlStates.InQFormula):
              case (XmlStates.InTempFormula):
                // Source text is appended, so text the reader delivers in several nodes, such as
                // around CDATA sections, ends up joined.
                curformula.source += r.Value;
                break;
              default:
                throw new Exception("Content not permitted in tag path " + PathFromState(s));
              }
              break;
            }

            if ((s & XmlStates.ByteCode) == XmlStates.ByteCode) {
              switch (s & ~XmlStates.ByteCode) {
              case (XmlStates.InTFormula):
              case (XmlStates.InQFormula):
              case (XmlStates.InTempFormula):
                byte[] b = null;
                try {
                  // Each text node is decoded on its own and appended to the bytecode already
                  // collected, so the result is the concatenation of all decoded chunks, and a
                  // chunk that decodes to nothing is skipped. A decode failure is rethrown with at
                  // most the first 30 characters of the text.
                  b = Convert.FromBase64String(r.Value); }
                catch (Exception xx) {
                  throw new Exception("Unable to convert base64 string value '" + r.Value.Substring(0, Math.Min(30, r.Value.Length)) + "...': " + xx.Message); }
                if (b == null || b.Length == 0)
                  break;
                if (curformula.bytecode == null)
                  curformula.bytecode = b;
                else {
                  byte[] cb = new byte[curformula.bytecode.Length + b.Length];
                  curformula.bytecode.CopyTo(cb, 0);
                  b.CopyTo(cb, curformula.bytecode.Length);
                  curformula.bytecode = cb; }
                break;
              default:
                throw new Exception("Content not permitted in tag path " + PathFromState(s));
              }
              break;
            }

            switch (s) {
            case (XmlStates.InPermute):
              char[] splitter = new[] { ' ' };
              // Permute content is a space-separated list of ext-plus-number names, each found or
              // created as a forward reference and kept in order; e.g. "AB12 CD3" gives question
              // 12 of AB, then question 3 of CD.
              string[] permute = r.Value.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
              curtran.permute = new List<SymbolInfo>();
              foreach (string xx2 in permute) {
                if (xx2.Length < 3)
                  throw new Exception("Invalid symbol reference: " + xx2);
                string ref_ = xx2.Substring(2);
                string xx = xx2.Substring(0, 2);
                SymbolInfo q = FindQ(xx, ref_);
                curtran.permute.Add(q);
              }
              break;

            case (XmlStates.InBiz):
              // Business-rule text is allowed only at InBiz, a biz element directly inside a
              // question, and is appended across text nodes.
              curques.businessrule += r.Value;
              break;

            default:
              throw new Exception("Content not permitted in tag path " + PathFromState(s));
            }; // value switch
            break;
          };  // .text

        default:
          break;
        }; // switch

        // Attributes are checked after the node is handled, against a state that already includes
        // the element's own flag. Each state has its own list of accepted names, and any other
        // name throws. States not listed, such as the datadictionary element itself or biz, accept
        // no attributes at all.
        if (r.HasAttributes) {
          while (r.MoveToNextAttribute()) {
            bool bad = false;
            switch (s) {
            case (XmlStates.InSection):
              switch (r.Name) {
              case "ext":
                break;
              case "author":
                curprofile.author = r.Value;
                break;
              case "description":
                curprofile.description = r.Value;
                break;
              case "numobject":
                break;
              case "numquestions":
                break;
              default:
                bad = true;
                break;
              };
              break;
              
            case (XmlStates.InTran):
              switch (r.Name) {
              case "id":
                break;
              case "description":
                curtran.desc = r.Value;
                break;
              case "ver":
                // Numeric attributes go through Convert, so non-numeric text or values outside the
                // target type's range throw.
                curtran.ver = Convert.ToUInt16(r.Value);
                break;
              case "defaultForm":
                curtran.defaultForm = Convert.ToInt32(r.Value);
                break;
              case "defaultGoalsForm":
                curtran.defaultGoalsForm = Convert.ToInt32(r.Value);
                break;
              case "duplicateElim":
                // Flags are written as integers: 0 is false and any other integer is true; text
                // such as "true" throws.
                curtran.duplicateElim = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              default:
                bad = true;
                break;
              };
              break;

            case (XmlStates.InQues):
              switch (r.Name) {
              case "id":
                break;
              case "description":
                curques.desc = r.Value;
                break;
              case "ver":
                curques.ver = Convert.ToUInt16(r.Value);
                break;
              case "type":
                // The type character selects the compare type: T gives list; #, $, % and Y give
                // numeric; D gives date; x gives xml; O gives object; any other character gives
                // string.
                curques.entrytype = Convert.ToChar(r.Value);
                switch (curques.entrytype) {
                case 'T':
                  curques.typeofcompare = OperandType.list;
                  break;
                case '#': case '$': case '%': case 'Y':
                  curques.typeofcompare = OperandType.numeric;
                  break;
                case 'D':
                  curques.typeofcompare = OperandType.date;
                  break;
                case 'x':
                  curques.typeofcompare = OperandType.xmltype;
                  break;
                case 'O':
                  curques.typeofcompare = OperandType.comobject;
                  break;
                default:
                  curques.typeofcompare = OperandType.stringtype;
                  break;
                }
                break;
              case "length":
                curques.len = Convert.ToUInt16(r.Value);
                break;
              case "precision":
                curques.prec = Convert.ToByte(r.Value);
                break;
              case "systematic":
                // A systematic question is made not editable here, and the closing handling of q
                // relies on this same flag when it resets editability.
                curques.systematic = Convert.ToBoolean(Convert.ToInt32(r.Value));
                if (curques.systematic)
                  curques.editable = false;
                break;
              case "public":
                curques.pub = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "hidden":
                curques.hidden = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "required":
                curques.required = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "backbone":
                curques.backbone = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "heuristic":
                curques.heuristic = Convert.ToByte(r.Value);
                break;
              case "volatile":
                curques.vol = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "checkprop":
                curques.checkprop = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "cascadeFwd":
                curques.cascadeFwd = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              default:
                bad = true;
                break;
              };
              break;
              
            case (XmlStates.InTags):
              switch (r.Name) {
              case "id":
              case "ext":
                break;
              case "reverseName":
                curques.tags.reverseName = r.Value;
                break;
              case "hidden":
                curques.tags.hidden = Convert.ToBoolean(Convert.ToInt32(r.Value));
                break;
              case "locale":
                // locale is an id.ext reference and must split into exactly two parts on the dot.
                string[] haystack = r.Value.Split(new[] { '.' });
                if (haystack.Length != 2)
                  throw new Exception("Invalid locale reference: " + r.Value);
                curques.tags.locale = FindTran(haystack[0], haystack[1]);
                break;
              case "heuristic":
                curques.tags.heuristic = Convert.ToByte(r.Value);
                break;
              default:
                bad = true;
                break;
              };
              break;

            case (XmlStates.InTFormula):
            case (XmlStates.InQFormula):
            case (XmlStates.InTempFormula):
              switch (r.Name) {
              case "use":
              case "ret":
                break;
              default:
                bad = true;
                break;
              };
              break;

            case (XmlStates.InHerit):
              switch (r.Name) {
              case "id":
              case "ext":
                break;
              default:
                bad = true;
                break;
              };
              break;

            case (XmlStates.InChoice):
              if (r.Name != "value")
                bad = true;
              break;

            case (XmlStates.InTTrigger):
            case (XmlStates.InQTrigger):
              switch (r.Name) {
              case "event":
              case "id":
              case "ext":
                break;
              default:
                bad = true;
                break;
              };
              break;

            case (XmlStates.InTemplate):
              switch (r.Name) {
              case "ctxt":
              case "model":
                break;
              default:
                bad = true;
                break;
              };
              break;

            default:
              // An attribute on an element whose state has no list here is an error even though
              // the element itself was accepted.
              throw new Exception("Invalid element path: " + PathFromState(s));
            }; // switch

            if (bad)
              throw new Exception("Unexpected attribute " + PathFromState(s) + "@" + r.Name);
          }; // moving to attributes

          // MoveToElement returns the reader from the last attribute to the element node, so that
          // Name and IsEmptyElement below describe the element.
          r.MoveToElement ();
        }; // any attributes

        // An empty element produces no EndElement node, so the closing steps of the EndElement
        // case run here as well; the two blocks have to stay identical.
        if (r.IsEmptyElement) {
          if (r.Name == "q") {
            if (curques != null) {
              if (curques.formula != null && curques.formula.bytecode == null) {
                // the formula exists solely for it's tags
                curques.enumerated = false;
                curques.defined = false;
                curques.editable = !curques.systematic;
              }

              curques = null;
            }
          }
          else if (r.Name == "template")
            curtemplate = null;
          else if (r.Name == "t")
            curtran = null;
          else if (r.Name == "section")
            curprofile = null;
          else if (r.Name == "formula")
            curformula = null;

          s = foo.Pop();
        }
      }; // .Read ()

      // sections that are pure fwdref are an error

      foreach (Profile profile in profiles.Values) {
        // The profile whose ext is 'p','r' is skipped entirely, including its transactions and
        // questions, and so is RT. Every other profile, and every transaction and question in it,
        // must have been declared by the end of the document.
        if (profile.ext.x1 == 'p' && profile.ext.x2 == 'r') { continue; }
        else if (profile.ext.x1 == 'R' && profile.ext.x2 == 'T') /* RT is always fwdref */ { continue; }
        else if (profile.fwdref)
          throw new Exception("Profile '" + profile.ext.x1.ToString() + profile.ext.x2.ToString() +
            "' declared but never defined");

        // transactions that are pure fwdref are an error
        foreach (Tran tran in profile.trans.Values) {
          if (tran.fwdref)
            throw new Exception("Transaction '" + tran.ToString() + "' declared but never defined"); }

        // questions that are pure fwdref are an error
        foreach (SymbolInfo sym in profile.ques.Values) {
          if (sym.fwdref)
            throw new Exception("Question '" + sym.ToString() + "' declared but never defined"); }
      }

      // Builds the matrices from the loaded data when the changed flag is set.
      AcceptChanges(); }

    public void LoadProfile(string pathToProfileDirectory) { }

    public void SaveXml(object o) { }

    /// <summary>
    /// Writes each persistable profile into its own subdirectory named by its two-character ext, as
    /// three files. APPLIC.&lt;ext&gt; holds optional Title and Author lines, DDICT.&lt;ext&gt; the
    /// question table and TDICT.&lt;ext&gt; the transaction table. Existing files are overwritten,
    /// and an empty path throws ArgumentException.
    /// </summary>
    public void SaveProfile(string pathToProfileDirectory)
    {
      if ( String.IsNullOrEmpty( pathToProfileDirectory ) )
        throw new ArgumentException();

      foreach (Profile p in profiles.Values) {
        if (!p.ext.Persistable)
          continue;

        string pl = p.ext.x1.ToString () + p.ext.x2.ToString ();
        string dirname = pathToProfileDirectory + "/" + pl;
        // Errors from creating the directory are ignored; if the directory really is missing,
        // opening the files below throws.
        try {
          Directory.CreateDirectory (dirname);
        }
        catch { }

        string finame = dirname + @"/APPLIC." + pl;
        StreamWriter sw = new StreamWriter (finame);
        if (!string.IsNullOrEmpty (p.description))
          sw.WriteLine ("Title:" + p.description);
        if (!string.IsNullOrEmpty (p.author))
          sw.WriteLine ("Author:" + p.author);
        sw.Close ();

        finame = dirname + @"/DDICT." + pl;
        FileStream fs = new FileStream (finame, FileMode.Create);
        // The question table is followed by a trailer: a 0xff byte, each offset returned by
        // ToStream encoded with LittleEndian.Int, a fixed marker value, and last the number of
        // offsets.
        uint[] offset = p.ques.ToStream (fs);
        fs.WriteByte (0xff);
        foreach (uint of in offset)
        {
          byte[] b = LittleEndian.Int ( (int)of );
          fs.Write (b, 0, b.Length);
        }
        uint magic = 0xC00ECDE0;
        byte[] u = LittleEndian.Int ( (int)magic );
        fs.Write (u, 0, u.Length);
        u = LittleEndian.Int ( offset.Length );
        fs.Write (u, 0, u.Length);
        fs.Close ();

        finame = dirname + @"/TDICT." + pl;
        fs = new FileStream (finame, FileMode.Create);
        p.trans.ToStream (fs);
        fs.Close ();
      }
    }

    public void SaveMMIO(string path)
    {
    }

    /// <summary>
    /// Reports the flag that AcceptChanges clears.
    /// </summary>
    public bool HasChanged
    {
      get { return modified; }
    }

    /// <summary>
    /// Closes row i of the inheritance matrix. When Set(i, i) returns true the row is left as it
    /// is. Otherwise each base j found in the row is closed first by recursion, and then j's row is
    /// ORed into row i. Because bases are closed before they are merged, a row collects all
    /// indirect bases. A question present in a base also becomes present in the derived
    /// transaction.
    /// </summary>
    protected void DeriveIsA(int i) {
      if (inheritancematrix.Set(i, i))
        return;

      // for everything I derive into, find out what *they* derive into and or it
      // into me

      BitArray row = inheritancematrix.GetRow(i);
      for (int j = 0; j < row.Length; j++) {
        if (! row[j])
          continue;

        DeriveIsA(j);
        if (j == i)
          continue;

        row.Or(inheritancematrix.GetRow(j));      // implied inheritance
        presencematrix.GetRow(i).Or(presencematrix.GetRow(j)); // implied presence
      }
    }

    /// <summary>
    /// Rebuilds both matrices from scratch only when the changed flag is set, and clears the flag
    /// in either case.
    /// </summary>
    public void AcceptChanges() {
      if (modified) {
        int nt = nthandles();
        int nq = nqhandles();

        // we need to construct a boolean matrix which tells us, for all v, w, whether
        // v derives from w

        inheritancematrix = new BitMatrix(nt, nt);

        // and another one which tells us, for all u, v, whether question u can legally
        // exist in transaction v

        presencematrix = new BitMatrix(nt, nq);

        // we use the notion of handles, which are a unique, unsigned index into the
        // inheritance matrix

        foreach (Profile profile in profiles.Values) {
          if (!profile.ext.Persistable)
            continue;

          // walk the tranny table

          ushort id = 1;
          // Ids are walked from 1 upward, so id 0 is not visited; each derivedfrom entry sets the
          // bit (derived, base).
          Tran tran = profile.trans[id];

          while (true) {
            if (tran != null && tran.derivedfrom != null) {
              foreach (Tran basetran in tran.derivedfrom) {
                int baseadex = thandle(basetran);
                inheritancematrix.Set(thandle(tran), baseadex); } }

            // skip over gaps in the tran space
            do {
              ++id;
              tran = profile.trans[id];
            } while (tran == null && id < profile.trans.idsize);

            // A null here means the id reached idsize without another transaction, which ends the
            // walk for this profile.
            if (tran == null)
              break;
          }; // walk the tran space

          // now walk the question table

          id = 1;
          // Questions are walked the same way; each one with an owner gets a presence bit at
          // (owner transaction, question).
          SymbolInfo question = profile.ques[id];

          while (true) {
            if (question != null && question.owner != null) {
              int tranadex = thandle(question.owner);
              presencematrix.Set(tranadex, qhandle(question)); }

            // skip over gaps in the question space
            do {
              ++id;
              question = profile.ques[id];
            } while (question == null && id < profile.ques.idsize);

            if (question == null)
              break;
          }; // walk the question space
        }

        // the $$ profile is always an inheritance base

        if (profiles.ContainsKey ("$$")) {
          // Transaction 1 of the $$ profile is made a direct base of every transaction, itself
          // included, before the closure runs, so it ends up an ancestor of all.
          Profile profile = profiles["$$"];
          Tran metatran = profile.trans[1];
          int adex = thandle(metatran);
          for (int i = 0; i < nt; i++)
            inheritancematrix.Set(i, adex); }

        // now do the closure dance
        // the more brute force way of doing the closure dance is D = M^^N
        // where M is the inheritance matrix and N is some number larger 
        // than the number of questions.

        for (int i = 0; i < nt; i++)
          DeriveIsA(i); }

      modified = false; }

    /// <summary>
    /// Row v, column w set means transaction handle v derives from w; null until AcceptChanges
    /// builds it.
    /// </summary>
    internal BitMatrix inheritancematrix = null;

    // Has our internal data changed since the last call to LoadXml() etc.?

    internal bool modified = false;

    /// <summary>
    /// Keyed by the two-character profile ext; its enumeration order fixes the handle numbering.
    /// </summary>
    public readonly ProfileDict profiles = new ProfileDict();

    public Platform(string ti) {
      Target = ti; }

    public Repository Scope {
      get;
      set; }

    /// <summary>
    /// LookupSymbol calls this for RT names when no RT profile is loaded yet.
    /// </summary>
    public Profile AddRunTimeProfile () {
      // if we already added the profile, use what's in the dictionary
      return profiles.FindOrAdd("RT", null, this); }

    /// <summary>
    /// Row is a transaction handle and column a question handle; a set bit means the question may
    /// appear in that transaction, directly or through a base.
    /// </summary>
    internal BitMatrix presencematrix = null;
    /// <summary>
    /// Questions whose ext allows them anywhere skip the matrix; otherwise both sides need handles
    /// and the presence bit decides. Example: after AcceptChanges, a question owned by a base
    /// transaction is allowed in every transaction derived from it.
    /// </summary>
    public bool CanExistIn(Tran a, SymbolInfo b) {
      int ath = thandle(a);
      if (ath < 0) return false;
      if (b.ext.AllowedAnywhere)
        return true;
      int bqh = qhandle(b);
      if (bqh < 0)
        return false;

      return presencematrix.Get(ath, bqh); }

    /// <summary>
    /// A transaction's handle is its id plus the idsize of every persistable profile enumerated
    /// before its own; non-persistable profiles take up no numbers. Example: with profiles AB
    /// (idsize 100), RT (not persistable) and CD, transaction 7 of CD gets 107. Null or
    /// non-persistable transactions give -1.
    /// </summary>
    public int thandle(Tran t) {
      if (t == null || !t.ext.Persistable)
        return -1;

      int index = Convert.ToInt32(t.id);

      foreach (Profile profile in profiles.Values) {
        if (profile == t.within.within)
          break;
        if (!profile.ext.Persistable)
          continue;
        index += profile.trans.idsize; }

      return index; }

    /// <summary>
    /// Uses the same numbering as thandle over the question tables, and also gives -1 for a
    /// question that belongs to no table.
    /// </summary>
    public int qhandle(SymbolInfo f) {
      if (f == null || !f.ext.Persistable)
        return -1;

      if (f.within == null)
        return -1;

      int index = Convert.ToInt32(f.id);

      foreach (Profile profile in profiles.Values) {
        if (profile == f.within.within)
          break;
        if (!profile.ext.Persistable)
          continue;
        index += profile.ques.idsize; }

      return index; }

    /// <summary>
    /// Inverse of qhandle, walking the question tables the same way fromhandle walks the
    /// transaction tables.
    /// </summary>
    public SymbolInfo qfromhandle(int v) {
      if (v < 0)
        return null;

      foreach (Profile profile in profiles.Values) {
        if (!profile.ext.Persistable)
          continue;
        if (v < profile.ques.idsize)
          return profile.ques[(ushort) v];
        v -= profile.ques.idsize; }

      return null; }

    public string Target { get; private set; }

    public void WasUsed(int id, string ext) { }

    /// <summary>
    /// Single-bit flags mark each element kind, and the In* composites are the exact masks for an
    /// element at its one legal path. Example: InQFormula is 1+2+4+8+256 = 271, a formula in a
    /// question in a transaction in a section in the dictionary. Source, ByteCode and DependsOn
    /// have no composite and are tested by masking.
    /// </summary>
    internal enum XmlStates {
      AtTop = 0, InDD = 1, Section = 2, InSection = 0+1+2, T = 4, InTran = 0+1+2+4, Q = 8,
      InQues = 0+1+2+4+8, I = 16, InHerit = 0+1+2+4+16, P = 32, InPermute = 0+1+2+4+32, C = 64,
      InChoice = 0+1+2+4+8+64, Temp = 128, InTemplate = 0+1+2+4+128, F = 256, InTFormula = 0+1+2+4+256,
      InQFormula = 0+1+2+4+8+256, InTempFormula = 0+1+2+4+128+256, Tags = 512, Biz = 1024, InTags = 0+1+2+4+8+512,
      InBiz = 0+1+2+4+8+1024, Trig = 2048, InTTrigger = 0+1+2+4+2048, InQTrigger = 0+1+2+4+8+2048,
      Source = 4096, ByteCode = 8192, DependsOn = 0x4000 };
  }
}

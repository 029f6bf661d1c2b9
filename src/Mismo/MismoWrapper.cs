/*
 * Presents one CREDIT_LIABILITY element of a MISMO credit file as a data provider whose symbol
 * reads come from the element's attributes and child elements. Framework services such as symbols,
 * transactions, scripting and serialization of the owner are delegated to the provider the file
 * came from. Edits are stored as CREDIT_COMMENT children in the XML, either marker comments
 * matched by text or coded comments matched by _Code. Reads of those comment-backed values
 * register their callback so a later SetStep can fire it and invalidate the owner's CT14406 value.
 * Four linked instances over the same element report different types, giving liability, company,
 * verified and address views.
 */
using CommonExtensions;
using CT;
using BriveRex;
using DeadLock;
using DictManager;
using FormClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;


namespace Mismo
{
    /// <summary>
    /// Reads go through _GetStep, writes through SetStep; instances are built by Mapper.Liabilities
    /// and cached on the element.
    /// </summary>
    public class MismoWrapper : CTDataProviderBase
    {
        /// <summary>
        /// Lets callers get the underlying XElement or the owning provider by asking for a type
        /// either one is an instance of.
        /// </summary>
        public override object UnWrap(Type t)
        {
            if (t.IsInstanceOfType(wrap))
                return wrap;
            if (t.IsInstanceOfType(realworld))
                return realworld;
            return base.UnWrap(t);
        }

        internal XElement wrap = null;
        /// <summary>
        /// Per-symbol calculated values for symbols not handled in _GetStep, created on first read
        /// and keyed by symbol text.
        /// </summary>
        private Dictionary<string, AddedCalc> calcs = new Dictionary<string, AddedCalc>();

        /// <summary>
        /// Back-reference sets keyed by symbol text, filled by AddReferredToBy and read by
        /// LoadBackRef; guarded by a lock on the dictionary.
        /// </summary>
        private Dictionary<string, AddedBackRef> backrefs = new Dictionary<string, AddedBackRef>();

        private CTDataProviderBase realworld = null;

        /// <summary>
        /// Sibling views; every view built by the public constructor points at the same three
        /// instances.
        /// </summary>
        internal MismoWrapper ascompany = null, asverified = null, asaddress = null;

        /// <summary>
        /// The liability view: itself for the main instance, the creating instance for the other
        /// views; serialize uses it to tell which view this is.
        /// </summary>
        private MismoWrapper asliab = null;

        /// <summary>
        /// Transaction name reported by MyType; the secondary constructor replaces it for each
        /// view.
        /// </summary>
        private string pretendtype = "203.CT";

        public static CTDatRef ct7340 = new CTDatRef("CT7340"); // as liaiblityu
        public static CTDatRef ct7405 = new CTDatRef("CT7405"); // as company
        public static CTDatRef ct17 = new CTDatRef("CT17"); // as other-address formatting

        /// <summary>
        /// Builds the liability view and its three sibling views over the same element and
        /// provider.
        /// </summary>
        public MismoWrapper(CTDataProviderBase r, XElement x)
        {
            realworld = r;
            wrap = x;
            // although we want wrap[0].asverified.asaddress and wrap[0].asaddress.asverified
            // to be equal, we don't need it to be perfect, we can have the other get built
            ascompany = new MismoWrapper(this, "42.CT");
            asverified = new MismoWrapper(this, "55.CT");
            asaddress = new MismoWrapper(this, "11.CT");
            asliab = this;

            // Cross-links the views so, for example, asverified.asaddress and asaddress.asaddress
            // are the same object.
            asaddress.asaddress = asverified.asaddress = ascompany.asaddress = asaddress;
            asaddress.ascompany = asverified.ascompany = ascompany.ascompany = ascompany;
            asaddress.asverified = asverified.asverified = ascompany.asverified = asverified;
        }

        /// <summary>
        /// Used only for the sibling views; they share the element and provider, so an edit through
        /// any view changes the same XML.
        /// </summary>
        protected MismoWrapper(MismoWrapper basedon, string alttype)
        {
            realworld = basedon.realworld;
            wrap = basedon.wrap;
            pretendtype = alttype;
            asliab = basedon;
        }

        public override object MyResolver { get { return realworld.MyResolver; } }
        public override IDataContainer MyContainer { get { return realworld.MyContainer; } }
        public override ITran LookupTran(string tran) { return realworld.LookupTran(tran); }
        public override IScriptHandler Scripter { get { return realworld.Scripter; } }
        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            return realworld.LoadAllOfType(notif, typ, subtyp);
        }

        /// <summary>
        /// CT7340, CT7405 and CT17 answer with fixed sibling views; every other symbol returns the
        /// references recorded through AddReferredToBy, creating an empty set on first access.
        /// </summary>
        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            // special cases
            if (ct7340.Is(symb))
                return ZeroOrOne(asverified);
            if (ct7405.Is(symb))
                return ZeroOrOne(asliab);
            if (ct17.Is(symb))
                return ZeroOrOne(ascompany);

            string s = symb.ToString();
            AddedBackRef lst = null;
            lock (backrefs) { if (!backrefs.TryGetValue(s, out lst) || lst == null) backrefs[s] = lst = new AddedBackRef(); }
            return lst._Access(notif);
        }

        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            return realworld.LookupSymbol(h, s);
        }

        public override List<string> ErrorList { get { return realworld.ErrorList; } }

        public override string Target { get { return realworld.Target; } }
        public override object User { get { return realworld.User; } }
        /// <summary>
        /// Context is the XML element, not the provider's context.
        /// </summary>
        public override object Context { get { return wrap; } }
        public override bool IsDevelopment { get { return realworld.IsDevelopment; } }

        /// <summary>
        /// Views of the same element differ by pretendtype, so the liability and company views of
        /// one entry are not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as MismoWrapper;
            if (o == null)
                return false;
            return wrap == o.wrap && pretendtype == o.pretendtype;
        }

        public override int GetHashCode()
        {
            return wrap.GetHashCode() + pretendtype.GetHashCode();
        }

        /// <summary>
        /// Pads partial ISO-style dates: "YYYY-MM" becomes "YYYY-MM-01", then "YYYY-MM-01T", then
        /// "YYYY-MM-01T12:00:00" before parsing. Empty input or a parse failure gives a NULL
        /// DateOp.
        /// </summary>
        protected DateOp DateExtraction(string s)
        {
            if (string.IsNullOrEmpty(s))
                return new DateOp(TriState.NULL);
            if (s.Length == 7)
                s += "-01";
            if (s.Length == 10)
                s += "T";
            if (s.Length == 11)
                s += "12:00:00";
            try
            {
                return new DateOp(DateTime.Parse(s));
            }
            catch { }
            return new DateOp(TriState.NULL);
        }

        /// <summary>
        /// Parse errors are swallowed and the op is returned as Input left it.
        /// </summary>
        protected NumericOp NExtract(string s)
        {
            var op = new NumericOp();
            try
            {
                op.Input(s);
                return op;
            }
            catch { }
            return op;
        }

        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            return realworld.ExtendedStep(instr, out outstr);
        }

        /// <summary>
        /// Each view reports its own transaction type through pretendtype.
        /// </summary>
        public override ITran MyType { get { return LookupTran(pretendtype); } }

        private CTDataProviderBase[] ZeroOrOne(CTDataProviderBase a)
        {
            if (a == null) return new CTDataProviderBase[0];
            return new CTDataProviderBase[] { a };
        }

        /// <summary>
        /// Also removes the handlers from anyuses so SetStep no longer fires them.
        /// </summary>
        public override void RemoveHandlers(params Action[] handlers)
        {
            realworld.RemoveHandlers(handlers);
            anyuses.Remove(handlers);
        }
        /// <summary>
        /// Callbacks of readers of comment-backed values; SetStep fires it when a comment changes.
        /// </summary>
        private OneShotEvent anyuses = new OneShotEvent();

        /// <summary>
        /// Dispatches on the symbol text. Values backed by comments add cb to anyuses first.
        /// Attribute-only values do not, since SetStep never changes them.
        /// </summary>
        protected override object _GetStep(IHandle cb, ISymbol i)
        {
            string s = i.ToString();
            switch(s)
            {
                case "$$40": return pretendtype;
                case "$$1":
                case "CT10000": return 1M;
                case "CT7263": // Account Num
                    // Account number is taken from the owner's CT7396 value, not from this
                    // element.
                    ISymbol donum = LookupSymbol(null, "CT7396"); // lines on 1003
                    return realworld.GetStep(cb, donum);
                case "CT7405": // Online Credit Report
                    return ZeroOrOne(ascompany);
                case "CT17": //  Address wrapper
                    return ZeroOrOne(asaddress);
                case "CT7340": // Account as debt
                    return ZeroOrOne(asliab);
                case "CT7576": // Liabilities
                    ISymbol doliab = LookupSymbol(null, "CT6936"); // Browse Borrowers
                    return realworld.GetStep(cb, doliab);
                case "CT14467": // IsLiability
                    return ZeroOrOne(realworld);
                // Each omit flag is 1 when a CREDIT_COMMENT whose text equals the marker exists,
                // else 0.
                case "CT14409": // OmitSplit
                    anyuses.Add(cb);
                    var xcomment = GetComment("MELNEFEN:omit");
                    if (xcomment != null)
                        return 1M;
                    return 0M;
                case "CT14421": // Omit Payment
                    anyuses.Add(cb);
                    var xcommentp = GetComment("MELNEFEN:omitpayment");
                    if (xcommentp != null)
                        return 1M;
                    return 0M;
                case "CT14422": // Omit Balance
                    anyuses.Add(cb);
                    var xcommentb = GetComment("MELNEFEN:omitbalance");
                    if (xcommentb != null)
                        return 1M;
                    return 0M;
                case "CT9375": // Paydown comment
                    anyuses.Add(cb);
                    var paydown = GetCommentByCode("CT9375");
                    if (paydown == null)
                        return null;
                    return paydown.Value;
                case "CT494": // considerlate
                    anyuses.Add(cb);
                    var consider = GetCommentByCode("CT494");
                    if (consider == null)
                        return new CTDataProviderBase[0];
                    // The CT494 comment holds space-separated serials written by SetStep and is
                    // turned back into providers by the owner's container.
                    return realworld.MyContainer.Deserialize(consider.Value);
                // A coded CT4101 comment overrides the mapping. Otherwise _AccountType
                // "Installment" gives "Installment Debt", "Mortgage" gives "Mortgage 1st Lien",
                // "Open" gives "Open/30 Day Charge", "CreditLine" gives "Home Equity Line", a
                // missing type gives "" and any other gives "Other".
                case "CT4101": // Loan/debt type
                    anyuses.Add(cb);
                    var overridelt = GetCommentByCode("CT4101");
                    if (overridelt != null)
                        return overridelt.Value;
                    var s2 = wrap.AttributeVal("_AccountType");
                    if (string.IsNullOrEmpty(s2))
                        return "";
                    if (s2 == "Installment" || s2 == "Revolving")
                        return s2 + " Debt";
                    if (s2 == "Mortgage")
                        return s2 + " 1st Lien";
                    if (s2 == "Open")
                        return s2 + "/30 Day Charge";
                    if (s2 == "CreditLine")
                        return "Home Equity Line";
                    return "Other";
                case "CT489": // Acct Num
                case "CT6124": // Account Number
                    return wrap.AttributeVal("_AccountIdentifier");
                // Both payment symbols read the CT490 override, falling back to
                // _MonthlyPaymentAmount; the balance symbols do the same with CT491 and
                // _UnpaidBalanceAmount.
                case "CT490": // Pmt
                case "CT591": // Pmt
                    anyuses.Add(cb);
                    var pmt2 = GetCommentByCode("CT490");
                    if (pmt2 == null)
                        return NExtract(wrap.AttributeVal("_MonthlyPaymentAmount"));
                    return NExtract(pmt2.Value);
                case "CT491":// Bal
                case "CT593":
                    anyuses.Add(cb);
                    var bal2 = GetCommentByCode("CT491");
                    if (bal2 == null)
                        return NExtract(wrap.AttributeVal("_UnpaidBalanceAmount"));
                    return NExtract(bal2.Value);
                case "CT4674": // RemainingMonths -- no comment
                    return NExtract(wrap.AttributeVal("_RemainingTermMonths"));
                case "CT11640": // HighBalance
                    return NExtract(wrap.AttributeVal("_HighBalanceAmount"));
                case "CT11638": // PastDue
                    return NExtract(wrap.AttributeVal("_PastDueAmount"));
                case "CT12677": // LimitAmt
                    return NExtract(wrap.AttributeVal("_CreditLimitAmount"));
                case "CT1119": // DateOpen
                case "CT11159": // DateLastEstablished
                    return DateExtraction(wrap.AttributeVal("_AccountOpenedDate"));
                case "CT11631": // DateReporte
                    return DateExtraction(wrap.AttributeVal("_AccountReportedDate"));
                case "CT11634": // DateLastActivity
                    return DateExtraction(wrap.AttributeVal("_LastActivityDate"));
                case "CT11606": // RatingOfAccount
                case "CT11607": // RatingType
                    // Rating code and type share the _CURRENT_RATING child and differ only in the
                    // attribute read.
                    var item = wrap.Element("_CURRENT_RATING");
                    if (item == null)
                        return null;
                    if (s == "CT11606")
                        return item.AttributeVal("_Code");
                    return item.AttributeVal("_Type");
                case "CT1093": //  AccountOwner
                case "CT9841": // explanation of liability
                    var cred = wrap.Element("_CREDITOR");
                    if (cred == null)
                        return null;
                    // The first attribute present wins, even with an empty value; the same order
                    // of _X, _HolderX, InterviewersEmployerX is used for street, city, state and
                    // postal code below.
                    var nameattr = cred.Attribute("_Name") ?? cred.Attribute("_HolderName") ?? cred.Attribute("InterviewersEmployerName");
                    return nameattr == null ? null : nameattr.Value;
                case "CT9845": // streetAddress
                    var cred23 = wrap.Element("_CREDITOR");
                    if (cred23 == null)
                        return null;
                    var streetattr = cred23.Attribute("_StreetAddress") ?? cred23.Attribute("_HolderStreetAddress") ?? cred23.Attribute("InterviewersEmployerStreetAddress");
                    return streetattr == null ? null : streetattr.Value;
                case "CT14301": // City
                    var cred231 = wrap.Element("_CREDITOR");
                    if (cred231 == null)
                        return null;
                    var cityattr = cred231.Attribute("_City") ?? cred231.Attribute("_HolderCity") ?? cred231.Attribute("InterviewersEmployerCity");
                    return cityattr == null ? null : cityattr.Value;
                case "CT14302": // State
                    var cred232 = wrap.Element("_CREDITOR");
                    if (cred232 == null)
                        return null;
                    var stateattr = cred232.Attribute("_State") ?? cred232.Attribute("_HolderState") ?? cred232.Attribute("InterviewersEmployerState");
                    return stateattr == null ? null : stateattr.Value;

                case "CT14303": // Postal
                    var cred233 = wrap.Element("_CREDITOR");
                    if (cred233 == null)
                        return null;
                    var postalattr = cred233.Attribute("_PostalCode") ?? cred233.Attribute("_HolderPostalCode") ?? cred233.Attribute("InterviewersEmployerPostalCode");
                    return postalattr == null ? null : postalattr.Value;

                case "CT9846":
                    var cred2 = wrap.Element("_CREDITOR");
                    if (cred2 == null)
                        return null;
                    // All three variants of each part are concatenated. A city of "Springfield",
                    // state "IL" and postal "62701" give "Springfield, IL 62701". With no city the
                    // result starts at the state.
                    var city = cred2.AttributeVal("_City") + cred2.AttributeVal("_HolderCity") + cred2.AttributeVal("InterviewersEmployerCity");
                    if (city.Length > 0)
                        city += ", ";
                    var state = cred2.AttributeVal("_State") + cred2.AttributeVal("_HolderState") + cred2.AttributeVal("InterviewersEmployerState");
                    if (state.Length > 0)
                        city += state + " ";
                    city += cred2.AttributeVal("_PostalCode") + cred2.AttributeVal("_HolderPostalCode") + cred2.AttributeVal("InterviewersEmployerPostalCode");
                    return city;
                default:
                    {
                        // Symbols not listed fall back to their default unless they are defined
                        // SymbolInfo entries, which get a cached AddedCalc evaluated against this
                        // wrapper.
                        SymbolInfo sift = i as SymbolInfo;
                        if (sift == null)
                            return i.DefaultValue;
                        if (!sift.defined)
                            return sift.DefaultValue;
                        AddedCalc mine = null;
                        lock (calcs)
                        {
                            if (!calcs.TryGetValue(s, out mine))
                            {
                                mine = new AddedCalc(this, sift);
                                calcs[s] = mine;
                            }
                        }
                        // The explicit cast requires cb to be null or an IMarkDirty.
                        var op = mine.pull_value.Get((IMarkDirty)cb); // this is the clean up option
                        if (op == null)
                            return null;
                        return Resolver.BestReturnType(op);
                    }
            }
        }

        private XElement GetComment(string s)
        {
            // Matches CREDIT_COMMENT children of this element only, by any _Text child equal to s;
            // the first match is used.
            return (from c in wrap.Elements("CREDIT_COMMENT")
                    where (from a in c.Elements("_Text")
                           where a.Value == s
                           select a).Any()
                    select c).FirstOrDefault();
        }

        private XElement GetCommentByCode(string s)
        {
            // Matches by the _Code attribute, so one coded comment per code is read and written.
            return (from c in wrap.Elements("CREDIT_COMMENT")
                    where (from a in c.Attributes("_Code")
                           where a.Value == s
                           select a).Any()
                    select c).FirstOrDefault();
        }

        /// <summary>
        /// Places a new comment after the last existing child among the listed element names, or
        /// first if none exist, so comments follow those elements in the element's child order.
        /// </summary>
        private void InsertComment(XElement hasone)
        {
            HashSet<String> comeafter = new HashSet<string>("_CREDITOR,_CURRENT_RATING,_HIGHEST_ADVERSE_RATING,_LATE_COUNT,_MOST_RECENT_ADVERSE_RATING,_PAYMENT_PATTERN,_PRIOR_ADVERSE_RATING".Split(','));
            var hasOne = wrap.Elements().Where(a => comeafter.Contains(a.Name.LocalName)).LastOrDefault();
            if (hasOne == null)
                wrap.AddFirst(hasone);
            else hasOne.AddAfterSelf(hasone);
        }

        /// <summary>
        /// Null v removes the coded comment. Otherwise it creates the comment, adds a missing
        /// _Text, or replaces differing text. Returns whether the XML changed, so an equal value
        /// returns false.
        /// </summary>
        private bool SetCommentByCode(string s, string v)
        {
            var found = GetCommentByCode(s);
            if (v == null)
            {
                if (found == null)
                    return false; // not there, already removed
                found.Remove();
                return true;
            }
            if (found == null)
            {
                found = new XElement("CREDIT_COMMENT");
                found.SetAttributeValue("_Code", s);
                found.Add(new XElement("_Text") { Value = v });
                InsertComment(found);
                return true;
            }
            var txt = found.Element("_Text");
            if (txt == null)
            {
                found.Add(new XElement("_Text") { Value = v });
                return true;
            }
            else if (txt.Value == v)
                return false;
            txt.Value = v;
            return true;

        }

        /// <summary>
        /// Adds or removes a marker comment and returns whether the XML changed.
        /// </summary>
        private bool SetComment(string s, bool on)
        {
            var has = GetComment(s);
            if (!on)
            {
                if (has == null)
                    return false; // not there
                has.Remove();
                return true;
            }
            if (has != null)
                return false; // already there
            has = new XElement("CREDIT_COMMENT");
            has.Add(new XElement("_Text") { Value = s });
            InsertComment(has);
            return true;
        }

        /// <summary>
        /// Records by in the set for via's text, creating the set on first use; sig is not used.
        /// </summary>
        public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            if (by == null || via == null)
                return false;
            string s = via.ToString();
            AddedBackRef has =null;
            lock(backrefs)
            {
                if (!backrefs.TryGetValue(s, out has) || has == null)
                    backrefs[s] = has = new AddedBackRef();
            }
            return has.Add(by);
        }

        /// <summary>
        /// Returns false when nothing was ever recorded for via.
        /// </summary>
        public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            if (via == null || by == null)
                return false;
            AddedBackRef has = null;
            lock (backrefs)
            {
                if (!backrefs.TryGetValue(via.ToString(), out has) || has == null)
                    return false;
            }
            return has.Drop(by);
        }

        /// <summary>
        /// Accepts only the comment-backed symbols; any other symbol is ignored. The method returns
        /// this in every case.
        /// </summary>
        public override object SetStep(ISymbol s, object val, SetFlags flgs)
        {
            int i=0;
            bool b = false;
            bool changed = false;
            switch (s.ToString())
            {
                case "CT14409": // omitsplit
                    // Only integer text sets the flag: "1" adds the marker, while "0", null or
                    // text such as "1.5" that int.TryParse rejects remove it.
                    if (val != null)
                        int.TryParse(val.ToString(), out i);
                    b = (i != 0);
                    changed = SetComment("MELNEFEN:omit", b);
                    break;
                case "CT14421": // Omit Payment
                    if (val != null)
                        int.TryParse(val.ToString(), out i);
                    b = (i != 0);
                    changed = SetComment("MELNEFEN:omitpayment", b);
                    break;
                case "CT14422": // Omit Balance
                    if (val != null)
                        int.TryParse(val.ToString(), out i);
                    b = (i != 0);
                    changed = SetComment("MELNEFEN:omitbalance", b);
                    break;
                case "CT4101": // Loan/debt type
                    string str = null;
                    if (val != null)
                        str = val.ToString();
                    changed=SetCommentByCode("CT4101", str);
                    break;
                case "CT490": // Payment
                    string payval = null;
                    if (val != null)
                    {
                        decimal payamt;
                        // The override is stored as val's own text and only when it parses as
                        // decimal; otherwise the existing override is removed.
                        if (decimal.TryParse(val.ToString(), out payamt))
                            payval = val.ToString();
                    }
                    changed = SetCommentByCode("CT490", payval);
                    break;
                case "CT491": // unpaid bal
                    string balval = null;
                    if (val != null)
                    {
                        decimal balamt;
                        if (decimal.TryParse(val.ToString(), out balamt))
                            balval = val.ToString();
                    }
                    changed = SetCommentByCode("CT491", balval);
                    break;
                case "CT9375": // Paydown comment
                    string pdc=null;
                    if (val != null)
                    {
                        pdc = val.ToString();
                        // An empty paydown comment removes it.
                        if (string.IsNullOrEmpty(pdc))
                            pdc = null;
                    }
                    changed = SetCommentByCode("CT9375", pdc);
                    break;
                case "CT494": // consider late
                    // Compares the new list with the current one. Providers leaving the list drop
                    // their back reference to this wrapper, and new ones gain one. The Except with
                    // a one-null array keeps null entries out of both loops.
                    var nval = realworld.ConvertToList(val);
                    var oval = realworld.ConvertToList(GetStep(null, s));
                    CTDataProviderBase[] droped = new CTDataProviderBase[] { null };
                    foreach (var discard in oval.Except(nval).Except(droped))
                    {
                        discard.DropReferredToBy(this, s, anyuses);
                    }
                    foreach (var addreqd in nval.Except(oval).Except(droped))
                    {
                        addreqd.AddReferredToBy(this, s, anyuses);
                    }

                    // The list is saved as serials joined by single spaces, the form
                    // Mapper.ReconstructReferences splits; an empty list removes the comment.
                    if (nval == null || nval.Length == 0)
                        changed = SetCommentByCode("CT494", null);
                    else {
                        var more = nval.First().Serial;
                        foreach (var addl in nval.Skip(1))
                        {
                            more += " " + addl.Serial;
                        }
                        changed = SetCommentByCode("CT494", more);
                    }
                    break;
            }
            // Fires anyuses so readers recompute without waiting, then invalidates the owner's
            // CT14406 value without notification.
            if (changed)
            {
                anyuses.Fire(); // No need to wait for the next race now
                var di = realworld.LookupSymbol("CT14406"); // all the credit comments
                realworld.SetStep(di, (object)null, SetFlags.DontTell | SetFlags.DoesInvalidate);
            }
            return this;
        }

        /// <summary>
        /// Detached elements and wrappers without an owner use the base serial. Otherwise the
        /// owner's serial gets ".mismo." plus a view letter and index, for example owner serial +
        /// ".mismo.C2" for the company view of the third CREDIT_LIABILITY sibling. A null or
        /// Exception from the owner is passed through.
        /// </summary>
        public override object serialize() { // replace so that key is RawFile+ my position in wrap[]
            if (wrap == null || wrap.Parent == null || realworld == null) // how exprs delete entries
                return base.serialize();
            var preven = realworld.serialize();
            if (preven == null)
                return null;
            if (preven is Exception)
                return preven as Exception;
            string maybe = preven.ToString();
            string ass = "L"; // liability
            if (asliab != null)
            {
                if (asliab.ascompany == this)
                    ass = "C";
                else
                    if (asliab.asverified == this)
                    ass = "V";
                else
                        if (asliab.asaddress == this)
                    ass = "A";
            }
            // The index counts only siblings with the same element name under the same parent.
            var liablist = wrap.Parent.Elements(wrap.Name).ToList();
            int bl = liablist.IndexOf(wrap);
            return maybe + ".mismo." + ass + bl;
        }

        /// <summary>
        /// Falls back to the hash code when serialize does not return a string.
        /// </summary>
        public override string ToString()
        {
            var wit = serialize() as string;
            if (wit == null)
                return Convert.ToString(GetHashCode());
            return wit;
        }

        public override IPathCreator PathCreator { get { return new NoPathCreator(); } }

        /// <summary>
        /// Rejects path expansion and setting through paths with a "read-only" error; simulations
        /// return an exception instead.
        /// </summary>
        class NoPathCreator : IPathCreator
        {
            public CTDataProviderBase Expand(CTDataProviderBase start, IListExpr expr, ITran owner, ref string err)
            {
                err = "Mismo objects are read-only";
                return null;
            }

            public bool SetFinal(ref CTDataProviderBase start, IListExpr expr, CTDataProviderBase[] tosingle, ref string err)
            {
                err = "Mismo objects are read-only";
                return false;
            }

            public Exception SimulateExpand(CTDataProviderBase start, IListExpr expr, ITran owner)
            {
                return new NotImplementedException();
            }

            public Exception SimulateSetFinal(ref CTDataProviderBase start, IListExpr expr, CTDataProviderBase[] tolist)
            {
                return new NotSupportedException("Mismo objects are read-only");
            }
        }

      
    }
}

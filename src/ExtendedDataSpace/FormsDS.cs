/*
 * Reads and writes form data for the provider it wraps. Reads split the path into commands and can
 * return several things: the record's own form list (startup form first, then added forms), the
 * form source's sorted or guest order, a form title, whether a form is active or baseline, or one
 * captured field value. Captured values live in an XML tree in the form's record, with
 * datacapture, then page elements keyed by number, then c elements holding n, v and an optional dh
 * marker. Writes to a field edit that tree, write the whole element back through the wrapped
 * provider, and log an audit record. The form source is the one given to the constructor, else one
 * looked up from the session; GetFs also looks it up lazily and caches it.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Schema;
using System.Xml.Linq;
using CT;
using BriveRex;
using Deadlock;
using Policy;
using CommonExtensions;

namespace ExtendedDataSpace
{
    /// <summary>
    /// Data space exposing form selection, activation and captured form data.
    /// </summary>
    [Provider()]
    public class FormsDS : CTDataProviderWrapper, ILookupSymbol
    {
        /// <summary>
        /// Factory for the "forms" data space. It returns null when there is nothing to wrap, and
        /// it passes no form source so the constructor falls back to the session.
        /// </summary>
        [DataSpace("forms")]
        public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
        { if (orig == null) return null; else return new FormsDS(orig, null); }
        /// <summary>
        /// Without a lookup transaction there is no target, so no symbol is made. Otherwise the
        /// symbol is bound to the transaction's target under the requested name.
        /// </summary>
        [ForLookup("container"), ForLookup("shared"), ForLookup("forms")]
        public static ISymbol mk2(IHandle h, string sym, ILookupTran tsuppl)
        { if (tsuppl == null) return null; else return new ContainerDS.Sym(tsuppl.Target) { nm = sym }; }
        /// <summary>
        /// Converts a value to an int, and null or an Exception gives 0. Decimals go through
        /// Convert.ToInt32, which rounds to the nearest even value (2.5m gives 2) and throws when
        /// out of int range. Any other value is parsed from its text, so "12" gives 12 and "abc"
        /// gives 0.
        /// </summary>
        public static int AsInt(object o)
        {
            if (o == null) return 0; else if (o is Exception) return 0; else if (o is int || o is decimal) return Convert.ToInt32(o);
            else { string n=o.ToString(); int j = 0; if (int.TryParse(n, out j)) return j; else return 0; }
        }
        public static string AsStr(object o) { if (o == null) return string.Empty; else return o.ToString(); }

        /// <summary>
        /// A null fsi defers the form source to the wrapped provider's session, if there is one at
        /// construction time.
        /// </summary>
        public FormsDS(CTDataProviderBase around, IFormSource fsi)
            : base(around)
        {
            Fs = fsi;
            if ((Fs == null) && (around != null) && (around.Session != null)) { Fs = around.Session.Get<IFormSource>("FormSource"); }
        }
        public IFormSource Fs { get; private set; }
        public IFormSource GetFs(IHandle h)
        {
            // A form source found once is cached in Fs and reused for every later handle. The
            // session lookup happens only while Fs is still null.
            if (Fs != null) return Fs; else if (wrapped == null) return Fs;
            Repository s = wrapped.Session; if (s == null) return Fs;
            Fs = s.Get<IFormSource>(h, "FormSource"); return Fs;
        }
        /// <summary>
        /// Scalar and single-object results mostly pass through saferet, which clears the handle's
        /// Scented flag. Field reads instead set Scented from the dh marker.
        /// </summary>
        public override object GetValueOf(IHandle cb, string path)
        {
            if (path == null) return null;
            else
            {
                // The parentheses and dots all act as separators, so "Direct.find(7).Name" becomes
                // Direct, find, 7, Name. Empty segments are dropped, so "Direct.find()" has no
                // third part and yields null.
                string[] cmd = path.Split(new char[] { '(', ')', '.' }, StringSplitOptions.RemoveEmptyEntries);
                if ((cmd.Length>0)&&(cmd[0] == "Direct"))
                {
                    // Non-main folders pass the whole command to their container's main folder,
                    // so the form list always comes from one place.
                    if (wrapped == null) return null; else if (!wrapped.IsMainFolder)
                    {
                        // The current Fs is handed on so the main folder's wrapper does not need
                        // to look it up again.
                        CTDataProviderBase left = wrapped.MyContainer?.MainFolder;
                        return new FormsDS(left, Fs).GetValueOf(cb, path);
                    }
                    else
                    {
                        // With startup form 4 and added forms 7 and 9, bs is [4, 7, 9]. A startup
                        // form of 0 or less is left out.
                        QuickFIC sf = QuickFIC.FromObject(GetValueOf(cb, "1/1/startupform"));
                        List<QuickFIC> bs = QuickFIC.GetList(GetValueOf(cb, "1/1/AddedForms"));
                        if (sf.form > 0) bs.Insert(0, sf);
                        // A bare "Direct" returns the list itself, which may be empty, without
                        // clearing Scented.
                        if (cmd.Length < 2) return bs;
                        else if (new string[] { "anyafter", "nextafter", "find" }.Contains(cmd[1]))
                        {
                            if (cmd.Length < 3) return IHandleExtender.saferet(cb, null); int fref = 0;
                            if (!int.TryParse(cmd[2], out fref)) return IHandleExtender.saferet(cb,null);
                            QuickFIC anq = bs.FirstOrDefault(p => p.form == fref);
                            if (anq == null) return IHandleExtender.saferet(cb, null);
                            else if (cmd[1] == "find")
                            {
                                if (cmd.Length < 4) return IHandleExtender.saferet(cb, anq);
                                else return IHandleExtender.saferet(cb, anq.Property(cb, wrapped, cmd[3], GetFs));
                            }
                            else
                            {
                                int at = bs.IndexOf(anq);
                                // With [4, 7, 9], nextafter(7) gives 9, while nextafter(9) and a
                                // form not in the list give null. anyafter(4) gives "1", which is
                                // returned without clearing Scented.
                                if ((at < 0) || (at >= bs.Count - 1)) return IHandleExtender.saferet(cb, null);
                                else if (cmd[1] == "anyafter") return "1";
                                anq = bs[at + 1];
                                if (cmd.Length < 4) return IHandleExtender.saferet(cb, anq);
                                else return IHandleExtender.saferet(cb, anq.Property(cb, wrapped, cmd[3], GetFs));
                            }
                        }
                        else if (cmd[1] == "first")
                        {
                            // "first" takes its property name from the third part, because it has
                            // no form-number argument.
                            QuickFIC anq = bs.FirstOrDefault();
                            if ((anq == null) || (cmd.Length < 3)) return IHandleExtender.saferet(cb, anq);
                            return IHandleExtender.saferet(cb,anq.Property(cb, wrapped, cmd[2], GetFs));
                        }
                        else return IHandleExtender.saferet(cb, null);
                    }
                }
                else if ((cmd.Length>0)&&((cmd[0] == "Sorted") || (cmd[0] == "Guest")))
                {
                    var fs = GetFs(cb);
                    if (fs == null) return IHandleExtender.saferet(cb, null);
                    List<IPullPropertySource> opts = null;
                    // Sorted uses the source's final order and Guest uses its guest order. Both
                    // are materialized so IndexOf and neighbour lookups can follow.
                    if (cmd[0] == "Sorted") opts = fs.FinalOrder(cb).ToList();
                    else opts = fs.GuestOrder(cb).ToList();
                    // An empty order gives null even for a bare "Sorted" or "Guest". A bare
                    // "Direct" returns an empty list instead.
                    if (!opts.Any()) return IHandleExtender.saferet(cb, null);
                    else if (cmd.Length < 2) return opts;
                    else if (new string[] { "anyafter", "nextafter", "find" }.Contains(cmd[1]))
                    {
                        if (cmd.Length < 3) return IHandleExtender.saferet(cb, null); int fref = 0;
                        if (!int.TryParse(cmd[2], out fref)) return IHandleExtender.saferet(cb,null);
                        // object.Equals compares boxed values, so a form matches only when its
                        // Number pulls as a boxed int equal to fref. A decimal 7 does not match 7.
                        var anq = opts.FirstOrDefault(p=>object.Equals(p.Pull(cb,"Number"),fref));
                        if (anq == null) return IHandleExtender.saferet(cb, null);
                        else if (cmd[1] == "find")
                        {
                            if (cmd.Length < 4) return IHandleExtender.saferet(cb,anq);
                            else return IHandleExtender.saferet(cb,anq.Pull(cb,cmd[3]));
                        }
                        else
                        {
                            int at = opts.IndexOf(anq);
                            if ((at < 0) || (at >= opts.Count - 1)) return IHandleExtender.saferet(cb, null);
                            else if (cmd[1] == "anyafter") return "1";
                            anq = opts[at + 1];
                            if (cmd.Length < 4) return IHandleExtender.saferet(cb, anq);
                            else return IHandleExtender.saferet(cb,anq.Pull(cb, cmd[3]));
                        }
                    }
                    else if (cmd[1] == "first")
                    {
                        var anq = opts.FirstOrDefault();
                        if ((anq == null) || (cmd.Length < 3)) return IHandleExtender.saferet(cb, anq);
                        return IHandleExtender.saferet(cb, anq.Pull(cb, cmd[2]));
                    }
                    else return IHandleExtender.saferet(cb, null);
                }
                else if ((cmd.Length>1)&&(cmd[0] == "Title"))
                {
                    // The form number must be a positive integer. TitleOf falls back to "Form n"
                    // when no source or name is found.
                    int j = 0; if (!int.TryParse(cmd[1], out j) || (j <= 0)) return IHandleExtender.saferet(cb, null);
                    return QuickFICExtender.TitleOf(cb, wrapped, j, GetFs);
                }
                else if (path.StartsWith("using/") || path.StartsWith("profiling/") || (path.StartsWith("baseline/")))
                {
                    // The split keeps everything after the first slash. "using/12" gives 12, while
                    // "using/12/x" fails to parse and gives null.
                    string perl = path.Split(new char[] { '/' }, 2)[1]; int j = 0; if (!int.TryParse(perl, out j) || (j < 1)) return IHandleExtender.saferet(cb, null);
                    Repository s = Session; if (s == null) return IHandleExtender.saferet(cb,null);
                    if (path.StartsWith("baseline/"))
                    {
                        HashSet<int> activat = s.Pull<HashSet<int>>(cb, "PullBaseFormHash");
                        // A missing or empty baseline set counts as not yet known, so the null
                        // result goes through Indet rather than being a plain null.
                        if ((activat == null) || (!activat.Any())) return CT.IMarkDirtyExtensions.Indet<object>(cb, IHandleExtender.saferet(cb, null));
                        else if (!activat.Contains(j)) return IHandleExtender.saferet(cb,null);
                        else return IHandleExtender.saferet(cb,j.ToString());
                    }
                    else
                    {
                        // using and profiling both test against the master set. Only using goes on
                        // to check the form itself.
                        HashSet<int> activat = s.Pull<HashSet<int>>(cb, "PullMasterFormHash");
                        if ((activat == null) || (!activat.Any())) return CT.IMarkDirtyExtensions.Indet<object>(cb, IHandleExtender.saferet(cb, null));
                        else if (!activat.Contains(j)) return IHandleExtender.saferet(cb, null);
                        // Profiling request is not interested in knowing if it is micro, nor would it wish to activate the source
                        else if (path.StartsWith("profiling/")) return IHandleExtender.saferet(cb, j.ToString());
                        IFormSource srci = GetFs(cb); if (srci == null) return IHandleExtender.saferet(cb, null);
                        // someone referenced pull attribute defined by a form that is not supposed to be in play
                        IPullPropertySource ohss = srci.Request(cb, j); if (ohss == null) return CT.IMarkDirtyExtensions.Indet<object>(cb, IHandleExtender.saferet(cb, null));
                        // A form that is not loaded yet gives an indeterminate null. A loaded
                        // non-micro form counts as active straight away.
                        if (!((ohss.Pull(cb, "IsLoaded") as bool?) ?? false)) return CT.IMarkDirtyExtensions.Indet<object>(cb, IHandleExtender.saferet(cb, null));
                        if (!((ohss.Pull(cb, "IsMicro") as bool?) ?? false)) return IHandleExtender.saferet(cb, j.ToString());
                        if (wrapped == null) return IHandleExtender.saferet(cb, null); string csx = ohss.Pull(cb, "MicroScript") as string;
                        // A micro form counts as active only if running its MicroScript against
                        // the wrapped provider yields at least one provider.
                        CTDataProviderBase[] ivr = wrapped.ConvertToList(wrapped.ExecuteScriptAsync("Microproject script, Form " + j, cb, csx));
                        if ((ivr == null) || (!ivr.Any())) return IHandleExtender.saferet(cb, null);
                        else return IHandleExtender.saferet(cb, j.ToString());
                    }
                }
                else
                {
                    // Any path not matched above is treated as a field address. A path that parses
                    // to nothing reads as an empty string, not null.
                    FormPageOrd fpo = new FormPageOrd(path, 0, 0, FormPageOrd.FillFromLeft);
                    if (fpo.Empty)
                    {
                        return string.Empty;
                    }
                    // This query selects the form's Data record. SetValueOf builds the same query,
                    // so reads and writes hit the same element.
                    string cpath = "*$$151[$$149='" + fpo.f + "'][$$150='Data']/$$153";
                    Handle h = null; // null is not the same as a handle that's already empty, i.e. notices indeterminates but does not watch.
                    // A child handle is used so that indeterminacy from the inner read can be
                    // carried back to cb.
                    if (cb != null) { cb.Visited(wrapped, "forms:" + fpo.ToString()); h = new Handle(cb); }
                    object j = wrapped.GetValueOf(h, cpath);
                    // A missing record gives null, while a record without the page or field gives
                    // an empty string.
                    if ((h != null) && (h.Indeterminate)) cb.Indeterminate = true; if (j == null) return null;
                    XmlOp yy = Resolver.ToOperand(j, OperandType.xmltype, wrapped) as XmlOp;
                    if ((yy == null) || yy.islowerlimit) return string.Empty;
                    XElement uu = yy.GetContainer();
                    // The cell is the first c whose n equals the ordinal, under a page whose
                    // number equals the page index.
                    XElement anc = uu.Descendants("page").Where(e => e.AttributeVal("number") == fpo.p.ToString()).Elements("c").Where(e => e.AttributeVal("n") == fpo.ord).FirstOrDefault();
                    if (anc == null) return string.Empty;
                    if (cb != null)
                    {
                        // Values marked dh="True" were set by DataH's presets; such reads are unscented,
                        // all others scented.
                        if (anc.Attributes("dh").Any(v => v.Value == "True")) cb.Scented = false; else cb.Scented = true;
                    }
                    return anc.AttributeVal("v");
                }
            }
        }
        /// <summary>
        /// Rejections come back as returned Exception objects rather than being thrown, so callers
        /// must inspect the result.
        /// </summary>
        public override object SetValueOf(string path, object val, SetFlags flgsin)
        {
            if ((flgsin & SetFlags.WhereLock) != 0) return new Exception(path + ": Lock/unlock flags not valid with this symbol");
            if (((flgsin & SetFlags.DemandEntire) != 0) || ((val != null) && (val is Anticipation)))
            {
                return new Exception(path + ": Anticipated data is not supported");
            }
            bool probe = (flgsin & SetFlags.Probe) != 0;
            bool zero = (flgsin & SetFlags.ZeroOnMismatch) != 0;
            // With no wrapped provider nothing can be written. A probe gets an empty ProbeResult.
            if (wrapped == null)
            {
                if (probe) return new ProbeResult();
                else return null;
            }
            if ((path != null) && (path == "Direct"))
            {
                // Entries with form 0 or less are dropped. From [4, 0, 7, 9], startup becomes "4"
                // and AddedForms "7 9". A null or empty list clears startup and sets AddedForms to
                // "".
                var vals = val as IEnumerable<QuickFIC>; QuickFIC[] all = (vals == null) ? null : (from v in vals where v.form > 0 select v).ToArray();
                if (all == null) all = new QuickFIC[0];

                QuickFIC sft = null; List<QuickFIC> ads = new List<QuickFIC>();
                if (all.Any()) { sft = all.First(); ads = all.Skip(1).ToList(); }
                var yy1 = SetValueOf("1/1/startupform", sft?.ToString(), flgsin);
                var uu1 = SetValueOf("1/1/AddedForms", string.Join(" ", ads), flgsin);
                // The probe reports a change if either of the two field writes would change data.
                if (probe) return new ProbeResult(wrapped,(yy1 is ProbeResult pr) && (pr?.willChangeData ?? false) || (uu1 is ProbeResult uh) && (uh?.willChangeData ?? false));
                return wrapped;
            }
            else if ((path != null) && (path.StartsWith("using/")))
            {
                IFormSource srci = GetFs(null); if (srci == null) return probe ? new ProbeResult() : null;
                // Substring(6) strips "using/". The value "" gives jj null, a value equal to zero
                // gives false, and anything else gives true.
                string perl = path.Substring(6); int j = 0; if (!int.TryParse(perl, out j) || (j < 1)) return probe?new ProbeResult():null;
                string rest = Cast.ToString(val);
                bool? jj = null; if (string.IsNullOrEmpty(rest)) ;
                else if (Cast.ToDecimal(val) == decimal.Zero) jj = false;
                else jj = true;
                // A probe only asks the source what would happen. The real call activates directly
                // and returns null.
                if (probe) return new ProbeResult(null, srci.WouldActivate(j, jj));
                srci.DirectlyActivate(j, jj);
                return null;
            }
            FormPageOrd fpo = new FormPageOrd(path, 0, 0, null); if (fpo.Empty) return probe ? new ProbeResult() : null;
            // Data-entry rules and the ByDH flag both mark the write as a preset. System rules
            // decide the audit source further down.
            bool forceHuman = (flgsin & (SetFlags.CheckDataEntryRules | SetFlags.ByDH)) != 0;
            bool priorSystem = (flgsin & SetFlags.CheckSystemRules) != 0;
            // For a preset (DataH) an empty value means delete; for a system write it stores an
            // empty string.
            string wh = null; if (val != null) wh = val.ToString(); if (string.IsNullOrEmpty(wh)) { if (forceHuman) wh = null; else wh = string.Empty; }
            // NoFilter forces a delete whatever the value, and the flag is cleared before the
            // wrapped provider sees it.
            if ((flgsin & SetFlags.NoFilter) != 0) { wh = null; flgsin &= ~(SetFlags.NoFilter); }
            IDataContainer dct = wrapped.MyContainer;
            string cpath = "*$$151[$$149='" + fpo.f + "'][$$150='Data']/$$153";
            // The rule flags and DataH's bit are judged here, per field (dh), and removed, so the
            // wrapped provider (the form's whole record) never sees them.
            flgsin &= ~(SetFlags.CheckDataEntryRules | SetFlags.CheckSystemRules | SetFlags.ByDH);
            object xx = wrapped.GetValueOf(cpath);
            // When there is no record and the write is a delete, the null is written back
            // unchanged through the wrapped provider.
            if ((xx == null) && (wh == null)) { return wrapped.SetValueOf(cpath, xx, flgsin); }
            // RestructOnly rewrites the current record as it is, without touching the field.
            if ((flgsin & SetFlags.RestructOnly) != 0) return wrapped.SetValueOf(cpath, xx, flgsin);
            XElement uu = null;
            XmlOp yy = Resolver.ToOperand(xx, OperandType.xmltype, wrapped) as XmlOp;
            if ((yy != null) && (!yy.islowerlimit))
            {
                uu = yy.GetContainer(); if (uu != null) uu = uu.Element("datacapture");
            }
            // A missing datacapture tree is created only when there is a value to store. A delete
            // just rewrites the current record.
            if (uu == null)
            {
                if (wh == null) return wrapped.SetValueOf(cpath, xx, flgsin);
                uu = new XElement("datacapture");
            }
            // The page is created on demand, the same way as the tree.
            var vv = uu.Descendants("page").Attributes("number").Where(g => g.Value == fpo.p.ToString()).Select(h => h.Parent).FirstOrDefault();
            if (vv == null)
            {
                if (wh == null) return wrapped.SetValueOf(cpath, xx, flgsin);
                vv = new XElement("page", new XAttribute("number", fpo.p)); uu.Add(vv);
            }
            var ij = vv.Elements("c").Attributes("n").Where(na => na.Value == fpo.ord).Select(p => p.Parent).FirstOrDefault();
            if (ij == null)
            {
                if (wh == null) return wrapped.SetValueOf(cpath, xx, flgsin);
                // A new preset is tagged dh="True": a later preset may replace it, not a value the user wrote.
                ij = new XElement("c", new XAttribute("n", fpo.ord), new XAttribute("v", wh)); if (forceHuman) ij.SetAttributeValue("dh", "True"); vv.Add(ij);
                // The whole datacapture tree is written back, not just the new cell.
                object oq = wrapped.SetValueOf(cpath, uu, flgsin);
                if (probe) return oq;
                // The audit source is null for system-rule writes, "preset" for presets,
                // and otherwise decided by the business rule starting from "system". Failed writes
                // are not logged.
                if ((dct != null) && ((oq == null) || !(oq is Exception))) { string sp = "system"; if (priorSystem) sp = null; else if (forceHuman) sp = "preset"; else Norbelor.ObjNode.CheckBizRule(ref sp); dct.LogAuditRecord(sp, wrapped.SafeSerial, "forms:" + path, null, wh); }
                return oq;
            }
            // The stored value and the current dh marker are read before any change, for the
            // equality check, the preset rule and the audit.
            string rj = ij.AttributeVal("v"); bool cur = ij.Attributes("dh").Any(v => v.Value == "True");
            // An unchanged value causes no write and no audit. A probe reports false for
            // willChangeData.
            if (string.Equals(rj,wh)) { if (probe) return new ProbeResult(wrapped, false); else return wrapped; }
            // A preset may not replace a value the user (or the system) wrote; the call returns an
            // exception and nothing is written.
            if (forceHuman && !cur) return new HumanScentException(path + ": dataHelper cannot override data entered manually.");
            if (wh == null)
            {
                // The parent check means a cell already detached writes nothing and just returns
                // the wrapped provider.
                if (ij.Parent == null) return wrapped;
                ij.Remove();
                // Empty pages are pruned. An empty tree becomes null, so the record's value is
                // written as null.
                if (!vv.HasElements) vv.Remove(); if (!uu.HasElements) uu = null;
            }
            else
            {
                // The dh marker follows the latest writer: it is added for a preset and
                // removed for a system one.
                ij.SetAttributeValue("v", wh); if (forceHuman != cur) ij.SetAttributeValue("dh", forceHuman ? "True" : null);
            }
            object lm = wrapped.SetValueOf(cpath, uu, flgsin);
            if (probe) return lm;
            // The audit records the previous value rj next to the new one, and a delete logs wh as
            // null.
            if ((dct != null) && ((lm == null) || !(lm is Exception))) { string no = "system"; if (priorSystem) no = null; else if (forceHuman) no = "preset"; else Norbelor.ObjNode.CheckBizRule(ref no); dct.LogAuditRecord(no, wrapped.SafeSerial, "forms:" + path, rj, wh); }
            return lm;
        }
        public override ISymbol LookupSymbol(IHandle h, string path)
        { return SymbolFor(h, path); }
        /// <summary>
        /// The handle is named ignored, but it is passed to GetFs and Request.
        /// </summary>
        public override ISymbol SymbolFor(IHandle ignored, string path)
        {
            // "using/" paths get a symbol with climit 8 and et '#' set.
            if (path.StartsWith("using/")) { return new ContainerDS.Sym(wrapped) { nm = path, climit = 8, et = '#' }; }
            // A bare positive number resolves to that form's own property source. If that source
            // is not an ISymbol, the as cast makes the result null rather than falling through to
            // the generic symbol.
            if (!path.Contains('/')) { int j = 0; if (int.TryParse(path, out j) && (j > 0)) { IFormSource srci = GetFs(ignored); if (srci != null) { IPullPropertySource fnd = srci.Request(ignored, j); if (fnd != null) return fnd as ISymbol; } } }
            return new ContainerDS.Sym(wrapped) { nm = path };
        }
    }
}

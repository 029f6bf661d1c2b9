/*
 * Holds one data value of an object node (ObjNode), keyed by an optional namespace and a key, and
 * stores it in a single slot as one of three forms: a raw list string waiting for resolution, a
 * stored PullField, or a PullProperty that computes through GenerateMe. Loading runs in two steps:
 * the XObject constructor binds to an element or attribute, resolves the symbol and parses the
 * text, then Pass2 turns list serials into object references through a refmap and stores them with
 * ChangeVal using SetFlags.Init. Later edits go through ChangeVal, which adjusts back tags for
 * lists, notifies the owner and queues business rules in the background. Saving runs BindXml,
 * which asks XSerial for a fresh attribute or element (filtered by CanSerialize) and then replaces
 * or appends the bound XML. QualityReport compares back-reference lists against a tag map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT;
using CTData;
using Mismo;
using BriveRex;
using Policy;
using DoScript;

namespace Norbelor
{
    public class DatNode
    {
        /// <summary>
        /// Uninit until a value is assigned; FirstPassList holds the raw serial string until Pass2;
        /// Field is stored data; Property is computed. The setters of firstpassdata, pullf_value
        /// and pull_value switch vtype.
        /// </summary>
        public enum ValueType { Uninit, FirstPassList, Field, Property }
        public ObjNode owner;
        public SymbolInfo i = null;
        /// <summary>
        /// Single slot shared by the three value forms; each getter casts with "as", so asking for
        /// a form that is not stored returns null.
        /// </summary>
        private object valx = null;
        public ValueType vtype = ValueType.Uninit;
        public bool islocked = false;
        public bool human = false;
        /// <summary>
        /// Non-null exactly when enforced has been turned on; it is built with RequestSelf as its
        /// callback.
        /// </summary>
        private QuickMarkDirty qmd = null;
        private bool _scrch = false;
        public bool variationexception = false;
        /// <summary>
        /// The XML attribute or element this node was read from or last written to; None until the
        /// XObject constructor or BindXml sets it.
        /// </summary>
        internal ElemAttr boundto = ElemAttr.None;

        internal string NameSpace = null;
        internal string Key = null;

        /// <summary>
        /// The key splits at the first colon only, so "ns:A:B" gives NameSpace "ns" and Key "A:B";
        /// a null or empty key leaves both null, which later makes CanSerialize return false.
        /// </summary>
        public DatNode(ObjNode within, string ikey)
        {
            owner = within;
            if (string.IsNullOrEmpty(ikey)) return;
            if (ikey.Contains(':'))
            {
                var kk = ikey.Split(new char[] { ':' }, 2);
                NameSpace = kk[0];
                Key = kk[1];
            }
            else Key = ikey;
        }

        public string firstpassdata
        {
            get { return valx as string; }
            // Assigning here always marks the node FirstPassList, even for a null string.
            set { valx = value; vtype = ValueType.FirstPassList; }
        }
        public PullField<Op> pullf_value
        {
            get { return valx as PullField<Op>; }
            set 
            { 
                valx = value; 
                if (value != null) 
                { 
                    vtype = ValueType.Field; 
                    // The node becomes the field's owner, and main-thread notifications are set to
                    // DoNothing.
                    value.MainThreadNotify = MarkDirty.DoNothing;
                    value.owner = this;
                } 
            }
        }
        public PullProperty<Op> pull_value
        {
            get { return valx as PullProperty<Op>; }
            set 
            { 
                valx = value; 
                if (value != null) 
                { 
                    vtype = ValueType.Property;
                    value.MainThreadNotify = MarkDirty.DoNothing;
                    // GenerateMe becomes the computation, so reading the property evaluates the
                    // symbol's formula against the owning object.
                    value.generate = GenerateMe;
                    value.owner = this;
                    value.MonitorChanges = true;
                } 
            }
        }
        public Op valop
        {
            get
            {
                // Uninit and FirstPassList nodes yield null, so XSerial and CanSerialize treat an
                // unresolved list as having no value.
                if (vtype == ValueType.Property) return pull_value.Current;
                else if (vtype == ValueType.Field) return pullf_value.Look;
                else return null;
            }
        }
        public bool enforced
        {
            get { return qmd != null; }
            // One-way switch: false is ignored, and only the first true creates the async marker
            // and requests an immediate recomputation.
            set
            {
                if (!value) return;
                if (enforced) return;
                qmd = new QuickMarkDirty(RequestSelf);
                qmd.Async = true;
                RequestSelf();
            }
        }
        private void RequestSelf()
        {
            // Only computed properties are pulled; stored fields and unresolved lists are skipped.
            if (vtype != ValueType.Property) return;
            TrackedJob.RunAsync(RSelf, 100);
        }
        private void RSelf()
        {
            // Pulls the property with qmd, the marker created in enforced.
            pull_value.Get(qmd);
        }
        public bool scratch
        {
            get { return _scrch; }
            // One-way switch like enforced: false and repeat sets are ignored.
            set
            {
                if (!value) return;
                if (_scrch) return;
                _scrch = true;
                // if we already have a field it is already scratch
                if (vtype == ValueType.Field)
                {
                    return;
                }
                // otherwise, signal that what we have is now the complete data value
                Op dat = i.DfltDat;
                PullProperty<Op> std = null;
                if (vtype == ValueType.Property) { std = pull_value; if (std != null) dat = std.Current ?? i.DfltDat; }
                pullf_value = new PullField<Op>(dat);
                if (std != null) std.SetDirty();
            }
        }
        /// <summary>
        /// Predicts whether ChangeVal would report a change, without storing anything; a null value
        /// never counts as a change.
        /// </summary>
        public bool PredictChangeVal(Op o)
        {
            if (o == null) return false;
            // first pass list or uninit always looks different
            else if (vtype == ValueType.FirstPassList || vtype == ValueType.Uninit) return true;
            // a value expression or a formula property always just computes, no moot sets:
            //                ?A000005='X' only looks different if User Definedd (A000005 is a question)
            else if (vtype == ValueType.Property) return false;
            // otherwise we have standard field data:
            // see if the value itself is different:
            var was = pullf_value.Look;
            // A nonzero compare is a difference at once; an equal compare only counts for editable
            // symbols whose numeric text differs.
            if (o.compare(was) != 0) return true;
            // if editable then try to predict difference at value level
            if (i == null || !i.editable) return false;
            return DifferentOpValues(was, o);
        }
        /// <summary>
        /// Both sides must be NumericOp, otherwise the result is false, so equal-comparing
        /// non-numeric values never count as changed.
        /// </summary>
        public static bool DifferentOpValues(Op was, Op newop)
        {
            NumericOp nnew = newop as NumericOp;
            if (nnew == null) return false;
            NumericOp noriginal = was as NumericOp;
            if (noriginal == null) return false;
            // If nnew was formatted with a scale, num.ToString()
            // will break the precision, so we need to use the
            // underlying string representation.  We always
            // strip zeroes only so it should have the low level
            // precision we require
            string u = nnew.underlying ?? nnew.num.ToString();
            string v = noriginal.underlying ?? noriginal.num.ToString();
            // string.Compare is culture-sensitive; any nonzero result means the textual forms
            // differ.
            return string.Compare(u, v) != 0;
        }
        public BizRule[] GetAttachedBusinessRules(string id)
        {
            // Every guard returns an empty array rather than null, so callers can enumerate the
            // result directly.
            if (!DataHMonitor.UseTriggers) return new BizRule[0];
            if (owner == null || owner.Session == null) return new BizRule[0];
            var ti = owner.Session.Get<Repository>("TargetInfo");
            if (ti == null) return new BizRule[0];
            // The rules come from the session's "TargetInfo" repository by calling its named
            // method with the id.
            var rv = ti.Call<String, BizRule[]>("GetAttachedBusinessRules", id);
            if (rv == null) return new BizRule[0];
            return rv;
        }
        internal IEnumerable<BizRule> GetAllBusinessRules()
        {
            if(i == null) yield break;
            // The symbol's own rule is yielded first, tagged with src "Dict/" plus the symbol
            // name; attached rules follow in repository order.
            if (!string.IsNullOrEmpty(i.businessrule)) yield return new BizRule { script = i.businessrule, src = "Dict/" + i };
            var rules = GetAttachedBusinessRules(i.ToString());
            foreach (var ll in rules) yield return ll;
            yield break;
        }
        public bool ChangeVal(Op o) { return ChangeVal(o,0); }
        /// <summary>
        /// Stores a new value and returns true when it changed. newInOut carries data for business
        /// rules: slot 0 gets the new value, slot 3 the previous one, and moreinfo reads slots 1
        /// and 2 as added and removed.
        /// </summary>
        public bool ChangeVal(Op o, SetFlags flags, DeltaBoy moreinfo = null)
        {
            if (o == null) return false;
            // Without a symbol nothing can be checked for scratch or defined, so this is a hard
            // error.
            if (i == null) throw new Exception("Attempted ChangeVal on cache value with no symbol definition");
            Op[] newInOut;
            if (vtype == ValueType.Uninit || vtype == ValueType.FirstPassList)
            {
                // pull property at time of first pass will set the expression.
                // pull Field will set a straight value by React.Init().
                if (this.scratch || !i.defined)
                    this.pullf_value = new PullField<Op>(o);
                else throw new Exception("ChangeVal is illegal on computed, non-scratch cache values");
                ListOp lo = o as ListOp;
                if (lo != null && owner != null && owner.within != null)
                {
                    // There is no earlier list, so AdjustBacktags gets null as the old value.
                    owner.within.AdjustBacktags(this, null, lo);
                }
                // First assignment returns true without comparing, notifying the owner or running
                // rules.
                return true;
            }
            if (vtype == ValueType.Property) throw new Exception("ChangeVal is illegal on computed, non-scratch cache values");
            var pf = pullf_value;
            if (pf == null) throw new Exception("Expected PullField<Op>.");
            newInOut = new Op[4]; // to receive stuff to tell business rules
            if (pf.ModifyStored(self =>
            {
                Op was = self.Look;
                // An equal compare still proceeds for editable symbols whose numeric text differs,
                // so a value typed with different digits is kept.
                if (o.compare(was) == 0)
                {
                    if (i == null || !i.editable) return false;
                    if (!DifferentOpValues(o, was)) return false;
                }
                newInOut[3] = was;
                ListOp lo = o as ListOp;
                if (lo != null && owner != null && owner.within != null)
                {
                    // For lists the array is replaced by the one AdjustBacktags returns, which
                    // supplies the added and removed slots.
                    newInOut = owner.within.AdjustBacktags(this, was as ListOp, lo);
                }
                self.RawSet(o);
                return true;
            }))
            {
                // Only symbols that are not defined notify the owner, and rules run only when
                // SetFlags.Init is absent; Pass2 passes Init so loading never fires rules.
                if (!i.defined && owner != null)
                {
                    newInOut[0] = o;
                    owner.Changed(this);
                    if ((flags & SetFlags.Init) == 0) ExecuteRules(newInOut);
                }
                if (moreinfo != null)
                {
                    moreinfo.added = newInOut[1];
                    moreinfo.removed = newInOut[2];
                }
                return true;
            }
            return false;
        }
        private void ExecuteRules(Op[] newInOut)
        {
            // Rule objects are built on the calling thread, then all of them run one after another
            // in a single background job.
            var myrules = GetAllBusinessRules().ToList();
            if (!myrules.Any()) return;
            var dorules = myrules.Select(ar => new DoScript.BusinessRule(ar, owner, owner.MyResolver as Resolver, newInOut)).ToList();
            TrackedJob.RunAsync(() =>
            {
                foreach (var dorule in dorules)
                {
                    dorule.DoIt();
                }
            });
        }
        /// <summary>
        /// Evaluates the formula synchronously for enumerated symbols only; UnSerializable gives
        /// null, and any other exception is reported through OnDebugException before null is
        /// returned.
        /// </summary>
        public Op Enumerate()
        {
            if (i != null && owner != null && i.formula != null && i.formula.bytecode != null)
            {
                if (!i.enumerated) return null;
                Evaluator h = new Evaluator(i.formula);
                h.dictresolver = owner.MyResolver as Resolver;
                h.context = owner;
                try
                {
                    Op result = h.Evaluate();
                    i.Conform(result, true);
                    return result;
                }
                catch (UnSerializable)
                {
                    return null;
                }
                catch (Exception e)
                {
                    h.dictresolver.OnDebugException(e);
                }
            }
            return null;
        }
        /// <summary>
        /// Runs the evaluation in a background job and hands back either the conformed Op or the
        /// caught Exception as the awaited object, so the caller must check the type instead of
        /// catching.
        /// </summary>
        private async Task<object> ComputeAside()
        {
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            TrackedJob.RunAsync(() =>
            {
                try
                {
                    Evaluator h = new Evaluator(i.formula);
                    h.dictresolver = owner.MyResolver as Resolver;
                    h.context = owner;
                    // The handle's callbacks do nothing, so this evaluation records indeterminacy
                    // without triggering any refresh.
                    h.about = new Handle(MarkDirty.DoNothing, MarkDirty.DoNothing);
                    h.about.FastChanged = MarkDirty.DoNothing;
                    Op result = h.Evaluate();
                    i.Conform(result, true);
                    if (h.about.Indeterminate) result.indeterminate = true;
                    tcs.TrySetResult(result);
                }
                catch (Exception e)
                {
                    tcs.TrySetResult(e);
                }
            });
            return await tcs.Task;
        }
        /// <summary>
        /// Computation callback installed by pull_value. The handle for m is attached to the
        /// evaluator, and its Indeterminate flag is copied onto the result. When the formula,
        /// bytecode, owner or defined flag is missing, the result is the text "Not Computable".
        /// </summary>
        public Op GenerateMe(IMarkDirty m)
        {
            if (i != null && owner != null && i.formula != null && i.formula.bytecode != null && i.defined)
            {
                Evaluator h = new Evaluator(i.formula);
                h.dictresolver = owner.MyResolver as Resolver;
                if(owner.within != null) h.OnExecuteInstruction = owner.within.OnDebug;
                h.context = owner;
                Handle near = MarkDirty.GetHandle(m);
                h.about = near;
                try
                {
                    Op result = h.Evaluate();
                    i.Conform(result, true);
                    if (h.about.Indeterminate)
                        result.indeterminate = true;
                    return result;
                }
                catch (CommonExtensions.CircularityException ex)
                {
                    // Each level appends "symbol in object" before rethrowing, so nested
                    // generations build up the chain of calls that formed the cycle.
                    ex.AddCall(i.ToString() + " in " + owner.ToString());
                    throw;
                }
                catch (UnSerializable)
                {
                    // Evaluation failures other than circularity fall back to the symbol's default
                    // data; general exceptions are reported first.
                    return i.DfltDat;
                }
                catch (Exception e)
                {
                    h.dictresolver.OnDebugException(e);
                    return i.DfltDat;
                }
            }
            return new StringOp("Not Computable");
        }
        public override string ToString()
        {
            string rv = string.Empty;
            if (Key != null) rv = fullkey;
            else if (i != null) rv = i.ToString();
            if(owner != null) rv += " in object " + owner.ToString();
            return rv;
        }
        public string fullkey
        {
            get
            {
                // With NameSpace "ns" and Key "A1" the result is "ns:A1"; an empty namespace gives
                // just "A1".
                if (string.IsNullOrEmpty(NameSpace)) return Key;
                else return NameSpace + ":" + Key;
            }
        }



        internal DatNode(XObject xo, ObjNode under)
        {
            owner = under;
            // If the XObject cannot be bound, the node keeps only its owner and stays Uninit.
            if (!boundto.Set(xo)) return;
            // get rid of old annotations
            xo.RemoveAnnotations<DatNode>();
            // Removing older DatNode annotations first leaves exactly one, so the XML object maps
            // back to this node.
            xo.AddAnnotation(this);
            // extract the element or attribute Key
            NameSpace = boundto.Name.NamespaceName;
            Key = boundto.Name.LocalName;
            if (boundto.IsElement)
            {
                // Strips the "obj." prefix that ExternalName(true) adds to element names.
                if (Key.StartsWith("obj."))
                    Key = Key.Substring(4);                
                var elem = boundto.Element;
                // Only the exact value "True" locks the node or marks it non-human;
                // attribute-bound nodes are always human.
                islocked = elem.Attributes("locked").Any(l => l.Value == "True");
                human = !elem.Attributes("dh").Any(l => l.Value == "True");
            }
            else
            {
                human = true;
            }
            // Without an owner there is no resolver, so the node keeps a null symbol and no value.
            if (owner == null) return;
            // now attach to the system data structures
            string skey = Key.Replace("DD", "$$");
            i = (owner.MyResolver as Resolver).OnLookupQuestion(null, skey);
            if (i == null)
            {
                throw new Exception("No such question: " + skey);
            }
            if (i.owner == null || i.owner.id == 0)
            {
                throw new Exception("Question dropped from usage: " + skey);
            }
            if (!owner.MyType.MayContain(i))
            {
                throw new Exception("Question not permitted in type " + owner.MyType + ":  " + skey);
            }
            // if aliased refix label
            Key = i.ToString();
            // This is the right place for this because it's a one time thing and so much simpler
            var belongs = owner.within;
            Op dat = i.DfltDat;
            // an xml question needs to have an indeterminate mark...the dictionary setting shouldn't make it indeterminate
            if (dat != null) dat.indeterminate = false;
            if (i.islist)
            {
                // Non-empty list text stays raw until Pass2 can resolve the serials; empty text
                // becomes the default data.
                string l = boundto.Value;
                if (!string.IsNullOrEmpty(l))
                    firstpassdata = l;
                else
                    pullf_value = new PullField<Op>(dat);
            }
            else if (i.isxml)
            {
                // for now, xml questions not permitted as attributes, for serial reasons mostly
                if (boundto.IsElement)
                    pullf_value = new PullField<Op>(new XmlOp(new CommonExtensions.XFrag(boundto.Element)));
                else
                    pullf_value = new PullField<Op>(dat);
            }
            else
            {
                string input = boundto.Value;
                try
                {
                    // Parse errors are rethrown with the question key attached, keeping the
                    // original as the inner exception.
                    dat.Input(input);
                }
                catch (Exception e)
                {
                    throw new Exception("Error constructing a data node for question " + Key, e);
                }
                // see if explicit blank is permitted for this question
                if (string.IsNullOrEmpty(input) && belongs.explicitblank) dat.plicit = true;
                pullf_value = new PullField<Op>(dat);
            }
        }

        /// <summary>
        /// Second loading step, run once refmap holds every object by serial. XML questions rebuild
        /// their references through the Mismo mapper; list questions turn their space-separated
        /// serials into a ListOp; other questions do nothing.
        /// </summary>
        internal void Pass2(Dictionary<string, ObjNode> refmap)
        {
            if (i == null) return;
            if (i.isxml)
            {
                // only xml references are serialized, we re-create the displays from the reference objects at runtime
                Func<String, CTDataProviderBase> lookitup = slook =>
                {
                    ObjNode refu = null;
                    if (!refmap.TryGetValue(slook, out refu)) return null;
                    else return refu;
                };
                Mismo.Mapper.ReconstructReferences(owner, i.ToString(), valop as XmlOp, lookitup);
                return;
            }
            // NON-XML pass 2 is just for the list questions
            else if (!i.islist) return;
            // list questions first turn their string data into value references to the targets
            string refs = null;
            // vtype and the raw string are read together under the lock; after ChangeVal the node
            // is a Field, so a second Pass2 returns here.
            using (new betterlock(this))
            {
                if (vtype != ValueType.FirstPassList) return;
                refs = firstpassdata;
            }
            
            ListOp result = new ListOp(TriState.Constant);
            // An empty list still goes through ChangeVal so the node leaves the FirstPassList
            // state.
            if (string.IsNullOrEmpty(refs)) ChangeVal(result, SetFlags.Init);
            else
            {
                var serials = refs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if(serials == null || serials.Length == 0)
                {
                    ChangeVal(result, SetFlags.Init);
                    return;
                }
                List<CTDataProviderBase> objrefs = serials.Select(ser =>
                {
                    CTDataProviderBase obj2 = null;
                    if (refmap.ContainsKey(ser)) obj2 = refmap[ser];
                    else
                    {
                        // A token such as "12.mismo.LOAN.X" resolves object "12" and then
                        // deserializes the path parts after "mismo", here LOAN and X; a token that
                        // stays unresolved throws.
                        if (ser.Contains('.'))
                        {
                            string[] dotsplit = ser.Split(new char[] { '.' });
                            if (refmap.ContainsKey(dotsplit[0]) && dotsplit.Length > 1 && dotsplit[1] == "mismo")
                            {
                                obj2 = refmap[dotsplit[0]];
                                if (obj2 != null) obj2 = Mismo.Mapper.Deserialize(obj2, dotsplit.Skip(2).ToArray());
                            }

                        }
                        if (obj2 == null) throw new Exception("Unmapped tag reference '" + ser + "', from tag " + i + " in object " + owner.refid);
                    }
                    return obj2;
                }).ToList();
                // Only trailing null entries are dropped: [a, null, b, null, null] becomes [a,
                // null, b]; interior nulls stay and are counted by PlaceHolderCount.
                int truncate = objrefs.Reverse<CTDataProviderBase>().TakeWhile(a => a == null).Count();
                if (truncate > 0) objrefs.RemoveRange(objrefs.Count - truncate, truncate);
                result.SetList(objrefs);
                ChangeVal(result, SetFlags.Init);
            }
        }

        /// <summary>
        /// Receives the added and removed lists from ChangeVal; both start as empty constant lists.
        /// </summary>
        public class DeltaBoy
        {
            /// <summary>
            /// Yields "+serial" for each added object, then "-serial" for each removed one,
            /// skipping entries that are not CTDataProviderBase.
            /// </summary>
            public IEnumerable<string> AddRemove()
            {
                ListOp added = this.added as ListOp;
                if(added != null) foreach (object o in added)
                {
                    CTDataProviderBase ctob = o as CTDataProviderBase;
                    if (ctob == null) continue;
                    yield return "+" + ctob.SafeSerial;
                }
                ListOp removed = this.removed as ListOp;
                if (removed != null) foreach (object o in removed)
                {
                    CTDataProviderBase ctob = o as CTDataProviderBase;
                    if (ctob == null) continue;
                    yield return "-" + ctob.SafeSerial;
                }
            }
            public Op added = new ListOp(TriState.Constant);
            public Op removed = new ListOp(TriState.Constant);
        }

        /// <summary>
        /// Key "A$$5" for an enumerated symbol written as an element becomes "ADD5", then "AD0D5",
        /// then "obj.AD0D5".
        /// </summary>
        internal XName ExternalName(bool forelem)
        {
            string key = Key;
            key = key.Replace('$', 'D');
            if (i.enumerated) key = key.Insert(2, "0");
            if (forelem) key = "obj." + key;
            if (!string.IsNullOrEmpty(NameSpace)) return XName.Get(key, NameSpace);
            else return XName.Get(key);
        }
        /// <summary>
        /// Builds a new, unattached XML form of the value; an empty result means nothing should be
        /// written.
        /// </summary>
        internal ElemAttr XSerial(ref Platform pform)
        {
            ElemAttr conn = ElemAttr.None;
            if (owner == null || owner.boundto == null) return conn;
            // skip stuff that shouldn't be here
            if (!CanSerialize(ref pform)) return conn;
            // get our value
            Op g = valop;
            if (g == null) return conn;
            // xml questions always need the element form
            if (g is XmlOp)
            {
                // The container is copied into a new element and renamed, so the XmlOp's own XML
                // is left untouched.
                XElement cont = new XElement((g as XmlOp).GetContainer());
                cont.Name = ExternalName(true);
                if (islocked) cont.SetAttributeValue("locked", "True");
                if (!human) cont.SetAttributeValue("dh", "True");
                conn.Set(cont);
                return conn;
            }
            // Out initial rule is THAT WHICH CAN BE AN ATTRIBUTE SHALL BE,
            // so we'll only build elements when we need to, for locks or
            // long strings or blojs
            else if (islocked || !human)
            {
                XName en = ExternalName(true);
                XElement elem = new XElement(ExternalName(true), g.AsString());
                if (islocked) elem.SetAttributeValue("locked", "True");
                if (!human) elem.SetAttributeValue("dh", "True");
                conn.Set(elem);
                return conn;
            }
            else
            {
                // A plain human, unlocked value becomes an attribute named without the "obj."
                // prefix.
                XName en = ExternalName(false);
                var attr = new XAttribute(en, g.AsString());
                conn.Set(attr);
                return conn;
            }
        }
        internal int PlaceHolderCount
        {
            get
            {
                if (i == null || !i.islist) return 0;
                var t = valop as ListOp;
                if (t == null) return 0;
                // A list value [a, null, b] gives 1.
                return t.Cast<object>().Count(o => o == null);
            }
        }
        /// <summary>
        /// Syncs the bound XML with the current value and returns the list's placeholder count, or
        /// 0 when nothing is bound.
        /// </summary>
        internal int BindXml(ref Platform pform)
        {
            var newone = XSerial(ref pform);
            // get rid of ourselves if there's no data
            if(newone.IsEmpty)
            {
                // An empty serialization clears the existing binding before the owner check runs.
                boundto.Clear();
                return 0;
            }
            // ok, so there's still data to bind, first check for something obvious to eliminate
            if (owner == null || owner.boundto == null) return 0;
            if (!boundto.IsEmpty)
            {
                // An existing binding is replaced only when the new form differs; either way the
                // placeholder count is returned.
                if (!boundto.DiffersFrom(newone)) return PlaceHolderCount;
                boundto.ReplaceWith(newone);
                return PlaceHolderCount;
            }
            // A first binding is annotated, appended under the owner's bound element and
            // remembered.
            newone.xo.AddAnnotation(this);
            // nothing to overwrite; add to the end of our parent
            newone.SetParent(owner.boundto);           
            boundto = newone;
            return PlaceHolderCount;
        }
        internal bool CanSerialize(ref Platform pform)
        {
            if (i == null) return false;
            if (vtype == ValueType.Uninit) return false;
            if (owner == null) return false;
            if (Key == null) return false;
            // Keys starting with "*" are back references, which are not written out.
            if (Key.StartsWith("*")) return false;
            if (i.ext.x1 == '#') return false; // notepads not serializable either            
            if (!i.editable)
            {
                // A non-editable symbol is written only when both of these id and Systematic
                // checks pass.
                if (i.id != 40 || !i.ext.Systematic) return false;
            }
            Op g = valop;
            if (g == null) return false;
            // An empty non-logic value is dropped when it is a list, kept when human, and
            // otherwise kept only when marked explicit.
            if (g.logic == false && string.IsNullOrEmpty(g.AsString()))
            {
                if (g is ListOp) return false;
                if (human) { }
                else if (g.plicit == false)
                    return false;
            }
            // see what platform are we using
            if (pform == null) pform = this.i.within.within.within;
            if (!pform.CanExistIn(owner.MyType as Tran, i))
            {
                return false;
            }
            return true;
        }
            /// <summary>
        /// Checks a back-reference node ("*sym") against the tag graph ObjNode.CollectBackTaggers
        /// builds: [0] nodes checked, [1] back references confirmed, [2] missing (the tagger is not
        /// referred back), [3] extra (referred back without a tag). Each mismatch is told to
        /// SetResults; fire goes off when there is any.
        /// </summary>
        public async Task<int[]> QualityReport(OneShotEvent fire, Dictionary<string, HashSet<string>> backtaggers, Func<string, Task> SetResults)
        {
            // Slot 0 is 1 even for nodes skipped by the next check, so summing reports counts
            // every node visited.
            var ret = new int[4] { 1, 0, 0, 0 };
            if (Key == null || !Key.StartsWith("*") || vtype != ValueType.Field || owner == null) return ret;
            HashSet<string> expected;
            if (backtaggers == null || !backtaggers.TryGetValue(owner.SafeSerial + "/" + Key, out expected)) expected = new HashSet<string>();
            var lo = valop as ListOp;
            var actual = new HashSet<string>((lo == null ? new CTDataProviderBase[0] : lo.DataList).Where(b => b != null).Select(b => b.SafeSerial));
            // With expected {5, 9} and actual {5, 7} the result is [1, 1, 1, 1], two messages are
            // sent, and fire is triggered.
            ret[1] = actual.Count(expected.Contains);
            foreach (var s in expected.Where(s => !actual.Contains(s)))
            {
                ret[2]++;
                if (SetResults != null) await SetResults(s + " tags " + owner.SafeSerial + " by " + Key.Substring(1) + " without a back reference");
            }
            foreach (var s in actual.Where(s => !expected.Contains(s)))
            {
                ret[3]++;
                if (SetResults != null) await SetResults(owner.SafeSerial + "/" + Key + " refers back to " + s + ", which does not tag it");
            }
            if (ret[2] + ret[3] > 0 && fire != null) fire.Fire();
            return ret;
        }
    }
}

/*
 * Represents one numbered form: its XML definition lives in a shared dictionary, and its traits
 * are derived from that XML through pull properties. Pulls wires each pull_ field to a compute_
 * method and to a Check method that raises the matching property change. compute_content is the
 * root that most other computations read. An opinion element in pullf_myopinion can supply full
 * content or override step, priority, webUsage and access flags before the content is consulted.
 * Per-step copies made by compute_atallsteps share Number and content with their parent, read load
 * state through it, and differ only in stepdisplacement.
 */
using CT;
using BriveRex;
using CommonExtensions;
using FocusCollection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FormClass
{
    public class Form : PropertyNotifier, IKeyed, ISymbol, IPullPropertySource
    {
        /// <summary>
        /// Builds a form with the given number; Pulls must run here so that every pull has its
        /// generator before anything reads it.
        /// </summary>
        internal Form(int n, FormsDictionaryT indict)
        {
            Number = n;
            indictionary = indict;
            Pulls();
        }

        /// <summary>
        /// Form number 0 is special throughout: it always reports Loaded and gets a fresh fixed
        /// content element rather than a dictionary entry.
        /// </summary>
        public Form(FormsDictionaryT indict)
        {
            Number = 0;
            indictionary = indict;
            Pulls();
        }

        /// <summary>
        /// Builds a per-step copy. Setting parent makes compute_mystate defer to the original. The
        /// opinion is copied once, from the original's current value, so later opinion changes on
        /// the original do not reach this copy.
        /// </summary>
        public Form(Form alike, int ondisplacement)
        {
            parent = alike;
            indictionary = alike.indictionary;
            Number = alike.Number;
            stepdisplacement = ondisplacement;
            AcquireOpinion(alike);
            Pulls();
        }

        /// <summary>
        /// Builds a variant with its own opinion element but the same number and step as the
        /// original, so its Key matches the original's.
        /// </summary>
        public Form(Form alike, XElement opn)
        {
            parent = alike;
            indictionary = alike.indictionary;
            Number = alike.Number;
            pullf_myopinion.Set(opn);
            stepdisplacement = alike.stepdisplacement;
            Pulls();
        }

        /// <summary>
        /// Error form: Pulls is not run and there is no dictionary, so only members that avoid the
        /// pulls are usable. Name returns the exception message, and the step displacement comes
        /// from the exception's hash code.
        /// </summary>
        public Form(Exception ex)
        {
            error = ex;
            stepdisplacement = ex.GetHashCode();
        }

        /// <summary>
        /// Values are ordered by progress, and only Loaded counts as final in compute_mystate.
        /// </summary>
        public enum LoadState
        {
            UnLoaded = 0,
            Loading = 1,
            Loaded = 2,
        }

        #region Standard protocol

        /// <summary>
        /// A null source is ignored, so the current opinion is kept rather than cleared.
        /// </summary>
        public void AcquireOpinion(Form from)
        {
            if (from == null) return;
            pullf_myopinion.Set(from.pullf_myopinion.Look);
        }

        #endregion

        #region Standard
        /// <summary>
        /// Always null for forms.
        /// </summary>
        public string ItemStream
        {
            get
            {
                return null;
            }
        }
        public int Number
        {
            get;
            protected set;
        }

        /// <summary>
        /// Delegates to the owning dictionary with a null argument; the result does not depend on
        /// this form.
        /// </summary>
        public string Target
        {
            get
            {
                return indictionary.compute_target(null);
            }
        }

        /// <summary>
        /// Shared with every copy made from this form, and the source of the forms map used by
        /// EstablishContent.
        /// </summary>
        private readonly FormsDictionaryT indictionary;
        private Form parent;

        /// <summary>
        /// Connects each pull to its compute_ method (generate) and its Check method
        /// (MainThreadNotify). The opinion field gets MarkDirty.DoNothing, so setting an opinion
        /// raises no event of its own. Dependants such as copies, fullopinion, definedatsteps,
        /// atallsteps, guests and forguest are given no Check handler here.
        /// </summary>
        private void Pulls()
        {
            pullf_myopinion.MainThreadNotify = MarkDirty.DoNothing;

            pull_allowAnonymousAccess.generate = compute_allowAnonymousAccess;
            pull_allowAnonymousAccess.MainThreadNotify = CheckAllowAnonymousAccess;

            pull_allowTransientData.generate = compute_allowTransientData;
            pull_allowTransientData.MainThreadNotify = CheckAllowTransientData;

            pull_atallsteps.generate = compute_atallsteps;

            pull_completionscript.generate = compute_completionscript;
            pull_completionscript.MainThreadNotify = CheckCompletionScript;

            pull_content.generate = compute_content;
            pull_content.MainThreadNotify = CheckContent;

            pull_copies.generate = compute_copies;

            pull_defaultform.generate = compute_defaultform;
            pull_defaultform.MainThreadNotify = CheckDefaultForm;

            pull_definedatsteps.generate = compute_definedatsteps;

            pull_deprecated.generate = compute_deprecated;
            pull_deprecated.MainThreadNotify = CheckDeprecated;

            pull_desiredtype.generate = compute_desiredtype;
            pull_desiredtype.MainThreadNotify = CheckDesiredType;

            pull_forguest.generate = compute_forguest;

            pull_fullopinion.generate = compute_fullopinion;

            pull_guests.generate = compute_guests;

            pull_ismicro.generate = compute_ismicro;
            pull_ismicro.MainThreadNotify = CheckIsMicro;

            pull_isworksheet.generate = compute_worksheet;
            pull_isworksheet.MainThreadNotify = CheckIsWorksheet;

            pull_microscript.generate = compute_microscript;
            pull_microscript.MainThreadNotify = CheckMicroScript;

            pull_myticket.generate = compute_myticket;
            pull_myticket.MainThreadNotify = CheckMyTicket;

            pull_name.generate = compute_name;
            pull_name.MainThreadNotify = CheckName;

            pull_pages.generate = compute_pages;
            pull_pages.MainThreadNotify = CheckPages;

            pull_pageskipscripts.generate = compute_pageskipscripts;
            pull_pageskipscripts.MainThreadNotify = CheckPageSkipScripts;

            pull_preparers.generate = compute_preparers;
            pull_preparers.MainThreadNotify = CheckPreparers;

            pull_prio.generate = compute_prio;
            pull_prio.MainThreadNotify = CheckPriority;

            pull_repairpath.generate = compute_repairpath;
            pull_repairpath.MainThreadNotify = CheckRepairPath;

            pull_skippers.generate = compute_skippers;
            pull_skippers.MainThreadNotify = CheckSkippers;

            pull_step.generate = compute_step;
            pull_step.MainThreadNotify = CheckStep;

            pull_stepnumber.generate = compute_stepnumber;
            pull_stepnumber.MainThreadNotify = CheckStepNumber;

            pull_type.generate = compute_type;
            pull_type.MainThreadNotify = CheckType;

            pull_webusage.generate = compute_webusage;
            pull_webusage.MainThreadNotify = CheckWebUsage;

            pull_xpsnumber.generate = compute_xpsnumber;
            pull_xpsnumber.MainThreadNotify = CheckXpsNumber;
        }

        /// <summary>
        /// Answers a fixed set of keyed reads for IPullPropertySource, passing m so the reader is
        /// tied to each pull. IsLoaded is computed directly from load state rather than through a
        /// pull, Number is returned as is, and any other key yields null.
        /// </summary>
        public object Pull(IMarkDirty m, string key)
        {
            switch (key)
            {
                case "AllowTransientData": return pull_allowTransientData.Get(m);
                case "AllowAnonymousAccess": return pull_allowAnonymousAccess.Get(m);
                case "DefaultForm": return pull_defaultform.Get(m);
                case "ForGuest": return pull_forguest.Get(m);
                case "IsLoaded": return compute_mystate(m) == LoadState.Loaded;
                case "IsMicro": return pull_ismicro.Get(m);
                case "MicroScript": return pull_microscript.Get(m);
                case "Name": return pull_name.Get(m);
                case "Number": return Number;
                case "Opinions": return pullf_myopinion.Get(m);
                case "PageSkipScripts": return pull_pageskipscripts.Get(m);
                case "Type": return pull_type.Get(m);
                case "WebUsage": return pull_webusage.Get(m);
            }
            return null;
        }
        #endregion

        #region Pulls
        /// <summary>
        /// Optional opinion element that can replace the content or override individual attributes;
        /// read by many compute_ methods before the content.
        /// </summary>
        private PullField<XElement> pullf_myopinion = new PullField<XElement>();
        public PullProperty<int> pull_copies = new PullProperty<int>(1);

        private PullProperty<XElement> pull_fullopinion = new PullProperty<XElement>();

        /// <summary>
        /// Until its first computation completes, the default is an element named uninit, which
        /// IsInProfile checks for explicitly.
        /// </summary>
        public PullAlwaysProperty<XElement> pull_content = new PullAlwaysProperty<XElement>(() => new XElement("uninit"));
        /// <summary>
        /// Written only through SetState. Per-step copies never read their own value and defer to
        /// their parent instead.
        /// </summary>
        internal LoadState mystate = LoadState.UnLoaded;
        private OneShotEvent loadstatechanged = new OneShotEvent();
        public PullProperty<bool> pull_defaultform = new PullProperty<bool>();
        internal PullProperty<bool> pull_deprecated = new PullProperty<bool>();

        /// <summary>
        /// allow and deny hold "setting=value" strings built once by IsInProfile; null means not
        /// yet built.
        /// </summary>
        private HashSet<string> allow = null;
        private HashSet<string> deny = null;

        public PullProperty<int> pull_xpsnumber = new PullProperty<int>();
        public PullAlwaysProperty<string> pull_name = new PullAlwaysProperty<string>(() => string.Empty);

        private Exception error = null;
        public PullListProperty<string> pull_pageskipscripts = new PullListProperty<string>();
        public PullProperty<int> pull_pages = new PullProperty<int>();
        private PullProperty<string> pull_desiredtype = new PullProperty<string>();
        private PullProperty<string> pull_repairpath = new PullProperty<string>();

        public PullProperty<XElement> pull_myticket = new PullProperty<XElement>();
        public PullProperty<bool> pull_isworksheet = new PullProperty<bool>();
        public PullProperty<string> pull_completionscript = new PullProperty<string>();
        public PullProperty<string> pull_microscript = new PullProperty<string>();
        public PullProperty<bool> pull_ismicro = new PullProperty<bool>();
        public PullProperty<string> pull_type = new PullProperty<string>();
        /// <summary>
        /// Index into the defined steps list that this instance stands for. It is 0 for the
        /// original form and g for the g-th copy made in compute_atallsteps.
        /// </summary>
        int stepdisplacement = 0;
        PullListProperty<string> pull_definedatsteps = new PullListProperty<string>();
        PullListProperty<Form> pull_atallsteps = new PullListProperty<Form>();
        PullProperty<string> pull_step = new PullProperty<string>();
        public PullProperty<int> pull_stepnumber = new PullProperty<int>();
        internal PullProperty<int> pull_prio = new PullProperty<int>();

        public PullProperty<string> pull_webusage = new PullProperty<string>();
        public PullProperty<bool> pull_allowTransientData = new PullProperty<bool>();
        public PullProperty<bool> pull_allowAnonymousAccess = new PullProperty<bool>();
        public PullListProperty<string> pull_skippers = new PullListProperty<string>();
        public PullListProperty<string> pull_preparers = new PullListProperty<string>();
        public PullListProperty<GuestInfo> pull_guests = new PullListProperty<GuestInfo>();
        private PullProperty<string> pull_forguest = new PullProperty<string>();

        #endregion

        #region Pull setup/get/notify

        #region Opinion

        /// <summary>
        /// Reads the copies attribute from the opinion and clamps it to 1..9. For example, "12"
        /// gives 9, "0" gives 1, and a missing or non-numeric value such as "abc" gives 1.
        /// </summary>
        private int compute_copies(IMarkDirty m)
        {
            var opn = pullf_myopinion.Get(m);
            if (opn == null) return 1;
            var copiesval = opn.Attribute("copies");
            if (copiesval == null) return 1;
            var ret = 1;
            if (!int.TryParse(copiesval.Value, out ret)) return 1;
            if (ret < 1) ret = 1;
            if (ret > 9) ret = 9;
            return ret;
        }

        /// <summary>
        /// An opinion counts as full content only when its root element is named Form; any other
        /// opinion, such as one that only carries overrides, yields null.
        /// </summary>
        private XElement compute_fullopinion(IMarkDirty m)
        {
            var opn = pullf_myopinion.Get(m);
            if (opn == null) return null;
            if (opn.Name == XName.Get("Form")) return opn;
            return null;
        }

        /// <summary>
        /// Returns the dictionary's element for this Number, creating and registering an empty Form
        /// element annotated with this form when none exists. Because the lookup and insert happen
        /// under one lock, two threads cannot create separate elements for the same number. All
        /// forms sharing a Number, including step copies, get the same element.
        /// </summary>
        internal XElement EstablishContent()
        {
            Dictionary<int, XElement> formFullSet = indictionary.forms;
            XElement sc = null;

            lock (formFullSet) // must lock before extracting form element
            {
                if (formFullSet.TryGetValue(Number, out sc)) return sc;
                sc = new XElement("Form", new XAttribute("Number", Number));
                sc.AddSingleAnnotation(this);
                formFullSet[Number] = sc;
            }
            return sc;
        }

        #endregion

        #region Content

        /// <summary>
        /// Form 0 gets a new element on each computation. A full opinion wins next. Otherwise the
        /// shared dictionary element is used, and its Changed handler is removed before being added
        /// so repeated computations leave exactly one subscription from this form.
        /// </summary>
        private XElement compute_content(IMarkDirty m)
        {
            if (Number == 0) return new XElement("Form", new XAttribute("Number", "0"));
            XElement opcont = pull_fullopinion.Get(m);
            if (opcont != null) return opcont;
            XElement sContent = EstablishContent();
            sContent.Changed -= el_Changed;
            sContent.Changed += el_Changed;
            return sContent;
        }

        public XElement Content
        {
            get
            {
                return pull_content.Get();
            }
        }

        private void CheckContent()
        {
            this._Raise("Content");
        }

        /// <summary>
        /// Any change inside the shared element marks the content dirty, so every compute_ method
        /// that read pull_content is recomputed.
        /// </summary>
        void el_Changed(object sender, XObjectChangeEventArgs e)
        {
            pull_content.SetDirty();
        }
        #endregion
        #region Loading

        #region State

        /// <summary>
        /// Fires loadstatechanged only on a real change, so setting the same state twice wakes no
        /// readers.
        /// </summary>
        internal void SetState(LoadState l)
        {
            if (l == mystate) return;
            mystate = l;
            loadstatechanged.Fire();
        }

        public LoadState MyState
        {
            get
            {
                if (Number == 0) return LoadState.Loaded;
                // Each state property builds a handle from its own Check method, so a later state
                // change raises that specific property.
                Handle d = new Handle(CheckMyState, CheckMyState);
                return compute_mystate(d);
            }
        }

        private void CheckMyState()
        {
            this._Raise("MyState");
        }

        public bool IsLoaded
        {
            get
            {
                if (Number == 0) return true;
                Handle d = new Handle(CheckIsLoaded, CheckIsLoaded);
                return compute_mystate(d) == LoadState.Loaded;
            }
        }

        private void CheckIsLoaded()
        {
            this._Raise("IsLoaded");
        }
        public bool IsDownloading
        {
            get
            {
                if (Number == 0) return false;
                Handle d = new Handle(CheckIsDownloading, CheckIsDownloading);
                return compute_mystate(d) == LoadState.Loading;
            }
        }

        private void CheckIsDownloading()
        {
            this._Raise("IsDownloading");
        }

        /// <summary>
        /// Step copies answer from their parent, so only the root form's state matters. The reader
        /// is registered on loadstatechanged before mystate is read, so a change made right after
        /// the read still reaches it. Loaded is returned as is, while any other state passes
        /// through m.Indet.
        /// </summary>
        public LoadState compute_mystate(IMarkDirty m)
        {
            if (Number == 0) return LoadState.Loaded;
            if (parent != null) return parent.compute_mystate(m);
            loadstatechanged.Add(MarkDirty.GetHandle(m));
            LoadState c = mystate;
            if (c == LoadState.Loaded) return c;
            return m.Indet<LoadState>(c);
        }

        #endregion

        #region On/off validations

        /// <summary>
        /// True when the content carries OptOut="True"; the match is case-sensitive.
        /// </summary>
        private bool compute_defaultform(IMarkDirty m)
        {
            return pull_content.Get(m).Attributes("OptOut").Any(xa => xa.Value == "True");
        }

        public bool DefaultForm { get { return pull_defaultform.Get(); } }

        private void CheckDefaultForm()
        {
            this._Raise("DefaultForm");
        }

        private bool compute_deprecated(IMarkDirty m)
        {
            var el = pull_content.Get(m);
            if (el == null) return false;
            return el.Attributes("deprecated").Any(xa => xa.Value == "True");
        }

        public bool Deprecated { get { return pull_deprecated.Get(); } }

        private void CheckDeprecated()
        {
            this._Raise("Deprecated");
        }

        /// <summary>
        /// Turns one focus element's setting attribute into profile entries. With OptOut="True",
        /// for example setting "Region" with notchoice "South", allow gets "Region=*" and deny gets
        /// "Region=South". Without it, each choice value becomes an allow entry, such as
        /// "Region=North". Attributes without a parent element are skipped.
        /// </summary>
        private void ApplySetting(XAttribute s, HashSet<string> lallow, HashSet<string> ldeny)
        {
            if (s == null) return;
            var fc = s.Parent;
            if (fc == null) return;
            string tstr = s.Value;
            if (fc.Attributes("OptOut").Any(a => a.Value == "True"))
            {
                lallow.Add(tstr + "=*");
                foreach (XAttribute x in fc.Elements("notchoice").Attributes("value"))
                    ldeny.Add(tstr + "=" + x.Value);
            }
            else
            {
                foreach (XAttribute x in fc.Elements("choice").Attributes("value"))
                    lallow.Add(tstr + "=" + x.Value);
            }
            return;
        }

        /// <summary>
        /// Keys are "setting=value" strings. An empty or null list matches every form. Once the
        /// sets are built they are reused for the lifetime of the form. A key passes if it is
        /// directly allowed; otherwise it must not be denied and its setting must have a wildcard
        /// entry. With allow {"Region=*"} and deny {"Region=South"}, "Region=North" passes,
        /// "Region=South" fails, and "Area=East" fails.
        /// </summary>
        public bool IsInProfile(IMarkDirty m, List<string> keys)
        {
            if (keys == null || !keys.Any()) return true;

            if (allow == null)
            {
                // Before loading, the answer is false and nothing is cached, so a later call can
                // still build the sets. So too while the content is still the <uninit/> stand-in
                // (its first computation running on another thread): the read marked m, which
                // computes again once the content is in.
                if (compute_mystate(m) != LoadState.Loaded) return false;
                XElement c = pull_content.Get(m);
                if (c == null || c.Name == "uninit") return false;
                lock (this)
                {
                    var laccept = new HashSet<string>();
                    var ldeny = new HashSet<string>();
                    foreach (var s in c.Elements("focus").Attributes("setting"))
                        ApplySetting(s, laccept, ldeny);
                    // deny is stored before allow because a non-null allow is the test other
                    // callers use to decide both sets are ready.
                    deny = ldeny;
                    allow = laccept;
                }
            }

            var okeys = keys.Where(k => !allow.Contains(k)).ToList();

            if (!okeys.Any()) return true;
            if (okeys.Any(ms => deny.Contains(ms))) return false;
            if (okeys.Any(ms => !allow.Contains(ms.Split("=".ToCharArray()).First() + "=*"))) return false;

            return true;
        }

        #endregion

        #region XPS

        /// <summary>
        /// Returns 0 when the Number attribute is missing or not an integer.
        /// </summary>
        public static int GetNumberInXmlContent(XElement content)
        {
            XAttribute nm = content.Attribute("Number");
            if (nm == null) return 0;
            int nno = 0;
            if (!Int32.TryParse(nm.Value, out nno)) nno = 0;
            return nno;
        }

        /// <summary>
        /// When the form is loaded, a positive integer copyof attribute replaces the form's own
        /// number; for example, copyof="7" on form 12 gives 7. A value of "0", "-3" or text, or a
        /// form that is not loaded, gives 12.
        /// </summary>
        private int compute_xpsnumber(IMarkDirty m)
        {
            if (compute_mystate(m) == LoadState.Loaded)
            {
                var copyref = pull_content.Get(m).Attribute("copyof");
                int copyno = 0;
                if (copyref == null || !int.TryParse(copyref.Value, out copyno) || copyno <= 0) return Number; else return copyno;
            }
            return Number;
        }

        public int XpsNumber
        {
            get { return pull_xpsnumber.Get(); }
        }

        private void CheckXpsNumber()
        {
            this._Raise("XpsNumber");
        }
        #endregion
        #endregion
        #endregion

        #region Identity

        /// <summary>
        /// Combines step and number in a long. For example, form 12 at step copy 2 gives 14, and
        /// the original form 12 gives 12.
        /// </summary>
        public object Key
        {
            get
            {
                long key = stepdisplacement;
                key = key + this.Number;
                return key;
            }
        }

        /// <summary>
        /// Falls back to "Form " plus the number, for example "Form 12", when the content has no
        /// Name attribute.
        /// </summary>
        private string compute_name(IMarkDirty m)
        {
            XAttribute nm = this.pull_content.Get(m).Attribute("Name");
            if (nm == null) return "Form " + this.Number;
            return nm.Value;
        }

        /// <summary>
        /// The setter ignores its value; the name comes only from content or from the error.
        /// </summary>
        public string Name
        {
            get
            {
                if (error != null) return error.Message;
                return pull_name.Get();
            }
            set
            {
            }
        }

        private void CheckName()
        {
            this._Raise("Name");
        }

        public string SName { get { return Name; } }

        #endregion

        #region Formats
        /// <summary>
        /// Yields one entry per Page element, in order, holding the first Skip text or null. The
        /// list therefore stays index-aligned with pages, and its count equals Pages.
        /// </summary>
        private IEnumerable<string> compute_pageskipscripts(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Elements("Page").Select(
                p => p.Elements("Skip").Select(sk => sk.Value).FirstOrDefault()).ToList();
        }

        public List<string> PageSkipScripts { get { return pull_pageskipscripts.Get().ToList(); } }

        private void CheckPageSkipScripts()
        {
            this._Raise("PageSkipScripts");
        }

        /// <summary>
        /// Counts only direct Page children of the content.
        /// </summary>
        private int compute_pages(IMarkDirty m)
        {
            return pull_content.Get(m).Elements("Page").Count();
        }

        public int Pages
        {
            get
            {
                return pull_pages.Get();
            }
            set
            {
            }
        }

        private void CheckPages()
        {
            this._Raise("Pages");
        }

        private string compute_desiredtype(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Attributes("desiredType").Select(a => a.Value).FirstOrDefault();
        }

        public string DesiredType { get { return pull_desiredtype.Get(); } set { } }

        private void CheckDesiredType()
        {
            this._Raise("DesiredType");
        }

        private string compute_repairpath(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Attributes("repairPath").Select(a => a.Value).FirstOrDefault();
        }

        public string RepairPath
        {
            get
            {
                return pull_repairpath.Get();
            }
        }

        private void CheckRepairPath()
        {
            this._Raise("RepairPath");
        }

        /// <summary>
        /// Looks for a PrintTicket child in the print-schema namespace held in psf; returns null if
        /// there is none.
        /// </summary>
        private XElement compute_myticket(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Element(XName.Get("PrintTicket", psf));
        }

        public XElement MyTicket
        {
            get
            {
                return pull_myticket.Get();
            }
        }

        private void CheckMyTicket()
        {
            this._Raise("MyTicket");
        }

        private static readonly string psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
        private static readonly string xsi = "http://www.w3.org/2001/XMLSchema-instance";
        /// <summary>
        /// Returns {width, height}, with 816 and 1056 as the default. Both sizes must come from
        /// ScoredProperty elements named ...:MediaSizeWidth and ...:MediaSizeHeight whose Value has
        /// an xsi:type ending in ":integer". If either is missing or fails to parse, both are
        /// reset, since a successful first TryParse has already overwritten df[0]. The landscape
        /// swap applies only to parsed sizes.
        /// </summary>
        public static int[] sizetouse(XElement ptick)
        {
            var df = new int[2] { 816, 1056 };
            if (ptick == null) return df;
            var list = ptick.Descendants(XName.Get("ScoredProperty", psf)).ToList();
            if (!list.Any()) return df;
            var pwep = list.Attributes("name").Where(n => n.Value.EndsWith(":MediaSizeWidth")).Select(p => p.Parent).Elements(XName.Get("Value", psf)).Attributes(XName.Get("type", xsi)).Where(t => t.Value.EndsWith(":integer")).Select(p => p.Parent).FirstOrDefault();
            var pheg = list.Attributes("name").Where(n => n.Value.EndsWith(":MediaSizeHeight")).Select(p => p.Parent).Elements(XName.Get("Value", psf)).Attributes(XName.Get("type", xsi)).Where(t => t.Value.EndsWith(":integer")).Select(p => p.Parent).FirstOrDefault(); ;
            if (pwep == null || pheg == null || !Int32.TryParse(pwep.Value, out df[0]) || !Int32.TryParse(pheg.Value, out df[1]))
            {
                df[0] = 816;
                df[1] = 1056;
            }
            else
            {
                bool isl = ptick.Descendants(XName.Get("Feature", psf)).Attributes("name").Where(n =>
                    n.Value.EndsWith(":PageOrientation")).Select(p => p.Parent
                    ).Elements(XName.Get("Option", psf)).Attributes("name").Where(n =>
                    n.Value.EndsWith(":Landscape")).Any();
                if (isl)
                {
                    int temp = df[0]; df[0] = df[1]; df[1] = temp;
                }
            }
            // Values over 200000 in either dimension are scaled by topixel; for example, 215900 x
            // 279400 becomes 816 x 1056. Smaller values are returned unscaled.
            if (df[0] > 200000 || df[1] > 200000)
            {
                df[0] = topixel(df[0]);
                df[1] = topixel(df[1]);
            }
            return df;
        }

        /// <summary>
        /// Widens to long before multiplying by 96 so large inputs cannot overflow, then divides by
        /// 25400, truncating the remainder.
        /// </summary>
        private static int topixel(int big)
        {
            var wide = (long)big;
            wide *= 96;
            wide /= 25400;
            return Convert.ToInt32(wide);
        }

        #endregion

        #region Rights
        /// <summary>
        /// A form counts as a worksheet unless its workflow has a prepare element or any workflow
        /// child with canprepare="True". A form with no workflow element at all is therefore a
        /// worksheet.
        /// </summary>
        private bool compute_worksheet(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            var inwf = cc.Elements("workflow").ToList();
            if (inwf.Elements("prepare").Any()) return false;
            if (inwf.Elements().Attributes("canprepare").Any(v => v.Value == "True")) return false;
            return true;
        }

        public bool IsWorksheet { get { return pull_isworksheet.Get(); } }

        private void CheckIsWorksheet()
        {
            this._Raise("IsWorksheet");
        }

        /// <summary>
        /// Developers get fixed rights, "RW" on worksheets and "RWKPpS" otherwise. The current
        /// admin is looked up under "Administrator" instead of its shown name. For employees on
        /// non-worksheets, S is appended only to a non-empty result and p to any non-null one. For
        /// example, "" becomes "p", and "R" becomes "RSp".
        /// </summary>
        public string RightsTo(IMarkDirty m, RoleCh role)
        {
            if (role == null) return null;
            if (role.IsDeveloper)
            {
                if (pull_isworksheet.Get(m)) return "RW";
                return "RWKPpS";
            }
            string roleu = role.ShowName;
            if (role.IsCurrentAdmin) roleu = "Administrator";
            var d1 = RightsTo(m, roleu);
            if ((!pull_isworksheet.Get(m)) && (d1 != null) && (role.employee))
            {
                if (d1.Length > 0 && !d1.Contains('S')) d1 += "S";
                if (!d1.Contains('p')) d1 += "p";

            }
            return d1;
        }

        /// <summary>
        /// Builds letters in order: "WR" if the Role focus matches the role name, otherwise "R" if
        /// VRole matches. Being a preparer adds P, or gives "RP" when nothing was granted. K is
        /// added only for preparers who are also skippers. Worksheets keep only R and W; for
        /// example, "WRPK" becomes "WR".
        /// </summary>
        public string RightsTo(IMarkDirty m, string rolename)
        {
            var v = pull_content.Get(m);
            var c = string.Empty;
            // Test writewrite
            FocusSetting foset = new FocusSetting { Setting = "Role", Matches = new List<string> { rolename }, MatchUnspecified = false };
            TestFocusSetting.FocusWhere wr = new TestFocusSetting.FocusWhere(foset);
            if (wr.Predicate(v))
                c = "WR";
            else
            {
                foset = new FocusSetting { Setting = "VRole", Matches = new List<string> { rolename }, MatchUnspecified = false };
                wr = new TestFocusSetting.FocusWhere(foset);
                if (wr.Predicate(v))
                    c = "R";
            }

            if (pull_preparers.Get(m).Contains(rolename))
            {
                if (string.IsNullOrEmpty(c)) c = "RP";
                else
                    c += "P";
                if (pull_skippers.Get(m).Contains(rolename))
                    c += "K";
            }
            if (pull_isworksheet.Get(m))
            {
                c = new string(c.Where(a => a == 'R' || a == 'W').ToArray());
            }

            return c;
        }

        #endregion

        #region Microproject
        /// <summary>
        /// Takes the text of the first CompletionScript child, or null when there is none.
        /// </summary>
        private string compute_completionscript(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Elements("CompletionScript").Select(cs => cs.Value).FirstOrDefault();
        }

        public string CompletionScript
        {
            get
            {
                return pull_completionscript.Get();
            }
        }

        private void CheckCompletionScript()
        {
            this._Raise("CompletionScript");
        }


        /// <summary>
        /// When the repository's IgnoreMicroForm value equals this form's number, the script is
        /// null, which also makes IsMicro false for this form.
        /// </summary>
        private string compute_microscript(IMarkDirty m)
        {
            int ign = CT.Repository.InProcess.Pull<int>(m, "IgnoreMicroForm");
            if (ign == this.Number) return null;
            var cc = pull_content.Get(m);
            return cc.Elements("Microproject").Elements("Get").Select(g => g.Value).FirstOrDefault();
        }
        public string MicroScript
        {
            get
            {
                return pull_microscript.Get();
            }
        }

        private void CheckMicroScript()
        {
            this._Raise("MicroScript");
        }
        /// <summary>
        /// A form is micro only when its micro script is non-empty, so an empty Get element counts
        /// as not micro.
        /// </summary>
        private bool compute_ismicro(IMarkDirty m)
        {
            return !string.IsNullOrEmpty(pull_microscript.Get(m));
        }

        public bool IsMicro { get { return pull_ismicro.Get(); } }

        private void CheckIsMicro()
        {
            this._Raise("IsMicro");
        }

        #endregion

        #region Steps
        /// <summary>
        /// Takes the first non-empty choice value of the focus element whose setting is Type; null
        /// when none exists.
        /// </summary>
        private string compute_type(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Elements("focus").Where(a => a.AttributeVal("setting") == "Type").Elements("choice").Attributes("value").Where(a => !string.IsNullOrEmpty(a.Value)).Select(a => a.Value).FirstOrDefault();
        }

        public string Type
        {
            get
            {
                return pull_type.Get();
            }
        }

        private void CheckType()
        {
            this._Raise("Type");
        }

        /// <summary>
        /// An opinion's step attribute is split on commas and replaces the content's Task focus
        /// choices entirely; for example, "Intake,Review" gives two steps. Empty Task choice values
        /// are dropped.
        /// </summary>
        private IEnumerable<string> compute_definedatsteps(IMarkDirty m)
        {
            var opn = pullf_myopinion.Get(m);
            if (opn != null) // normally, we don't load the formopinion here
            {
                var q = opn.Attribute("step");
                if (q != null) return q.Value.Split(',');
            } // fall back, from the actual content
            var cc = pull_content.Get(m);
            return cc.Elements("focus").Where(a => a.AttributeVal("setting") == "Task").Elements("choice").Attributes("value").Where(a => !string.IsNullOrEmpty(a.Value)).Select(a => a.Value).ToList();
        }

        /// <summary>
        /// With zero or one step, only this form is returned. With three steps, the result is
        /// [this, Form(this,1), Form(this,2)]. The copies are new instances on every computation
        /// and share this form's number and content.
        /// </summary>
        private IEnumerable<Form> compute_atallsteps(IMarkDirty m)
        {
            var dd = pull_definedatsteps.Get(m).ToList();
            if (dd.Count <= 1) return new Form[1] { this };
            Form[] ss = new Form[dd.Count];
            ss[0] = this;
            for (int g = 1; g < dd.Count; g++) ss[g] = new Form(this, g);
            return ss;
        }

        /// <summary>
        /// This form's displacement indexes the defined steps. An out-of-range index, including
        /// displacement 0 when no steps exist, gives an empty string, which compute_stepnumber
        /// turns into -1.
        /// </summary>
        private string compute_step(IMarkDirty m)
        {
            var dd = pull_definedatsteps.Get(m).ToList();
            if (stepdisplacement >= dd.Count) return string.Empty;
            return dd[stepdisplacement];
        }

        public string Step
        {
            get { return pull_step.Get(); }
        }

        private void CheckStep()
        {
            this._Raise("Step");
        }

        /// <summary>
        /// Maps the step name to its number through the dictionary's defined steps. An empty step
        /// or an unknown name gives -1, and so does a null map, since n keeps its initial -1.
        /// </summary>
        private int compute_stepnumber(IMarkDirty m)
        {
            string stp = pull_step.Get(m);

            if (string.IsNullOrEmpty(stp)) return -1;

            var ths = indictionary.pull_definedsteps.Get(m);
            int n = -1;
            if (ths != null && !ths.TryGetValue(stp, out n)) n = -1;
            return n;
        }

        public int StepNumber { get { return pull_stepnumber.Get(); } }

        private void CheckStepNumber()
        {
            this._Raise("StepNumber");
        }

        /// <summary>
        /// An opinion's priority attribute overrides the content's. A missing or non-integer value
        /// gives 0.
        /// </summary>
        private int compute_prio(IMarkDirty m)
        {
            XAttribute priv = null;
            var opn = pullf_myopinion.Get(m);
            if (opn != null)
            {
                priv = opn.Attribute("priority");
            }

            if (priv == null) priv = pull_content.Get(m).Attribute("priority");
            if (priv == null) return 0;
            int pp = 0;
            if (!Int32.TryParse(priv.Value, out pp)) pp = 0;
            return pp;
        }

        public int Priority
        {
            get
            {
                return pull_prio.Get();
            }
        }

        private void CheckPriority()
        {
            this._Raise("Priority");
        }

        /// <summary>
        /// Uses the same override order as priority: opinion first, then content. The result is
        /// null when neither has webUsage, which makes compute_forguest return null.
        /// </summary>
        private string compute_webusage(IMarkDirty m)
        {
            XAttribute priv = null;
            var opn = pullf_myopinion.Get(m);
            if (opn != null)
            {
                priv = opn.Attribute("webUsage");
            } // normally, we don't load the formopinion here

            if (priv == null) priv = pull_content.Get(m).Attribute("webUsage");
            if (priv == null) return null;
            return priv.Value;

        }

        private void CheckWebUsage()
        {
            this._Raise("WebUsage");
        }

        private string WebUsage
        {
            get
            {
                return pull_webusage.Get();
            }
        }

        /// <summary>
        /// Only the exact text "True" enables the flag, so "true" or "1" read as false. An opinion
        /// attribute that is present wins even when it says false.
        /// </summary>
        private bool compute_allowTransientData(IMarkDirty m)
        {
            XAttribute priv = null;
            var opn = pullf_myopinion.Get(m);
            if (opn != null)
            {
                priv = opn.Attribute("allowTransientData");
            } // normally, we don't load the formopinion here
            if (priv == null) priv = pull_content.Get(m).Attribute("allowTransientData");
            if (priv == null) return false;
            return priv.Value == "True";
        }

        /// <summary>
        /// Follows the same rules as allowTransientData: the opinion attribute wins when present,
        /// and only the exact text "True" counts.
        /// </summary>
        private bool compute_allowAnonymousAccess(IMarkDirty m)
        {
            XAttribute priv = null;
            var opn = pullf_myopinion.Get(m);
            if (opn != null)
                priv = opn.Attribute("allowAnonymousAccess");
            if (priv == null) priv = pull_content.Get(m).Attribute("allowAnonymousAccess");
            if (priv == null) return false;
            return priv.Value == "True";
        }

        private void CheckAllowAnonymousAccess()
        {
            this._Raise("AllowAnonymousAccess");
        }

        public bool AllowAnonymousAcccess
        {
            get
            {
                return pull_allowAnonymousAccess.Get();
            }
        }

        private void CheckAllowTransientData()
        {
            this._Raise("AllowTransientData");
        }

        public bool AllowTransientData
        {
            get
            {
                return pull_allowTransientData.Get();
            }
        }
        /// <summary>
        /// Lists prepare roles that lack denyskip="True", so skippers are always a subset of
        /// preparers, which RightsTo relies on when adding K.
        /// </summary>
        private IEnumerable<string> compute_skippers(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Elements("workflow").Elements("prepare").Attributes("role").Where(r => !r.Parent.Attributes("denyskip").Any(d => d.Value == "True")).Select(a => a.Value).ToList();
        }

        public List<string> Skippers { get { return pull_skippers.Get().ToList(); } }

        private void CheckSkippers()
        {
            this._Raise("Skippers");
        }

        private IEnumerable<string> compute_preparers(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Elements("workflow").Elements("prepare").Attributes("role").Select(a => a.Value).ToList();
        }

        public List<string> Preparers { get { return pull_preparers.Get().ToList(); } }

        private void CheckPreparers()
        {
            this._Raise("Preparers");
        }

        /// <summary>
        /// Wraps one workflow guest element. Equality and hashing follow the wrapped element's
        /// identity, so two wrappers of the same element are equal, while equal-looking but
        /// distinct elements are not.
        /// </summary>
        public class GuestInfo
        {
            private XElement g;
            public override int GetHashCode()
            {
                if (g == null) return 0;
                return g.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                GuestInfo giobj = obj as GuestInfo;
                if (ReferenceEquals(this, obj)) return true;
                if (this == null || giobj == null) return false;
                return this.g == giobj.g;
            }

            public GuestInfo(XElement x)
            {
                g = x;
            }

            public string Path
            {
                get
                {
                    if (g == null) return null;
                    return g.AttributeVal("path");
                }
            }

            /// <summary>
            /// Starts from R and adds W, KP and S for the matching True attributes; denyskip then
            /// removes K. For example, canedit, canprepare and denyskip all True give "RWP".
            /// </summary>
            public string GIRights
            {
                get
                {
                    if (g == null) return null;
                    string d = "R";
                    if (g.AttributeVal("canedit") == "True") d += "W";
                    if (g.AttributeVal("canprepare") == "True") d += "KP";
                    if (g.AttributeVal("cansign") == "True") d += "S";
                    if (g.AttributeVal("denyskip") == "True") d = d.Replace("K", string.Empty);
                    return d;
                }
            }

            /// <summary>
            /// Resolves Path through the provider. An indeterminate handle, a null value or an
            /// exception gives null. A string value grants GIRights only on an exact,
            /// case-sensitive match with user. A list is checked entry by entry, each with its own
            /// handle derived from h; entries whose read is indeterminate are skipped, and the
            /// first matching entry wins.
            /// </summary>
            public string ComputeRights(IHandle h, string user, CTDataProviderBase b)
            {
                if (b == null) return null;
                if (string.IsNullOrEmpty(user)) return null;
                string p = this.Path;
                if (string.IsNullOrEmpty(p)) return null;
                object e = b.GetValueOf(h, p);
                if (h != null && ((IMarkDirty)h).Indeterminate) return null;
                if (e == null) return null;
                if (e is Exception) return null;
                if (e is string)
                {
                    if (string.Equals(user, e.ToString())) return this.GIRights; else return null;
                }
                CTDataProviderBase[] cs = b.ConvertToList(e);
                if (cs == null || !cs.Any()) return null;
                foreach (var c in cs)
                {
                    if (c == null) continue;
                    Handle h1 = new Handle(h);
                    string u = null;
                    // Entries of the ExpectedTranRef type are read through a longer reference path
                    // than other entries.
                    if (ExpectedTranRef.Is(c.MyType))
                        u = Policy.Cast.ToString(c.GetValueOf(h1, CTDatRef.Join("CT2263", "FA5982", "CT9485")));
                    else
                        u = Policy.Cast.ToString(c.GetValueOf(h1, CTDatRef.Join("FA5982", "CT9485")));
                    if (h1.Indeterminate) continue;
                    if (u == user) return GIRights;

                }
                return null;
            }
            public static CTTranRef ExpectedTranRef = new CTTranRef("62.CT");
        }

        /// <summary>
        /// Guests without a path attribute are dropped here, so ComputeRights always sees a
        /// non-empty Path for listed guests.
        /// </summary>
        private IEnumerable<GuestInfo> compute_guests(IMarkDirty m)
        {
            var cc = pull_content.Get(m);
            return cc.Elements("workflow").Elements("guest").Select(g => new GuestInfo(g)).Where(gu => !string.IsNullOrEmpty(gu.Path)).ToList();
        }

        /// <summary>
        /// Gives a script only when webUsage is "Allow" or "WebOnly". Non-micro forms get the fixed
        /// "Return(this)" text, and micro forms get their micro script.
        /// </summary>
        private string compute_forguest(IMarkDirty m)
        {
            string wu = pull_webusage.Get(m);
            if (wu != "Allow" && wu != "WebOnly") return null;
            if (!pull_ismicro.Get(m)) return "Return(this)";
            return pull_microscript.Get(m);
        }
        #endregion

        #region ISymbol
        /// <summary>
        /// Yields, for example, "F12-Intake" for form 12 named Intake; an error form shows its
        /// exception message as the name.
        /// </summary>
        public override string ToString()
        {
            using (new MTWaits())
            {
                return "F" + Number + "-" + Name;
            }
        }
        /// <summary>
        /// The ISymbol members from here on return fixed answers describing a read-only, form-typed
        /// symbol, except Identifier, which is the form number, and Property.
        /// </summary>
        public bool CanEdit
        {
            get
            {
                return false;
            }
        }

        public int CharLimit
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Only StepNumber and Pages are served, each read through its pull with m. Any other key
        /// returns null.
        /// </summary>
        public object Property(IMarkDirty m, string key)
        {
            switch (key)
            {
                case "StepNumber":
                    return pull_stepnumber.Get(m);
                case "Pages":
                    return pull_pages.Get(m);
            }

            return null;
        }

        public object DefaultValue
        {
            get
            {
                return string.Empty;
            }
        }

        public char EntryType
        {
            get
            {
                return 'F';
            }
        }

        public string Extension
        {
            get
            {
                return string.Empty;
            }
        }

        public int FractionLimit
        {
            get
            {
                return 0;
            }
        }

        public object[] GetResultPaths(object resolver)
        {
            return new object[0];
        }

        public int Identifier
        {
            get
            {
                return this.Number;
            }
        }

        public bool IsContextFree
        {
            get
            {
                return false;
            }
        }

        public ITran Owner
        {
            get
            {
                return null;
            }
        }
        public bool isdate
        {
            get
            {
                return false;
            }
        }

        public bool isform
        {
            get
            {
                return true;
            }
        }

        public bool islist
        {
            get
            {
                return false;
            }
        }

        public bool isnumeric
        {
            get
            {
                return false;
            }
        }

        public bool isstring
        {
            get
            {
                return false;
            }
        }

        public bool isxml
        {
            get
            {
                return false;
            }
        }

        #endregion

        #region Form Title "use in ... covered {item} pages"
        /// <summary>
        /// Replaces each {expr} with the provider's value for expr. For example, "Use in {A} cases"
        /// splits into "Use in " and "A} cases", then joins as "Use in " + value + " cases". A null
        /// value adds nothing. A piece without a closing brace gets its "{" back. The early return
        /// ensures at least two pieces, so Aggregate always has input.
        /// </summary>
        public static string EvaluateFormTitle(IMarkDirty m, string nm, CTDataProviderBase b)
        {
            Handle H;
            if (b == null || nm == null || !nm.Contains("{")) return nm;
            var pieces = nm.Split("{".ToCharArray());
            H = MarkDirty.GetHandle(m);
            string snm = pieces[0] + pieces.Skip(1).Select(item =>
            {
                int mc = item.IndexOf('}');
                if (mc < 0) return "{" + item;
                string expr = item.Substring(0, mc);
                return b.GetValueOf(H, expr) + item.Substring(mc + 1);
            }).Aggregate((accum, pc) => accum + pc);
            return snm;
        }
        #endregion
    }
}

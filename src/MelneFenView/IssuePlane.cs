/*
 * Presents one issue definition element to a view as a set of computed values plus one editable
 * wrapper per attribute. Setting MyElement stores the element and hooks its Changed event, so any
 * edit marks pull_content dirty. The compute_ methods, wired up in Pulls, read each other through
 * Get(m). Content feeds blockaccess, ispreset, the property list, the validation text and the XML
 * text, and blockaccess also feeds the property list. IssueProperty wraps one attribute binding,
 * reading and writing through the binder and telling the element's Issue annotation which binding
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using CT;
using Policy;
using BriveRex;

namespace MelneFenView
{
    public class IssuePlane : PropertyNotifier
    {
        internal PullField<XElement> pullf_myelement = new PullField<XElement>();
        public PullProperty<XElement> pull_content = new PullProperty<XElement>();
        private PullCollection<IssueProperty> pull_allproperties = new PullCollection<IssueProperty>();
        public PullProperty<bool> pull_blockaccess = new PullProperty<bool>();
        public PullProperty<bool> pull_ispreset = new PullProperty<bool>();
        private PullProperty<String> pull_errorsandwarnings = new PullProperty<String>();
        private PullProperty<string> pull_xmlview = new PullProperty<string>();

        public IssuePlane()
        {
            // Assigns the generate and notify delegates to every pull field; it stays first so
            // they are in place before any property is read.
            Pulls();
        } //leave this at top

        private void CheckMyElement() { _Raise("MyElement"); }
        public XElement MyElement
        {
            get { return pullf_myelement.Get(); }
            set
            {
                // Look reads the stored element without an IMarkDirty. The Changed handler moves
                // from the old element to the new one, so edits to a replaced element no longer
                // dirty the content. The equality check keeps a repeated set of the same element
                // from subscribing twice.
                var was = pullf_myelement.Look;
                if (was == value) return;
                if (was != null) was.Changed -= DingMe;
                if (value != null) value.Changed += DingMe;
                pullf_myelement.Set(value);
            }
        }

        /// <summary>
        /// Returns null when an element is flagged as marked and is already detached from its
        /// parent, so every dependent value behaves as if no issue were open.
        /// </summary>
        private XElement compute_content(IMarkDirty m)
        {
            var x = pullf_myelement.Get(m);
            if (x == null) return null;

            //the issue there has been deleted but the plane is still open (not updated yet)
            if (Issue._marked.Get(x) == "True" && x.Parent==null)
                return null;
            return x;
        }

        /// <summary>
        /// XObject.Changed bubbles up from descendants, so an edit anywhere inside the element
        /// dirties content, the root of every other computed value here.
        /// </summary>
        private void DingMe(object sender, XObjectChangeEventArgs e)
        {
            pull_content.SetDirty();
        }

        //-----------------------------------------

        public IList<IssueProperty> AllProperties { get { return pull_allproperties.collection; } }
        private void CheckAllProperties() { _Raise("AllProperties"); }

        /// <summary>
        /// True means editing is locked. No content or a marked issue is locked, and an empty
        /// editor attribute leaves the issue open. Otherwise the login must appear in the
        /// comma-separated editor list, with the author counted as an editor. Example: editors
        /// "restricted" with author "u1" gives the list [u1], so login "u2" is locked. An empty
        /// login is locked whenever editors is set.
        /// </summary>
        private bool compute_blockaccess(IMarkDirty m)
        {
            var x = pull_content.Get(m);
            if (x == null) return true;

            var mk = Issue._marked.Get(x);
            if (mk=="True") return true;

            var editors = Issue._editor.Get(x);
            if (String.IsNullOrEmpty(editors)) return false;

            var login = Repository.InProcess.Pull<string>(m, "LoginName");
            if (String.IsNullOrEmpty(login)) return true;

            var author = Issue._author.Get(x);
            var list = editors.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!String.IsNullOrEmpty(author) && !list.Contains(author)) list.Insert(0, author);
            // List.Remove drops only the first "restricted" entry; the author was inserted at the
            // front only if not already listed.
            list.Remove("restricted");
            if (!list.Contains(login)) return true;
            return false;
        }

        /// <summary>
        /// A system preset is one whose sys, shared and dh attributes are all the text "True";
        /// IssueProperty.ToolInfo repeats the same test.
        /// </summary>
        private bool compute_ispreset(IMarkDirty m)
        {
            var x = pull_content.Get(m);
            if (x == null) return false;

            if (x.Attributes("sys").Any(t => t.Value == "True")
             && x.Attributes("shared").Any(t => t.Value == "True")
             && x.Attributes("dh").Any(t => t.Value == "True")) return true;
            return false;
        }

        /// <summary>
        /// Null when there is no content. Bindings flagged hide_edit are skipped and the rest are
        /// ordered by attribute name. Each wrapper captures the element and the lock flag when it
        /// is created.
        /// </summary>
        private IEnumerable<IssueProperty> compute_allproperties(IMarkDirty m)
        {
            var issuexml = pull_content.Get(m);
            if (issuexml == null) return null;

            var bs = pull_blockaccess.Get(m);

            var b = Issue.GetAllXmlBindings();
            return b.Where(t => !t.hide_edit).Select(c => new IssueProperty(c, issuexml, bs)).OrderBy(c => c.propertyname).ToList();
        }
        
        //-------------------------------------

        private String compute_errorsandwarnings(IMarkDirty m)
        {
            var issuexml = pull_content.Get(m);
            if (issuexml == null) return "No XML!";

            // Returns the first problem found, or null when the settings agree. errorcount counts
            // the kinds of test on 'about': match (even when empty), min and max together as one,
            // and required. Example: required "True" plus maxval "5" gives 2, which returns the
            // 'too many ways' message.
            int errorcount = 0;
            // Set only when a min or max value is present; the aspercentage check below reads it.
            bool hasothererrors = false;
            var match = Issue._match.Get(issuexml);
            if (match != null) errorcount++;

            var minval = Issue._minval.Get(issuexml);
            var maxval = Issue._maxval.Get(issuexml);
            if (!String.IsNullOrEmpty(minval) || !String.IsNullOrEmpty(maxval))
            {
                hasothererrors = true;
                errorcount++;
            }
            var req = Issue._required.Get(issuexml) == "True";
            if (req) errorcount++;
            if (errorcount > 1) return "The 'about' value is being tested in too many ways. Use either a 'required' setting, a 'match' setting, or min/max settings, but not more than one type of test at a time.";
            
            var custom = Issue._custom.Get(issuexml);
            // A custom test must stand alone, so with errorcount at 1, any one of match, min/max
            // or required set beside it is reported.
            if (errorcount==1 && !String.IsNullOrEmpty(custom)) return "A custom test replaces all other test parameters (match,required,min,max). Remove any properties that are not needed.";

            var ap = Issue._aspercentage.Get(issuexml);
            // aspercentage passes only when 'about' contains "diff:" and a min or max is also set.
            if (ap=="True")
            {
                var aa = Issue._about.Get(issuexml);
                if (!aa.Contains("diff:")) return "The 'aspercentage' setting is meant to be used with an 'about' that tests differences between live and image data. It does not apply here.";
                if (!hasothererrors) return "The 'aspercentage' setting must be used with a min and/or max setting to be meaningful";
            }

            var force = Issue._forced.Get(issuexml);
            if (!String.IsNullOrEmpty(force)) return "The 'forced' setting is obsolete and should be removed. You may need to redesign or delete this issue definition.";

            var daysgrace = Issue._daysgrace.Get(issuexml);
            var calendar = Issue._calendar.Get(issuexml);
            // daysgrace must parse as an integer of at least 1. When it does, a calendar that is
            // set must contain n, f or b: "xb" passes, "x" fails. A calendar with no daysgrace is
            // rejected.
            if (!String.IsNullOrEmpty(daysgrace))
            {
                int i = 0;
                if (!int.TryParse(daysgrace, out i) || i < 1) return "'daysgrace' should be a positive integer (1,2,etc.)";
                if (!String.IsNullOrEmpty(calendar) && calendar.IndexOfAny(new char[] { 'n', 'f', 'b' }) < 0) return "'calendar' should contain 'n','f', or 'b'.";
            }
            else if (!String.IsNullOrEmpty(calendar)) return "'calendar' is meaningless without a valid value for 'daysgrace'.";

            // A match attribute that exists but is blank was already counted as a test above; it
            // is reported here so it is not read as no test at all.
            if (match != null && String.IsNullOrWhiteSpace(match)) return "The match value of blank or white space is significant. Remove the 'match' attribute if you wish to disable this test.";

            return null;
        }

        public String ErrorsAndWarnings
        {
            get { return pull_errorsandwarnings.Get(); }
        }
        private void CheckErrorsAndWarnings() { _Raise("ErrorsAndWarnings"); }
        //-------------------------------------


        //----------
        public string XmlView
        {
            get { return pull_xmlview.Get(); }
        }
        private void CheckXmlView() { _Raise("XmlView"); }

        /// <summary>
        /// Null when there is no content. Otherwise the element is written as indented text with
        /// each attribute on its own line, CRLF line breaks, no XML declaration, and duplicate
        /// namespace declarations left out by the reader.
        /// </summary>
        private string compute_xmlview(IMarkDirty m)
        {
            var x = pull_content.Get(m);
            if (x == null) return null;

            var sb = new StringBuilder();
            var settings = new XmlWriterSettings() { Indent = true, IndentChars = "  ", NewLineChars = "\r\n", NewLineOnAttributes = true, OmitXmlDeclaration = true,};

            using (var w = System.Xml.XmlWriter.Create(sb, settings))
            {
                using (var r = x.CreateReader(ReaderOptions.OmitDuplicateNamespaces))
                {
                    w.WriteNode(r, true);
                }
                w.Flush();
            }

            return sb.ToString();
        }

        //--------------------------------------
        private void Pulls() //leave this at bottom
        {
            // MyElement's field gets no generate delegate because it is set directly. Content,
            // blockaccess and ispreset notify with DoNothing, while the other fields raise their
            // property names.
            pullf_myelement.MainThreadNotify = CheckMyElement;

            pull_allproperties.generate = compute_allproperties;
            pull_allproperties.MainThreadNotify = CheckAllProperties;
            pull_blockaccess.generate = compute_blockaccess;
            pull_blockaccess.MainThreadNotify = MarkDirty.DoNothing;
            pull_content.generate = compute_content;
            pull_content.MainThreadNotify = MarkDirty.DoNothing;
            pull_errorsandwarnings.generate = compute_errorsandwarnings;
            pull_errorsandwarnings.MainThreadNotify = CheckErrorsAndWarnings;
            pull_ispreset.generate = compute_ispreset;
            pull_ispreset.MainThreadNotify = MarkDirty.DoNothing;
            pull_xmlview.generate = compute_xmlview;
            pull_xmlview.MainThreadNotify = CheckXmlView;
        }
    } //class

    /// <summary>
    /// Edits one attribute of the issue element; the binder, the element and the lock flag are
    /// fixed at construction.
    /// </summary>
    public class IssueProperty : PropertyNotifier
    {
        private XmlBinderBase b;
        private XElement x;
        private bool blockedit;

        public IssueProperty(XmlBinderBase bi, XElement xi, bool denyedit)
        {
            b = bi;
            x = xi;
            blockedit = denyedit;
        }

        public String propertyname { get { return b.AttributeName.ToString(); } }
        public String propertyvalue
        {
            get{ return b.Get(x);}
            set
            {
                // When Set reports no change, nothing is raised. Otherwise every property of this
                // wrapper is refreshed, and the Issue annotated on the element, if any, is told
                // which binding changed.
                var result = b.Set(x, value);
                if (!result) return;
                raiseall();
                var ii = x.Annotation<Issue>();
                if (ii == null) return;
                ii.Invalidate(b);
            }
        }

        public bool propertybool
        {
            get { return Policy.Cast.GetBoolean(propertyvalue); }
            // Writing false sets null rather than "False".
            set { propertyvalue = (value ? "True" : null); }
        }
        public String explanation {get{ return b.explanation;}}
        public bool BigAlpha { get { return b.big_alpha; } }
        /// <summary>
        /// A developer is not held back by the binder's no_edit flag.
        /// </summary>
        public bool NoEdit { get { return b.no_edit && !Tip.IsDeveloper(); } }
        public bool Bool { get { return b is XmlBinderBool; } }
        public bool NotNull { get { return propertyvalue != null; } }
        public bool IsWhite
        {
            // A missing value is replaced with "x", so IsWhite is true only for a value that
            // exists and is empty or blank.
            get { return String.IsNullOrWhiteSpace(propertyvalue??"x"); }
        }
        /// <summary>
        /// Combines the login lock with the binder's own per-element check.
        /// </summary>
        public bool FixedDef { get { return blockedit || b.NoEditHere(x); } }

        public string ToolInfo
        {
            get
            {
                // Checks run in priority order and only the first matching note is returned. The
                // final no_edit case is reached only by a developer, since NoEdit has already
                // returned for everyone else.
                if (NoEdit) return "This property is not normally changed after the issue has been created, or is determined by the system.";
                if (blockedit) return "Current Login is not permitted to change any aspect of this issue.";
                if (b.NoEditHere(x)) return "Inherited value. Modifications must be made in the GROUP issue properties.";
                if (x.Attributes("sys").Any(t => t.Value == "True") && x.Attributes("shared").Any(t => t.Value == "True") && x.Attributes("dh").Any(t => t.Value == "True"))
                    return "NOTE: Any changes you make to this system preset issue may be overwritten the next time presets are refreshed.";
                if (b.no_edit) return "As a developer, you are allowed access to this field which would normally be read-only. Use caution when making modifications.";

                return null;
            }
        }


    }

}

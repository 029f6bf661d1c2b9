using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CT;

namespace BriveRex
{
	/// <summary>
	/// An issue (a todo or a data test) of a folder: an &lt;issue&gt; element whose attributes are read
	/// and written through the static binders below; sub issues are nested &lt;issue&gt; elements.
	/// An issue tests the value at its about path (required, match or min/max) or waits to be
	/// marked satisfied; while unsatisfied it troubles the forms it names (forms="f/p/ord,...",
	/// or the form of an about such as forms:12/1/x).
	/// </summary>
	public class Issue : IXmlFieldHolder
	{
		public static readonly XmlBinderUUID _uuid = new XmlBinderUUID("uuid") { no_edit = true };
		public static readonly XmlBinder _about = new XmlBinder("about");
		public static readonly XmlBinder _comment = new XmlBinder("comment") { big_alpha = true };
		public static readonly XmlBinder _description = new XmlBinder("description");
		public static readonly XmlBinder _serial = new XmlBinder("serial");
		public static readonly XmlBinder _forms = new XmlBinder("forms");
		public static readonly XmlBinder _author = new XmlBinder("author");
		public static readonly XmlBinder _editor = new XmlBinder("editor");
		public static readonly XmlBinder _notify = new XmlBinder("notify");
		public static readonly XmlBinder _match = new XmlBinder("match");
		public static readonly XmlBinder _minval = new XmlBinder("minval");
		public static readonly XmlBinder _maxval = new XmlBinder("maxval");
		public static readonly XmlBinder _custom = new XmlBinder("custom");
		public static readonly XmlBinder _condition = new XmlBinder("condition");
		public static readonly XmlBinder _aspercentage = new XmlBinder("aspercentage");
		public static readonly XmlBinder _forced = new XmlBinder("forced");
		public static readonly XmlBinder _daysgrace = new XmlBinder("daysgrace");
		public static readonly XmlBinder _calendar = new XmlBinder("calendar");
		public static readonly XmlBinder _marked = new XmlBinder("marked") { hide_edit = true };
		public static readonly XmlBinder _waiver = new XmlBinder("waiver");
		public static readonly XmlBinder _doctype = new XmlBinder("doctype");
		public static readonly XmlBinder _doc = new XmlBinder("doc");
		public static readonly XmlBinder _by = new XmlBinder("by");
		public static readonly XmlBinderBool _required = new XmlBinderBool("required");
		public static readonly XmlBinderBool _satisfied = new XmlBinderBool("satisfied");
		public static readonly XmlBinderBool _archived = new XmlBinderBool("archived") { no_edit = true };
		public static readonly XmlBinderBool _noprint = new XmlBinderBool("noprint");
		public static readonly XmlBinderBool _noprep = new XmlBinderBool("noprep");
		public static readonly XmlBinderBool _allforms = new XmlBinderBool("allforms");
		public static readonly XmlBinderBool _viable = new XmlBinderBool("viable");
		public static readonly XmlBinderBool _activated = new XmlBinderBool("activated");
		public static readonly XmlBinderBool _needsattach = new XmlBinderBool("needsattach");
		public static readonly XmlBinderBool _sticky = new XmlBinderBool("sticky");
		public static readonly XmlBinderInt _printstep = new XmlBinderInt("printstep");
		public static readonly XmlBinderDate _noticed = new XmlBinderDate("noticed");
		public static readonly XmlBinderDate _expected = new XmlBinderDate("expected");

		/// <summary>Every binder of an issue's attributes, for editors and reports.</summary>
		public static List<XmlBinderBase> GetAllXmlBindings()
		{
			return typeof(Issue).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => typeof(XmlBinderBase).IsAssignableFrom(f.FieldType))
				.Select(f => (XmlBinderBase)f.GetValue(null)).ToList();
		}

		public static Action<Issue> OnIssueAttach = i => { };
		public static Action<Issue> OnIssueGoto = i => { };
		/// <summary>Asks the user a yes/no question; without a host to ask, the default answer.</summary>
		public static Func<string, bool, bool> PromptUser = (question, dflt) => dflt;

		public class todoinfo
		{
			public string type;
			public Guid? doc;
			public string by;
			public int? form;
			public int? page;
			public string ord;
		}

		readonly IssuesManager manager;
		XElement wrapped;
		readonly List<IMarkDirty> pulls = new List<IMarkDirty>();
		public CTDataProviderBase DBForced;

		public XPullField pull_about, pull_xbasecomment, pull_description, pull_serial, pull_author, pull_editor, pull_raw_notify, pull_match, pull_custom, pull_condition, pull_marked;
		public XPullFieldBool pull_required, pull_archived, pull_allforms, pull_folderviable, pull_activated, pull_needsattach, pull_issticky, pull_noprint;
		public XPullFieldUUID pull_uuid;
		public XPullFieldInt pull_printstep;
		public XPullFieldDate pull_noticed, pull_expected;
		public PullProperty<bool> pull_markedtorelease = new PullProperty<bool>();
		public PullProperty<bool> pull_issub = new PullProperty<bool>();
		public PullProperty<bool> pull_groupdef = new PullProperty<bool>();
		public PullProperty<bool> pull_testsabout = new PullProperty<bool>();
		/// <summary>Set while the issue has a due date still ahead (null without one).</summary>
		public PullProperty<bool?> pull_delayed = new PullProperty<bool?>();
		public PullProperty<bool> pull_needsmyattention = new PullProperty<bool>();
		public PullProperty<bool> pull_propertieseditable = new PullProperty<bool>();
		public PullProperty<bool?> pull_satisfied = new PullProperty<bool?>();
		public PullProperty<TroubleCode> pull_trouble = new PullProperty<TroubleCode>();
		public PullProperty<FormPageOrd> pull_aboutasfpo = new PullProperty<FormPageOrd>();
		public PullListProperty<FormPageOrd> pull_fpos = new PullListProperty<FormPageOrd>();
		public PullListProperty<Issue> pull_subs = new PullListProperty<Issue>();
		public PullProperty<string> pull_fullcomment = new PullProperty<string>();
		public PullProperty<string> pull_notify = new PullProperty<string>();
		public PullProperty<string> pull_archivekey = new PullProperty<string>();
		public PullProperty<string> pull_hexserial = new PullProperty<string>();
		public PullProperty<string> pull_user = new PullProperty<string>();
		public PullListProperty<string> pull_commonchoices = new PullListProperty<string>();
		public PullProperty<Guid> pull_groupid = new PullProperty<Guid>();
		public PullProperty<DateTime?> pull_due = new PullProperty<DateTime?>();
		public PullProperty<todoinfo> pull_docbased = new PullProperty<todoinfo>();
		public PullProperty<ISymbol> pull_symbol = new PullProperty<ISymbol>();
		public PullProperty<CTDataProviderBase> pull_datacontext = new PullProperty<CTDataProviderBase>();
		/// <summary>Dismissed: satisfied, released or waived, so it no longer holds a form back.</summary>
		public PullProperty<bool> pull_dismissed = new PullProperty<bool>();
		/// <summary>About a difference between the data and a form's image (about "diff:...").</summary>
		public PullProperty<bool> pull_isdifference = new PullProperty<bool>();
		public PullProperty<bool> pull_allowprep = new PullProperty<bool>();

		public Issue(IssuesManager m)
		{
			manager = m;
			Pulls();
			Wrapped = new XElement("issue", new XAttribute("uuid", Guid.NewGuid().ToString("N")), new XAttribute("noticed", DateTime.Now.ToString("s")));
		}

		public Issue(IssuesManager m, XElement x)
		{
			manager = m;
			Pulls();
			Wrapped = x;
		}

		void Pulls()
		{
			pull_about = Field(new XPullField(_about), _about);
			pull_xbasecomment = Field(new XPullField(_comment), _comment);
			pull_description = Field(new XPullField(_description), _description);
			pull_serial = Field(new XPullField(_serial), _serial);
			pull_author = Field(new XPullField(_author), _author);
			pull_editor = Field(new XPullField(_editor), _editor);
			pull_raw_notify = Field(new XPullField(_notify), _notify);
			pull_match = Field(new XPullField(_match), _match);
			pull_custom = Field(new XPullField(_custom), _custom);
			pull_condition = Field(new XPullField(_condition), _condition);
			pull_marked = Field(new XPullField(_marked), _marked);
			pull_required = BoolField(_required);
			pull_archived = BoolField(_archived);
			pull_allforms = BoolField(_allforms);
			pull_folderviable = BoolField(_viable);
			pull_activated = BoolField(_activated);
			pull_needsattach = BoolField(_needsattach);
			pull_issticky = BoolField(_sticky);
			pull_noprint = BoolField(_noprint);
			pull_uuid = new XPullFieldUUID(_uuid) { generate = m => _uuid.Get(m, this) };
			pull_printstep = new XPullFieldInt(_printstep) { generate = m => _printstep.Get(m, this) };
			pull_noticed = new XPullFieldDate(_noticed) { generate = m => _noticed.Get(m, this) };
			pull_expected = new XPullFieldDate(_expected) { generate = m => _expected.Get(m, this) };
			pulls.AddRange(new IMarkDirty[] { pull_uuid, pull_printstep, pull_noticed, pull_expected });

			Computed(pull_markedtorelease, m => pull_marked.Get(m) == "True");
			Computed(pull_issub, m => Wraps(m)?.Parent?.Name == "issue");
			Computed(pull_groupdef, m => (pull_about.Get(m) ?? string.Empty).StartsWith("issues:"));
			Computed(pull_testsabout, m => pull_required.Get(m) || pull_match.Get(m) != null || _minval.Get(m, this) != null || _maxval.Get(m, this) != null);
			Computed(pull_satisfied, compute_satisfied);
			Computed(pull_trouble, compute_trouble);
			Computed(pull_dismissed, m => { var t = pull_trouble.Get(m); return t == TroubleCode.None || t == TroubleCode.Waived; });
			Computed(pull_isdifference, m => (pull_about.Get(m) ?? string.Empty).StartsWith("diff:"));
			Computed(pull_allowprep, m => !_noprep.Get(m, this));
			Computed(pull_needsmyattention, m => pull_satisfied.Get(m) != true && !pull_archived.Get(m) && !pull_markedtorelease.Get(m));
			Computed(pull_aboutasfpo, m => AboutFPO(pull_about.Get(m)));
			Computed(pull_fpos, compute_fpos);
			Computed(pull_subs, m => Wraps(m)?.Elements("issue").Select(x => manager.GetOrCreateIssue(x)).ToList());
			Computed(pull_fullcomment, m => string.Join(" ", new[] { pull_xbasecomment.Get(m), _waiver.Get(m, this) }.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()));
			Computed(pull_notify, m => pull_needsmyattention.Get(m) ? pull_raw_notify.Get(m) : null);
			Computed(pull_archivekey, m => _doc.Get(m, this) ?? pull_uuid.Get(m).ToString("N"));
			Computed(pull_hexserial, m => pull_serial.Get(m) ?? string.Empty);
			Computed(pull_user, m => Repository.InProcess.Pull<string>(m, "LoginName"));
			Computed(pull_commonchoices, m => new[] { pull_author.Get(m), pull_user.Get(m) }.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList());
			Computed(pull_propertieseditable, compute_editable);
			Computed(pull_groupid, m => Wraps(m)?.Parent?.Name == "issue" ? _uuid.Get(m, ParentHolder(m)) : pull_uuid.Get(m));
			Computed(pull_due, m =>
			{
				var n = pull_noticed.Get(m);
				int g;
				if (n == null || !int.TryParse(_daysgrace.Get(m, this), out g)) return null;
				return n.Value.AddDays(g);
			});
			Computed(pull_delayed, m => { var d = pull_due.Get(m); return d == null ? (bool?)null : d.Value > DateTime.Now; });
			Computed(pull_docbased, compute_docbased);
			Computed(pull_symbol, m => pull_datacontext.Get(m)?.SymbolFor(MarkDirty.GetHandle(m), pull_about.Get(m)));
			Computed(pull_datacontext, compute_datacontext);
			ComputeSharedPulls();
		}

		XPullField Field(XPullField f, XmlBinder b)
		{
			f.generate = m => b.Get(m, this);
			pulls.Add(f);
			return f;
		}
		XPullFieldBool BoolField(XmlBinderBool b)
		{
			var f = new XPullFieldBool(b) { generate = m => b.Get(m, this) };
			pulls.Add(f);
			return f;
		}
		void Computed<T>(PullProperty<T> p, Func<IMarkDirty, T> gen)
		{
			p.generate = gen;
			pulls.Add(p);
		}
		void Computed<T>(PullListProperty<T> p, Func<IMarkDirty, IEnumerable<T>> gen)
		{
			p.generate = gen;
			pulls.Add(p);
		}

		public XElement Wraps(IMarkDirty m) { return wrapped; }
		public IXmlFieldHolder ParentHolder(IMarkDirty m)
		{
			var p = wrapped?.Parent;
			if (p == null || p.Name != "issue") return null;
			return manager?.GetOrCreateIssue(p) ?? new Issue(manager, p);
		}

		public XElement Wrapped
		{
			get { return wrapped; }
			private set
			{
				if (wrapped != null) wrapped.Changed -= Changed;
				wrapped = value;
				pullf_wrapped.Set(value);
				if (value == null) return;
				if (value.Annotation<Issue>() == null) value.AddAnnotation(this);
				value.Changed += Changed;
				DirtyAll();
			}
		}
		void Changed(object sender, XObjectChangeEventArgs e) { DirtyAll(); }
		void DirtyAll() { foreach (var p in pulls) p.SetDirty(); PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(null)); }

		/// <summary>An issue shared from outside the folder (a scope or a preset): a copy of it, marked shared.</summary>
		public XElement Shared
		{
			get { return wrapped?.Attribute("shared")?.Value == "True" ? wrapped : null; }
			set
			{
				if (value == null) { Wrapped = null; return; }
				var x = new XElement(value);
				x.SetAttributeValue("shared", "True");
				Wrapped = x;
			}
		}

		/// <summary>Takes over the attributes and sub issues of the given issue xml, keeping this element.</summary>
		public void SetNormalizedXml(string xml)
		{
			var x = XElement.Parse(xml);
			if (x.Attribute("uuid") == null) x.SetAttributeValue("uuid", UUID.ToString("N"));
			if (wrapped.Attribute("shared") != null) x.SetAttributeValue("shared", wrapped.Attribute("shared").Value);
			lock (wrapped)
			{
				wrapped.ReplaceAttributes(x.Attributes());
				wrapped.ReplaceNodes(x.Nodes());
			}
		}

		/// <summary>Adds the issue's element under the issues root.</summary>
		public static void AddIssueToTree(XElement top, Issue n)
		{
			if (top == null || n?.Wrapped == null || n.Wrapped.Parent == top) return;
			lock (top) top.Add(n.Wrapped);
			n.Wrapped = top.Elements("issue").Last();
		}

		public Guid UUID { get { return pull_uuid.Get(); } }
		public bool IsUseless
		{
			get { return wrapped == null || UUID == Guid.Empty || (string.IsNullOrEmpty(About) && string.IsNullOrEmpty(BaseComment) && !wrapped.Elements("issue").Any()); }
		}
		public string About { get { return pull_about.Get(); } set { pull_about.Set(this, value); } }
		public string AboutSync { get { return About ?? string.Empty; } }
		public FormPageOrd AboutAsFPOSync { get { return pull_aboutasfpo.Get(); } }
		public FormPageOrd AboutAsFPO { get { return AboutAsFPOSync; } }
		public CTDataProviderBase Context { get { return pull_datacontext.Get(); } }
		/// <summary>The issue this one is nested in (null for a top issue).</summary>
		public Issue GroupParent { get { return ParentHolder(null) as Issue; } }
		public bool GroupDef { get { return pull_groupdef.Get(); } }
		/// <summary>An issue with no verdict counts as satisfied.</summary>
		public bool Satisfied { get { return pull_satisfied.Get() ?? true; } }
		public List<FormPageOrd> FPOsSync { get { return pull_fpos.Get().ToList(); } }
		public FormPageOrd MainFPO { get { return FPOsSync.FirstOrDefault(); } }
		public string BaseComment { get { return pull_xbasecomment.Get(); } set { pull_xbasecomment.Set(this, value); } }
		public string serial { get { return pull_serial.Get(); } set { pull_serial.Set(this, value); } }
		public string Author { get { return pull_author.Get(); } set { pull_author.Set(this, value); } }
		public string Editor { get { return pull_editor.Get(); } set { pull_editor.Set(this, value); } }
		public string Notify { get { return pull_raw_notify.Get(); } set { pull_raw_notify.Set(this, value); } }
		public string Match { get { return pull_match.Get(); } set { pull_match.Set(this, value); } }
		public string MatchValue { get { return Match; } }
		public bool Required { get { return pull_required.Get(); } set { pull_required.Set(this, value); } }
		public bool AllForms { get { return pull_allforms.Get(); } set { pull_allforms.Set(this, value); } }
		public bool AllowPrint { get { return !pull_noprint.Get(); } set { pull_noprint.Set(this, !value); } }
		public bool AllowPrep { get { return !_noprep.Get(null, this); } set { _noprep.Set(this, !value); } }
		public bool NeedsAttach { get { return pull_needsattach.Get(); } set { pull_needsattach.Set(this, value); } }
		public bool IsSticky { get { return pull_issticky.Get(); } }
		public bool ArchivedSync { get { return pull_archived.Get(); } }
		public bool MarkedToReleaseSync { get { return pull_markedtorelease.Get(); } }
		public bool MarkedToRelease
		{
			get { return MarkedToReleaseSync; }
			set { pull_marked.Set(this, value ? "True" : null); }
		}

		static readonly string[] FPOPrefixes = { "forms", "output", "diff", "issues" };
		public static bool IsFPOPrefix(string s) { return FPOPrefixes.Contains(s); }

		/// <summary>The form position an about such as forms:12/1/x names; an empty one otherwise.</summary>
		static FormPageOrd AboutFPO(string about)
		{
			var parts = (about ?? string.Empty).Split(new[] { ':' }, 2);
			if (parts.Length < 2 || !IsFPOPrefix(parts[0])) return new FormPageOrd();
			return new FormPageOrd(parts[1], 0, 0, null);
		}

		IEnumerable<FormPageOrd> compute_fpos(IMarkDirty m)
		{
			var l = (pull_raw_forms(m) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(s => new FormPageOrd(s.Trim(), 0, 0, null)).Where(f => f.f > 0).ToList();
			var a = pull_aboutasfpo.Get(m);
			if (a != null && a.f > 0 && !l.Any(f => f.SameAs(a))) l.Add(a);
			return l;
		}
		string pull_raw_forms(IMarkDirty m) { return _forms.Get(m, this); }

		CTDataProviderBase compute_datacontext(IMarkDirty m)
		{
			if (DBForced != null) return DBForced;
			var mf = manager?.MyContainer?.MainFolder;
			var s = pull_serial.Get(m);
			if (mf == null || string.IsNullOrEmpty(s) || s == "OB21") return mf;
			return mf.MyContainer?.Deserialize(s)?.FirstOrDefault();
		}

		bool? compute_satisfied(IMarkDirty m)
		{
			if (_satisfied.Get(m, this) || pull_archived.Get(m)) return true;
			if (!pull_testsabout.Get(m)) return false;
			var dc = pull_datacontext.Get(m);
			if (dc == null) return null;
			var v = dc.GetValueOf(MarkDirty.GetHandle(m), pull_about.Get(m));
			if (m != null && m.Indeterminate) return null;
			if (v is Exception) return false;
			var s = Policy.Cast.ToString(v);
			var match = pull_match.Get(m);
			if (match != null) return string.Equals(s, match);
			string min = _minval.Get(m, this), max = _maxval.Get(m, this);
			if (min != null || max != null)
			{
				decimal d, lim;
				if (!decimal.TryParse(s, out d)) return false;
				if (min != null && decimal.TryParse(min, out lim) && d < lim) return false;
				if (max != null && decimal.TryParse(max, out lim) && d > lim) return false;
				return true;
			}
			return !string.IsNullOrWhiteSpace(s);
		}

		/// <summary>
		/// None when satisfied, Undetermined while that can't be told, Waived with a waiver; else
		/// Fatal when it stops printing, Error when required, Warning otherwise.
		/// </summary>
		TroubleCode compute_trouble(IMarkDirty m)
		{
			var sat = pull_satisfied.Get(m);
			if (sat == true || pull_markedtorelease.Get(m)) return TroubleCode.None;
			if (sat == null) return TroubleCode.Undetermined;
			if (!string.IsNullOrWhiteSpace(_waiver.Get(m, this))) return TroubleCode.Waived;
			if (pull_noprint.Get(m)) return TroubleCode.Fatal;
			return pull_required.Get(m) ? TroubleCode.Error : TroubleCode.Warning;
		}

		bool compute_editable(IMarkDirty m)
		{
			if (pull_archived.Get(m) || pull_markedtorelease.Get(m)) return false;
			var ed = pull_editor.Get(m);
			if (string.IsNullOrEmpty(ed)) return true;
			var user = pull_user.Get(m);
			return user != null && (user == pull_author.Get(m) || ed.Split(',').Contains(user));
		}

		todoinfo compute_docbased(IMarkDirty m)
		{
			var type = _doctype.Get(m, this);
			if (string.IsNullOrEmpty(type)) return null;
			Guid g;
			var fpo = pull_fpos.Get(m).FirstOrDefault();
			return new todoinfo
			{
				type = type,
				doc = Guid.TryParse(_doc.Get(m, this), out g) ? g : (Guid?)null,
				by = _by.Get(m, this),
				form = fpo?.f, page = fpo?.p, ord = fpo?.ord,
			};
		}

		/// <summary>An address that looks like an email: one @ with text before it and a dotted domain after.</summary>
		public static bool GoodEmail(string s)
		{
			if (string.IsNullOrWhiteSpace(s) || s.Contains(' ')) return false;
			var at = s.IndexOf('@');
			return at > 0 && at == s.LastIndexOf('@') && s.IndexOf('.', at) > at + 1 && !s.EndsWith(".");
		}

		/// <summary>The email a name stands for in the data context (a path such as a role's email field).</summary>
		public static string IndirectEmail(IMarkDirty m, CTDataProviderBase dc, string name)
		{
			if (dc == null || string.IsNullOrWhiteSpace(name)) return null;
			var v = Policy.Cast.ToString(dc.GetValueOf(MarkDirty.GetHandle(m), name));
			return GoodEmail(v) ? v : null;
		}

		/// <summary>How long ago a date was, in the largest whole unit.</summary>
		public static string AgeFrom(DateTime noticed)
		{
			var span = DateTime.Now - noticed;
			if (span.TotalDays >= 1) return (int)span.TotalDays + " day" + ((int)span.TotalDays == 1 ? "" : "s");
			if (span.TotalHours >= 1) return (int)span.TotalHours + " hour" + ((int)span.TotalHours == 1 ? "" : "s");
			return System.Math.Max(0, (int)span.TotalMinutes) + " min";
		}

		/// <summary>Orders issues by trouble (worst first), then by comment.</summary>
		public static int CompareIssue(IMarkDirty m, Issue a, Issue b)
		{
			int c = b.pull_trouble.Get(m).CompareTo(a.pull_trouble.Get(m));
			if (c != 0) return c;
			return string.Compare(a.pull_xbasecomment.Get(m), b.pull_xbasecomment.Get(m));
		}

		public override string ToString() { return "issue " + UUID.ToString("N") + " about " + About; }

		// Members 009 reads (DataContainer, IssuesDS, StickyDS, IssueContact)
		public static readonly XmlBinder _attachment = new XmlBinder("attachment");
		public PullProperty<int?> pull_daysgrace = new PullProperty<int?>();
		public PullProperty<Issue> pull_groupparent = new PullProperty<Issue>();
		public PullProperty<Guid> pull_attachmentold = new PullProperty<Guid>();
		void ComputeSharedPulls()
		{
			Computed(pull_daysgrace, m => { int g; return int.TryParse(_daysgrace.Get(m, this), out g) ? g : (int?)null; });
			Computed(pull_groupparent, m => ParentHolder(m) as Issue);
			Computed(pull_attachmentold, m => { Guid g; return Guid.TryParse(_attachment.Get(m, this), out g) ? g : Guid.Empty; });
		}
		/// <summary>The attachment an issue of the old style names in its own attribute.</summary>
		public Guid OldStyleAttachment
		{
			get { return pull_attachmentold.Get(); }
			set { _attachment.Set(this, value == Guid.Empty ? null : value.ToString("N")); }
		}
		public string FullComment { get { return pull_fullcomment.Get(); } }
		public string Description { get { return pull_description.Get(); } }
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add { PropertyChanges.EventManager.AddListener(this, value); }
			remove { PropertyChanges.EventManager.RemoveListener(this, value); }
		}

		// Members 016's issue screens read (issuepanel, issuesofcontrol, IssueEd, IssuePlane)
		public static readonly XmlBinderBool _needimage = new XmlBinderBool("needimage");
		/// <summary>The issue's element, for pulls that follow it.</summary>
		public PullField<XElement> pullf_wrapped = new PullField<XElement>();
		/// <summary>The issue's form positions among the forms now open; AgentView sets it.</summary>
		public PullField<List<FormPageOrd>> pullf_effectivefpos = new PullField<List<FormPageOrd>>();
		public bool IsSub { get { return pull_issub.Get(); } }
		/// <summary>The element of the issue this one is nested in (null for a top issue).</summary>
		public XElement GroupParentSync { get { var p = wrapped?.Parent; return p != null && p.Name == "issue" ? p : null; } }
		public string MaxVal { get { return _maxval.Get(null, this); } set { _maxval.Set(this, value); } }
		public string Condition { get { return pull_condition.Get(); } set { pull_condition.Set(this, value); } }
		/// <summary>The forms the issue troubles (its forms attribute, "f/p/ord,...").</summary>
		public string FPOReference { get { return _forms.Get(null, this); } set { _forms.Set(this, value); } }
		public bool NeedImage { get { return _needimage.Get(null, this); } set { _needimage.Set(this, value); } }
		public bool Forced { get { return _forced.Get(null, this) == "True"; } set { _forced.Set(this, value ? "True" : null); } }
		/// <summary>The attachment that meets the issue (its attachment attribute).</summary>
		public Guid Attachment { get { return OldStyleAttachment; } set { OldStyleAttachment = value; } }
		/// <summary>Needs an attachment and has none; setting it sets whether one is needed.</summary>
		public bool MissingAttachment
		{
			get { return NeedsAttach && Attachment == Guid.Empty; }
			set { NeedsAttach = value; }
		}
		/// <summary>Who dismissed the issue and when ("login;time"), kept as its waiver: a waived issue counts as dismissed.</summary>
		public string DismissedData { get { return _waiver.Get(null, this); } set { _waiver.Set(this, value); } }
		/// <summary>An attribute changed through its binder: the pulls read it again.</summary>
		public void Invalidate(XmlBinderBase b) { DirtyAll(); }
		/// <summary>Takes the issue, with its sub issues, out of the folder's issues.</summary>
		public void Die()
		{
			var x = wrapped;
			var top = x?.Ancestors().LastOrDefault();
			if (top == null) return;
			lock (top) x.Remove();
		}

		// Members 016's AgentView reads (the critical-issues tab, a clicked issue's sub issues)
		/// <summary>The issue's verdict: true met, false failed, null while it can't yet be told.</summary>
		public bool? Okay { get { return pull_satisfied.Get(); } }
		/// <summary>
		/// Met by input: it tests the value at a data path (not a form position, an output, a
		/// difference or a group), so an input for that path can meet it.
		/// </summary>
		public bool fixable()
		{
			var a = About;
			if (string.IsNullOrWhiteSpace(a) || !pull_testsabout.Get()) return false;
			int colon = a.IndexOf(':');
			return colon < 0 || !IsFPOPrefix(a.Substring(0, colon));
		}
	}
}

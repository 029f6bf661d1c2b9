/*
 * Turns form-definition XML elements into view-model objects for a client page. InputSpec
 * describes one field, ListSpec one repeating list, and IssueRec decides whether an issue is
 * loaded for the current user. InputSpec and ListSpec read their element, taken from a Wrap's
 * ConditionalizedXml or a bare XElement, in a private FillFrom. FillFrom picks the ids, prompts
 * and dna:/potent: binding strings. The Wrap constructors then add the node path and, for
 * opinionated elements, the helper's ancestor hits. InputSpec builds its binding expressions on
 * demand from small BindSpec entries and escapes their values with SafeForJavaScript.
 */
using System;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using CTData;
using static TorraVio.DnaDocument;
using CT.Net;

namespace TorraVio {
	/// <summary>
	/// A show/data pair for one choice. ShowVal falls back to the caller's text when the show value
	/// is empty, and the single-value constructor uses the same string for both.
	/// </summary>
	public class DnaShova : CommonExtensions.IShova {
		public string ShowValue { get; set; }
		public string ShowVal(string instead) {
			if (string.IsNullOrEmpty(ShowValue)) return instead;
			return ShowValue;
		}
		public string DataValue { get; set; }
		public DnaShova(string singleval) { ShowValue = DataValue = singleval; }
		public DnaShova() { }
		public bool NonConforming { get { return false; } }
	}

	public class InputSpec : IVisualElement {
		/// <summary>
		/// One entry of a binding expression: src supplies the value lazily and format wraps it,
		/// e.g. "text: {0}". Raw and Safe both return null for a blank value, so the joining
		/// properties can drop the entry.
		/// </summary>
		public class BindSpec { public string format; public Func<string> src;
			public string Raw() {
				string v = src();
				if (string.IsNullOrWhiteSpace(v)) return null;
				return string.Format(format, v);
			}
			public string Safe() {
				string v = src();
				if (string.IsNullOrWhiteSpace(v)) return null;
				// Safe differs from Raw only here: "dna:prompt12" becomes "dna$3Aprompt12", so
				// "text: {0}" yields "text: dna$3Aprompt12".
				v = SafeForJavaScript(v);
				return string.Format(format, v);
			}
		}
		/// <summary>
		/// Null needs no escaping, and neither does a string made only of letters and digits,
		/// including the empty string, since All is true when there are no characters. Anything
		/// else, even an underscore, goes through ToJavaScriptIdentifier.
		/// </summary>
		public static bool NeedsEscape(string binding) {
			if (binding == null) return false;
			if (binding.All(char.IsLetterOrDigit)) return false;
			return true;
		}
		/// <summary>
		/// Keeps letters, digits and underscores and keeps each "$$" pair as is. Every other
		/// character, a lone '$' included, becomes '$' plus two uppercase hex digits of its code,
		/// so "a.b" becomes "a$2Eb" and "a$b" becomes "a$24b". Convert.ToByte throws
		/// OverflowException for a character above U+00FF.
		/// </summary>
		public static string ToJavaScriptIdentifier(string s) {
			if (s == null) return null;
			StringBuilder sb = new StringBuilder();
			bool foundit = false;
			for (int k = 0; k < s.Length; k++) {
				char c = s[k];
				if (char.IsLetterOrDigit(c) || c == '_')
					sb.Append(c);
				else {
					if (c == '$') {
						// Only a doubled dollar passes through unescaped, and the index skips the
						// second '$' so it is not processed again.
						if (k < s.Length - 1 && s[k + 1] == '$') {
							sb.Append("$$");
							k++;
							continue;
						}
					}
					foundit = true;
					sb.Append('$');
					sb.Append(Convert.ToByte(c).ToString("X2"));
				}
			}
			// When nothing was escaped the copy equals the input, so the original string is
			// returned.
			if (!foundit) return s;
			return sb.ToString();
		}
		public static string SafeForJavaScript(string s) {
			if (NeedsEscape(s)) return ToJavaScriptIdentifier(s);
			return s;
		}
		/// <summary>
		/// The static prompt is kept only when not blank. A dynamic prompt becomes scriptnode if it
		/// is an int or parses as one, otherwise 0. A null dynamic prompt leaves scriptnode
		/// untouched.
		/// </summary>
		public static HeaderInfo BuildHeader(HeaderUse hu, string staticprompt, object dynoprompt, string displ) {
			var header = new HeaderInfo { usage = hu };
			if (!string.IsNullOrWhiteSpace(staticprompt)) header.Static = staticprompt;
			if (dynoprompt != null) {
				int node = 0;
				if (dynoprompt is int) node = (int)dynoprompt;
				else if (!int.TryParse(dynoprompt.ToString(), out node)) node = 0;
				header.scriptnode = node;
			}
			header.displacement = displ;
			return header;
		}
		public string issuebind { get { return null; } }
		/// <summary>
		/// The style entry reads issuebind, which returns null, so Raw and Safe drop it and only
		/// the text entry reaches the joined bindings.
		/// </summary>
		public BindSpec[] promptbindings { get {
				return new BindSpec[] {
					new BindSpec { format="text: {0}", src=()=>promptbinding }
					, new BindSpec { format="style: {color: {0} }", src=()=>issuebind }
				};
			}
		}
		/// <summary>
		/// Joins the non-blank escaped entries with ", "; the raw variant below does the same
		/// without escaping.
		/// </summary>
		public string fullpromptbinding { get { return string.Join(", ",
				promptbindings.Select(c=>c.Safe()).Where(k=> !string.IsNullOrWhiteSpace(k))
				); } }
		public string fullrawpromptbinding { get { return string.Join(", ",
				promptbindings.Select(c=>c.Raw()).Where(k=> !string.IsNullOrWhiteSpace(k))
				); } }
		public string safeshowbinding { get { return SafeForJavaScript(showbinding); } }
		/// <summary>
		/// The number-format pattern for decimal fields, chosen by places, units and useseparators.
		/// For example, places 2 with no units or "currency" gives "c", places 3 with percent gives
		/// "###.000", and places 3 with separators gives "########,#.###". Every other field type
		/// gets null.
		/// </summary>
		public string format { get {
				if (FieldType != "decimal") return null;
				if (places == 0) {
					if (units == "years") return "####;;";
					if (useseparators) return "########,#";
					return "#########";
				}
				if (places == 1) {
					if (useseparators) return "########,#.#";
					return "#########.#";
				}
				if (places == 2) {
					if (string.IsNullOrEmpty(units) || units=="currency") return "c";
					if (units == "years") return "####.##";
					if (units == "percent") return "###.00";
					if (useseparators) return "########,#.##";
					return "#########.##";
				}
				if (places == 5) {
					if (string.IsNullOrEmpty(units) || units == "percent") return "###.00000";
					if (useseparators) return "########,#.#####";
					return "#########.#####";
				}
				if (units == "percent") return "###." + new string('0', places);
				if (useseparators) return "########,#." + new string('#', places);
				return "#########." + new string('#', places);
		} }
		/// <summary>
		/// Checkboxes bind through checkedbinding instead, so they get no value entry. Date fields
		/// get a "datestring:" prefix, e.g. "datestring:a/b".
		/// </summary>
		public string enhancedvaluebinding() {
			if (FieldType == "checkbox") return null;
			var k = valuebinding;
			if (string.IsNullOrWhiteSpace(k)) return k;
			if (FieldType == "date") return "datestring:" + k;
			return k;
		}
		public BindSpec[] databinders { get {
															return new BindSpec[] { new BindSpec { format="checked: {0}", src=checkedbinding }
																, new BindSpec { format="value: {0}", src=enhancedvaluebinding }
																, new BindSpec { format="source: {0}", src=()=>sourcebinding }
															};
			}
		}
		/// <summary>
		/// Only checkboxes get a result: "clientTF|" plus the value path, then, when at least two
		/// options exist, the second option's data value followed by the first's. With choices
		/// ",N,Y" the options are No=N and Yes=Y, giving "clientTF|path|Y|N".
		/// </summary>
		public string checkedbinding() {
			if (FieldType != "checkbox") return null;
			var acc = "clientTF|" + valuebinding;
			if (options != null && options.Length>1) { acc += "|" + options[1].DataValue + "|" + options[0].DataValue; }
			return acc;
		}
		/// <summary>
		/// Escaping is applied per entry value, so "value: datestring:x" becomes "value:
		/// datestring$3Ax". The raw form keeps the colon and is what ToString shows.
		/// </summary>
		public string databindexpr { get { return string.Join(", ", databinders.Select(c=>c.Safe()).Where(k=> !string.IsNullOrWhiteSpace(k))); } }
		public string rawdatabindexpr { get { return string.Join(", ", databinders.Select(c=>c.Raw()).Where(k=> !string.IsNullOrWhiteSpace(k))); } }
		/// <summary>
		/// _settablebinding contains the colon of "settable:", so any non-null value is escaped
		/// here as a whole.
		/// </summary>
		public string settablebinding { get { return SafeForJavaScript(_settablebinding); } }
		public Guid uid = Guid.NewGuid();
		public string Id { get; set; }
		public string GetIdentifier(int ignore) { return Id; }
		/// <summary>
		/// The prompt and container element ids all derive from Id, so Id must be set before they
		/// are read.
		/// </summary>
		public string promptid { get { return "p_"+Id; } }
		public string divid { get { return "di_" + Id; } }
		public string divid2 { get { return "di2_" + Id; } }
		public string divid3 { get { return "di3_" + Id; } }
		public string prompt { get; set; }
		public int promptfrom { get; set; }
		public string promptbinding { get; set; }
		public BreadCrumb breadcrumb { get; set; }
		public BreadCrumb morebread { get; set; }
		public string sortkey { get; set; }
		public string nodepath { get; set; }
		public string valuebinding { get; set; }
		public string FieldType { get; set; }
		public object otherinput { get; set; }
		public int places { get; set; }
		public string[] altsources { get; set; }
		public string sourcebinding { get; set; }
		public string showbinding { get; set; }
		public bool IsOpinionated { get; set; }
		public DnaShova[] options { get; set; }
		/// <summary>
		/// Options whose data value is null or empty are filtered out, and with no options an empty
		/// array is returned rather than null.
		/// </summary>
		public DnaShova[] optionsNoBlank { get { if (options == null) return new DnaShova[0]; return options.Where(o => !string.IsNullOrEmpty(o.DataValue)).ToArray(); } }
		public bool hasoptions { get { return options != null && options.Length > 0; } }
		public string units { get; set; }
		public int? _maxlen { get; set; }
		public bool useseparators { get; set; }
		public int trigger { get; set; }
		/// <summary>
		/// An explicit maxlength attribute wins. Non-decimal fields get 64000 and the currency
		/// format "c" gets 12. Other decimal formats count '#', '.' and '0' before the first ';',
		/// so "########,#.##" gives 8+1+1+2 = 12 (the comma is not counted) and "####;;" gives 4.
		/// </summary>
		public int maxlength {
			get {
				if (_maxlen!=null) return _maxlen.Value;
				if (FieldType != "decimal") return 64000;
				string f = format;
				if (f.StartsWith("c")) return 12;
				return f.Split(';')[0].Count(cc => cc == '#' || cc == '.' || cc == '0' );
			}
		}
		public string activators { get; set; }
		public bool suppress { get; set; }
		public bool search { get; set; }

		/// <summary>
		/// Builds a prompt-only element whose "omit" type marks it as having no input.
		/// </summary>
		public InputSpec(string say) {	prompt = say;	FieldType = "omit"; }
		public List<IVisualElement> Children { get; set; }
		/// <summary>
		/// Only paths containing '/' are settable. suppress (key="False" in the XML) adds "n,",
		/// giving e.g. "settable:n,a/b".
		/// </summary>
		public string _settablebinding {
			get { if (valuebinding==null || !valuebinding.Contains('/')) return null;
				var basic = "settable:";
				if (suppress) basic += "n,";
				return basic + valuebinding; }
		}

		public int itemlabelid { get; private set; }
		public string itemlabelstatic { get; private set; }

		/// <summary>
		/// Numbers the element only when it has no Id yet and returns the counter to use next. With
		/// nex 5 it sets "x_5" and returns 6; when Id is already set it returns 5 unchanged.
		/// </summary>
		public int SetId(int nex) {
			if (Id!= null) return nex;
			Id = "x_"+nex;
			nex++;
			return nex;
		}

		/// <summary>
		/// FillFrom must run first, since it sets FieldType, IsOpinionated and the bindings this
		/// constructor extends. A null FieldType means the element kind was not recognised, and the
		/// remaining fields stay unset.
		/// </summary>
		public InputSpec(Wrap w, Func<int> idgen=null, dnaHelper helper=null, Func<List<Wrap>, dnaHelper, List<IVisualElement>> childprocessor=null) {
			var x = w.ConditionalizedXml();
			FillFrom(x, idgen, helper);
			if (FieldType == null) return;
			breadcrumb = w.breadcrumb;
			morebread = w.morebread;
			sortkey = w.sortkey;
			nodepath = w.nodepath;
			// IsOpinionated is set only when helper.opinionized held the id, so helper is non-null
			// here. The hits are appended after FillFrom, so they also follow any choices value
			// that replaced sourcebinding.
			if (IsOpinionated && helper.keyancestors != null) {
				var ah = helper.AncestorHits(nodepath);
				if (!string.IsNullOrWhiteSpace(ah)) {
					sourcebinding += "," + ah;
					promptbinding += "," + ah;
					showbinding += "," + ah;
				}
			}
			// childprocessor is called only when filtered children exist; otherwise Children stays
			// null.
			if (w.FilteredChildren.Any()) {
				Children = childprocessor(w.FilteredChildren, helper);
			}
		}

		public InputSpec(XElement x) { FillFrom(x,null,null); }

		/// <summary>
		/// The element's local name picks FieldType and the prompt and value attributes. template
		/// and struct read name or header and path, o reads its prompt from an o attribute, and i
		/// reads prompt; both o and i read dpoint. Any other name returns with FieldType unchanged.
		/// </summary>
		private void FillFrom(XElement x, Func<int> numberingfunc, dnaHelper helper) {
			if (x == null) return;
			var promptthing = "prompt";
			var valuething = "dpoint";
			if (x.Name.LocalName == "template") {
				promptthing = "name";
				FieldType = "shift";
				valuething = "path";
			} else if (x.Name.LocalName == "struct") {
				promptthing = "header";
				valuething = "path";
				if (x.Attributes("list").Any(li => li.Value == "True")) {
					FieldType = "list";
					itemlabelstatic = x.Attributes("itemheader").Select(c => c.Value).FirstOrDefault();
					var itemlabelids = x.nsElements("itemheader").Attributes("id").Select(j => j.Value).FirstOrDefault();
					if (!string.IsNullOrEmpty(itemlabelids)) {
						var ifnd = 0;
						if (int.TryParse(itemlabelids, out ifnd)) itemlabelid = ifnd;
					}
				} else FieldType = "shift";
			} else if (x.Name.LocalName == "o") {
				FieldType = "output";
				promptthing = "o";
			} else {
				if (x.Name.LocalName != "i") return;
				// An i element with no type attribute defaults to "alpha".
				FieldType = x.Attributes("type").Select(g => g.Value).FirstOrDefault() ?? "alpha";
			}
			var idr = x.Attribute("id");
			if (idr != null) {
				var ids = idr.Value;
				if (!string.IsNullOrWhiteSpace(ids)) {
					// Ids starting with a digit get an "i" prefix, so "12" becomes "i12" and the
					// derived element ids start with a letter.
					if (char.IsDigit(ids.First())) Id = "i" + ids;
					else Id = ids;
				}
			}
			// Without an id attribute the numbering function supplies one, e.g. "x_7"; with
			// neither, Id stays null.
			if (Id == null && numberingfunc != null) {
				Id = "x_" + numberingfunc();
			}
			var a = x.Attribute("activators");
			if (a != null) activators = a.Value;
			if (x.Attribute("key")!=null) {
				if (x.Attribute("key").Value=="False") suppress = true;
			}
			// The numeric id used for lookups and binding names comes from id, or from origid when
			// id is absent. A non-numeric value gives 0, which skips the search and opinion checks
			// below.
			var idja = x.Attribute("id") ?? x.Attribute("origid");
			int idn = 0;
			if (idja != null && !int.TryParse(idja.Value, out idn)) idn = 0;
			a = x.Attribute(promptthing);
			if (a != null) {
				prompt = a.Value;
				promptfrom = idn;
			}
			if (idn > 0 && helper?.forsearch?.Contains(idn)==true) {
				search = true;
			}
			// Opinionated fields bind to dna:vis, dna:prompt and dna:choice named by that id,
			// prefixed with "potent:<displacement>/" when a displacement is set. Id 17 with
			// displacement 3 gives "potent:3/dna:vis17".
			if (idn>0 && helper?.opinionized?.Contains(idn)==true) { // shows per opinion atts
				IsOpinionated = true;
				var pllx = x.Attributes("displacement").Select(pl => pl.Value).FirstOrDefault();
				if (string.IsNullOrEmpty(pllx)) pllx = string.Empty; else pllx = "potent:" + pllx + "/";
				showbinding = pllx + "dna:vis" + idja.Value;
				promptbinding = pllx + "dna:prompt" + idja.Value;
				sourcebinding = pllx + "dna:choice" + idja.Value;
			} else { // for new style databaseish things, they are embedded under a CONTROL inside an OUTPUT
				// Otherwise the first prompt-named element found by nsDescendantsAndSelf supplies
				// the id and displacement for the prompt and visibility bindings.
				var p = x.nsDescendantsAndSelf(promptthing).FirstOrDefault();
				if (p!=null) {
					idja = p.Attribute("id") ?? p.Attribute("origid");
					if (idja!=null) {
						// case 5577, caution, this could happen if both the server-provided displacements and our own combinations overlap
						var plx = p.Attributes("displacement").Select(pl => pl.Value).FirstOrDefault();
						if (string.IsNullOrEmpty(plx)) plx = string.Empty; else plx = "potent:" + plx + "/";
						promptbinding = plx + "dna:prompt" + idja.Value;
						showbinding = plx + "dna:vis" + idja.Value;
					}
				}
				// case 6048, there are also other kinds of transient singletons (database or otherwise) shown on scripty screens, we can access some of them by role
				// I'm not adding order, if you want the nth born, use one of the list options and the repeater, otherwise you're relying on death-ordering
				if (showbinding == null && x.Attributes("role").Any()) {
					idja = x.Attribute("id") ?? x.Attribute("origid");
					if (idja != null) {
						var plx = x.Attributes("displacement").Select(pl => pl.Value).FirstOrDefault();
						if (string.IsNullOrEmpty(plx)) plx = string.Empty; else plx = "potent:" + plx + "/";
						showbinding = plx + "dna:role" + idja.Value;
					}
				}
			}
			// Only a positive numeric id on the trigger child is stored; anything else leaves
			// trigger at 0.
			var ete = x.nsElement("trigger");
			if (ete != null) {
				idja = ete.Attribute("id");
				if (idja != null) {
					string plx = ete.Attributes("displacement").Select(pl => pl.Value).FirstOrDefault();
					if (string.IsNullOrEmpty(plx)) plx = string.Empty; else plx = "potent:" + plx + "/";
					int inx = 0;
					if (int.TryParse(idja.Value, out inx) && inx>0) trigger = inx;
				}
			}
			a = x.Attribute(valuething);
			if (a != null ) valuebinding = a.Value;
			a = x.Attribute("maxlength");
			if (a!=null) {
				int inx=0;
				// Non-numeric or non-positive maxlength values are ignored, so maxlength falls
				// back to being derived.
				if (int.TryParse(a.Value, out inx)) if (inx>0) _maxlen = inx;
			}
			// Separators are on unless some useseparators attribute is exactly "False".
			useseparators = !x.Attributes("useseparators").Any(t => t.Value == "False");
			a = x.Attribute("places");
			if (a != null) {
				int inx = 0;
				if (int.TryParse(a.Value, out inx)) places = inx;
			}
			a = x.Attribute("units");
			if (a != null) units = a.Value;
			// How choices is read depends on the field. List fields split it on '+' into
			// alternative sources, and "list:" or "profile:" values become the source binding.
			// Constant lists are parsed only when no source binding exists yet, so opinionated
			// fields keep their dna:choice binding.
			a = x.Attribute("choices");
			if (a!=null) {
				var cc = a.Value;
				if (FieldType == "list") altsources = cc.Split('+');
				else if (cc.StartsWith("list:")) sourcebinding = cc;
				else if (cc.StartsWith("profile:")) sourcebinding = cc;
				else if (sourcebinding == null ) {
					// After the leading "2", the next character is the separator and the rest
					// alternate show and data values. "2|Red|R|Blue|B" gives Red=R and Blue=B, and
					// an unpaired last value is dropped.
					if (cc.StartsWith("2")) { // confusingly this block is only used to supply constants, we support more conditional kinds of choices above
						cc = cc.Substring(1);
						char sep = cc[0];
						cc = cc.Substring(1);
						string[] split = cc.Split(sep);
						List<DnaShova> choices = new List<DnaShova>();
						for (var j = 0; j < split.Length - 1; j += 2) {
							choices.Add(new DnaShova{ ShowValue=split[j], DataValue=split[j+1]} );
						}
						options = choices.ToArray();
					}
					else if (FieldType == "checkbox") {
						// this is legacy, it no longer gets built as options, but we want to expose the datavalues to implicator convert
						char sep = cc[0];
						// The first character is the separator. The first value becomes the "No"
						// data value and the second, if present, the "Yes" one, which is the order
						// checkedbinding reads back.
						cc = cc.Substring(1);
						string[] split = cc.Split(sep);
						List<DnaShova> flav = new List<DnaShova>() {
							new DnaShova{ ShowValue="No", DataValue=split[0] },
						};
						if (split.Length>1) flav.Add(new DnaShova{ ShowValue="Yes", DataValue=split[1] });
						options = flav.ToArray();
					}
					else {
						// In plain lists the first character is the separator, and each value is
						// both shown and stored, so ";a;b" gives a and b.
						char sep = cc[0];
						cc = cc.Substring(1);
						options = cc.Split(sep).Select(k=>new DnaShova(k)).ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Uses the raw, unescaped bind expression, and falls back to promptbinding when there is
		/// no static prompt.
		/// </summary>
		public override string ToString() {
			return "{ prompt: \"" + (prompt??promptbinding) + "\", databind: \"" + rawdatabindexpr + "\", type: \"" + FieldType + "\", value: \"" + valuebinding + "\"}";
		}
	}

	public class IssueRec {
		public Guid IssueId;
		public string needokby;
		public Guid attachto;
		public string user;
		public string token;
		public BriveRex.Issue self;
		public bool needok { get { return !string.IsNullOrEmpty(needokby);  } }
		/// <summary>
		/// needokby is compared with user ordinally, and an empty needokby never matches.
		/// </summary>
		public bool icanok { get { return needok && string.Equals(needokby, user);  } }
		internal IssueRec() { }

		/// <summary>
		/// Returns a record or null. Attachable issues need a positive storage row, a non-empty
		/// folder and a non-blank token; this branch is tested first, so an issue that is both
		/// attachable and sticky takes it. Sticky issues are returned only when MatchValue is
		/// non-empty and equals user, and every other issue yields null.
		/// </summary>
		public static IssueRec From(BriveRex.Issue i, string user, string token, Guid? folder, long storagerow) {
			IssueRec ir = new IssueRec { self = i };
			ir.IssueId = i.UUID;
			if (i.NeedsAttach) {
				if (storagerow<1) return null;
				if (folder == null || folder == Guid.Empty) return null;
				if (string.IsNullOrWhiteSpace(token)) return null;
				ir.attachto = folder.Value;
				ir.user = user;
				ir.token = token;
				return ir;
			}
			if (i.IsSticky) { // don't worry about setting attachto, sticky does not use it, we just load all those and ignore nonexistent stuff
				ir.needokby = i.MatchValue;
				ir.user = user;
				if (!ir.icanok) return null;
				return ir;
			}
			return null;
		}
	}

	/// <summary>
	/// A repeating list read from a struct element whose list attribute is "True" and that has a
	/// path. It carries one header for the whole list and an itemizing header for each item.
	/// </summary>
	public class ListSpec : IVisualElement {
		public int srcid;
		public string valuebinding { get; set; }
		public string showbinding { get; set; }
		public string[] altsources { get; set; }
		public HeaderInfo itemheader { get; set; }
		public HeaderInfo listheader { get; set; }
		public string beforeinsert { get; set; }
		public string oninsert { get; set; }
		public List<IVisualElement> Children { get; set; }

		public string nodepath { get;set; }
		public string Id { get; set; }
		/// <summary>
		/// Set by FillFrom when srcid is opinionized, and read by the constructor afterwards.
		/// </summary>
		private bool opin = false;

		/// <summary>
		/// Usable is false whenever FillFrom returned early, because the path and both headers are
		/// set only when it runs to the end.
		/// </summary>
		public bool Usable { get { return !string.IsNullOrWhiteSpace(valuebinding) && itemheader != null && listheader != null; } }

		public ListSpec() { }
		public ListSpec(Wrap w, Func<int> numberingfunc, dnaHelper helper) {
			var xx = w.ConditionalizedXml();
			FillFrom(xx, numberingfunc, helper);
			nodepath = w.nodepath;
			// opin is set only by a FillFrom run that goes on to create both headers, and only
			// when helper.opinionized was non-null, so neither the headers nor helper are null
			// here.
			if (opin) {
				var asd = helper.AncestorHits(nodepath);
				if (!string.IsNullOrWhiteSpace(asd)) {
					showbinding += "," + asd;
					listheader.ancestry = asd;
					itemheader.ancestry = asd;
				}
			}
		}

		private void FillFrom(XElement x, Func<int> numberingfunc, dnaHelper helper=null) {
			if (x == null) return;
			if (x.Name.LocalName != "struct") return;
			if (!x.Attributes("list").Any(li => li.Value == "True")) return;
			var a = x.Attribute("path");
			if (a != null) valuebinding = a.Value;
			// A missing or empty path stops here and leaves the object unusable.
			if (string.IsNullOrEmpty(valuebinding)) return;
			srcid = 0;
			var idja = x.Attribute("id") ?? x.Attribute("origid");
			if (idja != null && !int.TryParse(idja.Value, out srcid)) srcid = 0;
			// The item header text defaults to "Item", and its scriptnode comes from the id of an
			// itemheader child element when that id is numeric.
			var iheader = x.Attributes("itemheader").Select(c => c.Value).FirstOrDefault();
			if (string.IsNullOrWhiteSpace(iheader)) iheader = "Item";
			int idn = 0;
			var itemlabelids = x.nsElements("itemheader").Attributes("id").Select(j => j.Value).FirstOrDefault();
			if (!string.IsNullOrEmpty(itemlabelids)) {
				int ii = 0;
				if (int.TryParse(itemlabelids, out ii)) idn = ii;
			}
			itemheader = new HeaderInfo { usage = HeaderUse.Itemizing, scriptnode = idn, Static = iheader, sourcenode=srcid };
			beforeinsert = x.nsElements("beforeinsert").Select(j => j.Value).FirstOrDefault();
			oninsert = x.nsElements("oninsert").Select(j => j.Value).FirstOrDefault();
			a = x.Attribute("choices");
			if (a != null) {
				var cc = a.Value;
				altsources = cc.Split('+');
			}
			string hh = null;
			a = x.Attribute("header");
			if (a != null) hh = a.Value;
			if (string.IsNullOrWhiteSpace(hh)) hh = "List";
			// for this kind of root-level we don't use /key (case 5084), we use the internal field generated when opinizing
			var pll = x.Attributes("displacement").Select(pl => pl.Value).FirstOrDefault();
			if (string.IsNullOrEmpty(pll)) pll = string.Empty;
			idn = 0;
			// An opinionized list uses its own id for the visibility binding. Otherwise the first
			// header element supplies the id, and when that id is numeric its own displacement
			// replaces the struct's.
			if (srcid>0 && helper?.opinionized?.Contains(srcid)==true) {
				idn = srcid;
				opin = true;
			} else {
				// case 5157 finding own id is important
				var p = x.nsDescendantsAndSelf("header").FirstOrDefault();
				if (p!=null) {
					idja = p.Attribute("id") ?? p.Attribute("origid");
					if (idja!=null) {
						if (!int.TryParse(idja.Value, out idn)) idn = 0;
						else {
							pll = p.Attributes("displacement").Select(pl => pl.Value).FirstOrDefault();
							if (string.IsNullOrEmpty(pll)) pll = string.Empty;
						}
					}
				}
			}
			// With no usable header id, a role attribute falls back to "dna:role<srcid>", prefixed
			// only when the displacement is not blank.
			if (idn<=0 && x.Attributes("role").Any() && srcid>0) {
				string plx = string.Empty;
				if (!string.IsNullOrWhiteSpace(pll)) plx= "potent:" + pll + "/";
				showbinding = plx + "dna:role" + srcid;
			}
			// A header id overrides the role binding: id 9 with displacement "2" gives
			// "potent:2/dna:vis9".
			if (idn > 0) {
				string plx = string.Empty;
				if (pll.Length > 0) plx = "potent:" + pll + "/";
				showbinding = plx + "dna:vis" + idn;
			}
			// The list header defaults to collapsing, and use="group" or use="hide" switches it.
			listheader = new HeaderInfo { displacement=pll, scriptnode=idn, sourcenode=srcid, Static = hh, usage = HeaderUse.Collapsing};
			var listhu = x.Attributes("use").Select(t => t.Value).FirstOrDefault();
			if (listhu == "group") listheader.usage = HeaderUse.Grouping;
			else if (listhu == "hide") listheader.usage = HeaderUse.Hiding;
			// Id follows the same rules as in InputSpec: digit-leading ids get an "i" prefix, and
			// elements without one get "x_N" from the numbering function.
			a = x.Attribute("id");
			if (a != null) {
				var ids = a.Value;
				if (!string.IsNullOrWhiteSpace(ids)) {
					if (char.IsDigit(ids.First())) Id = "i" + ids;
					else Id = ids;
				}
			}
			if (Id == null && numberingfunc != null) {
				Id = "x_" + numberingfunc();
			}
		}
	}
}

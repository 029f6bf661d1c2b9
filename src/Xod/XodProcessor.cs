using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using BriveRex;
using DoScript;
namespace Xod {
	[Extension]
	public class XodProcessor {
		/// <summary>
		///     Build some XML out of a template XML form that has metacode
		///     embedded in it.  The general expectation is that "s" contains
		///     a single XML element that may have children.  Structural
		///     metacode is permitted only in attribute and element names
		///     (it is NOT permitted in plain text).  Structural metacode
		///     can only be invoked if a data context (a.k.a. CTDataDonor)
		///     is provided.
		/// </summary>
		public static XElement Process(CT.IHandle h, string s, CTDataProviderBase b, bool suppressschema) {
			if (s == null) return null;
			var od = XElement.Parse(s);
			// ONLY NAMESPACE ALLOWED: XODML's namespace for metacode and attribute management only.
			// This will be stripped out.  METACODE IF SUPPLIED MUST BE ON THE TOP ELEMENT ONLY.
			var x = od;
			string schema = null;
			var blanker = new blankhandling();
			if (od.Name.NamespaceName == doscriptns) {
				if (od.Name.LocalName != "declare") throw new Exception("A top-level node in the doscript namespace must be a 'declare' element");
				if (od.Elements().Count() != 1) throw new Exception("A top-level declare node in the doscript namespace must have exactly one child element.");
				x = od.Elements().First();
				// Only the first schema attribute is used.
				schema = od.Attributes("schema").Select(j => j.Value).FirstOrDefault();
				blanker.Read(od);
			}
			var e = x.Name.NamespaceName;
			if (e == doscriptns || e == omitns || e == attribns) {
				throw new Exception("The top emittable node '" + x.Name.LocalName + "' is is an invalid namespace: " + e);
			}
			// The required-always namespace on the emitted top node is only a marker, so it is
			// dropped from the name.
			if (e == reqns) {
				x.Name = XName.Get(x.Name.LocalName);
			}
			// Shared is a general namespace for the lifetime of the whole document, accessible from
			// any CT Attribute scripts or any kind of value substitution.
			var shared = new Dictionary<string, object>();
			_Process1Layer(h, x, b, shared, blanker);
			// Remove any namespace declarations we don't need to lug around and confuse people anymore:
			var c2 = x.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration && stripafter.Contains(a.Value)).ToList();
			c2.Remove();
			List<Exception> errors = new List<Exception>();
			object tmp = null;
			// Loop-count errors are gathered in the shared table under "document_errors" while
			// processing, then merged here with any schema errors.
			if (shared.TryGetValue("document_errors", out tmp) && tmp is List<Exception>) {
				errors = tmp as List<Exception>;
			}
			if (!suppressschema && !string.IsNullOrEmpty(schema)) {
				var schrt = new SchemaScanner(h, schema);
				// When the schema is not yet available, validation is skipped and a warning
				// comment is emitted instead of errors.
				if (!schrt.Apply(x)) x.AddFirst(new XComment("WARNING: schema still being loaded..."));
				else if (schrt.errors != null) errors.AddRange(schrt.errors);
			}
			if (errors.Any()) {
				foreach (Exception c in errors)
					x.Add(new XComment("ERROR: " + c.Message));
				// The first error is attached as an annotation so BadXML can later report this
				// element as invalid without reparsing it.
				x.AddAnnotation(errors.First());
			}
			return x;
		}
		/// <summary>
		///     Runs the code in the given code-string against the given data-context.  When shared
		///     variables are present they are loaded into a fresh script environment first.
		///     Returns null for blank code or when the trace handle already has input.
		/// </summary>
		private static object RunCode(CT.IHandle h, string code, CTDataProviderBase b, Dictionary<string, object> shared) {
			if (code == null) return null;
			code = code.Trim();
			// One leading '@' marks script text and is stripped, so "@ x" and "x" run the same
			// code.
			if (code.StartsWith("@")) code = code.Substring(1).Trim();
			if (string.IsNullOrWhiteSpace(code)) return null;
			var h2 = h as TraceHandleJustOne;
			if (h2 != null && h2.HasInput) return null;
			// Scripts without a Return call are wrapped in one, so "a+b" runs as "Return(a+b)". A
			// script that mentions Return anywhere, even inside a string, is left as is.
			if (!code.Contains("Return")) code = "Return(" + code + ")";
			// With nothing shared yet, the data context runs the script itself. Once shared values
			// exist, a fresh environment gets every shared value plus "this" bound to the data
			// context.
			if (shared == null || !shared.Any()) return b.ExecuteScriptAsync((object)"BuildXML code", h, code);
			var env = new DoScript.Environment();
			foreach (var kvp in shared) env[kvp.Key] = kvp.Value;
			env.Allhandles = h;
			env["this"] = b;
			return env.EvaluateScript(code, 'i');
		}
		private static string E(string a, string b) { return a ?? b; }
		/// <summary>
		///     Replaced the top node with its processed version, winding back a node
		///     via a PreviousNode in case the top node has been entirely removed but
		///     we must return a node out from it to satisfy whatever relationship in
		///     the caller function.
		/// </summary>
		private static void _Process1Layer(CT.IHandle h, XElement x, CTDataProviderBase b, Dictionary<string, object> shared, blankhandling blanker) {
			if (x.Name == XName.Get("comment", doscriptns)) {
				if (x.Parent != null) x.Remove();
				return;
			}
			if (x.Name == XName.Get("if", doscriptns)) {
				// if block may have an expression to be evaluated for test and may have children 
				// that should or should not be included in the result.  The test passes only
				// when the result is the string "yes".
				if (!x.HasElements) {
					x.Remove();
					return;
				}
				var xt = x.Attribute("test");
				var xttr = x.Element(XName.Get("if.test", doscriptns));
				if (xt == null && xttr == null) throw new Exception("A do:if block must have either a 'test' attribute or a 'do:if.test' child element");
				if (xt != null && xttr != null) throw new Exception("Do not specify both a 'test' attribute and 'do:if.test' child element in the same do:if block");
				if (b == null) throw new Exception("A data context must be provided to each testable do-if block");
				var test = xt != null ? xt.Value : xttr.Value;
				var retre = RunCode(h, test, b, shared);
				bool fail = false;
				// A failed script counts as a failed test. Any result other than the exact string
				// "yes", including "Yes" or true, drops the whole block.
				if (retre == null || retre is Exception) fail = true;
				else {
					var xo = retre.ToString();
					if (xo == "yes") { }
					else fail = true;
				}
				if (fail) {
					x.Remove();
					return;
				}
				// We fetch the child nodes from our metacode block,  promote them, and then find out where they are
				// replacing our original metacode node, we do one sort of Process1Layer on them...
				var chls = x.Elements().ToList();
				// The old neighbours are captured before ReplaceWith, because afterwards the
				// promoted children can only be found as the nodes between them. With no previous
				// sibling the walk starts from the parent's first node.
				var oldprev = x.PreviousNode;
				var oldpar = x.Parent;
				var oldnext = x.NextNode;
				// Only child elements are promoted; text and comments directly inside the do:if
				// block are dropped.
				x.ReplaceWith(chls);
				// Collect the promoted elements lying between the old neighbours.
				var chls2 = new List<XElement>();
				for (XNode wzk = oldprev == null ? oldpar.FirstNode : oldprev.NextNode;
					wzk != null && wzk != oldnext; wzk = wzk.NextNode) {
					var qp = wzk as XElement;
					if (qp != null) chls2.Add(qp);
				}
				// The promoted children are processed only after they are in place, so a nested
				// do:if or do:foreach among them can replace itself within the real parent.
				foreach (var xel in chls2) _Process1Layer(h, xel, b, shared, blanker);
				return;
			}
			if (x.Name == XName.Get("foreach", doscriptns)) {
				if (!x.HasElements) {
					x.Remove();
					return;
				}
				// loop only
				var loopvar = x.Attributes("var").Select(v => v.Value).FirstOrDefault();
				if (string.IsNullOrWhiteSpace(loopvar)) throw new Exception("A do:foreach block must have a 'var' attribute with a non-empty value");
				var xi = x.Attribute("in");
				var xitr = x.Element(XName.Get("foreach.in", doscriptns));
				if (xi == null && xitr == null) throw new Exception("A do:foreach block must have either an 'in' attribute or a 'do:foreach.in' child element");
				if (xi != null && xitr != null) throw new Exception("Do not specify both an 'in' attribute and a 'do:foreach.in' child element on the same do:foreach block");
				if (b == null) throw new Exception("A data context must be provided to each testable do-if block");
				// Evaluate constraints on count...
				var mincount = 0;
				var maxcount = 1000000;
				string minerror = null;
				string maxerror = null;
				if (x.Attribute("minimum") != null) {
					var mintext = x.Attribute("minimum").Value;
					if (!int.TryParse(mintext, out mincount)) throw new Exception("Minimum count of '" + mintext + "' for do:foreach is not a valid value");
					minerror = x.Attribute("minimumerror")?.Value;
					if (string.IsNullOrWhiteSpace(minerror)) minerror = null;
				}
				if (x.Attribute("maximum") != null) {
					var maxtext = x.Attribute("maximum").Value;
					if (!int.TryParse(maxtext, out maxcount)) throw new Exception("Maximum count of '" + maxtext + "' for do:foreach is not a valid value");
					maxerror = x.Attribute("maximumerror")?.Value;
					if (string.IsNullOrWhiteSpace(maxerror)) maxerror = null;
				}
				if (mincount > maxcount) {
					throw new Exception("do:foreach is poorly defined: the minimum count of " + mincount +
						" is greater than the maximum count of " + maxcount);
				}
				// let us get a list out of this...
				var expression = xi != null ? xi.Value : xitr.Value;
				var retre = RunCode(h, expression, b, shared);
				// If we didn't get a list out, the loopiness protocol is the same as using a test in if blocks.
				// For a list, we do some crafty linq to produce a sequence of Process_Children calls...
				if (retre == null || retre is Exception || retre is ConcealClass) {
					if (mincount > 0) {
						x.ReplaceWith(new XComment("ERROR: none of the " + mincount + " required loop repetitions were achieved."));
						AddException(shared, new Exception(E(minerror, "Loop count minimum was not achieved. See comment in generated XML")));
					} else {
						x.Remove();
					}
					return;
				}
				// If we have a chance of getting a List<CTDP>, go ahead and put it in and see if it sticks...
				var dps = b.ConvertToList(retre);
				if (dps != null && dps.Any()) {
					// Each item gets its own copy of the loop element, so processing one
					// repetition never alters the template used by the next.
					var loops = dps.SelectMany(cx => Process_Children(h, new XElement(x), cx, shared, loopvar, blanker)).OfType<XNode>().ToList();
					// Count limits are checked after the repetitions are generated, so the output
					// still holds every repetition and the error comment is appended after them.
					// With minimum 2 and one item, the result is one repetition followed by "only
					// 1 of 2".
					if (dps.Count() < mincount) {
						loops.Add(new XComment("ERROR: only " + dps.Count() + " of " + mincount + " required loop repetitions were achieved."));
						AddException(shared, new Exception(E(minerror, "Loop count minimum was not achieved. See comment in generated XML")));
					} else if (dps.Count() > maxcount) {
						loops.Add(new XComment("ERROR: " + dps.Count() + " repetitions of loop exceeds maximum allowed of " + maxcount));
						AddException(shared, new Exception(E(maxerror, "Loop count maximum was exceeded. See comment in generated XML")));
					}
					x.ReplaceWith(loops);
					shared.Remove(loopvar);
					return;
				}
				// Otherwise, we try it again and see if we get a list, empty or otherwise.  If we do, the list may be empty and will behave well.
				var enumerable = retre as IEnumerable<object>;
				if (enumerable == null) {
					if (mincount > 0) {
						x.ReplaceWith(new XComment("ERROR: none of the " + mincount + " required loop repetitions were achieved."));
						AddException(shared, new Exception(E(minerror, "Loop count minimum was not achieved. See comment in generated XML")));
					} else {
						x.Remove();
					}
					return;
				}
				var loopsb = new List<XNode>();
				var enulist = enumerable.ToList();
				foreach (var enuitem in enulist) {
					// Items that could not be converted to data contexts are bound by value in the
					// shared table instead, and the outer data context stays in use.
					shared[loopvar] = enuitem;
					var rez = Process_Children(h, new XElement(x), b, shared, null, blanker);
					loopsb.AddRange(rez);
				}
				if (enulist.Count < mincount) {
					loopsb.Add(new XComment("ERROR: only " + enulist.Count + " of " + mincount + " required loop repetitions were achieved."));
					AddException(shared, new Exception(E(minerror, "Loop count minimum was not achieved. See comment in generated XML")));
				} else if (enulist.Count > maxcount) {
					loopsb.Add(new XComment("ERROR: " + enulist.Count + " repetitions of loop exceeds maximum allowed of " + maxcount));
					AddException(shared, new Exception(E(maxerror, "Loop count maximum was exceeded. See comment in generated XML")));
				}
				x.ReplaceWith(loopsb);
				shared.Remove(loopvar);
				// and finish up...
				return;
			}
			if (x.Name == XName.Get("foreach.in", doscriptns)) {
				x.Remove();
				return;
			}
			if (x.Name == XName.Get("if.test", doscriptns)) {
				x.Remove();
				return;
			}
			if (x.Name.NamespaceName == doscriptns) {
				throw new Exception("Unexpected element type in doscript namespace: " + x.Name.LocalName);
			}
			if (x.Name.Namespace == attribns) {
				// build-attribute builds just one attribute at a time and sets the attribute on the parent.
				// It is necessary to remove the attr builder in cases it returns null or an empty string,
				// unless the qualify="" command says to retain it anyway.
				var mya = new DoAttribs(x, false);
				if (mya.e != null) throw mya.e;
				var molex = (XName)x.Name.LocalName;
				if (mya.qualify != null) molex = XName.Get(x.Name.LocalName, mya.qualify);
				// A duplicate name is an error rather than an overwrite, whether the attribute
				// came from the template or from an earlier builder.
				if (x.Parent.Attribute(molex) != null) {
					throw new Exception("The element '" + x.Parent.Name + "' already has an attribute by the name of '" +
						molex + "'.  It cannot be specified a second time.");
				}
				if (x.HasElements) throw new Exception("The attribute builder for '" + molex + "' cannot have child elements.");
				var scr = x.Value;
				if (scr == null) throw new Exception("The attribute builder for '" + molex + "' has no script.");
				if (b == null) throw new Exception("A data context is required to evaluate the attribute builder for '" + molex + "'.");
				var rtr = RunCode(h, scr, b, shared);
				// A concealed result removes the builder without setting any attribute on the
				// parent.
				if (rtr != null && rtr is ConcealClass) { x.Remove(); return; }
				var rdel = rtr == null ? string.Empty : rtr.ToString();
				// An explicit required or omit setting on the builder overrides the document-wide
				// blank handling. An empty result is written only when the attribute is required.
				var xgl = mya.userequired ?? !blanker.omitattribute;
				// The non-short-circuit | is harmless here, because both operands are plain
				// booleans.
				if (rdel.Length > 0 | xgl) x.Parent.SetAttributeValue(molex, rdel);
				x.Remove();
				return;
			}
			var tt3 = new DoAttribs(x, true);
			if (tt3.e != null) throw tt3.e;
			// Some decent script-based attributes and script-based elements as well...
			// Attributes in the attribute-building namespace or whose value starts with '@' are evaluated as scripts.
			var ccp = x.Attributes().Where(a => a.Name.NamespaceName == attribns || a.Value.StartsWith("@")).ToList();
			foreach (var at in ccp) {
				if (b == null) throw new Exception("A data context is required to evaluate the substitution value for attribute '" + at.Name.LocalName + "' in element '" + at.Parent.Name.LocalName + "'.");
				var rttt = RunCode(h, at.Value, b, shared);
				if (rttt is ConcealClass) { at.Remove(); continue; }
				// The attribute's own namespace refines the document default. omit-if-blank can
				// only switch keeping off, and required-always can only switch it on.
				var mnst = !blanker.omitattribute;
				if (mnst) {
					if (at.Name.NamespaceName == omitns) mnst = false;
				} else if (at.Name.NamespaceName == reqns) mnst = true;
				var xhm = rttt == null ? string.Empty : rttt.ToString();
				if (!mnst && xhm.Length == 0) {
					at.Remove();
					continue;
				}
				at.Value = xhm;
				// Helper-namespace attributes are rewritten without a namespace once evaluated, so
				// the output keeps only the plain attribute name.
				if (stripafter.Contains(at.Name.NamespaceName)) {
					at.Parent.SetAttributeValue((XName)at.Name.LocalName, at.Value);
					at.Remove();
				}
			}
			// Finally, we do a similar script layer with #text nodes to finalize any whole-element scripting.
			var ccn = x.Nodes().OfType<XText>().Where(k => k.Value.StartsWith("@")).ToList();
			foreach (var nds in ccn) {
				if (b == null) throw new Exception("A data context is required to evaluate a substitution script for element " + x.Name.LocalName);
				var rel = RunCode(h, nds.Value, b, shared);
				// A concealed text result removes the whole element, not just the text, so the
				// method returns without touching children.
				if (rel is ConcealClass) { x.Remove(); return; }
				var ssr = string.Empty;
				if (rel != null) ssr = rel.ToString();
				var yyt = nds as XCData;
				// CDATA cannot hold ordinary escaped text the same way, so it is swapped for a
				// plain text node holding the result.
				if (yyt == null) nds.Value = ssr;
				else yyt.ReplaceWith(new XText(ssr));
			}
			// Finally, finally, recurse for children.
			var qxu = x.Elements().ToList();
			// Children are processed after this element's own attributes and text, and from a
			// snapshot list, because processing may remove or replace them.
			foreach (var xel in qxu) _Process1Layer(h, xel, b, shared, blanker);
			// Strip doscript attributes, drop blank optional elements and remove the helper namespace from the element name.
			var e = tt3.userequired ?? !blanker.omitelement;
			x.Attributes().Where(a => a.Name.NamespaceName == doscriptns).Remove();
			// An element is dropped as blank only after its children are processed, since do
			// blocks inside it may have removed everything. Required elements always survive.
			if (!e && !x.HasElements && !x.HasAttributes && string.IsNullOrWhiteSpace(x.Value)) x.Remove();
			else if (x.Name.NamespaceName == reqns || x.Name.NamespaceName == omitns || tt3.qualify != null) {
				if (tt3.qualify != null) x.Name = XName.Get(x.Name.LocalName, tt3.qualify);
				else x.Name = XName.Get(x.Name.LocalName);
			}
			// Done
			return;
		}
		/// <summary>
		///     Just passed out of the "_Process1Layer" function.  The separation here
		///     is for separating the element name (may depend on "loopvar" data context)
		///     from the list of children elements (which may be more believable with
		///     a given data context).
		/// </summary>
		private static List<XElement> Process_Children(CT.IHandle h, XElement ofpar, CTDataProviderBase b, Dictionary<string, object> shared, string loopvar, blankhandling blanker) {
			// The loop variable is bound to the current item's data context before the children
			// run, so scripts in them see that item; the caller removes it once every repetition
			// is done.
			if (loopvar != null) shared[loopvar] = b;
			var nks = ofpar.Elements().ToList();
			foreach (var xel in nks) _Process1Layer(h, xel, b, shared, blanker);
			return ofpar.Elements().ToList();
		}
		/// <summary>
		///     (XML) Return the parsing exception if the data given by value is not valid XML, or null if it is,
		///     or a special exception message if the hand-fed data was null or blank.
		/// </summary>
		[BuiltIn]
		public static object BadXML(object env, params object[] actuals) {
			if (actuals.Length < 1) return new Exception("No argument was given");
			var x = actuals.First();
			if (x == null) return new Exception("Blank data is not valid xml");
			Exception x2 = x as Exception;
			if (x2 != null) return x2;
			var xe = x as XElement;
			if (xe != null) {
				// A built element reports the annotation left by Process, or null when none was
				// attached; it is never reparsed.
				return xe.Annotation<Exception>();
			}
			var xd = x as XDocument;
			if (xd != null) {
				return xd.Annotation<Exception>();
			}
			var y = x.ToString();
			if (string.IsNullOrWhiteSpace(y)) return new Exception("Blank data is not valid xml");
			try {
				var z = XDocument.Parse(y);
			} catch (Exception e2) {
				return e2;
			}
			return null;
		}

		/// <summary>
		///     (XML) Builds and returns some XML from the given pattern, using the current data context
		///     of the script environment.  Returns null if there is no script environment, or an
		///     Exception if the pattern is missing or cannot be processed.  A second argument
		///     containing "noschema" suppresses schema checking.
		/// </summary>
		[BuiltIn]
		public static object BuildXML(object env, params object[] actuals) {
			var myz = env as IDoEnvironment;
			if (myz == null) return null;
			var b = myz.DataContext as CTDataProviderBase;
			if (actuals.Length < 1) return new Exception("A generating pattern is required");
			var x = actuals[0];
			string s = null;
			if (x != null) s = x.ToString();
			bool suppressschema = false;
			// The option matches anywhere in the text, so "noschema,x" also suppresses schema
			// checking.
			if (actuals.Length > 1) suppressschema = ((Policy.Cast.ToString(actuals[1]) ?? string.Empty).Contains("noschema"));
			try {
				return Process(myz.FullHandle, s, b, suppressschema);
			} catch (Exception u) {
				return u;
			}
		}

		public const string doscriptns = "doscript"; // e.g., doscript:if, doscript:foreach in CATNIP Variable
		public const string omitns = "omit-if-blank";
		const string attribns = "build-attribute"; // e.g., attribute building through script
		public const string reqns = "required-always"; // This denotes element existence if no children and blank data or attributes denote

		private static HashSet<string> stripafter = new HashSet<string>(new[] { doscriptns, omitns, attribns, reqns });

		private static void AddException(Dictionary<string, object> d, Exception x) {
			if (d == null || x == null) return;
			object tmp = null;
			List<Exception> l = null;
			// A non-list value already stored under the key is replaced by a fresh list.
			if (!d.TryGetValue("document_errors", out tmp) || (l = tmp as List<Exception>) == null) {
				d["document_errors"] = l = new List<Exception>();
			}
			l.Add(x);
		}
	}
}

using CT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TorraVio
{
	/// <summary>
	/// The nested parts of a DNA document: the Wrap over a dna node (with the filter, activators
	/// and modifications an activation puts on it), the Marker/Markers that store a selection of
	/// wraps by node id ("N&lt;id&gt;" elements under a &lt;dna version&gt; element), and the
	/// headers and breadcrumbs that group the inputs.
	/// </summary>
	public partial class DnaDocument
	{
		/// <summary>Annotation of dna nodes under a DNU element.</summary>
		public class DoNotUse
		{
			public static readonly DoNotUse DNU = new DoNotUse();
		}

		/// <summary>Attribute changes carried by a marker and applied to a copy of its node.</summary>
		public class NodeMods
		{
			public XElement Changes;
			public void ApplyTo(XElement x)
			{
				if (x == null || Changes == null) return;
				foreach (var a in Changes.Attributes()) x.SetAttributeValue(a.Name, a.Value);
			}
		}

		static readonly HashSet<string> NodeKinds = new HashSet<string> { "i", "o", "struct", "template" };

		public class Wrap
		{
			public XElement X { get; private set; }
			public string FilterExpr;
			public string ConditionList;
			public HashSet<string> Sources;
			public NodeMods Mods;
			public string sortkey;
			public string nodepath;
			public BreadCrumb breadcrumb;
			public BreadCrumb morebread;
			List<Wrap> filtered = new List<Wrap>();
			public List<Wrap> FilteredChildren { get { return filtered; } set { filtered = value ?? new List<Wrap>(); } }

			public Wrap(XElement x) { X = x; }

			static int? IntAttr(XElement x, string name)
			{
				int i;
				var v = x?.Attribute(name)?.Value;
				if (v != null && int.TryParse(v, out i)) return i;
				return null;
			}
			bool IsTrue(string name) { return X?.Attribute(name)?.Value == "True"; }

			public int? Id { get { return IntAttr(X, "id"); } }
			public int? OrigId { get { return IntAttr(X, "origid"); } }
			public int Priority { get { return IntAttr(X, "prio") ?? 0; } }
			public string ElemType { get { return X?.Name.LocalName; } }
			public bool IsMain { get { return ElemType == "main"; } }
			public string DataPoint { get { return X?.Attribute("dpoint")?.Value; } }
			/// <summary>The data displacement a struct or template adds for the nodes inside it.</summary>
			public string More { get { return ElemType == "struct" || ElemType == "template" ? X.Attribute("path")?.Value : null; } }
			public string TemplateFor { get { return X?.Attribute("for")?.Value; } }
			/// <summary>The node is a list; the wrap stands for the whole list unless its filter names an item.</summary>
			public bool _IsList { get { return IsTrue("list"); } }
			public bool IsList { get { return _IsList && !(FilterExpr ?? string.Empty).Any(char.IsDigit); } }
			public bool Partial { get { return IsTrue("partial"); } }
			public bool IsShowable { get { return IsTrue("showable"); } }
			public bool ForGuest { get { return IsTrue("forguest"); } }
			public bool Flatten { get { return X?.Attribute("flatten")?.Value != "False"; } }

			/// <summary>The usable dna nodes under this one, as new wraps.</summary>
			public List<Wrap> Children
			{
				get { return X?.Elements().Where(e => NodeKinds.Contains(e.Name.LocalName) && Usable(e)).Select(e => new Wrap(e)).ToList(); }
			}

			/// <summary>
			/// The path steps this node stands for: dpoint for i and o, path for struct and template
			/// (none when it has no path); null for other nodes, which no query can reach.
			/// </summary>
			public SteppedString.Step[] Segments(DnaDocument doc)
			{
				string p;
				if (ElemType == "i" || ElemType == "o") p = DataPoint;
				else if (ElemType == "struct" || ElemType == "template" || IsMain)
				{
					p = X.Attribute("path")?.Value;
					if (string.IsNullOrEmpty(p)) return new SteppedString.Step[0];
				}
				else return null;
				if (string.IsNullOrEmpty(p)) return null;
				return new SteppedString(p).mysteps;
			}

			/// <summary>A method: DnaDocument.ApplyFilter hands it to PeelOne as a Func&lt;string&gt;.</summary>
			public string IdChain()
			{
				var s = (Id ?? OrigId ?? 0) + (FilterExpr ?? string.Empty);
				if (!FilteredChildren.Any()) return s;
				return s + "/(" + string.Join(",", FilteredChildren.Select(c => c.IdChain()).ToArray()) + ")";
			}
			public string DeepPath
			{
				get
				{
					var s = JoinPath((X?.Attribute("dpoint") ?? X?.Attribute("path"))?.Value ?? ("N" + (Id ?? OrigId ?? 0)), FilterExpr);
					if (!FilteredChildren.Any()) return s;
					return s + "{" + string.Join(",", FilteredChildren.Select(c => c.DeepPath).ToArray()) + "}";
				}
			}

			public static bool SameWrap(Wrap a, Wrap b)
			{
				if (a == null || b == null) return a == b;
				return a.X == b.X && string.Equals(a.FilterExpr ?? string.Empty, b.FilterExpr ?? string.Empty);
			}
			class WrapComparer : IEqualityComparer<Wrap>
			{
				public bool Equals(Wrap a, Wrap b) { return SameWrap(a, b); }
				public int GetHashCode(Wrap w) { return w?.X == null ? 0 : w.X.GetHashCode(); }
			}
			public static readonly IEqualityComparer<Wrap> Cmp = new WrapComparer();

			/// <summary>Adds the other wrap's selection (children and activators) to this one.</summary>
			public void Merge(Wrap w)
			{
				if (w == null || w == this) return;
				if (w.Sources != null)
				{
					if (Sources == null) Sources = new HashSet<string>(w.Sources);
					else Sources.UnionWith(w.Sources);
				}
				foreach (var c in w.FilteredChildren)
				{
					var mine = FilteredChildren.FirstOrDefault(k => SameWrap(k, c));
					if (mine == null) FilteredChildren.Add(c);
					else mine.Merge(c);
				}
			}

			public IEnumerable<Wrap> FilteredDescendants(Func<Wrap, bool> pred)
			{
				foreach (var c in FilteredChildren.Where(pred))
				{
					yield return c;
					foreach (var d in c.FilteredDescendants(pred)) yield return d;
				}
			}

			/// <summary>A copy over a copy of the node (which keeps its id as origid), so prefixing leaves the dna alone.</summary>
			public Wrap Clone() { return Clone(FilteredChildren.Select(c => c.Clone()).ToList()); }
			public Wrap Clone(List<Wrap> children)
			{
				var x = new XElement(X);
				if (x.Attribute("origid") == null && x.Attribute("id") != null) x.SetAttributeValue("origid", x.Attribute("id").Value);
				return new Wrap(x)
				{
					FilterExpr = FilterExpr, ConditionList = ConditionList, Mods = Mods,
					Sources = Sources == null ? null : new HashSet<string>(Sources),
					sortkey = sortkey, nodepath = nodepath, breadcrumb = breadcrumb, morebread = morebread,
					FilteredChildren = children,
				};
			}

			/// <summary>Puts a prefix in front of the node's data point (or path); false when it has neither.</summary>
			public bool PrefixMod(string withstr)
			{
				var a = X?.Attribute("dpoint") ?? X?.Attribute("path");
				if (a == null) return false;
				DnaDocument.PrefixMod(a, withstr);
				return true;
			}

			/// <summary>A copy of the node with its modifications, activators and item filter applied.</summary>
			public XElement ConditionalizedXml()
			{
				var x = new XElement(X);
				Mods?.ApplyTo(x);
				x.SetAttributeValue("activators", ToSingleString(Sources));
				var a = x.Attribute("dpoint") ?? x.Attribute("path");
				if (a != null && !string.IsNullOrEmpty(FilterExpr)) a.Value = JoinPath(a.Value, FilterExpr);
				return x;
			}

			public override string ToString() { return ElemType + " " + IdChain(); }
		}

		public class Marker
		{
			public int id;
			public string filt;
			public string conditionlist;
			public string activators;
			public NodeMods mods;
			public XElement direct;
			public List<Marker> children;

			static readonly Regex NodeName = new Regex(@"^N(\d+)$");
			public static bool IsMarker(XElement x) { return NodeName.IsMatch(x.Name.LocalName); }

			public static Marker Deserialize(XElement mk, DnaDocument doc)
			{
				var m = NodeName.Match(mk.Name.LocalName);
				if (!m.Success) throw new Exception("Not a dna marker: <" + mk.Name.LocalName + ">");
				var ret = new Marker
				{
					id = int.Parse(m.Groups[1].Value),
					filt = mk.Attribute("filt")?.Value,
					conditionlist = mk.Attribute("conditions")?.Value,
					activators = mk.Attribute("activators")?.Value,
					direct = mk.Element("direct")?.Elements().FirstOrDefault(),
				};
				var mods = mk.Element("mods");
				if (mods != null) ret.mods = new NodeMods { Changes = mods };
				var kids = mk.Elements().Where(IsMarker).Select(k => Deserialize(k, doc)).ToList();
				if (kids.Any()) ret.children = kids;
				return ret;
			}

			public XElement Serialize()
			{
				var x = new XElement("N" + id);
				x.SetAttributeValue("filt", filt);
				x.SetAttributeValue("conditions", conditionlist);
				x.SetAttributeValue("activators", activators);
				if (mods?.Changes != null) x.Add(new XElement("mods", mods.Changes.Attributes()));
				if (direct != null) x.Add(new XElement("direct", direct));
				if (children != null) x.Add(children.Select(c => c.Serialize()));
				return x;
			}
		}

		public class Markers : List<Marker>
		{
			public string Ver;

			public void Deserialize(XElement mks, DnaDocument doc)
			{
				if (mks == null) return;
				if (mks.Name.LocalName != "dna" && mks.nsElement("dna") != null) mks = mks.nsElement("dna");
				Ver = mks.Attribute("version")?.Value;
				AddRange(mks.Elements().Where(Marker.IsMarker).Select(k => Marker.Deserialize(k, doc)));
			}
			public void Deserialize(string mks, DnaDocument doc)
			{
				if (string.IsNullOrWhiteSpace(mks)) return;
				Deserialize(XElement.Parse(mks), doc);
			}
			public XElement Serialize()
			{
				var x = new XElement("dna");
				x.SetAttributeValue("version", Ver);
				x.Add(this.Select(m => m.Serialize()));
				return x;
			}

			/// <summary>
			/// Adds the markers of more into tot: markers with the same key (DnaDocument.MarkerKey)
			/// become one, their activators joined (ALWAYS wins) and their children combined in turn;
			/// two markers on one list node that filter differently stand for the whole list.
			/// </summary>
			public static void Combine(Markers tot, Markers more, DnaDocument doc)
			{
				if (tot == null || more == null) return;
				CombineInto(tot, more, doc);
			}
			static void CombineInto(List<Marker> tot, IEnumerable<Marker> more, DnaDocument doc)
			{
				foreach (var m in more)
				{
					var key = doc.MarkerKey(m);
					var had = tot.FirstOrDefault(t => doc.MarkerKey(t) == key);
					if (had == null)
					{
						tot.Add(m);
						continue;
					}
					if (had.filt != m.filt) had.filt = null;
					var acts = FromSingleString(had.activators);
					var macts = FromSingleString(m.activators);
					if (acts == null || macts == null) had.activators = null;
					else
					{
						acts.UnionWith(macts);
						had.activators = ToSingleString(acts);
					}
					if (m.children != null)
					{
						if (had.children == null) had.children = new List<Marker>();
						CombineInto(had.children, m.children, doc);
					}
				}
			}
		}

		public class HeaderInfo
		{
			public HeaderUse usage;
			public string Static;
			public int scriptnode;
			public int sourcenode;
			public string displacement;
			public string ancestry;
			/// <summary>A header says something when it has a static text or a script node.</summary>
			public bool Useful { get { return !string.IsNullOrWhiteSpace(Static) || scriptnode > 0; } }
			public override string ToString() { return Static ?? ("N" + scriptnode); }
		}

		/// <summary>The headers above an input, outermost first; equal when they hold the same headers.</summary>
		public class BreadCrumb : List<HeaderInfo>
		{
			public BreadCrumb() { }
			public BreadCrumb(IEnumerable<HeaderInfo> from) : base(from) { }

			public static BreadCrumb Extend(BreadCrumb parent, HeaderInfo h)
			{
				var b = parent == null ? new BreadCrumb() : new BreadCrumb(parent);
				b.Add(h);
				return b;
			}
			public override bool Equals(object obj)
			{
				var b = obj as BreadCrumb;
				return b != null && this.SequenceEqual(b);
			}
			public override int GetHashCode()
			{
				return this.Aggregate(17, (h, i) => h * 31 + (i == null ? 0 : i.GetHashCode()));
			}
			public override string ToString() { return string.Join(" / ", this.Select(h => h?.ToString()).ToArray()); }
		}

		public partial class FormPageOrdLevel
		{
			/// <summary>0 the page binding, 1 the beta and 2 the alpha level of GetLevel.</summary>
			public byte level;
		}
	}
}

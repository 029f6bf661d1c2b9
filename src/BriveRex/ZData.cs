/*
 * Turns a script into an XML list. Each result goes into a "v" element, annotated with that
 * result, under a "z" root. When a ZParent is set, the parent expands first. Each of its "v" nodes
 * is then replaced by this script's expansion, run on the provider annotated on that node. The
 * inherited Def attached property picks a ZData for an element and is mirrored into that element's
 * shadow.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Markup;
using CTData;
using CT;
using CommonExtensions;

namespace BriveRex
{
	[ContentProperty("MyZScript")]
	public class ZData : FrameworkElement
	{
		public ZData ZParent { get; set; }
		public string Script { get { return MyZScript; } set { MyZScript = value; } }
		public string MyZScript { get; set; }

		public static readonly System.Windows.DependencyProperty DefProperty = System.Windows.DependencyProperty.RegisterAttached("Def", typeof(ZData), typeof(System.Windows.UIElement), new System.Windows.FrameworkPropertyMetadata(null, System.Windows.FrameworkPropertyMetadataOptions.Inherits | System.Windows.FrameworkPropertyMetadataOptions.AffectsRender, DependencyShadow.Shadow));
		public static ZData GetDef(UIElement u)
		{
			// Reads the shadow cache first. A null or default value falls back to a read through
			// the dispatcher.
			return u.GetShadowValue<ZData>(DefProperty);
		}
		public static void SetDef(UIElement u, ZData elem)
		{
			if (u == null) return;
			u.SetValue(DefProperty, elem);
		}

		internal XElement _Expand(Handle h, CTDataProviderBase b)
		{
			var e = Empty();
			if (b == null) return e;
			if (string.IsNullOrEmpty(MyZScript)) return e;
			var newv = b.ConvertToList(b.ExecuteScriptAsync("ZData Script", h, MyZScript));
			// A null result still produces a "v" element, only without an annotation, so the
			// number of "v" nodes equals the number of results.
			e.Add(newv.Select(l => { var r = new XElement("v"); if (l != null) r.AddAnnotation(l); return r; }));
			return e;
		}

		public XElement Expand(Handle h, CTDataProviderBase b)
		{
			if (ZParent != null)
			{
				var r = ZParent.Expand(h, b);
				// The list is copied before ReplaceWith changes the tree. A node without a
				// provider annotation becomes an empty "z". For example, a parent result of [p1,
				// null] gives z(v, v), which becomes z(z(p1's results), z).
				var all = (from n in r.Descendants("v") where true select n).ToList();
				for(int i = 0; i < all.Count; i++)
				{
					var n = all[i];
					var dpb = n.Annotation<CTDataProviderBase>();
					var ex = _Expand(h, dpb);
					n.ReplaceWith(ex);
				}
				return r;
			}
			// Without a parent, the script runs once on b.
			return _Expand(h, b);
		}

		public static XElement Empty()
		{
			return new XElement("z");
		}
	}
}

/*
 * Walks WPF trees lazily by mixing logical and visual links. The children of a node are the union
 * of its logical and visual children. Its parents are the union of its logical, visual and
 * templated parents. Descendants and Ancestors recurse through these sets. Descendants removes
 * repeats only within each level's Union, while Ancestors also applies Distinct. WalkVisual
 * follows visual children only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CT;

namespace BriveRex
{
    public static class VisualExtension
    {
        static IEnumerable<DependencyObject> VisualChildren(DependencyObject start)
        {
            var fe = start as UIElement;
            // Only UIElements are asked for visual children. Any other object, Visual3D included,
            // yields nothing.
            if (fe == null) yield break;
			for (int max = VisualTreeHelper.GetChildrenCount(fe), c = 0; c < max; c++)
				yield return VisualTreeHelper.GetChild(fe, c);
         }
		 public static IEnumerable<DependencyObject> Empty()
		 {
			 yield break;
		 }
		 static IEnumerable<DependencyObject> Single(DependencyObject t)
		 {
			 if (t != null)
				  yield return t;
		 }
		 public static IEnumerable<DependencyObject> Children(DependencyObject o)
		 {
			 if (o == null) return Empty();
			 var lt = LogicalTreeHelper.GetChildren(o).OfType<DependencyObject>();
			 // Union drops an element that is both a logical and a visual child, so it appears
			 // once at this level.
			 return lt.Union(VisualChildren(o));
		 }
		 public static IEnumerable<DependencyObject> Descendants(this DependencyObject o)
		 {
			 if (o == null) return Empty();
			 var ch = Children(o);
			 // Each child yields itself and then its own subtree, which gives a depth-first,
			 // pre-order sequence.
			 return ch.SelectMany(a => VisualDescendantsOrSelf(a));
		 }
		 public static IEnumerable<DependencyObject> VisualDescendantsOrSelf(this DependencyObject o)
		 {
			 if (o == null) return Empty();
			 return Single(o).Concat(Descendants(o));
		 }

		 /// <summary>
		 /// Searches depth-first and returns true as soon as oneach accepts a node. The top node
		 /// itself is never tested.
		 /// </summary>
		 public static bool WalkVisual(DependencyObject top, Func<DependencyObject, bool> oneach)
		 {
			 var s = VisualChildren(top);
			 foreach (var c in s)
			 {
				 if (oneach(c))
					 return true;
				 if (WalkVisual(c, oneach))
					 return true;
			 }
			 return false;
		 }

		 internal static IEnumerable<DependencyObject> Parents(DependencyObject o)
		 {
			 if (o == null) return VisualExtension.Empty();
			 var l = LogicalTreeHelper.GetParent(o);
			 // Single drops a null logical parent. The visual parent is added only for a Visual or
			 // Visual3D, and the templated parent only for a FrameworkElement.
			 return Single(l).Union(VisTempl(o));
		 }
		 internal static IEnumerable<DependencyObject> VisTempl(DependencyObject o)
		 {
			 if (o is Visual || o is Visual3D)
			 {
				 return Single(VisualTreeHelper.GetParent(o)).Union(Templ(o));
			 }
			 return Templ(o);
		 }
		 internal static IEnumerable<DependencyObject> Templ(DependencyObject o)
		 {
				var s = o as FrameworkElement;
				return Single(s?.TemplatedParent);
		 }
		 public static IEnumerable<DependencyObject> Ancestors(this DependencyObject o)
		 {
			 if (o == null) return Empty();
			 var parents = Parents(o);
			 // Distinct is needed because the logical, visual and templated chains can reach the
			 // same ancestor.
			 return parents.SelectMany(item => VisualAncestorsOrSelf(item)).Distinct();
		 }
		 public static IEnumerable<DependencyObject> VisualAncestorsOrSelf(this DependencyObject o)
		 {
			 if (o == null) return Empty();
			 return Single(o).Concat(Ancestors(o));
		 }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CT;
using CommonExtensions;

namespace BriveRex
{
	public static class FrameworkExtensions
	{
		/// <summary>
		/// Finds a named element in the logical tree
		/// </summary>
		public static object FindXamlName(this DependencyObject within, string identifier)
		{
			return LogicalTreeHelper.FindLogicalNode(within, identifier);
		}

		/// <summary>
		/// Sets focus onto an element, if it is possible, i.e. if appropriate
		/// </summary>
		/// <param name="onto">Element that user is playing with</param>
		public static bool ForceFocus(this UIElement onto, bool reqtabstop)
		{
			if (onto == null) return false;
			if (!onto.Focusable) return false;
			if (onto.Visibility != Visibility.Visible) return false;
			// A zero DesiredSize means layout gave the element no room, so focus is refused even
			// when Visibility is Visible.
			if (onto.DesiredSize.Width == 0 || onto.DesiredSize.Height == 0) return false;
			if (onto is INotEligibleForFocus) return false;			
			if (onto is Output) return false;
			if (onto is Panel) return false;
			if (onto is ContentControl)
			{
				if (!(onto is Button) && !(onto is CheckBox))
					return false;
			}
			if (reqtabstop)
			{
				var ontoc = onto as Control;
				// Elements that are not Controls have no IsTabStop property, so the attached
				// KeyboardNavigation value is read instead.
				if (ontoc == null)
				{ if (!KeyboardNavigation.GetIsTabStop(onto)) return false; }
				else
				{ if (!ontoc.IsTabStop) return false; }
			}
			bool a = onto.Focus();
			return a;
		}
		static void onto_LostFocus(object sender, RoutedEventArgs e)
		{
			var o = sender as UIElement;
			if (o != null)
				o.LostFocus -= onto_LostFocus;
		}
		public static void RemoveFromParent(this FrameworkElement u)
		{
			if (u == null) return;
			var p = u.Parent as Panel;
			if (p != null)
			{
				p.Children.Remove(u);
				return;
			}
			var cc = u.Parent as ContentControl;
			if (cc != null)
				cc.Content = null;
		}

		/// <summary>
		/// Set focus onto one of an object itself or its visual children.
		/// </summary>
		public static bool SetFocusWithin(this UIElement selected)
		{
			var r = SetFocusOnOrWithin(selected, false);
			return r != null;
		}
		/// <summary>
		/// Set focus onto one of an object itself or its visual children.
		/// </summary>
		/// <param name="reqtabstop">Force the stop also to be tab accessible</param>
		/// <returns>true if focus was successfully set onto one of the elements</returns>
		public static bool SetFocusWithin(this UIElement selected, bool reqtabstop)
		{
			var r = SetFocusOnOrWithin(selected, reqtabstop);
			return r != null;
		}

		/// <summary>
		/// Set focus onto one of an object itself or its visual children.
		/// </summary>
		/// <param name="reqtabstop">Force the stop also to be tab accessible</param>
		/// <returns>The element that focus was set upon, or null if focus was not set on any element</returns>
		public static UIElement SetFocusOnOrWithin(this UIElement selected, bool reqtabstop)
		{
			return VisualExtension.VisualDescendantsOrSelf(selected).OfType<UIElement>().Where(a => a.ForceFocus(reqtabstop)).FirstOrDefault();
		}

		/// <summary>
		/// A non-default shadow value wins. A value equal to default(T), such as null, 0 or false,
		/// is read again from the live property, so a real default never short-circuits.
		/// </summary>
		public static T GetShadowValue<T>(this UIElement u, DependencyProperty p)
	   {
		  if (u == null || p == null) return default(T);
		  var ds = u as IDependencyShadow;
		  if (ds != null && ds.general_dependencies != null)
		  {
			 var r = ds.general_dependencies.GetValue<T>(ForceWait.Handle, p);
			 if (!object.Equals(r, default(T)))
				return r;
		  }
		  return u.GetValueIMT<T>(p); 
	  }

		/// <summary>
		/// The property is read on the element's dispatcher with a wait of three seconds. A null
		/// result or a value of another type comes back as default(T).
		/// </summary>
		public static T GetValueIMT<T>(this UIElement item, DependencyProperty p)
		{
			if (item == null) return default(T);
			if (p == null) return default(T);
			var uid = item.Dispatcher;
			object o = null;
			if (uid != null)
			{
				o = DispatcherExtensions.ImmediateSend(uid, new TimeSpan(0, 0, 3), new Func<DependencyProperty, object>(item.GetValue), p);
			}
			else { try { o = item.GetValue(p); } catch { } }
			if (o == null) return default(T);
			if (o is T) return (T)o;
			return default(T);
		}

		/// <summary>
		/// Scrolls the list's own ScrollViewer (found once, then kept in cache) to a vertical offset.
		/// </summary>
		public static void ScrollVertical(this FrameworkElement list, double offset, ref ScrollViewer cache)
		{
			if (cache == null) cache = VisualExtension.VisualDescendantsOrSelf(list).OfType<ScrollViewer>().FirstOrDefault();
			cache?.ScrollToVerticalOffset(offset);
		}

	}
	public static class WindowExtensions
	{
		/// <summary>
		/// Show alone can leave the window minimized or behind its owner. Restoring, focusing the
		/// owner and then activating again brings it to the front.
		/// </summary>
		public static void ShowReliably(this System.Windows.Window w)
		{
			w.Show();
			if (w.WindowState == System.Windows.WindowState.Minimized)
				w.WindowState = System.Windows.WindowState.Normal;
			w.Activate();
			if (w.Owner != null)
				w.Owner.Focus();
			w.Focus();
			w.Activate();
		}
	}
}

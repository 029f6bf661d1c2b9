using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;

using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BriveRex {
	using Math = System.Math;
    /// <summary>
    ///Puts form elements in Z Order so that the one that's most recently brought to top
    ///is the one that is visibly on top.
    ///
    ///Do not call these methods from more than one thread simultaneously. This is considered
    ///an application-level, main-thread exclusive function; calls made off the main thread
    ///are passed on to the main thread.
    /// </summary>
    public static class ZOrderManager {
        /// <summary>
        /// Maps each tracked element to the Z index last assigned to it here; the largest value
        /// marks the top element. Elements enter only through TopOfZOrder or GetIntoZOrder and
        /// leave only through BottomOfZOrder.
        /// </summary>
        private static Dictionary<FrameworkElement, int> atzorders = new Dictionary<FrameworkElement, int>();

        /// <summary>
        ///Brings the passed element to the top of Z order, and assigns a Z Order to it based
        ///on whichever element is currently top. 
        /// </summary>
        public static void TopOfZOrder(FrameworkElement g) {
            if(g == null) return;
            // Calls off the main thread are re-queued onto it and this call returns at once, so
            // the caller cannot assume the element is on top when it returns.
            if(!CT.TrackedJob.IsInMainThread())
                CT.TrackedJob.InMainThread(() => TopOfZOrder(g));
            else {
                // A hidden element brought to the top is made visible first, so the element the
                // user sees in front is the one that was raised.
                if(g.Visibility != Visibility.Visible) {
                    g.Visibility = Visibility.Visible;
                }
                FrameworkElement current_top = null;
                // With nothing tracked yet, the first element gets 200 + 1 = 201; after that each
                // raise is one above the current maximum, so with tops of 205 and 207 the next
                // raised element gets 208.
                int topz = 200;
                if(atzorders.Any()) {
                    topz = atzorders.Values.Max();
                    // If two entries share the maximum, the first one enumerated counts as the
                    // top.
                    current_top = atzorders.Where(a => a.Value == topz).Select(a => a.Key).FirstOrDefault();
                }
                // Raising the element that is already on top returns before any index change or
                // event, so handlers do not fire for a no-op.
                if(current_top == g) return;
                topz += 1;
                g.SetValue(Panel.ZIndexProperty, topz);
                atzorders[g] = topz;

                // Events go out in this order: the new top hears MovedToTop, the old top hears
                // NotAtTop, then every tracked element, including both, hears ZOrderChanged.
                g.RaiseEvent(new RoutedEventArgs(MovedToTopEvent, g));
                if(current_top != null) current_top.RaiseEvent(new RoutedEventArgs(NotAtTopEvent, current_top));
                // Keys are copied so that handlers which change the Z order while the events are
                // raised do not break the enumeration.
                var keys = atzorders.Keys.ToList();
                foreach(var fe in keys) fe.RaiseEvent(new RoutedEventArgs(ZOrderChangedEvent, fe));
            }
        }

        /// <summary>
        /// Adds the supplied element to the Z Order, at a level just above the current minimum
        /// for any element in the collection, unless the element is already in the Z Order
        /// collection.  If the collection is empty, this element is given priority by 
        /// TopOfZOrder() instead.
        /// </summary>
        /// <param name="minimum"></param>
        public static void GetIntoZOrder(FrameworkElement minimum) {
            if(minimum == null) return;
            if(!CT.TrackedJob.IsInMainThread())
                CT.TrackedJob.InMainThread(() => GetIntoZOrder(minimum));
            else {
                // An element that is already tracked keeps its place; this method never moves one.
                if(InZOrder(minimum)) return;
                // The first element of an empty set goes to the top instead, so that it also
                // receives MovedToTop.
                if(!atzorders.Any()) {
                    TopOfZOrder(minimum);
                    return;
                }
                // New entries go one below the current minimum, so with a minimum of 199 the added
                // element gets 198 and lands behind everything tracked.
                int botz = atzorders.Values.Min() - 1;
                minimum.SetValue(Panel.ZIndexProperty, botz);
                atzorders[minimum] = botz;
                minimum.RaiseEvent(new RoutedEventArgs(ZOrderChangedEvent, minimum));

            }
        }

        /// <summary>
        ///Watch for changes to the global ZOrder
        /// </summary>
        public static readonly RoutedEvent MovedToTopEvent = EventManager.RegisterRoutedEvent
            ("MovedToTop", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZOrderManager));

        /// <summary>
        /// Adds a handler for the MovedToTop attached event
        /// </summary>
        public static void AddMovedToTopHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.AddHandler(MovedToTopEvent, handler);
        }

        /// <summary>
        /// Removes a handler for the MovedToTop attached event
        /// </summary>
        public static void RemoveMovedToTopHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.RemoveHandler(MovedToTopEvent, handler);
        }

        /// <summary>
        /// Watch to see when a window gets dismissed, this event will be raised after the Dismiss function
        /// has finished executing.  The event allows for last minute messages to be sent between windows
        /// and prevents this from happening further down the stack through changing z order events.
        /// </summary>
        public static readonly RoutedEvent DismissedEvent = EventManager.RegisterRoutedEvent
            ("Dismissed", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZOrderManager));

        /// <summary>
        /// Adds a handler for the Dismissed attached event
        /// </summary>
        public static void AddDismissedHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.AddHandler(DismissedEvent, handler);
        }

        /// <summary>
        /// Removes a handler for the Dismissed attached event
        /// </summary>
        public static void RemoveDismissedHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.RemoveHandler(DismissedEvent, handler);
        }

        
        /// <summary>
        ///Watch to see if an element ever loses the top of Z order
        /// </summary>
        public static readonly RoutedEvent NotAtTopEvent = EventManager.RegisterRoutedEvent
            ("NotAtTop", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZOrderManager));
        /// <summary>
        /// Adds a handler for the NotAtTop attached event
        /// </summary>
        public static void AddNotAtTopHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.AddHandler(NotAtTopEvent, handler);
        }
        /// <summary>
        /// Removes a handler for the NotAtTop attached event
        /// </summary>
        public static void RemoveNotAtTopHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.RemoveHandler(NotAtTopEvent, handler);
        }

        /// <summary>
        /// Off the main thread the answer is fetched synchronously from the main thread. Null, an
        /// untracked element or an empty set gives false.
        /// </summary>
        public static bool IsTop(FrameworkElement f) {
            if(!CT.TrackedJob.IsInMainThread())
                return CT.TrackedJob.GetInMainThread(() => IsTop(f));
            if(f == null || !atzorders.Any()) return false;
            int topz = -200;
            if(!atzorders.TryGetValue(f, out topz)) return false;

            return topz == atzorders.Values.Max();
        }

        /// <summary>
        /// Off the main thread the answer is fetched synchronously from the main thread; null gives
        /// false.
        /// </summary>
        public static bool InZOrder(FrameworkElement f) {
            if(!CT.TrackedJob.IsInMainThread())
                return CT.TrackedJob.GetInMainThread(() => InZOrder(f));
            if(f == null || !atzorders.Any()) return false;

            return atzorders.ContainsKey(f);
        }

        public static readonly RoutedEvent ZOrderChangedEvent = EventManager.RegisterRoutedEvent
            ("ZOrderChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ZOrderManager));
        /// <summary>
        /// Adds a handler for the ZOrderChanged attached event
        /// </summary>
        public static void AddZOrderChangedHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.AddHandler(ZOrderChangedEvent, handler);
        }

        /// <summary>
        /// Removes a handler for the ZOrderChanged attached event
        /// </summary>
        public static void RemoveZOrderChangedHandler(DependencyObject d, RoutedEventHandler handler) {
            UIElement uie = d as UIElement;
            if(uie != null) uie.RemoveHandler(ZOrderChangedEvent, handler);
        }

        /// <summary>
        /// Marks the click handled when it raises the element, so the first click on a background
        /// panel only brings it forward and does not reach the control under the pointer.
        /// </summary>
        public static void PreviewMouseHandler(object sender, MouseButtonEventArgs e) {
            FrameworkElement f = sender as FrameworkElement;
            if (f == null) return;
            if (ZOrderManager.IsTop(f)) {
                e.Handled = false;
                return;
            }
            ZOrderManager.TopOfZOrder(f);
            e.Handled = true;
        }
        
        /// <summary>
        /// This event handler passes the event through if the sender is alread at the top
        /// of the Z order, otherwise it passes the event through and then tells the sender
        /// to move itself to the top of the Z order
        /// </summary>
        public static void PreviewMouseHandlerPassThru(object sender, MouseButtonEventArgs e) {
            // Same as PreviewMouseHandler except the click is never marked handled, so it still
            // reaches the control under the pointer after the raise.
            FrameworkElement f = sender as FrameworkElement;
            if(f == null) return;
            if(ZOrderManager.IsTop(f)) {
                e.Handled = false;
                return;
            }
            ZOrderManager.TopOfZOrder(f);
            e.Handled = false;
        }

        /// <summary>
        /// Demotes an element from being at the top of z order to being just below
        /// the highest currently assigned value.  Does nothing if the current element
        /// is not at the top of z order.
        /// </summary>
        /// <param name="demoted"></param>
        public static void Demote(FrameworkElement demoted) {
            if(!CT.TrackedJob.IsInMainThread())
                CT.TrackedJob.InMainThread(() => Demote(demoted));
            else {
                // Only the top element can be demoted; otherwise, or when it is the only tracked
                // element, nothing changes.
                if(!IsTop(demoted)) return;
                var others = atzorders.ToList();
                others.RemoveAll(kv => kv.Key == demoted);
                if(!others.Any()) return;
                // Sorts the others by descending Z so that the first one is the runner-up, which
                // EnsureBelow then places above the demoted element.
                others.Sort((kv1, kv2) => Math.Sign(kv2.Value - kv1.Value));
                EnsureBelow(others.First().Key, demoted);
            }
        }

        /// <summary>
        /// Removes an element from the Z order and sends it to the bottom, raising the
        /// Dismissed event and moving the next highest element to the top if needed.
        /// </summary>
        public static void BottomOfZOrder(FrameworkElement gdown) {
            if(gdown == null) return;
            if(!CT.TrackedJob.IsInMainThread())
                CT.TrackedJob.InMainThread(() => BottomOfZOrder(gdown));
            else {
                // An untracked element is still pushed to -100 and told ZOrderChanged, so callers
                // may dismiss without checking membership. Dismissed is not raised for it.
                if(!atzorders.Any() || !atzorders.ContainsKey(gdown)) {
                    gdown.SetValue(Panel.ZIndexProperty, (int) -100);
                    gdown.RaiseEvent(new RoutedEventArgs(ZOrderChangedEvent));
                    return;
                }
                int topz = atzorders.Values.Max();
                var current_top = atzorders.Where(a => a.Value == topz).Select(a => a.Key).FirstOrDefault();
                bool demoting_top = (current_top == gdown);
                FrameworkElement newtop = null;

                // The entry is removed before the new top is chosen, so the dismissed element
                // cannot be picked again.
                atzorders.Remove(gdown);
                if(demoting_top) {
                    // The next top keeps its existing Z value; it is not renumbered, and it is
                    // only announced as the new top.
                    newtop = atzorders.OrderByDescending(atz => atz.Value).Select(atz => atz.Key).FirstOrDefault();
                }
                // Only the remaining elements are listed here, so gdown hears ZOrderChanged once,
                // from its own raise below.
                var keys = atzorders.Keys.ToList();
                // -100 sits below the 200-based values that TopOfZOrder starts from, but
                // GetIntoZOrder can assign values below it.
                gdown.SetValue(Panel.ZIndexProperty, (int) -100);
                // Dismissed is raised before NotAtTop and the Z-order change notices, so that
                // dismissal handlers run first.
                gdown.RaiseEvent(new RoutedEventArgs(DismissedEvent, gdown));
                if(demoting_top) gdown.RaiseEvent(new RoutedEventArgs(NotAtTopEvent, gdown));
                gdown.RaiseEvent(new RoutedEventArgs(ZOrderChangedEvent, gdown));
                if(newtop != null) newtop.RaiseEvent(new RoutedEventArgs(MovedToTopEvent, newtop));
                foreach(var fe in keys) fe.RaiseEvent(new RoutedEventArgs(ZOrderChangedEvent, fe));
            }
        }
      
        /// <summary>
        /// Promotes an element to being below the top of the z order, specifically, just above
        /// the demoted element.  Does nothing unless both elements are in the z order and the
        /// promoted element is currently below the demoted element.
        /// </summary>
        public static void EnsureBelow(FrameworkElement promote, FrameworkElement demote) {
            if(!CT.TrackedJob.IsInMainThread())
                CT.TrackedJob.InMainThread(() => EnsureBelow(promote, demote));
            else {
                int promotez=0;
                int demotez=0;
                //fail if either aren't part of the z-order group
                if(!atzorders.TryGetValue(promote, out promotez)) return;
                if(!atzorders.TryGetValue(demote, out demotez)) return;
                // Only an element that is currently lower can be promoted; equal or higher values
                // return without change.
                if(!(promotez<demotez)) return;

                // If demote is on top, promote goes to a new maximum instead of swapping, so the
                // normal top events fire; demote keeps its value, which is now second highest.
                if(IsTop(demote)) {
                    //promote the supposed to be demoted one to be at top
                    TopOfZOrder(promote);
                } else {
                    // Below the top the two Z values are swapped, so no other element's index
                    // changes, and MovedToTop and NotAtTop are not raised.
                    atzorders[promote] = demotez;
                    promote.SetValue(Panel.ZIndexProperty, demotez);
                    atzorders[demote] = promotez;
                    demote.SetValue(Panel.ZIndexProperty, promotez);
                    foreach(var fe in new FrameworkElement[] { promote, demote })
                        fe.RaiseEvent(new RoutedEventArgs(ZOrderChangedEvent, fe));
                }
            }
        }
    }
}

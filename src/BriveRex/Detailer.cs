/*
 * OneVisibleManager keeps, for each group name, a weak reference to the member currently shown,
 * and joining a group demotes the previous member through IDemoted. Detailer, a ContentControl,
 * and Detailer2, a Border, are collapsible panels that join their Group when opened, so opening
 * one closes the other panel in the same group. Detailer builds its content lazily from
 * FillWithContent and switches Visibility directly. Detailer2 animates the vertical scale of its
 * LayoutTransform in steps and loads its child from the overridable DeferredContent on first
 * expansion. Both then retry moving keyboard focus into themselves a few times.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using CT;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace BriveRex
{
    public static class OneVisibleManager
    {
        public interface IDemoted { void Demote(); }
        /// <summary>
        /// Weak references keep this registry from holding closed panels alive.
        /// </summary>
        private static Dictionary<string, WeakReference> groups = new Dictionary<string, WeakReference>();
        /// <summary>
        /// Called on every join so entries whose targets were collected do not pile up.
        /// </summary>
        private static void GC()
        {
            // Remove all the dead elements first
            var dead = groups.Where(t => !t.Value.IsAlive).ToList();
            foreach (var d in dead) groups.Remove(d.Key);
        }
        /// <summary>
        /// A null group registers nothing and returns null. The new member replaces the old one,
        /// which is demoted only if it is a different object, so rejoining does not close the
        /// caller. Returns the previous member.
        /// </summary>
        public static object JoinGroup(string s, object m)
        {
            GC();
            if (s == null) return null;
            WeakReference wr;
            object old = null;
            if (groups.TryGetValue(s, out wr) && wr != null && wr.IsAlive) old = wr.Target;
            groups[s] = new WeakReference(m);
            var demotable = old as IDemoted;
            if (demotable != null && !ReferenceEquals(old, m)) demotable.Demote();
            return old;
        }
    }

    public class Detailer : ContentControl, OneVisibleManager.IDemoted
    {
        internal PullField<bool> pullf_isopen = new PullField<bool>(false);

        public void Demote()
        {
            Close();
        }

        /// <summary>
        /// A null result leaves Content empty, so the next Open calls this again.
        /// </summary>
        public Func<object> FillWithContent = ()=>null;
        public Detailer() : base()
        {
            this.Visibility = Visibility.Collapsed;
            this.IsTabStop = false;
            this.Focusable = false;
        }
        public string Group { get; set; }
        /// <summary>
        /// Does nothing if already open; the group is joined before the panel is shown, and focus
        /// is then tried.
        /// </summary>
        public void Open() 
        {
            if (pullf_isopen.Look) return;
            if (Content==null)
            {
                Content = FillWithContent();
            }
            OneVisibleManager.JoinGroup(Group, this);
            this.Visibility = Visibility.Visible;
            pullf_isopen.Set(true);
            _Activate(5);
        }
        /// <summary>
        /// Tries SetFocusWithin(true) five times, 100 ms apart, when started with 5, then makes one
        /// final call with false.
        /// </summary>
        private void _Activate(int n)
        {
            if (this.SetFocusWithin(true))
                return;
            n--;
            if (n > 0)
                CT.TrackedJob.DispatchDelayed(() => _Activate(n), 100);
            else
                TrackedJob.DispatchDelayed(() => this.SetFocusWithin(false), 100);
        }

        /// <summary>
        /// Only hides the panel; its group entry stays until another member joins or the panel is
        /// collected.
        /// </summary>
        public void Close() 
        {
            if (!pullf_isopen.Look) return;
            pullf_isopen.Set(false);
            this.Visibility = Visibility.Collapsed; 
        }
    }
    public class Detailer2 : Border, OneVisibleManager.IDemoted
    {
        /// <summary>
        /// Also the collapsed minimum scale, so growing from it to 1 takes about 19 steps of at
        /// least 10 ms each.
        /// </summary>
        const double scaleincrement = .05;
        const int delaymsec = 10;
        private bool _expanded = false;
        public bool expanded
        {
            get { return _expanded; }
            // Starts the change without awaiting it, so the setter returns before the animation
            // ends.
            set { var x = SetExpanded(value); }
        }
        private async Task SetExpanded(bool value)
        {
            if (value == _expanded) return;
            // The flag changes before any await, so a toggle during an animation makes the running
            // loop break, and the checks after each await re-read it.
            _expanded = value;
            OnExpandContract?.Invoke(this, new EventArgs());
            if (_expanded)
            {
                this.Visibility = Visibility.Visible;
                OneVisibleManager.JoinGroup(Group, this);
                Task<UIElement> getter = null;
                if (Child == null)
                {
                    Child = new TextBlock { Text = "Getting content..." };
                    // The placeholder is shown while content loads, which runs alongside the grow
                    // animation.
                    getter = this.DeferredContent();
                }
                await IncreaseTransform();
                if (getter != null) this.Child = await getter;
                if (expanded)
                    await _Activate(5);
            }
            else
            {
                await ReduceTransform();
                if (!expanded)
                    this.Visibility = Visibility.Collapsed;
            }
        }

        private async Task IncreaseTransform()
        {
            var at = LayoutTransform as ScaleTransform;
            if (at == null) return;
            while (at.ScaleY < 1)
            {
                await Task.Delay(delaymsec);
                if (!expanded) break;
                // Grow it to its full height;
                double amt = at.ScaleY + scaleincrement;
                if (amt > 1) amt = 1;
                at.ScaleY = amt;
            }
        }
        /// <summary>
        /// The scale never drops below scaleincrement; collapsing Visibility then hides the panel.
        /// </summary>
        private async Task ReduceTransform()
        {
            var at = LayoutTransform as ScaleTransform;
            if (at == null) return;
            while (at.ScaleY > scaleincrement)
            {
                await Task.Delay(delaymsec);
                if (expanded) break;
                // Shrink it towards its minimum height;
                double amt = at.ScaleY - scaleincrement;
                if (amt < scaleincrement) amt = scaleincrement;
                at.ScaleY = amt;
            }
        }

        public void Demote()
        {
            var x = this.SetExpanded(false);
        }
        public string Group { get; set; }
        /// <summary>
        /// Subclasses override this to supply the child; the default replaces the placeholder with
        /// an empty zero-size block.
        /// </summary>
        public virtual async Task<UIElement> DeferredContent()
        {
            await Task.Delay(1);
            return new TextBlock { Width = 0, Height = 0 };
        }
        public static Border SurroundWithBorder(UIElement chi)
        {
            var datb = new Border { Child = chi };
            styleborder(datb);
            return datb;
        }
        internal static void styleborder(Border b)
        {
            b.BorderThickness = new Thickness(1, 1, 1, 1);
            b.BorderBrush = System.Windows.Media.Brushes.Black;
            // Only the bottom corners are rounded.
            b.CornerRadius = new CornerRadius(0, 0, 4, 4);
            b.Padding = new Thickness(2, 0, 2, 2);
            b.Margin = new Thickness(3, 0, 3, 0);
        }
        public event EventHandler OnExpandContract = null;
        /// <summary>
        /// Starts collapsed at minimum scale.
        /// </summary>
        public Detailer2() : base()
        {
            styleborder(this);
            this.LayoutTransform = new ScaleTransform(1, scaleincrement);
            this.Visibility = Visibility.Collapsed;
            this.Loaded += Detailer2_Loaded;
        }
        /// <summary>
        /// The handler detaches itself so AfterLoaded runs once even if the control is loaded
        /// again.
        /// </summary>
        private async void Detailer2_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= Detailer2_Loaded;
            await AfterLoaded();
        }
        protected virtual async Task AfterLoaded()
        {
            await Task.Delay(1);
        }
        /// <summary>
        /// Sets the initial state with no animation, no group join and no DeferredContent call.
        /// </summary>
        public Detailer2(bool iexpanded) : base()
        {
            styleborder(this);
            _expanded = iexpanded;
            this.LayoutTransform = new ScaleTransform(1, iexpanded ? 1.0 : scaleincrement);
            this.Visibility = iexpanded ? Visibility.Visible : Visibility.Collapsed;
            this.Loaded += Detailer2_Loaded;
        }
        /// <summary>
        /// Tries n + 1 times, 100 ms apart, e.g. six tries for n = 5.
        /// </summary>
        private async Task _Activate(int n)
        {
            while(true)
            {
                if (this.SetFocusWithin(true))
                    return;
                if (n <= 0) return;
                await Task.Delay(100);
                n--;
            }
        }

        public async void ToggleVisible(object ign, EventArgs e)
        {
            await SetExpanded(!expanded);
        }
    }
}

/*
 * Code-behind for a popup frame that can be dragged by a thumb, closed and hidden. A mouse-down on
 * the thumb starts a tracker whose motion deltas are added to the margin of the element named me.
 * The hide handlers send an element to ZOrderManager.BottomOfZOrder and collapse it, and
 * PoppyChrome notifies bindings when it changes.
 */
using CT;
using BriveRex;
using FormClass;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MelneFen;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows.Interop;

namespace MelneFenView
{
	/// <summary>
	/// Interaction logic for PoppyBorder.xaml
	/// </summary>
    public partial class PoppyBorder : UserControl, INotifyPropertyChanged
    {
        private mousemovementtracker poppermover = null;
        private bool pchr = true;
		public PoppyBorder() {
            InitializeComponent();
        }

		public bool Sticky { get; set; }

		private void NotAtTop2(object sender, RoutedEventArgs e) {
			// When Sticky is true nothing happens at all: the content stays and the sender is not
			// hidden.
			if (Sticky) return;
			if (PoppyBorderHolder != null) PoppyBorderHolder.Child = null;
			NotAtTop(sender, e);
		}

		private void NotAtTop(object sender, RoutedEventArgs e) {
            if (sender == null) return;
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            ZOrderManager.BottomOfZOrder(fe);
            fe.Visibility = Visibility.Collapsed;
        }

        private void PutFocusOnContent(object sender, RoutedEventArgs e) {
			if (PoppyBorderHolder == null) return;
			UIElement fe = PoppyBorderHolder.Child;
            if (fe !=  null) TrackedJob.SchedBackground(() => fe.SetFocusWithin());
        }
        private void thumb_touch(object sender, MouseButtonEventArgs e) {
            // Only presses on the thumb itself start a drag; presses bubbling up from its children
            // are ignored.
            if (e.OriginalSource != sender) return;
            FrameworkElement fe = sender as FrameworkElement;
            if (fe == null) return;
            if (fe.IsMouseCaptured) Mouse.Capture(null);
            if (poppermover == null) poppermover = new mousemovementtracker();
            poppermover.OnMotion += (x, y) => {
                if (me.HorizontalAlignment != HorizontalAlignment.Left || me.VerticalAlignment != VerticalAlignment.Top) {
                    FrameworkElement pfr = me.Parent as FrameworkElement;
                    if (pfr != null) {
                        // A stretched or centered popup is first turned into an equal top-left
                        // margin so it doesn't jump, e.g. one centered at 200,150 in its parent
                        // gets margin 200,150.
                        Point p1 = pfr.PointFromScreen(me.PointToScreen(new Point(0,0)));
                        me.Margin = new Thickness(p1.X, p1.Y,0,0);
                    }
                    me.HorizontalAlignment = HorizontalAlignment.Left;
                    me.VerticalAlignment = VerticalAlignment.Top;
                }
                Thickness t = me.Margin;
                // A motion of 5,-3 moves the left edge right by 5 and the top edge up by 3.
                t.Left += x; t.Top += y;
                me.Margin = t;
            };
            poppermover.Start(fe, e);
        }

        private void closepoppy(object sender, MouseButtonEventArgs e) {
            // Unlike NotAtTop, this only reorders the control and does not collapse it; marking
            // the click handled stops it from bubbling further.
            e.Handled = true;
            ZOrderManager.BottomOfZOrder(this);
        }

        private void orangeme(object sender, MouseEventArgs e) {
            Ellipse me = sender as Ellipse;
            if (me != null) me.Fill = Brushes.Orange;
        }
        private void redme(object sender, MouseEventArgs e) {
            Ellipse me = sender as Ellipse;
            if (me != null) me.Fill = Brushes.Red;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        public bool PoppyChrome {
            get {
                return pchr;
            }
            set {
                // Setting the same value raises no notification.
                if (pchr == value) return;
                pchr = value;
                _Raise("PoppyChrome");
            }
        }
        void _Raise(string s) {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(s));
        }
    }
}

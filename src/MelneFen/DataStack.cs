/*
 * Keeps a stack of views shown one at a time in a ContentControl, with a back button that returns
 * to the previous view. Each instance becomes the static Active stack when built and remembers the
 * one before it. Dispose restores that earlier stack, so stacks should be disposed in reverse
 * order of creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Collections;
using CT;

namespace MelneFen
{
    public class DataStack : PropertyNotifier, IDisposable
    {
        public DataStack(ContentControl disp, Button back)
        {
            displayer = disp;
            backbutton = back;
            backbutton.Click += new RoutedEventHandler(PopDataView);
            backbutton.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("DataBackVisible") { Source = this });
            // The previous Active must be saved before it is overwritten on the next line.
            last=Active;
            Active = this;
        }

        readonly Stack<FrameworkElement> datastacked = new Stack<FrameworkElement>();
        readonly ContentControl displayer;
        readonly Button backbutton;
        readonly DataStack last;

        public Visibility DataBackVisible
        {
            get
            {
                // The bottom view can never be popped, so the button hides when only one view is
                // left.
                if (datastacked.Count > 1)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        private void RaiseDataBackVisible()
        {
            _Raise("DataBackVisible");
        }

        public string PushDataView(FrameworkElement fr)
        {
            // A null view is shown as empty content but not pushed, so older entries stay on the
            // stack.
            if (fr != null)
                datastacked.Push(fr);
            displayer.Content = fr;
            RaiseDataBackVisible();
            // Always returns null.
            return null;
        }

        public void ReplaceDataView(FrameworkElement fr)
        {
            datastacked.Clear();
            PushDataView(fr);
        }

        private void PopDataView(object ign, RoutedEventArgs e)
        {
            // At least one entry always remains, so the Peek after Pop has a view to show.
            if (datastacked.Count < 2)
                return;
            datastacked.Pop();
            displayer.Content = datastacked.Peek();

            RaiseDataBackVisible();
        }

        public void Dispose()
        {
            // Restores whichever stack was active when this one was built, even if other stacks
            // were created later.
            Active = last;
        }

        static public DataStack Active { get; internal set; }
        static public string PushActiveView(FrameworkElement el)
        {
            // Returns null and shows nothing when no stack is active.
            return Active?.PushDataView(el);
        }
    }
}

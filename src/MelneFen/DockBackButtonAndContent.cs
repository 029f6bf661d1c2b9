/*
 * Lays out a back button above a content area and gives them their own DataStack, starting with
 * the initial view. Disposing the panel restores the previously active stack.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelneFen
{
    public class DockBackButtonAndContent : DockPanel, IDisposable
    {
        private DataStack ds;
        private Button back = new Button { Content = "←", MaxWidth = 30, HorizontalAlignment = HorizontalAlignment.Left };
        private ContentControl c = new ContentControl();
        public DockBackButtonAndContent(FrameworkElement init)
        {
            back.SetValue(DockPanel.DockProperty, Dock.Top);
            c.SetValue(DockPanel.DockProperty, Dock.Bottom);
            Children.Add(back);
            Children.Add(c);
            // Creating the stack makes it Active, so PushActiveView targets this panel until it is
            // disposed.
            ds = new DataStack(c, back);
            ds.PushDataView(init);
        }

        public void Dispose()
        {
            ds.Dispose();
        }
    }
}

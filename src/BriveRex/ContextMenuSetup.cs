/*
 * Gives text-like elements and buttons a default context menu that is only filled in when it first
 * opens. Setup puts a placeholder MenuItem into the element's ContextMenu, with a MenuModifier
 * delegate in its Tag, and hooks ContextMenuOpening. On opening, every such placeholder is removed
 * and its delegate is run against the menu and the element to append the real items. Setup can be
 * called directly or attached as a Loaded handler through Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CT;
using System.Windows.Input;

namespace BriveRex
{
    public static class ContextMenuSetup
    {
        // just in the abstract, we can call InitContextMenu(FrameworkElement m)
        //  both are public
        public static void Init(object obj, EventArgs e)
        {
            // Init detaches itself from Loaded before setting up, so it acts on the first load
            // only, and it ignores a sender that is not a FrameworkElement.
            FrameworkElement cth = obj as FrameworkElement; if(cth == null) return;
            cth.Loaded -= Init;
            InitContextMenu(cth);
        }
        public static void InitContextMenu(FrameworkElement m)
        {
            if (m == null)
                return;
            // Removing the handler before adding it keeps a single opening handler when setup runs
            // again on the same element.
            m.ContextMenuOpening -= m_ContextMenuOpening;
            m.ContextMenuOpening += m_ContextMenuOpening;
            ContextMenu cm = m.ContextMenu;
            if (cm == null)
                m.ContextMenu = cm = new ContextMenu();
            if (m is TextBox || m is ITextboxLike)
            {
                // Delegates to the same static method compare equal, so repeated setup never adds
                // a second placeholder for the same modifier.
                if (!cm.Items.OfType<MenuItem>().Any((MenuItem mi) => mi.Tag as MenuModifier == InitText))
                    cm.Items.Add(new MenuItem() { Tag = new MenuModifier(InitText) });
            }
            else if (m is Button)
            {
                if (!cm.Items.OfType<MenuItem>().Any((MenuItem mi) => mi.Tag as MenuModifier == InitButton))
                    cm.Items.Add(new MenuItem() { Tag = new MenuModifier(InitButton) });
            }
        }
        static void m_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            FrameworkElement h = sender as FrameworkElement;
            if (h == null)
                return;
            ContextMenu cm = h.ContextMenu;
            if (cm == null)
                return;
            // The placeholders are copied to a list first because they are removed from the
            // collection being read. Once they are gone, later openings stop at the empty check
            // below.
            List<MenuItem> lm = cm.Items.OfType<MenuItem>().Where((MenuItem mi) => mi.Tag is MenuModifier).ToList();
            foreach (MenuItem x in lm)
                cm.Items.Remove(x);
            if (!lm.Any())
                return;
            foreach (MenuItem x in lm)
            {
                MenuModifier a = x.Tag as MenuModifier;
                if (a != null)
                    a(cm, h);
            }
        }
        static void InitText(ContextMenu cm, FrameworkElement ign)
        {
            // An existing Cut item means the edit commands are already present, so they are not
            // added twice. New items go after whatever the menu already holds.
            if (cm.Items.OfType<MenuItem>().Any((MenuItem m) => m.Command == ApplicationCommands.Cut))
                return;
            cm.Items.Add(new MenuItem() { Header = "Cut", Command = ApplicationCommands.Cut, InputGestureText = "Ctrl X" });
            cm.Items.Add(new MenuItem() { Header = "Copy", Command = ApplicationCommands.Copy, InputGestureText = "Ctrl C" });
            cm.Items.Add(new MenuItem() { Header = "Paste", Command = ApplicationCommands.Paste, InputGestureText = "Ctrl V" });
            cm.Items.Add(new MenuItem() { Header = "Select All", Command = ApplicationCommands.SelectAll, InputGestureText = "Ctrl A" });
            cm.Items.Add(new Separator());
        }
        static void InitButton(ContextMenu cm, FrameworkElement ign)
        {
            // Run is added only when no MenuItem is left after the placeholders were removed, so a
            // button's own entries are kept as they are.
            if (cm.Items.OfType<MenuItem>().Any())
                return;
            Button b = ign as Button;
            if (b == null)
                return;
            MenuItem m = new MenuItem() { Header = "Run" };
            // Run raises Button.ClickEvent on the button itself, so its Click handlers run as if
            // it had been clicked.
            m.Click += (object a, RoutedEventArgs e) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            cm.Items.Add(m);
        }
    }
}

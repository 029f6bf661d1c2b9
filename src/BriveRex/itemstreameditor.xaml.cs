/*
 * Edits the ItemStream string of the Output in the DataContext as an ordered list of rows.
 * ListManager turns the string into ListI rows through ComboBuiltIns.Resolve and always ends the
 * list with one placeholder row. Each accepted edit, move or deletion writes the whole list back
 * into Output.ItemStream. A refused edit only re-notifies the bindings, so the view shows the
 * stored value again.
 */
namespace BriveRex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using CT;
    using System.Collections.ObjectModel;

    /// <summary>
    /// Interaction logic for ItemStreamEditor.xaml
    /// </summary>
    public partial class ItemStreamEditor : UserControl
    {
        ListManager listmanager = new ListManager();

        public ItemStreamEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Sends the parent element to the bottom of the z-order when there is one, and otherwise
        /// the control itself.
        /// </summary>
        private void Hideme(object sender, RoutedEventArgs e)
        {
            FrameworkElement f = this.Parent as FrameworkElement;
            if (f != null) ZOrderManager.BottomOfZOrder(f); else ZOrderManager.BottomOfZOrder(this);
        }

        private void atload(object sender, RoutedEventArgs e)
        {
            MyListView.ItemsSource = listmanager.List;
        }

        /// <summary>
        /// Any DataContext that is not an Output passes null, which empties the list.
        /// </summary>
        private void adapt(object sender, DependencyPropertyChangedEventArgs e)
        {
            Output o = this.DataContext as Output;
            listmanager.Set(o);
        }

        private void currentup(object sender, RoutedEventArgs e)
        {
            ListI li = MyListView.SelectedItem as ListI;
            if (li != null) li.Up();
        }

        private void currentdown(object sender, RoutedEventArgs e)
        {
            ListI li = MyListView.SelectedItem as ListI;
            if (li != null) li.Down();
        }

    }

    public class ListManager
    {
        Output o;

        ObservableCollection<ListI> list = new ObservableCollection<ListI>();
        public ObservableCollection<ListI> List { get => list; }

        /// <summary>
        /// A null Resolve result counts as empty, and entries with an empty datavalue are dropped,
        /// so the list may hold only the placeholder.
        /// </summary>
        internal void Set(Output oi)
        {
            o = oi;
            if (o == null) { List.Clear(); return; }

            List<CTComboItem> cl = ComboBuiltIns.Resolve(o.ItemStream);
            if (cl == null) cl = new List<CTComboItem>();
            cl.RemoveAll(c => String.IsNullOrEmpty(c.datavalue));
            List.Clear();
            foreach (var ci in cl) List.Add(new ListI(this, ci.datavalue, ci.showvalue));

            List.Add(new ListI(this, null, null) { isnew = true });
        }

        internal void WriteBack()
        {
            if (o == null) return;
            // With no real rows, the stream becomes null rather than an empty string.
            if (!List.Any(d => !d.IsNew)) { o.ItemStream = null; return; }
            var l = List.ToList();
            l.RemoveAll(li => li.isnew);
            string ret = String.Empty;

            // Example: rows a (shown as A) and b give "2|||A|a|b|b". Rows a and b with no separate
            // display give "||a|b".
            if (l.Any(li => li.Display != li.Value))
            {
                ret = "2|||" + String.Join("|", l.SelectMany(bi => new string[] { bi.Display, bi.Value }).ToArray());
            }
            else
            {
                ret = "||" + String.Join("|", l.Select(bi => bi.Value).ToArray());
            }
            o.ItemStream = ret;
            return;
        }
    }


    public class ListI : PropertyNotifier
    {
        public bool IsNew => isnew;
        public bool NotNew => !isnew;
        ListManager m;
        string v;
        public bool isnew = false;
        public string Thumbed
        {
            get
            {
                return "";
            }
        }

        public ListI(ListManager man, string a, string b)
        {
            m = man;
            v = a;
            display = b;
        }

        /// <summary>
        /// A null property name notifies every property, and then the change is persisted.
        /// </summary>
        private void Raise() { _Raise(null); m.WriteBack(); }
        /// <summary>
        /// Used when an edit is refused; the later refresh makes bound editors re-read the
        /// unchanged value.
        /// </summary>
        private void ReRaise() { TrackedJob.SchedBackground(Raise); }

        public static bool IllegalValue(string s)
        {
            if (String.IsNullOrEmpty(s)) return true;
            if (s.Trim().Length == 0) return true;
            // '|' is the separator WriteBack uses, so it can't appear inside a value or a display.
            if (s.ToCharArray().Contains('|')) return true;
            return false;
        }

        public string Value
        {
            get { return v; }
            set
            {
                if (value == Value) return;
                if (String.IsNullOrEmpty(value))
                {
                    // Clearing the placeholder changes nothing. Clearing a real row removes it
                    // from the list and from the stream.
                    if (IsNew) { ReRaise(); }
                    else { m.List.Remove(this); Raise(); }
                    return;
                }
                if (IllegalValue(value)) { ReRaise(); return; }
                if (m.List.Any(an => an.Value == value)) { ReRaise(); return; }
                // Filling in the placeholder turns it into a real row and appends a fresh
                // placeholder, so exactly one stays at the end.
                if (IsNew) { m.List.Add(new ListI(m, null, null) { isnew = true }); isnew = false; }
                v = value; Raise();
            }
        }

        string display = null;
        public string Display
        {
            get
            {
                if (IsNew) return "**New**";
                return display ?? v;
            }
            set
            {
                if (IsNew) { ReRaise(); return; }
                if (String.IsNullOrEmpty(value)) { display = null; ReRaise(); return; }
                if (IllegalValue(value)) { ReRaise(); return; }
                if (m.List.Any(di => di.Display == value)) { ReRaise(); return; }
                // A display equal to the value is stored as null, which lets WriteBack use the
                // short format.
                if (value == v) value = null;
                display = value;
                Raise();
            }
        }

        internal void Up()
        {
            if (IsNew) return;
            var i = m.List.IndexOf(this);
            // Index 0 is already first; -1 means the row is no longer in the list.
            if (i < 1) return;
            m.List.Move(i, i - 1);
            m.WriteBack();
        }

        internal void Down()
        {
            if (IsNew) return;
            var i = m.List.IndexOf(this);
            // The placeholder is always last, so Count - 2 is the last real row. Example: with
            // three rows plus the placeholder, the row at index 2 stays put.
            if (i < 0 || i >= m.List.Count() - 2) return;
            m.List.Move(i, i + 1);
            m.WriteBack();
        }
    }
}

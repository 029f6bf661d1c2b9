/*
 * Turns a Grid's first StackPanel of Expanders into an accordion, where exactly one group stays
 * open. The open group's Selector drives the MasterSelection dependency property. On load each
 * Expander is hooked up, and its IsEnabled is bound to whether its content has items. Expanding a
 * group collapses the others and re-divides the panel height among them. Programmatic changes
 * briefly unhook the matching handler so they do not re-enter the event logic. Selection work and
 * re-defaulting are queued at Background priority so they run after pending layout and binding.
 */
using CT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;

namespace MelneFen
{
	public class MultiList : Grid, INotifyPropertyChanged
	{
		private bool dfscheduled = false;

		/// <summary>
		/// Only the first StackPanel child counts; groups is empty when there is none.
		/// </summary>
		internal StackPanel stacker => Children.OfType<StackPanel>().FirstOrDefault();

		internal IEnumerable<Expander> groups
		{
			get
			{
				StackPanel sp = stacker;
				if (sp == null) return new Expander[] { };

				return sp.Children.OfType<Expander>();
			}
		}

        public MultiList()
        {
            Loaded += MultiList_Loaded;
        }

        /// <summary>
        /// Collapsed groups each get 25 units and the expanded ones share what remains, never going
        /// below 25. For example, a 400-high panel with one of four groups open gives 400 - 3*25 =
        /// 325 to the open group. This reads stacker without a null check, so it relies on being
        /// reached only through handlers that are wired after stacker was found.
        /// </summary>
        protected void AdjustMaxHeights()
        {
            double maxh = stacker.ActualHeight;
            double mincap = 25;

            var all = stacker.Children.OfType<Expander>().ToList();

            IEnumerable<Expander> gs = all.Where(a => a.IsExpanded);
            IEnumerable<Expander> nongs = all.Where(a => !a.IsExpanded);

            maxh -= mincap * nongs.Count();

            if (gs.Count() > 0)
            {
                maxh /= gs.Count();
                if (maxh < mincap) maxh = mincap;
            }
            else
                maxh = mincap;

            foreach (Expander a in gs) a.MaxHeight = maxh;
            foreach (Expander a in nongs) a.MaxHeight = mincap;
        }

        /// <summary>
        /// Expanded is unhooked while this sets IsExpanded, so the programmatic change does not run
        /// PostEmphasize again.
        /// </summary>
        private void ForceExpand(Expander exp)
        {
            if (exp.IsExpanded) return;

            exp.Expanded -= Expander_Expanded;
            exp.IsExpanded = true;
            exp.Expanded += Expander_Expanded;
        }

        private void ForceCollapse(Expander exp)
        {
            if (!exp.IsExpanded) return;

            exp.Collapsed -= Expander_Collapsed;
            exp.IsExpanded = false;
            exp.Collapsed += Expander_Collapsed;
        }

        /// <summary>
        /// SelectionChanged is unhooked here so that forcing an index does not push MasterSelection
        /// again through lb_SelectionChanged.
        /// </summary>
        private void SetSelection(Selector b, int n)
        {
            b.SelectionChanged -= lb_SelectionChanged;
            b.SelectedIndex = n;
            b.SelectionChanged += lb_SelectionChanged;
        }

        private void MultiList_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing keeps the wiring below from being added a second time if the control
            // is loaded again.
            Loaded -= MultiList_Loaded;

            if (stacker == null) return;

            stacker.SizeChanged += StackPanel_SizeChanged;

            List<Expander> kg = groups.ToList();

            foreach (Expander exp in kg)
            {
                exp.Expanded += Expander_Expanded;
                exp.Collapsed += Expander_Collapsed;
                exp.IsEnabledChanged += listi_IsEnabledChanged;

                Selector sel = exp.Content as Selector;
                ItemsControl ic = exp.Content as ItemsControl;

                if (ic != null)
                {
                    // Binding IsEnabled to the content's HasItems disables empty groups. Each
                    // enable change then goes through listi_IsEnabledChanged, which re-picks the
                    // default group.
                    Binding enb = new Binding("HasItems");
                    enb.Source = ic;
                    exp.SetBinding(Expander.IsEnabledProperty, enb);

                    if (sel != null)
                        sel.SelectionChanged += lb_SelectionChanged;
                }
            }

            DefaultSelection();
        }

        /// <summary>
        /// Clears the pending flag first, so enable changes that arrive after this run can schedule
        /// another pass.
        /// </summary>
        private void DefaultSelection()
        {
            dfscheduled = false;

            List<Expander> kg = groups.ToList();
            // Groups are taken in TabIndex order, and the first enabled one becomes the open
            // group. When none is enabled, MasterSelection is set to null.
            kg.Sort((a, b) => a.TabIndex.CompareTo(b.TabIndex));

            var ks = kg.Where(a => a.IsEnabled);

            Expander exps = ks.FirstOrDefault();
            if (exps == null)
                SetMaster(null);
            else
                Emphasize(exps);
        }

        private void Emphasize(Expander exp)
        {   //make it the expanded one...
            // Setting IsExpanded raises Expanded, and that handler calls PostEmphasize, so both
            // branches end in the same place.
            if (!exp.IsExpanded)
            {
                exp.IsExpanded = true; //causes Expanded() to be called back...
            }
            else PostEmphasize(exp);
        }

        private void sched(Action a)
        {   //to list is getting set up...
            Dispatcher.BeginInvoke(a, DispatcherPriority.Background);
        }

        private void PostEmphasize(Expander exp)
        {
            Selector sel = exp.Content as Selector;
            if (sel != null && sel.HasItems)
            {   //default selection... results in MasterSelection being set normally...
                // Deferring lets the list finish populating before an empty selection is forced to
                // index 0. MasterSelection is then set from the chosen item.
                sched(() =>
                    {
                        sel.Focus();
                        if (sel.SelectedIndex < 0)
                            SetSelection(sel, 0);
                        SetMaster(sel.SelectedItem);

                        (sel as ListBox)?.ScrollIntoView(sel.SelectedItem);
                    });
                
            }

            // Collapsing the others with ForceCollapse keeps Expander_Collapsed from re-expanding
            // them.
            foreach (Expander ex in groups)
            {
                if (ex == exp) continue;

                ForceCollapse(ex);
            }

            AdjustMaxHeights();
        }

        private void Expander_Expanded(object sender, RoutedEventArgs e)
        {
            Expander exp = sender as Expander;
            if (exp == null) return;

            PostEmphasize(exp);
        }

        private void Expander_Collapsed(object sender, RoutedEventArgs e)
        {
            Expander exp = sender as Expander;
            if (exp == null) return;

            // When the user collapses the open group, it is immediately re-opened. A group can
            // only close because another one was expanded.
            ForceExpand(exp);

            AdjustMaxHeights();
        }

        private void listi_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Several groups can change enablement together; the flag merges them into one queued
            // DefaultSelection.
            if (dfscheduled) return;

            dfscheduled = true;
            sched(DefaultSelection);
        }

        private void lb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selector sel = sender as Selector;
            if (sel == null) return;

            Expander exp = sel.Parent as Expander;
            if (exp == null) return;

            // Selections in collapsed groups are ignored, so only the open group's list sets
            // MasterSelection.
            if (!exp.IsExpanded) return;    //not exposed, no events...
            
            if (sel.SelectedIndex < 0)
                SetSelection(sel, 0);

            SetMaster(sel.SelectedItem);
        }

        private void StackPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.HeightChanged) return;

            AdjustMaxHeights();
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Listeners are kept by CT.PropertyChanges.EventManager rather than by a delegate
            // field on this control.
            add { CT.PropertyChanges.EventManager.AddListener(this, value); }
            remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        protected void _Raise(string s)
        {
            CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }
        #region Properties

        private void RaiseChanged(string s)
        {
            _Raise(s);
        }
        /// <summary>
        /// The callback runs for every change to the property, including those made by bindings or
        /// SetValue that skip the CLR setter. It re-raises the change as a PropertyChanged
        /// notification.
        /// </summary>
        private static void MasterSelectionChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            MultiList sri = obj as MultiList;
            if (sri != null) sri.MasterSelCh();
        }

        private void MasterSelCh()
        {
            RaiseChanged("MasterSelection");
        }
        public static readonly DependencyProperty MasterSelectionProperty =
            DependencyProperty.Register("MasterSelection", typeof(Object), typeof(MultiList),
            new PropertyMetadata(null, new PropertyChangedCallback(MasterSelectionChanged)));
        public Object MasterSelection
        {
            get
            {
                return GetValue(MasterSelectionProperty);
            }
            set
            {
                if (Object.Equals(MasterSelection, value)) return;
                SetValue(MasterSelectionProperty, value);
            }
        }

        /// <summary>
        /// Returns true when the value is already current, or when some group's Selector contains
        /// it. In that case the item is selected and that group is opened. Returns false for null
        /// or when no group holds the value; only the first matching group is used.
        /// </summary>
        public bool PresetMaster(object value)
        {
            if (Object.Equals(value, MasterSelection)) return true;
            if (value == null) return false;

            foreach (Expander e in groups)
            {
                Selector sel = e.Content as Selector;
                if (sel == null) continue;

                if (sel.Items.Contains(value))
                {
                    sel.SelectedItem = value;
                    Emphasize(e);
                    return true;
                }
            }

            return false;
        }

        private void SetMaster(object value)
        {
            MasterSelection = value;
        }
        #endregion
    }
}

/*
 * A binding converter turns an object plus a parameter "valueProp,listProp" into a collection of
 * PickedValue items, one per string in the object's list property. Each item's Picked flag is true
 * when the object's string value property equals that string. PickedValuePoint does the work: it
 * finds both properties by reflection and rebuilds the items on the object's PropertyChanged and
 * the list's CollectionChanged. It also writes Picked changes back into the value property, so at
 * most one item is picked. Setup problems appear as a single item whose text describes the error.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using CT;
using System.Collections.ObjectModel;
using System.Windows.Markup;
using System.Globalization;

namespace BriveRex
{
    public class PickedValue : PropertyNotifier, CT.IKeyed
    {
        private string v;
        private PickedValuePoint within;

        public string Value { get { return v; } }

        public bool Picked
        {
            // Picked is worked out from the value property each time it is read, not stored.
            get { return within.IsPicked(v); }
            set { within.SetPicked(v, value); }
        }

        public PickedValue(string s, PickedValuePoint w)
        {
            v = s;
            within = w;
        }

        public object Key { get { return v; } }
    }

    public class PickedValuePoint
    {
        private INotifyPropertyChanged m;
        private PropertyInfo cprop;
        private PropertyInfo vprop;

        internal bool IsPicked(string s)
        {
            // object.Equals means a null value property matches no non-null string.
            return object.Equals(vprop.GetValue(m, null), s);
        }

        internal void SetPicked(string s, bool tov)
        {
            // A read-only value property is left unchanged, yet notifications are still raised.
            if (vprop.CanWrite)
            {
                // Unpicking clears the value only when this string is the one picked; unpicking
                // any other string does nothing.
                if (tov)
                    vprop.SetValue(m, s, null);
                else if (IsPicked(s))
                    vprop.SetValue(m, null, null);
            }
            // raisem runs in the background and calls raiseall on every item, because picking one
            // item unpicks the item picked before it.
            TrackedJob.SchedBackground(raisem);
        }

        private void raisem()
        {
            foreach (var pv in result)
                pv.raiseall();
        }

        private ObservableCollection<string> source = null;
        internal ObservableCollection<PickedValue> result = new ObservableCollection<PickedValue>(); 

        public PickedValuePoint(object mi, string pn, string cn)
        {
            m = mi as INotifyPropertyChanged;
            if (m == null)
            {
                // Errors become one visible item in the bound list rather than an exception.
                result.Add(new PickedValue("Property source is null or not of right type", this));
                return;
            }
            // Passing typeof(string) finds only a property whose type is string.
            vprop = m.GetType().GetProperty(pn,typeof(string));
            if (vprop == null)
            {
                result.Add(new PickedValue("No string property with name " + pn, this));
                return;
            }
            cprop = m.GetType().GetProperty(cn);
            if (cprop == null)
            {
                result.Add(new PickedValue("No property with name " + cn, this));
                return;
            }
            // Unlike the checks above, this one does not stop setup.
            if (cprop.PropertyType != typeof(ObservableCollection<string>) && cprop.PropertyType != typeof(CTUtil.ObservedList<string>))
            {
                result.Add(new PickedValue("The property '"+cn+"' is not an observable string collection", this));
            }
            m.PropertyChanged += inp_PropertyChanged;
            SetupCopy();
        }

        private void SetupCopy()
        {
            var No = cprop.GetValue(m, null) as ObservableCollection<string>;  // could be null
            // Rebinding only when the collection instance changed avoids a double subscription;
            // the handler is then called directly to rebuild the items.
            if (source == No)
                return;
            if (source != null)
                source.CollectionChanged -= source_CollectionChanged;
            source = No;
            if (source != null)
                source.CollectionChanged += source_CollectionChanged;
            source_CollectionChanged(null, null);
        }


        private void inp_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null property name means every property changed, so both refreshes run.
            if (e.PropertyName == null || e.PropertyName == vprop.Name)
                raisem();
            if (e.PropertyName == null || e.PropertyName == cprop.Name)
                SetupCopy();
        }

        private void source_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (source == null || !source.Any())
            {
                ObservableFixes.ClearSmart(result);
                return;
            }

            // New items are merged into result by CTUtil.UpdateCollection; result itself is never
            // reassigned, so the binding keeps the same collection.
            var nl = source.Select(a => new PickedValue(a, this)).ToList();
            CTUtil.UpdateCollection(result, nl);
        }
    }


    [ValueConversion(typeof(object), typeof(ObservableCollection<PickedValue>))]
    public class ValuePicking : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var p = parameter as string;
            if (String.IsNullOrEmpty(p))
                return null;

            // Example: "Color" gives Color and Colors, and "Color,Palette" gives Color and
            // Palette. Parts after the second are ignored, and "," alone yields null.
            var pp = p.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string aa = null;
            string bb = null;
            if (pp.Length == 1)
            {
                aa = pp[0];
                bb = aa + "s";
            }
            else if (pp.Length >= 2)
            {
                aa = pp[0];
                bb = pp[1];
            }
            else
                return null;
            
            // Only the collection is returned; the PickedValuePoint stays reachable through its
            // items and the handler it attached to the source object.
            var result = new PickedValuePoint(value, aa, bb);
            return result.result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The conversion runs one way only.
            throw new NotSupportedException();
        }
    }
}

using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace BriveRex
{
    /// <summary>
    /// the basic syntactic conversions available for this command
    /// MyEvent,MyCallback == convert to Hookup
    /// </summary>
    public class HookupConverter : TypeConverter
    {
        /// <summary>
        /// The hooking converter converts string to hooking syntax
        /// </summary>
        /// <param name="context"></param>
        /// <param name="culture"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value == null)
                return null;

            if (value is String)
            {
                // Parsing and validation happen in the Hookup constructor, which throws on bad
                // syntax.
                return new Hookup(value.ToString());
            }

            // Only strings (as written in XAML) convert. Any other type throws.
            throw new Exception("Cannot convert this type to Hookup");
        }
    }

    /// <summary>
    /// A pair of event name and function name, parsed from a string.
    /// </summary>
    [TypeConverter(typeof(HookupConverter))]
    public class Hookup
    {
        /// <summary>
        /// the event on the object
        /// </summary>
        public string Event{ get; set;}

        /// <summary>
        /// the function (name)
        /// </summary>
        public string Function { get; set; }

        /// <summary>
        /// Only the last attachment is remembered. Attaching the same instance to a second element
        /// overwrites it, and the first can then no longer be detached.
        /// </summary>
        internal EventInfo eventmapped = null;

        internal Delegate funcmapped = null;

        internal void DetachFrom(DependencyObject obj)
        {
            // Both fields are cleared even when nothing was attached, so a repeated detach does
            // nothing.
            if (obj != null && funcmapped != null && eventmapped != null)
                eventmapped.RemoveEventHandler(obj, funcmapped);

            funcmapped = null;
            eventmapped = null;
        }

        /// <summary>
        /// Construct a basic hookup.
        /// </summary>
        public Hookup()
        {
        }

        /// <summary>
        /// Construct a hookup by parsing a string.
        /// </summary>
        /// <param name="s"></param>
        public Hookup(string s)
        {
            // "Click" sets Event and Function to Click, and "Click,OnSave" splits in two. Spaces,
            // three or more parts, or an empty string throw. "Click," passes with an empty
            // Function.
            if (string.IsNullOrEmpty(s) || s.Contains(" ") || s.Split(new char[] { ',' }).Length > 2)
            {
                throw new Exception("Invalid string specification: Hookup must be 'Event' or 'Event,Function'");
            }

            if (!s.Contains(","))
            {
                Event = Function = s;
            }
            else
            {
                var d = s.Split(new char[] { ',' });
                Event = d[0];
                Function = d[1];
            }
        }
    }

    /// <summary>
    /// Implements a Hookup dependency property. the hook should not be shared between
    /// objects because it is attached to the specific object.
    /// </summary>
    public class Hook : 
        FrameworkElement
    {
        public static Hookup GetH1(FrameworkElement d)
        {
            return d.GetValue(H1Property) as Hookup;
        }

        public static void SetH1(FrameworkElement d, Hookup h)
        {
            d.SetValue(H1Property, h);
        }

        public static Hookup GetH2(FrameworkElement d)
        {
            return d.GetValue(H2Property) as Hookup;
        }

        public static void SetH2(FrameworkElement d, Hookup h)
        {
            d.SetValue(H2Property, h);
        }

        public static Hookup GetH3(FrameworkElement d)
        {
            return d.GetValue(H3Property) as Hookup;
        }

        public static void SetH3(FrameworkElement d, Hookup h)
        {
            d.SetValue(H3Property, h);
        }

        /// <summary>
        /// H1 to H3 allow up to three independent hooks on one element.
        /// </summary>
        public static readonly DependencyProperty H1Property = DependencyProperty.RegisterAttached("H1", typeof(Hookup), typeof(FrameworkElement),
    new PropertyMetadata(hookhappen));

        public static readonly DependencyProperty H2Property = DependencyProperty.RegisterAttached("H2", typeof(Hookup), typeof(FrameworkElement),
    new PropertyMetadata(hookhappen));

        public static readonly DependencyProperty H3Property = DependencyProperty.RegisterAttached("H3", typeof(Hookup), typeof(FrameworkElement),
new PropertyMetadata(hookhappen));

        public static void hookhappen(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var old = e.OldValue as Hookup;
            if (old != null)
            {
                // The old handler is removed before the new one is added, so a replaced hookup
                // never leaves both attached.
                old.DetachFrom(obj);
            }
            var nv = e.NewValue as Hookup;
            if (nv != null)
            {
                var t = obj.GetType();

                // Find the event on the type.
                var event1 = nv.eventmapped = t.GetEvent(nv.Event);
                if (event1 != null)
                {
                    // Turn the method into a delegate
                    var func = nv.funcmapped = Resolve(nv.Function);
                    if (func != null)
                        event1.AddEventHandler(obj, func);
                }
            }
        }

        /// <summary>
        /// Resolve is a function that maps a name to an EventHandler. The default implementation returns NULL. Override
        /// this by setting it to a function on an EventHandler cache, e.g.
        /// 
        /// Hook.Resolve = EventHandlerCache.Resolve;
        /// </summary>
        public static Func<String, EventHandler> Resolve = (str) => null;
    }
}

/*
 * Lets a callback react to changes of an existing dependency property. A companion property,
 * registered on the same owner type with the callback in its metadata, is bound one-way to the
 * watched property on each element. FromProperty keeps one monitor per watched property; Bind
 * wires each instance and UnBind removes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;

namespace BriveRex
{
    public class DependencyPropertyMonitor
    {
        public DependencyProperty Monitored { get; private set; }
        public PropertyChangedCallback Handler { get; private set; }
        public DependencyProperty Monitoring { get; private set; }

        /// <summary>
        /// A watched property named "Text" gives the companion name "MonitorTextProperty".
        /// </summary>
        public String PropertyName { get { return "Monitor" + Monitored.Name + "Property"; } }

        public void Bind(FrameworkElement instance)
        {
            Binding bind = new Binding();
            bind.Source = instance;
            bind.Mode = BindingMode.OneWay;
            bind.Path = new PropertyPath(Monitored);
            // The element is bound to itself, so each change of the watched value updates the
            // companion and fires Handler.
            instance.SetBinding(Monitoring, bind);
        }

        public void UnBind(FrameworkElement instance)
        {
            BindingOperations.ClearBinding(instance, Monitoring); 
        }

        protected DependencyPropertyMonitor(DependencyProperty p, PropertyChangedCallback cb)
        {
            Monitored = p;
            Handler = cb;
            // Registering the same name twice on one owner type throws, so construction goes
            // through FromProperty's cache.
            Monitoring = DependencyProperty.Register(PropertyName, p.PropertyType, p.OwnerType, new PropertyMetadata(cb));
        }
        static Dictionary<DependencyProperty, DependencyPropertyMonitor> registered = new Dictionary<DependencyProperty, DependencyPropertyMonitor>();
        public static DependencyPropertyMonitor FromProperty(DependencyProperty p, PropertyChangedCallback cb)
        {
            if (p == null) throw new ArgumentNullException("p");
            if (cb == null) throw new ArgumentNullException("cb");

            DependencyPropertyMonitor ret = null;
            if (registered.TryGetValue(p, out ret))
            {
                // Delegate equality compares target and method, so a fresh delegate to the same
                // static method still matches.
                if (ret.Handler == cb)
                    return ret;
                throw new Exception("DependencyProperty already registered for monitoring with different callback.");
            }
            ret = new DependencyPropertyMonitor(p, cb);
            registered[p] = ret;
            return ret;
        }
    }
}

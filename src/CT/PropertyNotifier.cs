using System.ComponentModel;

namespace CT
{
    /// <summary>
    /// base-classes add a 'PropertyChanged' event (called via the protected 'raise' method)
    /// and classes using DependsOn can bind the above to a compiled class with no other code needed
    /// </summary>
    public class PropertyNotifier : INotifyPropertyChanged
    {
        /// <summary>
        /// Handlers are not held in a delegate field on this object. They are registered with the
        /// shared event manager, keyed by this sender.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add { PropertyChanges.EventManager.AddListener(this, value); }
            remove { PropertyChanges.EventManager.RemoveListener(this, value); }
        }

        protected void _Raise(string s)
        {
            // Every raise goes through the manager, which is the only place the handlers are kept.
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        /// <summary>
        /// only for debugging
        /// </summary>
        public void raiseall()
        {
            // A null property name is the usual INotifyPropertyChanged signal that every property
            // changed.
            _Raise(null);
        }


    }

}

using System;
using System.Linq;


using System.Windows;
using System.Windows.Controls;

namespace BriveRex {
    /// <summary>
    /// IValueEditor is for editor UIElements that are to be used with the ValueEditorWindow. 
    /// Note that nothing at present creates or fences traffic to a ValueEditorwindow,
    /// it is intended to support Polys derived from Baser. The IValueEditor only has the 
    /// properties needed for single value editors at present; other styles of editor windows
    /// could be developed, with appropriate IValueEditors.
    /// </summary>
    public interface IValueEditor {
        /// <summary>
        /// This seemingly redundant method gives the IValueEditor an opportunity to do
        /// any last minute checks (such as an internal ApplyDataBindings, or other work)
        /// before its visual tree is loaded and shown to the user.  NB: Some implementors
        /// do nothing with this.
        /// </summary>
        void PrepareToShow();

        /// <summary>
        /// This function gives the editor being closed down a chance to perform last minute
        /// updates to member data, before the dialog is disposed of.
        /// </summary>
        void Flush();

        /// <summary>
        /// This tells the owner of an IValueEditor that it's internal process has finished, 
        /// with some positive or negative result.  This should be 
        /// called in Sync to <see cref="ValueEditorWindow.IsCanceled"/> and will not be called
        /// at all if the dialog was closed with a negative result.
        /// </summary>

        event EventHandler Finished;

        /// <summary>
        /// DataContext is to be set by the caller to an IOutputExpressor that is associated with the export
        /// of the editor. NB: Some implementors use this context as a nested context for internal CTBind items,
        /// so this could not be set to null by the implementor once data binding is done.
        /// </summary>
        object DataContext {
            get;
            set;
        }
    }
}

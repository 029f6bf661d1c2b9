using System.Windows;
using System.Windows.Controls;

namespace BriveRex {
    /// <summary>
    /// "IWindow" stands for "ImmediateWindow" and it is intended to be an
    /// abstraction of the VelneTec.FWC.ValueEditorWindow class (or any 
    /// class which has a Window or Dialog at the object hierarchy root; 
    /// that acts the same with respect to the IWindow interface) to 
    /// PackageDesigner, for the purposes of adding new things (support
    /// services) that are GUI events which can give programming feedback to 
    /// the package designer developer.  Graphically, it's about weeding out 
    /// the system generated "Error -- " message boxes that go off everywhere 
    /// in VelneTec, in favor of putting package logic in the hands of 
    /// developers in an IDE. 
    /// 
    /// Note that the IWindow class does not address the programmatic data 
    /// side of exposed ValueEditor state/input; for that, there is the
    /// ValueEditorPlug class in ExpressionFramework. The IWindow is necessary
    /// to add to ValueEditors tho so that they're compatible with being
    /// inspected by the PackageDesigner's scripting services.
    /// </summary>
    public interface IWindow {
        /// <summary>
        /// Used by FormInDebug which should identify more strongly what
        /// the class is, this is here to help bridge the gap during development
        /// when dealing with older set of common classes for ValueEditorWindows
        /// that are not compatible with IWindow, and this class needs to be
        /// easily agnostic about the difference between them.
        /// </summary>

        string Title {
            get;
            set;
        }
        /// <summary>
        /// Used by FormInDebug to identify the type of data being bound to the
        /// surface, which helps differentiate the function it's being used for.
        /// </summary>
        object DataContext {
            get;
            set;
        }

        /// <summary>
        /// Same use as above for the DataContext, but this is used for non-data
        /// items that often serve as function signatures.
        /// </summary>
        object Tag {
            get;
            set;
        }

        /// <summary>
        /// Because the class is not BriveRex.ValueEditorWindow, but knows how
        /// ValueEditorWindows behave, it needs this property so the inspector can
        /// bind children into the visual tree.  This is assumed to be behind the
        /// MenuRoot in ValueEditorWindow.Common.
        /// </summary>
        ContentControl ContentHolder {
            get;
        }
        /// <summary>
        /// Hide the window
        /// </summary>
        void Hide();

        /// <summary>
        /// Show the window
        /// </summary>
        void Show();
    }
}

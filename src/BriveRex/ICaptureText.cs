using System.Xml.Linq;

using System.Windows;
using System.Windows.Controls;
namespace BriveRex {
    /// <summary>
    /// This interface exposes what is in a TextBox, so that BriveRex expression objects can
    /// use typed content as data input sometimes. Some Expression output types will look at the
    /// captured text while others will not, this interface is just a guarantee that sometimes the ones
    /// that do need that information can always get it.
    /// </summary>
    public interface ICaptureText
    {
        /// <summary>
        /// This interface is implemented also by ICTBindable classes, and when it is also implemeting 
        /// ICaptureText this property is expected to return the DataPath of the providing UIElement
        /// </summary>
        string Name
        {
            get;
        }
        /// <summary>
        /// This interface is implemented also by ICTBindable classes, and when it is also implemeting 
        /// ICaptureText this property is expected to return true if this UIElement is a TextBox
        /// </summary>
        bool DataCapture
        {
            get;
        }
        /// <summary>
        /// ICaptureText must be implemented by TextBox descendants to allow them to supply the text they capture
        /// without exposing their properties in public space
        /// </summary>
        string CaptureText
        {
            get;
        }

        /// <summary>
        /// ZData should be null when there is no data, and zero length when there is no data result
        /// </summary>
        XElement ZDataResult
        {
            get;
        }

        /// <summary>
        /// Tells if the control is visible.
        /// </summary>
        bool IsVisible
        {
            get;
        }

        int AcquireTabIndex( CT.IMarkDirty m );

        bool CanSimulate { get;}

        DependencyProperty FontSizeProperty
        {
            get;
        }

        DependencyProperty FontWeightProperty
        {
            get;
        }

    }
}

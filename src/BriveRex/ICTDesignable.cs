using System.Windows;
using System.Windows.Controls;

namespace BriveRex {
    /// <summary>
    /// This interface describes the basic set of properties any ExpressionFulfiller must support in order to participate
    /// in Control design which can inlude hosting other types of expression fulfiller in its visual tree
    /// The key services are RaisePropertyChanged, DataContext, and implementing hit testing, the rest concern arbitrating
    /// multiple participants in the zorder of drawing the window.
    /// </summary>
    public interface ICTDesignable : CT.IRaisePropertyChanged, IDependencyShadow {
        
        int Global
        {
            get;
            set;
        }

        object DataContext {
            get;
        }
    }
}

using System.Windows;
using System.Windows.Controls;
namespace BriveRex {
    /// <summary>
    /// This is the interface needed for PatternText to notify
    /// a variable output source that it should set sensitize
    /// on the IMarkDirty parameter before triggering any
    /// PropertyChanged events for the "Content" property being
    /// used to test the sensitization.
    /// </summary>
    public interface IVariableOutputSource {
        /// <summary>
        /// This lets the variable output source know that the
        /// pattern being based on it wants sensitization to its
        /// property changed events
        /// </summary>
        /// <param name="m"></param>
        void Sensitize(CT.IMarkDirty m);
    }
}

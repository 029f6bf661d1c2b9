using System.Linq;


using System.Windows;
using System.Windows.Controls;
namespace BriveRex {
    /// <summary>
    /// This interface is used to expose a result for downstream processing from the designated DerivesBased,
    /// it looks like a value, but of any object type.
    /// </summary>
    public interface IValueProvider {
        /// <summary>
        /// A value type monad, (this is a object of type PullProperty) that represents a value or null, and 
        /// provides for identifying the type by itself.  
        /// </summary>
        CT.PullProperty<object> pull_value {
            get;
        }
    }
}

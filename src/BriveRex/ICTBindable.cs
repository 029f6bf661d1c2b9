using System.ComponentModel;
using System.Linq;


using System.Windows;
using System.Windows.Controls;
using CT;
namespace BriveRex {
    /// <summary>
    /// CTBind is an instance which holds identical data value elements, and names them all together as INotifyPropertyChanged
    /// property changed events.  This is used to compoundly tie together variable content with a value result that matches
    /// a given pattern, from BriveRex.
    /// </summary>
    public interface ICTBindable : IDataBound, INotifyPropertyChanged, CT.IPullPropertySource, IInterrogateReady {
        void Got(object gotval);
        string CurrentBuffer(object lastgot);
        void SetRawData(string s);
        void Rebind();
        void BindPropChanged(string nm);
        CTBind CTB {
            get;
        }
    }

}

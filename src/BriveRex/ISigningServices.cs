using System;

using System.Xml.Linq;

using System.Windows;
using System.Windows.Controls;
namespace BriveRex {
    /// <summary>
    /// Controls Signing Location
    /// </summary>
    public interface ISignerSpot {

        XElement Signdata();
        int MyHistIndex
        {
            get;
        }
        
        CTDataProviderBase Identity
        {
            get;
        }

        bool IsSuppressed
        {
            get;
        }
    }

    /// <summary>
    /// provides services for the event delegation visual tree element to attain all signdata controls that are documented as their children
    /// </summary>
    public interface ISigningServices {
        void EditSignatures(string clogin, string title, object form, CT.PullProperty<XElement> signdata, Action<SignRec,object> findpage);
        void StopEditingSignatures();
    }
}

/*
 * Declares what an output expression object offers to a display: an editable script and the script
 * actually used, an XML opinion, concealment flags, a dirty check against a handle, and a
 * plain-language reason for not being ready, on top of its inherited interfaces.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CT;
using CTData;

namespace BriveRex {
    public interface IOutputExpressor : BriveRex.IDependencyShadow, INotifyPropertyChanged, IRaisePropertyChanged, IInterrogateReady, ICTDesignable, IPullContext, ICaptureText {
        #region Things that CTDataDisplay is interested in

        /// <summary>
        /// Script and ScriptUsed are both read-write, so each can be set separately.
        /// </summary>
        string Script {
            get;
            set;
        }

        string ScriptUsed {
            get;
            set;
        }

        XElement MyOpinion {
            get;
        }
        bool ConcealMe {
            get;
        }
        bool IAmDirty(IHandle a);
        string Concealer {
            get;
            set;
        }

        /// <summary>
        /// There is intent that this should indicate explaining the current opinion, in layman terms
        /// </summary>
        string WhyNotReady();

        bool Affected { get; set; }
        #endregion
    }
}

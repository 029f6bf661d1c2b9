using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using CT;
using CTData;
using System.Collections;

namespace BriveRex {
    #region These identify general purpose objects in FormWorkflowClient

    //  how about some things that are specific for FWC to use
    public delegate void MenuModifier(ContextMenu m,FrameworkElement cmdtarget);
    public interface IDebuggerServices {
        void DebugFormula(CTDataProviderBase context,string forumula);
    }
    
    public interface IAttachmentHandler {
        Exception Error {
            get;
            set;
        }
        object AttachedTo {
            get;
            set;
        }
        CTDataProviderBase Event {
            get;
            set;
        }
        string UUID {
            get;
            set;
        }
        int FormNumber {
            get;
            set;
        }
        string Action {
            get;
            set;
        }
        string CreatedBy {
            set;
            get;
        }
        DateTime Modified {
            get;
            set;
        }
        string Description {
            get;
            set;
        }
        XElement Distribution {
            get;
            set;
        }
        object Data {
            get;
            set;
        }
        XElement XmlData {
            get;
        }
        string StringData {
            get;
        }
        string FileDesc {
            get;
            set;
        }
        string FileExt {
            get;
            set;
        }
        string Creating {
            get;
        } // displayed while creating

        void Reset();
        void Show();
        /// <summary>
        /// Returns a string synchronously; CreateAsync is the non-blocking alternative and reports
        /// completion through OnCreated.
        /// </summary>
        string Create();  // create in thread equals none
        void CreateAsync(); // async paradigm for this interface (not uploadcache being ported)
        event EventHandler<EventArgs> OnCreated;
        void Extract();
    }

    #endregion

    #region Many of these things are for use by presence manager


    public interface IDataBound : INotifyPropertyChanged, CT.IPullPropertySource {
        /// <summary>
        /// Called by CTData when a DataPath goes from Invalid to valid (or when
        /// it's forced to assign a value, it should set the associated value in
        /// the interface if there's a DataPath).
        /// </summary>
        string DataPath {
            set;
            get;
        }

        object DataContext {
            get;
        }

        /// <summary>
        /// This property may be best served if it codes for interactivity state 
        /// of the UIElement and doesn't actually “do” anything with data; it's 
        /// used by CTLookup's IDataBound to code for whether a TextBox gets 
        /// text altered or just receives typed anticipatory input.
        /// </summary>
        string InputScript {
            get;
            set;
        }

        /// <summary>
        ///External state only, if the widget is in a state that should not allow the user to type (i.e. in an overt intervention by script to do something other than giving the user an input box) then IsReadOnly is set to true
        /// </summary>
        /// <value>toggles visible appearance independent of choice by the user to set IsReadOnly or IsEnabled <see cref="UIElement.IsEnabled"/> . / // note this is one of a group of properties that can open a PC event
        ///</value>
        bool IsReadOnly {
            get;
            set;
        }

        /// <summary>
        /// MaxLength learned from an external source queries this setting, but does not observe it directly, it's just a convenient place to get that information to the widget if it wants it.
        /// </summary>
        /// <value>the actual calculated length limit</value>
        int MaxLength {
            // Write-only: implementors receive the limit but nobody can read it back through this
            // interface.
            set;
        }

        /// <summary>
        ///Not enabled by default for non-TextBoxes, standard unspecialized widget dispatcher indicates if 
        ///your widget is going to be allowed to Dispatch work from the notifyupdate thread.
        ///Demonstrated in Common.IOwidget-CTLabel, but since we are in interfacespace not baseclassspace we're not going to force all our users to implement a dispatchspace, instead the accessor is here 
        /// </summary>

        Dispatcher Dispatcher {
            get;
        }

        /// <summary>
        ///read only. retrieve the arbitrary directional spell supplied in the exporter
        ///for resolution with a resolver in the activator
        /// </summary>
        string Displacement {
            get;
        }

        /// <summary>
        /// Causes CTDataProvider to do something more interesting that just call ClearError
        /// when all errors on all DataPaths are cleared
        /// </summary>
        void SetFailures(List<Exception> l);
        void ClearFailures();

        /// <summary>
        /// Provides a list of where this recipient is documented as talking to the other
        ///</summary>
        List<string> Physms { get; }

        /// <summary>
        /// Participant in the Xaml field info ocntrol
        /// </summary>
        void SeeSymbol(CT.ISymbol info);

        DataH DataH
        {
            get;
        }   
    }

    /// <summary>
    /// This interface lets FWC access key event CTData uses to track data
    /// flows, and suppresses certain prompting or automatic logging and error
    /// checks for certain output types.
    /// </summary>
    public interface IInterrogateReady {
        /// <summary>
        /// Returns one count and reports a second one through notready; the callback receives
        /// status text as readiness changes.
        /// </summary>
        uint NowReady(Action<string> onstatuschanged, out uint notready);
        uint HowReady(Action onstatuschanged, out uint notready);

        List<Exception> Failures {
            get;
        }

        /// <summary>
        /// Fills the supplied result object through its Record methods rather than returning a
        /// value.
        /// </summary>
        void Ask(IInterrogationResult inout);

    }

    /// <summary>
    /// Collects the answers given by an IInterrogateReady when it is asked about its readiness.
    /// </summary>
    public interface IInterrogationResult {
        Action<string> OnStatusChanged {
            get;
            set;
        }

        void RecordReady(string name, string value);
        void RecordNotReady(string name, string why);
        void RecordErrors(string name, IEnumerable<Exception> exlist);
    }
    #endregion

}

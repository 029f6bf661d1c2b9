using System;
using System.ComponentModel;


using System.Windows;
using System.Windows.Controls;

using System.IO.Compression;

namespace CTDev {
    public interface IEditor {
        /// <summary>
        ///Target can be expressed or referelative, the relative locations only act if there is a datacontext
        /// of type ICTBindable on the containing object
        /// </summary>
        object Targ {get;set;}

       
        /// <summary>
        ///Main Action (Only Action for many editors) is a button activated by clicking on the label
        /// you provide in the underscored _ceName in the defining _forms.xml document. It may be null
        /// to indicate there's no main action to let the user press.
        /// </summary> 
        IEditorAction Main {get;}


        /// <summary>
        ///Second Action is a button activated by clicking on the cog by the main button. It 
        ///exposes identical properties. It may be null if there is no second action.
        /// </summary> 
        IEditorAction Second {get;}
    }
      
    public interface IEditorAction : INotifyPropertyChanged {
        /// <summary>
        ///self evident, must be called by FWC as it does its own internal UI updates, this function is what hooks into Package Designer to look for customizations implementing IValueEditor which a plug in demonstrates
        /// </summary>
        void OnButtonPress(object o,RoutedEventArgs args);

        //self evident and workable in confirmation of what you should repaint your own UI as, call OnPropertyChanged 
        bool ButtonEnabled { get; }
        Visibility ButtonVisible { get; }
        object ButtonContent { get;}
    }
}

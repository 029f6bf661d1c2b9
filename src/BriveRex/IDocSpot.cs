using System;


using System.Windows;
using System.Windows.Controls;
namespace BriveRex {
    /// <summary>
    /// This interface provides capture provider lookup benefits to the Touchscreen thumbnails,
    /// so that they may be correlated with the control they represent.
    /// </summary>
    public interface IDocSpot : IBindToInput, CT.IPullPropertySource {
        bool IsBlue {
            get;
        }
        FrameworkElement ContextMenuAnchor {
            get;
        }
        MenuItem IssueMenu {
            get;
            set;
        }
        string Prompt {
            get;
        }
        string DataName {
            get;
        }
        Output.BlueCast MyType {
            get;
        }
        string ItemStream {
            get;
        }
        double ActualWidth {
            get;
        }
        double ActualHeight {
            get;
        }
        int TIndex {
            get;
        }
        bool IsVisible {
            get;
        }
        bool ConcealMe {
            get;
        }
        event Action OnGotGlobal;
        string TotalIssues {
            get;
        }
        TextBox LiveTextBox {
            get;
        }
    }
}

using System.Windows;
using CT;
namespace BriveRex {
    /// <summary>
    /// A page of a document instance, as seen through the VelneTec
    /// Security Infrastructure.
    /// </summary>
    public interface IDocPage : CT.IPullPropertySource {
        int FormNumber {
            get;
        }
        int PageNumber {
            get;
        }
        string Permissions {
            get;
        }
        CTDataProviderBase Context {
            get;
        }
        IPullPropertySource FIC {
            get;
        }
    }
}

using System.Windows;
using System.Windows.Controls;

using CT;

namespace MelneFen
{
    /// <summary>
    /// Interaction logic for ImageChangeView.xaml
    /// </summary>
    public partial class ImageChangeView : UserControl
    {
        /// <summary>
        /// InitializeComponent is not called, so the XAML grid is never loaded.
        /// </summary>
        public ImageChangeView()
        {
        }
    }
}

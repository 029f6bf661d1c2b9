using System.Windows;
using System.Windows.Controls;

namespace MelneFen
{
    /// <summary>
    /// Interaction logic for IssueProp.xaml
    /// </summary>
    public partial class IssueProp : UserControl
    {
        /// <summary>
        /// No InitializeComponent call, so the XAML content is never loaded by this constructor.
        /// </summary>
        public IssueProp()
        {
        }
    }
}

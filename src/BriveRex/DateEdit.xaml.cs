/*
 * WPF user control whose constructor only builds its XAML-declared content.
 */
using System.Windows;
using System.Windows.Controls;

namespace BriveRex
{
    public partial class DateEdit : UserControl
    {
        public DateEdit()
        {
            // Fields for named XAML elements are assigned only after this call.
            InitializeComponent();
        }
    }
}

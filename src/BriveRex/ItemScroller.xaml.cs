using CT;
using System.Windows;
using System.Windows.Controls;
namespace BriveRex
{
    /// <summary>
    /// Interaction logic for ItemScroller.xaml
    /// </summary>
    public partial class ItemScroller : ItemsControl
    {
        public ItemScroller()
        {
            // Loads the empty markup. All behaviour is inherited from ItemsControl.
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a user control; its context-change handler has an empty body.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelneFen
{
    public partial class stickylayer : UserControl
    {
        private void mycontextchanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

    }
}

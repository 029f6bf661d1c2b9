/*
 * Shows numbered forms in one shared window. SafeShowDialog builds it on the first call and reuses
 * it afterwards, updating only Target, so later owner arguments are ignored. It then sets the
 * context and presents the form. Closing only hides the window, so the shared instance stays
 * usable.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.ComponentModel;

using BriveRex;
using CT;

namespace MelneFen
{
    /// <summary>
    /// Interaction logic for FormWindow.xaml
    /// </summary>
    public partial class FormWindow : Window
    {
        static FormWindow fw = null;

        internal FormWindow(Window owned, string targ)
        {
            InitializeComponent();
            Owner = owned;
            Page.Target = targ;
        }

        private void CheckClosing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the static instance alive for reuse.
            e.Cancel = true;
            this.Hide();
        }

        void Present(int number, string title)
        {
            // For example, 0 is set as 1 and then 0, while 5 is set as 0 and then 5.
            Page.FormNumber = number == 0 ? 1 : 0;  // forces a change notification even for the same number
            Page.FormNumber = number;

            this.Title = title;
            this.ShowReliably();
        }

        public static void SafeShowDialog(Window owner,string targ,int form, object context, string title)
        {
            if (fw == null)
                fw = new FormWindow(owner,targ);
            else
                fw.Page.Target = targ;

            fw.DataContext = context;
            fw.Present(form, title);
        }
    }
}

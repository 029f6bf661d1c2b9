/*
 * Extension methods that show WinForms save and open file dialogs modally inside an MTFast scope,
 * returning the dialog's DialogResult unchanged.
 */
using System.Windows.Forms;
using CT;

namespace BriveRex
{
    public static class FormsExtender
    {
        public static DialogResult SafeShowDialog(this System.Windows.Forms.SaveFileDialog dlg)
        {
            using (new MTFast())
                return dlg.ShowDialog();
        }
        public static DialogResult SafeShowDialog(this System.Windows.Forms.OpenFileDialog dlg)
        {
            using (new MTFast())
                return dlg.ShowDialog();
        }
    }
}

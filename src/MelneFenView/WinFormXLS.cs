/*
 * Shows an open-file dialog filtered to Excel spreadsheets and returns the folder holding the
 * chosen file.
 */
using System.IO;
using BriveRex;

namespace MelneFenView
{
    public static class WinFormXLS
    {
        public static string GetDir(string initdir, string title)
        {
            var dialog = new System.Windows.Forms.OpenFileDialog { InitialDirectory = initdir, AddExtension = true, DefaultExt = ".xlsx", Filter = "Excel Spreadsheets (*.xlsx,*.xlsm,*.xls)|*.xls*", CheckPathExists = true, Multiselect = false, Title = title, AutoUpgradeEnabled = true, SupportMultiDottedExtensions = true };
            // Any result other than OK, such as cancelling, returns null.
            if (dialog.SafeShowDialog() != System.Windows.Forms.DialogResult.OK) return null;
            return Path.GetDirectoryName(dialog.FileName);
        }
    }
}

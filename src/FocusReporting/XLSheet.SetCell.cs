using System;

namespace FocusReporting
{
    // the other half of XLSheet (XLInterop.cs): writes a named cell
    public partial class XLSheet
    {
        /// <summary>
        /// Writes value to the cell or defined name given; false when there is no sheet, no name,
        /// or Excel refuses it.
        /// </summary>
        public bool SetCell(string name, string value)
        {
            if (sh == null || string.IsNullOrEmpty(name))
                return false;
            try
            {
                Microsoft.Office.Interop.Excel.Range cell = sh.Range[name, Type.Missing];
                if (cell == null)
                    return false;
                cell.Value2 = value;
                return true;
            }
            catch { }
            return false;
        }
    }
}

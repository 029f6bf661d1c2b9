/*
 * Drives Excel through COM behind the workbook and sheet interfaces. XLApp starts an Excel
 * instance and opens or adds workbooks, XLBook finds, adds and saves worksheets, and XLSheet reads
 * cells, copies sheets and loads XML into them. Each wrapper holds the interop object it was
 * given, and a sheet also keeps its workbook because sheet lookup and XML import run at workbook
 * level. A caller creates an XLApp, gets a book, then a sheet, and ends with either Quit, which
 * closes Excel, or ReleaseToUser, which leaves it open and visible.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Office.Interop.Excel;
using System.Xml.Linq;

namespace FocusReporting
{
    //////////////////////////////////////////////////////
    /// <summary>    ///
    /// Implementation of the apstract interfaces
    /// <summary>
    //////////////////////////////////////////////////////

    public class XLApp : IExcelApp
    {
        /// <summary>
        /// Becomes null after Quit, and each method checks it so that later calls return null or do
        /// nothing.
        /// </summary>
        Microsoft.Office.Interop.Excel.Application app = null;

        public XLApp()
        {
            // The Excel Application COM class (CLSID 00024500-0000-0000-C000-000000000046), created
            // through the interop's coclass, which names that CLSID, so no ProgID lookup is needed.
            app = new Microsoft.Office.Interop.Excel.Application();
            // With alerts off, overwrites and saves do not stop on a prompt that automation cannot
            // answer.
            if (app != null)
                app.DisplayAlerts = false;
        }
        /// <summary>
        /// Passed for each optional COM argument that keeps its Excel default.
        /// </summary>
        internal static object comnull = Type.Missing;
        public IExcelBook Open(string path)
        {
            // null event?  Create new
            if (app == null)
                return null;

            // check if file exists
            if (string.IsNullOrEmpty(path))
                return null;

            // A missing file gives null rather than an Excel error, so the caller can fall back to
            // NewBook.
            if (!File.Exists(path))
                return null;

            // The third argument opens the file for writing and the thirteenth keeps it off the
            // recent-files list, while the rest are left as passed.
            Microsoft.Office.Interop.Excel.Workbook xlBook = app.Workbooks.Open(path, comnull, false, comnull, comnull, comnull, false
                , comnull, comnull, comnull, comnull, comnull, false, comnull, comnull);

            // test validity
            if (xlBook == null)
                return null;

            return new XLBook(xlBook);
        }

        public IExcelBook NewBook()
        {
            // null event?  Create new
            if (app == null)
                return null;

            // modify default
            app.SheetsInNewWorkbook = 3;
            // With no template, Excel adds a blank book whose sheet count comes from the setting
            // just above.
            Microsoft.Office.Interop.Excel.Workbook xlBook = app.Workbooks.Add(comnull);

            // test validity
            if (xlBook == null)
                return null;

            app.Windows.Arrange(XlArrangeStyle.xlArrangeStyleCascade, false, comnull, comnull);

            // The book is marked as created because it has no file yet and must be saved with
            // SaveAs, as ExportToExcel does. Books returned by Open stay unmarked.
            return new XLBook(xlBook) { created = true };
        }
        /// <summary>
        /// Quit app
        /// </summary>
        public void Quit()
        {
            if (app == null)
                return ;

            app.Quit();
            // Clearing the field turns any later call on this wrapper into a no-op.
            app = null;
        }
        public void ReleaseToUser()
        {
            if (app == null)
                return;
            // Handing control to the user and showing the window leaves Excel running with the
            // workbook open instead of closing it.
            app.UserControl = true;
            app.Visible = true;

        }
    }

    //IExcelBook
    public class XLBook : IExcelBook
    {
        private Microsoft.Office.Interop.Excel.Workbook wkbk = null;

        /// <summary>
        /// Set only by NewBook through its object initializer.
        /// </summary>
        internal bool created = false;

        public XLBook(Microsoft.Office.Interop.Excel.Workbook iwkbk)
        {
            wkbk = iwkbk;
        }
        public bool Created { get { return created; } }

        public IExcelSheet FindSheet(string name)
        {
            if (wkbk == null || string.IsNullOrEmpty(name))
                return null;
            try
            {
                // Sheets can also hold chart sheets, so items that are not worksheets are skipped.
                foreach (Object o in wkbk.Sheets)
                {
                    Microsoft.Office.Interop.Excel._Worksheet sh = o as Microsoft.Office.Interop.Excel._Worksheet;
                    if (sh == null)
                        continue;

                    // The match here is ordinal and case-sensitive, while Copy compares names
                    // without regard to case.
                    if (string.Equals(sh.Name, name))
                        return new XLSheet(sh, wkbk);
                }
            }
            catch
            {
                // Any COM failure while walking the sheets is reported as not found.
                return null;
            }
            return null;
        }

        /// <summary>
        /// Create new sheet
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IExcelSheet CreateSheet(string name)
        {
            if (wkbk == null || string.IsNullOrEmpty(name))
                return null;

            // With every argument omitted, Excel inserts one worksheet before the active sheet.
            Microsoft.Office.Interop.Excel._Worksheet sh = wkbk.Worksheets.Add(comnull, comnull, comnull, comnull) as Microsoft.Office.Interop.Excel._Worksheet;
            if (sh == null)
                return null;
            // If Excel rejects the name, the exception is not caught here and reaches the caller.
            sh.Name = name;
            return new XLSheet(sh, wkbk);
        }
        internal static object comnull = Type.Missing;

        public bool SaveAs(string name)
        {
            if (wkbk == null)
                return false;

            try
            {
                // Saves under the given name with default format and unchanged access mode. Any
                // exception becomes false.
                wkbk.SaveAs(name, comnull, comnull, comnull, comnull, comnull, XlSaveAsAccessMode.xlNoChange, comnull, comnull, comnull, comnull, comnull);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }




    //IExcelSheet
    public partial class XLSheet : IExcelSheet
    { 
        private Microsoft.Office.Interop.Excel._Worksheet sh = null;
        /// <summary>
        /// Copy looks up and indexes sheets through this workbook, and both imports call its XML
        /// import and refresh methods.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook wkbk = null;

        public XLSheet(Microsoft.Office.Interop.Excel._Worksheet ish, Microsoft.Office.Interop.Excel.Workbook iwkbk)
        { 
            sh = ish;
            wkbk = iwkbk;
        }

        public IExcelSheet Copy(string newname, bool overwrite)
        {
            // validate
            if (string.IsNullOrEmpty(newname) || sh == null || wkbk == null)
                return null;

            // must be different
            if (string.Equals(sh.Name, newname, StringComparison.InvariantCultureIgnoreCase))
                throw new Exception("Cannot copy to same name");


            // try to find existing
            try
            {
                // Looking up a missing name through the Sheets indexer throws. The empty catch
                // below sends that case, and any failure during the overwrite, on to the copy
                // path.
                Microsoft.Office.Interop.Excel._Worksheet shNew = wkbk.Sheets[newname] as Microsoft.Office.Interop.Excel._Worksheet;
                if (shNew != null)
                {
                    // An existing target is refused with null unless overwriting was allowed.
                    if (!overwrite)
                        return null;

                    // overwrite
                    shNew.Rows.Delete(Type.Missing);

                    // because spreadsheets are not conistent
                    // work with the WHOLE rows
                    sh.Rows.Copy(shNew.Rows);
                    // The existing target keeps its name and position, and only its rows have been
                    // replaced by the source's rows.
                    return new XLSheet(shNew, wkbk);
                }
            }
            catch { }

            // otherwise, copy using copy
            try
            {

               // put the copied sheet right after the source
                sh.Copy(Type.Missing, sh);
                // The copy was placed right after the source, so it sits at the source index plus
                // one. For a source at index 2, the new sheet is at 3.
                _Worksheet shNewNew = wkbk.Sheets[sh.Index + 1] as _Worksheet;
                if (shNewNew == null)
                    return null;
                // If the rename fails, the copy stays under Excel's default name and null is
                // returned.
                shNewNew.Name = newname;
                return new XLSheet(shNewNew, wkbk);
            }

            catch
            { }

            return null;

        }
        /// <summary>
        /// Get a non-null value
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetCell(string name)
        {
           if (sh == null || string.IsNullOrEmpty(name))
                return null;

           try
           {
               // Range resolves both an address such as "B2" and a defined name such as
               // "ViabilityFilter". An unknown name throws and ends as null.
               Microsoft.Office.Interop.Excel.Range cell = sh.Range[name, Type.Missing];
               if (cell == null)
                   return null;
               // Text is the cell's displayed, formatted string rather than its underlying value,
               // so a date cell returns the date as shown.
               return (cell.Text ?? string.Empty).ToString();
           }
           catch { }
           return null;
            
        }
        

        // import XML from file
        // validate the sheet and workbook are non-null
        public string ImportXmlFile(string filename)
        {
            // validate data
            if (sh == null || wkbk == null || string.IsNullOrEmpty(filename))
                return "ERROR: not imported. Invalid data, sheet, or workbook";

            // Existing rows are deleted first so that rows from an earlier, longer import do not
            // remain below the new data.
            try
            {

                // remove the rows
                sh.Rows.Delete(Type.Missing);

                // import and refresh - top LH corner
                Microsoft.Office.Interop.Excel.Range rg = sh.Range["A1", "A1"];

                // out but not used since IXMap is obselete
                XmlMap map = null;

                // import and refresh
                XlXmlImportResult res = wkbk.XmlImport(filename, out map, true, rg);
                // RefreshAll updates the workbook's data ranges and pivot tables after the import.
                wkbk.RefreshAll();

                // Only truncation counts as a failure. Any other result returns null, which
                // ExportToExcel reports as OK.
                if (res == XlXmlImportResult.xlXmlImportElementsTruncated)
                {
                    return "ERROR: Not all of the xml data could be imported into the workbook";
                }

                // others?
                return null;
            }
            catch (Exception e)
            {
                // A failure reaches the caller as error text rather than as an exception.
                return "ERROR: Exception: " + e.Message;
            }
        }
        // improt
        public string Import(XElement x)
        { 
            // validate data
            if (sh == null || wkbk == null || x == null)
                return "ERROR: not imported. Invalid data, sheet, or workbook";

            // Follows the same steps as ImportXmlFile, but the XML comes from the element's string
            // form instead of a file.
            try
            {

                // remove the rows
                sh.Rows.Delete(Type.Missing);

                // import and refresh - top LH corner
                Microsoft.Office.Interop.Excel.Range rg = sh.Range["A1", "A1"];

                // out but not used since IXMap is obselete
                XmlMap map = null;

                // import and refresh
                XlXmlImportResult res = wkbk.XmlImportXml(x.ToString(), out map, true, rg);
                wkbk.RefreshAll();

                // As in ImportXmlFile, only a truncated import is turned into an error string.
                if (res == XlXmlImportResult.xlXmlImportElementsTruncated)
                {
                    return "ERROR: Not all of the xml data could be imported into the workbook";
                }

                // others?
                return null;
    
            }
            catch (Exception e)
            {
                return "ERROR: Exception: " + e.Message;
            }
    }
}
}

/// <summary>
/// Interface to export xml to excel spreadsheet
/// </summary>

using System;
using Microsoft.Office.Interop.Excel;
using System.IO;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace FocusReporting
{
   
    ///////////////////////////////////////////////////////////
    // interfaces for specific Wrapper
    /// //////////////////////////////////////////////////////////

    [Guid("A80A328D-BFF8-44FD-901B-63C8719E06AA")]
    public interface IExporter
    {
        [DispIdAttribute(1)]
        string ExportToExcel(string ExcelFileName, String WorkSheetName, string XmlDataStream);
        [DispIdAttribute(2)]
        string Version { get; }

        // read the parameters from the Parameters section of the file
        [DispIdAttribute(3)]
        NameValueCollection GetParameters(string filepath);


        // copy from one sheet to another
        // performs several updates 
        [DispIdAttribute(4)]
        string CopySheet(string filepath, string source, string target, // specify the file and two sheets
             NameValueCollection update); // update a name/value pair
    }

    ///////////////////////////////////////////////////////////
    // declaration of our COM object 
    /// <summary>
    /// class that will be exported to COM
    /// </summary>
    /// //////////////////////////////////////////////////////////
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("6DFF103F-E619-4FAB-8790-2F27107F120C")]
    [ComSourceInterfaces(typeof(IExporterEvents))]
    public class ExporterClass : IExporter
    {
        public ExporterClass() { }

        /// <summary>
        /// Every failure comes back as a string starting with "ERROR:" rather than as an exception,
        /// so COM callers only need to check the returned text.
        /// </summary>
        public String ExportToExcel(string ExcelFileName, String wksheetname, string XmlDataStream)
        {
            // validate these, error to return
            if (string.IsNullOrEmpty(ExcelFileName))
                return "ERROR: Excel filename cannot be null or empty";
            if (string.IsNullOrEmpty(XmlDataStream))
                return "ERROR: XML data stream cannot be null or empty";
            if (string.IsNullOrEmpty(wksheetname))
                return "ERROR: Worksheet name cannot be null or empty";

            XLApp app = null;
            try
            {
                // Parsing runs before Excel starts, so bad XML fails cheaply and lands in the
                // catch without ever launching the application.
                XElement xe = XElement.Parse(XmlDataStream);

                app = new XLApp();

                // use existing or create new
                IExcelBook wkbk = app.Open(ExcelFileName);
                // Open returns null when the file does not exist, so a missing path falls through
                // to a new workbook instead of failing.
                if (wkbk == null)
                    wkbk = app.NewBook();
                if (wkbk == null)
                    return "ERROR: Unable to open/create workbook";

                IExcelSheet sh = wkbk.FindSheet(wksheetname);
                if (sh == null)
                    sh = wkbk.CreateSheet(wksheetname);
                if (sh == null)
                {
                    return "ERROR: Unable to find or create worksheet: " + wksheetname;
                }

                // copy to sheet
                string ret = sh.Import(xe);

                // saveindex
                if (wkbk.Created && !wkbk.SaveAs(ExcelFileName))
                    return "ERROR: Unable to save workbook: " + ExcelFileName;

                // Import returns null on success, so a null result is turned into "OK". Any error
                // text is passed through unchanged.
                return ret  ?? "OK";
            }
            catch (Exception e)
            {
                return "ERROR: " + e.Message;
            }
            finally
            {
                // The instance is never quit here. It is handed to the user, visible, so they can
                // look at the result even when an error was returned.
                if (app != null)
                    app.ReleaseToUser();
            }
        }

        public string Version { get { return "2.0.0"; } }

        // new to version 2.0.0
        // Targeted sheet! Not a general purpose method

        // read the values, a null, invalid object, empty string is ignored/returned
        private void AddName(NameValueCollection n, string name, IExcelSheet sh)
        {
            // GetCell returns null for a missing range or a failed lookup. An empty cell gives an
            // empty string, and both cases leave the key absent.
            string s = sh.GetCell(name);
            if (string.IsNullOrEmpty(s))
                return;
            n[name] = s;
        }

       

        /// <summary>
        /// Get the Targetted parameters; return empty list if error
        /// 
        /// Parameters Sheet
        /// </summary>
        /// <param name="ExcelFileName"></param>
        /// <returns></returns>
        public NameValueCollection GetParameters(string ExcelFileName)
        {
            // validate
            NameValueCollection nvc = new NameValueCollection();
            // This is the only error that appears as an "Error" key. Every other failure gives
            // back an empty collection, so callers cannot tell a missing file from a sheet with no
            // values.
            if (string.IsNullOrEmpty(ExcelFileName))
            { 
                nvc["Error"] = "ERROR: Excel filename cannot be null or empty";
                return nvc;
            }
            if (!File.Exists(ExcelFileName))
                return nvc;

            XLApp app = null;
            try
            {
                app = new XLApp();

                // use existing
                IExcelBook wkbk = app.Open(ExcelFileName);
                if (wkbk == null)
                    return nvc;

                // find the parameters sheet
                IExcelSheet sh = wkbk.FindSheet("Parameters");
                if (sh == null)
                    return nvc;

                // active the values of interest
                AddName(nvc, "FolderCreationDateMinimum", sh);
                AddName(nvc, "FolderCreationDateMaximum", sh);

                AddName(nvc, "ViabilityFilter", sh);
                
                // This reads cells named Form1 through Form10 inclusive. Each name is used as a
                // range address or defined name on the Parameters sheet.
                for (var i = 1; i <= 10; i++)
                    AddName(nvc, "Form" + i, sh);
               
            }
            catch
            {}
            finally 
            {
                 // Unlike the other methods, this one quits Excel, because it only reads and
                 // nothing is left for the user to see.
                 if (app != null)
                   app.Quit();
            }
            return nvc;
        }

        /// <summary>
        /// Copy to source to target (both should not be present)
        /// Update the cells
        /// </summary>
        /// <param name="ExcelFileName"></param>
        /// <param name="source"></param>
        /// <param name="nvc"></param>
        /// <returns></returns>
        public string CopySheet(string ExcelFileName, string source, string target, NameValueCollection nvc)
        {
            // validate
            if (string.IsNullOrEmpty(ExcelFileName))
                return "ERROR: Excel filename cannot be null or empty";

            if (string.IsNullOrEmpty(source))
                return "ERROR: Source worksheet name cannot be null or empty";
            if (string.IsNullOrEmpty(target))
                return "ERROR: Target worksheet name cannot be null or empty";
            // This is checked here as well as in Copy, because Copy throws on equal names and that
            // would only surface as an exception message.
            if (string.Equals(source,target,StringComparison.InvariantCultureIgnoreCase))
                return "ERROR: source and target cannot be the same";

            if (!File.Exists(ExcelFileName))
                return "ERROR: spreadsheet does not exist";

            XLApp app = null;
            try
            {
                app = new XLApp();

                // use existing
                IExcelBook wkbk = app.Open(ExcelFileName);
                if (wkbk == null)
                    return "ERROR: unable to open workbook";

                IExcelSheet sh = wkbk.FindSheet(source);
                if (sh == null)
                    return "ERROR: unable to locate source sheet";

                // copy to target (which will overwrite)
                IExcelSheet shT = sh.Copy(target, true);
                if (shT == null)
                    return "ERROR: unable to copy to target sheet";

                // udpate the values
                if (nvc != null)
                { 
                   // Each key is used as a cell address or name on the copied sheet. The SetCell
                   // result is ignored, so a bad key does not stop the later updates.
                   foreach (String s in nvc.AllKeys)
                    {
                        shT.SetCell(s, nvc[s]);
                    }
                }

                return "OK";
            }
            catch ( Exception ex)
            {
                return "ERROR: Exception: " + ex.Message;
            }
            finally
            {
                if (app != null)
                    app.ReleaseToUser();
            }
        }

    }

}

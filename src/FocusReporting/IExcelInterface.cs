/*
 * Declares the Excel workbook operations the exporter relies on, so an app opens or creates a
 * book, a book finds, creates and saves sheets, and a sheet reads, copies and imports data.
 */
using System.Xml.Linq;

namespace FocusReporting
{
    public interface IExcelApp
    {
        IExcelBook Open(string path);
        IExcelBook NewBook();
        void Quit();
        void ReleaseToUser();
    }

    public interface IExcelBook
    {
        IExcelSheet FindSheet(string name);
        IExcelSheet CreateSheet(string name);

        /// <summary>
        /// True only for a book made by NewBook, which tells the caller it still needs SaveAs.
        /// </summary>
        bool Created { get; }

        bool SaveAs(string name);

    }
    public interface IExcelSheet
    {
        IExcelSheet Copy(string newname, bool overwrite);

        bool SetCell(string name, string value);

        string GetCell(string name);

        // used to import a dataset
        string Import(XElement x);

        string ImportXmlFile(string filename);
    }
}

using System;
using System.Linq;
using MeldeTro;
using System.Xml.Linq;
using ToolTipService;
using FormManager;
using FocusReporting;
using System.Collections.Specialized;

namespace FocusFolderService
{
  interface IFocusFolder
  {
    [WebMethod(Documentation="Start an authenticated session on a folder, returning a session id. ")]
    string StartSession (Guid folder, string username, string pwd);
    [WebMethod(Documentation="Start a new folder in the given target, sponsored by the given company. Returns the session id.")]
    string NewFolder(string target, string company);
    /// <summary>
    /// Needed only for sessions not tied to a FolderHub connection.
    /// </summary>
    [WebMethod(Documentation="End a session. Use this only if connectionids on the FolderHub are not associated with the folder.")]
    string EndSession(Guid session);
    /// <summary>
    /// Accepts either the id returned by StartSession or NewFolder, or a FolderHub connection id.
    /// </summary>
    [WebMethod(Documentation = "Get the current state of the session. The sessionid can be either the formal id returned by StartSession/NewFolder or a FolderHub connectionid.")]
    XElement GetSessionStatus(Guid session);
    [WebMethod(Documentation = "Get all session info")]
    XElement GetSessions();
    [WebMethod(Documentation="Execute a script in the context of the folder assoicated with a session, and return the result.")]
    string Execute(Guid session, string script);
    [WebMethod(Documentation="Get the value on a path, in the context of the folder assoicated with a session, and return the result.")]
    string GetValueOfPath(Guid session, string path);
    [WebMethod(Documentation="Set the value on a path, in the context of the folder assoicated with a session. Returns error indicator.")]
    string SetValueOfPath(Guid session, string path, string value);
    [WebMethod(Documentation="Get a list of available roles")]
    XElement GetRoles(Guid session);
    [WebMethod(Documentation="Change the selected role(s) for the session. Returns same result as GetRoles after applying changes.")]
    XElement ChangeRoles(Guid session, string added, string removed);
    [WebMethod(Documentation="Retrieve input DNA spec for form/page/ordinal in a given target")]
    XElement GetDNA(string target, int form, int page, string key);
    [WebMethod(Documentation="Request timestamp from server for clock synchronization")]
    DateTime PeekTime();
    /// <summary>
    /// The nonce and its expiration travel with the authentication string.
    /// </summary>
    [WebMethod(Documentation="Request the reload of a restartable resource")]
    string Reload(string resourceid, Guid nonce, DateTime nonceExpiration, string authentication);
    [WebMethod(Documentation="Send a message to a listening connection")]
    string SendNote(Guid session, string msg);
    [WebMethod(Documentation = "Get information about a listening connection")]
    XElement GetConnectionInfo(Guid session);
    [WebMethod(Documentation="Get a list of all listening connections." )]
    XElement GetAllConnections();
  }
}


namespace FormManager
{
  /// <summary>
  /// Execute is zero, so it means no other option is set; the rest are single bits that can be
  /// combined.
  /// </summary>
  public enum CompleteCorrectFlags
  {
    None = 0,
    Execute = 0,
    // AgentView's trial before its Prepare and its "Why can't this form be prepared?": a test that tells its problems
    Clone = TestOnly | DescribeProblems,
    OmitConfirmation = 1,
    TestOnly=2,
    BracketMessages=4,
    DescribeProblems=8
  }

  interface IFormHeader
  {
    bool IsHeader { get; }
    string Step { get; }
  }
}



// repeat of src/FocusReporting/IExcelInterop.cs (IExporter) and IExcelInterface.cs (IExcelApp, IExcelBook,
// IExcelSheet), which are built
#if FOCUSREPORTING_REPEAT
namespace FocusReporting
{
  /// <summary>
  /// The Excel export contract; all paths are file paths on the machine running the implementation.
  /// </summary>
  public interface IExporter
  {
    string ExportToExcel(string filepath, string worksheetname, string xmldata);
    NameValueCollection GetParameters(string filepath);
    string CopySheet(string filepath, string sourcesheet, string targetsheet, NameValueCollection update);
  }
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
    bool Created { get; }
    bool SaveAs(string name);

  }
  public interface IExcelSheet
  {
    /// <summary>
    /// The overwrite argument decides what happens when a sheet named newname already exists.
    /// </summary>
    IExcelSheet Copy(string newname, bool overwrite);
    // next two methods allow named cells to be read or written to:
    bool SetCell(string name, string value);
    string GetCell(string name);
    //read xml and fill sheet with data. Returns access path of data within x
    string Import(XElement x);
    string ImportXmlFile(string filename);
  }
}
#endif

namespace ToolTipService
{
  public interface ITTService
  {
    string Metadata();
    XElement GetToolTips(string target);
    XElement Get(string target, string id);
    /// <summary>
    /// Replaces the tooltip data for a target; the signature travels with the new data.
    /// </summary>
    string Update(string target, string signature, XElement newdata);
  }
}

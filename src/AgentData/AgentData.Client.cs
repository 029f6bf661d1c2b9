/*
 * Client for a remote agent service: most public methods pass a method name and their arguments to
 * CallMethod or CallMethodAsync from CTWebClient, in pairs of a blocking form and a Begin form
 * that reports through an AsyncScope. Login2 and BeginLogin2 store the username and verifier, then
 * send the reply through _OnLogin, which pulls out the token. When the reply carries new
 * credentials, _OnLogin puts them into pw and starts a repeating RefreshTheToken job. WAMSToken
 * gets a second token from pw through _TokenDelegation and caches it in _wamsjwt. RefreshTheToken
 * clears that cache whenever it replaces pw, so the next WAMSToken call delegates again.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using Newtonsoft.Json;

using CommonExtensions;
using MeldeTro;
using CT.Net;

namespace AgentData {
  public partial class AgentDataClient : CTWebClient, IAgentData {
    /// <summary>
    /// Cached result of delegating pw for the zumo target. It stays null until the first WAMSToken
    /// call that succeeds, and RefreshTheToken sets it back to null after it swaps pw.
    /// </summary>
    protected string _wamsjwt = null;

    /// <summary>
    /// Points the client at the agent TLS service. Only when TrustIssues reports partial trust is
    /// BounceOffURL set to the public bounce.aspx page; otherwise it keeps whatever value the base
    /// class gives it.
    /// </summary>
    public AgentDataClient() {
      base.URL = CT.Values.AgentTLSServiceAspx;
      if (TrustIssues.InPartialTrust())
        BounceOffURL = CT.Values.PublicWebCall("bounce.aspx");
    }
    /// <summary>
    /// Shared by both login paths and called for success and failure alike. It reads the token from
    /// the reply element, takes up any replacement credentials, then passes the token and exception
    /// on to the base _OnLogin.
    /// </summary>
    protected void _OnLogin(XElement x, Exception ex) {
      string token = null;
      if (x != null) {
        // FirstOrDefault gives null when the attribute is missing. For the error element that
        // Login2 builds, this means a null token goes to the base handler.
        token = x.Attributes("token").Select(t => t.Value).FirstOrDefault();
        string cred = x.Attributes("newcredentials").Select(t => t.Value).FirstOrDefault();
        if (!string.IsNullOrEmpty(cred)) {
          pw = cred;
          // Starts a job that calls RefreshTheToken after a delay of 3600000. That method
          // schedules itself again each time it runs, so from here on the refresh repeats.
          CT.TrackedJob.RunDelayed(RefreshTheToken, 3600000);
          // Setting an attribute to null removes it, so callers that get this element back never
          // see the new credentials.
          x.SetAttributeValue("newcredentials", null);
        }
      }
      // On failure this gets a null token together with the exception. On success ex is null.
      base._OnLogin(token, ex);

    }
    /// <summary>
    /// Returns the cached delegated token if there is one. Otherwise, and only when pw passes
    /// LooksLikeJwt, it asks the server to delegate pw to the zumo URN. It returns null when pw
    /// doesn't pass that check or when the delegation throws, because the catch swallows the
    /// exception.
    /// </summary>
    public string WAMSToken() {
      var tok = _wamsjwt;
      if (tok == null && pw.LooksLikeJwt())
        try {
          tok = _TokenDelegation(pw, "urn:microsoft:windows-azure:zumo");
          // Stores the token only if the cache is still null. If two callers race, the first
          // stored token stays cached, but each caller still returns the token it fetched itself.
          Interlocked.CompareExchange(ref _wamsjwt, tok, null);
        } catch { }
      return tok;
    }
    /// <summary>
    /// Asks the server for a fresh token. A non-empty reply replaces pw and empties the WAMS cache.
    /// A null or empty reply, or any exception, leaves pw as it was.
    /// </summary>
    void RefreshTheToken() {
      try {
        var tok = CallMethod("RefreshToken", new object[] { }) as string;
        if (!string.IsNullOrEmpty(tok)) {
          pw = tok;
          // Clearing the cache makes the next WAMSToken call delegate the new pw rather than
          // return a token built from the old one.
          _wamsjwt = null;
        }
      } catch { }
      // Runs after success and after failure alike, so one failed refresh doesn't stop later
      // attempts.
      CT.TrackedJob.RunDelayed(RefreshTheToken, 3600000);
    }
    /// <summary>
    /// Blocking login. un and pw are set before the call, so they hold the given values even if the
    /// call fails.
    /// </summary>
    public XElement Login2(string username, string pwdverify) {
      un = username;
      pw = pwdverify;
      XElement r = null;
      // On any exception the caller gets <error>message</error> instead of a throw. _OnLogin still
      // runs with that element and the exception, and finds no token attribute on it.
      try { r = CallMethod("OLogin", username, pwdverify) as XElement; _OnLogin(r, null); } catch (Exception ex) { r = new XElement("error", ex.Message); _OnLogin(r, ex); }
      return r;
    }
    /// <summary>
    /// Async login. It wraps the caller's scope so that _OnLogin runs before the result or error is
    /// forwarded. The wrapper copies h.InMainThread, so both callbacks run on the thread the caller
    /// asked for.
    /// </summary>
    public ReplyHandler BeginLogin2(AsyncScope<XElement> h, string username, string pwdverify) {
      un = username; pw = pwdverify;
      var scope = new AsyncScope<XElement>(x => {
        _OnLogin(x, null);
        IAsyncScopeHelper.Call(h, x);
      }) {
        // A failed call gives _OnLogin no element, so token stays null and the exception is passed
        // on, the same as the blocking path.
        OnException = x => {
          _OnLogin((XElement)null, x);
          IAsyncScopeHelper.Err(h, x);
        },
        InMainThread = h.InMainThread
      };
      return CallMethodAsync(scope, "OLogin", username, pwdverify);
    }
    /// <summary>
    /// The wrappers below return reference types with "as", which turns a null reply or a reply of
    /// another type into null. The bool and int forms use direct casts instead, which throw on null
    /// or on a mismatched type.
    /// </summary>
    public XElement GetUserInfo(int userid) { return CallMethod("GetUserInfo", userid) as XElement; }
    public ReplyHandler BeginGetUserInfo(AsyncScope<XElement> handle, int userid) { return CallMethodAsync(handle, "GetUserInfo", userid); }
    public XElement GetUsers(string userids) { return CallMethod("GetUsers", userids) as XElement; }
    public ReplyHandler BeginGetUsers(AsyncScope<XElement> handle, string userids) { return CallMethodAsync(handle, "GetUsers", userids); }
    public XElement Fetch(Guid uuid) { return CallMethod("Fetch", uuid) as XElement; }
    public ReplyHandler BeginFetch(AsyncScope<XElement> handle, Guid uuid) { return CallMethodAsync(handle, "Fetch", uuid); }
    public XElement GetFolderInfo(string folderids) { return CallMethod("GetFolderInfo", folderids) as XElement; }
    public ReplyHandler BeginGetFolderInfo(AsyncScope<XElement> handle, string folderids) { return CallMethodAsync(handle, "GetFolderInfo", folderids); }
    public XElement Checkout(Guid uuid) { return CallMethod("Checkout", uuid) as XElement; }
    public ReplyHandler BeginCheckout(AsyncScope<XElement> handle, Guid uuid) { return CallMethodAsync(handle, "Checkout", uuid); }
    /// <summary>
    /// Casts straight to bool, so a null reply throws instead of giving false.
    /// </summary>
    public bool UndoCheckout(Guid uuid) { return (bool)CallMethod("UndoCheckout", uuid); }
    public ReplyHandler BeginUndoCheckout(AsyncScope<bool> handle, Guid uuid) { return CallMethodAsync(handle, "UndoCheckout", uuid); }
    public bool RenameFolder(Guid uuid, string newname) { return (bool)CallMethod("RenameFolder", uuid, newname); }
    public bool PurgeFolder(Guid uuid, string token) { return (bool)CallMethod("PurgeFolder", uuid, token); }
    /// <summary>
    /// The four arguments go to the server by position, so changing their order changes what the
    /// remote method receives.
    /// </summary>
    public int PostNew(XElement folderdata, string label, bool seed, bool andcheckout) {
      return (int)CallMethod("PostNew", folderdata, label, seed, andcheckout);
    }
    public ReplyHandler BeginPostNew(AsyncScope<int> handle, XElement folderdata, string label, bool seed, bool andcheckout) {
      return CallMethodAsync(handle, "PostNew", folderdata, label, seed, andcheckout);
    }
    public int PostNewStayIn(XElement folderdata, string label) { return (int)CallMethod("PostNewStayIn", folderdata, label); }
    public ReplyHandler BeginPostNewStayIn(AsyncScope<int> handle, XElement folderdata, string label) { return CallMethodAsync(handle, "PostNewStayIn", folderdata, label); }
    public bool UpdateFolder(XElement folderdata) { return (bool)CallMethod("UpdateFolder", folderdata); }
    public ReplyHandler BeginUpdateFolder(AsyncScope<bool> handle, XElement folderdata) { return CallMethodAsync(handle, "UpdateFolder", folderdata); }
    public string Query(string folderquery) { return CallMethod("Query", folderquery) as string; }
    public ReplyHandler BeginQuery(AsyncScope<string> handle, string folderquery) { return CallMethodAsync(handle, "Query", folderquery); }
    public string GetHats(string accountid, string company, string token) { return CallMethod("GetHats", accountid, company, token) as string; }
    /// <summary>
    /// Unlike the blocking form, this one takes accountid as any object and sends its ToString
    /// text. A null accountid stays null through the ?. operator, and company and token default to
    /// null.
    /// </summary>
    public ReplyHandler BeginGetHats(AsyncScope<string> handle, object accountid, string company = null, string token = null) {
      return CallMethodAsync(handle, "GetHats", accountid?.ToString(), company, token);
    }
    public string GetProfile(string element, string name) { return CallMethod("GetProfile", element, name) as string; }
    public ReplyHandler BeginGetProfile(AsyncScope<string> handler, string element, string name) { return CallMethodAsync(handler, "GetProfile", element, name); }
    public bool SetProfile(XElement frag) { return (bool)CallMethod("SetProfile", frag); }
    public ReplyHandler BeginSetProfile(AsyncScope<bool> handle, XElement frag) { return CallMethodAsync(handle, "SetProfile", frag); }
    public XElement GetCoWorkers() { return CallMethod("GetCoWorkers") as XElement; }
    public ReplyHandler BeginGetCoWorkers(AsyncScope<XElement> handle) { return CallMethodAsync(handle, "GetCoWorkers"); }
    /// <summary>
    /// Twelve arguments go to MakePermanent by position, binary data included, and the reply is
    /// cast to bool.
    /// </summary>
    public bool MakePermanent(Guid key, string title, string extension, int folderid, Guid folderguid, string data, byte[] binarydata, string timestamp, Guid alternateuuid, string distrib, int formNumber, string status) {

      return (bool)CallMethod("MakePermanent", key, title, extension, folderid, folderguid, data, binarydata, timestamp, alternateuuid, distrib, formNumber, status);
    }
    public bool PostAttachment(Guid key, byte[] data, string title, string extension, long timestamp, int folderid, Guid alternateuuid, XElement distrib) {
      return (bool)CallMethod("PostAttachment", key, data, title, extension, timestamp, folderid, alternateuuid, (distrib ?? new XElement("none")));
    }
    public ReplyHandler BeginPostAttachment(AsyncScope<bool> handler, Guid key, byte[] data, string title, string extension, long timestamp, int folderid, Guid alternateuuid, XElement distrib) {

      return CallMethodAsync(handler, "PostAttachment", key, data, title, extension, timestamp, folderid, alternateuuid, (distrib ?? new XElement("none")));
    }
    public XElement GetExternalAttachments(string folderid) { return CallMethod("GetExternalAttachments", folderid) as XElement; }
    public ReplyHandler BeginGetExternalAttachments(AsyncScope<XElement> handler, string folderid) { return CallMethodAsync(handler, "GetExternalAttachments", folderid); }
    public byte[] RetrieveAttachment(Guid id) { return CallMethod("RetrieveAttachment", id) as byte[]; }
    public ReplyHandler BeginRetrieveAttachment(AsyncScope<byte[]> handler, Guid id) { return CallMethodAsync(handler, "RetrieveAttachment", id); }
    public XElement AdjustDistribution(Guid id, string email, bool drop) { return CallMethod("AdjustDistribution", id, email, drop) as XElement; }
    public ReplyHandler BeginAdjustDistribution(AsyncScope<XElement> handler, Guid id, string email, bool drop) { return CallMethodAsync(handler, "AdjustDistribution", id, email, drop); }
    public bool SetTotals(Guid id, XElement x) { return (bool)CallMethod("SetTotals", id, x); }
    public ReplyHandler BeginSetTotals(AsyncScope<bool> handler, Guid id, XElement x) { return CallMethodAsync(handler, "SetTotals", id, x); }
    public XElement GatherTotals(string ids) { return CallMethod("GatherTotals", ids) as XElement; }
    public ReplyHandler BeginGatherTotals(AsyncScope<XElement> handler, string ids) { return CallMethodAsync(handler, "GatherTotals", ids); }
    public bool SendReminder(string loginname, string application) { return (bool)CallMethod("SendReminder", loginname, application); }
    public ReplyHandler BeginSendReminder(AsyncScope<bool> handler, string loginname, string application) {
      return CallMethodAsync(handler, "SendReminder", loginname, application);
    }
    public int VerifyAccount(string loginname, string company) { return (int)CallMethod("VerifyAccount", loginname, company); }
    public ReplyHandler BeginVerifyAccount(AsyncScope<int> handler, string loginname, string company) {
      return CallMethodAsync(handler, "VerifyAccount", loginname, company);
    }
    public int CreateAccount(string loginname, string company, string token) { return (int)CallMethod("CreateAccount", loginname, company, token); }
    public ReplyHandler BeginCreateAccount(AsyncScope<int> handler, string loginname, string company, string token) {
      return CallMethodAsync(handler, "CreateAccount", loginname, company, token);
    }
    /// <summary>
    /// Sends the company, admin flag, two DateTime lower bounds and three state flags as they are
    /// given. The reply comes back as a string, or null if it isn't one.
    /// </summary>
    public string QueryFolders(string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged) {
      return CallMethod("QueryFolders", companyid, admin, createdafter, actionafter, normal, deleted, purged) as string;
    }
    public ReplyHandler BeginQueryFolders(AsyncScope<string> handler, string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged) {
      return CallMethodAsync(handler, "QueryFolders", companyid, admin, createdafter, actionafter, normal, deleted, purged);
    }
    /// <summary>
    /// Same arguments as QueryFolders, with target added in first place.
    /// </summary>
    public string QueryFoldersInTarget(string target, string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged) {
      return CallMethod("QueryFoldersInTarget", target, companyid, admin, createdafter, actionafter, normal, deleted, purged) as string;
    }
    public ReplyHandler BeginQueryFoldersInTarget(AsyncScope<string> handler, string target, string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged) {
      return CallMethodAsync(handler, "QueryFoldersInTarget", target, companyid, admin, createdafter, actionafter, normal, deleted, purged);
    }
    public string GetRoleHolders(string company, string role) { return CallMethod("GetRoleHolders", company, role) as string; }
    public ReplyHandler BeginGetRoleHolders(AsyncScope<string> handler, string company, string role) { return CallMethodAsync(handler, "GetRoleHolders", company, role); }
    public string GetAssignments(int folderid) { return CallMethod("GetAssignments", folderid) as string; }
    public ReplyHandler BeginGetAssignments(AsyncScope<string> handler, int folderid) { return CallMethodAsync(handler, "GetAssignments", folderid); }
    public bool Assign(int folderid, string role, int accountid) { return (bool)CallMethod("Assign", folderid, role, accountid); }
    public ReplyHandler BeginAssign(AsyncScope<bool> handler, int folderid, string role, int accountid) {
      return CallMethodAsync(handler, "Assign", folderid, role, accountid);
    }
    public XElement GetMyUserInfo() { return CallMethod("GetMyUserInfo") as XElement; }
    public ReplyHandler BeginGetMyUserInfo(AsyncScope<XElement> handler) { return CallMethodAsync(handler, "GetMyUserInfo"); }
    public byte[] RetrievePart(Guid id, string uri) { return CallMethod("RetrievePart", id, uri) as byte[]; }
    public ReplyHandler BeginRetrievePart(AsyncScope<byte[]> handler, Guid id, string uri) { return CallMethodAsync(handler, "RetrievePart", id, uri); }
    public bool UpdatePart(Guid key, string relativeuri, byte[] data, string mime, long newtimestamp, string status) {
      return (bool)CallMethod("UpdatePart", key, relativeuri, data, mime, newtimestamp, status);
    }
    public ReplyHandler BeginUpdatePart(AsyncScope<bool> handler, Guid key, string relativeuri, byte[] data, string mime, long newtimestamp, string status) {
      return CallMethodAsync(handler, "UpdatePart", key, relativeuri, data, mime, newtimestamp, status);
    }
    public XElement GetMessages() { return CallMethod("GetMessages") as XElement; }
    public ReplyHandler BeginGetMessages(AsyncScope<XElement> handler) { return CallMethodAsync(handler, "GetMessages"); }
    public bool SendMessage(string session, string message) { return (bool)CallMethod("SendMessage", session, message); }
    public ReplyHandler BeginSendMessage(AsyncScope<bool> handler, string session, string message) { return CallMethodAsync(handler, "SendMessage", session, message); }
    public XElement TakeOver(Guid guid) { return CallMethod("TakeOver", guid) as XElement; }
    public ReplyHandler BeginTakeOver(AsyncScope<XElement> handler, Guid guid) { return CallMethodAsync(handler, "TakeOver", guid); }
    public string ModifyCreator(Guid guid) { return CallMethod("ModifyCreator", guid) as string; }
    public ReplyHandler BeginModifyCreator(AsyncScope<string> handler, Guid guid) { return CallMethodAsync(handler, "ModifyCreator", guid); }
    public bool TempSave(XElement x) { return (bool)CallMethod("TempSave", x); }
    public ReplyHandler BeginTempSave(AsyncScope<bool> handler, XElement x) { return CallMethodAsync(handler, "TempSave", x); }
    public bool AssignIds(Guid g, string ids) { return (bool)CallMethod("AssignIds", g, ids); }
    public ReplyHandler BeginAssignIds(AsyncScope<bool> handler, Guid g, string ids) { return CallMethodAsync(handler, "AssignIds", g, ids); }
    public XElement GatherTransform(string idlist, XElement xform) { return CallMethod("GatherTransform", idlist, xform) as XElement; }
    /// <summary>
    /// When the caller supplies authen, it is sent unchanged. When it is null, the client computes
    /// one locally before calling the server.
    /// </summary>
    public string AssignAlias(string otherkey, int appid, string authen) {
      // The text hashed is a fixed prefix, then otherkey, then appid as decimal text; for otherkey
      // "abc" and appid 7 the prefix is followed by "abc7". The 20-byte SHA-1 result becomes a
      // 28-character Base64 string.
      if (authen == null)
        authen = Convert.ToBase64String(new SHA1Managed().ComputeHash(Encoding.UTF8.GetBytes("ALIAS_SALT_PLACEHOLDER" + otherkey + appid)));
      return CallMethod("AssignAlias", otherkey, appid, authen) as string;
    }
    public string LookupUUIDAlias(string otherkey) { return CallMethod("LookupUUIDAlias", otherkey) as string; }
    /// <summary>
    /// Sends a token and a target name and returns the server's string reply. WAMSToken calls it
    /// with pw and the zumo URN.
    /// </summary>
    public string _TokenDelegation(string token, string target) {
      return CallMethod("_TokenDelegation", token, target) as string;
    }
    public ReplyHandler Begin_TokenDelegation(AsyncScope<string> handler, string token, string target) {
      return CallMethodAsync(handler, "_TokenDelegation", token, target);
    }
    /// <summary>
    /// Blocking only: no Begin form is declared for this call.
    /// </summary>
    public XElement FetchSeed(Guid uuid) { return CallMethod("FetchSeed", uuid) as XElement; }
  }
}

/*
 * Declares the web-facing contract for an agent data service: login and token handling, account
 * lookup and linking, folder checkout and saving, folder queries and totals, attachment posting
 * and retrieval, distribution, e-signing, profiles, session messaging and aliasing. Each member
 * carries a MeldeTro.WebMethod attribute whose settings (Group, Authenticated, SecureTransport,
 * KeepPrivate, SecondsAllowed) vary per member, while parameter attributes such as KeepPrivate,
 * GetsBig and FavorHeader mark single arguments. Many operations come in pairs: an Authenticated
 * form, and a SecureTransport form that instead takes the login and token as arguments tagged with
 * header names. The XFolder and XSession aliases both name XElement, so every XML-returning member
 * hands back an XElement.
 */
using System;
using System.Xml.Linq;
using MeldeTro;
using XSession = System.Xml.Linq.XElement;
using XFolder = System.Xml.Linq.XElement;


namespace AgentData
{
    /// <summary>
    /// Holds only signatures and attribute metadata; each member's attribute settings are the only
    /// per-call configuration declared here.
    /// </summary>
    public interface IAgentData
    {

        /// <summary>
        /// Both arguments are marked KeepPrivate, but the method itself sets no KeepPrivate, unlike
        /// OLogin; the result is an XElement through the XFolder alias.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Enhanced login, with better return information", Group = "Identity")]
        XFolder Login2([KeepPrivate] string username, [KeepPrivate] string password);

        /// <summary>
        /// Sets KeepPrivate on the method and on both parameters, and tags them with the header
        /// names X-Login and X-Password, the same names ModifyPassword and the TLS attachment calls
        /// use for the login.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "OAuth login entry point. Usable with old-school Webbankbox logins as well", Group = "Identity", KeepPrivate = true)]
        XFolder OLogin([KeepPrivate, FavorHeader("X-Login")] string username, [KeepPrivate, FavorHeader("X-Password")] string password);

        /// <summary>
        /// Returns a string rather than an XElement and requires SecureTransport; its header names
        /// equal the parameter names and, unlike Login2 and OLogin, neither parameter is marked
        /// KeepPrivate.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Browser/Javascript-friendly login entry point. Like OLogin, but uses secure transport for privacy, and returns JSON instead of XML/Error headers", SecureTransport = true, Group = "Identity")]
        string JLogin([FavorHeader("username")] string username, [FavorHeader("password")] string password);


        /// <summary>
        /// Takes no arguments and is Authenticated, so the session being refreshed can only come
        /// from the caller's authenticated context, not from a parameter.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Get a fresh session token, extending expiration by the standard internal.", Group = "Identity", Authenticated = true, KeepPrivate = true)]
        string RefreshToken();


        /// <summary>
        /// Not marked Authenticated: authority comes from the X-Authority-Secret argument, and the
        /// target account and new password reuse the X-Login and X-Password header names.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Privileged entry point for changing a password on an existing account", Group = "Identity", SecureTransport = true)]
        string ModifyPassword([FavorHeader("X-Authority-Secret")] string authoritysecret, [FavorHeader("X-Login")] string username, [FavorHeader("X-Password")] string newpassword);

        /// <summary>
        /// The signed-in account changes its own password (the server's
        /// IAuthenticator.ChangeAuthentication); the session token stays valid.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Change the password of the current login", Group = "Identity", Authenticated = true)]
        bool ChangePassword([KeepPrivate] string newpassword);

        /// <summary>
        /// Looks up any account by numeric id without the Authenticated flag; GetMyUserInfo is the
        /// Authenticated counterpart that takes no id.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve basic facts about a login account", Group = "Identity")]
        XFolder GetUserInfo(int userid);

        /// <summary>
        /// One string in and one string out; neither authentication nor secure transport is set.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve possibilities regarding a proposed login name", Group="Identity")]
        string ProposedLogin(string username);

        [MeldeTro.WebMethod(Documentation = "Retrieve basic facts about the current login", Authenticated = true, Group = "Identity")]
        XFolder GetMyUserInfo();

        /// <summary>
        /// The id list is one GetsBig string; per the documentation a list such as "name1",42,57
        /// mixes a quoted login name with two numeric account ids.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Get basic facts about one or more login accounts. Separate with commas, and place login names in quotes, account ids as plain numbers.", Group = "Identity")]
        XFolder GetUsers([GetsBig] string userids);

        /// <summary>
        /// Requires both Authenticated and SecureTransport; the current login is the caller, and
        /// the other account is identified only by its token string.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Link accounts, or the group(s) to which they belong, to each other in one group where all logins share the same privileges, and act as aliases of each other.", Group = "Identity", SecureTransport = true, Authenticated = true)]
        string LinkAccounts(string othertoken);

        /// <summary>
        /// Sets no Group, unlike the neighbouring Identity calls; it takes no arguments and acts on
        /// the current login.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Unlink the current account from any account group/alias to which it currently belongs.", Authenticated = true, SecureTransport = true)]
        string UnlinkAccount();

        /// <summary>
        /// Takes folder ids as one GetsBig string, whereas the per-folder calls below take a single
        /// Guid.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve basic facts about one or more folders", Group = "Folder")]
        XFolder GetFolderInfo([GetsBig] string folderids);

        /// <summary>
        /// Not Authenticated, unlike Fetch, which takes the same Guid argument but also sets
        /// KeepPrivate and SecondsAllowed = 100.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Fetch a seed folder based on uuid", Group = "Folder")]
        XFolder FetchSeed([GetsBig] Guid uuid);

        /// <summary>
        /// Fetch, Checkout and TakeOver share identical flags: Authenticated, KeepPrivate and
        /// SecondsAllowed = 100.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Fetch a folder based on uuid", Group = "Folder", KeepPrivate = true, Authenticated = true, SecondsAllowed = 100)]
        XFolder Fetch([GetsBig] Guid uuid);

        /// <summary>
        /// Per the documentation strings, a folder is checked out here, or by PostNew with
        /// andcheckout, or PostNewStayIn, before RenameFolder, TempSave, UpdateFolder or
        /// UndoCheckout act on it.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Check out a folder based on uuid", Group = "Folder", KeepPrivate = true, Authenticated = true, SecondsAllowed = 100)]
        XFolder Checkout([GetsBig] Guid uuid);

        /// <summary>
        /// Shares Checkout's signature and flags, so callers tell the two apart only by method
        /// name.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Take over a folder based on uuid. Override any checkout, and return recovery data.", Group = "Folder", KeepPrivate = true, Authenticated = true, SecondsAllowed = 100)]
        XFolder TakeOver([GetsBig] Guid uuid);

        /// <summary>
        /// Returns a string rather than a bool and takes the uuid without GetsBig; the new creator
        /// is the Authenticated caller, not an argument.
        /// </summary>
        [MeldeTro.WebMethod(Authenticated = true, Documentation = "Upgrade the creator-of-record for a folder to the current login id.", Group = "Folder")]
        string ModifyCreator(Guid uuid);

        [MeldeTro.WebMethod(Documentation = "Undo a folder checkout based on uuid", Group = "Folder", Authenticated = true)]
        bool UndoCheckout([GetsBig] Guid uuid);

        /// <summary>
        /// Takes only the uuid and the new label; the caller's identity comes from the
        /// Authenticated session.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Change the label on a checked-out folder", Group = "Folder", Authenticated = true)]
        bool RenameFolder([GetsBig] Guid uuid, string newfoldername);

        /// <summary>
        /// Requires an Authenticated session and also an explicit token argument tagged with the
        /// X-Token header name.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Purge an existing folder permanently", Group = "Folder", Authenticated = true, KeepPrivate = true)]
        bool PurgeFolder([GetsBig] Guid uuid, [FavorHeader("X-Token")] string token);

        /// <summary>
        /// Returns an int; seed and andcheckout default to false, so a plain call creates a
        /// non-seed folder that is not left checked out, while PostNewStayIn covers the andcheckout
        /// case without a seed argument.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Create a new folder, set its content, label, seed status, and optionally keep checked out", Group = "Folder", Authenticated = true, SecondsAllowed = 100)]
        int PostNew([KeepPrivate, GetsBig] XFolder folderdata, [KeepPrivate] string label, bool seed = false, bool andcheckout = false);

        [MeldeTro.WebMethod(Documentation = "Create a new folder and keep it checked out", Group = "Folder", Authenticated = true, SecondsAllowed = 100)]
        int PostNewStayIn([KeepPrivate, GetsBig] XFolder folderdata, [KeepPrivate] string label);

        /// <summary>
        /// Takes only the folder XML, with no uuid argument, as does UpdateFolder; per their
        /// documentation TempSave leaves the folder checked out while UpdateFolder checks it in.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Temporarily save folder data for recovery to an existing, checked-out folder and keep checked it checked out", Group = "Folder", Authenticated = true, SecondsAllowed = 100)]
        bool TempSave([KeepPrivate, GetsBig] XFolder folderdata);

        [MeldeTro.WebMethod(Documentation = "Check in an existing folder and update its contents", Group = "Folder", Authenticated = true, SecondsAllowed = 100)]
        bool UpdateFolder([KeepPrivate, GetsBig] XFolder folderdata);

        /// <summary>
        /// Group is "FOLDERS", a different string from the "Folder" group used by the per-folder
        /// calls above.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Query folder matches", Group = "FOLDERS", Authenticated = true)]
        string Query(string folderquery);

        /// <summary>
        /// The bools normal, deleted and purged are separate switches next to the admin flag, and
        /// the two DateTime arguments give creation and action cutoffs; QueryFoldersInTarget
        /// repeats this list after a leading target string.
        /// </summary>
        [MeldeTro.WebMethod(Authenticated = true, Documentation = "Query folder matches, advanced", Group = "FOLDERS")]
        string QueryFolders(string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged);

        /// <summary>
        /// The attribute is named without its namespace; it resolves through the MeldeTro
        /// using directive.
        /// </summary>
        [WebMethod(Authenticated = true, Documentation = "Query folder matches, advanced, with target", Group = "FOLDERS")]
        string QueryFoldersInTarget(string target, string companyid, bool admin, DateTime createdafter, DateTime actionafter, bool normal, bool deleted, bool purged);

        /// <summary>
        /// Returns an XElement and is Authenticated, scoped to the current login;
        /// JQueryDistribution is the string-returning form that names a notify id instead and sets
        /// no Authenticated flag.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Query attachments distributed to current login after a given date, with optional extension filter", Group = "Attachments", Authenticated = true)]
        XFolder QueryDistribution(DateTime createdafter, string extension);

        /// <summary>
        /// extension defaults to null, so callers may omit it.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Query attachments distributed to a given notify id, with cutoff creation date, and optional extension filter", Group = "Attachments")]
        string JQueryDistribution(string notify, DateTime createdafter, string extension = null);


        /// <summary>
        /// All three arguments default to null; the token is tagged with the X-Token header name.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Get the company/roles assigned to a given login account. Optional filter by company, token to check for identity.", Group = "Identity")]
        string GetHats(string accountid=null, string company=null, [FavorHeader("X-Token")] string token = null);

        /// <summary>
        /// KeepPrivate is set on the method and on both arguments; SetProfile is the writer, taking
        /// an XElement fragment instead of element and name strings.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Lookup a profile value for current account", KeepPrivate = true, Group = "Profile", Authenticated = true)]
        string GetProfile([KeepPrivate] string element, [KeepPrivate] string name);

        [MeldeTro.WebMethod(Documentation = "Save a profile setting for current account", Group = "Profile", Authenticated = true)]
        bool SetProfile([GetsBig, KeepPrivate] XFolder frag);

        /// <summary>
        /// Sets no Group and takes no arguments, so the company can only come from the
        /// Authenticated caller.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Get a list of all employee accounts in the same company", Authenticated = true)]
        XFolder GetCoWorkers();

        /// <summary>
        /// Only key is required; every other argument has a default, with default(Guid) being
        /// Guid.Empty, folderid and formNumber 0, and both GetsBig data arguments null.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Make a temporary attachment permanent", Group = "Attachments", Authenticated = true, SecureTransport = true)]
        bool MakePermanent(Guid key, string title = null, string extension = null, int folderid = 0, Guid folderguid = default(Guid), [GetsBig] string data = null, [GetsBig] byte[] binarydata=null, string timestamp = null, Guid alternateuuid = default(Guid), string distrib = null, int formNumber=0, string status=null );

        /// <summary>
        /// Unlike MakePermanent and PostAttachment2, every argument is required; timestamp is a
        /// long here but a string there, and distrib is an XElement rather than a string.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Post a new attachment", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        bool PostAttachment(Guid key, [GetsBig] byte[] data, string title, string extension, long timestamp, int folderid, Guid alternateuuid, XFolder distrib);

        /// <summary>
        /// extension uses OptionalAttribute instead of a C# default value, because a default-valued
        /// parameter cannot precede the required user and token; those reuse the X-Login and
        /// X-Token header names, under SecureTransport rather than Authenticated.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Post a new attachment, generalized method", Group = "Attachments", SecureTransport = true)]
        string PostAttachment2(string title, [System.Runtime.InteropServices.Optional] string extension, [FavorHeader("X-Login")] string user, [FavorHeader("X-Token")] string token, int folderid = 0,
            Guid folderguid = default(Guid), Guid key = default(Guid), [GetsBig] string data = null, [GetsBig] byte[] binarydata=null, string timestamp = null, 
            Guid alternateuuid = default(Guid), string distrib = null, int formNumber=0, string status=null);

        /// <summary>
        /// Four parameters use OptionalAttribute so they can sit before the required status;
        /// creationtoken, the only one with a default value, is tagged X-CreationToken, and no
        /// Authenticated flag or login argument is declared.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Post new or update a temporary attachment/state", Group = "Attachments", SecureTransport = true)]
        bool PostTempAttachment([GetsBig] Guid key, [System.Runtime.InteropServices.Optional, GetsBig] byte[] data, string title, string extension, [System.Runtime.InteropServices.Optional] long timestamp, [System.Runtime.InteropServices.Optional] Guid alternateuuid, [System.Runtime.InteropServices.Optional] int formnum, string status, [FavorHeader("X-CreationToken")] string creationtoken = null);

        /// <summary>
        /// The folder id is a string here, while MakePermanent and PostAttachment take an int
        /// folderid.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve external attachments", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        XFolder GetExternalAttachments(string folderid);

        /// <summary>
        /// includePageInfo defaults to false; no authentication flag is set.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve information about a given attachment. Returns JSON", Group = "Attachments")]
        string GetAttachmentInfo(Guid id, bool includePageInfo = false);

        /// <summary>
        /// Returns raw bytes under an Authenticated session; RetrieveAttachmentTLS is the
        /// SecureTransport twin that takes X-Login and X-Token arguments plus an options string and
        /// returns a WebAttachment.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve an attachment by its assigned uuid", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        byte[] RetrieveAttachment([GetsBig] Guid id);

        [MeldeTro.WebMethod(Documentation = "Retrieve an attachment by its assigned uuid, using Secure Transport",  Group = "Attachments", SecureTransport = true)]
        WebAttachment RetrieveAttachmentTLS([GetsBig] Guid id, [FavorHeader("X-Login")] string user, [FavorHeader("X-Token")] string token, string options);



        /// <summary>
        /// Takes only the id: no login or token argument and no Authenticated flag, only
        /// SecureTransport.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve a temporary attachment/state by its assigned uuid, using Secure Transport", Group = "Attachments", SecureTransport = true)]
        WebAttachment RetrieveTempAttachment([GetsBig] Guid id);

        /// <summary>
        /// The host Guid sits beside the attachment id; RetrieveFileNameFromHost takes the same
        /// pair and returns a string.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve an attachment by host and assigned uuid.", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        byte[] RetrieveAttachmentFromHost(Guid host, [GetsBig] Guid id);

        /// <summary>
        /// ext defaults to "auto" and flags to null, so a minimal call passes host, id, user, token
        /// and filename.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve an attachment by host and assigned uuid, via Secure Transport. Return a download with the given filename/ext reference.", SecureTransport = true, Group = "Attachments")]
        WebAttachment RetrieveAttachmentFromHostTLS(Guid host, [GetsBig] Guid id, [FavorHeader("X-Login")] string user, [FavorHeader("X-Token")] string token, string filename, string ext="auto", string flags=null);

        [MeldeTro.WebMethod(Documentation = "Retrieve an attachment file name by host and assigned uuid.", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        string RetrieveFileNameFromHost(Guid host, [GetsBig] Guid id);

        /// <summary>
        /// Addresses a part by a relative uri string; RetrievePartTLS differs by taking X-Login and
        /// X-Token arguments in place of the Authenticated flag.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Retrieve a part from a package-oriented attachment by its relative URI", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        byte[] RetrievePart([GetsBig] Guid id, string uri);

        [MeldeTro.WebMethod(Documentation = "Retrieve a part from a package-oriented attachment by its relative URI, using secure transport", SecureTransport = true, Group = "Attachments")]
        byte[] RetrievePartTLS([GetsBig] Guid id, [FavorHeader("X-Login")] string user, [FavorHeader("X-Token")] string token, string uri);


        /// <summary>
        /// drop is a single bool, whereas ModifyDistribution takes a host Guid and a flags string;
        /// both return an XElement.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Change distribution info for an external attachment", Group = "Distribution", Authenticated = true)]
        XFolder AdjustDistribution([GetsBig] Guid id, string email, bool drop);

        [MeldeTro.WebMethod(Documentation = "Change distribution info for the internal/external attachment. Provide host uuid for internal attachments. Flags are o(mit), p(ost), and v(iew)", Group = "Distribution", Authenticated = true)]
        XFolder ModifyDistribution([GetsBig] Guid id, Guid host, string email, string flags);

        /// <summary>
        /// Passes the timestamp as a long together with a mime string and status; UpdatePartTLS
        /// repeats these after its user and token arguments.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Update indicated part of an external package attachment", Group = "Attachments", KeepPrivate = true, Authenticated = true)]
        bool UpdatePart(Guid key, string relativeuri, [GetsBig] byte[] data, string mime, long newtimestamp, string status);

        [MeldeTro.WebMethod(Documentation = "Update the indicated part of an external package attachment, using secure transport", SecureTransport = true, Group = "Attachments")]
        bool UpdatePartTLS(Guid key, [FavorHeader("X-Login")]string user, [FavorHeader("X-Token")]string token, string relativeuri, [GetsBig]byte[] data, string mime, long newtimestamp, string status);


        /// <summary>
        /// ESign and EraseSign share one signature: the page is an int, the control a string ord,
        /// and identity travels as X-Login and X-Token arguments under SecureTransport.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "E-Sign the indicated document, at indicated page and control.", Group = "Attachments",SecureTransport=true)]
        string ESign([GetsBig] Guid id, int page, string ord, [FavorHeader("X-Login")]string user, [FavorHeader("X-Token")]string token);

        [MeldeTro.WebMethod(Documentation = "Erase any signature in the indicated document, at indicated page and control.", Group = "Attachments", SecureTransport = true)]
        string EraseSign([GetsBig] Guid id, int page, string ord, [FavorHeader("X-Login")]string user, [FavorHeader("X-Token")]string token);

        /// <summary>
        /// Takes a folder Guid and an XElement of totals; GatherTotals reads totals back across
        /// folders given as one GetsBig id string.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Submit totals for a given folder", Group = "Folder", Authenticated = true)]
        bool SetTotals(Guid id, [GetsBig, KeepPrivate] XFolder totals);

        [MeldeTro.WebMethod(Documentation = "Gather a set of totals from a folder subset", KeepPrivate = true, Group = "FOLDERS", Authenticated = true)]
        XFolder GatherTotals([GetsBig] string idlist);

        /// <summary>
        /// Adds an XElement transform argument to the same GetsBig id list that GatherTotals takes.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Gather a set of transform results from a folder subset", KeepPrivate = true, Group = "FOLDERS", Authenticated = true)]
        XFolder GatherTransform([GetsBig] string idlist, [GetsBig]XFolder xform);

        /// <summary>
        /// Takes a login name and an application string; no authentication flag is set.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Request that an account password reminder be sent by email to the indicated user", Group = "Identity")]
        bool SendReminder(string loginname, string application);

        [MeldeTro.WebMethod(Documentation = "Verify whether an account exists (positive return), can be created (return 0), or throws ServiceException explaining why neither is the case.", Group = "Identity")]
        int VerifyAccount(string loginname, string company);

        /// <summary>
        /// The JWT arrives as a token argument tagged X-JWTAuthorization; no Authenticated or
        /// SecureTransport flag is set.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Create a new login account. Loginname must be a valid email address which is then able to receive the newly generated password. Company is the initial sponsor of the account. Return the account id, a positive number.", Group = "Identity")]
        int CreateAccount(string loginname, string company, [FavorHeader("X-JWTAuthorization")] string token);

        /// <summary>
        /// Takes two JWT strings: token, which per the documentation carries the new user fields,
        /// and authorization, tagged with the X-JWTAuthorization header name.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Create a new login account.  Pass a JWT token that is not expired and whose signature authorizes this request.  The JWT payload should contain fields initializing the new user record. At a minimum, the username must be specified and it must not coincide with any existing loginname, emailaddress, or cell #. If the username is not an email address, a valid email field must also be provided.", Group = "Identity", SecureTransport = true)]
        int SignUp(string token, [FavorHeader("X-JWTAuthorization")] string authorization);

        [MeldeTro.WebMethod(Documentation = "Get info about an OAuth JWT token, including validity and expiration status", Group = "Identity")]
        string TokenInfo([FavorHeader("X-JWTAuthorization")] string token);

        /// <summary>
        /// Shares its documentation with _TokenDelegation but requires SecureTransport instead of
        /// Authenticated and marks nothing KeepPrivate.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Issue a valid JWT  for the indicated authority, based on the provided valid, unexpired JWT", Group = "Identity", SecureTransport = true)]
        string TokenDelegation([FavorHeader("X-JWTAuthorization")] string token, [GetsBig] string target);

        /// <summary>
        /// Authenticated and KeepPrivate at method level, with both arguments also marked
        /// KeepPrivate.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Issue a valid JWT  for the indicated authority, based on the provided valid, unexpired JWT", Group = "Identity", KeepPrivate = true, Authenticated = true)]
        string _TokenDelegation([KeepPrivate, FavorHeader("X-JWTAuthorization")] string token, [KeepPrivate, GetsBig] string target);

        /// <summary>
        /// Sets no Group and no authentication flag; company and role are plain strings.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Get the identities of accounts that have been assigned the indicated role in company")]
        string GetRoleHolders(string company, string role);

        /// <summary>
        /// The account ids travel as one GetsBig string, and folderid is a Guid here.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Change assignment of account identities to a folder", Group = "FOLDERS", Authenticated = true)]
        bool AssignIds(Guid folderid, [GetsBig]  string accountids);

        /// <summary>
        /// The recipient is a session id string; GetMessages is the receiving side and returns an
        /// XSession, which is an XElement.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Send a message to a given session id. They have 2 minutes to pick it up, or it is subject to being discarded.", KeepPrivate = true, Group = "Messaging", Authenticated = true)]
        bool SendMessage(string tosession, [GetsBig] string message);


        /// <summary>
        /// Takes no arguments and sets no Group or authentication flag.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Test out pubnub")]
        string TestPubNub();

        [MeldeTro.WebMethod(Documentation = "Check for messages to my session id. Also clears any overdue messages not intended for this recipient.", KeepPrivate = true, Group = "Messaging", Authenticated = true)]
        XSession GetMessages();

        /// <summary>
        /// The authen argument is tagged X-JWTAuthorization; LookupAlias and LookupUUIDAlias read
        /// an alias back as an int and as a string respectively.
        /// </summary>
        [MeldeTro.WebMethod(Documentation = "Assign an alias key to an application appid", Group = "Aliasing")]
        string AssignAlias(string otherkey, int appid, [FavorHeader("X-JWTAuthorization")] string authen);

        [MeldeTro.WebMethod(Documentation = "Lookup an application id by an alias", Group = "Aliasing")]
        int LookupAlias(string otherkey);

        [MeldeTro.WebMethod(Documentation = "Lookup an application uuid by an alias", Group = "Aliasing")]
        string LookupUUIDAlias(string otherkey);
    }
}

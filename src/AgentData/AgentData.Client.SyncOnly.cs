/*
 * Client-side stubs for the IAgentData contract. Each one passes the method's name and its own
 * arguments, in declaration order, to CallMethod and converts the untyped reply. Reference-typed
 * results use "as", so a reply of another type comes back as null. bool and int results are
 * unboxed with a direct cast. Attachment-typed replies go through the Attachment helper, which
 * wraps the reply's bytes in a WebAttachment.
 */
using System;
using System.Xml.Linq;

using MeldeTro;

namespace AgentData {
  /// <summary>
  /// The rest of the IAgentData contract on the client: each member sends its method by name.
  /// </summary>
  public partial class AgentDataClient {
    /// <summary>
    /// The reply must already be an XElement; a string or any other type yields null rather than an
    /// exception.
    /// </summary>
    public XElement OLogin(string username, string password) { return CallMethod("OLogin", username, password) as XElement; }
    public string JLogin(string username, string password) { return CallMethod("JLogin", username, password) as string; }
    public string RefreshToken() { return CallMethod("RefreshToken") as string; }
    public string ModifyPassword(string authoritysecret, string username, string newpassword) { return CallMethod("ModifyPassword", authoritysecret, username, newpassword) as string; }
    /// <summary>
    /// Unboxing cast: a null reply throws NullReferenceException and a reply that is not a boxed
    /// bool throws InvalidCastException, unlike the "as" stubs that return null.
    /// </summary>
    public bool ChangePassword(string newpassword) { return (bool)CallMethod("ChangePassword", newpassword); }
    public string ProposedLogin(string username) { return CallMethod("ProposedLogin", username) as string; }
    public string LinkAccounts(string othertoken) { return CallMethod("LinkAccounts", othertoken) as string; }
    public string UnlinkAccount() { return CallMethod("UnlinkAccount") as string; }
    public XElement QueryDistribution(DateTime createdafter, string extension) { return CallMethod("QueryDistribution", createdafter, extension) as XElement; }
    /// <summary>
    /// The null default is still passed to CallMethod, so the slot is always filled.
    /// </summary>
    public string JQueryDistribution(string notify, DateTime createdafter, string extension = null) { return CallMethod("JQueryDistribution", notify, createdafter, extension) as string; }
    /// <summary>
    /// Defaults match the contract's and are always sent explicitly. For example, omitting
    /// everything after token still sends folderid 0, Guid.Empty for folderguid and key, and null
    /// for data, binarydata and the rest.
    /// </summary>
    public string PostAttachment2(string title, string extension, string user, string token, int folderid = 0, Guid folderguid = default(Guid), Guid key = default(Guid), string data = null, byte[] binarydata = null, string timestamp = null, Guid alternateuuid = default(Guid), string distrib = null, int formNumber = 0, string status = null) {
      return CallMethod("PostAttachment2", title, extension, user, token, folderid, folderguid, key, data, binarydata, timestamp, alternateuuid, distrib, formNumber, status) as string;
    }
    /// <summary>
    /// creationtoken is last so it lines up with the contract's header-bound parameter.
    /// </summary>
    public bool PostTempAttachment(Guid key, byte[] data, string title, string extension, long timestamp, Guid alternateuuid, int formnum, string status, string creationtoken = null) {
      // Same unboxing rule as ChangePassword: any reply other than a boxed bool throws.
      return (bool)CallMethod("PostTempAttachment", key, data, title, extension, timestamp, alternateuuid, formnum, status, creationtoken);
    }
    public string GetAttachmentInfo(Guid id, bool includePageInfo = false) { return CallMethod("GetAttachmentInfo", id, includePageInfo) as string; }
    /// <summary>
    /// Attachment maps a null reply to a null WebAttachment. A non-null reply that is not a byte
    /// array gives a WebAttachment whose bray is null.
    /// </summary>
    public WebAttachment RetrieveAttachmentTLS(Guid id, string user, string token, string options) { return Attachment(CallMethod("RetrieveAttachmentTLS", id, user, token, options)); }
    public WebAttachment RetrieveTempAttachment(Guid id) { return Attachment(CallMethod("RetrieveTempAttachment", id)); }
    public byte[] RetrieveAttachmentFromHost(Guid host, Guid id) { return CallMethod("RetrieveAttachmentFromHost", host, id) as byte[]; }
    /// <summary>
    /// ext defaults to "auto" here as in the contract, and flags to null.
    /// </summary>
    public WebAttachment RetrieveAttachmentFromHostTLS(Guid host, Guid id, string user, string token, string filename, string ext = "auto", string flags = null) {
      return Attachment(CallMethod("RetrieveAttachmentFromHostTLS", host, id, user, token, filename, ext, flags));
    }
    public string RetrieveFileNameFromHost(Guid host, Guid id) { return CallMethod("RetrieveFileNameFromHost", host, id) as string; }
    /// <summary>
    /// Unlike the TLS attachment calls, this returns the raw byte array rather than a
    /// WebAttachment.
    /// </summary>
    public byte[] RetrievePartTLS(Guid id, string user, string token, string uri) { return CallMethod("RetrievePartTLS", id, user, token, uri) as byte[]; }
    public XElement ModifyDistribution(Guid id, Guid host, string email, string flags) { return CallMethod("ModifyDistribution", id, host, email, flags) as XElement; }
    public bool UpdatePartTLS(Guid key, string user, string token, string relativeuri, byte[] data, string mime, long newtimestamp, string status) {
      return (bool)CallMethod("UpdatePartTLS", key, user, token, relativeuri, data, mime, newtimestamp, status);
    }
    public string ESign(Guid id, int page, string ord, string user, string token) { return CallMethod("ESign", id, page, ord, user, token) as string; }
    public string EraseSign(Guid id, int page, string ord, string user, string token) { return CallMethod("EraseSign", id, page, ord, user, token) as string; }
    /// <summary>
    /// Unboxing to int throws on a null or non-int reply, so no 0 fallback exists on the client
    /// side.
    /// </summary>
    public int SignUp(string token, string authorization) { return (int)CallMethod("SignUp", token, authorization); }
    public string TokenInfo(string token) { return CallMethod("TokenInfo", token) as string; }
    public string TokenDelegation(string token, string target) { return CallMethod("TokenDelegation", token, target) as string; }
    public string TestPubNub() { return CallMethod("TestPubNub") as string; }
    /// <summary>
    /// Same int unboxing as SignUp: a missing alias cannot surface as null here.
    /// </summary>
    public int LookupAlias(string otherkey) { return (int)CallMethod("LookupAlias", otherkey); }

    /// <summary>An attachment reply arrives as its raw bytes.</summary>
    static WebAttachment Attachment(object reply) { return reply == null ? null : new WebAttachment { bray = reply as byte[] }; }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using mshtml;
using System.Security.Cryptography;

using System.Xml.Linq;

using CT;
using BriveRex;
using CommonExtensions;


using BankBoxPortal;
using System.Runtime.InteropServices;

namespace Exchangers
{
    [DoScript.CreateManaged("LoanProspectorXChange")]
    public partial class LoanProspectorXChange : PropertyNotifier
    {
        public class FeedBackMessage
        {
            public string LOSAppNum { get; set; }
            public string LpKey { get; set; }
            public string TransactionId { get; set; }
            public string LpLoanIdentifier { get; set; }
            public string LOSRegNum { get; set; }
            public XElement Reply { get; set; }

            public string Quality()
            {
                // Checks run in a fixed order and only the first problem is returned. Null means
                // the message is complete enough to apply. The loan identifier and registration
                // number are optional.
                if (Reply == null)
                    return "Feedback certificate is missing";
                if (string.IsNullOrWhiteSpace(LOSAppNum))
                    return "LOSAppNum is blank or missing";
                if (string.IsNullOrWhiteSpace(LpKey))
                    return "LPKey is blank or missing";
                if (string.IsNullOrWhiteSpace(TransactionId))
                    return "TransactionId is blank or missing";
                return null;
            }

            public void Consume(XElement reply)
            {
                this.Reply = reply;
                if (reply == null)
                {
                    // A null reply clears every derived value, so Quality reports the missing
                    // certificate instead of reusing stale keys. LOSAppNum is kept.
                    LpKey = TransactionId = LpLoanIdentifier = LOSRegNum = null;
                    return;
                }
                // Each value is the first matching attribute anywhere in the reply, in document
                // order. A missing attribute yields null, which Quality then reports.
                LpKey = reply.Descendants().Attributes("LoanProspectorKeyIdentifier").Select(k => k.Value).FirstOrDefault();
                TransactionId = reply.Descendants().Attributes("FRELoanProspectorTransactionIdentifier").Select(k => k.Value).FirstOrDefault();
                // Replies may carry the transaction under either attribute name. The longer name
                // is preferred, and the shorter one is used only when the first is missing or
                // empty.
                if (string.IsNullOrEmpty(TransactionId))
                    TransactionId = reply.Descendants().Attributes("LoanProspectorTransactionIdentifier").Select(k => k.Value).FirstOrDefault();
                LpLoanIdentifier = reply.Descendants().Attributes("LoanProspectorLoanIdentifier").Select(k => k.Value).FirstOrDefault();
                LOSRegNum = reply.Descendants().Attributes("LenderRegistrationIdentifier").Select(k => k.Value).FirstOrDefault();
            }
        }

        /// <summary>
        /// An enumeration defining the possible versions of Loan Prospector that this exchanger
        /// can communicate with. '42' represents LPXchange v4.2, '42Test' is the corresponding test
        /// environment.
        /// </summary>
        public enum Version { v31, v42, v42Test, v43, v43Test }
        /// <summary>
        /// An enumeration defining the top level entry points to loan prospector.
        /// </summary>
        public enum entrypoint { home, send, view }
        /// <summary>
        /// Selector to tell LoanProspectorXChange which version of LoanProspector/LPXChange to talk to.
        /// 3.1, 4.2, 4.2Test (v4.2 test), 4.3 and 4.3Test are supported.
        /// </summary>
        public Version UseVersion { get; set; }
        /// <summary>
        /// Read-only property permits testing whether the current version selector value is intended for
        /// a test environment.
        /// </summary>
        public bool InTestMode
        {
            get
            {
                return UseVersion == Version.v42Test || UseVersion == Version.v43Test;
            }
            set
            {
                // The setter always throws. The test flag is derived only from UseVersion.
                throw new Exception("It is not recommended that you control the version by changing InTestMode. Please assign a value to 'UseVersion' instead.");
            }
        }
        private string _DataVersion;
        /// <summary>
        /// Identify the data version of the fields passed through LPXChange (the 'method' value). Legal values are
        /// 2WDX3.1 - LP 3.1, 
        /// WD4.2.01 - LPXChange 4.2,
        /// WD4.3.00 - LPXChange 4.3
        /// </summary>
        public string DataVersion
        {
            get
            {
                // An explicitly assigned value overrides the version-derived one. Changing
                // UseVersion afterwards will not change DataVersion until it is cleared.
                if (!string.IsNullOrEmpty(_DataVersion))
                    return _DataVersion;
                switch (UseVersion)
                {
                    case Version.v31:
                        return "2WDX3.1";
                    case Version.v42:
                    case Version.v42Test:
                        return "WD4.2.01";
                    case Version.v43:
                    case Version.v43Test:
                        return "WD4.3.00";
                    default:
                        // An unknown version yields a placeholder rather than an exception, unlike
                        // BaseUrl and DTD, which throw.
                        return "???????";
                }
            }
            set
            {
                _DataVersion = value;
                _Raise("DataVersion");
            }
        }

        /// <summary>
        /// Indicates the format of the data to be uploaded through LPXchange. In the world of LP 3.1 actually represents
        /// the value for the field 'sendformat'; Currently 'x' is the only legal value, specifying Freddie's XML
        /// schema data structure
        /// </summary>
        public string FileFormat { get { return "x"; } }

        private string _ExtraUrl = null;
        /// <summary>
        /// This string value may be appended to the query string URL, to
        /// communicate additional instructions.
        /// </summary>
        public string ExtraUrl
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_ExtraUrl))
                    return _ExtraUrl;
                switch (UseVersion)
                {
                    case Version.v31:
                        string keyval = String.Empty;
                        if (EntryPoint != entrypoint.home)
                        {
                            keyval = lpiKey;
                        }
                        // Under v3.1 the LP Key is passed only for non-home entry points. The home
                        // page gets an empty lptoolsid.
                        return "&lpfversion=1.0.0&vendor=YOUR_VENDOR_ID&lptoolsid=" + keyval;
                    default:
                        return string.Empty;

                }
            }
            set
            {
                _ExtraUrl = value;
                _Raise("ExtraUrl");
            }
        }

        private string _tranParamName = null;
        /// <summary>
        /// The name of the query string parameter that identifies a transaction id. In LP 3.x, the value is "reqlptrans" and in 4.x it is "lptid"
        /// </summary>
        public string tranParamName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_tranParamName))
                    return _tranParamName;
                switch (UseVersion)
                {
                    case Version.v31:
                        return "reqlptrans";
                    default:
                        return "lptid";
                }
            }
            set
            {
                _tranParamName = value;
                _Raise("tranParamName");
            }
        }
                

        public LoanProspectorXChange()
        {
            EntryPoint = entrypoint.home;
            // EntryPoint and UseVersion must be set before the DTD assignment and any Uri read,
            // because the derived getters depend on them.
            UseVersion = Version.v42;
            // DTD is left unset here, so it follows UseVersion until it is explicitly assigned.
            DTD = null;
       }

        string _BaseUrl = null;
        public string BaseUrl
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_BaseUrl))
                    return _BaseUrl;
                switch (UseVersion)
                {
                    case Version.v31:
                        return "https://www.loanprospector.com/lp-credit/IndexServlet";
                    case Version.v42:
                        return "https://www.loanprospector.com/lp-credit/IndexServlet";
                    case Version.v42Test:
                        return "https://www.loanprospector.com/cte-lp-credit-test/IndexServlet";
                    case Version.v43Test:
                        return "https://las.fmrei.com/lpa-gui-cte/IndexServlet";
                    case Version.v43:
                        return "https://las.freddiemac.com/lsp_prod/las-sec/api/lpa/w2w";
                    default:
                        throw new Exception("BaseUrl unknown for version " + UseVersion);
                }
            }
            set
            {
                _BaseUrl = value;
                _Raise("BaseUrl");
                _Raise("Uri");
            }
        }
        public string callbackurl()
        {

            var session = MeldeTro.CTWebClient.GetUniformSessionId();
            return "https://postback.example/postback.aspx?session=" + session;
        }

        public Uri Uri
        {
            get
            {
                string urlText = BaseUrl;
                // Parameter order is fixed: epoint, method, version, transaction parameter, lplid,
                // file format, then ExtraUrl. ExtraUrl is appended raw and must begin with "&". On
                // the home entry point the transaction value is always blank. lpiLoanIdentifier is
                // not escaped, and a null value gives an empty lplid. Example: for v42 on send the
                // address ends
                // "?epoint=s&method=w&version=WD4.2.01&lptid=&lplid=&lpifileformat=x".
                urlText += "?epoint=" + EntryPointCode + "&method=w&version=" + DataVersion + "&" + tranParamName + "=" +
                    (EntryPoint == entrypoint.home ? "" : lpiTran) +
                    "&lplid=" + lpiLoanIdentifier +
                    "&lpifileformat=" + FileFormat + ExtraUrl;
                return new Uri(urlText, UriKind.Absolute);
            }
        }
        public entrypoint EntryPoint
        { get; set; }
        /// <summary>
        /// Only the first letter of the enum name is sent: home gives "h", send gives "s", view
        /// gives "v". New entry points must not share a first letter.
        /// </summary>
        public string EntryPointCode { get { return EntryPoint.ToString().Substring(0, 1); } }

        private string _DTD = null;
        /// <summary>
        /// The DTD we'll be using when we build upload messages
        /// </summary>
        public string DTD
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_DTD))
                    return _DTD;
                switch (UseVersion)
                {
                    case Version.v31:
                        return "LOANPROSPECTOR_REQUEST.3.0.DTD";
                    case Version.v42:
                    case Version.v42Test:
                        return "LOANPROSPECTOR_REQUEST.4.0.DTD";
                    case Version.v43:
                    case Version.v43Test:
                        return "LOANPROSPECTOR_REQUEST.4.1.DTD";
                    default:
                        throw new Exception("Unknown DTD for version " + UseVersion);
                }
            }
            set
            {
                _DTD = value;
                _Raise("DTD");
            }
        }

        public string lpiTran { get; private set; }

        public string lpiLoanIdentifier { get; set; }

        public string lpiKey { get; private set; }

        public string LOSRegNum { get; private set; }

        private void LogError(Exception ex)
        {
            if (ex != null)
                LastError = ex;
        }

        /// <summary>
        /// Called by external client to instruct the browser to be GO to Loan Prospector's opening web page.
        /// </summary>
        public void GoHome()
        {
            EntryPoint = entrypoint.home;
            Reset();
            // The home entry clears the key, the transaction and the loan identifier, so the next
            // send starts with no link to a previous loan.
            lpiLoanIdentifier = lpiKey = lpiTran = null;
            LaunchBrowser(Uri.AbsoluteUri);
        }

        /// <summary>
        /// Called by external client (Calculator) to instruct the browser to be GO to Loan Prospector's transaction view page.
        /// </summary>
        public void GoTransaction(string transactionid)
        {
            EntryPoint = entrypoint.view;
            // Reset clears the previous reply and error but keeps lpiKey and lpiLoanIdentifier,
            // which the view URL may still need.
            Reset();
            lpiTran = transactionid;
            // A view needs either the given transaction id or a loan identifier kept from earlier
            // feedback.
            if (string.IsNullOrEmpty(lpiTran) && string.IsNullOrEmpty(lpiLoanIdentifier))
            {
                GenError("An LP Transaction Id or Loan Identifier is required to execute a 'view transaction' entry point");
                return;
            }

            if (UseVersion == Version.v31 && string.IsNullOrEmpty(lpiKey))
            {
                GenError("An LP Key is required to execute a 'view transaction' entry point in Loan Prospector v3.1");
                return;
            }
            LaunchBrowser(Uri.AbsoluteUri);

        }

        /// <summary>
        /// The most recent error recorded by this exchanger.
        /// </summary>
        public Exception LastError { get; private set; }

        /// <summary>
        /// Returns the tracking number that Loan Prospector passes to us, so external clients can associate this deal
        /// with their loan folder.
        /// </summary>
        public string LoanAppNum { get; private set; }

        /// <summary>
        /// After a send operation, returns an XML reply from the browser window, per the LPXChange API spec.
        /// </summary>
        public XElement XmlReply { get; private set; }

        /// <summary>
        /// After a send operation, returns the raw text of textarea object that the Loan Prospector web page
        /// generates to pass the reply data. Will typically be close to the XML we return in XmlReply
        /// </summary>
        public string GenReply { get; private set; }

        private void Reset()
        {
            LastError = null;
            LoanAppNum = null;
            XmlReply = null;
            GenReply = null;
            LOSRegNum = null;
        }

        internal void GenError(string s)
        {
            LastError = new Exception(s);
            ErrorManagement.DoMessageNotification("LoanProspectorXChange: " + s);
        }

        static void StaticError(string s)
        {
            ErrorManagement.DoMessageNotification("LoanProspector Feedback: " + s);
            ErrorManagement.WriteToLog("LoanProspector Feedback: " + s+"\r\n");
        }

        /// <summary>
        /// If the receiver is prepared to interpret form accesses correctly, the setting of 'true' may be assigned to
        /// this property, and issues found in the processing of form data will provoke logging output containing an
        /// HTML code fragment defining the form and is delements
        /// </summary>
        public string LogFormErrors { get; set; }
        void FormError(IHTMLFormElement form)
        {
            if (Policy.Cast.GetBoolean(LogFormErrors))
            {
                ErrorManagement.WriteToLog("Document Form:" + form.ToString() + "\r\n");
            }
        }

        /// <summary>
        /// Assigns the Document Type Definition and wraps the upload data in an XML proper certificate.
        /// The parameter may be a string (which will be interpreted as XML) or the canonic XElement object.
        /// </summary>
        public string PrepareUpload(object o)
        {
            if (o == null)
                return null;
            // String input is parsed first. A parse failure is reported through ExchangeFailure
            // and the method returns null instead of throwing.
            if (o is string)
            {
                try { o = XElement.Parse(o.ToString()); }
                catch (Exception ex)
                {
                    showerror(new Exception("Error parsing upload data: " + ex.Message));
                    return null;
                }
            }
            XElement x = o as XElement;
            if (x == null)
            {
                showerror(new Exception("The upload data is not string or xml type"));
                return null;
            }
            XDocument xd = new XDocument(x);
            string rootname = x.Name.LocalName;
            // the X classes automatically try to put the shcema definition in as an attribute 
            // but Freddie wants it as a DTD. So we'll remove the schema attribute and add the
            // tag definition
            if (xd.DocumentType != null)
                xd.DocumentType.Remove();
            xd.Declaration = new XDeclaration("1.0", "utf-8", string.Empty);
            XDocumentType type = new XDocumentType(rootname, null, null, null);
            type.SystemId = @"file:///R:/MS%26P?LP.com%20XML%20Option/" + DTD;
            xd.Root.AddBeforeSelf(type);
            // The declaration is prepended by hand because XDocument.ToString omits it. The result
            // starts with an XML declaration line followed by CRLF.
            return new XDeclaration("1.0", "utf-8", null).ToString() +"\r\n"+ 
                xd.ToString();
        }

        /// <summary>
        /// This method applies the URL encoding algorithm prescribed by Loan Prospector. If the PC Platform .Net libraries
        /// provided a means of selecting encodeing schemes, it might be preferable to use that, but currently there is no
        /// .Net framework API for providing a site-specific encoding algorithm or even a choice between them.
        /// 
        /// Key differences are this algorithm will place '+' in the place of space characters, and 'HTTP-%/ASCII-HEX' for the remaining
        /// characters.
        /// </summary>
        public static string URLEncodeFreddieStyle(string orig)
        {

            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(orig))
                return orig;
            StringBuilder sb = new StringBuilder();
            foreach (char c in orig)
            {
                // Space becomes "+", and letters, digits, '.', '_' and '-' pass through.
                // Everything else becomes two-digit uppercase hex escapes of the character code
                // (its UTF-8 bytes when the code is above 255);
                // for example "/" becomes "%2F".
                if (c == ' ')
                    sb.Append('+');
                else if (Char.IsLetterOrDigit(c))
                    sb.Append(c);
                else if (c == '.' || c == '_' || c == '-')
                    sb.Append(c);
                else
                {
                    byte[] bs = c < 256 ? new[] { (byte)c } : Encoding.UTF8.GetBytes(c.ToString());
                    foreach (byte b in bs)
                    {
                        sb.Append('%');
                        sb.Append(b.ToString("X2"));
                    }
                }
            }
            return sb.ToString();
        }

        static byte[] messup = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        static string GuidHash(Guid g)
        {
            using (HMACSHA256 h = new HMACSHA256(messup))
            {
                return Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(g.ToString("N"))));
            }
        }

        /// <summary>
        /// Initial (1.0 and 1.1) entry point to send data to Loan Prospector. In this vendor target-discovery scheme,
        /// the browser form will automatically pick up any requestData in the query string. 
        /// </summary>
        public void SendExternal(string upload)
        {
            // When called on the main thread, this re-enters itself on a background job and
            // returns at once, so the browser launch never blocks the UI. All validation and
            // errors below therefore happen off the main thread.
            if (TrackedJob.IsInMainThread())
            {
                TrackedJob.RunAsync(() => SendExternal(upload));
                return;
            }
            if (string.IsNullOrEmpty(upload))
            {
                GenError("The data to send must not be empty");
                return;
            }

            Reset();
            EntryPoint = entrypoint.send;
            // An empty transaction id still emits the parameter name with no value in Uri. That is
            // how the service is asked to start a new transaction rather than reopen one.
            lpiTran = string.Empty; // not sending a transaction identifier means this request should be seen as a new transaction
            // Under v3.1, sending against an existing LP loan id also needs the LP Key, which
            // ExtraUrl places in lptoolsid.
            if (!string.IsNullOrEmpty(lpiLoanIdentifier) && UseVersion == Version.v31 && string.IsNullOrEmpty(lpiKey))
            {
                GenError("In Loan Prospector v3.1, both an LP Key and an LP Loan Identifier are required to execute a 'send' entry point for a new transaction on an existing Loan Prospector loan record.");
                return;
            }
            var uri = Uri;
            // The payload travels as a form body, escaped with Uri.EscapeDataString rather than
            // URLEncodeFreddieStyle.
            LaunchBrowser(uri.AbsoluteUri, "requestData=" + Uri.EscapeDataString(upload));
        }

        /// <summary>
        /// ***deprecated*** The older Send() method replaced by SendExternal()
        /// </summary>
        public void Send(string upload)
        {
            SendExternal(upload);
        }


        private void Current_Exit(object sender, ExitEventArgs e)
        {
            // Any browser window still open is closed when the application exits.
            if (running_session != null)
                running_session.Quit();
            running_session = null;
        }

        private SHDocVw.InternetExplorer running_session = null;

        private void running_session_OnQuit()
        {
            running_session = null;
        }

        static string GetValueString(IHTMLElement ih)
        {
            if (ih == null)
                return string.Empty;
            var o = ih.getAttribute("value", 0);
            if (o == null)
                return string.Empty;
            // MSHTML may return the value as a non-string variant, so it is converted to text.
            if (o is string)
                return o as string;
            return Convert.ToString(o);
        }


        private void ix_DocumentComplete(object pDisp, ref object URL)
        {
            if (running_session == null)
                return;
            IHTMLDocument3 dom = running_session.Document as IHTMLDocument3;
            if (dom == null)
                return;
            var form = dom.getElementsByName("dataForm").OfType<IHTMLFormElement>().FirstOrDefault();
            // we've come to regret putting stuff in the handler, do no locking at all
            TrackedJob.RunAsync(() => FinishForm(form));
        }

        void FinishForm(IHTMLFormElement form)
        {
            if (form == null)
                return;
            IHTMLElement resp = form.item("responseData") as IHTMLElement;
            if (resp == null)
            {
                StaticError("LoanProspector Feedback: Unable to locate the responseData input element in form dataForm");
                FormError(form);
                return;
            }
            string responsedata = GetValueString(resp);
            GenReply = responsedata;
            if (string.IsNullOrWhiteSpace(responsedata))
            {
                StaticError("LoanProspector Feedback: responseData is blank");
                FormError(form);
                return;
            }

            XElement respxml = null;
            try
            {
                // XmlReply is set only when parsing succeeds. GenReply above keeps the raw text
                // either way.
                respxml = XElement.Parse(responsedata);
                this.XmlReply = respxml;
            }
            catch (Exception ex)
            {
                StaticError("LoanProspector Feedback: responseData is not valid XML\r\n" + ex.Message);
                return;
            }
            IHTMLElement apnmele = form.item("LOSAppNum") as IHTMLElement;
            string apnm = GetValueString(apnmele);
            // A missing application number is only logged. Processing continues, and Quality later
            // rejects the message.
            if (string.IsNullOrWhiteSpace(apnm))
            {
                FormError(form);
            }
            this.LoanAppNum = apnm;

            FeedBackMessage msg = new FeedBackMessage() { LOSAppNum = apnm };
            msg.Consume(respxml);

            lpiKey = msg.LpKey;
            lpiLoanIdentifier = msg.LpLoanIdentifier;
            lpiTran = msg.TransactionId;
            LOSRegNum = msg.LOSRegNum;
            // The handler is static and receives no instance. All the state it needs travels in
            // msg, and the instance fields above are updated first so later view or send URLs
            // reuse the returned key, loan id and transaction.
            MyFeedbackHandler(msg, null, 0);
        }

        private void LaunchBrowser(string url)
        {
            LaunchBrowser(url, null);
        }

        static void MyFeedbackHandler(FeedBackMessage msg, string channel, long timestamp)
        {
            if (msg == null)
                return;

            string qual = msg.Quality();
            if (!string.IsNullOrWhiteSpace(qual))
            {
                StaticError("ERROR in feedback from Loan Prospector: " + qual);
            }
            else
            {
                var hf= Repository.InProcess.Get<Func<string[],Guid>>("LookForAlias");
                if (hf == null)
                    StaticError("The feedback data contains the Key value " + msg.LpKey + ", but there is no method available to map this to the correct folder.");
                else
                {
                    // The alias lookup gets three candidates: the prefixed LP Key, the LOS
                    // application number and the registration number. The "lpkey:" prefix must
                    // match the one used in AssignLPKey, or folders keyed here will never be found
                    // again. An empty Guid means no match and leads to the create-folder branch.
                    var fldguid = hf(new[] { "lpkey:" + msg.LpKey, msg.LOSAppNum, msg.LOSRegNum });
                    if(fldguid !=Guid.Empty)
                    {
                        var ldr=Repository.InProcess.Get<Func<Guid,Task<CTDataProviderBase>>>("LoadFolder");
                        if(ldr==null)
                        {
                            StaticError("Identfied the correct folder destination for feedback: Folder " + fldguid +", but no method for loading folder is defined.");
                        }
                        else
                        {
                            if(ErrorManagement.Show("Get Folder "+fldguid.ToString("N")+" loaded, and apply feedback to it?","Loan Prospector Feedback Received","yn")=='y')
                            {
                                try
                                {
                                    // The loader's task is waited on with .Result here on a
                                    // background job. Any failure surfaces as an exception and is
                                    // reported through staticshow rather than thrown.
                                    var td = ldr(fldguid).Result;
                                    if (td != null)
                                        ApplyFeedback(msg, td);
                                    else
                                        throw new Exception("Unable to identify/load the folder intended for the feedback data.");
                                }
                                catch (Exception ex)
                                {
                                    staticshow(ex);
                                }
                            }
                        }
                    }
                    else
                    {
                        var adder=Repository.InProcess.Get<Func<Task<CTDataProviderBase>>>("CreateFolder");
                        if(adder==null)
                        {
                            StaticError("New reply data has been detected, but no method exists for creating and loading a new folder to receive it.");
                        }
                        else
                        {
                            if(ErrorManagement.Show("Create a new folder, load it, and apply data to it?","New Loan Prospector Data Detected","yn")=='y')
                            {
                                try
                                {
                                    var td = adder().Result;
                                    if (td != null)
                                        ApplyFeedback(msg, td);
                                    else
                                        throw new Exception("Unable to create a new folder to receive the feedback data.");
                                }
                                catch (Exception ex)
                                {
                                    staticshow(ex);
                                }
                            }
                        }
                    }
                }
            }
       }

        public bool StopApply { get { return noapply; } set { noapply = value; } }

        /// <summary>
        /// The backing field is static, so StopApply set on any instance affects every instance and
        /// also the static feedback path.
        /// </summary>
        private static bool noapply
        {
            get;
            set;
        }


        public event EventHandler ExchangeFailure;

        void showerror(Exception ex)
        {
            LogError(ex);
            // The handler is read atomically so a subscriber removed concurrently does not cause a
            // null call.
            var hb = Interlocked.CompareExchange(ref ExchangeFailure, null, null);
            if (hb != null)
                hb(this, new EventArgs());
            ErrorManagement.DoMessageNotification("LoanProspectorXChange: " + ex.Message);
        }

        static void staticshow(Exception ex)
        {
            StaticError(ex.Message);
        }
        const string lptrandef = "*CT13511[CT13512='{0}']";
        static void ApplyFeedback(FeedBackMessage msg, CTDataProviderBase b)
        {
            if (b == null)
                return;
            // Without an LP Key nothing is applied. A key conflict or alias failure also stops the
            // apply before the loan id or transaction is written.
            if (string.IsNullOrEmpty(msg.LpKey))
                return;
            if (!AssignLPKey(msg.LpKey, b))
            {
                return;
            }
            AssignLPId(msg.LpLoanIdentifier, b);

            // core objective is to apply feedback data attributed to this LOS to the FA3100 folder stored
            // here.
            if (!RecordLPTran(msg, b))
            {
                return;
            }

        }

        static bool AssignLPKey(string LpKey, CTDataProviderBase b)
        {
            if (string.IsNullOrEmpty(LpKey))
            {
                StaticError("LP Key missing in Loan Prospector data");
                return false;
            }
            if (b == null)
            {
                StaticError("Unable to apply LPKey to null folder");
                return false;
            }
            long key = 0;
            if (b.MyContainer != null)
                key = b.MyContainer.GetKey<long>();
            if (key <= 0)
            {
                StaticError("LP Key cannot be assigned to a folder that hasn't been assigned cloud storage.");
                return false;
            }
            string curlpkey = Policy.Cast.ToString(b.GetValueOf(CTDatRef.Join(new[] { "FA3100", "CT8441" })));
            // A folder that already has an LP Key accepts only the same key. A different key stops
            // the whole apply, and an identical key succeeds without registering the alias again.
            if (!string.IsNullOrEmpty(curlpkey))
            {
                if (curlpkey != LpKey)
                {
                    StaticError("Cannot apply Loan Prospector data to a folder with a non-matching LP Key");
                    return false;
                }
                return true;
            }

            var aliasfunc = CT.Repository.InProcess.Get<Func<string, int, string>>("AssignAlias");
            if (aliasfunc == null)
            {
                StaticError("Cannot assign LP Key to folder:  no function defined for assigning alias key in cloud storage.");
                return false;
            }
            // When StopApply is set, this returns true without writing anything, so ApplyFeedback
            // goes on to AssignLPId and RecordLPTran. Each of those checks the same flag on its
            // own.
            if (noapply)
            {
                StaticError("AssignLPKey aborted at user request");
                return true;
            }
            string err = null;

            {
                var x = b.SetValueOf(CTDatRef.Join(new[] { "FA3100", "CT8441" }), LpKey, SetFlags.MarkDirty | SetFlags.Notify);
                if (x == null || !(x is CTDataProviderBase))
                {
                    StaticError("Unable to assign the LP Key to folder data.");
                    return false;
                }

                // The folder value is set before the alias is registered. If registration returns
                // anything but "OK", the value is cleared again, so the folder is not left holding
                // a key that cannot be looked up by alias.
                err = aliasfunc("lpkey:" + LpKey, Convert.ToInt32(key));
                if (err != "OK")
                {
                    if (string.IsNullOrEmpty(err))
                        err = "General error";
                    StaticError("Failure assigning LP Key as alias in web storage: " + err);
                    b.SetValueOf(CTDatRef.Join(new[] { "FA3100", "CT8441" }), null);
                    return false;
                }
            }
            return true;
        }

        static void AssignLPId(string LpLoanIdentifier, CTDataProviderBase b)
        {
            if (noapply)
                return;
            if (string.IsNullOrEmpty(LpLoanIdentifier))
                return;
            var x = b.SetValueOf(CTDatRef.Join(new[] { "FA3100", "CT13916" }), LpLoanIdentifier, SetFlags.MarkDirty | SetFlags.Notify);
            if (x == null || !(x is CTDataProviderBase))
            {
                StaticError("Unable to assign the LP Loan Identifier to this folder");
            }
        }

        static bool RecordLPTran(FeedBackMessage msg, CTDataProviderBase b)
        {
            if (msg == null)
            {
                StaticError("No Feedback message provided in RecordLPTran");
                return false;
            }
            if (msg.Reply == null)
            {
                StaticError("The Feedback message does not contain a response in RecordLPTran");
                return false;
            }
            if (string.IsNullOrEmpty(msg.TransactionId))
            {
                StaticError("No transaction id found in Loan Prospector data");
                return false;
            }
            if (b == null)
            {
                StaticError("No folder was identified for storage of feedback transaction.");
                return false;
            }
            // MyContainer is not null-checked here, unlike in AssignLPKey.
            long key = b.MyContainer.GetKey<long>();
            if (key <= 0)
            {
                StaticError("A feedback transaction cannot be recorded: the destination folder does not appear to have permanent storage assigned to it.");
                return false;
            }
            // The transaction id is slash-encoded before it is placed inside the quoted selector,
            // so it cannot break the path. The lookup that follows treats any existing match as a
            // duplicate, so a reply can be recorded only once per folder.
            string vpath = string.Format(lptrandef, msg.TransactionId.SlashEncode());
            if (b.ConvertToList(b.GetValueOf(vpath)).Any())
            {
                StaticError("The transaction " + msg.TransactionId + " has already been processed for this loan folder.");
                return false;
            }

            bankbox inst = Repository.InProcess.Get<bankbox>("BankBoxPortal");
            if (inst == null)
            {
                StaticError("A Loan Prospector transaction cannot be recorded; no method exists to archive the feedback data.");
                return false;
            }
            if (noapply)
            {
                StaticError("RecordLPTran aborted by user request");
                return false;
            }
            // A fresh key is made for every archive upload. The same key is then written into the
            // folder, and that is the only link from the folder entry to the archived reply.
            Guid ak = Guid.NewGuid();

            // here we're using a method to create (or update?) not a loan folder, but a binary file
            // (a web attachment) so it is done with a naked PostAttachment
            byte[] updata = Encoding.UTF8.GetBytes(msg.Reply.ToString());
            try
            {
                // Archiving happens before the folder entry is written. If the upload fails,
                // nothing is recorded, and a later retry of the same transaction is not rejected
                // as a duplicate.
                var wascts = inst.CTWebClient.PostAttachment(ak, updata, "LPTran" + msg.TransactionId, "xml", DateTime.Now.ToLongTime(), Convert.ToInt32(key),
                    Guid.Empty,
                    null);
                if (!wascts)
                {
                    StaticError("Unable to archive the feedback certificate.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                StaticError("Archive error: " + ex.Message);
                return false;
            }

            // CreatePath lets this write build the transaction entry that the earlier duplicate
            // check found missing. The write can return an Exception object instead of throwing,
            // so the result is checked by type.
            var newlptr = b.SetValueOf(vpath + "/CT13513", ak.ToString("N"), SetFlags.MarkDirty | SetFlags.CreatePath | SetFlags.Notify);
            if (newlptr == null || newlptr is Exception)
            {
                Exception ex = newlptr as Exception;
                if (ex == null)
                    ex = new Exception("Unknown Error");
                StaticError("ERROR Saving the Loan Prospector transaction data: " + ex.Message);
                return false;
            }

            var tl = b.ConvertToList(newlptr);
            if (tl == null || !tl.Any() || tl.First() == null)
            {
                StaticError("Unable to save the Loan Prospector transaction data into the corresponding loan folder.");
                return false;
            }
            var ret = tl.First();
            return true;
        }

    }
}

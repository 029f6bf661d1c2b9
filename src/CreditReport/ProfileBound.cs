/*
 * Keeps each credit-reporting vendor's fixed settings separate from its per-user profile settings
 * and presents both behind one property set. ProfileBound holds the fixed values, which
 * ExtractFromXml or a subclass constructor fills. It reads and writes per-user values through
 * ProfileManager, which finds vendor elements in one shared XML document by key and optional
 * subkey. The host must assign ProfileManager's delegates first: RetrieveProfile before any read,
 * UpdateProfile before any write, and the machine-preference pair before any certificate access.
 * Reads register a refresh callback that runs when the document is replaced, and every edit of the
 * document is passed back through UpdateProfile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CT;
using System.Net;
using System.Windows;
using BriveRex;
using CT.Net;
using System.ComponentModel;
using CommonExtensions;

namespace CreditReport
{
    // vendors that used to exist, but are now gone
    public class LeakedVendor : ProfileBound
    {
        /// <summary>
        /// DtdFile, SendMIME, StreetAddress, City, State and PostalCode all return this same fixed
        /// text.
        /// </summary>
        public override string MismoVersion
        {
            get
            {
                return "Unknown Vendor";
            }
        }

        public override string DtdFile
        {
            get
            {
                return MismoVersion;
            }
        }

        public override string UploadRequired
        {
            get
            {
                return string.Empty;
            }
        }

        public override string UploadType
        {
            get
            {
                return string.Empty;
            }
        }

        public override bool UseCertificate
        {
            get
            {
                return false;
            }
        }

        public override string SendMIME
        {
            get
            {
                return MismoVersion;
            }
        }

        /// <summary>
        /// SendUri returns one fixed placeholder address whatever the upload data is, and PostData
        /// returns null, so no request body is ever produced.
        /// </summary>
        public override Uri SendUri(string uploaddata)
        {
            return new Uri("http://unknown.vendor.com");
        }

        public override byte[] PostData(string uploaddata)
        {
            return null;
        }

        public override string AlternateName
        {
            get
            {
                return null;
            }
            // The value is discarded. RaiseUndo schedules a change notification for this property
            // only, so a bound editor reads the getter again and shows null again.
            set
            {
                // that's right, folks -- control is resolutely blind
                // to your attempts at sweeping it under the rug!
                RaiseUndo("AlternateName");
            }
        }


        public override string StreetAddress
        {
            get
            {
                return MismoVersion;
            }
        }

        public override string City
        {
            get
            {
                return MismoVersion;
            }
        }

        public override string State
        {
            get
            {
                return MismoVersion;
            }
        }

        public override string PostalCode
        {
            get
            {
                return MismoVersion;
            }
        }

        /// <summary>
        /// Only the name is taken. It becomes the Name that ProfileBound returns, and it must not
        /// be empty or reading Name throws.
        /// </summary>
        public LeakedVendor(string ni)
        {
            nam = ni;
        }

        /// <summary>
        /// Only setters are overridden for IsDefault and the settings below, so reads still go
        /// through the inherited profile lookup while every write is reverted as in AlternateName.
        /// </summary>
        public override bool IsDefault
        {
            set
            {
                RaiseUndo("IsDefault");
            }
        }
        /// <summary>
        /// Always reported as deprecated, and any attempt to clear the flag is reverted.
        /// </summary>
        public override bool IsDeprecated
        {
            get
            {
                return true;
            }
            set
            {
                RaiseUndo("IsDeprecated");
            }
        }
        public override bool IsUsable
        {
            get
            {
                return false;
            }
        }
        public override bool UseExperian
        {
            set
            {
                RaiseUndo("UseExperian");
            }
        }
        public override bool UseTransUnion
        {
            set
            {
                RaiseUndo("UseTransUnion");
            }
        }
        public override bool UseEquifax
        {
            set
            {
                RaiseUndo("UseEquifax");
            }
        }
        public override string InternalAccountIdentifier
        {
            set
            {
                RaiseUndo("InternalAccountIdentifier");
            }
        }
        public override string LenderBranchIdentifier
        {
            set
            {
                RaiseUndo("LenderBranchIdentifier");
            }
        }
        public override string LoginAccountIdentifier
        {
            set
            {
                RaiseUndo("LoginAccountIdentifier");
            }
        }
        public override string LoginAccountPassword
        {
            set
            {
                RaiseUndo("LoginAccountPassword");
            }
        }
        public override string CertificateName
        {
            set
            {
                RaiseUndo("CertificateName");
            }
        }
        public override SimpleCert CertificateMatch
        {
            set
            {
                RaiseUndo("CertificateMatch");
            }
        }
        public override string PreferredFormat
        {
            set
            {
                RaiseUndo("PreferredFormat");
            }
        }
        /// <summary>
        /// Always locked whatever ProfileManager.CanWrite says, unlike ProfileBound, which locks
        /// only when the profile cannot be written.
        /// </summary>
        public override bool Locked
        {
            get
            {
                return true;
            }
        }
    }

    public static class ProfileManager
    {
        /// <summary>
        /// Host-supplied hooks. RetrieveProfile receives two callbacks: one it may call later to
        /// start a fresh retrieval, and one that takes the loaded document. UpdateProfile receives
        /// the whole document after each edit. The machine-preference pair reads and writes values
        /// by a slash-separated path.
        /// </summary>
        public static Action<Action, Action<XElement>> RetrieveProfile = null; // freshen signal, function call-back
        public static Action<XElement> UpdateProfile = null;
        public static Func<string, string> GetMachinePreference = null;
        public static Func<string, string, bool> SetMachinePreference = null;

        /// <summary>
        /// The one shared profile document. Every ProfileBound reads and writes through it.
        /// </summary>
        static XElement inout = null;
        public static XElement InOut
        {
            get
            {
                return inout;
            }
            set
            {
                // An element named error counts as no document, which makes CanWrite false and
                // makes reads return empty results.
                if (value != null && value.Name.ToString() == "error")
                    value = null;
                // Assigning the same instance again does nothing, so no refresh signals fire.
                if (inout == value)
                    return;
                // The Changed subscription moves to the new document, so edits to the old document
                // no longer reach UpdateProfile.
                if(inout != null)
                    inout.Changed -= inout_modified;
                inout = value;
                if (inout != null)
                    inout.Changed += inout_modified;
                // Every reader that registered a callback is told to read again, because its
                // values may differ in the new document.
                inoutchanged.Fire();
            }
        }
        // Changed happens whenever the InOut document is edited too.
        static void inout_modified(object sender, XObjectChangeEventArgs e)
        {
            // fires too often
            if (UpdateProfile != null)
                UpdateProfile(InOut);
        }

        // controls menu choice on each vendor bar (whether passable)
        public static bool CanWrite
        {
            // All three conditions must hold: both host hooks are assigned and a document is
            // loaded, meaning it is not null and was not an error element.
            get
            {
                if (RetrieveProfile == null)
                    return false;
                if (UpdateProfile == null)
                    return false;
                if (InOut == null)
                    return false;
                return true;
            }
        }
        static void SetInOut(XElement a)
        {
            InOut = a;
        }
        /// <summary>
        /// Passing itself as the first argument lets the host start a new retrieval later. The
        /// document arrives through SetInOut, possibly after this call returns, which is why
        /// readers handle a null InOut.
        /// </summary>
        static void GetInOut()
        {
            RetrieveProfile(GetInOut, SetInOut);
        }

        static bool inoutinit = false;

        // this is called before anything uses InOut and
        // asynchronously updates its call-backs
        static void InOutInit()
        {
            // Retrieval starts only on the first use. The flag is set before the call, so a read
            // made while RetrieveProfile is still running does not start a second retrieval.
            if (!inoutinit)
            {
                if (RetrieveProfile == null)
                    throw new Exception("ProfileManager.RetrieveProfile has not been defined");
                inoutinit = true;
                GetInOut();
            }
        }

        // a dumb little trick for making freshen-signals one-shot
        static OneShotEvent inoutchanged = new OneShotEvent();

        // key contains the GUID in both its string forms, and the vendor name
        // for prior back-compat.
        // subkey either holds some data or it doesn't
        // property is a df: keyword (always present in file), or is a
        // create:keyword (present only when freshly created this session, not persisted)
        public static string FromProfile(string[] keys, string subkey, string property, Action freshen)
        {
            // Starts retrieval on the first read.
            InOutInit();

            // The callback is registered before the null check, so a caller that gets an empty
            // string now is told to read again once the document arrives.
            inoutchanged.Add(freshen);
            // An empty string means no document is loaded. The null returned below means the
            // document has no matching attribute.
            if (InOut == null)
                return string.Empty;

            // look for the right vendor elements 
            IEnumerable<XElement> xx =
                from k in keys // allow "Exper", or equivalant GUID
                from x in
                    from x in InOut.Elements("vendor").Attributes("key")
                    where x.Value == k
                    select x
                select x.Parent;

            // pick the right one, brush-aside any subkey
            if (string.IsNullOrEmpty(subkey))
                xx = 
                    from x in xx 
                    where !x.Attributes("subkey").Any() 
                    select x;
            else
                xx =
                    from x in 
                        from x in xx.Attributes("subkey")
                        where x.Value == subkey
                        select x
                    select x.Parent;

            // finally read it for the data we want
            XAttribute y = 
                (from x in xx.Attributes(property) 
                 select x).FirstOrDefault();
            // Matches come in key order, so with keys {hex GUID, name} a value stored under the
            // GUID wins over one stored under the name. Example: with subkey null and property
            // default, a document holding vendor key=Exper default=True and vendor key=Exper
            // subkey=b default=False returns True, because the subkeyed element is dropped. With
            // subkey b the same document returns False.
            if (y != null)
                return y.Value;
            return null;
        }

        /// <summary>
        /// Collects the subname attribute from every vendor element with exactly this key, subkeyed
        /// or not, in document order. Unlike FromProfile, it takes a single key and ignores
        /// subkeys. An element without the attribute adds nothing.
        /// </summary>
        public static List<string> Query(Action refresh, string key, XName subname)
        {
            InOutInit();

            inoutchanged.Add(refresh);
            if (InOut == null)
                return new List<string>();

            // look for the right vendor elements
            return (from x in
                        from x in InOut.Elements("vendor").Attributes("key")
                        where x.Value == key
                        select x.Parent
                    from a in x.Attributes(subname)
                    select a.Value).ToList();
        }
        public static HashSet<string> sortedproperties = new HashSet<string>(new string[] { "default", "deprecate", "create" });

        /// <summary>
        /// Converts the stored text with Policy.Cast.GetBoolean. The setters in ProfileBound store
        /// value.ToString(), which is True or False.
        /// </summary>
        public static bool FromProfileBool(string[] keys, string subkey, string property, Action freshen)
        {
            string s = FromProfile(keys, subkey, property, freshen);
            return Policy.Cast.GetBoolean(s);
        }

        public static bool ToProfile(string[] keys, string subkey, string property, string value)
        {
            // A missing UpdateProfile is a setup error and throws. A missing or not-yet-loaded
            // document only makes the method return false, and nothing is written.
            if (UpdateProfile == null)
                throw new Exception("ProfileManager.UpdateProfile has not been defined");

            if (!CanWrite)
                return false;
            // get the right vendor elements
            foreach(string key in keys)
                _ToProfile(key, subkey, property, value);
            // The value is written under every key. A vendor written with DualKeys therefore ends
            // up with matching elements under both its hex GUID and its name, each created when
            // absent.
            return true;
        }

        /// <summary>
        /// Selects elements by key and subkey the same way FromProfile does, then updates the first
        /// match. Each attribute change or added element raises Changed on InOut, so UpdateProfile
        /// runs once per change.
        /// </summary>
        static void _ToProfile(string key, string subkey, string property, string value)
        {
            IEnumerable<XElement> xx

                = from x in from x in InOut.Elements("vendor").Attributes("key")
                            where x.Value == key
                            select x
                  select x.Parent;

            // pick only the right subkey
            if (string.IsNullOrEmpty(subkey))
                xx =
                    from x in xx
                    where !x.Attributes("subkey").Any()
                    select x;
            else
                xx =
                    from x in
                        from x in xx.Attributes("subkey")
                        where x.Value == subkey
                        select x
                    select x.Parent;

            // get the right vendor element
            XElement x2 = xx.FirstOrDefault();
            // On an existing element, a null value removes the attribute through
            // SetAttributeValue. When no element exists, there is nothing to remove.
            if (x2 == null)
            {
                // if not there, skip out if they deleted it
                if (value == null)
                    return;
                // else make a new one telling which key and subkey
                x2 = new XElement("vendor");
                // Example: key Exper, subkey b, property create and value True with no match adds
                // vendor key=Exper subkey=b create=True. An empty subkey writes no subkey
                // attribute, which matches how lookups treat an empty subkey.
                x2.SetAttributeValue("key", key);
                if(!string.IsNullOrEmpty(subkey))
                    x2.SetAttributeValue("subkey", subkey);
                x2.SetAttributeValue(property, value);
                // and add it to the set
                InOut.Add(x2);
            }
            else
                x2.SetAttributeValue(property, value);
        }

        /// <summary>
        /// CertificateName relies on a null result meaning nothing is stored at the path.
        /// </summary>
        public static string FromMachine(string path)
        {
            if (GetMachinePreference == null)
                throw new Exception("ProfileManager.GetMachinePreference has not been defined");

            return GetMachinePreference(path);
        }

        // if value is null, delete the node and all below
        // if value is empty, delete the leaf value
        public static bool ToMachine(string path, string value)
        {
            if (SetMachinePreference == null)
                throw new Exception("ProfileManager.SetMachinePreference has not been defined");

            return SetMachinePreference(path, value);
        }
    }


    /// <summary>
    /// Base for vendors built from configuration. Fixed settings live in fields, per-user settings
    /// go through ProfileManager under DualKeys and SubKey, and certificate names go to machine
    /// preferences. Changes reach listeners through otherhandlers and through a PropertyChanged
    /// with no property name.
    /// </summary>
    public abstract class ProfileBound : Vendor, INotifyPropertyChanged // which vendors can we change the profile of
    {
        /// <summary>
        /// Actions registered through AddChangeHandler. _Ding fires them before it raises
        /// PropertyChanged.
        /// </summary>
        protected OneShotEvent otherhandlers = new OneShotEvent();
        /// <summary>
        /// PropertyChanges.EventManager holds the subscriptions for this instance, so there is no
        /// delegate field here. RaiseProfile fires through the same manager.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChanges.EventManager.AddListener(this, value);
            }
            remove
            {
                PropertyChanges.EventManager.RemoveListener(this, value);
            }
        }
        public override void AddChangeHandler(Action a)
        {
            otherhandlers.Add(a);
        }

        /// <summary>
        /// A null name, as _Ding passes, tells WPF bindings that every property may have changed.
        /// </summary>
        void RaiseProfile(string s)
        {
            PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
        }

        void _Ding()
        {
            otherhandlers.Fire();
            RaiseProfile(null);
        }

        /// <summary>
        /// Ding is the refresh callback handed to FromProfile, and it also runs after each write.
        /// The actual firing is scheduled with TrackedJob.SchedBackground rather than run inline.
        /// </summary>
        void Ding()
        {
            TrackedJob.SchedBackground(_Ding);
        }
        /// <summary>
        /// Used by setters that refuse or defer a value. It schedules, through
        /// TrackedJob.SchedBackground, a notification for just the named property, so a bound
        /// control reads the getter again and drops the rejected input.
        /// </summary>
        protected void RaiseUndo(string s)
        {
            TrackedJob.SchedBackground(s.T1(RaiseProfile).Call);
        }

        internal Guid uuid = Guid.Empty;
        public override Guid UUID
        {
            get
            {
                return uuid;
            }
        }

        /// <summary>
        /// Set by subclass constructors or by Clone. Name throws while this is null or empty.
        /// </summary>
        internal string nam = null;
        public override string Name
        {
            get
            {
                if (string.IsNullOrEmpty(nam))
                    throw new Exception("Name property is undefined");
                return nam;
            }
        }

        /// <summary>
        /// Optional hook run on each outgoing request. When none is assigned, SpecialPreparation
        /// does nothing.
        /// </summary>
        internal Action<ProfileBound, HttpWebRequest> specialprep = null;
        public override void SpecialPreparation(HttpWebRequest h)
        {
            if (specialprep != null)
                specialprep(this, h);
        }

        /// <summary>
        /// Default body encoding: the upload text as UTF-8 bytes. The vendor argument is not used.
        /// </summary>
        internal static byte[] SimplePostData(ProfileBound vi, string uploaddata)
        {
            return Encoding.UTF8.GetBytes(uploaddata);
        }
        /// <summary>
        /// Can be replaced per vendor. A null value makes PostData throw NotImplementedException,
        /// and the same holds for senduri and SendUri.
        /// </summary>
        internal Func<ProfileBound, string, byte[]> postdata = SimplePostData;
        public override byte[] PostData(string uploaddata)
        {
            if (postdata == null)
                throw new NotImplementedException();
            return postdata(this, uploaddata);
        }

        /// <summary>
        /// Default address: the vendor's URL unchanged, ignoring the upload data. An empty URL
        /// throws an exception that names the vendor.
        /// </summary>
        internal static Uri SimpleUri(ProfileBound v, string uploaddata)
        {
            if (v == null)
                return new Uri("");
            if(string.IsNullOrEmpty(v.URL))
                throw new Exception("The base URL has not been defined for "+v.Name);
            return new Uri(v.URL);
        }
        internal Func<ProfileBound, string, Uri> senduri = SimpleUri;
        public override Uri SendUri(string uploaddata)
        {
            if (senduri == null)
                throw new NotImplementedException();
            return senduri(this, uploaddata);
        }

        internal string _city = null;
        public override string City
        {
            get
            {
                return _city;
            }
        }
        internal string _dtd = null;
        public override string DtdFile
        {
            get
            {
                return _dtd;
            }
        }
        internal string _mismover = null;
        public override string MismoVersion
        {
            get
            {
                return _mismover;
            }
        }
        internal string _postal = null;
        public override string PostalCode
        {
            get
            {
                return _postal;
            }
        }
        /// <summary>
        /// Defaults to true. It stays true unless the definition XML contains the attribute, in
        /// which case any text other than True makes it false. The same holds for _isusable.
        /// </summary>
        internal bool riai = true;
        public override bool RequireInternalAccountIdentifier
        {
            get
            {
                return riai;
            }
        }
        internal bool uan = false;
        public override bool UseAlternateName
        {
            get
            {
                return uan;
            }
        }
        internal string mime = null;
        public override string SendMIME
        {
            get
            {
                return mime;
            }
        }
        internal string _state = null;
        public override string State
        {
            get
            {
                return _state;
            }
        }
        internal string _street = null;
        public override string StreetAddress
        {
            get
            {
                return _street;
            }
        }
        internal string _upload = null;
        public override string UploadRequired
        {
            get
            {
                return _upload;
            }
        }
        internal string _uptype = null;
        public override string UploadType
        {
            get
            {
                return _uptype;
            }
        }
        internal bool _cert = false;
        public override bool UseCertificate
        {
            get
            {
                return _cert;
            }
        }
        internal string _baseuri = null;
        public string URL
        {
            get
            {
                return _baseuri;
            }
        }
        internal bool _isusable = true;
        public override bool IsUsable
        {
            get
            {
                return _isusable;
            }
        }
        /// <summary>
        /// Reads any attribute of the stored definition by name, which covers attributes that have
        /// no dedicated property. Any exception from AttributeVal yields null, and assignments are
        /// discarded.
        /// </summary>
        public string this[string index]
        {
            get
            {
                try
                {
                    return defin.AttributeVal(index);
                }
                catch
                {
                    return null;
                }
            }
            set
            {
            }
        }

        public object Properties
        {
            get
            {
                return this;
            }
        }


        /// <summary>
        /// Copies the attribute only when it is present, so a field keeps its initialiser or
        /// constructor value when the definition leaves the attribute out.
        /// </summary>
        static void X(XElement x, string attr, ref string v)
        {
            XAttribute a = x.Attribute(attr);
            if (a != null)
                v = a.Value;
        }
        /// <summary>
        /// Only the exact text True gives true. Values such as true, 1 or TRUE give false, and an
        /// absent attribute leaves the current value.
        /// </summary>
        static void X(XElement x, string attr, ref bool v)
        {
            XAttribute a = x.Attribute(attr);
            if (a != null)
                v = (a.Value == "True");
        }

        // Name is already set, and intentionally immutable
        internal void ExtractFromXml(XElement x)
        {
            X(x, "City", ref _city);
            X(x, "DtdFile", ref _dtd);
            X(x, "MismoVersion", ref _mismover);
            X(x, "PostalCode", ref _postal);
            X(x, "RequireInternalAccountIdentifier", ref riai); // not "Boolean"?
            X(x, "UseAlternateName", ref uan);
            X(x, "SendMIME", ref mime);
            X(x, "State", ref _state);
            X(x, "StreetAddress", ref _street);
            X(x, "UploadRequired", ref _upload);
            X(x, "UploadType", ref _uptype);
            X(x, "UseCertificate", ref _cert);
            X(x, "URL", ref _baseuri);
            X(x, "IsUsable", ref _isusable); // not "Boolean"?
            // The copy detaches the stored definition from the source document, so later edits to
            // either one do not affect the other. The indexer reads this copy.
            if (x != null)
                defin = new XElement(x); // clone
        }

        /// <summary>
        /// Starts as an empty vendor element until ExtractFromXml replaces it with a copy of the
        /// definition.
        /// </summary>
        internal XElement defin = new XElement("vendor");
        /*
        Old fields
       • Name: The name of a Credit Reporting Vendor.
       x City: City associated with this Credit Reporting Vendor.
       x DtdFile: Filename of the DTD associated with this Credit Reporting Vendor.
       x MismoVersion: Version of MISMO structures associated with this Credit Reporting Vendor.
       x PostalCode: Postal zip code associated with this Credit Reporting Vendor.
       x RequireInternalAccountIdentifier: If true, we can make a autograb request.
       x UseAlternateName: indicates if the API requires the alternate vendor name
       x SendMIME: The MIME-type declarator for this Credit Reporting Vendor.
       x State: State associated with this Credit Reporting Vendor.
       x StreetAddress: Street associated with this Credit Reporting Vendor.
       x UploadRequired: An indicator required on uploads.
       x UploadType: The file type required on uploads.
       x UseCertificate: If true, upload requires an SSL certificate
       x URL: base URL for all upload messages
       x IsUsable: true except for Leaked vendors
       */

        // we need a clone for expansions, and we need GUIDs for certificates
        // this gives clones unique GUIDs and names
        public override Vendor Clone(string newname, Guid newuuid)
        {
            // MemberwiseClone is shallow. The copy shares defin, the delegate hooks and the
            // otherhandlers instance with the original, and it keeps the original's subkey. Only
            // the name and UUID change, which gives the copy its own profile and certificate keys.
            ProfileBound pb = MemberwiseClone() as ProfileBound;
            pb.nam = newname;
            pb.uuid = newuuid;
            return pb;
        }
        // subkeyed for From-Profile sneakiness...
        public override Vendor Clone(string subkey)
        {
            // Name and UUID are kept, so the copy reads the same DualKeys. It selects the vendor
            // element that carries this subkey instead of the one without a subkey.
            ProfileBound pb = MemberwiseClone() as ProfileBound;
            pb.subkey = subkey;
            return pb;
        }

        // plain hex digits allow comparison to vendor labels OR guid tags!
        internal string UUIDStr
        {
            get
            {
                // Format N gives 32 hex digits with no hyphens or braces.
                return UUID.ToString("N");
            }
        }
        internal string[] DualKeys
        {
            get
            {
                // Reads try the GUID form first. Writes go to both forms, because ToProfile writes
                // under each key.
                return new string[] { UUIDStr, Name };
            }
        }

        /// <summary>
        /// Changed only by Clone(string). The SubKey setter never assigns it.
        /// </summary>
        string subkey = null;
        public override string SubKey // handled by ProfileManager only
        {
            get
            {
                return subkey;
            }
            set
            {
                // Blank input is rejected by sending a notification again, which restores the
                // displayed value.
                if (string.IsNullOrEmpty(value) || value.Trim().Length == 0) 
                {
                    RaiseUndo("SubKey");
                    return;
                }
                if (string.Equals(subkey, value))
                    return;

                // KeyFromParts builds a key from the UUID and the proposed subkey. If any vendor
                // in Statics.allvendors already has that Key, the user is told and nothing is
                // written.
                string sugkey = KeyFromParts(UUID, value);
                if (Statics.allvendors.Any(av => av.Key == sugkey))
                {
                    Message.Show("This subkey already exists.");
                    RaiseUndo("SubKey");
                    return;
                }

                MessageBoxResult mbr = Message.Show(
                    "Create a new entry with subkey '" + value + "'?", 
                    "New Entry", MessageBoxButton.YesNo);

                // Declining leaves the profile untouched.
                if (mbr != MessageBoxResult.Yes)
                {
                    RaiseUndo("SubKey");
                    return;
                }

                // The new entry is only a create=True marker stored under the hex GUID key, not
                // under the name. The subkey itself is kept in the element's subkey attribute.
                if (!ProfileManager.ToProfile(new string[] { UUIDStr }, value, "create", "True"))
                {
                    Message.Show("Unable to create the new entry");
                    RaiseUndo("SubKey");
                }
                else
                {
                    // expanding
                    Statics.allvendors.ExpandSubKey();
                    // ExpandSubKey has rebuilt the vendor list, and this instance's subkey is
                    // unchanged, so the user must pick the new entry. Every branch ends with
                    // RaiseUndo, because the edited value is never kept on this instance.
                    Message.Show("The new entry '" + extendname(Name, value) + "' has been created. Please select this entry from the list of choices to finish configuring it.");
                    RaiseUndo("SubKey");
                }

            } // SubKey.set
        } // SubKey

        public override string AlternateName
        {
            get
            {
                // Passing Ding makes this vendor refresh itself when the profile document is
                // replaced. Each read registers it again through inoutchanged.Add.
                return ProfileManager.FromProfile(
                    DualKeys, SubKey, 
                    "alternatename", Ding);
            }
            set
            {
                // Writes under both keys, then notifies. When the profile is unavailable,
                // ToProfile returns false and nothing is stored, but Ding still runs, so the
                // editor shows the unchanged value again.
                ProfileManager.ToProfile(DualKeys, SubKey, "alternatename", value);
                Ding();
            }
        }
        public override bool IsDefault
        {
            get
            {
                return ProfileManager.FromProfileBool(
                    DualKeys, SubKey, 
                    "default", Ding);
            }
            set
            {
                // Stored as the text True or False. Unlike the other settings, changing default or
                // deprecate rebuilds Statics.allvendors through ExpandSubKey before notifying.
                ProfileManager.ToProfile(DualKeys, SubKey, "default", value.ToString());
                Statics.allvendors.ExpandSubKey(); // disposable profile!
                Ding();
            }
        }
        public override bool IsDeprecated
        {
            get
            {
                return ProfileManager.FromProfileBool(
                    DualKeys, SubKey,
                    "deprecate", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "deprecate", value.ToString());
                Statics.allvendors.ExpandSubKey(); // disposable profile!
                Ding();
            }
        }
        public override bool UseTransUnion
        {
            get
            {
                // The three bureau flags use the attribute names usetu, useexp and useequ. When
                // the attribute is absent, GetBoolean receives null.
                return ProfileManager.FromProfileBool(
                    DualKeys, SubKey, 
                    "usetu", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "usetu", value.ToString());
                Ding();
            }
        }
        public override bool UseExperian
        {
            get
            {
                return ProfileManager.FromProfileBool(
                    DualKeys, SubKey, 
                    "useexp", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "useexp", value.ToString());
                Ding();
            }
        }
        public override bool UseEquifax
        {
            get
            {
                return ProfileManager.FromProfileBool(
                    DualKeys, SubKey, 
                    "useequ", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "useequ", value.ToString());
                Ding();
            }
        }
        public override string InternalAccountIdentifier
        {
            get
            {
                // These four settings use the property name as the attribute name, unlike the
                // lower-case names used above.
                return ProfileManager.FromProfile(
                    DualKeys, SubKey, 
                    "InternalAccountIdentifier", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "InternalAccountIdentifier", value);
                Ding();
            }
        }
        public override string LenderBranchIdentifier
        {
            get
            {
                return ProfileManager.FromProfile(
                    DualKeys, SubKey, 
                    "LenderBranchIdentifier", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "LenderBranchIdentifier", value);
                Ding();
            }
        }
        public override string LoginAccountIdentifier
        {
            get
            {
                return ProfileManager.FromProfile(
                    DualKeys, SubKey,
                    "LoginAccountIdentifier", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "LoginAccountIdentifier", value);
                Ding();
            }
        }
        public override string LoginAccountPassword
        {
            get
            {
                return ProfileManager.FromProfile(
                    DualKeys, SubKey, 
                    "LoginAccountPassword", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "LoginAccountPassword", value);
                Ding();
            }
        }
        public override string PreferredFormat {
            get
            {
                return ProfileManager.FromProfile(
                    DualKeys, SubKey, 
                    "preferredformat", Ding);
            }
            set
            {
                ProfileManager.ToProfile(DualKeys, SubKey, "preferredformat", value);
                Ding();
            }
        }
        public override string CertificateName
        {
            get
            {
                // When certificates are off, the name is empty and machine preferences are not
                // read.
                if(!UseCertificate)
                    return string.Empty;
                // check GUID first
                return ProfileManager.FromMachine("credit.reporting/Certificates/" + UUIDStr) ??
                    // then fall back to old guys in case we need to get em again
                    ProfileManager.FromMachine("credit.reporting/Certificates/" + Name);
            }
            set
            {
                if (UseCertificate)
                {
                    // Writes under the hex GUID path and removes any entry under the name path,
                    // since null deletes the node, so later reads find only the GUID entry. When
                    // UseCertificate is false, nothing is stored but listeners are still notified.
                    ProfileManager.ToMachine("credit.reporting/Certificates/" + UUIDStr, value);
                    // unset the old names
                    ProfileManager.ToMachine("credit.reporting/Certificates/" + Name, null);
                }

                Ding();
            }
        }
        public override SimpleCert CertificateMatch
        {
            get
            {
                if (!UseCertificate)
                    return null;
                // Searches Statics.allcert for the certificate whose CommonName equals the stored
                // name. When certificates are off, null is returned without a search.
                string mat = CertificateName;
                return Statics.allcert.Find(c=>c.CommonName==mat);
            }
            set
            {
                // A null certificate stores an empty name, which ToMachine treats as deleting the
                // leaf value.
                if (!UseCertificate || value == null)
                    CertificateName = string.Empty;
                else
                    CertificateName = value.CommonName;
            }
        }

        /// <summary>
        /// Sends a full notification again without reading the profile document.
        /// </summary>
        public override void Refresh()
        {
            Ding();
        }

        public override bool Locked
        {
            get
            {
                // Editing is locked whenever ProfileManager cannot write, for example before the
                // document has loaded or after an error element was delivered.
                return !ProfileManager.CanWrite;
            }
        }
    }

    public class MismoV2_3 : ProfileBound
    {
        public MismoV2_3()
        {
            // Fixed definition for MISMO 2.3 XML uploads. URL is never set here, so SendUri throws
            // until a URL is supplied through ExtractFromXml.
            nam = "MismoV2_3";
            _mismover = "2.3";

            // upload
            _dtd = "Credit_Request_v2_3.dtd";
            _upload = "16972";
            _uptype = "xml";
            mime = "text/xml";

            postdata = SimplePostData;
            senduri = SimpleUri;
        }
    }
    public class MismoV2_1 : ProfileBound
    {
        public MismoV2_1()
        {
            // Same layout as MismoV2_3, with the 2.1 DTD, version and upload code.
            nam = "MismoV2_1";
            _mismover = "2.1";

            // upload
            _dtd = "CreditRequest_v2_1.dtd";
            _upload = "16971";
            _uptype = "xml";
            mime = "text/xml";

            postdata = SimplePostData;
            senduri = SimpleUri;
        }
    }

    public class ErrorVendor : LeakedVendor
    {
        /// <summary>
        /// Adds nothing to LeakedVendor. Only the type differs.
        /// </summary>
        public ErrorVendor(string nm)
            : base(nm)
        {
        }
    }

}

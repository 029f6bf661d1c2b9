/*
 * Attachment is a script-facing handle for one attachment. Before a lookup or create it collects
 * pending settings: the target object, form number, action, description, distribution and payload.
 * While an event object is attached, most getters read from that event instead. Validation
 * failures are not thrown; they are stored as an Exception in Error, and the method returns early.
 * Once vent is set or lookedup is true, NoWrite blocks most setters until Reset() runs. Creation,
 * display and extraction go through static delegates that the host must assign and that every
 * instance shares.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using BriveRex;
using System.Windows;
using System.Windows.Controls;
using CT;
using CommonExtensions;
using System.Security.Cryptography;
using MelneFen;
using Policy;

namespace DoScript
{
    [CreateManaged("Attachment")]
    public class Attachment : ICTDataProviderDefault, IAttachmentHandler
    {
        /// <summary>
        /// Host-supplied hook that Show() calls with the resolved UUID; while it is null, Show()
        /// only records an error.
        /// </summary>
        public static Action<Guid> LoadAndShow = null;
        /// <summary>
        /// Host-supplied hook used by Extract(). The default returns an Exception object rather
        /// than throwing it, so an unconfigured Extract() ends with that exception in Error.
        /// </summary>
        public static Func<Guid, object> ExtractGuid = g => new Exception("The ExtractGuid() delegate has not been defined.");

        public Exception Error { get; set; }

        /// <summary>
        /// Set after a successful Create or CreateAsync; together with a non-null vent it makes
        /// NoWrite refuse further changes.
        /// </summary>
        bool lookedup = false;
        CTDataProviderBase attachedto = null;
        CTDataProviderBase _vent = null;
        Guid? uuid = null;
        /// <summary>
        /// The pending values (wantform through wantdescription, plus dist and the payload fields)
        /// are what Create passes to CreateDelegate; Reset() leaves them untouched.
        /// </summary>
        int wantform = 0;
        string _wantaction = null;
        DateTime wantmodified = DateTime.UtcNow;
        string wantdescription = null;
        /// <summary>
        /// Never null, because the Distribution setter swaps a null value for a new empty "none"
        /// element.
        /// </summary>
        XElement dist = new XElement("none");
        byte[] data = null;
        XElement xdata = null;
        string sdata = null;
        string fdesc = null;
        string fext = null;

        public Attachment() {}

        /// <summary>
        /// Clears the lookup/create state so setters work again. Pending values, payload and
        /// Distribution are kept, so a reset handle can be created again with the same settings.
        /// </summary>
        public void Reset()
        {
            lookedup = false;
            Error = null;
            attachedto = null;
            _vent = null;
            uuid = null;
        }

        /// <summary>
        /// Assigning a non-null event fills uuid by parsing its "$$137" value with
        /// GuidParsing.ToGuid, and attachedto from the first item of its "$$151" value. Assigning
        /// null leaves uuid and attachedto as they were.
        /// </summary>
        CTDataProviderBase vent
        {
            get
            {
                return _vent;
            }
            set
            {
                _vent = value;

                if (_vent != null)
                {
                    string gs = Environment.GetString(vent.GetValueOf("$$137"));
                    uuid = GuidParsing.ToGuid(gs, true);
                    attachedto = vent.ConvertToList(vent.GetValueOf("$$151")).FirstOrDefault();
                }
            }
        }


        public object AttachedTo
        {
            get
            {
                return attachedto;
            }
            set
            {
                // A value that is not already a data provider is converted through the current
                // event or attached object; the first converted item is used, or null if the
                // conversion yields none.
                CTDataProviderBase p = value as CTDataProviderBase;

                if (p == null && value != null)
                {
                    CTDataProviderBase dp = vent ?? attachedto;
                    if (dp == null)
                    {
                        Error = new Exception("Unable to interpret the data context value you attempted to assign to AttachedTo.");
                        return;
                    }
                    p = dp.ConvertToList(value).FirstOrDefault();
                }

                // The equality check runs before NoWrite, so reassigning the current value after a
                // lookup is a silent no-op rather than an error.
                if (p == attachedto) return;
                if (NoWrite("AttachedTo")) return;
                attachedto = p;
            }
        }


        public object DefaultContext
        {
            set
            {
                AttachedTo = value;
            }
        }


        public CTDataProviderBase Event
        {
            get
            {
                return vent;
            }
            set
            {
                CTDataProviderBase p = value;
                if (p == null && value != null)
                {
                    CTDataProviderBase dp = vent ?? attachedto;
                    if (dp == null)
                    {
                        Error = new Exception("Unable to interpret the data context value you attempted to assign to Event.");
                        return;
                    }
                    p = dp.ConvertToList(value).FirstOrDefault();
                }

                if (p == vent) return;
                // Unlike the other setters this one skips NoWrite; it only accepts objects whose
                // type has identifier 48 and extension "$$".
                if (p != null && (p.MyType.Identifier != 48 || p.MyType.Extension != "$$"))
                {
                    Error = new Exception("Event can only be set to object of type 48.$$");
                    return;
                }
                // Reset() runs first so the new event repopulates uuid and attachedto from
                // scratch; assigning null therefore clears the handle.
                Reset();
                vent = p;
            }
        }


        public string UUID
        {
            get
            {
                if (!uuid.HasValue) return null;
                // Format "N" gives 32 hex digits without hyphens.
                return uuid.Value.ToString("N");
            }
            set
            {
                if (NoWrite("UUID")) return;
                Guid? v = null;
                // A null or empty string clears the UUID; an unparseable one records an error and
                // keeps the previous value.
                if (!string.IsNullOrEmpty(value))
                {
                    v = GuidParsing.ToGuid(value, true);
                    if (!v.HasValue)
                    {
                        Error = new Exception("Invalid value for UUID: " + value);
                        return;
                    }
                }
                // Skips the assignment when both values are empty or both hold the same Guid.
                if ((!v.HasValue) && (!uuid.HasValue) || v.HasValue && uuid.HasValue && v.Value == uuid.Value) return;
                uuid = v;
            }
        }


        public int FormNumber
        {
            get
            {
                if (vent == null) return wantform;

                // The event value is rounded by RoundWhole and then clamped into 0..int.MaxValue;
                // for example -3 becomes 0 and 3,000,000,000 becomes 2,147,483,647.
                decimal n = Environment.GetDecimal(vent.GetValueOf("$$149")).RoundWhole();
                return (n < 0M)
                    ? 0
                    : (n > int.MaxValue)
                    ? int.MaxValue
                    : Convert.ToInt32(n);
            }
            set
            {
                if (NoWrite("FormNumber")) return;
                if (wantform == value) return;
                wantform = value;
            }
        }


        public string Action
        {
            get
            {
                if (vent == null) return _wantaction;
                return Environment.GetString(vent.GetValueOf("$$150"));
            }
            set
            {
                if (NoWrite("Action")) return;
                if (_wantaction == value) return;
                // "Prepare" is refused and reported in Error, leaving the previous action in
                // place.
                if (value == "Prepare")
                {
                    Error = new Exception("The value 'Prepare' is a reserved system value for the Action property");
                    return;
                }
                _wantaction = value;
            }
        }

        public string CreatedBy
        {
            get
            {
                // Read-only. With an event the value comes from its "$$146" value; otherwise it
                // comes from the attached object's presentationDS:UserName, or is null when
                // neither exists.
                if (vent != null) return Environment.GetString(vent.GetValueOf("$$146"));
                if (attachedto == null) return null;
                return Environment.GetString(attachedto.GetValueOf("presentationDS:UserName"));
            }
            set
            {
                Error = new Exception("The CreatedBy property cannot be set.");
            }
        }


        public DateTime Modified
        {
            get
            {
                // Without an event this returns the pending value, which defaults to the UTC time
                // at which the Attachment was constructed.
                if (vent != null) return Environment.GetDate(vent.GetValueOf("$$148"));
                return wantmodified;
            }
            set
            {
                if (NoWrite("Modified")) return;
                wantmodified = value;
            }
        }


        public string Description
        {
            get
            {
                if (vent != null) return Environment.GetString(vent.GetValueOf("$$147"));
                return wantdescription;
            }
            set
            {
                if (NoWrite("Description")) return;
                wantdescription = value;
            }
        }


        public XElement Distribution
        {
            get
            {
                return dist;
            }
            set
            {
                if (NoWrite("Distribution")) return;
                if (value == null) value = new XElement("none");
                dist = value;
            }
        }


        /// <summary>
        /// Works after either kind of lookup, since uuid is filled both by a Guid result from
        /// Create and by assigning an event.
        /// </summary>
        public void Show()
        {
            if (!uuid.HasValue)
            {
                Error = new Exception("Lookup requires a UUID, either directly or indirectly from an Event value.");
                return;
            }

            if (LoadAndShow == null)
            {
                Error = new Exception("The LoadAndShow method has not been defined.");
                return;
            }

            LoadAndShow(uuid.Value);
        }


        /// <summary>
        /// The getter returns only the byte form or null; XmlData and StringData expose the text
        /// and XML views kept alongside it.
        /// </summary>
        public object Data
        {
            get
            {
                return data;
            }

            set
            {
                if (NoWrite("Data")) return;

                if (value == null)
                {
                    data = null;
                    xdata = null;
                    sdata = null;
                    return;
                }
                else if (value is string)
                {
                    // Strings are stored as UTF-8 bytes and also kept in sdata.
                    data = Encoding.UTF8.GetBytes(sdata = value.ToString());
                }
                else if (value is XElement || value is XDocument)
                {
                    // XML is serialized with ToString() into sdata and UTF-8 bytes; for an
                    // XDocument, xdata keeps its Root element.
                    data = Encoding.UTF8.GetBytes(sdata = value.ToString());
                    if (value is XElement) xdata = value as XElement;
                    else xdata = (value as XDocument).Root;
                }
                else if (value is byte[])
                {
                    // Raw bytes are stored as given, and the text and XML views are cleared.
                    data = value as byte[];
                    xdata = null;
                    sdata = null;
                    return;
                }
                else
                {
                    // An unsupported type leaves the previous payload in place.
                    Error = new Exception("Unable to read data from object of type " + value.GetType().Name);
                    return;
                }
            }
        }


        public XElement XmlData { get { return xdata; } }
        public string StringData { get { return sdata; } }


        public string FileDesc
        {
            get
            {
                return fdesc;
            }
            set
            {
                if (NoWrite("FileDesc")) return;
                fdesc = value;
            }
        }


        public string FileExt
        {
            get
            {
                return fext;
            }
            set
            {
                if (NoWrite("FileExt")) return;
                fext = value;
            }
        }


        /// <summary>
        /// Shared guard for setters: it returns true and sets Error once an event is attached or a
        /// create has succeeded.
        /// </summary>
        bool NoWrite(string pname)
        {
            if (vent != null || lookedup)
            {
                Error = new Exception("The property " + pname + " cannot be modified after a lookup/create has begun. Use Reset() to re-initialize the Attachment first.");
                return true;
            }
            return false;
        }


        /// <summary>
        /// Returns "yes" or "no" rather than a bool. CreateDelegate runs twice: first with
        /// PrepareOnly|DoNotStore as a dry run, where any non-null result means failure, then with
        /// MakeEventObject to perform the creation.
        /// </summary>
        public string Create()
        {
            if (vent != null || lookedup)
            {
                Error = new Exception("The method Create() cannot be called after a lookup/create has started.");
                return "no";
            }

            if (CreateDelegate == null)
            {
                Error = new Exception("The delegate for CreateAttachment has not been defined.");
                return "no";
            }

            object err = CreateDelegate(attachedto, data, fdesc, fext, wantmodified, dist, CreateAttachmentFlags.PrepareOnly|CreateAttachmentFlags.DoNotStore, null, wantdescription, wantform, _wantaction);
            if (err != null)
            {
                Exception e = err as Exception;
                if (e != null) Error = e;
                else Error = new Exception("Call to CreateDelegate failed with unknown error.");
                return "no";
            }

            // Creating reports "yes" for the duration of the second call, and finally clears it
            // even when the delegate throws.
            increate = true;
            object res = null;
            try
            {
                res = CreateDelegate(attachedto, data, fdesc, fext, wantmodified, dist, CreateAttachmentFlags.MakeEventObject, null, wantdescription, wantform, _wantaction);
            }
            catch (Exception e)
            {
                Error = e;
                return "no";
            }
            finally
            {
                increate = false;
            }

            if (res != null)
            {
                if (res is Exception)
                {
                    Error = res as Exception;
                    return "no";
                }
                // A Guid result only fills uuid, so getters keep returning pending values. A data
                // provider result goes through vent and repopulates uuid and attachedto. Either
                // way lookedup then locks the setters.
                if (res is Guid)
                {
                    uuid = (Guid)res;
                    lookedup = true;
                    return "yes";
                }
                if (res is CTDataProviderBase)
                {
                    vent = res as CTDataProviderBase;
                    lookedup = true;
                    return "yes";
                }
            }

            Error = new Exception("Unexpected value returned from CreateAttachment: " + (res == null ? "null" : res.ToString()));
            return "no";
        }


        /// <summary>
        /// Raised by CreateAsync after failures as well as success, so handlers must inspect Error
        /// to tell the outcomes apart.
        /// </summary>
        public event EventHandler<EventArgs> OnCreated;

        void FireOnCreated()
        {
            if (OnCreated != null)
                OnCreated(this, new EventArgs());
        }
            
        bool increate = false;

        public string Creating
        {
            get
            {
                return (increate ? "yes" : "no");
            }
        }


        /// <summary>
        /// Runs the same dry-run check as Create, then passes act as the callback of an
        /// AsyncMakeEventObject call. Result handling mirrors Create but ends by raising OnCreated
        /// instead of returning a value.
        /// </summary>
        public void CreateAsync()
        {
            if (vent != null || lookedup)
            {
                Error = new Exception("The method CreateAsync() cannot be called after a lookup/create has started.");
                FireOnCreated();
                return;
            }

            if (CreateDelegate == null)
            {
                Error = new Exception("The delegate for CreateAttachment has not been defined.");
                FireOnCreated();
                return;
            }

            object err = CreateDelegate(attachedto, data, fdesc, fext, wantmodified, dist, CreateAttachmentFlags.PrepareOnly | CreateAttachmentFlags.DoNotStore, null, wantdescription, wantform, _wantaction);
            if (err != null)
            {
                Exception e = err as Exception;
                if (e != null) Error = e;
                else Error = new Exception("Call to CreateDelegate failed with unknown error.");
                FireOnCreated();
                return;
            }

            // A call made while another asynchronous create is pending returns here without
            // raising OnCreated.
            if (increate) return;
            increate = true;

            Action<object> act = delegate(object res)
            {
                // Cleared before the result is examined, so OnCreated handlers already see
                // Creating as "no".
                increate = false;

                if (res != null)
                {
                    if (res is Exception)
                    {
                        Error = res as Exception;
                        FireOnCreated();
                        return;
                    }
                    if (res is Guid)
                    {
                        uuid = (Guid)res;
                        lookedup = true;
                        FireOnCreated();
                        return;
                    }
                    if (res is CTDataProviderBase)
                    {
                        vent = res as CTDataProviderBase;
                        lookedup = true;
                        FireOnCreated();
                        return;
                    }
                }

                Error = new Exception("Unexpected value returned from CreateAttachment: " + (res == null ? "null" : res.ToString()));
                FireOnCreated();
                return;
            };

            CreateDelegate(attachedto, data, fdesc, fext, wantmodified, dist, CreateAttachmentFlags.AsyncMakeEventObject, act, wantdescription, wantform, _wantaction);
        }


        /// <summary>
        /// Static, so one host-assigned delegate serves every Attachment instance.
        /// </summary>
        public static CreateAttachmentDelegate CreateDelegate = null;


        /// <summary>
        /// Does nothing once an event is attached or a create has succeeded, since the Data setter
        /// would then refuse the payload.
        /// </summary>
        public void Extract()
        {
            if (vent != null || lookedup) return;
            // The UUID is turned into its "N" string and parsed again; a missing UUID gives null
            // and records an error.
            Guid? g = GuidParsing.ToGuid(UUID, true);
            if (!g.HasValue)
            {
                Error = new Exception("Extract() requires a valid UUID");
                return;
            }

            object cer = ExtractGuid(g.Value);
            // The old payload is cleared before the result is checked, so a failed extraction
            // leaves Data null.
            Data = null;

            if (cer == null)
            {
                Error = new Exception("Unable to retrieve any data");
                return;
            }

            if (cer is Exception)
            {
                Error = cer as Exception;
                return;
            }

            // The result goes through the Data setter, so only strings, XML and byte arrays are
            // accepted.
            Data = cer;
        }



    }
}

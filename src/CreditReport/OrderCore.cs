/*
 * Wraps provider data for a credit order in bindable objects. Subject reads a person's names,
 * identifiers and links, and builds an Address over the same provider. Spouse and DomesticPartner
 * wrap each linked provider in a fresh Subject. SavedReport reads a stored report's summary
 * fields. OrderCore keeps one order's request and response state and raises change notifications,
 * and FindOrCreateBinding hands out one OrderCore per container Guid and serial.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Markup;
using CT;
using BriveRex;

namespace CreditReport
{
    #region Subject data
    public class Subject : BoundObject
	{
		public Address Address { get { return address; } }
		Address address = null;
		private BoundObject.BoundData<string> ln = new BoundObject.BoundData<string>("LastName","CT1934");
		private BoundObject.BoundData<string> fn = new BoundObject.BoundData<string>("FirstName","CT1932");
		private BoundObject.BoundData<string> ss = new BoundObject.BoundData<string>("SS","CT1935");
		private BoundObject.BoundData<string> cn = new BoundObject.BoundData<string>("CompanyName","CT1093");
		private BoundObject.BoundLink sp = new BoundObject.BoundLink("Spouse","FA5530");
		private BoundObject.BoundLink dompart = new BoundObject.BoundLink("DomesticPartner", CTDatRef.Join(new string[] { "FA5529", "CT14675" }));
		private BoundObject.BoundData<string> pub = new BoundObject.BoundData<string>("PublicString","$$19");
		/// <summary>
		/// Kept so that Subjects built for linked people notify the same handler as this one.
		/// </summary>
		private System.Action otheract;
		public Subject(CTDataProviderBase b, System.Action other) 
		: base(b, other) 
		{ 
			otheract = other;
			// Address shares this subject's provider and handler, so its fields read the same
			// record.
			address = new Address(b,other); 
			ln.within=fn.within=ss.within=cn.within=sp.within=dompart.within=pub.within=this;
		}
		public string LastName 
		{ 
			get { return ln.Value; }
			// Assignments are accepted and discarded, so bindings can be two-way without writing
			// back.
			set {} // can move to provider, but we don't want it to.
		}
		public string FirstName 
		{
			get { return fn.Value;}
			set {} // can move to provider, but we don't want it to.
		}
		public string SS 
		{
			get { return ss.Value; }
			set {} // can move to provider, but we don't want it to.
		}
		public string CompanyName
		{
			get { return cn.Value; }
		}
		public Subject Spouse
		{
			// Each read builds a new Subject; compare results with SameSubject or Equals, which
			// look at providers, not with reference equality.
			get { var now = sp.Value; if (now==null) return null; return new Subject(now, otheract); }
			set {} // not ready to write this to the provider.
		}
		public Subject DomesticPartner
		{
			get { var now = dompart.Value; if (now==null) return null; return new Subject(now, otheract); }
			set {} // not ready to write this to the provider.
		}
		
		public string PublicString
		{
			get { return pub.Value; }
		}
		/// <summary>
		/// Two nulls are the same subject; one null against one non-null is not, because Equals
		/// returns false for a null argument.
		/// </summary>
		public static bool SameSubject(Subject a, Subject b) { if (a==null) return b==null; return a.Equals(b); }
	}
	#endregion
	#region SavedReport (object wrapper over MspData)
	/// <summary>
	///    a wrapped report that's been hydrated from the mspdata by the 
	///    query searches we do against it.
	/// </summary>
	public class SavedReport : BoundObject
	{
		/// <summary>
		/// Bound to the same provider path as Subject's PublicString, and public unlike the other
		/// fields here.
		/// </summary>
		public BoundData<string> general = new BoundData<string> ("General", "$$19");
		private BoundData<string> submitter = new BoundData<string> ("Submitter","RT11987");
		private BoundData<string> vendor = new BoundData<string> ("Vendor","RT3800");
		private BoundData<string> id = new BoundData<string>("CreditReportIdentifier","CT4056");
		/// <summary>
		/// The date comes from Convert.ChangeType on the provider's value, so its format has to be
		/// one that ChangeType can convert to DateTime.
		/// </summary>
		private BoundData<DateTime> adate = new BoundData<DateTime>("DateSubmitted","CT9353");
		public SavedReport(CTDataProviderBase b, System.Action other) 
		: base(b, other) 
		{ 
			general.within=submitter.within=vendor.within=id.within=adate.within=this;
		}
		public string General { get { return general.Value; } }
		/// <summary>
		/// Reading ToString goes through the provider via General, and so can start a lazy fetch.
		/// </summary>
		public override string ToString() { return General; }
		public string Submitter { get { return submitter.Value; } }
		public string Vendor { get { return vendor.Value; } set { vendor.Value=value; } }
		public string CreditReportIdentifier { get { return id.Value; } }
		public DateTime DateSubmitted { get { return adate.Value; } }
	}
	#endregion
    #region ORDERBINDING associates the response and request data
    public class OrderCore : PropertyNotifier
    {
		internal string request_data 
        { 
            get { return requestdata;} 
            set 
            { 
                // Changing either payload raises notifications for every property through Ding,
                // not just this one.
                if (string.Equals(requestdata, value)) return; requestdata = value; Ding(); 
            }
        }
		internal string response_data 
        { 
            get { return responsedata;} 
            set 
            { 
                if (string.Equals(responsedata,value)) return; 
                responsedata = value; 
                Ding(); 
            }
        }
		// trick for holding the ParsedResponse in the binding, for later use by the downstream handlers.
		internal XElement response_xml 
        { 
            get { return _responsexml; } 
            // A change is detected by reference only, so assigning a different but identical
            // XElement still notifies.
            set { if (object.ReferenceEquals(_responsexml,value)) return; _responsexml=value; Ding(); }
        }
		internal XElement finalxml 
        { 
            get { return _finalxml; } 
            set 
            { 
                if (object.ReferenceEquals(_finalxml,value)) return; 
                _finalxml=value; 
                Ding(); 
            }
        }
        internal bool CanSubmit 
        { 
            get { return cachedCanExecuteSave; } 
            // Unlike the payload setters, this raises only the CanSubmit notification.
            set { if (CanSubmit == value) return; cachedCanExecuteSave = value;  _Raise("CanSubmit"); } 
        }
		// walk us through the steps of the request
		internal string Stage 
        { 
            get { return _stage; } 
            set { if (string.Equals(_stage, value)) return; _stage = value; _Raise("Stage"); } 
        }
		internal string Error 
        { 
            get { return error; } 
            set { if (string.Equals (error, value)) return; error = value; _Raise ("Error"); } 
        }
		/// <summary>
		/// Ding is the shared full refresh used by the payload and submission setters.
		/// </summary>
		public void Ding() { raiseall(); }
        internal ObservableCollection<string> ReasonsAgainst 
        { 
            get 
            {
                return reasonsagainst;
            } 
        }
		internal bool insubmission 
        { 
            get { return _insubmission; } 
            // Entering or leaving submission refreshes every property, since other displayed state
            // depends on it.
            set { if (value == insubmission) return; _insubmission = value; Ding(); } 
        }
		public bool SuppressSend = false;
		public bool SuppressStore = false;
        internal IAsyncResult pending_receive = null;
        internal IAsyncResult pending_connect = null;
        internal string vendordtddata = null;
        /// <summary>
        /// Static and shared across all orders; FindOrCreateBinding takes a lock on it before
        /// reading or adding.
        /// </summary>
        public static Dictionary<string, OrderCore> bindings = new Dictionary<string, OrderCore>();

        private string requestdata = null;
        private string responsedata = null;
        private XElement _responsexml = null;
        private XElement _finalxml = null;
        private bool cachedCanExecuteSave = false; 
        private string _stage = null;
        private string error = null;
        private ObservableCollection<string> reasonsagainst = new ObservableCollection<string>();
        private bool _insubmission = false;

        public static OrderCore FindOrCreateBinding(CTDataProviderBase b)
        {
            // A missing provider, blank serial, missing container or empty container Guid each
            // give null, and no entry is created.
            if (b == null) return null;
            string cr = b.SafeSerial;
            if (string.IsNullOrEmpty(cr)) return null;
            if (b.MyContainer == null) return null;
            Guid g = b.MyContainer.GetKey<Guid>();
            if (g == Guid.Empty) return null;
            // Key is the container Guid as 32 lowercase hex digits, a dot, then the serial; serial
            // "7" gives "<32 hex>.7".
            string key = g.ToString("N").ToLower() + "." + cr;
            OrderCore res;
            // The lookup and insert share one lock, so concurrent callers with the same key get
            // the same OrderCore.
            lock (bindings)
                if (!bindings.TryGetValue(key, out res))
                    bindings[key] = res = new OrderCore();
            return res;
        }

    }

    #endregion

}

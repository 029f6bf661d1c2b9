using CT.Properties;
using CommonExtensions;
using Deadlock;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Threading;

namespace CT
{
	public interface IRaisePropertyChanged
	{
        void RaisePropertyChanged(string propertyname);
	}

	public interface IHandle : IMarkDirty
	{
		// call, informing some part of the code participating in the handle that a particular object has been visited
		// -- part of tracking access to individual elements of the data in a handle visit
		void Visited(object obj,string path);
		bool Anticipate { get; set; }
		Action Changed { get; set;}
		Action Ready { get; set;}
		Action FastChanged { get; set;}
		bool Locked { get; set; }
		bool Scented { get; set; }
	}

	public interface IMarkDirty
	{
		void SetDirty();
		void Validate();
		void SetDirtyAndClear();
		bool Async { get; }
		bool Indeterminate { get; set; }
	}

	/// <summary>
	/// Severity rises with the number, so codes can be compared by order.
	/// </summary>
	public enum TroubleCode
	{
		None = 0, // no trouble
		Changed=10,
		Warning = 20, // will trigger advisor display
		SignDisclose = 25, // changes the effect of a Sign Retention transaction
		Waived = 30, // an exception has been granted
		Error = 40, // a change is needed
		Fatal = 50, // the trouble notification is fatal to the graph
		Undetermined = 100,
		// Finer codes that trouble sources give, placed on the same scale of severity
		Questionable = 15,
		OrdinalAlreadyAssigned = 21,
		AskUser = 22,
		OrdinalNoncontig = 23,
		OrdinalOutOfOrder = 24,
		OrdinalInductionMissing = 26,
		NoFonts = 27,
		DRMSecured = 28,
		Missing = 35,
		NoData = 42,
		Infected = 44,
		PartiallyDeleted = 45,
		Contagious = 46,
		RemovedDocSpots = 47,
		CantFix = 48,
		// Names that callers use for the codes above
		NoError = None,
		IsWarning = Warning,
		InError = Error,
		ERROR = Error,
		SEVERE = Fatal,
		Lethal = Fatal,
	}

	[Flags]
	public enum SetFlags : ulong
	{
		Dispatch =0, // default, no other flags set
		WaitResult = 1, // don't set the value until the caller can get the affected result
		// independent spreads

		// critical change spreads
		IndexCritical = 1 | 2, // guarentee the index files are updated before writing the new data, implies wait result 
		Critical = 1 | 2 | 4, // guarentee the index files and critical indices are updated before returning, implies wait result
		NoCopyOnDemand = 8, // add COD only if the data is not already claimed

		Explicit =16, // the caller wants this write event flowed to every place that might want the data

		Lock =32, // Lock Bit -- applies to the specific object being set -- takes effect even if the set fails or isn't done yet
		UnLock =64, // UnLock bit -- as above -- only the user that holds the lock can unlock it
		Invalidate =128, // apply to the tran or its ancestors
		ByDH = 256,
		ByUser = 512,
		Anticipate = 1024,
		ProhibitEnum = 2048,
		__ProbeOnly = 4096,
		/// <summary>
		/// Probe is WaitResult plus __ProbeOnly, i.e. 1 + 4096.
		/// </summary>
		Probe = 4097, // just 1 and the max probes depth bit
		Remove = 8192,
		SuppressBusinessRules = 16384,
		// Bits that the data spaces read; a name passed only with a bit ObjNode tests carries that bit too (JustProbeMatches, EvalOnFailure)
		SuppressNotify = 1UL << 15,
		Create = 1UL << 16,
		NoAutoCreate = 1UL << 17,
		Recursed = 1UL << 18,
		AllowSuspicious = 1UL << 19,
		Probe_noExpandSuggest = 1UL << 20,
		Probe_noExpandNotSuggest = 1UL << 21,
		Probe_newFolderIndicated = 1UL << 22,
		DemandEntire = 1UL << 23,
		ZeroOnMismatch = 1UL << 24,
		CheckDataEntryRules = 1UL << 25,
		CheckSystemRules = 1UL << 26,
		NoFilter = 1UL << 27,
		RestructOnly = 1UL << 28,
		NoAutoPad = 1UL << 29,
		CTResetsGeoState = 1UL << 30,
		CTAlsoSetParentsOfThisNode = 1UL << 31,
		Init = 1UL << 32,
		NativeRequired = 1UL << 33,
		Notify = 1UL << 34,
		Emulation = 1UL << 35,
		Add = 1UL << 36,
		CreatePath = 1UL << 37,
		IgnoreBlankValue = 1UL << 38,
		Force = 1UL << 39,
		Clone = 1UL << 40,
		Append = 1UL << 41,
		Transfer = 1UL << 42,
		Preset = 1UL << 43,
		NoInvoke = 1UL << 44,
		NoRefresh = 1UL << 45,
		UseSet = 1UL << 46,
		Uncorrected = 1UL << 47,
		SkipMockVal = 1UL << 48,
		ShouldDispatch = 1UL << 49,
		PreSerialize = 1UL << 50,
		PlanToRefreshNow = 1UL << 51,
		OldMethod = 1UL << 52,
		NoWarningDialog = 1UL << 53,
		NoFocusChange = 1UL << 54,
		JustProbeMatches = __ProbeOnly | 1UL << 55, // a probe: ObjNode tests __ProbeOnly
		FromScript = 1UL << 56,
		EvalOnFailure = ByDH | 1UL << 57, // passed only with DataH's presets: ObjNode tests ByDH (never over a user's value)
		DoesInvalidate = Invalidate, // ObjNode's invalidate-only flag (the value is not written)
		DoParse = 1UL << 59,
		AnyCase = 1UL << 60,
		AutoPopulate = 1UL << 61,
		AutoAddChild = 1UL << 62,
		RawLiteral = 1UL << 63, // SetValueOf "e": the value is set as given
		// Names that callers use for the same bits
		None = Dispatch,
		Default = Dispatch,
		DefaultNoSignals = ByUser, // an input's set (BriveRex binding): the user's, as ObjNode and init:'s allowed flags (0x217) test
		Quiet = SuppressNotify,
		Silent = SuppressNotify,
		DontTell = SuppressNotify,
		Unlock = UnLock,
		LockMine = Lock,
		UnlockMine = UnLock,
		WhereLock = Lock | UnLock,
		ForceLock = Force | Lock,
		ForceUnlock = Force | UnLock,
		Anticipated = Anticipate,
		Delete = Remove,
		Enforce = Force,
		// Flags that callers only ever pass together
		MarkDirty = Notify,
		IgnoreReadOnly = IgnoreBlankValue,
		JustProbeExpandOnPathFailure = JustProbeMatches,
		EvalShortCircuitFailures = EvalOnFailure,
		RequireVariance = ShouldDispatch,
		ShouldComputeIfWasntSetThisTime = ShouldDispatch,
		// there are other bits in the "max probe depth" section
	}

	public interface IContactPoint
	{
		string Description { get; }
		string Name { get; }
		bool Selected { get; set; }
		void OnModified(IMarkDirty m);
		string ContactStatus { get; }
		string Address { get; }
		string ChannelType { get; }
		string ChannelAddress { get; }
		string FacialImage { get; }
		string PathInfo { get; }
	}

	/// <summary>
	/// Signature matches ILookupTran.SpecialData, so a lookup can forward to one of these.
	/// </summary>
	public delegate object DataSpecialization(string name, System.Collections.IEnumerable args, object ctxt, IHandle notif);

	public interface ILookupTran
	{
		ITran LookupTran(string sym);
		bool VerifyProfile(string sym);
		string Target { get; }
		object SpecialData(string name, System.Collections.IEnumerable args, object ctxt, IHandle notif);
	}

	public interface IUserManager
	{
		User[] GetUsers(IMarkDirty m, object key);
		void CreateAccount(string loginname, string company, Action<Exception> onerror, Action<int> onsuccess);
	}

	public interface ILookupSymbol
	{
		ISymbol LookupSymbol(IHandle h, string sym);
		ISymbol SymbolFor(IHandle h, string nmsppathfinal);
	}

    public interface IDirty
    {
        bool Dirty { get; }
        /// <summary>
        /// Clears the dirty state while still notifying watchers through m.
        /// </summary>
        void Access(IMarkDirty m); // reset dirty, but notify watchers
    }

	public interface IMarkDirtyPassThru
	{
		Action PassThru { get; }
	}

	public interface ICleanCalc // optional interface implementation by IDirty
	{
		bool NeedsCleaning { get; }
		void CleanCalc();
	}

	public interface IRestartableResource
	{
		bool Restart();
		bool Refresh(string subcomponent);
		string Inspect();
		string InspectItem(string subcomponent);
		string Source { get; }
	}

	public interface ITrackedJobImpl
	{
		bool SupportsScheduling { get; }
		bool CanDispatch { get; }
		bool Init();
		object InitializeScheduling(Action n, TrackedJob.Urgency urge);
		object GetMainThreadTimer(int milli, bool repeat);
		void SetMainThreadTimerAction(object t, TrackedJob tj);
		void StartMainThreadTimer(object t);
		void TransferMainThreadTimerInfo(object from, object to);
		bool StopMainThreadTimer(object mytimer);
		bool GeneralIsInMainThread();
		T GetInMainThread<T>(Func<T> f);
	}

	public interface ISignData : ISignCapture
	{
		string datestring { get; }
		DateTime? when { get; }
		bool issigned { get; }
		string by { get; }
		bool esigned { get; }
		string seal { get; }
		string biometric { get; }
		bool isbiometric { get; }
	}
	public interface ISignCapture
	{
		int pagenumber { get; }
		string ordinal { get; }
		// the general case is that the sig kind might be more involved than the blip cap
		double[] ink { get; }
		double[] datebox { get; }
		string datefmt { get; }
		string description { get; }
		string identityKey { get; }
	}

	public interface ICTPrintJob
	{
		Exception Error { get; }
		bool Cancelled { get; } // means that the handler stopped processing the job
		bool Final { get; } // a different kind of "cancel" -- the last message received about the print job
		string lastStatusBeforeCancel { get; }
		/// <summary>
		/// A job carries either XPS or PDF content, never both.
		/// </summary>
		byte[] XpsData { get; } // if not null or empty, the content of the print in XPS writable to file or able to go to a device
		byte[] PDFData { get; } // if not null or empty, the content of the print in PDF
		// no one can treat the above as both
		bool XpsSignatures { get; } // a control to set whether to use XPS signatures, this is an override
		XElement XpsDataCapture { get; } // if used, this gets modified if signatures are taken
		bool BeingStaged { get; } // the job was started, but then re-entered the standby queue

		void Terminate();
		string suggestedfilename { get; }
	}

	public interface IFolder
	{
		long IdSync { get; }
		Guid UUIDAbs { get; }
		bool Seed { get; }
		bool CheckedOutAbs { get; }
		long CheckedOutByAbs { get; }
		string CheckedOutBySessionAbs { get; }
		long CreatorSync { get; }
		string target { get; }
		long CompanySync { get; }
		DateTime CreatedAbs { get; }
		DateTime? NextActionAbs { get; }
		bool? FolderViableAbs { get; }
		long Length { get; }
		bool LoadedAbs { get; }
	}

	public interface ISymbol
	{
		int Identifier { get; }
		string Extension { get; }
		bool isstring { get; }
		bool isnumeric { get; }
		bool isdate { get; }
		bool islist { get; }
		bool isxml { get; }
		bool isform { get; }
		ITran Owner { get; }
		string Target { get; }
		int CharLimit { get; }
		int FractionLimit { get; }
		char EntryType { get; }
		string SName { get; }
		object DefaultValue { get; }
		bool CanEdit { get; }
		bool IsContextFree { get; }

		object[] GetResultPaths(object resolver);
		object Property(IMarkDirty m, string key);
		string ItemStream { get; }
	}

	/// <summary>
	/// CT unit of decision help. Sent across the network so that the serial numbers mean something.
	/// </summary>
	public interface ITran
	{
		int Identifier { get; }
		string Extension { get; }
		string Description { get; }
		bool DerivedFrom(ITran basetran);
		bool MayContain(ISymbol symbol); // Can objects of the symbol type we control, contain objects from the symbol type passed
		string Target { get; }
		ISymbol PublicSymbol { get; }
		ISymbol Backbone { get; }
		ISymbol LookingAtYou { get; } // NumberedForms only
	}

	public interface INumberedForm
	{
		int NumberAsForm { get; }
	}

	/// <summary>
	/// Adds bulk replacement of the list contents from a source sequence.
	/// </summary>
	public interface IUpdateable<T> : IList<T> // name term changed to IList, June 2011
	{
		bool TransferFrom(IEnumerable<T> source);
	}

	public interface IFormSource
	{
        void DirectlyActivate(int number, bool? how);
        bool WouldActivate(int number, bool? how);
        IEnumerable<IPullPropertySource> FinalOrder(IMarkDirty m);
        IEnumerable<IPullPropertySource> GuestOrder(IMarkDirty m);
        IPullPropertySource Request(IHandle h, int n);
	}

	public interface IOneShot
	{
        bool Add(Action a);
	}

	public interface IPullPropertySource
	{
		object Pull(IMarkDirty m, string propertyname);
	}

	public interface IAudit
	{
		string Who { get;} // may contain an explicit machine name, publisher, or portal
		DateTime? When { get;}
		string N { get;} // e-signature line
	}

    public interface ICTDate // ExportSchedule uses this to get different stated dates (which differ in the report specification)
    {
        DateTime? GetDate();
    }

	public interface IPubSub
	{
		/// <summary>
		/// Handlers receive the published object, the channel name and a long value.
		/// </summary>
		void Subscribe<T>(string channel, Action<T,string,long> handler);
		void UnSubscribe<T>(string channel, Action<T,string,long> handler);
		void Publish (string channel, object ob);
	}
}

namespace CommonExtensions
{
	public interface ICTApp
	{
		NameValueCollection GetStartupParams();
		string StartProcessImpl(IEnumerable<string> flags, string command, IEnumerable<string> args);
		void Restart();
	}

	public interface IShova
	{
		string DataValue { get; }
		string ShowValue { get; }
		bool NonConforming { get; }
	}

	public interface ITopLevel
	{
		void Close();
		void Maximize();
		void Normalize();
		bool IsMinimized { get; }
		bool IsMaximized { get; }
		bool RestartRequested { get; set; }
		bool RestartAfterUpdate { get; set; }
		NameValueCollection RestartParams { get; set; }
		void FinalClose();
		void Show();
		void Hide();
		void Alert();
		string IconPath { get; set; }
		List<TerminationPoint> RegisteredTerminations { get; }
	}
}

namespace DoScript
{
	public interface ICTDataProviderDefault
	{
		object DefaultContext { set; }
	}

	public interface IDoEnvironment
	{
		object DataContext { get; }
		object this[string key] { get; set; }
		CT.IHandle FullHandle { get; }
		object CallProto(string name, object[] actuals);
		bool DataNotReady { get; set; }
	}
}

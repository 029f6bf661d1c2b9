using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using CT;
using CT.Net;
using Newtonsoft.Json;
using MeldeTro;
using AgentData;

namespace BankBoxPortal
{
    public class Folder : PropertyNotifier, IFolder
    {
        PullField<session> pullf_iface = new PullField<session>();
        public PullField<long> pullf_id = new PullField<long>();
        public PullProperty<bool> pull_namevalid = new PullProperty<bool>();
        public PullField<string> pullf_name = new PullField<string>();
        public PullProperty<string> pull_name = new PullProperty<string>();
        /// <summary>
        /// Held outside any pull. Only ProposedName reads or writes it, and a change raises just
        /// "ProposedName".
        /// </summary>
        string _proposed = null;
        bool inrename = false;
        public PullField<Guid> pullf_uuid = new PullField<Guid>(Guid.Empty);
        internal PullField<bool> pullf_seed = new PullField<bool>();
        XElement _xdata = null;
        /// <summary>
        /// This flag, like fetching, checkingout, checkingin and postingnew, is built with
        /// MarkDirty.DoNothing and raises no property of its own. Its value reaches listeners only
        /// through an explicit raiseall in a setter or through derived pulls that read it, such as
        /// pull_state, pull_loaded and pull_checkedout.
        /// </summary>
        PullField<bool> pullf_fieldscurrent = new PullField<bool>() { MainThreadNotify = MarkDirty.DoNothing };
        string _error = string.Empty;
        string _status = string.Empty;
        PullField<long> pullf_checkedoutby = new PullField<long>();
        PullProperty<User> pull_lockerob = new PullProperty<User>();
        PullField<string> pullf_session = new PullField<string>();
        PullField<long> pullf_creator = new PullField<long>();
        PullField<long> pullf_proposedcompany = new PullField<long>();
        public PullProperty<User> pull_ownerobject = new PullProperty<User>();
        public PullProperty<int> pull_effectivecompany = new PullProperty<int>();
        PullProperty<string> pull_companyname = new PullProperty<string>();
        PullProperty<string> pull_companytitle = new PullProperty<string>();
        /// <summary>
        /// A single shared Logo. compute_companylogourl overwrites its companyid every time it
        /// runs, and RefreshLogo calls its Update.
        /// </summary>
        Logo mylogo = new Logo();
        PullProperty<object> pull_companylogourl = new PullProperty<object>();
        string _target = null;
        PullField<long> pullf_company = new PullField<long>();
        /// <summary>
        /// Holds the construction time until Read assigns createdon. Read sets DateTime.MinValue
        /// when that attribute is missing or unparseable.
        /// </summary>
        public PullField<DateTime> pullf_created = new PullField<DateTime>(DateTime.Now);
        public PullField<DateTime?> pullf_nextaction = new PullField<DateTime?>();
        public PullField<bool?> pullf_viable = new PullField<bool?>();
        long _length = 0;
        PullField<bool> pullf_fetching = new PullField<bool>() { MainThreadNotify = MarkDirty.DoNothing };
        PullField<bool> pullf_loaded = new PullField<bool>();
        public PullProperty<bool> pull_loaded = new PullProperty<bool>();
        PullProperty<bool> pull_checkedout = new PullProperty<bool>();
        PullProperty<bool> pull_checkedouttoother = new PullProperty<bool>();
        PullProperty<string> pull_checkoutdetails = new PullProperty<string>();
        PullField<bool> pullf_checkingout = new PullField<bool>() { MainThreadNotify = MarkDirty.DoNothing };
        PullField<bool> pullf_checkingin = new PullField<bool>() { MainThreadNotify = MarkDirty.DoNothing };
        PullProperty<bool> pull_checkedouttome = new PullProperty<bool>();
        PullField<bool> pullf_postingnew = new PullField<bool>() { MainThreadNotify = MarkDirty.DoNothing };
        PullProperty<string> pull_state = new PullProperty<string>();
        public PullProperty<DateTime> pull_accessed = new PullProperty<DateTime>(DateTime.MinValue);
        public session iface { get { return pullf_iface.Look; } set { pullf_iface.Set(value); raiseall(); } }
        /// <summary>
        /// The constructor is private, so this is how a Folder is made. The default id 0 means no
        /// server storage, which lets New become true once a UUID and an interface are set.
        /// </summary>
        public static Folder CreateIsolated(long id = 0) { return new Folder(id); }

        /// <summary>
        /// Pulls must run before Id is assigned, so that pullf_id already has CheckId as its
        /// notifier when the first value is set.
        /// </summary>
        Folder(long id)
        {
            DataReady = null;
            DataError = null;
            Pulls();
            Id = id;
        }

        /// <summary>
        /// Connects each raw field to its Check method, and each derived property to its compute_
        /// generator and Check method. pull_greenstar, pull_redstar and pull_todos are declared
        /// near the end of the class, but as field initializers they already exist when the
        /// constructor calls this.
        /// </summary>
        void Pulls()
        {
            pullf_checkedoutby.MainThreadNotify = CheckCheckedOutBy;
            pullf_company.MainThreadNotify = CheckCompany;
            pullf_created.MainThreadNotify = CheckCreated;
            pullf_id.MainThreadNotify = CheckId;
            pullf_nextaction.MainThreadNotify = CheckNextAction;
            pullf_creator.MainThreadNotify = CheckCreator;
            pullf_proposedcompany.MainThreadNotify = CheckProposedCompany;
            pullf_seed.MainThreadNotify = CheckSeed;
            pullf_session.MainThreadNotify = CheckCheckedOutBySession;
            pullf_uuid.MainThreadNotify = CheckUUID;
            pullf_viable.MainThreadNotify = CheckFolderViable;

            pull_accessed.generate = compute_accessed;
            pull_accessed.MainThreadNotify = CheckAccessed;

            pull_checkedout.generate = compute_checkedout;
            pull_checkedout.MainThreadNotify = CheckCheckedOut;

            pull_checkedouttome.generate = compute_checkedouttome;
            pull_checkedouttome.MainThreadNotify = CheckCheckedOutToMe;

            pull_checkedouttoother.generate = compute_checkedouttoother;
            pull_checkedouttoother.MainThreadNotify = CheckCheckedOutToOther;

            pull_checkoutdetails.generate = compute_checkoutdetails;
            pull_checkoutdetails.MainThreadNotify = CheckCheckoutDetails;

            pull_companylogourl.generate = compute_companylogourl;
            pull_companylogourl.MainThreadNotify = CheckCompanyLogoUrl;

            pull_companyname.generate = compute_companyname;
            pull_companyname.MainThreadNotify = CheckCompanyName;

            pull_companytitle.generate = compute_companytitle;
            pull_companytitle.MainThreadNotify = CheckCompanyTitle;

            pull_effectivecompany.generate = compute_effectivecompany;
            pull_effectivecompany.MainThreadNotify = CheckEffectiveCompany;

            pull_greenstar.generate = compute_greenstar;
            pull_greenstar.MainThreadNotify = CheckGreenStar;

            pull_loaded.generate = compute_loaded;
            pull_loaded.MainThreadNotify = CheckLoaded;

            // pull_lockerob and pull_namevalid get DoNothing as their notifier, so no property
            // name is raised when either one changes.
            pull_lockerob.generate = compute_lockerob;
            pull_lockerob.MainThreadNotify = MarkDirty.DoNothing;

            pull_name.generate = compute_name;
            pull_name.MainThreadNotify = CheckName;

            pull_namevalid.generate = compute_namevalid;
            pull_namevalid.MainThreadNotify = MarkDirty.DoNothing; ;

            pull_ownerobject.generate = compute_ownerobject;
            pull_ownerobject.MainThreadNotify = CheckOwnerObject;

            pull_redstar.generate = compute_redstar;
            pull_redstar.MainThreadNotify = CheckRedStar;

            pull_state.generate = compute_state;
            pull_state.MainThreadNotify = CheckState;

            pull_todos.generate = compute_todos;
            pull_todos.MainThreadNotify = CheckTodos;
        }

        /// <summary>
        /// Goes through the Error setter. An unchanged message raises nothing, and a new one calls
        /// raiseall.
        /// </summary>
        public void SetError(string e) { Error = e; }
   

        void CheckId() { _Raise("Id"); }
        /// <summary>
        /// Returns early when the value equals the stored id, so re-reading the same appid raises
        /// nothing. A real change calls raiseall because Name, Accessed and New depend on the id.
        /// </summary>
        public long Id { get { return pullf_id.Get(); } set { if (value == IdSync) return; pullf_id.Set(value); raiseall(); } }
        public long IdSync { get { return pullf_id.Look; } }
        /// <summary>
        /// Rejects names made only of whitespace, while NameValid rejects only null or empty. A
        /// name of three spaces therefore gives NameValid true but pull_namevalid false.
        /// </summary>
        bool compute_namevalid(IMarkDirty m) { return !string.IsNullOrWhiteSpace(pullf_name.Get(m)); }
        public bool NameValid { get { return !string.IsNullOrEmpty(pullf_name.Look); } }

        void CheckName() { _Raise("Name"); }
        /// <summary>
        /// When no name is stored, falls back on identity: id 42 gives "Folder Id 42", id 0 with an
        /// empty UUID gives "Empty Folder", and id 0 with any other UUID gives "Nameless Folder".
        /// </summary>
        string compute_name(IMarkDirty m)
        {
            string n = pullf_name.Get(m);
            if (!string.IsNullOrEmpty(n)) return n;

            long id = pullf_id.Get(m);
            if (id > 0) return "Folder Id " + id;
            Guid u = pullf_uuid.Get(m);
            if (u == Guid.Empty) return "Empty Folder";
            return "Nameless Folder";
        }
        public string Name { get { return pull_name.Get(); } }
        /// <summary>
        /// Plain rename-editing state kept outside the pulls. Neither this setter nor Renaming
        /// writes pullf_name, so Name does not change until pullf_name itself is set.
        /// </summary>
        public string ProposedName
        {
            get { return _proposed; }
            set { if (string.Equals(_proposed, value)) return; _proposed = value; _Raise("ProposedName"); }
        }
        public bool Renaming
        {
            get { return inrename; }
            set { if (inrename == value) return; inrename = value; _Raise("Renaming"); }
        }

        void CheckUUID() { _Raise("UUID"); }
        public Guid UUIDAbs { get { return pullf_uuid.Look; } }
        public Guid UUID { get { return pullf_uuid.Get(); } set { if (UUIDAbs == value) return; pullf_uuid.Set(value); raiseall(); } }
        /// <summary>
        /// Empty means no UUID has been assigned or parsed yet. New, LoadTaskAsync,
        /// CheckOutTaskAsync and CheckInTaskAsync all test for this.
        /// </summary>
        public bool UUIDEmpty { get { return UUIDAbs == Guid.Empty; } }

        void CheckSeed() { _Raise("Seed"); }
        public bool Seed { get { return pullf_seed.Get(); } }

        /// <summary>
        /// Any len below 1 succeeds, even with no data. Otherwise only the presence of Data
        /// matters, so DataAtLeast(1) and DataAtLeast(1000) give the same result.
        /// </summary>
        /// <summary>Data levels for DataAtLeast.</summary>
        public static class ElementLevel { public const int AboveFields = 8; }
        public bool DataAtLeast(int len)
        {
            if (len < 1) return true;
            if (_xdata != null) return true;
            return false;
        }
        public XElement Data
        {
            get
            {
                return _xdata;
            }
            set
            {
                // A reference-equal value returns without work. A non-null element replaces UUID
                // with its uuid attribute, so an element without that attribute resets UUID to
                // Guid.Empty. Assigning null keeps the current UUID, and raiseall runs in both
                // cases.
                if (_xdata == value) return;
                _xdata = value;
                if (_xdata != null)
                {
                    Guid UU = Guid.Empty;
                    XAttribute uuat = _xdata.Attribute("uuid");
                    if (uuat != null)
                    {
                        UU = uuat.Value.ToGuidOrEmpty();
                    }
                    UUID = UU;
                }
                raiseall();
            }
        }
        /// <summary>
        /// pullf_fieldscurrent raises nothing on its own, so this setter calls raiseall. Read sets
        /// it true once a summary with a nonzero appid is applied, and the checkout-derived values
        /// stay false until then.
        /// </summary>
        public bool fieldsCurrent { get { return pullf_fieldscurrent.Look; } set { if (fieldsCurrent == value) return; pullf_fieldscurrent.Set(value); raiseall(); } }
        public string Error
        {
            get { return _error; }
            // A change calls raiseall rather than raising one name, because HasError is derived
            // from Error and raises nothing itself.
            set { if (string.Equals(_error, value)) return; _error = value; raiseall(); }
        }
        public bool HasError { get { return !string.IsNullOrEmpty(Error); } }

        public string Status
        {
            get { return _status; }
            // Only "Status" is raised. Read overwrites it on every call with whatever AttributeVal
            // returns, even when the attribute is missing.
            set { if (string.Equals(Status, value)) return; _status = value; _Raise("Status"); }
        }

        void CheckCheckedOutBy() { _Raise("CheckedOutBy"); }
        public long CheckedOutBy
        {
            get
            {
                return pullf_checkedoutby.Get();
            }
            set
            {
                // The background job reads CheckedOutByUser only so the user lookup runs off the
                // calling thread; the returned name is discarded.
                pullf_checkedoutby.Set(value);
                TrackedJob.RunAsync(() => { string u = CheckedOutByUser; });
            }
        }
        public long CheckedOutByAbs { get { return pullf_checkedoutby.Look; } }

        /// <summary>
        /// Convert.ToInt32 throws OverflowException for ids outside the int range. Ids of zero or
        /// below give a null user from obtainuser.
        /// </summary>
        User compute_lockerob(IMarkDirty m)
        {
            long p1 = pullf_checkedoutby.Get(m);
            return obtainuser(m, Convert.ToInt32(p1)); 
        }

        /// <summary>
        /// Reads the checkout id with Look, so only the user lookup goes through h. Id 0 gives
        /// null, id 17 with no matching user gives "User 17", and a found user gives its
        /// NonBlankUserName.
        /// </summary>
        public string compute_checkedoutbyuser(IMarkDirty h)
        {
            long p = pullf_checkedoutby.Look;
            if (!(p > 0)) return null;
            User U = obtainuser(h, Convert.ToInt32(p));
            if (U == null) return "User " + p;
            return U.NonBlankUserName;
        }

        public string CheckedOutByUser
        {
            get
            {
                // Passes ForceWait.Handle, as the Abs accessors do, instead of reading through a
                // PullProperty.
                return compute_checkedoutbyuser(ForceWait.Handle);
            }
        }

        void CheckCheckedOutBySession() { _Raise("CheckedOutBySession"); }
        /// <summary>
        /// The checkout's session value. compute_checkedouttome compares it with the web client's
        /// current session to tell this login apart from another login under the same account.
        /// </summary>
        public string CheckedOutBySession
        {
            get { return pullf_session.Get(); }
            set { pullf_session.Set(value); }
        }
        public string CheckedOutBySessionAbs { get { return pullf_session.Look; } }

        void CheckCreator() { _Raise("Creator"); }
        /// <summary>
        /// These setters, like those of Company, Created, NextAction, FolderViable, ProposedCompany
        /// and CheckedOutBySession, write straight into their pulls with no equality check; any
        /// raising is left to the Check methods wired in Pulls.
        /// </summary>
        public long Creator
        {
            get { return pullf_creator.Get(); }
            set { pullf_creator.Set(value); }
        }
        public long CreatorSync { get { return pullf_creator.Look; } }

        void CheckProposedCompany() { _Raise("ProposedCompany"); }
        public long ProposedCompany
        {
            get { return pullf_proposedcompany.Get(); }
            set { pullf_proposedcompany.Set(value); }
        }
        public long ProposedCompanyAbs { get { return pullf_proposedcompany.Look; } }

        /// <summary>
        /// Ids of zero or below give null. Without a session, a placeholder User named "NO
        /// INTERFACE" is built. Otherwise it returns the first user from GetUsers, or null when
        /// none come back.
        /// </summary>
        internal User obtainuser(IMarkDirty m, int id)
        {
            if (id <= 0) return null;
            session q = pullf_iface.Get(m);
            if (q == null)
            {
                return new User(id,
                    new XElement("userinfo",
                        new XAttribute("name", "NO INTERFACE"),
                        new XAttribute("username", "NO INTERFACE")
                        ), null);
            }
            User[] r = q.GetUsers(m, id);
            if (r == null || r.Length < 1) return null;
            return r[0];
        }

        /// <summary>
        /// Prefers Company and falls back to ProposedCompany when Company is zero or negative.
        /// Company 0 with ProposedCompany 5 resolves user 5, and Company 3 resolves user 3 whatever
        /// is proposed.
        /// </summary>
        User compute_ownerobject(IMarkDirty m)
        {
            long own = pullf_company.Get(m);
            if (!(own > 0)) own = pullf_proposedcompany.Get(m);
            return obtainuser(m, Convert.ToInt32(own));
        }

        public User OwnerObject { get { return pull_ownerobject.Get(); } }

        void CheckOwnerObject() { _Raise("OwnerObject"); }

        /// <summary>
        /// Update runs first, and SetDirty then marks pull_companylogourl for regeneration, so
        /// Source is read from the refreshed logo.
        /// </summary>
        public void RefreshLogo()
        {
            mylogo.Update();
            pull_companylogourl.SetDirty();
        }

        /// <summary>
        /// Returns the owner's user Id, or 0 when no owner resolves. CompanyName and CompanyTitle
        /// follow the same owner, using its _UserName and its Name.
        /// </summary>
        int compute_effectivecompany(IMarkDirty m)
        {
            User o = pull_ownerobject.Get(m);
            if (o == null) return 0;
            return o.Id;
        }

        void CheckEffectiveCompany() { _Raise("EffectiveCompany"); }
        public int EffectiveCompany { get { return pull_effectivecompany.Get(); } }

        string compute_companyname(IMarkDirty m)
        {
            User o = pull_ownerobject.Get(m);
            if (o == null) return null;
            return o._UserName();
        }

        void CheckCompanyName() { _Raise("CompanyName"); }
        public string CompanyName { get { return pull_companyname.Get(); } }

        string compute_companytitle(IMarkDirty m)
        {
            User o = pull_ownerobject.Get(m);
            if (o == null) return null;
            return o.Name;
        }

        void CheckCompanyTitle() { _Raise("CompanyTitle"); }
        public string CompanyTitle { get { return pull_companytitle.Get(); } }

        /// <summary>
        /// Writes the owner's user name into the shared Logo's companyid, or null when there is no
        /// owner or the name is blank, then returns mylogo.Source. The returned object therefore
        /// depends on that write having happened first.
        /// </summary>
        object compute_companylogourl(IMarkDirty m)
        {
            User o = pull_ownerobject.Get(m);
            if (o == null) mylogo.companyid = null;
            else
            {
                string n = o._UserName();
                if (string.IsNullOrWhiteSpace(n)) mylogo.companyid = null;
                else mylogo.companyid = n;
            }
            return mylogo.Source;
        }

        void CheckCompanyLogoUrl() { _Raise("CompanyLogoUrl"); }
        public object CompanyLogoUrl { get { return pull_companylogourl.Get(); } }

        public string shorttarget { get { return _target; } }
        public string target
        {
            get { if (string.IsNullOrEmpty(_target)) return "loan"; return _target; }
            set
            {
                // Empty strings and the literal "loan" are both stored as null, and the getter
                // turns null back into "loan". Setting "loan" leaves _target null, target "loan"
                // and shorttarget null; setting "lease" stores it unchanged.
                if (string.IsNullOrEmpty(value)) value = null; else if (value == "loan") value = null;
                if (_target == value) return; _target = value; _Raise("target");
            }
        }

        void CheckCompany() { _Raise("Company"); }
        public long Company
        {
            get { return pullf_company.Get(); }
            set { pullf_company.Set(value); }
        }
        public long CompanySync { get { return pullf_company.Look; } }

        void CheckCreated() { _Raise("Created"); }
        public DateTime Created
        {
            get { return pullf_created.Get(); }
            set { pullf_created.Set(value); }
        }
        public DateTime CreatedAbs { get { return pullf_created.Look; } }

        void CheckNextAction() { _Raise("NextAction"); }
        public DateTime? NextActionAbs { get { return pullf_nextaction.Look; } }
        public DateTime? NextAction
        {
            get
            {
                return pullf_nextaction.Get();
            }
            set
            {
                pullf_nextaction.Set(value);
            }
        }

        void CheckFolderViable() { _Raise("FolderViable"); }
        /// <summary>
        /// Null means the last summary had no folderviable attribute. Read sets true only for the
        /// exact text "True".
        /// </summary>
        public bool? FolderViable
        {
            get { return pullf_viable.Get(); }
            set
            {
                pullf_viable.Set(value);
            }
        }
        public bool? FolderViableAbs
        {
            get { return pullf_viable.Look; }
        }

        /// <summary>
        /// Read sets this from contentLength; it is not derived from Data.
        /// </summary>
        public long Length { get { return _length; } set { if (Length == value) return; _length = value; _Raise("Length"); } }

        /// <summary>
        /// While true, Loaded reads true, State shows "Retrieving..." and both unload methods
        /// cancel instead of clearing.
        /// </summary>
        internal bool fetching { get { return pullf_fetching.Look; } set { pullf_fetching.Set(value); } }

        void CheckLoaded() { _Raise("Loaded"); }
        /// <summary>
        /// Counts an in-flight fetch as loaded, so pullf_loaded false with fetching true still
        /// gives true. This is what makes LoadTaskAsync return instead of starting a second fetch.
        /// </summary>
        bool compute_loaded(IMarkDirty m)
        {
            if (pullf_loaded.Get(m)) return true;
            return pullf_fetching.Get(m);
        }
        public bool LoadedAbs { get { return compute_loaded(ForceWait.Handle); } }
        /// <summary>
        /// The getter returns the derived value, which includes fetching; the setter writes only
        /// the raw flag.
        /// </summary>
        public bool Loaded { get { return pull_loaded.Get(); } set { pullf_loaded.Set(value); } }

		/// <summary>
		/// A folder that is still fetching is cancelled through the session and left without a
		/// check-in. Otherwise its data is cleared first. Because ClearData sets Loaded false, a
		/// checked-out folder then reaches the UndoCheckoutTaskAsync branch of CheckInTaskAsync
		/// rather than a real check-in. A folder checked out to another account makes that call
		/// throw.
		/// </summary>
		public async Task Unload()
		{
			if(fetching)
			{
				iface.CancelFolder(this);
				return;
			}
			ClearData();
			if (CheckedOutAbs)
			{
				await CheckInTaskAsync(false);
			}
		}
		/// <summary>
		/// Makes the same cancel-or-clear choice as Unload, but never checks in and runs
		/// synchronously.
		/// </summary>
		public void UnloadFast()
		{
			if (fetching) { iface.CancelFolder(this); }
			else ClearData();
		}


		bool NoInterface()
		{
			if (iface == null) return true;
			if (iface.CTWebClient == null) return true;
			return false;
		}

        /// <summary>
        /// Throws on a missing interface, an empty UUID or an unassigned server id, tested in that
        /// order before the LoadedAbs short-circuit. A folder that is already loaded or fetching
        /// returns without a call.
        /// </summary>
        public async Task LoadTaskAsync()
        {
			if (NoInterface()) throw new Exception("No web interface available for LoadTaskAsync");
			if (UUIDAbs == Guid.Empty) throw new Exception("A folder being retrieved read-only must have a non-empty UUID");
				if (IdSync <= 0) throw new Exception("A folder being retrieved read-only must have been assigned web storage");
			if (LoadedAbs) return;
			await iface.FetchTaskAsync(this);
		}


        bool compute_checkedout(IMarkDirty m)
        {
            //if we don't have fields current, we can't be sure
            if (!pullf_fieldscurrent.Get(m)) return false;
            //if no one has it checked out, it isn't (we're looking at the clientside Id, not the serverside CheckedOutByAbs)
            long co = pullf_checkedoutby.Get(m);
            if (!(co > 0)) return false;
            //If there is a local check in in progress, we're going to say we're not checked out even though it's theoretically checked out else don't say that because we don't!
            if (pullf_checkingin.Get(m)) return false;
            return true;
        }
        void CheckCheckedOut() { _Raise("CheckedOut"); }
        public bool CheckedOut { get { return pull_checkedout.Get(); } }
        public bool CheckedOutAbs { get { return compute_checkedout(ForceWait.Handle); } }
        /// <summary>
        /// True only when checked out but not to this login. Checkout by account 9 while the
        /// session account is 12 gives true; checkout by 12 with matching sessions gives false; no
        /// checkout gives false.
        /// </summary>
        bool compute_checkedouttoother(IMarkDirty m)
        {
            if (!pull_checkedout.Get(m)) return false;
            return !pull_checkedouttome.Get(m);
        }
        void CheckCheckedOutToOther() { _Raise("CheckedOutToOther"); }
        public bool CheckedOutToOther { get { return pull_checkedouttoother.Get(); } }
        public bool CheckedOutToOtherAbs
        {
            get
            {
                if (!CheckedOutAbs) return false;
                return !CheckedOutToMeAbs;
            }
        }
        /// <summary>
        /// Gives null when the folder is not checked out, "Checked out to me" for this login, and
        /// otherwise uses the label from compute_checkedoutbyuser, so an unknown user id 17 becomes
        /// "Checked out to User 17".
        /// </summary>
        string compute_checkoutdetails(IMarkDirty m)
        {
            if (!pull_checkedout.Get(m)) return null;
            if (pull_checkedouttome.Get(m)) return "Checked out to me";
            string r8 = compute_checkedoutbyuser(m);
            if (string.IsNullOrEmpty(r8)) return "Checked out to someone other than me";
            return "Checked out to " + r8;
        }
        public string CheckoutDetails { get { return pull_checkoutdetails.Get(); } }
        void CheckCheckoutDetails() { _Raise("CheckoutDetails"); }

        internal bool checkingout { get { return pullf_checkingout.Look; } set { pullf_checkingout.Set(value); } }
        internal bool checkingin { get { return pullf_checkingin.Look; } set { pullf_checkingin.Set(value); } }

        /// <summary>
        /// Runs the same precondition checks as LoadTaskAsync. forced is passed unchanged to the
        /// session's checkout call.
        /// </summary>
        public async Task CheckOutTaskAsync(bool forced)
        {
			if (NoInterface()) throw new Exception("No web interface available for CheckOut");
			if (UUIDAbs == Guid.Empty) throw new Exception("A folder being checked out must have a non-empty UUID");
				if (IdSync <= 0) throw new Exception("A folder being checked out must have been assigned web storage");
			await iface.CheckoutTaskAsync(this, forced);
		}

        /// <summary>
        /// Loaded is cleared before Data, so the raw loaded flag is already false when Data's
        /// raiseall runs.
        /// </summary>
        void ClearData()
        {
            Loaded = false;
            Data = null;
        }


        /// <summary>
        /// The guards run in order: interface, UUID, any checkout at all, then checkout by this
        /// account. The last one compares CheckedOutByAbs with AccountIdSync and ignores the
        /// session id, unlike compute_checkedouttome. AndUnload matters only on the check-in
        /// branch.
        /// </summary>
        public async Task CheckInTaskAsync(bool AndUnload)
        {
			if (NoInterface()) throw new Exception("No web interface available for CheckIn");
			if (UUIDAbs == Guid.Empty) throw new Exception("A folder being checked in must have a non-empty UUID");
			if (CheckedOutByAbs == 0) throw new Exception("Cannot check in a folder that isn't currently checked out.");
			if (CheckedOutByAbs != iface.AccountIdSync) throw new Exception("Folder cannot be checked in by current user. It was checked out to User " + CheckedOutByAbs);
			//If it is loaded, there are changes, perform the checkin
			if (pullf_loaded.Look)
			{
				await iface.CheckinTaskAsync(this);
				if (AndUnload)
				{
					ClearData();
				}
			}
			//Otherwise, perform an UndoCheckout
			else
			{
				await iface.UndoCheckoutTaskAsync(this);
			}
		}


        /// <summary>
        /// Requires current fields, a positive checkout id and a session whose account equals that
        /// id. The stored checkout session then narrows the match: an empty stored session, a
        /// missing web client or a null client session all count as mine; otherwise the strings
        /// must match exactly. Checkout by 12 from account 12 with stored session A and client
        /// session B gives false; with an empty stored session it gives true.
        /// </summary>
        bool compute_checkedouttome(IMarkDirty m)
        {
            if (!pullf_fieldscurrent.Get(m)) return false;
            long p1 = pullf_checkedoutby.Get(m);
            if (!(p1 > 0)) return false;
            session I = pullf_iface.Get(m);
            if (I == null) return false;
            int ac = I.pullf_accountid.Get(m);
            if (ac != p1) return false;
            string s = pullf_session.Get(m);
            if (string.IsNullOrEmpty(s)) return true;
            if (I.CTWebClient == null) return true;

            string m1 = I.CTWebClient.GetSession();
            if (m1 == null) return true;

            return string.Equals(s, m1);
           
        }
        void CheckCheckedOutToMe() { _Raise("CheckedOutToMe"); }
        public bool CheckedOutToMe { get { return pull_checkedouttome.Get(); } }
        public bool CheckedOutToMeAbs { get { return compute_checkedouttome(ForceWait.Handle); } }


        public bool postingnew { get { return pullf_postingnew.Look; } internal set { pullf_postingnew.Set(value); } }
        /// <summary>
        /// True only for a folder with a UUID but no server id, a live interface and no post
        /// already running. PostTaskAsync refuses any folder for which this is false.
        /// </summary>
        public bool New
        {
            get
            {
                if (IdSync > 0) return false;
                if (UUIDAbs == Guid.Empty) return false;
                if (NoInterface()) return false;
				if (postingnew) return false;
                return true;
            }
        }

        /// <summary>
        /// The flags are tested in this order, so a folder that is both checking in and fetching
        /// shows "Checking In...". With no flag set the state is empty.
        /// </summary>
        string compute_state(IMarkDirty m)
        {
            if (pullf_postingnew.Get(m)) return "Creating...";
            if (pullf_checkingin.Get(m)) return "Checking In...";
            if (pullf_checkingout.Get(m)) return "Checking Out...";
            if (pullf_fetching.Get(m)) return "Retrieving...";
            return string.Empty;
        }
        void CheckState() { _Raise("State"); }
        public string State { get { return pull_state.Get(); } }
        
        /// <summary>
        /// No positive id or no session gives DateTime.MinValue. Otherwise the date comes from the
        /// session's history for this id, not from a field on the folder.
        /// </summary>
        public DateTime compute_accessed(IMarkDirty m)
        {
            long id = pullf_id.Get(m);
            if (!(id > 0)) return DateTime.MinValue;
            session Q = pullf_iface.Get(m);
            if (Q == null) return DateTime.MinValue;
            return Q.GetHistory(m, id);
        }

        void CheckAccessed() { _Raise("Accessed"); }
        public DateTime Accessed
        {
            get
            {
                return pull_accessed.Get();
            }
            set
            {
                // Setting does not write pull_accessed. The value goes into the session history,
                // and reading Accessed afterwards reflects whatever GetHistory returns.
                SetAccessedDate(value);
            }
        }



        /// <summary>
        /// Called on the main thread, it re-queues itself on a background job and returns, so the
        /// history write never runs on the main thread. Unsaved folders and a missing session are
        /// ignored, HistoryChanged runs only when SetHistory reports a change, and any exception is
        /// swallowed.
        /// </summary>
        void SetAccessedDate(DateTime val)
        {
            try
            {
                if (TrackedJob.IsInMainThread())
                {
                    TrackedJob.RunAsync(()=>SetAccessedDate(val));
                    return;
                }

                long p = IdSync;
                if (!(p > 0)) return;
                session I = iface;
                if (I == null) return;
                bool changed = I.SetHistory(p, val);
                if (changed) I.HistoryChanged();
            }
            catch
            {
            }
        }



        /// <summary>
        /// Returns silently unless the folder is New, not already posting, named and holding Data.
        /// postingnew is cleared in finally, so a failed post can be tried again. Seed and
        /// ClearData run only after a successful await, because an exception skips them. With
        /// keepcheckedout false, the local data is dropped after posting.
        /// </summary>
        public async Task PostTaskAsync(bool seed, bool keepcheckedout)
        {
            if (!New) return;
            if (postingnew) return;
			if(!NameValid) return;
            // DataAtLeast(ElementLevel.AboveFields) is true whenever Data is non-null. The length is not measured.
            if (!DataAtLeast(ElementLevel.AboveFields)) return;
            postingnew = true;
            try
            {
                await iface.PostNewTaskAsync(this, seed, keepcheckedout);
            }
            finally
            {
                postingnew = false;
            }
            pullf_seed.Set(seed);
            if (!keepcheckedout) ClearData();
        }

        /// <summary>
        /// Null, empty, non-numeric or out-of-range text gives 0; "-5" gives -5.
        /// </summary>
        static public long AsLong(string s)
        {
            long v = 0;
            if (!long.TryParse(s, out v)) v = 0;
            return v;
        }

        //Return false only in a bad situation
        public bool Read(XElement from)
        {
            if (from == null) return false;
            string sname = from.AttributeVal("name");
            // Id is applied first and the other attributes follow; setting CheckedOutBy queues a
            // background user lookup. Seed is true only when a seed attribute is exactly "True".
            Id = AsLong(from.AttributeVal("appid"));
            pullf_seed.Set(from.Attributes("seed").Any(sd => sd.Value == "True"));
            Status = from.AttributeVal("status");
            CheckedOutBy = AsLong(from.AttributeVal("checkedOutBy"));
            CheckedOutBySession = from.AttributeVal("checkedOutBySession");
            Creator = AsLong(from.AttributeVal("customer"));
            Company = AsLong(from.AttributeVal("provider"));
            target = from.AttributeVal("target");
            UUID = from.AttributeVal("uuid").ToGuidOrEmpty();
            string cs = from.AttributeVal("createdon");
            DateTime di = DateTime.MinValue;
            // TryParse leaves di at DateTime.MinValue when parsing fails, so a bad or missing
            // createdon becomes MinValue instead of throwing.
            if (!string.IsNullOrEmpty(cs)) DateTime.TryParse(cs, out di);
            Created = di;
            // Unlike createdon, nextaction and lastmodified use DateTime.Parse, so malformed text
            // throws out of Read, while a missing attribute keeps the previous value. lastmodified
            // is sent to the session history through the Accessed setter.
            if (from.Attribute("nextaction") != null) NextAction = DateTime.Parse(from.Attribute("nextaction").Value);
            if (from.Attribute("lastmodified") != null) Accessed = DateTime.Parse(from.Attribute("lastmodified").Value);
            Length = AsLong(from.AttributeVal("contentLength"));
            XAttribute FV = from.Attribute("folderviable");
            if (FV == null) FolderViable = null;
            else FolderViable = (FV.Value == "True");

            // An empty name leaves any earlier name in place.
            if (!string.IsNullOrEmpty(sname))
            {
                pullf_name.Set(sname);
            }
            //The Id could be zero if this item does not exist in the server's namespace (a serching filter)
            if (pullf_id.Look != 0)
            {
                fieldsCurrent = true;
                return true;
            }
            //Big problem, wasn't able to find it
            return false;
        }

        #region Data Retrieval, and other sheets
        /// <summary>
        /// One-shot callbacks. RaiseDataReady and RaiseDataError each clear both events, so a
        /// subscription fires at most once and any subscription to the opposite event is dropped.
        /// </summary>
        public event Action<Folder> DataReady;
        public event Action<Folder> DataError;
        public void ClearDataEvents()
        {
            DataReady = null;
            DataError = null;
        }

        /// <summary>
        /// The invocation list is copied and the event cleared before the calls, so a handler that
        /// subscribes again is kept for the next raise rather than called now. DynamicInvoke wraps
        /// a handler's exception in TargetInvocationException, and that stops the remaining
        /// handlers.
        /// </summary>
        public void RaiseDataReady()
        {
            DataError = null;
            if (DataReady == null) return;
            Delegate[] todo = DataReady.GetInvocationList();
            DataReady = null;
            foreach (var ts in todo) { ts.DynamicInvoke(this); }
        }
        public void RaiseDataError()
        {
            DataReady = null;
            if (DataError == null) return;
            Delegate[] todo = DataError.GetInvocationList();
            DataError = null;
            foreach (var ts in todo) { ts.DynamicInvoke(this); }
        }
        #endregion

        /// <summary>
        /// A minimal shape that HandleJSON uses to read only ClassName from a server reply. A class
        /// name ending in "Exception" marks the reply as an error.
        /// </summary>
        public class genobj
        {
            public string ClassName { get; set; }
            public bool IsException()
            {
                if (string.IsNullOrEmpty(ClassName)) return false;
                return ClassName.EndsWith("Exception");
            }
        }


        public void SaveTotals(XElement x, string assignedids, foldertodo todo)
        {
            if (iface == null) return;
            if (iface.CTWebClient == null) return;

            if (todo != null)
            {
                //if this is a new folder, we need to clear out the issues we might inherit from another folder
                if (Seed)
                {
                    todo.issues.Clear();
                    todo.duplicated.Clear();
                }
                //If there are duplicated, we can't proceed and we need to throw out the issues list
                if (todo.duplicated.Any())
                {
                    todo.issues = null;
                    ErrorManagement.WriteToLog("Dupicate issue keys encountered in todo data:\r\n" + JsonConvert.SerializeObject(todo, Formatting.Indented));
                    ErrorManagement.DoMessageNotification("Error preparing todo information. See MelneFenLog.txt.");
                    todo = null;
                }
            }

            uint count = 3;
            if (x == null) count--;
            if (todo == null) count--;
            if (assignedids == null) count--;
            if (count < 1) return;

            //Mark the beginning of the saving
            iface.AddDataSaveInProgress(count);

            if (x != null)
            {
                var engine = iface.CTWebClient;
                var scope = new AsyncScope<bool>((b) => iface.CheckAfterSave());
                // The totals upload gets one retry; the assigned-ids upload leaves RetryCount at
                // its default.
                scope.RetryCount = 1;
                scope.InMainThread = TrackedJob.InMainThread;
                scope.OnException = (Exc) => HandleError(Exc, "Saving totals...");
                
                engine.BeginSetTotals(scope, UUIDAbs, x);
            }

            //assigned targets, and partner targets need to be a hat-per-session
            if (assignedids != null)
            {
                var engine = iface.CTWebClient;
                var scope = new AsyncScope<bool>((b) => iface.CheckAfterSave());
                scope.InMainThread = TrackedJob.InMainThread;
                scope.OnException = (Exc) => HandleError(Exc, "Assigning folder access...");

                engine.BeginAssignIds(scope, UUIDAbs, assignedids);
            }

            if (todo != null)
            {
                var todojson = JsonConvert.SerializeObject(todo);
                WebManager wman = new WebManager("Saving Todo list...");
                wman.Url = Values.BankBoxPath("MelneFen/issue");
                string token = iface.CTWebClient.AuthenticationToken;
                wman.SetHeader("Authorization", "Bearer " + token);
                wman.AppendData(todojson, "application/json");
                wman.OnError = (ex) => HandleError(ex, "Saving Todo list...");
                wman.Fetch((s) => HandleJSON(s, "Saving Todo list..."));
            }
        }



        internal void HandleError(Exception ex, String cap)
        {
            TrackedJob.InMainThread(iface.CheckAfterSave);
            if (ex != null)
            {
                ErrorManagement.WriteToLog(cap + "\r\n");
                ErrorManagement.ReportException(ex);
                ErrorManagement.Show("ERROR: " + ex.Message + "\r\nSee Log file for details", cap);
            }
        }

        /// <summary>
        /// Reads the reply's ClassName first. A name ending in "Exception" is resolved with
        /// Type.GetType, falling back to Exception when the type is unknown or is not an Exception
        /// subtype, and the reply is deserialized into it. Any other reply counts as success. Text
        /// that is not valid JSON, or that deserializes to null, ends in the catch, which wraps the
        /// raw reply in a new exception.
        /// </summary>
        internal void HandleJSON(string s, string cap)
        {
            try
            {
                var T = JsonConvert.DeserializeObject<genobj>(s);
                if (T.IsException())
                {
                    var cls = System.Type.GetType(T.ClassName);
                    if (cls == null || !typeof(Exception).IsAssignableFrom(cls)) cls = typeof(Exception);
                    Exception e = JsonConvert.DeserializeObject(s, cls) as Exception;
                    HandleError(e, cap);
                    return;
                }
                HandleError(null, cap);
            }
            catch (Exception ex2)
            {
                HandleError(new Exception("RESULT: " + s + "\r\nParsing result as JSON failed.", ex2), cap);
            }
        }

        #region Todos

        IEnumerable<ITodo> compute_todos(IMarkDirty m)
        {
            session I = pullf_iface.Get(m);
            if (I == null) return null;
            Guid g = pullf_uuid.Get(m);
            return I.GetTodos(m, g);
        }
        void CheckTodos() { _Raise("Todos"); }
        public List<ITodo> Todos
        {
            get { return pull_todos.Get().ToList(); }
        }


        bool compute_redstar(IMarkDirty m)
        {
            return pull_todos.Get(m).Any(i => !i.Satisfied);
        }
        void CheckRedStar() { _Raise("RedStar"); }
        public bool RedStar { get { return pull_redstar.Get(); } }

        bool compute_greenstar(IMarkDirty m)
        {
            return pull_todos.Get(m).Any(i => i.Satisfied);
        }
        void CheckGreenStar() { _Raise("GreenStar"); }
        public bool GreenStar { get { return pull_greenstar.Get(); } }


        PullListProperty<ITodo> pull_todos = new PullListProperty<ITodo>();
        public PullProperty<bool> pull_redstar = new PullProperty<bool>();
        public PullProperty<bool> pull_greenstar = new PullProperty<bool>();

        #endregion

        #region Data Protection Static Functions

        /// <summary>
        /// Accepts only an element named cvagent, with no namespace, whose uuid attribute
        /// ToGuid(false) turns into a value.
        /// </summary>
        static public bool LooksGood(XElement x)
        {
            if (x == null) return false;
            if (x.Name != XName.Get("cvagent")) return false;
            var at = x.Attribute("uuid");
            if (at == null) return false;
            var gu = at.Value.ToGuid(false);
            return gu.HasValue;
        }

        /// <summary>
        /// Discards the parsed guid and returns only the verdict.
        /// </summary>
        internal static bool LooksGood(string norbelor)
        {
            Guid trashme = Guid.Empty;
            return LooksGood(norbelor, ref trashme);
        }


        /// <summary>
        /// Inspects only the first element, reading the XML as a stream: its name must be cvagent
        /// and its uuid attribute must convert through ToGuid(true). Malformed XML, invalid
        /// characters, empty input, text with no element or any other exception all give false.
        /// </summary>
        internal static bool LooksGood(string norbelor, ref Guid g)
        {
            if (string.IsNullOrEmpty(norbelor)) return false;
            try
            {
                using (var sr = new System.IO.StringReader(norbelor))
                {
                    using (var reader = System.Xml.XmlReader.Create(sr, new System.Xml.XmlReaderSettings { CheckCharacters = true, IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true }))
                    {
                        while (reader.Read())
                        {
                            if (reader.NodeType == System.Xml.XmlNodeType.Element)
                            {
                                if (reader.Name != "cvagent") return false;
                                if (!reader.MoveToAttribute("uuid")) return false;
                                var guid = reader.ReadContentAsString().ToGuid(true);
                                return guid.HasValue;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        #endregion

	}
}

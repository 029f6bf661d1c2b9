namespace BankBoxPortal
{
	using System;
	using System.Net;
	using System.Xml.Linq;
	using System.Linq;
	using System.Xml;
	using System.Collections.Generic;
	using System.ComponentModel;

	using AgentData;
	using CT;
	using CT.Net;
	using MeldeTro;
	using Newtonsoft.Json;
	using System.Threading.Tasks;
	using System.Diagnostics.Eventing.Reader;

	/// <summary>
	/// Session state for one user. Outside code writes the pullf_ fields and reads the properties,
	/// and compute_ methods derive the pull_ values from those fields. A subclass supplies the web
	/// client, the target, the e-mail address and the change notifications through the virtual
	/// members.
	/// </summary>
	public class session : INotifyPropertyChanged, IHatResolver, IUserManager, IPullPropertySource
	{
		/// <summary>
		/// Pulls must run before any computed property is read, because it attaches the generate
		/// delegates that a PullProperty uses to get its value.
		/// </summary>
		public session () {
			Pulls();
		}

		/// <summary>
		/// Builds a Folder with no cache entry and points its iface back at this session. When
		/// toread is given, the folder is filled from that XML, guid is ignored, and a failed read
		/// returns null. NewFolder never adds to dict; string2Folder, UpdateFolderCache and
		/// EnsureFolder do that.
		/// </summary>
		public Folder NewFolder (long id = 0, Guid? guid = null, XElement toread = null) {
			if (id < 0) throw new Exception("The initial storage id for a folder cannot be a negative number: " + id);
			if (guid.HasValue && guid.Value == Guid.Empty) throw new Exception("The initial GUID for a folder cannot be the empty GUID");
			Folder f = Folder.CreateIsolated(id);
			f.iface = this;
			if (toread != null) {
				if (!f.Read(toread)) return null;
				return f;
			}
			if (guid.HasValue) f.pullf_uuid.Set(guid.Value);
			return f;
		}

		/// <summary>
		/// The base returns null. StartSession and compute_authentication stop when it is null, but
		/// most network methods below call it directly, so a subclass has to override it before
		/// they can be used.
		/// </summary>
		public virtual AgentDataClient CTWebClient { get { return null; } }

		/// <summary>
		/// The raw account id. Zero or less means no user: compute_isloggedin and compute_account
		/// both test for a positive value.
		/// </summary>
		public PullField<int> pullf_accountid = new PullField<int>(); 
		
		/// <summary>
		/// The int account id of the currently logged in user, or zero if no user is logged in.
		/// </summary>
		public virtual int AccountId { get { return pullf_accountid.Get(); } internal set { pullf_accountid.Set(value);} }
		
		private void CheckAccountId () { _Raise("AccountId"); }
		
		/// <summary>
		/// Access to account id without triggering a dependency.
		/// </summary>
		/// <value>The account identifier sync.</value>
		public int AccountIdSync { get { return pullf_accountid.Look; } }

		public PullProperty<bool> pull_isloggedin = new PullProperty<bool>();
		/// <summary>
		/// Reading the id with Get(m) registers IsLoggedIn as a dependent, so it recomputes
		/// whenever the account id is set.
		/// </summary>
		private bool compute_isloggedin (IMarkDirty m) { return pullf_accountid.Get(m) > 0; }
		private void CheckIsLoggedIn () { _Raise("IsLoggedIn"); }
		
		/// <summary>
		/// True if and only if a user has been authenticated.
		/// </summary>
		public bool IsLoggedIn { get { return pull_isloggedin.Get(); } }
		
		/// <summary>
		/// Access to IsLoggedIn without triggering a dependency.
		/// </summary>
		/// <value><c>true</c> if is logged in sync; otherwise, <c>false</c>.</value>
		public bool IsLoggedInSync { get { return AccountIdSync > 0; } }
		
		/// <summary>
		/// Every Check* callback ends here with the property name. In the base it does nothing, and
		/// PropertyChanged below keeps no handlers, so change notification only happens when a
		/// subclass overrides this.
		/// </summary>
		public virtual void _Raise (string s) {
		}

		/// <summary>
		/// Base returns null. TargetSync calls it with ForceWait.Handle, and that value feeds the
		/// folder query, the history profile name and SaveHistory.
		/// </summary>
		protected virtual string compute_target (IMarkDirty m) { return null; }
		
		/// <summary>
		/// The asset identifier for the current user, for the purpose of
		/// querying their list of Folders (etc).
		/// </summary>
		public virtual string Target { get { return null; } }
		
		/// <summary>
		/// Access to target without triggering a dependency.
		/// </summary>
		/// <value>The target sync.</value>
		public string TargetSync { get { return compute_target(ForceWait.Handle); } }

		/// <summary>
		/// The shared repository for this session. SessionInfo publishes several of this session's
		/// members into it, and compute_proposedroles and compute_allfolders read from it.
		/// </summary>
		private PullField<CT.Repository> pullf_othersessioninfo = new PullField<CT.Repository>();
		
		public virtual string EmailAddress { get { return null; } internal set {} }
		/// <summary>
		/// True when EmailAddress is null, empty or exactly "anonymous". The base EmailAddress
		/// always returns null, so without an override RetrieveCachedQuery always treats the
		/// session as anonymous and queries nothing.
		/// </summary>
		public bool IsAnonymous {
			get {
				return string.IsNullOrEmpty(EmailAddress)
					|| string.Equals(EmailAddress, "anonymous");
			}
		}

		/// <summary>
		/// Attaches a generator to each computed pull and a main-thread callback to each field and
		/// pull. Both pullf_sponsorid and pull_sponsorid report through CheckSponsorId. The
		/// DoNothing entries feed other computations only and raise nothing. InQuery's callback
		/// goes through a FastActing wrapper.
		/// </summary>
		private void Pulls ()
		{
			pullf_accountid.MainThreadNotify = CheckAccountId;
			pullf_actionfilt.MainThreadNotify = CheckActionFilter;
			pullf_companyfilter.MainThreadNotify = CheckCompanyFilter;
			pullf_criteria.MainThreadNotify = CheckCriteria;
			pullf_dayslimit.MainThreadNotify = CheckAgeLimitDays;
			pullf_historyfilt.MainThreadNotify = CheckHistoryFilter;
			pullf_justseeds.MainThreadNotify = CheckJustSeeds;
			pullf_othersessioninfo.MainThreadNotify = CheckSessionInfo;
			pullf_redstaronly.MainThreadNotify = CheckRedStarOnly;
			pullf_sponsorid.MainThreadNotify = CheckSponsorId;
			pullf_viableonly.MainThreadNotify = CheckViableOnly;
			pull_account.generate = compute_account;
			pull_account.MainThreadNotify = CheckAccount;
			pull_allfolders.generate = compute_allfolders;
			pull_allfolders.MainThreadNotify = CheckAllFolders;
			pull_authentication.generate = compute_authentication;
			pull_authentication.MainThreadNotify = MarkDirty.DoNothing;
			pull_employer.generate = compute_employer;
			pull_employer.MainThreadNotify = MarkDirty.DoNothing;
			pull_filtercreatedafter.generate = compute_filtercreatedafter;
			pull_filtercreatedafter.MainThreadNotify = MarkDirty.DoNothing;
			pull_filteredfolders.generate = compute_filteredfolders;
			pull_filteredfolders.MainThreadNotify = CheckFilteredFolders;
			pull_folders.generate = compute_folders;
			pull_folders.MainThreadNotify = CheckFolders;
			pull_inquery.generate = compute_inquery;
			pull_inquery.MainThreadNotify = new FastActing(CheckInQuery).DoFast;
			pull_isloggedin.generate = compute_isloggedin;
			pull_isloggedin.MainThreadNotify = CheckIsLoggedIn;
			pull_loginname.generate = compute_loginname;
			pull_loginname.MainThreadNotify = MarkDirty.DoNothing;
			pull_needsquery.generate = compute_needsquery;
			pull_needsquery.MainThreadNotify = CheckNeedsQuery;
			pull_sponsorid.generate = compute_sponsorid;
			pull_sponsorid.MainThreadNotify = CheckSponsorId;
			pull_sponsoring.generate = compute_sponsoring;
			pull_sponsoring.MainThreadNotify = CheckSponsoring;
			pull_sponsorname.generate = compute_sponsorname;
			pull_sponsorname.MainThreadNotify = CheckSponsorName;
			pull_sponsorrow.generate = compute_sponsorrow;
			pull_sponsorrow.MainThreadNotify = CheckSponsorRow;
		}
		
		private void CheckSessionInfo () { _Raise("SessionInfo"); }
		
		/// <summary>
		/// Setting the same repository again does nothing. A new repository receives this session,
		/// the web client, lazy generators for the login name, the token and the proposed roles,
		/// and two lookup delegates, so other components can reach them by key. Setting null only
		/// clears the field and leaves the previous repository's entries in place.
		/// </summary>
		public CT.Repository SessionInfo {
			get { return pullf_othersessioninfo.Get(); }
			set {
				if (SessionInfo == value) return;
				pullf_othersessioninfo.Set(value);
				if (value != null) {
					value.SetValue("BankBoxPortal", this);
					value.SetValue("AgentDataClient", CTWebClient);
					value.SetGenerator("LoginName", pull_loginname.Get);
					value.SetGenerator("AuthenticationToken", pull_authentication.Get);
					value.SetGenerator("ProposedRoles", compute_proposedroles);
					value.SetValue("TranslateCompanyToName",new Func<IMarkDirty,int,bool,string>(companytranslator));
					value.SetValue("LookupFolder",new Func<int,Folder>(folderidtranslator));
				}
			}
		}
		
		/// <summary>
		/// Tries the cache, then asks the server synchronously for that one folder, which adds it
		/// to dict through FolderInfoProcessSync, then tries the cache again. Network and parse
		/// errors are swallowed and give null. The lock is released during the call so other
		/// threads can still use dict.
		/// </summary>
		private Folder folderidtranslator (int n) {
			Folder f;
			lock (dict) {
				if (dict.TryGetValue(n,out f)) return f;
			}
			try { FolderInfoProcessSync(CTWebClient.GetFolderInfo(n.ToString())); } catch {}
			lock (dict) {
				if (dict.TryGetValue(n,out f)) return f;
			}
			return null;
		}
		/// <summary>
		/// Takes the first user that GetUsers returns for the id. It returns the login name when
		/// aslogin is true and the display name otherwise, and null when the lookup is pending or
		/// empty.
		/// </summary>
		private string companytranslator (IMarkDirty m, int id, bool aslogin) {
			var u = GetUsers(m, id);
			if (u == null || u.Length < 1) return null;
			var ux = u.First();
			if (aslogin) return ux.NonBlankUserName;
			return ux.Name;
		}
		
		/// <summary>
		/// Turns the account's hats into roles for the companies that matter now: the sponsor row,
		/// the primary employer only when no sponsor is set, and the repository's owner. Example:
		/// hats "12,admin", "12,viewer" and "7,admin" with sponsor row 12 give two roles, both for
		/// company 12.
		/// </summary>
		private List<ProposedRole> compute_proposedroles (IMarkDirty m) {
			HashSet<int> tocheck = new HashSet<int>();
			var u = pull_account.Get(m);
			if (u == null) return new List<ProposedRole>();
			int sir = pull_sponsorrow.Get(m);
			tocheck.Add(sir);
			if (sir <= 0) {
				tocheck.Add(u.PrimaryEmployer);
			}
			var sess = pullf_othersessioninfo.Get(m);
			if (sess != null) {
				var owner = sess.Pull<User>(m,"OwnerObject");
				if (owner != null) tocheck.Add(owner.Id);
			}
			// Ids of zero or less mean "none", for example NoUser's Id when nothing is sponsored,
			// so they are dropped before matching.
			tocheck.RemoveWhere((int j) => { return j <= 0; });
			var hats = u.GetHats(m);
			var ret = new List<ProposedRole>();
			// An empty hat list is passed back through m.Indet, while a missing account above
			// returns a plain empty list.
			if (!hats.Any()) return m.Indet<List<ProposedRole>>(ret);
			// Each hat is grouped by the text before its first comma, which must parse as an int
			// company id. The role name is the text after the last comma; groups whose key is not
			// a number are skipped.
			var filtered = hats.GroupBy(g => g.Split(',').First()).ToList();
			foreach (var ff in filtered) {
				var k = ff.Key;
				int id = 0;
				if (!int.TryParse(k,out id)) continue;
				if (!tocheck.Contains(id)) continue;
				foreach (string ch in ff.Select(rc => rc.Split(',').Last())) ret.Add(new ProposedRole() { companyid = id, sname = ch });
			}
			return ret;
		}
		
		/// <summary>
		/// The name of the currently logged in user, or null if the user
		/// has not been logged in.
		/// </summary>
		protected PullProperty<string> pull_loginname = new PullProperty<string>();
		/// <summary>
		/// Depends on pull_account, so the name follows account changes and is null while nobody is
		/// signed in.
		/// </summary>
		private string compute_loginname (IMarkDirty m) {
			var u = pull_account.Get(m);
			if (u == null) return null;
			return u._UserName();
		}
		
		
		/// <summary>
		/// Refers to the currently logged in user's fabric authentication
		/// token. Having this as a pull allows for an easy way to detect
		/// when the user has logged off.
		/// </summary>
		protected PullProperty<string> pull_authentication = new PullProperty<string>();
		/// <summary>
		/// Every computation adds this dependent's dirty action to OnAuthenticationChanged, so a
		/// token change forces a recompute. The value is null when there is no client or no
		/// account.
		/// </summary>
		private string compute_authentication (IMarkDirty m) {
			AgentDataClient d = CTWebClient;
			if (d == null) return null;
			var u = pull_account.Get(m);
			if (u == null) return null;
			d.OnAuthenticationChanged += MarkDirty.GetAction(m);
			return d.AuthenticationToken;
		}
		
		
		/// <summary>
		/// The User object for the currently signed in user.
		/// </summary>
		public PullProperty<User> pull_account = new PullProperty<User>();
		private void CheckAccount () { _Raise("Account"); }
		
		public User Account { get { return pull_account.Get(); } }
		
		/// <summary>
		/// If GetUsers returns null because the lookup is not finished, the current value is kept
		/// instead of dropping to null. An empty array gives null through FirstOrDefault.
		/// </summary>
		private User compute_account (IMarkDirty m) {
			int acctid = pullf_accountid.Get(m);
			if (acctid <= 0) return null;
			var u = GetUsers(m,acctid);
			if (u == null) return pull_account.Current;
			return u.FirstOrDefault();
		}
		
		/// <summary>
		/// The User object for the employer of the currently signed in user,
		/// or NoUser if the signed in user does not have an employer or is not
		/// logged in.
		/// </summary>
		private PullProperty<User> pull_employer = new PullProperty<User>();
		/// <summary>
		/// Null means nobody is signed in. NoUser covers both "no employer" and a lookup that
		/// returned null. A found employer array gives its first entry, which may be null if the
		/// array is empty.
		/// </summary>
		private User compute_employer (IMarkDirty m) {
			var u = pull_account.Get(m);
			if (u == null) return null;
			int i = u.PrimaryEmployer;
			if (i <= 0) return User.NoUser;
			var e = GetUsers(m, i);
			if (e == null) return User.NoUser;
			return e.FirstOrDefault();
		}
		
		
		/// <summary>
		/// The extended username of the currently sponsorship company or user,
		/// or blank if none has been selected.
		/// </summary>
		private PullField<string> pullf_sponsorid = new PullField<string>();
		public PullProperty<string> pull_sponsorid = new PullProperty<string>();
		/// <summary>
		/// An explicitly set sponsor id wins. Otherwise it falls back to the employer's user name.
		/// Example: SponsorId set to "" reverts to the employer; no account gives null.
		/// </summary>
		private string compute_sponsorid (IMarkDirty m) {
			string s = pullf_sponsorid.Get(m);
			if (!string.IsNullOrEmpty(s)) return s;
			var u = pull_employer.Get(m);
			if (u == null) return null;
			return u._UserName();
		}
		private void CheckSponsorId () { _Raise("SponsorId"); }
		/// <summary>
		/// The setter writes the underlying field and the getter reads the computed value, so what
		/// is read back can differ from what was written when the write was empty.
		/// </summary>
		public string SponsorId { get { return pull_sponsorid.Get(); } set { pullf_sponsorid.Set(value); } }
		
		/// <summary>
		/// The User object indicated by SponsorId.
		/// </summary>
		public PullProperty<User> pull_sponsoring = new PullProperty<User>();
		/// <summary>
		/// Looks the sponsor up by its user-name string. As in compute_account, a null lookup keeps
		/// the previous user.
		/// </summary>
		private User compute_sponsoring (IMarkDirty m) {
			string s = pull_sponsorid.Get(m);
			if (string.IsNullOrEmpty(s)) return null;
			var u = GetUsers(m,s);
			if (u == null) return pull_sponsoring.Current;
			return u.FirstOrDefault();
		}
		public User Sponsoring { get { return pull_sponsoring.Get(); } }
		private void CheckSponsoring () { _Raise("Sponsoring"); }
		
		/// <summary>
		/// The name of the currently selected sponsoring company.
		/// </summary>
		public PullProperty<string> pull_sponsorname = new PullProperty<string>();
		/// <summary>
		/// Putting NoUser in place of null means the name is always read from some User object,
		/// even when nothing is sponsored.
		/// </summary>
		private string compute_sponsorname (IMarkDirty m) { return (pull_sponsoring.Get(m) ?? User.NoUser).Name; }
		public string SponsorName { get { return pull_sponsorname.Get(); } }
		private void CheckSponsorName () { _Raise("SponsorName"); }
		
		/// <summary>
		/// The row ID (login ID) for the currently selected sponsoring company.
		/// </summary>
		public PullProperty<int> pull_sponsorrow = new PullProperty<int>();
		/// <summary>
		/// The Id of NoUser when nothing is sponsored; compute_proposedroles treats an id of zero
		/// or less as no sponsor.
		/// </summary>
		private int compute_sponsorrow (IMarkDirty m) { return (pull_sponsoring.Get(m) ?? User.NoUser).Id; }
		private void CheckSponsorRow () { _Raise("SponsorRow"); }
		public int SponsorRow { get { return pull_sponsorrow.Get(); } }
		
		/// <summary>
		/// The filtered, sorted view. compute_filteredfolders rebuilds it, and EnsureFolder also
		/// inserts into its raw collection directly.
		/// </summary>
		private PullCollection<Folder> pull_filteredfolders = new PullCollection<Folder>();
		
		/// <summary>
		/// The trimmed and sorted collection of folders that results
		/// from applying all selected filters to the main loaded collection
		/// of folders.
		/// </summary>
		public IList<Folder> FilteredFolders { get { return pull_filteredfolders.collection; } }
		
		private void CheckFilteredFolders () { _Raise("FilteredFolders"); }

		/// <summary>
		/// Runs ApplyFilter as a background job; marking the pull dirty makes it rerun
		/// compute_filteredfolders on its next read.
		/// </summary>
		private void DelayedApplyFilter () { TrackedJob.SchedBackground(ApplyFilter); }
		private void ApplyFilter () { pull_filteredfolders.SetDirty(); }

		/// <summary>
		/// Does nothing until a user is signed in and a client exists. It then starts the folder
		/// query and the history profile load.
		/// </summary>
		public void StartSession () {
			if (AccountId <= 0 || CTWebClient == null) return;
			RefreshFolders();
			FetchHistory();
		}
		
		/// <summary>
		/// Reads every filter setting once per recompute, so FilterIt does not read the same pulls
		/// again for each folder. m is carried along so per-folder reads still register
		/// dependencies.
		/// </summary>
		public class FilterParams {
			public string crit;
			public int cfilter;
			public bool viableonly;
			public bool histfilt;
			public bool redstaronly;
			public DateTime createdafter;
			public IMarkDirty m;
		}
		
		/// <summary>
		/// An empty source list gives null rather than an empty list. When JustSeeds is on, the
		/// created-after limit is set to DateTime.MinValue so the age window drops nothing.
		/// Sorting: history mode puts the most recently accessed first, action mode sorts by next
		/// action date, and otherwise folders are sorted by name.
		/// </summary>
		private IList<Folder> compute_filteredfolders (IMarkDirty m) {
			var origfolders = pull_folders.Get(m).ToList();
			if (!origfolders.Any()) return null;
			var fparams = new FilterParams {
				m = m,
				crit = pullf_criteria.Get(m),
				cfilter = pullf_companyfilter.Get(m),
				viableonly = pullf_viableonly.Get(m),
				histfilt = pullf_historyfilt.Get(m),
				redstaronly = pullf_redstaronly.Get(m),
				createdafter = pull_filtercreatedafter.Get(m)
			};
			if(pullf_justseeds.Get(m))
				fparams.createdafter = DateTime.MinValue;
			
			var newfilteredfolders = origfolders.Where(f => !FilterIt(f,fparams)).ToList();
			// The arguments are swapped (fb before fa) to get a descending order by access time.
			if (fparams.histfilt) newfilteredfolders.Sort((fa,fb) => DateTime.Compare(fb.Accessed,fa.Accessed));
			else if (pullf_actionfilt.Get(m)) newfilteredfolders.Sort(ByActionDateThenName);
			else newfilteredfolders.Sort(ByName);
			return newfilteredfolders;
		}
		
		/// <summary>
		/// Searches the unfiltered Folders list, not the filtered view, for a matching GUID. The
		/// empty GUID never matches. The handle comes from BestHandleForThread, built from the
		/// given action.
		/// </summary>
		public Folder DetectFolder (Action a, Guid g) {
			if (g == Guid.Empty) return null;
			var h = MarkDirty.BestHandleForThread(a);
			var myfilteredfolders = pull_folders.Get(h).ToList();
			foreach (var f in myfilteredfolders) {
				if (f.pullf_uuid.Get(h) == g) return f;
			}
			return null;
		}

		private int _fir = 0;
		/// <summary>
		/// Counts PrefetchFolders calls still waiting for a reply. Negative writes are ignored, so
		/// an extra decrement stops at zero. Each real change marks InQuery dirty, because the
		/// counter is a plain field that the pull cannot track by itself.
		/// </summary>
		internal int FolderInfoRequests {
			get { return _fir; }
			set {
				if (_fir == value) return;
				if (value < 0) return;
				_fir = value;
				pull_inquery.SetDirty();
			}
		}

		private PullProperty<bool> pull_inquery = new PullProperty<bool>();
		/// <summary>
		/// True while any cached query still has a request outstanding or any prefetch is pending.
		/// The dictionary is locked because replies change it from other threads.
		/// </summary>
		private bool compute_inquery (IMarkDirty m) {
			lock (cachedqueries)
				if (cachedqueries.Any(j => j.Value.outstanding != null)) return true;
			if (FolderInfoRequests > 0) return true;
			return false;
		}
		
		/// <summary>
		/// Both names are raised because NotInQuery is derived from InQuery and has no pull of its
		/// own.
		/// </summary>
		private void CheckInQuery () { _Raise("InQuery"); _Raise("NotInQuery"); }
		public bool InQuery { get { return pull_inquery.Get(); } }
		public bool NotInQuery { get { return !InQuery; } }

		/// <summary>
		/// Filter setting, for whether to show only red star items.
		/// </summary>
		private PullField<bool> pullf_redstaronly = new PullField<bool>();
		
		private void CheckRedStarOnly () { _Raise("RedStarOnly"); }
		public bool RedStarOnly { get { return pullf_redstaronly.Get(); } set { pullf_redstaronly.Set(value); } } 
		
		/// <summary>
		/// The int storage Id of the filter company, or zero if no company filtering is being done.
		/// </summary>
		private PullField<int> pullf_companyfilter = new PullField<int>();
		
		private void CheckCompanyFilter () { _Raise("CompanyFilter"); }
		public int CompanyFilter { get { return pullf_companyfilter.Get(); } set { pullf_companyfilter.Set(value); } }
		
		/// <summary>
		/// The textual filter for weeding out folders. If not null,
		/// the case-insensitive substring within a Name will qualify it,
		/// as will a case-insensitive prefix of the folder's GUID (in "N" form).
		/// If it's null, it won't have any meaning at all, and won't be applied.
		/// </summary>
		private PullField<string> pullf_criteria = new PullField<string>();
		private void CheckCriteria () { _Raise("Criteria"); }
		public string Criteria { get { return pullf_criteria.Get(); } set { pullf_criteria.Set(value); } }
		
		/// <summary>
		/// true to show only seed folders, false to show all the folders.
		/// </summary>
		public PullField<bool> pullf_justseeds = new PullField<bool>();

		private void CheckJustSeeds () { _Raise("JustSeeds"); }
		public bool JustSeeds { get { return pullf_justseeds.Get(); } set { pullf_justseeds.Set(value); } }
		
		/// <summary>
		/// Whether to show only folders that have a history record in the registry.
		/// Mutually exclusive with "ActionFilter".
		/// </summary>
		private PullField<bool> pullf_historyfilt = new PullField<bool>();
		private void CheckHistoryFilter () { _Raise("HistoryFilter"); }
		public bool HistoryFilter {
			get { return pullf_historyfilt.Get(); }
			set {
				// Reading with Look avoids registering the setter as a dependent. Turning history
				// filtering on switches action filtering off, which keeps the two exclusive;
				// turning it off leaves ActionFilter as it is.
				if (pullf_historyfilt.Look == value) return;
				pullf_historyfilt.Set(value);
				if (value) pullf_actionfilt.Set(false);
			}
		}
		
		/// <summary>
		/// Whether to show only folders that have an action date.
		/// Mutually exclusive with "HistoryFilter".
		/// </summary>
		private PullField<bool> pullf_actionfilt = new PullField<bool>();
		private void CheckActionFilter () { _Raise("ActionFilter"); }
		public bool ActionFilter {
			get { return pullf_actionfilt.Get(); }
			set {
				// Same rule in the other direction: turning this on clears HistoryFilter.
				if (pullf_actionfilt.Look == value) return;
				pullf_actionfilt.Set(value);
				if (value) pullf_historyfilt.Set(false);
			}
		}
		
		/// <summary>
		/// Whether to filter folders so that only viable folders appear.
		/// </summary>
		private PullField<bool> pullf_viableonly = new PullField<bool>();
		private void CheckViableOnly () { _Raise("ViableOnly"); }
		public bool ViableOnly { get { return pullf_viableonly.Get(); } set { pullf_viableonly.Set(value); } }
		
		/// <summary>
		/// The number of calendar days for which whole days are included. (Either starting today
		/// and going back that many calendar days, or starting on the day after listbasis.)
		/// </summary>
		private PullField<int> pullf_dayslimit = new PullField<int>(90);
		public int AgeLimitDaysAbs { get { return pullf_dayslimit.Look; } }
		public int AgeLimitDays {
			get { return pullf_dayslimit.Get(); }
			set { pullf_dayslimit.Set(value); }
		}
		private void CheckAgeLimitDays () { _Raise("AgeLimitDays"); _Raise("AgeLimitDaysStr"); }
		/// <summary>
		/// Blank, unparsable or negative text stores 1, while "0" stores 0. Examples: "abc" → 1,
		/// "-3" → 1, "30" → 30. A background CheckAgeLimitDays is then scheduled on top of the
		/// field's own change callback.
		/// </summary>
		public string AgeLimitDaysStr {
			get { return AgeLimitDays.ToString(); }
			set {
				if (string.IsNullOrEmpty(value)) value = "1";
				var i = 1;
				if (!int.TryParse(value,out i) || i < 0) i = 1;
				pullf_dayslimit.Set(i);
				TrackedJob.SchedBackground(()=>CheckAgeLimitDays());
			}
		}
		
		/// <summary>
		/// Midnight of the earliest day we intend to see.
		/// </summary>
		private PullProperty<DateTime> pull_filtercreatedafter = new PullProperty<DateTime>(DateTime.Now);
		/// <summary>
		/// Values below 1 are raised to 1. Subtracting i days plus the current time of day lands on
		/// local midnight i calendar days ago. Example: at 15:30:20.500 with i = 90, it subtracts
		/// 90 days, 15 h, 30 min and 20.5 s.
		/// </summary>
		private DateTime compute_filtercreatedafter (IMarkDirty m) {
			int i = pullf_dayslimit.Get(m);
			if (i < 1) i = 1;
			var now = DateTime.Now;
			return now - new TimeSpan(i,now.Hour,now.Minute,now.Second,now.Millisecond);
		}
		
		/// <summary>
		/// Though we don't specify the date/time, we have to on the server end. ListBased holds the last query basis.
		/// This may change unexpectedly, so it should support PullProperty functions.
		/// </summary>
		private PullField<DateTime> pullf_listbasedate = new PullField<DateTime>(DateTime.Now) { MainThreadNotify = MarkDirty.DoNothing };
		private PullProperty<bool> pull_needsquery = new PullProperty<bool>();
		/// <summary>
		/// True when the filter asks for folders older than the last query covered. Example: the
		/// list was based 30 days back and the filter now wants 90, so a wider query is needed.
		/// </summary>
		private bool compute_needsquery (IMarkDirty m) {
			var ll = pull_filtercreatedafter.Get(m);
			var lb = pullf_listbasedate.Get(m);
			return ll < lb;
		}
		
		public bool NeedsQuery { get { return pull_needsquery.Get(); } }
		private void CheckNeedsQuery () { _Raise("NeedsQuery"); }
		/// <summary>
		/// Runs the action inline when the job system cannot schedule, otherwise as a background
		/// job.
		/// </summary>
		internal void Back (Action a) {
			if (!TrackedJob.SupportsScheduling) a();
			else TrackedJob.SchedBackground(a);
		}
		
		/// <summary>
		/// One shared folder with id 0. string2Folder returns it for every token that is not a
		/// positive number, so all such tokens map to this same object.
		/// </summary>
		internal Folder zerofolder = Folder.CreateIsolated(0);

		public OneShotEvent QueryFinished = new OneShotEvent();

		/// <summary>
		/// Maps each folder id to its canonical Folder instance. Every read and write happens under
		/// lock(dict), because query replies and prefetches fill it from other threads.
		/// </summary>
		private Dictionary<long,Folder> dict = new Dictionary<long, Folder>();
		
		/// <summary>
		/// Loaded folders sort first. A missing next action counts as DateTime.MaxValue, so those
		/// folders go last, and equal dates fall back to comparing names.
		/// </summary>
		private int ByActionDateThenName (Folder a, Folder b) {
			if (a == b) return 0;
			// The comparers run inside compute_filteredfolders: the list being computed is the
			// dependent (only a computing property may be marked indeterminate).
			var h = pull_filteredfolders.pull_datalist;
			if (a.pull_loaded.Get(h)) return -1;
			if (b.pull_loaded.Get(h)) return 1;
			var aa = a.pullf_nextaction.Get(h) ?? DateTime.MaxValue;
			var bb = b.pullf_nextaction.Get(h) ?? DateTime.MaxValue;
			var n = DateTime.Compare(aa,bb);
			if (n == 0) n = string.Compare(a.pullf_name.Get(h),b.pullf_name.Get(h));
			return n;
		}
		
		/// <summary>
		/// Loaded folders first, then by name with culture-aware string.Compare.
		/// </summary>
		private int ByName (Folder a, Folder b) {
			if (a == b) return 0;
			var h = pull_filteredfolders.pull_datalist;
			if (a.pull_loaded.Get(h)) return -1;
			if (b.pull_loaded.Get(h)) return 1;
			return string.Compare(a.pullf_name.Get(h), b.pullf_name.Get(h));
		}

		/// <summary>
		/// Returns true to drop the folder. A loaded folder is always kept, whatever the filters
		/// say. The other tests run in order: viability, text criteria, history, age, company, red
		/// star.
		/// </summary>
		private bool FilterIt (Folder f, FilterParams p) {
			if (f==null || p==null) return true;
			
			if (f.pull_loaded.Get(p.m)) return false;
			
			if (p.viableonly && !f.pullf_viable.Get(p.m).GetValueOrDefault()) return true;
			
			string cr = p.crit;
			// The criteria are trimmed, and text that is blank after trimming is ignored. A folder
			// passes when its name contains the text, ignoring case, or its 32-digit "N" GUID
			// starts with it. Example: " loan " matches a folder named "Smith Loan".
			if (cr != null) {
				cr = cr.Trim();
				if (cr.Length > 0) {
					string name = f.pullf_name.Get(p.m);
					int i = -1;
					if (name != null) i = name.IndexOf(cr, StringComparison.InvariantCultureIgnoreCase);
					if (i < 0) {
						if (!f.pullf_uuid.Get(p.m).ToString("N").StartsWith(cr, StringComparison.InvariantCultureIgnoreCase)) return true;
					}
				}
			}
			// With history filtering on, folders never accessed (Accessed equal to MinValue) are
			// dropped.
			if (p.histfilt && f.pull_accessed.Get(p.m) == DateTime.MinValue) return true;
			
			if (f.pullf_created.Get(p.m) < p.createdafter) return true;
			// A company filter of zero or less means no filtering by company.
			if (p.cfilter > 0 && f.pull_effectivecompany.Get(p.m) != p.cfilter) return true;
			// The red-star test comes last, so it decides the result only for folders that passed
			// every earlier test.
			if (p.redstaronly) return !f.pull_redstar.Get(p.m);
			return false;
		}

		/// <summary>
		/// One server query: its folder list and the pending request, if any. Discard cancels and
		/// forgets the request but keeps the results.
		/// </summary>
		public class QueryCluster {
			public PullField<List<Folder>> results = new PullField<List<Folder>>() { MainThreadNotify = MarkDirty.DoNothing };
			public ReplyHandler outstanding;
			public void Discard () {
				if (outstanding != null) {
					outstanding.Cancel();
					outstanding = null;
				}
			}
		}
		/// <summary>
		/// Keyed by the serialized JSON query text. RetrieveCachedQuery clears the dictionary
		/// before every insert, so it holds at most one query.
		/// </summary>
		private Dictionary<string,QueryCluster> cachedqueries = new Dictionary<string, QueryCluster>();

		/// <summary>
		/// Each token is a folder id. A known id returns the cached instance; otherwise a new
		/// folder is created and stored under the same lock, so two threads get the same object for
		/// one id.
		/// </summary>
		protected Folder string2Folder (string s) {
			long l = 0;
			if (!long.TryParse(s,out l) || l <= 0) return zerofolder;
			Folder f = null;
			lock (dict) {
				if (dict.TryGetValue(l,out f)) return f;
				dict[l] = f = NewFolder(l);
			}
			return f;
		}
		
		/// <summary>
		/// Serialized to JSON to form the query sent to the server. The same string is the cache
		/// key, so any change to these values is a different query.
		/// </summary>
		public class jsonqueryseedonly {
			public bool admin { get; set; }
			public string target { get; set; }
			public bool seed { get; set; }
		}
		
		public class jsonquerynoseed : jsonqueryseedonly {
			public DateTime? createdAfter { get; set; }
		}
		
		/// <summary>
		/// A reply for a query that is no longer cached has been replaced and is ignored. The query
		/// text is parsed again to move the list basis to its createdAfter, which happens even when
		/// the reply is an error.
		/// </summary>
		private void OnQueryCompleted (string qry, object js) {
			if (string.IsNullOrEmpty(qry)) return;
			QueryCluster qc;
			lock (cachedqueries) {
				if (!cachedqueries.TryGetValue(qry,out qc)) return;
			}
			var qjson = JsonConvert.DeserializeObject<jsonquerynoseed>(qry);
			if (qjson.createdAfter.HasValue) pullf_listbasedate.Set(qjson.createdAfter.Value);
			// A null reply counts as an empty list. An exception reply clears the pending request
			// and updates InQuery. A cancel stays silent, any other error is shown, and the old
			// results stay as they were.
			if (js == null) {
				js = string.Empty;
			} else if (js is Exception) {
				qc.outstanding = null;
				pull_inquery.SetDirty();
				if (js is CancelException) return;
				ErrorManagement.DoMessageNotification("Error retrieving folder list: " + (js as Exception).Message);
				return;
			}
			// The reply is a whitespace-separated list of ids. Example: "101 102\r\n103" gives
			// three folders taken from dict or created. The results are stored, and then their
			// details are requested.
			var ans = js.ToString(); // most of the time, it's already stringinated.
			var folds = new List<string>(ans.Split(new char[]{' ','\r','\n'}, StringSplitOptions.RemoveEmptyEntries));
			var res = folds.Select(a => string2Folder(a)).ToList();
			qc.outstanding = null;
			qc.results.Set(res);
			pull_inquery.SetDirty();
			RefreshFolderContents(res);
		}
		
		/// <summary>
		/// With null, it works on the current Folders list. It builds one request of the stale
		/// folders: their ids, or their "N" GUIDs when they have no id yet. Example: ids 5 and 9
		/// give " 5 9". It also subscribes to the pub/sub status and new-folder channels when that
		/// service is registered.
		/// </summary>
		public void RefreshFolderContents (List<Folder> ldrs) {
			string req = "";
			if (ldrs == null) ldrs = Folders;
			foreach (var f in ldrs) {
				if (f.fieldsCurrent) continue;
				long l = f.IdSync;
				if (l != 0) req += " " + l;
				else {
					Guid z = f.UUIDAbs;
					if (z != Guid.Empty) req += " " + z.ToString("N");
				}
			}
			PrefetchFolders(req);
			var ps = Repository.InProcess.Get<IPubSub>("IPubSub");
			if (ps != null) {
				ps.Subscribe<folderjson>("folder#statuschange",OnFolderStatusChange);
				ps.Subscribe<folderjson>("folder#new",OnFolderStatusChange);
			}
		}
		
		/// <summary>
		/// Copies the message into a temporary folder. Status changes are forced into the cache and
		/// added if missing. "folder#new" messages only update a folder that is already cached, and
		/// are dropped when the job system cannot dispatch.
		/// </summary>
		private void OnFolderStatusChange (folderjson j, string channel, Int64 id) {
			if (j == null) return;
			Folder f = Folder.CreateIsolated(0);
			j.TransferTo(f);
			if (channel == "folder#new") {
				if (!TrackedJob.CanDispatch) return;
				UpdateFolderCache(f,false);
			} else UpdateFolderCache(f,true);
		}

		/// <summary>
		/// An empty request sends nothing. The counter goes up after the request starts, and each
		/// reply or error brings it back down.
		/// </summary>
		public void PrefetchFolders (string req) {
			if (string.IsNullOrEmpty(req)) return;
			CTWebClient.BeginGetFolderInfo(new AsyncScope<XElement>(myx => FolderInfoProcess(myx)) { OnException = _FolderInfoProcess }, req);
			FolderInfoRequests++;
		}
		
		private void _FolderInfoProcess (Exception ex) {
			FolderInfoRequests--;
			ErrorManagement.DoMessageNotification("Error retrieving folder item data: " + ex.Message);
		}
		
		private void FolderInfoProcess (XElement x) {
			FolderInfoRequests--;
			FolderInfoProcessSync(x);
		}
		
		/// <summary>
		/// Takes every &lt;folder&gt; element, the root included, reads each into a new folder,
		/// drops those that fail to read, and merges the rest into the cache.
		/// </summary>
		private void FolderInfoProcessSync (XElement x) {
			if (x == null) return;
			var flist = x.DescendantsAndSelf("folder").ToList();
			var all = flist.Select(myx => NewFolder(0,null,myx)).Where(k => k!=null).ToList();
			UpdateFolderCache(all);
		}
		
		private void UpdateFolderCache (List<Folder> allfolders) {
			foreach (var a in allfolders) UpdateFolderCache(a);
		}
		
		/// <summary>
		/// A folder with no positive id is returned as is when forced, otherwise null. A new id is
		/// stored only when forced. For a cached id, the new data is copied into the existing
		/// instance, which is returned, so references held elsewhere still see the update.
		/// </summary>
		public Folder UpdateFolderCache (Folder f, bool forced = true) {
			long k = f.IdSync;
			if (k <= 0) {
				if (forced) return f;
				else return null;
			}
			lock (dict) {
				Folder l;
				if (!dict.TryGetValue(k,out l)) {
					if (!forced) return null;
					dict[k] = f;
					f.iface = this;
					return f;
				}
				TransferContent(f,l);
				return l;
			}
		}
		
		/// <summary>
		/// Copies field by field using the Look, Sync and Abs reads so that no dependencies are
		/// registered. Data, Loaded and Accessed are not copied, so content already loaded on the
		/// cached folder survives a refresh.
		/// </summary>
		public static void TransferContent (Folder from, Folder to) {
			if (from == to) return;
			if (from == null || to == null) return;
			to.Id = from.IdSync;
			to.UUID = from.UUIDAbs;
			to.pullf_name.Set(from.pullf_name.Look);
			to.pullf_seed.Set(from.pullf_seed.Look);
			to.fieldsCurrent = from.fieldsCurrent;
			to.Length = from.Length;
			to.Creator = from.CreatorSync;
			to.Company = from.CompanySync;
			to.target = from.target;
			to.Created = from.CreatedAbs;
			to.NextAction = from.NextActionAbs;
			to.FolderViable = from.FolderViableAbs;
			to.Status = from.Status;
			to.CheckedOutBy = from.CheckedOutByAbs;
			to.CheckedOutBySession = from.CheckedOutBySessionAbs;
		}
		
		/// <summary>
		/// Turns null into a new empty list, so callers of compute_folders never get null from it.
		/// </summary>
		private List<Folder> zlist (List<Folder> f) { return f ?? new List<Folder>(); }

		/// <summary>
		/// True only when the repository, the account, a positive primary employer and the role
		/// presentation stored under "RoleCh" all exist, and some chosen role for that employer
		/// allows all folders or is an admin role.
		/// </summary>
		private bool compute_allfolders (IMarkDirty m) {
			var o = pullf_othersessioninfo.Get(m);
			if (o == null) return false;
			var u = pull_account.Get(m);
			if (u == null) return false;
			int incompany = u.PrimaryEmployer;
			if (incompany <= 0) return false;
			var r = o.Get<RolesPresentation>(MarkDirty.GetHandle(m), "RoleCh");
			if (r == null) return false;
			return r.GetChosen(m).Any(rr => rr.filt == incompany && (rr.allfolders || rr.IsAdmin));
		}
		
		private void CheckAllFolders () { _Raise("AllFolders"); }
		public bool AllFolders { get { return pull_allfolders.Get(); } }

		public PullProperty<bool> pull_allfolders = new PullProperty<bool>();
		public PullDefaultProperty<List<Folder>> pull_folders = new PullDefaultProperty<List<Folder>>();
		/// <summary>
		/// An account id of exactly 0, or an age limit of zero or less, falls back to the default
		/// query. Otherwise the query asks for the earlier of the list basis and the filter date,
		/// so a narrower filter reuses the wider list already loaded. Seed queries carry no date.
		/// </summary>
		private List<Folder> compute_folders (IMarkDirty m) {
			bool reliable = false;
			int acctid = pullf_accountid.Get(m);
			if (acctid == 0) return zlist(RetrieveCachedQuery(m,null,ref reliable));
			int dayslimit = pullf_dayslimit.Get(m);
			if (dayslimit <= 0) return zlist(RetrieveCachedQuery(m,null,ref reliable));
			DateTime lifebasis = pullf_listbasedate.Get(m);
			DateTime createdafter = pull_filtercreatedafter.Get(m);
			if (createdafter < lifebasis) lifebasis = createdafter;
			var seedata = pullf_justseeds.Get(m);
			jsonqueryseedonly qjson = null;
			if (seedata) qjson = new jsonqueryseedonly() { target = TargetSync, seed = true };
			else qjson = new jsonquerynoseed() { target = TargetSync, createdAfter = lifebasis, seed = false };
			// The admin flag is part of the key, so gaining or losing all-folders access produces
			// a different query.
			if (pull_allfolders.Get(m)) qjson.admin = true;
			string qry = JsonConvert.SerializeObject(qjson);
			var barf = zlist(RetrieveCachedQuery(m,qry,ref reliable));
			// While the reply is pending, the list already shown is kept, so the view does not
			// empty while it waits.
			if (!reliable) return pull_folders.Current;
			return barf;
		}

		private void CheckFolders () { _Raise("Folders"); }
		public List<Folder> Folders { get { return pull_folders.Get(); } }

		/// <summary>
		/// Anonymous sessions get null and reliable stays false. A key that is already cached
		/// returns its results, and reliable is true only when no request is pending. Any other key
		/// cancels and clears every cached query, then sends the new one with one retry. Both the
		/// reply and the error go to OnQueryCompleted.
		/// </summary>
		private List<Folder> RetrieveCachedQuery (IMarkDirty m, string qry, ref bool reliable) {
			if (IsAnonymous) return null;
			reliable = true;
			if (qry == null) qry = "{ seed:false }";
			QueryCluster c = null;
			bool cc = false;
			lock (cachedqueries) {
				if (cachedqueries.TryGetValue(qry, out c)) {
					reliable = c.outstanding == null;
					return c.results.Get(m);
				}
				c = null;
				if (cachedqueries.Any()) {
					foreach (var j in cachedqueries.Values) j.Discard();
					cachedqueries.Clear();
					cc = true;
				}
				if (!string.IsNullOrEmpty(qry)){
					cachedqueries[qry] = c = new QueryCluster();
					c.outstanding = CTWebClient.BeginQuery(new AsyncScope<string>(str => OnQueryCompleted(qry,str)) { OnException = ex => OnQueryCompleted(qry,ex), RetryCount = 1 }, qry);
					cc = true;
				}
			}
			// InQuery is marked dirty after the lock is released, because its compute method takes
			// the same lock.
			if (cc) pull_inquery.SetDirty();
			if (c == null) return null;
			var newresults = c.results.Get(m);
			reliable = c.outstanding == null;
			return newresults;
		}
		
		/// <summary>
		/// Marks every cached folder stale so the next prefetch asks for all of them again.
		/// Requesting the default key replaces any other cached query, so the recompute that
		/// follows cannot find its old entry and sends a fresh request.
		/// </summary>
		public void RefreshFolders () {
			lock (dict) {
				foreach (var f in dict.Values) f.fieldsCurrent = false;
			}
			bool notrelevant = false;
			RetrieveCachedQuery(null,null,ref notrelevant);
			pull_folders.SetDirty();
		}
		
		public class ToMeTodoChanges {
			public string subject { get; set; }
			public int dropped { get; set; }
			public int modified { get; set; }
			public int added { get; set; }
			public FolderTodo[] inserted { get; set; }
			public bool haschanges { get { return string.Equals(this.subject,"todochanges") && ((this.dropped > 0 || this.modified > 0) || this.added > 0); } }
		}
		
		private void ToMe (ToMeTodoChanges changes, string ch, long tmstmp) {
			if (changes == null || !changes.haschanges) return;
			GetTodos();
			if (changes.inserted != null && changes.inserted.Any()) {
				foreach (var i in changes.inserted) {
					ErrorManagement.DoMessageNotification("Todo: " + i.Description + "\r\n" + i.Comment);
				}
			} else if (changes.added > 0) {
				ErrorManagement.DoMessageNotification("Todo: " + changes.added + " new items added.");
			}
		}

		/// <summary>
		/// Runs only when both the e-mail address and the token are present. The list is fetched
		/// with a bearer token, and the per-user "to#" channel is subscribed in every application
		/// except the one named "FolderService".
		/// </summary>
		internal void GetTodos () {
			string uname = this.EmailAddress;
			string hcode = this.CTWebClient.AuthenticationToken;
			if (!string.IsNullOrEmpty(uname) && !string.IsNullOrEmpty(hcode)) {
				WebManager wm = new WebManager("Fetching todo list for current user...");
				wm.Url = Values.BankBoxPath("MelneFen/issue");
				wm.SetHeader("Authorization", "Bearer " + hcode);
				wm.OnError = ex => OnGetTodo(ex);
				wm.Fetch(OnGetTodo);
				if (Repository.InProcess.Get<string>("ApplicationName") != "FolderService") {
					var ps = Repository.InProcess.Get<IPubSub>("IPubSub");
					if (ps == null) return;
					ps.Subscribe<ToMeTodoChanges>("to#" + uname, ToMe);
				}
			}
		}

		internal Dictionary<Guid,List<ITodo>> todos = new Dictionary<Guid, List<ITodo>>();
		private PullField<int> pullf_fortodos = new PullField<int>() { MainThreadNotify = MarkDirty.DoNothing };
		/// <summary>
		/// A reply starting with "[" is read as a JSON array of FolderTodo and grouped by folder.
		/// Anything else is read as XML with one &lt;folder uuid&gt; element per folder, holding
		/// &lt;issue&gt; children. A repeated folder GUID or bad XML ends up in the catch and is
		/// reported.
		/// </summary>
		protected void OnGetTodo (object obj) {
			if (obj == null) return;
			if (obj is Exception) {
				ErrorManagement.DoMessageNotification("Error fetching todo list for current user: " + (obj as Exception).Message);
				return ;
			}
			string r = obj.ToString();
			try {
				Dictionary<Guid,List<ITodo>> d = null;
				if (r.StartsWith("[")) {
					var feh = JsonConvert.DeserializeObject<List<FolderTodo>>(r);
					d = feh.GroupBy(a => a.Folder).ToDictionary(b => b.Key, b => b.OfType<ITodo>().ToList());
				} else {
					var g = System.Xml.Linq.XElement.Parse(r);
					d = g.Elements("folder").ToDictionary(x => new Guid(x.AttributeVal("uuid")),x => x.Elements("issue").Select(i => new TodoItem(i) as ITodo).ToList());
				}
				lock (todos) {
					todos.Clear();
					foreach (var kvp in d) todos[kvp.Key] = kvp.Value;
				}
				// Increasing the version field marks every reader that called GetTodos(m, g) as
				// dirty.
				pullf_fortodos.Set(pullf_fortodos.Look + 1);
			} catch (Exception ex) {
				ErrorManagement.DoMessageNotification("Error in reply from Todo service: " + ex.Message);
			}
		}
		
		public List<ITodo> GetTodos (IMarkDirty m, Guid g) {
			List<ITodo> d;
			if (m != null) {
				var ftdf = pullf_fortodos.Get(m);
			}
			lock (todos) {
				if (todos.TryGetValue(g,out d)) return d;
			}
			return null;
		}

		/// <summary>
		/// Folder id to the last time it was accessed. It is saved to and loaded from the
		/// "focus.history" profile.
		/// </summary>
		internal Dictionary<long,DateTime> history = new Dictionary<long, DateTime>();
		private PullField<int> onhistory = new PullField<int>() { MainThreadNotify = MarkDirty.DoNothing };
		/// <summary>
		/// Sorts oldest first, so SaveHistory can take the oldest entries from the front.
		/// </summary>
		internal static int ByDateAscend (KeyValuePair<long,DateTime> a, KeyValuePair<long,DateTime> b) {
			if (ReferenceEquals(a, b)) return 0;
			return a.Value.CompareTo(b.Value);
		}
		/// <summary>
		/// A non-null m registers as a dependent of history changes. A folder with no entry gives
		/// DateTime.MinValue.
		/// </summary>
		public DateTime GetHistory (IMarkDirty m, long id) {
			if (m != null) {
				var b = onhistory.Get(m);
			}
			lock (history) {
				DateTime t;
				if (history.TryGetValue(id,out t)) return t;
			}
			return DateTime.MinValue;
		}
		
		public void HistoryChanged () { onhistory.Set(onhistory.Look + 1); }
		/// <summary>
		/// DateTime.MinValue means "remove". Returns true only when the dictionary changed; an id
		/// of zero or less is refused. It does not raise HistoryChanged, so callers do that after a
		/// batch.
		/// </summary>
		public bool SetHistory (long id, DateTime val) {
			if (id <= 0) return false;
			lock (history) {
				if (!history.ContainsKey(id)) {
					if (val == DateTime.MinValue) return false;
					history[id] = val;
				} else if (val == DateTime.MinValue) history.Remove(id);
				else {
					if (history[id] == val) return false;
					history[id] = val;
				}
			}
			return true;
		}
		/// <summary>
		/// Keeps only the 25 most recent entries. Example: with 30 entries, the 5 oldest are
		/// removed and HistoryChanged is raised once. The rest are written as &lt;h id value&gt;
		/// under a root named after the target. The save is a blocking call or an async one whose
		/// result is ignored.
		/// </summary>
		public void SaveHistory (bool synchronous) {
			var rems = new List<long>();
			lock (history) {
				if (history.Count > 25) {
					var hs = new List<KeyValuePair<long,DateTime>>(history);
					hs.Sort(ByDateAscend);
					rems = hs.Take(hs.Count-25).Select(li => li.Key).ToList();
				}
			}
			if (rems.Count > 0) {
				foreach (var rm in rems) SetHistory(rm,DateTime.MinValue);
				HistoryChanged();
			}
			XElement hprof = new XElement("focus.history");
			hprof.SetAttributeValue("name",TargetSync);
			lock (history) {
				foreach (var kvp in history.Keys) {
					var q = new XElement("h");
					q.SetAttributeValue("id",kvp);
					var val = history[kvp];
					// Dates are written with the current culture's default format and read back by
					// DateTime.TryParse in OnGotProfile, so both sides depend on the same culture
					// settings.
					q.SetAttributeValue("value",val.ToString());
					hprof.Add(q);
				}
			}
			if (synchronous) CTWebClient.SetProfile(hprof);
			else CTWebClient.BeginSetProfile(new AsyncScope<bool>(b => {}), hprof);
		}
		
		/// <summary>
		/// Skipped when the account id is zero. The profile request is retried up to twice.
		/// </summary>
		private void FetchHistory () {
			if (AccountId == 0) return;
			CTWebClient.BeginGetProfile(new AsyncScope<string>(OnGotProfile) { RetryCount = 2 }, "focus.history", TargetSync);
		}

		/// <summary>
		/// Clears the history before parsing. For the first element, it walks its &lt;h&gt;
		/// descendant and that element's &lt;h&gt; siblings, reading the id and value attributes.
		/// Only a positive id with a parsed date is stored. A parse error ends the loop but keeps
		/// the entries read so far, and HistoryChanged is raised only if at least one entry was
		/// stored.
		/// </summary>
		private void OnGotProfile (string k) {
			if (string.IsNullOrEmpty(k)) return;
			lock (history) history.Clear();
			bool changed = false;
			try {
				using (var ssr = new System.IO.StringReader(k)) {
				using (XmlReader q = XmlReader.Create(ssr)) {
					while(q.Read()) {
						if (q.NodeType == XmlNodeType.Element) {
							if (!q.ReadToDescendant("h")) break;
							do {
								if (!q.MoveToFirstAttribute()) continue;
								long id = 0;
								DateTime val = DateTime.MinValue;
								do {
									if (q.Name == "id") id = q.ReadContentAsLong();
									else if (q.Name == "value") {
										string str = q.ReadContentAsString();
										DateTime.TryParse(str,out val);
									}
								} while (q.MoveToNextAttribute());
								if (id > 0 && val != DateTime.MinValue) {
									if (SetHistory(id,val)) changed = true;
								}
							} while (q.ReadToNextSibling("h"));
						}
					}
				}}
			} catch {}
			if (changed) HistoryChanged();
		}
		
		/// <summary>
		/// Passes the call to the UserManagement singleton. Callers here treat null as "not known
		/// yet" and an empty array as "no such user".
		/// </summary>
		public User[] GetUsers (IMarkDirty m, object key) { return UserManagement.Instance.GetUsers(m, key); }
		
		public void FlushUser (string s, int newid) { UserManagement.Instance.FlushUser(s,newid); }

		/// <summary>
		/// The pending request for each folder GUID, kept so CancelFolder can cancel it. A new
		/// request for the same GUID replaces the old entry.
		/// </summary>
		private Dictionary<Guid,ReplyHandler> folderreq = new Dictionary<Guid, ReplyHandler>();

		internal void AddFolderRequest (Guid g, ReplyHandler h) {
			if (h == null) return;
			lock (folderreq) folderreq[g] = h;
		}
		
		internal void ClearFolderRequest (Guid g) {
			lock (folderreq) folderreq.Remove(g);
		}
		
		/// <summary>
		/// Takes the handler out of the map under the lock and cancels it after the lock is
		/// released. Folders with nothing pending are ignored.
		/// </summary>
		internal void CancelFolder (Folder f) {
			if (f == null) return;
			Guid k = f.UUIDAbs;
			ReplyHandler h = null;
			lock (folderreq) {
				if (!folderreq.TryGetValue(k, out h)) return;
				folderreq.Remove(k);
			}
			if (h == null) return;
			h.Cancel();
		}
		
		/// <summary>
		/// Folder data from pub/sub messages. TransferTo maps appid to the id, customer to Creator,
		/// provider to Company, and lastmodified to Accessed (MinValue when missing). fieldsCurrent
		/// is set only when an id came through.
		/// </summary>
		public class folderjson {
			public Guid uuid { get; set; }
			public int appid { get; set; }
			public int checkedOutBy { get; set; }
			public string checkedOutBySession { get; set; }
			public int customer { get; set; }
			public int provider { get; set; }
			public string AppLocation { get; set; }
			public DateTime createdon { get; set; }
			public DateTime? lastmodified { get; set; }
			public string name { get; set; }
			public DateTime? nextaction { get; set; }
			public string status { get; set; }
			public string target { get; set; }
			public string deleteflag { get; set; }
			public bool folderviable { get; set; }
			public bool seed { get; set; }
			public bool shared { get; set; }
			public int contentLength { get; set; }

			internal void TransferTo (Folder a) {
				if (a == null) return;
				a.pullf_uuid.Set(uuid);
				a.pullf_id.Set(appid);
				a.target = target;
				a.CheckedOutBy = checkedOutBy;
				a.CheckedOutBySession = checkedOutBySession;
				a.pullf_created.Set(createdon);
				a.pullf_nextaction.Set(nextaction);
				a.pullf_seed.Set(seed);
				a.pullf_viable.Set(folderviable);
				a.Creator = customer;
				a.Company = provider;
				a.Length = contentLength;
				a.Status = status;
				a.Accessed = lastmodified ?? DateTime.MinValue;
				a.pullf_name.Set(name);
				a.fieldsCurrent = a.pullf_id.Look != 0;
			}
		}

		public event Action OnDataSavesComplete;
		
		/// <summary>
		/// Saves still in flight. It is changed only under lock(this).
		/// </summary>
		private uint _dsip = 0;
		/// <summary>
		/// At the moment we save a new or changed folder, it should
		/// increment this counter (internally) and this counter should
		/// decrement (once all the outstanding posts have completed)
		/// to zero, at which point OnDataSavesComplete should be raised.
		/// </summary>
		public bool HasDataSavesPending { get { return _dsip != 0; } }
		/// <summary>
		/// Called before each checkin, undo or post starts; each must be matched by one
		/// CheckAfterSave, on success or through HandleException.
		/// </summary>
		internal void AddDataSaveInProgress (uint count = 1) {
			if (count == 0) return;
			lock (this) _dsip += count;
		}
		/// <summary>
		/// Decrements are ignored when the count is already zero, and a decrement larger than the
		/// count clamps it to zero. Example: with 3 pending, a decrement of 1 leaves 2;
		/// decrementing 2 more reaches zero and fires OnDataSavesComplete outside the lock.
		/// </summary>
		internal void DecrementDataSaveInProgress (uint count = 1) {
			if (count == 0) return;
			lock (this) {
				if (_dsip == 0) return;
				if (count >= _dsip) _dsip = 0;
				else { _dsip -= count; return; }
			}
			var ev = OnDataSavesComplete;
			if (ev != null) ev();
		}
		
		internal void CheckAfterSave () {
			DecrementDataSaveInProgress();
		}
		
		/// <summary>
		/// Argument errors throw right away. Network errors go through HandleException, which sets
		/// f.Error. Bad replies set it in FinishFetch. Either way, a non-empty error after the
		/// finally block is thrown again as one exception.
		/// </summary>
		public async Task FetchTaskAsync (Folder f) {
			if (f == null) throw new Exception("The provided folder is null in FetchTaskAsync");
			var g = f.UUIDAbs;
			if (g == Guid.Empty) throw new Exception("The UUID of the folder is Empty in FetchTaskAsync");
			f.SetError(null);
			f.fetching = true;
			try {
				var rsp = await CTWebClient.CallMethodTaskAsync("Fetch", new object[] { g });
				if (rsp == null) throw new Exception("Unexpected null result from Fetch");
				var rspx = rsp as XElement;
				if (rspx == null) throw new Exception("Unexpected result from Fetch: " + rsp.GetType());
				FinishFetch(f,rspx);
			} catch (Exception ex) { HandleException(f,ex,"FetchTaskAsync",false,false); }
			finally { f.fetching = false; }
			if (!string.IsNullOrEmpty(f.Error)) {
				throw new Exception("FetchTaskAsync failed: " + f.Error);
			}
		}
		
		/// <summary>
		/// Callback form of a fetch. The handler is stored under the folder's GUID so CancelFolder
		/// can reach it, and both the success and the error path remove it. The callback runs on
		/// the thread TrackedJob.InMainThread gives.
		/// </summary>
		public void Fetch (Folder f) {
			if (f==null) return;
			f.fetching = true;
			Guid g = f.UUIDAbs;
			var wc = CTWebClient;
			var wman = new AsyncScope<XElement>(x => {
				ClearFolderRequest(g);
				f.fetching = false;
				FinishFetch(f,x);
			}) { InMainThread = TrackedJob.InMainThread };
			wman.OnException = Ex => {
				ClearFolderRequest(g);
				f.fetching = false;
				f.SetError(Ex.Message);
				f.RaiseDataError();
			};
			var h = wc.BeginFetch(wman, g);
			AddFolderRequest(g,h);
		}
		
		/// <summary>
		/// Marks this folder stale, then prefetches every stale folder in Folders, including this
		/// one.
		/// </summary>
		public void Ding (Folder f) {
			f.fieldsCurrent = false;
			RefreshFolderContents(null);
		}

		/// <summary>
		/// A reply that fails LooksGood becomes the folder's error text. A good reply is stored as
		/// the folder's data and marks it loaded, checked out by the current account and just
		/// accessed. History is then saved in the background, DataReady is raised, and fresh fields
		/// are requested.
		/// </summary>
		public void FinishCheckout (Folder f, XElement s) {
			if (f == null) return;
			if (!Folder.LooksGood(s)) {
				f.SetError(s.ToString());
			} else {
				f.Data = s;
				f.Loaded = true;
				f.CheckedOutBy = AccountId;
				f.Accessed = DateTime.Now;
				SaveHistory(false);
				f.RaiseDataReady();
				Ding(f);
			}
		}

		/// <summary>
		/// Same as FinishCheckout, except that the checkout owner is left unchanged.
		/// </summary>
		private void FinishFetch (Folder f, XElement Result) {
			if (f == null) return;
			if (!Folder.LooksGood(Result)) {
				f.SetError(Result.ToString());
			} else {
				f.Data = Result;
				f.Loaded = true;
				f.Accessed = DateTime.Now;
				SaveHistory(false);
				f.RaiseDataReady();
				Ding(f);
			}
		}
		
		/// <summary>
		/// Clears the pending request and every busy flag, even when ex is null. A cancel sets
		/// "&lt;name&gt; Cancelled."; any other error sets its message, logs it and reports it.
		/// showit adds a user notification, and issave performs the save decrement that the failed
		/// operation skipped.
		/// </summary>
		private void HandleException (Folder f, Exception ex, string cancelling, bool showit, bool issave) {
			if (f == null) return;
			ClearFolderRequest(f.UUIDAbs);
			f.checkingin = f.checkingout = f.fetching = f.postingnew = false;
			if (ex == null) return;
			if (ex is CancelException) {
				if (string.IsNullOrEmpty(cancelling)) cancelling = "Request";
				f.SetError(cancelling + " Cancelled.");
			} else {
				f.SetError(ex.Message);
				ErrorManagement.WriteToLog("Error in " + cancelling + ": " + f.Name + "\r\n");
				ErrorManagement.ReportException(ex);
			}
			if (!string.IsNullOrEmpty(f.Error)) {
				if (showit) ErrorManagement.DoMessageNotification("Error in " + cancelling + ": " + f.Name + ": " + f.Error);
			}
			f.RaiseDataError();
			if (issave) CheckAfterSave();
		}

		/// <summary>
		/// forced calls "TakeOver" instead of "Checkout". As in FetchTaskAsync, failures come back
		/// as one exception after the busy flag is cleared.
		/// </summary>
		public async Task CheckoutTaskAsync (Folder f, bool forced) {
			if (f == null) throw new Exception("The provided folder is null in CheckoutTaskAsync");
			var g = f.UUIDAbs;
			if (g == Guid.Empty) throw new Exception("The UUID of the folder is Empty in CheckoutTaskAsync");
			f.SetError(null);
			f.checkingout = true;
			try {
				var mthd = forced ? "TakeOver" : "Checkout";
				var rspr = await CTWebClient.CallMethodTaskAsync(mthd, new object[] { g });
				if (rspr == null) throw new Exception("Unexpected null result from " + mthd);
				var rrsp = rspr as XElement;
				if (rrsp == null) throw new Exception("Unexpected result from " + mthd + ": " + rspr.GetType());
				FinishCheckout(f, rrsp);
			} catch (Exception ex) { HandleException(f,ex,"CheckoutTaskAsync",false,false); }
			finally { f.checkingout = false; }
			if (!string.IsNullOrEmpty(f.Error)) throw new Exception("CheckoutTaskAsync failed: " + f.Error);
		}
		
		/// <summary>
		/// Callback form of a checkout. The success path clears the busy flag and finishes the
		/// checkout, and errors go through HandleException without a notification.
		/// </summary>
		public void CheckOut (Folder f, bool forced) {
			if (f == null) return;
			f.checkingout = true;
			Guid uid = f.UUIDAbs;
			var wmr = new AsyncScope<XElement>(x => {
				f.checkingout = false;
				FinishCheckout(f,x);
			}) { InMainThread = TrackedJob.InMainThread };
			wmr.OnException = Ex => {
				HandleException(f,Ex,"Checkout",false,false);
			};
			var wmgr = wmr;
			ReplyHandler h = null;
			if (forced) h = CTWebClient.BeginTakeOver(wmgr, uid);
			else h = CTWebClient.BeginCheckout(wmgr, uid);
			AddFolderRequest(uid,h);
		}
		
       // Return the UUID as a Guid if UUID is present, else return null
       private static Guid? NORBELORGuid (XElement x) {
          string s = x.Attribute("uuid")?.Value;
          if (string.IsNullOrWhiteSpace(s)) return (Guid?)null;
          Guid g;
          if (!Guid.TryParse(s, out g)) return (Guid?)null;
          return g;
   	   }

		/// <summary>
		/// The GUID inside the data must match the folder. A data element with no uuid, or an
		/// unparsable one, also fails this test. The save counter is raised only after the checks,
		/// so an argument error never leaves it raised.
		/// </summary>
		internal async Task CheckinTaskAsync (Folder f) {
			if (f == null) throw new Exception("The provided folder is null in CheckinTaskAsync");
			var g = f.UUIDAbs;
			if (g == Guid.Empty) throw new Exception("The UUID of the folder is Empty in CheckinTaskAsync");
			var folderdata = f.Data;
			if (folderdata == null) throw new Exception("The folder data is null in CheckinTaskAsync");
			var aGuid=NORBELORGuid(folderdata);
			if (aGuid != g) throw new Exception("The folder record and its XML data don't have the same GUID.");
			f.checkingin = true;
			AddDataSaveInProgress();
			f.SetError(null);
			try {
				var rspr = await CTWebClient.CallMethodTaskAsync("UpdateFolder", new object[] { folderdata });
				if (rspr == null || !(rspr is bool)) throw new Exception("Unexpected result from UpdateFolder: " + (rspr == null ? "<null>" : rspr.ToString()));
				bool breply = (bool)rspr;
				if (breply) {
					f.CheckedOutBy = 0;
					Ding(f);
				} else f.SetError("Checkin failed - web call returned 'false'");
				// Both a true and a false reply count as a finished save. Exceptions decrement
				// through HandleException, whose issave is true.
				CheckAfterSave();
			} catch (Exception ex) { HandleException(f,ex,"Checking In",false,true); }
			finally { f.checkingin = false; }
			if (!string.IsNullOrEmpty(f.Error)) throw new Exception("Error Checking In " + f.Name + ": " + f.Error);
		}
		
		/// <summary>
		/// Callback form of a checkin. A false reply or an error is shown to the user, and every
		/// outcome decrements the save counter once.
		/// </summary>
		internal void Checkin (Folder f) {
			if (f == null) return;
			f.checkingin = true;
			AddDataSaveInProgress();
			Guid g = f.UUIDAbs;
			var x = f.Data;
			var wc = CTWebClient;
			var wman = new AsyncScope<bool>(b => {
				f.checkingin = false;
				ClearFolderRequest(g);
				if (b) {
					f.CheckedOutBy = 0;
					Ding(f);
				} else f.SetError("Checkin failed - web call returned 'false'");
				if (!string.IsNullOrEmpty(f.Error)) ErrorManagement.DoMessageNotification("Error Checking In Folder " + f.Name + ": " + f.Error);
				CheckAfterSave();
			}) { InMainThread = TrackedJob.InMainThread };
			wman.OnException = Ex => {
				f.checkingin = false;
				HandleException(f,Ex,"CheckIn",true,true);
			};
			var h = wc.BeginUpdateFolder(wman, x);
			AddFolderRequest(g,h);
		}
		
		
		/// <summary>
		/// A null folder returns without throwing. Any reply that is not a bool counts as false. On
		/// success it clears the owner, the session and the error, then refreshes.
		/// </summary>
		public async Task UndoCheckoutTaskAsync (Folder f) {
			if (f == null) return;
			var g = f.UUIDAbs;
			f.checkingin = true;
			AddDataSaveInProgress();
			try {
				var rspr = await CTWebClient.CallMethodTaskAsync("UndoCheckout", new object[] { g });
				bool result = rspr as bool? ?? false;
				if (!result) f.SetError("Undo of checkout failed");
				else {
					f.CheckedOutBy = 0;
					f.CheckedOutBySession = null;
					f.SetError(null);
					Ding(f);
				}
				CheckAfterSave();
			} catch (Exception ex) { HandleException(f,ex,"Undo Checkout",false,true); }
			finally { f.checkingin = false; }
			if (!string.IsNullOrEmpty(f.Error)) throw new Exception("UndoCheckoutTaskAsync failed: " + f.Error);
		}
		
		/// <summary>
		/// Callback form of the undo, with the same results. Errors decrement through
		/// HandleException without a notification.
		/// </summary>
		public void UndoCheckout (Folder f) {
			if (f==null) return;
			var g = f.UUIDAbs;
			f.checkingin = true;
			AddDataSaveInProgress();
			var wmg = CTWebClient;
			var wm = new AsyncScope<bool>(b => {
				ClearFolderRequest(g);
				f.checkingin = false;
				if (b) {
					f.CheckedOutBy = 0;
					f.CheckedOutBySession = null;
					f.SetError(null);
					Ding(f);
				} else f.SetError("Undo of checkout failed");
				CheckAfterSave();
			}) { InMainThread = TrackedJob.InMainThread };
			wm.OnException = Ex => {
				f.checkingin = false;
				HandleException(f,Ex,"Undo Checkout",false,true);
			};
			var h = wmg.BeginUndoCheckout(wm, g);
			AddFolderRequest(g,h);
		}

		/// <summary>
		/// While true, OnPosted saves history with a blocking call instead of in the background.
		/// </summary>
		public bool ShutdownInProgress = false;
		
		/// <summary>
		/// Gives a newly posted folder its server id and fills in a missing company from the
		/// proposed one and a missing creator from the current account. It records the checkout
		/// owner when the folder was kept checked out, caches the folder with a refresh, and saves
		/// history.
		/// </summary>
		private void OnPosted (Folder f, int myid, long chkout = 0, string sess = null) {
			f.Id = myid;
			f.Loaded = f.DataAtLeast(Folder.ElementLevel.AboveFields);
			f.Accessed = DateTime.Now;
			if (f.CompanySync == 0 && f.ProposedCompanyAbs > 0) f.Company = f.ProposedCompanyAbs;
			if (f.CreatorSync == 0) f.Creator = AccountIdSync;
			if (chkout > 0) {
				f.CheckedOutBy = chkout;
				if (!string.IsNullOrEmpty(sess)) f.CheckedOutBySession = sess;
			}
			EnsureFolder(ref f,true);
			SaveHistory(ShutdownInProgress);
		}
		
		/// <summary>
		/// Places the provided folder into this sessions cache without
		/// seeking to a read, write, publish, or whatever. Only valid for
		/// fields Id and UUID. Other fields will be disregarded. Returns
		/// an exception if dict already holds a reference to this
		/// folder by id.
		/// </summary>
		public Exception EnsureFolder (ref Folder f, bool refresh = false) {
			// Failures are returned, not thrown. If the id is already cached, f is switched to the
			// cached instance through ref and an exception is returned. Otherwise the folder is
			// cached and, in the background, added to the current Folders list and to the front of
			// the filtered view, and refreshed when asked.
			if (f == null || f.IdSync <= 0 || f.UUIDAbs == Guid.Empty) return new Exception("Unable to inject a folder that is missing its primary identifier keys");
			lock (dict) {
				if (dict.ContainsKey(f.IdSync)) {
					f = dict[f.IdSync];
					return new Exception("Cannot inject a folder whose Id is already cached.");
				}
				dict[f.IdSync] = f;
				f.iface = this;
			}
			var fcop = f;
			TrackedJob.SchedBackground(()=>{
				pull_folders.Current.Add(fcop);
				pull_filteredfolders.rawcollection.Insert(0,fcop);
				if (refresh) Ding(fcop);
			});
			return null;
		}

		/// <summary>
		/// Needs a name and data. The proposed owner and the target are written onto the data
		/// element itself before posting. A positive int reply is the new id. With keepcheckedout,
		/// the current account and the client's session are recorded as the checkout owner.
		/// </summary>
		internal async Task PostNewTaskAsync (Folder f, bool seed, bool keepcheckedout) {
			if (f == null) throw new Exception("The provided folder is null in PostNewTaskAsync");
			string label = f.pullf_name.Look;
			if (string.IsNullOrWhiteSpace(label)) throw new Exception("The folder's assigned name is blank in PostNewTaskAsync");
			var Xm = f.Data;
			if (Xm == null) throw new Exception("The folder's data cannot be empty in PostNewTaskAsync");
			string target = f.shorttarget;
			f.SetError(null);
			f.postingnew = true;
			AddDataSaveInProgress();
			try {
				if (f.ProposedCompanyAbs > 0) Xm.SetAttributeValue("proposedOwner", f.ProposedCompanyAbs);
				Xm.SetAttributeValue("target", target);
				var rspr = await CTWebClient.CallMethodTaskAsync("PostNew", new object[] { Xm, label, seed, keepcheckedout });
				if (!(rspr is int && (int)rspr > 0)) throw new Exception("Unexpected result from PostNew: " + (rspr == null ? "<null>" : rspr.ToString()));
				if (keepcheckedout) {
					var sessid = CTWebClient.GetSession();
					OnPosted(f, (int)rspr, AccountIdSync, sessid);
				} else OnPosted(f, (int)rspr);
				CheckAfterSave();
			} catch (Exception ex) { HandleException(f,ex,"Posting New Folder",false,true); }
			finally { f.postingnew = false; }
			if (!string.IsNullOrEmpty(f.Error)) throw new Exception("Error (PostNewTaskAsync): " + f.Error);
		}

		/// <summary>
		/// Gives the error to the callback as an &lt;error&gt; element holding the message, so
		/// callers get one shape for every outcome.
		/// </summary>
		private void OnProfileError (Exception ex, Action<XElement> c) {
			XElement xExcep = new XElement("error");
			xExcep.Value = ex.Message;
			c.Invoke(xExcep);
		}
	
		/// <summary>
		/// Tries to fetch the specified profile from server and
		/// returns an XElement (requiring casual conversion) containing the contents.
		/// </summary>
		/// <param name="a">The top-level element name that should be in the returned XElement.</param>
		/// <param name="b">The profile reference name to fetch</param>
		/// <param name="c">The completion delegate to which will be passed the XElement (or an "error" element if there's an error)</param>
		public void FetchProfile (string a, string b, Action<XElement> c) {
			// A null callback does nothing. An empty reply gives an element named a with a name
			// attribute b. Text that is not XML, request errors, and an a that is not a valid
			// element name all give the <error> element instead.
			if (c==null) return;
			XElement result = null;
			try {
				result = new XElement(a);
				result.SetAttributeValue("name", b);
				var wmr = new AsyncScope<string>(s => {
					if (string.IsNullOrEmpty(s)) {
						c(result);
					} else {
						try {
							c(XElement.Parse(s));
						} catch (Exception ex) { OnProfileError(ex,c); }
					}
				}) { InMainThread = TrackedJob.InMainThread, OnException = ex => OnProfileError(ex,c) };
				CTWebClient.BeginGetProfile(wmr, a, b);
			} catch (Exception ex) { OnProfileError(ex,c); }
		}
		
		/// <summary>
		/// The base keeps no subscribers, so changes are announced only through an overridden
		/// _Raise.
		/// </summary>
		public virtual event PropertyChangedEventHandler PropertyChanged {
			add { }
			remove { }
		}
		public void GetHats(int id, Action<string> onresult) { UserManagement.Instance.GetHats(id, onresult); }
		public void CreateAccount(string username, string company, Action<Exception> onerror, Action<int> onsuccess) { UserManagement.Instance.CreateAccount(username, company, onerror, onsuccess); }

		/// <summary>
		/// Name lookup for the repository and other pull readers. Only the five sponsor and login
		/// names are known; any other name gives null.
		/// </summary>
		public object Pull (IMarkDirty m, string propertyname) {
			switch (propertyname) {
				case "LoginName": return pull_loginname.Get(m);
				case "SponsorId": return pull_sponsorid.Get(m);
				case "Sponsoring": return pull_sponsoring.Get(m);
				case "SponsorName": return pull_sponsorname.Get(m);
				case "SponsorRow": return pull_sponsorrow.Get(m);
			}
			return null;
		}
	}
}

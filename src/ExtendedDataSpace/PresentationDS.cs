using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using CommonExtensions;
using static ExtendedDataSpace.ContainerDS;
using Newtonsoft.Json;
namespace ExtendedDataSpace
{
	/// <summary>
	/// The point of this data-provider is to provide a "presentation" of the object actually selected by the user.
	/// </summary>
    public class PresentationDS : BriveRex.CTDataProviderBase, CT.IPullPropertySource
    {
        /// <summary>
        /// Optional hook for the "Password" path in SetValueOf; its return value is passed back to
        /// the caller, and when it is null the caller gets an Exception object instead.
        /// </summary>
        public Func<string, object> PasswordSetter = null;

        public PresentationDS()
        {
            // Every pull property has to be wired up here before any page pulls a value, because a
            // property whose generate delegate is still unset has nothing to compute from.
            Pulls();
        }

        #region SessionInfo

        PullField<Repository> pullf_sessioninfo = new PullField<Repository>();
        void CheckSessionInfo()
        {
            _Raise("SessionInfo");
        } 

        /// <summary>
        /// This is the object corresponding to the component instance, which is a subclass (webpart, page, widget, etc) of CT.Repository
        /// </summary>
        public Repository SessionInfo
        {
            get { return pullf_sessioninfo.Get(); }
            set
            {
                // Look reads the current value without registering a dependency, so swapping the
                // session never makes this setter depend on itself.
                var was = pullf_sessioninfo.Look;
                // An identical assignment does nothing and does not clear the back-reference on
                // the repository.
                if (was == value) return;
                // The old repository has to drop its "presentationDS" link before the new one gets
                // it, so that only one repository points back at this provider.
                if (was != null) was.SetValue("presentationDS", null);
                pullf_sessioninfo.Set(value);
                if (value != null) value.SetValue("presentationDS", this);
            }
        }

        #endregion
        #region Initialization

        /// <summary>
        /// Called during initialzation step to create "interesting" props.
        /// </summary>
        void Pulls()
        {
            // Each MainThreadNotify raises the public property's name when its cached value goes
            // dirty. The names must match the case labels in Pull and the property names, or bound
            // controls never hear of the change.
            pullf_sessioninfo.MainThreadNotify = this.CheckSessionInfo;
            pull_activeroles.generate = compute_activeroles;
            pull_activeroles.MainThreadNotify = this.CheckActiveRoles;
            pull_canadmin.generate = compute_canadmin;
            pull_canadmin.MainThreadNotify = this.CheckCanAdmin;
            pull_candevelop.generate = compute_candevelop;
            pull_candevelop.MainThreadNotify = this.CheckCanDevelop;
            pull_canuseissueslist.generate = compute_canuseissueslist;
            pull_canuseissueslist.MainThreadNotify = this.CheckCanUseIssuesList;
            pull_canusemaster.generate = compute_canusemaster;
            pull_canusemaster.MainThreadNotify = this.CheckCanUseMaster;
            pull_companyid.generate = compute_companyid;
            pull_companyid.MainThreadNotify = this.CheckForCompanyId;
            // pull_companyobject, pull_fss and pull_rp are internal steps with no notifier. Their
            // dependents are marked dirty through the dependency chain instead.
            pull_companyobject.generate = compute_companyobject;
            pull_companyrow.generate = compute_companyrow;
            pull_companyrow.MainThreadNotify = this.CheckForCompanyRow;
            pull_companytitle.generate = compute_companytitle;
            pull_companytitle.MainThreadNotify = this.CheckForCompanyTitle;
            pull_connection.generate = compute_connection;
            pull_connection.MainThreadNotify = this.CheckConnection;
            pull_form.generate = compute_form;
            pull_form.MainThreadNotify = this.CheckForm;
            pull_fss.generate = compute_fss;
            pull_hea.generate = compute_hea;
            pull_hea.MainThreadNotify = this.CheckForHasEditAuthority;
            pull_isdeveloper.generate = compute_isdeveloper;
            pull_isdeveloper.MainThreadNotify = this.CheckIsDeveloper;
            pull_isemployee.generate = compute_isemployee;
            pull_isemployee.MainThreadNotify = this.CheckIsEmployee;
            pull_maxstep.generate = compute_maxstep;
            pull_maxstep.MainThreadNotify = this.CheckForMaxStep;
            pull_rp.generate = compute_rp;
            pull_role.generate = compute_role;
            pull_role.MainThreadNotify = this.CheckRole;
            pull_rolech.generate = compute_rolech;
            pull_rolech.MainThreadNotify = this.CheckRoleCh;
            pull_step.generate = compute_step;
            pull_step.MainThreadNotify = this.CheckForStep;
            pull_stepnumber.generate = compute_stepnumber;
            pull_stepnumber.MainThreadNotify = this.CheckForStepNumber;
            pull_steps.generate = compute_steps;
            pull_steps.MainThreadNotify = this.CheckForSteps;
            pull_username.generate = compute_username;
            pull_username.MainThreadNotify = this.CheckForUserName;
        }

        #endregion
        #region IPullPropertySource

        /// <summary>
        /// The public implementation of IPullPropertySource.
        /// </summary>
        /// <param name="m">the dependent doing the pulling</param>
        /// <param name="nm">the string name of the property to be pulled</param>
        /// <returns>the property value, if any</returns>
        public object Pull(IMarkDirty m, string nm)
        {
            switch (nm)
            { 
				case "ActiveRoles":
					return pull_activeroles.Get(m);
case "CanAdmin":
					return pull_canadmin.Get(m);
case "CanDevelop":
					return pull_candevelop.Get(m);
case "CanUseIssuesList":
					return pull_canuseissueslist.Get(m);
case "CanUseMasterInput":
					return pull_canusemaster.Get(m);
case "Company":
					return pull_companyid.Get(m);
case "CompanyRow":
					return pull_companyrow.Get(m);
case "CompanyTitle":
					return pull_companytitle.Get(m);
case "Connection":
					return pull_connection.Get(m);
case "Form":
					return pull_form.Get(m);
case "HasEditAuthority":
					return pull_hea.Get(m);
case "IsDeveloper":
					return pull_isdeveloper.Get(m);
case "IsEmployee":
					return pull_isemployee.Get(m);
case "MaxStep":
					return pull_maxstep.Get(m);
case "Role":
					return pull_role.Get(m);
case "RoleCh":
					return pull_rolech.Get(m);
case "Step":
					return pull_step.Get(m);
case "StepNumber":
					return pull_stepnumber.Get(m);
case "Steps":
					return pull_steps.Get(m);
case "UserName":
					return pull_username.Get(m);
				default: return null; 
			}
		}

        #endregion
        #region ActiveRoles

        public PullListProperty<RoleCh> pull_activeroles = new PullListProperty<RoleCh>(); 
		void CheckActiveRoles()
        {
			_Raise("ActiveRoles");
        }

		IEnumerable<RoleCh> compute_activeroles(IMarkDirty m) // IEnumerable<*>
		{
            // With no session the role list is empty, so callers that chain LINQ calls onto
            // pull_activeroles (IsDeveloper, RoleCh and the others) get an empty role or false.
            RolesPresentation rp = pull_rp.Get(m);
            if (rp == null) return Enumerable.Empty<RoleCh>();
            return rp.GetChosen(m);
		}

		/// <summary>
		/// The data that drives the first list on the page
		/// </summary>
        public List<RoleCh> ActiveRoles
        {
			// With no session set the pulled list is empty.
			get { return pull_activeroles.Get().ToList(); }
		}

        #endregion

        #region RoleCh

        PullProperty<RoleCh> pull_rolech = new PullProperty<RoleCh>();
		void CheckRoleCh()
        {
			_Raise("RoleCh");
        }

		RoleCh compute_rolech(IMarkDirty m)
		{
            // The first chosen role counts as the current one. An empty choice gives null, and
            // Role then reports an empty string.
            IEnumerable<RoleCh> ier = pull_activeroles.Get(m);
            return ier.FirstOrDefault();
		}

		/// <summary>
		/// The "current" object of the first list, i.e. that being displayed in its own page at this instant -- showing all the fields
		/// </summary>
        public RoleCh RoleCh
        {
			get { return pull_rolech.Get(); }
		}

        #endregion

        #region Role

        PullProperty<string> pull_role = new PullProperty<string>();
		void CheckRole()
        {
			_Raise("Role");
        }

		string compute_role(IMarkDirty m)
		{
            RoleCh rch = pull_rolech.Get(m);
            // Empty string rather than null, so page bindings always have text to show.
            if (rch == null) return string.Empty;
            // The admin flag overrides the role's own key name, so an admin's role always shows as
            // "Administrator".
            if (rch.IsCurrentAdmin) return "Administrator";
            return rch.KeyName;
		}

		/// <summary>
		/// The role shown on the page, e.g. Electrician
		/// </summary>
        public string Role
        {
			get { return pull_role.Get(); }
		}

        #endregion
        #region IsDeveloper

        PullProperty<bool> pull_isdeveloper = new PullProperty<bool>();
        void CheckIsDeveloper()
        {
            _Raise("IsDeveloper");
        }

        bool compute_isdeveloper(IMarkDirty m) // bool
        {
            // Any() over an empty list gives false, so a session with no chosen role is not a
            // developer.
            return pull_activeroles.Get(m).Any(t => t.IsDeveloper);
        }

        /// <summary>
        /// True if any of the chosen roles is a developer role
        /// </summary>
        public bool IsDeveloper
        {
            get { return pull_isdeveloper.Get(); }
        }

        #endregion
        #region IsEmployee

        PullProperty<bool> pull_isemployee = new PullProperty<bool>();
        void CheckIsEmployee()
        {
            _Raise("IsEmployee");
        }

        bool compute_isemployee(IMarkDirty m) // bool
        {
            return pull_activeroles.Get(m).Any(t => t.employee);
        }

        /// <summary>
        /// True if any of the chosen roles is an employee role
        /// </summary>
        public bool IsEmployee
        {
            get { return pull_isemployee.Get(); }
        }

        #endregion
        #region CanUseIssuesList

        PullProperty<bool> pull_canuseissueslist = new PullProperty<bool>();
        void CheckCanUseIssuesList()
        {
            _Raise("CanUseIssuesList");
        }

        bool compute_canuseissueslist(IMarkDirty m) // bool
        {
            // The user can use the issues list if even one chosen role is not limited to form
            // input. With no chosen roles the answer is false.
            return pull_activeroles.Get(m).Any(r => !r.InputByForm);
        }

        /// <summary>
        /// True if any of the chosen roles is not restricted to input by form
        /// </summary>
        public bool CanUseIssuesList
        {
            get { return pull_canuseissueslist.Get(); }
        }

        #endregion
        #region CanAdmin

        PullProperty<RolesPresentation> pull_rp = new PullProperty<RolesPresentation>();

        /// <summary>
        /// The roles presentation is stored on the session repository under the key "RoleCh".
        /// GetHandle turns the dirty-mark into a lock handle, so a change to that entry invalidates
        /// this value.
        /// </summary>
        RolesPresentation compute_rp(IMarkDirty m)
        {
            Repository si = pullf_sessioninfo.Get(m);
            if (si == null) return null;
            return si.Get<RolesPresentation>(MarkDirty.GetHandle(m), "RoleCh");
        }

        PullProperty<bool> pull_canadmin = new PullProperty<bool>();
		void CheckCanAdmin()
        {
			_Raise("CanAdmin");
        }

		/// <summary>
		/// Unlike IsDeveloper and IsEmployee, this looks at the roles offered to the user, not the
		/// ones chosen. A user can have CanAdmin true while IsDeveloper is false.
		/// </summary>
		bool compute_canadmin(IMarkDirty m) // bool
		{
            RolesPresentation rp = pull_rp.Get(m);
            if (rp == null) return false;
            return rp.GetOffered(m).Any(r => r.IsAdmin);
		}


		/// <summary>
		/// True means that the user is welcome to actually access admin portions of the web.
		/// </summary>
        public bool CanAdmin
        {
			get { return pull_canadmin.Get(); }
		}

        #endregion
        #region CanDevelop
        
        PullProperty<bool> pull_candevelop = new PullProperty<bool>();
		void CheckCanDevelop()
        {
			_Raise("CanDevelop");
        }

		bool compute_candevelop(IMarkDirty m) // bool
		{
            RolesPresentation rp = pull_rp.Get(m);
            if (rp == null) return false;
            return rp.GetOffered(m).Any(r => r.IsDeveloper);
		}

		/// <summary>
		/// True means that one of the roles offered to the user is a developer role.
		/// </summary>
        public bool CanDevelop
        {
			get { return pull_candevelop.Get(); }
		}

        #endregion

        #region CanUseMaster
        
        PullProperty<bool> pull_canusemaster = new PullProperty<bool>();
		void CheckCanUseMaster()
        {
			_Raise("CanUseMasterInput");
        }

		bool compute_canusemaster(IMarkDirty m) // bool
		{
            RolesPresentation rp = pull_rp.Get(m);
            if (rp == null) return false;
            // All() on an empty chosen list is true, so a user with no chosen role is refused
            // master input before edit authority is even checked.
            if (rp.GetChosen(m).All(rl => rl.InputByForm)) return false;
            // Edit authority is pulled only when at least one chosen role allows input other than
            // by form, so only then does this value depend on it.
            return pull_hea.Get(m);
        }

		/// <summary>
		/// True means that the user has edit authority and not all chosen roles are restricted to input by form.
		/// </summary>
        public bool CanUseMasterInput
        {
			get { return pull_canusemaster.Get(); }
		}

        #endregion
        #region Company

        PullProperty<CT.User> pull_companyobject = new PullProperty<CT.User>();

        /// <summary>
        /// The owning company comes from the session's "OwnerObject". CompanyTitle, Company and
        /// CompanyRow all derive from this one cached pull.
        /// </summary>
        CT.User compute_companyobject(IMarkDirty m)
        {
            Repository si = pullf_sessioninfo.Get(m);
            if (si == null) return null;
            return si.Pull<CT.User>(m, "OwnerObject");
        }

        PullProperty<string> pull_companytitle = new PullProperty<string>();
        void CheckForCompanyTitle()
        {
            _Raise("CompanyTitle");
        }

        string compute_companytitle(IMarkDirty m)
        {
            CT.User co = pull_companyobject.Get(m);
            if (co == null) return null;
            return co.Name;
        }

        /// <summary>
        /// The display name of the owning company
        /// </summary>
        public string CompanyTitle
        {
            get { return pull_companytitle.Get(); }
        }

        PullProperty<string> pull_companyid = new PullProperty<string>();
        void CheckForCompanyId()
        {
            _Raise("Company");
        }

        string compute_companyid(IMarkDirty m)
        {
            CT.User co = pull_companyobject.Get(m);
            if (co == null) return null;
            return co._UserName();
        }

        /// <summary>
        /// The user name of the owning company
        /// </summary>
        public string Company
        {
            get { return pull_companyid.Get(); }
        }

        PullProperty<int> pull_companyrow = new PullProperty<int>();
        void CheckForCompanyRow()
        {
            _Raise("CompanyRow");
        }

        int compute_companyrow(IMarkDirty m)
        {
            CT.User co = pull_companyobject.Get(m);
            // 0 stands for "no company" when there is no session or no owner.
            if (co == null) return 0;
            return co.Id;
        }

        /// <summary>
        /// The row id of the owning company
        /// </summary>
        public int CompanyRow
        {
            get { return pull_companyrow.Get(); }
        }

        #endregion
        #region Connection

        PullProperty<object> pull_connection = new PullProperty<object>();
		void CheckConnection()
        {
			_Raise("Connection");
        }

		object compute_connection(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            if (si == null) return null;
            // The connection is read under the session key "BankBoxPortal". GetValueOf gives that
            // same key special handling.
            return si.GetValue(MarkDirty.GetHandle(m), "BankBoxPortal");
        }

		/// <summary>
		/// The DB connection in use
		/// </summary>
        public object Connection
        {
			get { return pull_connection.Get(); }
		}
        #endregion

        #region Form

        PullProperty<object> pull_form = new PullProperty<object>();
		void CheckForm()
        {
			_Raise("Form");
        }

		object compute_form(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            return si?.Pull<object>(m, "CurrentForm");
        }

		/// <summary>
		/// The web page currently being processed
		/// </summary>
        public object Form
        {
			get { return pull_form.Get(); }
		}
        #endregion
        #region HasEditAuthority

        PullProperty<bool> pull_hea = new PullProperty<bool>();
		void CheckForHasEditAuthority()
        {
			_Raise("HasEditAuthority");
        }

		bool compute_hea(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            // A missing session means no edit authority, never an error.
            return si?.Pull<bool>(m, "HasEditAuthority") ?? false;
        }

		/// <summary>
		/// True if the user has permission to edit the current object
		/// </summary>
        public bool HasEditAuthority
        {
			get { return pull_hea.Get(); }
		}

        #endregion
        #region MaxStep

        PullProperty<int> pull_maxstep = new PullProperty<int>();
		void CheckForMaxStep()
        {
			_Raise("MaxStep");
        }

		int compute_maxstep(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            return si?.Pull<int>(m, "MaxStep") ?? 0;
        }

		/// <summary>
		/// The largest legal number for the number-of-step display indicator
		/// </summary>
        public int MaxStep
        {
			get { return pull_maxstep.Get(); }
		}

        #endregion
        #region StepNumber

        PullProperty<int> pull_stepnumber = new PullProperty<int>();
		void CheckForStepNumber()
        {
			_Raise("StepNumber");
        }

		int compute_stepnumber(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            return si?.Pull<int>(m, "StepNumber") ?? 0;
        }

		/// <summary>
		/// The step number, passed in by other controls
		/// </summary>
        public int StepNumber
        {
			get { return pull_stepnumber.Get(); }
		}


        #endregion
        #region Step

        PullProperty<string> pull_step = new PullProperty<string>();
		void CheckForStep()
        {
			_Raise("Step");
        }

		string compute_step(IMarkDirty m) // 
		{
            // Throws if pull_steps yields null, which happens when there is no focus-setting
            // source.
            List<string> lis = pull_steps.Get(m).ToList();
            if (!lis.Any()) return null;
            int stepnum = pull_stepnumber.Get(m);
            // StepNumber is a zero-based index. For example, with 3 steps, StepNumber 3 or -1
            // gives null rather than an out-of-range error.
            if (stepnum < 0 || stepnum >= lis.Count) return null;
            return lis[stepnum];
        }

		/// <summary>
		/// The current step of the focus-setting process
		/// </summary>
        public string Step
        {
			get { return pull_step.Get(); }
		}
        #endregion

        #region TargetSettings
        PullProperty<FocusSettingSource> pull_fss = new PullProperty<FocusSettingSource>();
		
		/// <summary>
		/// A missing session gives a definite null. A missing or unreadable "TargetInfo" gives an
		/// indeterminate value through m.Indet, so dependents can tell the source is not known yet
		/// from the source being absent.
		/// </summary>
		FocusSettingSource compute_fss(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            if (si == null) return null;
            Repository ts = si.Get<Repository>(MarkDirty.GetHandle(m), "TargetInfo");
            if (ts == null) return m.Indet<FocusSettingSource>(null);
            FocusSettingSource fs = FocusSettingSource.FromRepository(ts);
            if (fs == null) return m.Indet<FocusSettingSource>(fs);
            return fs;
        }
        PullListProperty<string> pull_steps = new PullListProperty<string>();
        void CheckForSteps()
        {
            _Raise("Steps");
        }

        IEnumerable<string> compute_steps(IMarkDirty m) // 
        {
            FocusSettingSource fss = pull_fss.Get(m);
            if (fss == null) return null;
            return fss.steps;
        }

        public List<string> Steps
        {
            get { return pull_steps.Get().ToList(); }
        }
        #endregion		

        #region UserName

        public PullProperty<string> pull_username = new PullProperty<string>();
        void CheckForUserName()
        {
			_Raise("UserName");
        }

		string compute_username(IMarkDirty m) // 
		{
            Repository si = pullf_sessioninfo.Get(m);
            return si?.Pull<string>(m, "LoginName");
        }

		/// <summary>
		/// The display-purposes user "name" with which we are currently empowered
		/// </summary>
        public string UserName
        {
			get { return pull_username.Get(); }
		}

        #endregion

        #region KandQ

        /// <summary>
        /// The keyboard and the questions put to the user: Current is the question (the pop-up input
        /// card) that has the keyboard.
        /// </summary>
        public KeyboardQuestions KandQ { get; } = new KeyboardQuestions();

        public class KeyboardQuestions
        {
            public InputCardQuestion Current { get; } = new InputCardQuestion();
        }

        public class InputCardQuestion
        {
            /// <summary>The pop-up was put away: its input card closes and the keyboard moves on.</summary>
            public void PopupDismiss() { BriveRex.InputCloser.CloseInputCard(false); }
        }

        #endregion

        #region IDataProvider implementation

        public override object MyResolver
        {
            get { throw new NotImplementedException(); }
        }

        public override string Target
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Only "Password" can be written. A blank value or a missing delegate returns an Exception
        /// object instead of throwing; any other path throws.
        /// </summary>
        public override object SetValueOf(string path, object val, CT.SetFlags flgs)
        {
            if (path == "Password")
            {
                string pval = val == null ? null : val.ToString();
                if (string.IsNullOrEmpty(pval)) return new Exception("Password cannot be set blank");
                if (PasswordSetter != null) return PasswordSetter(pval);
                return new Exception("No password setting delegate has been defined");
            }
            throw new NotImplementedException();
        }

        public override object SetStep(CT.ISymbol s, object val, CT.SetFlags flgs)
        {
            throw new NotImplementedException();
        }

        public override bool AddReferredToBy(BriveRex.CTDataProviderBase by, CT.ISymbol via, CT.OneShotEvent sig)
        {
            return false;
        }

        public override bool DropReferredToBy(BriveRex.CTDataProviderBase by, CT.ISymbol via, CT.OneShotEvent sig)
        {
            return false;
        }

        public override BriveRex.IPathCreator PathCreator
        {
            get { throw new NotImplementedException(); }
        }

        protected override object _GetStep(CT.IHandle n, CT.ISymbol s)
        {
            throw new NotImplementedException(); // shouldn't be called
        }

        #endregion

        #region IDataSpace implementation

        public override BriveRex.IListExpr ExtendedStep(string instr, out string outstr)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<BriveRex.CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            throw new NotImplementedException();
        }

        public override IEnumerable<BriveRex.CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region IDataWrapping
        public BriveRex.CTDataProviderBase Wrapped
        {
            // Reads the session without registering a dependency. Returns null until a session
            // with a "DB" entry is set.
            get { return pullf_sessioninfo.Look?.Get<BriveRex.CTDataProviderBase>("DB"); }
        }

        #endregion

        #region ILookupTran implementation

        /// <summary>
        /// Called for symbols that come from this data-space
        /// </summary>
        /// <param name="h">the handle used for locking</param>
        /// <param name="sym">the path</param>
        /// <param name="tsuppl">a hook in case the data-space needs more information about the current datasrc</param>
        /// <returns>a symbol that determines "everything" about this path</returns>
        [ForLookup("presentationDS")]
        public static ISymbol mk2(IHandle h, string sym, ILookupTran tsuppl)
        {
            // Without a wrapped provider no symbol can be built, so lookups fail quietly while no
            // session is set.
            if (tsuppl == null) return null;
			if (string.IsNullOrWhiteSpace(sym)) return null;
            // Only the last dotted segment is kept as the name. For example, "a.b.CanAdmin"
            // becomes the symbol "CanAdmin".
            string last = sym.Split('.').Last();
            return new Sym(tsuppl.Target) { nm = last };
        }

        /// <summary>
        /// Used when this data-space is by itself
        /// </summary>
        /// <param name="h">the handle to use for locking</param>
        /// <param name="s">the path of interest</param>
        /// <returns></returns>
        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            return SymbolFor(h, s);
        }
        /// <summary>
        /// use for resolution, not for alternate resolution floating symbols
        /// </summary>
        /// <param name="cb"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public override ISymbol SymbolFor(IHandle cb, string path)
        {
            return mk2(cb, path, Wrapped);
        }


        #endregion
        #region IDataProvider

        public override ITran LookupTran(string s)
        {
            throw new NotImplementedException();
        }

        #region IDataContainer

        public override BriveRex.IDataContainer MyContainer
        {
            get
            {
                return Wrapped?.MyContainer;
            }
        }

        public override ITran MyType
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        #endregion

        public override void RemoveHandlers(params Action[] handlers)
        {
            // nothing for now
        }

		#region Legacy getter
		
		/// <summary>
		/// String-based access for older callers. It is only reached for names that are public
		/// properties of this class, and boolean values come back as "yes" or "no".
		/// </summary>
		public override object GetValueOf(IHandle h, string symb)
		{
			if (!string.IsNullOrEmpty(symb))
			{
				if (symb == "BankBoxPortal")
				{
					Repository si = pullf_sessioninfo.Get(h);
			        // With no session this returns the base User member instead of the connection.
			        if (si == null) return User;
			        return si.Get<object>(h, "BankBoxPortal");
				}
				
				System.Reflection.PropertyInfo prop = GetType().GetProperty(symb);
				if (prop != null && prop.CanRead)
				{
					// When the pulled value is null, falls back to the property getter. Getters
					// that call ToList throw at that point if the list is null.
					object ooo = Pull(h, symb); if (ooo == null) ooo = prop.GetValue(this, null);
					// The cast assumes a bool property's value is never null. A null here would
					// throw.
					if (typeof(bool) == prop.PropertyType) { if ((bool)ooo) ooo = "yes"; else ooo = "no"; }
					return ooo;
				}
			}
			// Unknown or empty names return an Exception object; they do not throw.
			return new Exception("No such symbol in the presentationDS namespace:" + symb);
		}

		#endregion

    }
}

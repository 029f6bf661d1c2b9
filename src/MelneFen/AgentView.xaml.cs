/*
 * Declares the state of the AgentView user control and wires up its pull-based properties, and
 * adds a dialog that reports exceptions. Each PullProperty, PullCollection or PullListProperty
 * gets a generate delegate, and each pull gets a MainThreadNotify handler, all in Pulls(). Several
 * pulls are also published in Repository.InProcess under string keys, so other code can ask for
 * the current form, folder, owner user and folder flags by name. VerboseException stands apart
 * from the pulls and only builds and shows error text.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;


using System.Linq.Expressions;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Annotations.Storage;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using System.Xml.Linq;
using System.Windows.Annotations;


using Newtonsoft.Json;

using CT;
using BankBoxPortal;
using CTData;
using FormClass;
using BriveRex;
using DoScript;

namespace MelneFen
{
	public partial class AgentView : UserControl, INotifyPropertyChanged
	{
		#region fields
		internal FormSource formsource;
		internal FormSearchSource devsource;
		internal FormManager.FocusForms formmanager, devmanager;
		internal MenuVisibility menuv;

		BelroRel.PullStaleCheck pullstalechecker;


		bool loadedalready;
		/// <summary>
		/// The field name uses underscores, unlike the other fields, and is kept as it stands.
		/// </summary>
		System.IO.PiedPiper external_commandsource;
		DataStack MainDataStack;
		QuickMarkDirty crosser;
		/// <summary>
		/// Created along with the control instance, so it is non-null unless something reassigns
		/// it.
		/// </summary>
		internal OneShotEvent AchievedPage = new OneShotEvent();
		System.Windows.Window _parentwin;
        #endregion

        #region Exception handling
        /// <summary>
        /// Builds one text block from the exception's message and stack trace, then from each inner
        /// exception in turn, and shows it in a Yes/No dialog. If the user answers Yes, the whole
        /// text, including the prompt lines at the top and bottom, goes to the clipboard.
        /// </summary>
        void VerboseException(Exception ex)
		{
			string details = "(press 'Yes' to save to clipboard)\r\n";
			details += ex.Message;
			details += "\r\n";
			// StackTrace is null for an exception that was never thrown, so it is only appended
			// when present.
			if(ex.StackTrace != null) details += ex.StackTrace;
			// Reassigning ex walks down the chain. An outer exception with one inner exception
			// gives two sections, separated by a single "Inner Exception" header.
			while(ex.InnerException != null)
			{
				details += "\r\n ------------ Inner Exception -----------\r\n";
				ex = ex.InnerException;
				details += ex.Message;
				details += "\r\n";
				if(ex.StackTrace != null) details += ex.StackTrace;
			}
			details += "\r\n\r\n    SAVE TO CLIPBOARD?";

			if(BriveRex.Message.Show(details, "Credit Reporting Exception", System.Windows.MessageBoxButton.YesNo) == MessageBoxResult.Yes)
			{
				// Any exception from the clipboard call is swallowed, so a failed copy does not
				// raise a second error from inside the error handler.
				try
				{
					System.Windows.Clipboard.SetData(DataFormats.Text, details);
				}
				catch { }
			}
		}
		#endregion

		#region Pull declarations
		/// <summary>
		/// Must run before the pulls are read or notified, because the generate delegates and
		/// handlers stay unset until here. The pullf_ fields get only a MainThreadNotify handler
		/// here, while the pull_ properties also get a generate delegate. The string keys passed to
		/// SetGenerator are what consumers of Repository.InProcess must look up.
		/// </summary>
		void Pulls()
		{
			pullf_auditfilter.MainThreadNotify = CheckAuditFiltered;
			// DoNothing gives this pull a notify target with no main-thread reaction, so it has a
			// handler but its changes cause no UI work.
			pullf_crittab_loaded.MainThreadNotify = MarkDirty.DoNothing;
			pullf_currentformshowing.MainThreadNotify = CheckCurrentForm;
			// Publishes the field's Get, not a captured value, so each lookup of "CurrentForm"
			// reads the field at that moment.
			Repository.InProcess.SetGenerator<IFormInContext>("CurrentForm", pullf_currentformshowing.Get);
			pullf_currentprintaction.MainThreadNotify = CheckCurrentPrintAction;
			pullf_currentlyloaded.MainThreadNotify = CheckCurrentlyLoaded;
			Repository.InProcess.SetGenerator<Folder>("CurrentFolder", pullf_currentlyloaded.Get);
            pullf_fullinputpresent.MainThreadNotify = CT.MarkDirty.DoNothing;
			pull_auditrecords.generate = compute_auditrecords;
			pull_auditrecords.MainThreadNotify = CheckAuditRecords;
			pull_baddies.generate = compute_baddies;
			pull_baddies.MainThreadNotify = MarkDirty.DoNothing;
			pull_cancreatefolders.generate = compute_cancreatefolders;
			pull_cancreatefolders.MainThreadNotify = CheckCanCreateFolders;
			pull_canstartinnew.generate = compute_canstartinnew;
			pull_canstartinnew.MainThreadNotify = CheckCanStartInNew;
			pull_configuredfcw.generate = compute_configuredfcw;
			pull_configuredfcw.MainThreadNotify = MarkDirty.DoNothing;
			pull_currentpage.generate = compute_currentpage;
			pull_currentpage.MainThreadNotify = CheckCurrentPage;
			pull_dbprop.generate = DBPull;
			pull_dbprop.MainThreadNotify = CheckDBProp;
            pull_dmon.generate = compute_dmon;
            pull_dmon.MainThreadNotify = MarkDirty.DoNothing;
			pull_folderchanged.generate = compute_folderchanged;
			pull_folderchanged.MainThreadNotify = MarkDirty.DoNothing;
			Repository.InProcess.SetGenerator<bool>("FolderChanged", pull_folderchanged.Get);
			pull_formcolumnwidth.generate = compute_formcolumnwidth;
			// Unlike the other pulls, this notification goes through a FastNotify wrapper around
			// CheckFormColumnWidth instead of a direct method group.
			pull_formcolumnwidth.MainThreadNotify = new FastNotify(CheckFormColumnWidth).DoFast;
			pull_inputtreecontext.generate = compute_inputtreecontext;
            pull_inputtreecontext.MainThreadNotify = CheckInputTreeContext;
			pull_iscritical.generate = compute_iscritical;
			pull_iscritical.MainThreadNotify = CheckIsCritical;
            // Writing this. here is a matter of style only and does not change the behaviour.
            this.pull_nofolder.generate = compute_nofolder;
            this.pull_nofolder.MainThreadNotify = CT.MarkDirty.DoNothing;
            Repository.InProcess.SetGenerator<bool>("NoFolderShowing", pull_nofolder.Get);
            this.pull_ownerobject.generate = compute_ownerobject;
            this.pull_ownerobject.MainThreadNotify = CT.MarkDirty.DoNothing;
            Repository.InProcess.SetGenerator<User>("OwnerObject", pull_ownerobject.Get);
			pull_presetspreparing.generate = compute_presetspreparing;
			pull_presetspreparing.MainThreadNotify = CheckPresetsPreparing;
			pull_roleset.generate = compute_roleset;
			pull_roleset.MainThreadNotify = CheckRoleSet;
			pull_showcritical.generate = compute_showcritical;
			pull_showcritical.MainThreadNotify = CheckShowCritical;
			pull_skipstate.generate = compute_skipstate;
			pull_skipstate.MainThreadNotify = CheckSkipState;
			pull_smartmode.generate=compute_smartmode;
			pull_smartmode.MainThreadNotify = CheckSmartMode;
            pull_sponsorid.generate = compute_sponsorid;
			pull_sponsorid.MainThreadNotify = CheckSponsorId;
			pull_sponsorlogosource.generate = compute_sponsorlogosource;
			pull_sponsorlogosource.MainThreadNotify = CheckSponsorLogoSource;
            pull_sponsorname.generate = compute_sponsorname;
            pull_sponsorname.MainThreadNotify = CheckSponsorName;
            pull_sponsorlong.generate = compute_sponsorlong;
            pull_sponsorlong.MainThreadNotify = CheckSponsorLong;
            pull_target.generate = compute_target;
			pull_target.MainThreadNotify = CheckTarget;
        }

		double defaultFormSliderValue;
		internal Window reporting;
		IssueExportManager issueexportmgr;
		PullProperty<BriveRex.CTDataProviderBase> pull_dbprop = new PullProperty<BriveRex.CTDataProviderBase>();
		PullProperty<bool> pull_canstartinnew = new PullProperty<bool>();
		/// <summary>
		/// A nullable bool, so besides true and false this pull can also yield null.
		/// </summary>
		PullProperty<Nullable<Boolean>> pull_cancreatefolders = new PullProperty<Nullable<Boolean>>();
		bool _opnw;
		internal NewMenu newstuff;
		#endregion

		#region Tooltips
		ToolTipService.TTService ttupdater;
		#endregion

		#region Check folder related
		/// <summary>
		/// A placeholder folder, isolated from any session. It is used in place of a real folder,
		/// so code that walks a folder gets nothing instead of a null.
		/// </summary>
		internal BankBoxPortal.Folder NoneLoaded = Folder.CreateIsolated();
		/// <summary>
		/// Left as the default null until assigned; NoneLoaded, not this field, is the non-null
		/// folder placeholder.
		/// </summary>
		BankBoxPortal.Folder _bl;
		PullField<Folder> pullf_beingUnloaded = new PullField<Folder>();

		PullProperty<bool> pull_nofolder = new PullProperty<bool>();
		#endregion

		#region PoppyPanel methods
		/// <summary>
		/// Null until an action is assigned, so callers must check it before invoking it.
		/// </summary>
		System.Action OnDropPoppy = null;
		bool inpopupinputmode = false;
		UIElement eligibleformore;

		IDocSpotExtender.ActivationFlags moreflags;

		#endregion

		#region Compute pulls
		OneShotEvent doovers;

		RolesSelectedDS rsel;
		bool pchrome;

		/// <summary>
		/// Starts as null, meaning no job is pending.
		/// </summary>
		Action delayedjob = null;
		#endregion

        #region field declarations
		PullField<string[]> pullf_auditfilter = new PullField<string[]>();

        /// <summary>
        /// Uses TNBO as the element type; wired to compute_auditrecords and CheckAuditRecords in
        /// Pulls().
        /// </summary>
        PullCollection<TNBO> pull_auditrecords = new PullCollection<TNBO>();
		PullProperty<string> pull_skipstate = new PullProperty<string>();
		PullField<IFormInContext> pullf_currentformshowing = new PullField<IFormInContext>();
		PullProperty<string> pull_target = new PullProperty<string>();
		PullProperty<int> pull_currentpage = new PullProperty<int>();
		PullProperty<string> pull_sponsorname = new PullProperty<string>();
		PullProperty<long> pull_sponsorlong = new PullProperty<long>();
		PullProperty<string> pull_sponsorid = new PullProperty<string>();
		PullProperty<bool> pull_smartmode = new PullProperty<bool>();
        string lastsmartsponsor;
        /// <summary>
        /// A field with no generate delegate; Pulls() does not wire it at all.
        /// </summary>
        PullField<DateTime> pullf_smartactivation = new PullField<DateTime>();
		BankBoxPortal.Logo sponsorlogo;
		PullProperty<ImageSource> pull_sponsorlogosource = new PullProperty<ImageSource>();
		PullProperty<string> pull_roleset = new PullProperty<string>();
        string stateswithprofiles;

        PullField<Folder> pullf_currentlyloaded = new PullField<Folder>();

		PullProperty<User> pull_ownerobject = new PullProperty<User>();

        PullField<string> pullf_verstring = new PullField<string>();
        #endregion

        #region folder pull
        /// <summary>
        /// Public, and also published as "FolderChanged" in Repository.InProcess, so it can be
        /// reached both directly and by name.
        /// </summary>
        public PullProperty<bool> pull_folderchanged = new PullProperty<bool>();
        #endregion

        #region presence checking
        /// <summary>
        /// A compile-time alias of PresenceResult.TooManyChecking; changing the enum member changes
        /// this constant everywhere it is used.
        /// </summary>
        const PresenceResult CheckingMask = PresenceResult.TooManyChecking;
        /// <summary>
        /// A fixed count of 3, compiled into any code that uses it.
        /// </summary>
        const int RetriesAbandoned = 3;
        #endregion

        #region reporting totals
        internal Reporting.TotalsGenerator TotalsGenerator;
        #endregion

		#region List of messages
		ObservableCollection<DisplayedMessage> displayedmessages;

        protected System.Windows.Window FormSetupWindow;
		#endregion

		#region Master data managers (main debug)
		PullProperty<CTData.DataHMonitor> pull_dmon = new PullProperty<CTData.DataHMonitor>();
		#endregion

		#region prepared folders

		PullProperty<bool> pull_presetspreparing = new PullProperty<bool>();
		/// <summary>
		/// A public delegate with five parameters, the last a callback taking a SignRec and an
		/// object. It is null until outside code assigns it, so it must be checked before it is
		/// called.
		/// </summary>
		public Action<string, string, object, CT.PullProperty<XElement>, Action<SignRec, object>> SigningInterface;
		/// <summary>
		/// Like SigningInterface, null until assigned.
		/// </summary>
		public Action NonSigningInterface;
		#endregion
		#region state profile and role/profile selection
		string stateprofilekey;
		internal GotoOneOfFacilitator gtoo_inprocess;

        #endregion

        #region input tree
        /// <summary>
        /// Maps string keys to decimal values and is null until created elsewhere in the class.
        /// </summary>
        System.Collections.Generic.Dictionary<string, decimal> typesimilarities;
        PullField<bool> pullf_fullinputpresent = new PullField<bool>();
        PullProperty<BriveRex.CTDataProviderBase> pull_inputtreecontext = new PullProperty<BriveRex.CTDataProviderBase>();
        TextBlock noinputpoints;
        #endregion

        #region framework pull
		PullField<double> pullf_formcolumnadjust = new PullField<double>();
		/// <summary>
		/// The pulled width is applied through the FastNotify wrapper set up in Pulls();
		/// pull_configuredfcw beside it gets no main-thread reaction.
		/// </summary>
		PullProperty<GridLength> pull_formcolumnwidth = new PullProperty<GridLength>();
		PullProperty<GridLength> pull_configuredfcw = new PullProperty<GridLength>();
		System.Windows.Window mysetup;
		#endregion

		#region tab code

		/// <summary>
		/// A list-valued pull computed by compute_baddies, with a DoNothing notify handler.
		/// </summary>
		PullListProperty<BriveRex.Issue> pull_baddies = new PullListProperty<BriveRex.Issue>();
		PullField<bool> pullf_crittab_loaded = new PullField<bool>();
        PullProperty<bool> pull_showcritical = new PullProperty<bool>();
        PullProperty<bool> pull_iscritical = new PullProperty<bool>();

		#endregion
	}
}

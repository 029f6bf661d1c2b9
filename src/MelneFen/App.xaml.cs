/*
 * Sets up the WPF application. The constructor fills the in-process repository with default
 * settings, helper functions and shared objects, and points static hooks in other libraries at
 * methods here: web errors, image creation, script add-in loading, DNA binding and message boxes.
 * It then builds the portal, presentation and policy objects and may claim the file-cleaning role.
 * Startup starts the background updater and a SignalR hub connection, and only when that
 * connection succeeds are the subscription functions published. Exit stops the hub and runs
 * cleanup. Script built-ins here start processes and run print tests, and those tests share the
 * one static printtester instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Net;
using System.Net.Cache;
using System.Xml.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows.Documents;
using System.ComponentModel;
using System.Windows.Threading;
using System.Deployment.Application;
using System.IO;
using System.ServiceProcess;
using System.Security.Principal;
 
using CT;
using CT.Net;
using CTData;
using BriveRex;
using UpdateManager;
using DoScript;
using BankBoxPortal;
using PubSub;
using TorraVio;
using CommonExtensions;
using Dictum;
using Microsoft.AspNet.SignalR.Client;

namespace MelneFen
{
	using Math = System.Math;
    [DoScript.Extension]
    public partial class App
    {
        /// <summary>
        /// Assigned to ImageSupport.CreateImage in the constructor. The bitmap is built through
        /// TrackedJob.GetInMainThread, so a BitmapImage, which is a WPF dispatcher object, belongs
        /// to the main thread no matter which thread asks for it.
        /// </summary>
        private static object CreateImageInMainThread(String path)
        {
            var v = new BitmapImageMaker(path);
            return TrackedJob.GetInMainThread(v.Make);
        }

        /// <summary>
        /// Holds the path as a Uri so that Make can be handed over as a parameterless delegate. A
        /// path that is not a valid absolute URI throws in the constructor, on the calling thread,
        /// before any main-thread work is queued.
        /// </summary>
        public class BitmapImageMaker
        {
            Uri u;
            public BitmapImageMaker(String s)
            {
                u = new Uri(s);
            }
            public BitmapImage Make()
            {
                // With Revalidate, a cached copy is used only after the server confirms it is
                // still current.
                return new BitmapImage(u, new RequestCachePolicy(RequestCacheLevel.Revalidate));
            }
        }

        /// <summary>
        /// Wraps one line of text as a one-element array: a "struct" element whose header attribute
        /// holds the text. ShowDnaInput uses it for progress messages and for the timeout error.
        /// </summary>
        private static dna.Wrap[] Messagewrap(string s)
        {
            return new dna.Wrap[] { new dna.Wrap(new XElement("struct", new XAttribute("header", s))) };
        }

        /// <summary>
        /// Installed as IDocSpotExtender.DnaInputFromDocSpot. A null spot does nothing. Otherwise
        /// the edit context is given the static loadeddna and shown in a floater.
        /// </summary>
        private static void EditDnaBinding(IDocSpot sps)
        {
            if (sps == null)
                return;
            var dnaedvw = new DnaEditContext(sps);
            dnaedvw.loadeddna = loadeddna;
            var eduiux = new dnaedit();
            eduiux.DataContext = dnaedvw;
            ErrorManager.ShowFloater(eduiux);
        }

		/// <summary>
		/// Returns an empty string when the spot is null or its "NetScript" value is missing or
		/// blank. Otherwise the script is rewritten against the spot's MainFPO values f, p and ord.
		/// </summary>
		private static string ContextualizedNetScript(IMarkDirty m,IDocSpot sps)
        {
            if (sps == null)
                return String.Empty;
            string result = sps.Pull(m, "NetScript") as String;
            if (String.IsNullOrWhiteSpace(result))
                return String.Empty;
            var fpo = sps.MainFPO;
            result = DoScript.Walker.Contextualize(result, fpo.f, fpo.p, fpo.ord);
            return result;
        }

        /// <summary>
        /// Installed as IDocSpotExtender.DnaInputFromDocSpots. An empty or null list only shows a
        /// message. Otherwise the combined script is worked out on a background job, progress text
        /// is shown in the tree while it runs, and the tree ends up holding either the inputs or a
        /// timeout message.
        /// </summary>
        private static void ShowDnaInput(List<IDocSpot> sps, bool all)
        {
            if (sps == null || !sps.Any())
            {
                Message.Show("No control(s) identified.");
                return;
            }

            var tv = new DnaTree();
            // Read and written only inside the main-thread callback, so the floater is shown once,
            // on the first progress message.
            bool showing = false;
            Action<string, bool> notify = (msg, final) =>
            {
                // Final notifications are dropped here, because the finished list is assigned
                // separately once GetInputs returns.
                if (final) return;
                TrackedJob.InMainThread(
                    () =>
                    {
                         tv.ItemsSource = Messagewrap(msg); 
                         if (!showing)
                         {
                             ErrorManager.ShowFloater(tv);
                             showing = true;
                         }
                    });
            };

            // Taken from the first spot only. It is null when that spot has no Context.
            var startFromType = sps.First().Context?.MyType;
            TrackedJob.RunAsync
                (
                    () => 
                    {
                        List<dna.Wrap> lis = null;
                        // Each spot adds one CRLF-separated section. Spots without a script add
                        // empty sections, so the number of sections matches the number of spots.
                        var netscript = String.Join
                            (
                                "\r\n", 
                                    sps
                                        .Select(sp => ContextualizedNetScript(null, sp) )
                                        .Select(t => t??String.Empty)
                                        .ToArray()
                            );

                        try 
                        {
							// Only a TimeoutException is turned into a message. Any other
							// exception leaves the background job.
							lis = dna.GetInputs(netscript, startFromType, loadeddna, notify, all, true, false, 15);                       
                        } 
                        catch (System.TimeoutException )
                        {
                            lis = Messagewrap("ERROR: Timeout computing a binding").ToList();
                        }

                        // lis holds either the computed inputs or the one-line timeout message.
                        TrackedJob.SchedBackground(() => tv.ItemsSource = lis);
                    }
                );
        }
        /// <summary>
        /// Keeps the last exception passed to Capture in a public field, so an outside caller can
        /// read it afterwards.
        /// </summary>
        public class WebManagerClosure {
            public void Capture(Exception ex) { captured = ex; }
            public Exception captured = null;
        }

		/// <summary>
		/// Installed as WebManager.OnEveryError. It returns silently for cancellations, cache
		/// misses, managers marked QuietError, and three of the TestSupport negative-cache
		/// outcomes. Every other error is logged with a short description and then reported.
		/// </summary>
		public static void DetailAllCommExceptions(Exception ex, bool canretry, WebManager man)
        {
            if (ex is CancelException) return;
            WebException wex = ex as WebException;
            if (wex?.Status == WebExceptionStatus.CacheEntryNotFound) return;
            if (man != null && man.QuietError) return;

            // Prefers the URI of the actual response and falls back to the manager's URL. If
            // neither exists, path is null and the message ends in "on path " followed by nothing.
            string path = wex?.Response?.ResponseUri?.AbsoluteUri ?? man?.FullUrl;
            var cached = TestSupport.CachedNegative(path, ex);
            if (cached == TestSupport.CacheCheck.NoError) return;
            if (cached == TestSupport.CacheCheck.FoundAgain) return;
            if (cached == TestSupport.CacheCheck.PretendNotFound) return;

            string msg = "Web communications exception,";
            // For example, canretry with RetryCount 3 gives "Web communications exception,can
            // retry 3 times,on path <url>" followed by CRLF. There is no space after the commas.
            if (!canretry) 
                msg += "fatal,";
            else
            {
                var count = man?.RetryCount ?? 0;
                if (count == 0) msg += "user retriable,";
                else if (count == 1) msg += "can retry once,";
                else msg += "can retry " + count + " times,";
            }
            msg += "on path " + path + "\r\n";
            ErrorManagement.WriteToLog(msg);
            ErrorManagement.ReportException(ex);
        }

        /// <summary>
        /// Installed as DoScript.Environment.PreloadAssemblies. It calls the AssemblyLoader.Load of
        /// seven libraries in a fixed order.
        /// </summary>
        public static void LoadScriptAddIns()
        {
            CT.AssemblyLoader.Load();
            BelroRel.AssemblyLoader.Load();
            BriveRex.AssemblyLoader.Load();
            MelneFenView.AssemblyLoader.Load();
            CTData.AssemblyLoader.Load();
            LoanProspector.AssemblyLoader.Load();
            Grammar.AssemblyLoader.Load();
        }

        /// <summary>
        /// Installed as ExtendedDataSpace.InitAttribute.PreloadAssemblies. BelroRel and
        /// MelneFenView are also loaded by LoadScriptAddIns.
        /// </summary>
        public static void LoadDataSpaceAddIns()
        {
            BelroRel.AssemblyLoader.Load();
            MelneFenView.AssemblyLoader.Load();
            CreditReport.AssemblyLoader.Load();
        }
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ICTApp
    {
        /// <summary>
        /// These public fields stay null until the constructor assigns them.
        /// </summary>
        public BankBoxPortal.bankbox MyBankBox = null;
        public ExtendedDataSpace.PresentationDS Presenter = null;
        public FocusSettingSource MyFocusSettings = null;
        public CTPlatform.DictManager MyDictManager = null;
        public RoleChManager MyRoleChManager = null;
        public RolesPresentation MyRolesPresentation = null;
        public Policy.PolicyDict MyPolicyDictionary = null;
        public Updater bgupdater = null;
        public DevModeSource MyDevModeSource = null;
        /// <summary>
        /// Non-null only while this process holds the cleaning role from
        /// LocalHost.AcquireCleaningRole. Application_Exit takes it back and closes it.
        /// </summary>
        private Semaphore claimedcleaningjob = null;
        private Startuparea startup = new Startuparea();
        /// <summary>
        /// Guards the unhandled-exception handler against re-entry while its dialog is open.
        /// </summary>
        private bool inhandler = false;

		/// <summary>
		/// Both are created in Application_Startup. If creating them throws, they stay null or only
		/// partly set.
		/// </summary>
		private Microsoft.AspNet.SignalR.Client.HubConnection hubConnection = null;
		private Microsoft.AspNet.SignalR.Client.IHubProxy proxy = null;

		/// <summary>
		/// Published to the repository only after the hub connects. It returns false without a
		/// proxy, for an empty resource, or while not connected. The Task from Invoke is not
		/// awaited, so true means only that the call was issued.
		/// </summary>
		private bool AddSubscription(string toresource)
		{
			if (this.proxy == null || string.IsNullOrEmpty(toresource))
				return false;

			if (hubConnection.State != Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
				return false;

			proxy.Invoke("AddSubscription", toresource);
			return true;
		}
		/// <summary>
		/// Follows the same rules as AddSubscription, but sends the hub's "SetDescription" call.
		/// </summary>
		private bool SetConnectionDescription(string descr)
		{
			if (this.proxy == null || string.IsNullOrEmpty(descr))
				return false;

			if (hubConnection.State != Microsoft.AspNet.SignalR.Client.ConnectionState.Connected)
				return false;

			proxy.Invoke("SetDescription", descr);
			return true;
		}

		/* inbound call */
		void ChangeInResource(string resource,string details)
		{
			// Handles the hub's "notify" messages. The resource has the form "A:B". For example,
			// "loan:prices" looks up the repository stored under "loan.TargetInfo", asks it for
			// the IRestartableResource "prices", and restarts that. Any parts after the second are
			// ignored.
			if (string.IsNullOrEmpty(resource))
				return;

			string[] restparts = resource.Split(':');
			if (string.IsNullOrEmpty(restparts[0]))
				return;

			var rep = Repository.InProcess.Get<CT.Repository>(restparts[0]+".TargetInfo");
			if (rep == null)
				return;

			// This check comes after the repository lookup, so a resource without a colon still
			// looks up its repository before returning.
			if (restparts.Length < 2)
				return;
			var resthing = rep.Get<IRestartableResource>(restparts[1]);
			if (resthing == null)
				return;

			resthing.Restart();
		}
		/// <summary>
		/// Forwards the text to whatever function the repository holds under "GotANote".
		/// </summary>
		void GotANote(string msg)
		{
			Repository.InProcess.Call<string, bool>("GotANote", msg);
		}

        /// <summary>
        /// Continuation of hubConnection.Start. A faulted, cancelled or unfinished task returns at
        /// once, so AddSubscription and SetConnectionDescription are never published in the
        /// repository and callers there find no such function.
        /// </summary>
        private void HubConnectionGoing(System.Threading.Tasks.Task ign)
        {
			if (ign.Exception != null || ign.IsCanceled || !ign.IsCompleted)
            {
                return;
            }

			Repository.InProcess.SetFunc<string, bool>("AddSubscription", this.AddSubscription);
			Repository.InProcess.SetFunc<string, bool>("SetConnectionDescription", this.SetConnectionDescription);

			// subordinate subsequent sessionids to the one generated by signalr
			//  so that new listeners/subscribers will all share the same session id
			var g = GuidParsing.ToGuid(hubConnection.ConnectionId);
			// When the SignalR ConnectionId parses as a Guid, later web clients use it in "N"
			// form, 32 hex digits without hyphens, instead of the per-process id set in the
			// constructor.
			if (g.HasValue)
				MeldeTro.CTWebClient.GetUniformSessionId = () => g.Value.ToString("N");
			
			Repository.InProcess.SetValue("EventsHubSessionId", hubConnection.ConnectionId);
			// Produces text such as "machine: M, process: 1234, user: U".
			SetConnectionDescription
				(string.Concat(
					"machine: ", System.Environment.MachineName,
					", process: ", Process.GetCurrentProcess().Id,
					", user: ", System.Environment.UserName));
        }

		/// <summary>
		/// Set outside this code. CloseSplashScreen clears and closes it.
		/// </summary>
		internal SplashScreen splash;

        /// <summary>
        /// Instance entry point into the same process launcher that the Run built-in uses.
        /// </summary>
        public string StartProcessImpl(IEnumerable<String> flags, String command, IEnumerable<String> args)
        {
            return SPImpl(flags, command, args);
        }

        /// <summary>
        /// A new Guid in "N" form, created in the constructor. GetUniformSessionId returns it until
        /// HubConnectionGoing may replace that function.
        /// </summary>
        static String process_wide_sessionid;

        /// <summary>
        /// Adapts Json.NET to BriveRex.IJSON. The shared Instance is published under "IJSON".
        /// Serialize indents unless told otherwise.
        /// </summary>
        public class NewtonsoftJson : BriveRex.IJSON
        {
            public T Deserialize<T>(string s)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(s);
            }

            public string Serialize(object o,bool indented = true)
            {
                var fmt = indented 
                    ? Newtonsoft.Json.Formatting.Indented
                    : Newtonsoft.Json.Formatting.None;
                return Newtonsoft.Json.JsonConvert.SerializeObject(o, fmt);
            }

            public static NewtonsoftJson Instance = new NewtonsoftJson();
        }
        

		/// <summary>
		/// The order matters. TLS is set before any web traffic, and repository settings and hooks
		/// come before InitializeComponent. The objects built afterwards read the repository, and
		/// AppPersistance runs last because it needs MyBankBox.
		/// </summary>
		public App()
		{
			// Replaces the ServicePointManager protocol set, so only TLS 1.1 and 1.2 are offered
			// on these connections.
			System.Net.ServicePointManager.SecurityProtocol = 
				SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            process_wide_sessionid = Guid.NewGuid().ToString("N");
            MeldeTro.CTWebClient.GetUniformSessionId = () => process_wide_sessionid;

            var r = Repository.InProcess;
            // Default values for persisted settings. SaveFilterPreferences later reads
            // FolderAgeDays, SortHistory and SortAction, and it treats FolderAgeDays 0 as 90.
            r.EstablishSetting("LastTarget", String.Empty);
            r.EstablishSetting("TargetRestart", false);
            r.EstablishSetting("LastTestScript", "GetValueOf(\"\")");
            r.EstablishSetting("SortAction", false);
            r.EstablishSetting("SortHistory", false);
            r.EstablishSetting("FolderAgeDays", 0);
            r.EstablishSetting("FavoritePrinter", String.Empty);
            r.EstablishSetting("PrinterPrefs", String.Empty);
            r.EstablishSetting("LogDetail",false);
            r.EstablishSetting("RasterRate", 0);

            r.SetValue("Settings", new AppSettings());

            r.SetValue("DB", "dummy");
            // "TargetInfo" refers to the in-process repository itself. The IsRoleSelected function
            // answers false for every role.
            r.SetValue("TargetInfo", Repository.InProcess);
            r.SetFunc("IsRoleSelected", (IMarkDirty i, String s) => false);
            r.SetValue("IPubSub", mypubsub.instance);
			// True when running inside a Remote Desktop session, as reported by Windows Forms
			// SystemInformation.
			r.SetValue("InTerminalServer", System.Windows.Forms.SystemInformation.TerminalServerSession);
            r.SetFunc<string, string>("LoadBestBrowser", LoadBestBrowser);

            // statically sets the hook to load the add ins
			ExtendedDataSpace.InitAttribute.PreloadAssemblies = LoadDataSpaceAddIns;
			DoScript.Environment.PreloadAssemblies = LoadScriptAddIns;

            ImageSupport.CreateImage = CreateImageInMainThread;

			// 5 * 60 * 1000 is 300000 ms, applied only when a debugger is attached.
			if (System.Diagnostics.Debugger.IsAttached)
				betterlock.wait_milli = 5 * 60 * 1000;

			// Every WebManager request marks the app busy while it runs, and every failure goes to
			// DetailAllCommExceptions.
			WebManager.OnStart = TrackedJob.AddBusy;
			WebManager.OnEnd = TrackedJob.DropBusy;
			WebManager.OnEveryError = DetailAllCommExceptions;
			// the abort/retry questions go to the view's messages (ErrorManager.DoAbortRetryIgnore)
			ErrorManagement.OnAbortOrRetry = (action, err, retry, ignore) => ErrorManager.AbortOrRetry(action, err, retry);
			ErrorManagement.OnAbortRetryIgnore = ErrorManager.AbortRetryIgnore;

			BriveRex._ProfileSource.NotifyProblem = (str) => Message.Show(str);

			// when launched with a 'tag', a mime-style directive that 
			//  invokes MelneFen, after this, the deployment environment is
			//  disconnected and there is no way to find the current version
			//  from either the command line or the known location of the assembly

			string sdepver = null;
			// First choice is the deployment's CurrentVersion. Any exception, or a missing
			// deployment, leaves sdepver null and falls through to reading the assembly.
			try
			{
				var ad = UpdateManager.Updater.SafeDeployment;
				if (ad != null)
                    if (ad.CurrentVersion != null)
				        sdepver = ad.CurrentVersion.ToString();
			}
			catch {}
			if (sdepver == null)
			{
				// form one from the exe that is running
				try
				{
					var ass = Assembly.GetEntryAssembly();
					if (ass != null)
						if (ass.FullName != null)
					{
						var asname = ass.FullName;
						var strver = asname
                            .Split(new char[] {','})
                            .Select(s=>s.Trim())
                            .Where(s=>s.StartsWith("Version="))
                            .Select(s=>s.Split(new char[]{'='})[1])
                            .FirstOrDefault();
						if (!string.IsNullOrEmpty(strver)) // extra qc
						{
							// Text that is not a valid version makes this constructor throw. The
							// catch then leaves sdepver null, no DeploymentVersion is stored, and
							// the log says "unknown".
							Version ver = new Version(strver);
							sdepver = ver.ToString() + "/sa";
						}
					}
				}
				catch {}
			}
			if (sdepver != null)
				Repository.InProcess.SetValue("DeploymentVersion", sdepver);

			ErrorManagement.WriteToLog(
				  "\r\n    =============================\r\n"
				+   "    || MelneFen starting.... ||\r\n"
				+   "    =============================\r\n"
				+ DateTime.Now.ToString("MMM d, yyyy  HH:mm:ss")
				+ "\r\ndeployment version " + ((null!=sdepver) ? sdepver : "unknown")
				+ "\r\n");

            Repository.InProcess.SetFunc<string, string, ILookupTran, string>("GetDict", Dictum.Dictum.GetDict);
            // the message boxes the form workflow asks for: Show1 (text), Show3 (text, caption, buttons by letter, the capital the default), answered by the button's name
            Repository.InProcess.SetFunc<string, string>("Message.Show1", text => { Message.Show(text); return MessageBoxResult.OK.ToString(); });
            // Example: letters "Ync" become "YNC", which contains C and Y, so the buttons are
            // YesNoCancel, and 'Y' is the first capital, so Yes is the default. "oC" gives
            // OKCancel with Cancel as default. "n" alone gives only OK, because N does not pick a
            // button set. The answer is returned by name, such as "Yes".
            Repository.InProcess.SetFunc<string, string, string, string>("Message.Show3", (text, caption, letters) =>
            {
                string up = letters.ToUpper();
                var button = up.Contains("C") ? (up.Contains("Y") ? MessageBoxButton.YesNoCancel : MessageBoxButton.OKCancel) : up.Contains("Y") ? MessageBoxButton.YesNo : MessageBoxButton.OK;
                char dflt = letters.FirstOrDefault(char.IsUpper);
                var result = dflt == 'Y' ? MessageBoxResult.Yes : dflt == 'N' ? MessageBoxResult.No : dflt == 'C' ? MessageBoxResult.Cancel : MessageBoxResult.OK;
                return Message.Show(text, caption, button, MessageBoxImage.Question, result).ToString();
            });
            Repository.InProcess.SetFunc<string, char, ILookupTran, List<string>>("ScanFormula", TorraVio.InputDeps.ScanFormula);
            Repository.InProcess.SetFunc<IDataContainer, string>("SerializeSmartContainer", ExtendedDataSpace.SmartDataDS.SerializeSmartContainer);
            Repository.InProcess.SetFunc<CT.Repository, object, IDataContainer>("BuildSmartContainer", ExtendedDataSpace.SmartDataDS.BuildSmartContainer);
            Repository.InProcess.SetFunc<CTDataProviderBase, CTDataProviderBase, string, bool>("OverlaySmartData", ExtendedDataSpace.SmartDataDS.OverlaySmartData);

            Repository.InProcess.SetValue("IJSON", App.NewtonsoftJson.Instance);

            CIFUpdating.Prepare();

            IDocSpotExtender.DnaInputFromDocSpots = ShowDnaInput;
            IDocSpotExtender.DnaInputFromDocSpot = EditDnaBinding;
            IDocSpotExtender.ExternalTIndex = XamlModifs.FindTabIndex;

            var useBigFonts = Repository.InProcess.Get<bool>("UseBigFonts");
            BriveRex.Standard.SetBig(useBigFonts);

			// Loads App.xaml. MainWindow in the ToDebugMath lambda is read when the lambda runs,
			// not here.
			InitializeComponent();

			Blend.AppInit();
			// formula help (CTDev HookedUse.OnHelp) steps through the formula in the debugger window
			CTDev.CTDevSupport.ToDebugMath = (cx, sym) => Debugger.DebugFormula(MainWindow, cx, sym);

			// Updates are checked every five minutes. Checking starts only when
			// Application_Startup calls Initialize.
			bgupdater = new Updater 
				{ AlwaysGet = true,
				  CheckInterval = TimeSpan.FromMinutes(5),
				  TestingMode = Updater.TestMode.Rollback
				};

			Repository.InProcess.SetValue("bgupdater", bgupdater);
			// an update found downloads at once (AlwaysGet) with a notice; once it is installed the user is offered the restart into it
			bgupdater.DownloadReady += (s, a) => ErrorManagement.DoTimedNotification("An update of MelneFen is being downloaded.", 10);
			// RestartReady is marshalled to the main thread because it shows a dialog. Reboot runs
			// only on Yes.
			bgupdater.RestartReady += (s, a) => TrackedJob.InMainThread(() =>
			{
				if (Message.Show("An update of MelneFen has been installed. Restart now to use it?", "Update", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					bgupdater.Reboot();
			});
			
            
			MyDevModeSource = new DevModeSource();
			MyBankBox = new BankBoxPortal.bankbox { SessionInfo = Repository.InProcess };
			Presenter = new ExtendedDataSpace.PresentationDS { SessionInfo = Repository.InProcess };
			// These lambdas read Presenter when they are called, so they always use the current
			// object.
			Tip.IsDeveloper = () => Presenter.IsDeveloper;
			CTBind.CanAdmin = () => Presenter.CanAdmin;
			MyFocusSettings = FocusSettingSource.FromRepository(Repository.InProcess);
			MyDictManager = new CTPlatform.DictManager(Repository.InProcess);
			MyRoleChManager = new RoleChManager(Repository.InProcess);
			MyRolesPresentation = new RolesPresentation(Repository.InProcess);

            MyPolicyDictionary = new Policy.PolicyDict { TargetRepository = Repository.InProcess };

			var pol = this.MyPolicyDictionary;
			if (pol != null)
			{
				IDocSpotExtender.GlobalBoundTo = pol.remappings.Direct;
				// Records a global binding with the bank box email as the author, or null when
				// there is no bank box. Any failure comes back through the callback and is shown
				// to the user.
				IDocSpotExtender.SetGlobalBinding = 
					(id,v) =>
					{
						var bb = this.MyBankBox;
						string who = null;
						if (bb != null)
							who = bb.EmailAddress;
					    pol.remappings.AddGlobalDirect(id, v, who,
					        (ex) =>
					        {
					            if (ex != null)
									Message.Show("Error: " + ex.Message);
					        });
					};
			}


            // This is the interface through which the IMarkDirty interface communicates
			//  concerning DNA and Javascript

            IDocSpotExtender.DNABoundTo = DNABoundTo;
            // this function this point only knows how to recreate an in-memory form from the XML.

            IDocSpotExtender.DeserializeDNA = DeserializeDNA;

            // Must be done after repository established for this thread.

            // set this object to look after clearing up all the stuff that some of the extentions
            // may leave.

			claimedcleaningjob = LocalHost.AcquireCleaningRole(true);
			// Only the process that gets the semaphore schedules CleanFiles, once, 60000 ms (one
			// minute) later.
			if (claimedcleaningjob != null)
			{
                TrackedJob.RunDelayed(LocalHost.CleanFiles, 60000);
			}

            // Runs last because it reads MyBankBox and the repository settings established above.
            AppPersistance();
        }



        /// <summary>
        /// Returns null at the first missing piece: an empty position, no "dna" stored for the
        /// control's handle, or no binding. Otherwise it returns the binding serialized to XML.
        /// </summary>
        private XElement DNABoundTo(IMarkDirty m, string targ, FormPageOrd fpo)
        {
            if (fpo.Empty) 
                return null;

            // The control implements the DNA, the magic is in the binding, not in the control
            Handle h = MarkDirty.GetHandle(m);
            dna current = Repository.InProcess.Get<dna>(h, "dna");
            if (current == null) return null;

            // note that this function is the one that defaults * to T
            var markers = current.GetDnaBinding(h, 0, fpo.f, fpo.p, fpo.ord);
            if (markers == null) return null;

            return markers.Serialize();
        }

        /// <summary>
        /// Rebuilds the list from XML and serializes it again. Unlike DNABoundTo, it reads the
        /// repository's "dna" without a handle. A missing module or any parsing exception is
        /// reported and gives null.
        /// </summary>
        private XElement DeserializeDNA(XElement src)
        {
            if (src == null) return null;
            var current = Repository.InProcess.Get<dna>("dna");
            if (current == null)
            {
                ErrorManagement.ReportException(new Exception("Unable to locate the loaded dna module."));
                return null;
            }
            try
            {
                var lst = current.DeserializeList(src);
                if (lst == null)
                    return null;
                return lst.Serialize();
            }
            catch (Exception ex)
            {
                ErrorManagement.ReportException(ex);
                return null;
            }
        }

        // the DNA document these hooks read (the process repository's "dna"); it loads once the target is chosen (choosetarget)
        public static dna loadeddna = new dna { TargetRepository = Repository.InProcess, };

        /// <summary>
        /// Parses the "folder" start parameter as a Guid. It is null when there are no parameters
        /// or the text does not parse. Each read calls GetStartupParams again.
        /// </summary>
        public Guid? FolderToLoad
        {
            get
            {
                var startParams = GetStartupParams();
                if (startParams == null) return null;
                var sfolder = startParams["folder"];
                return GuidParsing.ToGuid(sfolder);
            }
        }
        /// <summary>
        /// True only when "auth", a valid "folder" and "login" are all present and auth matches
        /// exactly. The hashed text is the fixed prefix, then login, then the raw folder text, so a
        /// different casing or layout of the same Guid gives a different hash.
        /// </summary>
        public bool FolderWasAssigned
        {
            get
            {
                var startParams = GetStartupParams();
                if (startParams == null) return false;
                var hash = startParams["auth"];
                if (string.IsNullOrEmpty(hash)) return false;
                var fid = FolderToLoad;
                if (!fid.HasValue) return false;
                var login = startParams["login"];
                if (string.IsNullOrEmpty(login)) return false;
				var originalSafe = "YOUR_AUTH_SALT" + login + startParams["folder"];
                // HashAlgorithm.Create() with no name returns the framework's default algorithm.
                // The digest is Base64-encoded for the comparison, and ASCII encoding turns each
                // non-ASCII character into '?' first.
                var hashAlgo = HashAlgorithm.Create();
                var compHash = Convert.ToBase64String(hashAlgo.ComputeHash(Encoding.ASCII.GetBytes(originalSafe)));
                if (compHash != hash) return false;
                return true;
            }
        }

        /// <summary>
        /// May return null, and the properties that call it check for that.
        /// </summary>
        public NameValueCollection GetStartupParams()
        {
            return startup.GetStartupParams();
        }

        public void Restart()
        {
            System.Windows.Forms.Application.Restart();
        }

        /// <summary>
        /// Native error code 0 Win32 exceptions are swallowed with no message. An exception raised
        /// while the dialog is open is left unhandled instead of opening a second dialog. Otherwise
        /// the exception is reported and logged, the user chooses whether to quit, and the finally
        /// block always clears the re-entry flag.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception == null)
                return;

            var w32 = e.Exception as Win32Exception;
            if (w32 != null && w32.NativeErrorCode == 0)
            {
                e.Handled = true;
                return;
            }

            if (inhandler)
            {
                e.Handled = false;
                return;
            }

            inhandler = true;
            try
            {
                ErrorManagement.ReportException(e.Exception);
                string detail = e.Exception.Message
                    + "\r\nAn exception report has been written to the following file: \r\n"
                    + ErrorManagement.LogFileName + "\r\n";
                var answer = Message.Show(
                    detail + " We recommend you terminate this application.\r\n   Select 'Yes' to do so now.\r\n   Select 'No' to continue running.",
                    "Unhandled Exception",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Exclamation,
                    MessageBoxResult.Yes);
                // Handled is set before Shutdown, so Yes ends the application through Shutdown and
                // not through the unhandled exception.
                e.Handled = true;
                if (answer == MessageBoxResult.Yes)
                    Shutdown();
            }
            finally
            {
                inhandler = false;
            }
        }

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			// Must run after the constructor, because bgupdater is created there.
			PoolJunk.PoolCheck();

			bgupdater.Initialize();

			// Declared as null first so that the lambda can refer to itself. While no 4.5 or later
			// release is found, it sets DotNetIssue and checks again every 60000 ms. Once one is
			// found, it clears the flag and stops rescheduling.
			Action dnetcheck = null; dnetcheck = () =>
			{
				string s = Get45FromRegistry();
				if (s == null)
				{
					// test environments can send you out without dot net
					bgupdater.DotNetIssue = true;
					// loop until we find it.
					TrackedJob.DispatchDelayed(dnetcheck, 60000);
				}
				else
				{
					// we weren't looping
					bgupdater.DotNetIssue = false;
				}
			};
			dnetcheck.Invoke();

			try
			{
				hubConnection = new Microsoft.AspNet.SignalR.Client.HubConnection("http://folderservice.example/signalr", false);
				proxy = hubConnection.CreateHubProxy("EventsHub");
				// The "notify" handler is attached before Start so that messages arriving as the
				// connection opens are not missed.
				proxy.On<string, string>("notify", this.ChangeInResource);
				hubConnection.Start().ContinueWith(new Action<System.Threading.Tasks.Task>(HubConnectionGoing));
			}
			catch (Exception) /*ign*/ {}
		}
		
		private void Application_Exit(object sender, ExitEventArgs e)
        {

			// A hub that is not already disconnected gets up to two seconds to stop, and any error
			// from stopping is ignored.
			if (this.hubConnection != null)
			{
				if (hubConnection.State != Microsoft.AspNet.SignalR.Client.ConnectionState.Disconnected)
				{
					try
					{
						hubConnection.Stop(TimeSpan.FromSeconds(2));
					}
					catch { }
				}
			}

            // Takes and clears the field in one step, so the semaphore is closed at most once.
            var f = Interlocked.Exchange(ref claimedcleaningjob,null);
            if (f != null)
            {
                f.Close();

				// When _CleanFiles returns true, the application's own executable is started with
				// "-bk" and no window. The using block disposes only the Process object and does
				// not end the new process.
				if (LocalHost._CleanFiles()) 
				{
					// clean up interlopers
					try
					{
						ProcessStartInfo si = new ProcessStartInfo()
						{
							FileName = Application.ResourceAssembly.Location,
							Arguments = "-bk",
							CreateNoWindow = true,
						};
						using (Process.Start(si))
						{
						}
					}
					catch { }
				}
			 }
        }

        /// <summary>
        /// The field is cleared before Close, so a second call finds null and closes nothing. A
        /// zero TimeSpan closes without a fade.
        /// </summary>
        public void CloseSplashScreen()
        {
            var f = this.splash;
            this.splash = null;
            if (f != null)
            {
                f.Close(new TimeSpan(0));
            }
        }

        private void Application_Activated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Shared state behind the StartWiggle and StartIndeterminate built-ins, holding one named
        /// test at a time. Wiggle mode flips between v1 and v2 every second and fires fireme so
        /// that registered handles are evaluated again. Indeterminate mode reports "Not Ready"
        /// until expires passes.
        /// </summary>
        public class printtester
        {
            public string Name = null;
            public bool wiggle = false;
            public string v1 = null;
            public string v2 = null;
            public bool onv1 = false;
            public bool indet = false;
            public DateTime? expires = null;

            private OneShotEvent fireme = null;

            private const int wigglemilli = 1000;
            /// <summary>
            /// Flips the value, fires, and schedules itself again every 1000 ms. Only the expiry
            /// branch in NextValue unschedules it.
            /// </summary>
            private void DoFireMeOverAndOver()
            {
                onv1 = !onv1;
                fireme?.Fire();
                TrackedJob.RunDelayed(DoFireMeOverAndOver, wigglemilli);
            }

            /// <summary>
            /// A null handle, or a test that is not wiggling, just returns the current value. For
            /// example, with v1 "A", v2 "B" and onv1 false, it returns "B", and after one tick "A".
            /// With no expires the alternation never stops. The first handle creates fireme and
            /// starts the timer.
            /// </summary>
            public string NextValue(IHandle h)
            {
                if (h == null)
                    return (onv1 ? v1 : v2);
                if (!wiggle)
                    return (onv1 ? v1 : v2);
                // On expiry, wiggling stops and fireme fires once more so that handles settle on
                // the final value.
                if (expires.HasValue && DateTime.Now >= expires.GetValueOrDefault()) 
                {
                    wiggle = false;
                    TrackedJob.UnschedBackground(DoFireMeOverAndOver);
                    fireme?.Fire();
                    return (onv1 ? v1 : v2);
                }
                if (fireme == null)
                {
                    fireme = new OneShotEvent();
                    TrackedJob.RunDelayed(DoFireMeOverAndOver, wigglemilli);
                }
                fireme.Add(h);
                return (onv1 ? v1 : v2);				
            }

            public static printtester Instance = new printtester();

            /// <summary>
            /// Returns "Stable" when the test is not indeterminate or has expired. A null
            /// environment gives "Not Ready" without marking anything. Otherwise the data is marked
            /// not ready. With an expiry 30 s away, the first call schedules StopIndet in 30000 ms.
            /// With no expiry, the answer stays "Not Ready" for the rest of the test.
            /// </summary>
            public string TestIndet(IDoEnvironment ido)
            {
                if (!indet) return "Stable";
                if (expires.HasValue)
                {
                    if(expires.Value <= DateTime.Now)
                    {
                        StopIndet();
                        return "Stable";
                    }
                }
                if (ido == null)
                {
                    return "Not Ready";
                }
                var h = ido.FullHandle;
                if (h == null) 
                {
                    ido.DataNotReady = true;
                    return "Not Ready";
                }
                if (fireonce == null && expires.HasValue)
                {
                    double mill = (expires.Value - DateTime.Now).TotalMilliseconds;
                    if (mill <= 0) {
                        StopIndet();
                        return "Stable";
                    }
                    fireonce = new OneShotEvent();
                    fireonce.Add(h);
                    TrackedJob.DispatchDelayed(StopIndet, Convert.ToInt32(mill));
                }
                fireonce?.Add(h);
                ido.DataNotReady = true;
                return "Not Ready";
            }
            /// <summary>
            /// Unschedules itself in case it was called before its delayed run. It takes fireonce
            /// out of the field before firing, so any TestIndet call made during the fire starts
            /// fresh.
            /// </summary>
            private void StopIndet()
            {
                indet = false;
                expires = null;
                TrackedJob.UnschedBackground(StopIndet);
                var f = fireonce;
                fireonce = null;
                f?.Fire();  
            }

            private OneShotEvent fireonce = null;
                
        }

        [BuiltIn()]
        public static Object IsDeskTop(Object env, params Object[] actuals)
        {
            return "yes";
        }

        /// <summary>
        /// Lists each "v" key under NDP on its own line, for example "v3.5  3.5.1  SP1". A key that
        /// has its own Version skips its subkeys. Otherwise its subkeys, such as Client or Full,
        /// are listed when Install is "1".
        /// </summary>
        private static String GetVersionFromRegistry()
        {
            StringBuilder sb = new StringBuilder();

            using (Microsoft.Win32.RegistryKey ndpKey =
                Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, "").OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\"))
            {
                foreach (string versionKeyName in ndpKey.GetSubKeyNames())
                {
                    if (versionKeyName.StartsWith("v"))
                    {

                        Microsoft.Win32.RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                        string name = (string)versionKey.GetValue("Version", "");
                        string sp = versionKey.GetValue("SP", "").ToString();
                        string install = versionKey.GetValue("Install", "").ToString();
                        if (install == "") //no install info, must be later.
                            sb.AppendLine(versionKeyName + "  " + name);
                        else
                        {
                            if (sp != "" && install == "1")
                            {
                                sb.AppendLine(versionKeyName + "  " + name + "  SP" + sp);
                            }
                        }
                        if (name != "")
                        {
                            continue;
                        }
                        foreach (string subKeyName in versionKey.GetSubKeyNames())
                        {
                            Microsoft.Win32.RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                            name = (string)subKey.GetValue("Version", "");
                            // SP is refreshed only when the subkey has a Version. Otherwise the
                            // parent key's SP carries over into the subkey's line.
                            if (name != "")
                                sp = subKey.GetValue("SP", "").ToString();
                            install = subKey.GetValue("Install", "").ToString();
                            if (install == "") //no install info, must be later.
                                sb.AppendLine(versionKeyName + "  " + name);
                            else
                            {
                                if (sp != "" && install == "1")
                                {
                                    sb.AppendLine("  " + subKeyName + "  " + name + "  SP" + sp);
                                }
                                else if (install == "1")
                                {
                                    sb.AppendLine("  " + subKeyName + "  " + name);
                                }
                            }

                        }
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the release value under the v4 Full framework key and names the 4.5 or later version it denotes.
        /// </summary>
        /// <returns>The version name, or null when no 4.5 or later release is found</returns>
        private static string Get45FromRegistry()
        {
            Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.RegistryKey.OpenRemoteBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, "").OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\");
            if (subkey == null) return null;
            using (subkey)
            {
                object releaseKey = subkey.GetValue("Release");
                if (releaseKey == null)
                    return null;
                try
                {
                    int rk = Convert.ToInt32(releaseKey);

                    // The thresholds are tested from highest to lowest, so the first match is the
                    // newest release. A Release value that cannot convert to an integer goes to
                    // the catch and gives null.
                    if (rk >= 393273)
                    {
                        // .NET 4.6 RC installed
                        return "4.6 RC";
                    }
                    if (rk >= 379893)
                    {
                        // .NET 4.5.2 installed 
                        return "4.5.2";
                    }
                    if (rk >= 378675)
                    {
                        // .NET 4.5.1 installed
                        return "4.5.1";
                    }
                    if (rk >= 378389)
                    {
                        // .NET 4.5 installed
                        return "4.5";
                    }

                    return null;
                }
                catch
                {
                    return null;
                }
 
            }
        }

        /// <summary>
        /// Prefers the single 4.5-or-later name. Otherwise it returns the full multi-line listing
        /// from GetVersionFromRegistry.
        /// </summary>
        [BuiltIn()]
        public static Object MaxDotNetVersion(Object env, params Object[] actuals)
        {
            var tryit = Get45FromRegistry();
            if (!String.IsNullOrEmpty(tryit))
                return tryit;
            return GetVersionFromRegistry();
        }

        /// <summary>
        /// All arguments are converted to strings. Leading arguments that start with "*" are flags,
        /// the next one is the command, and the rest are its arguments. For example, ("*nowait",
        /// "notepad.exe", "my file.txt") starts notepad with "\"my file.txt\"" and returns "".
        /// Missing or empty commands return "command".
        /// </summary>
        [BuiltIn()]
        public static Object Run(Object env, params Object[] actuals) 
        {
            if (actuals.Length < 1) return "command";
            var strs = actuals.Select(a => DoScript.Environment.GetString(a)).ToList();   // coerce
            var flagsTaken = strs.TakeWhile(s => s.StartsWith("*")).ToList();
            if (flagsTaken.Count >= strs.Count) return "command";
            var command = strs[flagsTaken.Count];
            if (String.IsNullOrEmpty(command)) return "command";
            var args = strs.Skip(flagsTaken.Count + 1).ToList();
            return SPImpl(flagsTaken, command, args);
        }

        /// <summary>
        /// Returns "" for an empty command or a *nowait start. It returns the exit code as text
        /// after waiting, for example "0", or the exception message on failure. Arguments
        /// containing a quote character are refused. Arguments with spaces are wrapped in quotes
        /// and all are joined with single spaces.
        /// </summary>
        public static String SPImpl(IEnumerable<String> flags,String command,IEnumerable<String> args)
        {
            var failmess = String.Empty;
            if (!String.IsNullOrEmpty(command))
            {
                var betterargs = args
                    .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a);

                if (args.Any(a => a.Contains('"'))) return "arguments cannot contain quote char";

                string cat = String.Empty;
                if (betterargs.Any())
                    cat = betterargs.Aggregate((accum, x) => accum + " " + x);

                bool nowait = flags.Contains("*nowait");

                var startInfo = new ProcessStartInfo();
                startInfo.FileName = command;
                startInfo.Arguments = cat;
                try
                {
                    using (Process p = Process.Start(startInfo))
                    {
                        if (nowait)
                        {
                            failmess = String.Empty;
                        }
                        else
                        {
                            p.WaitForExit();
                            failmess = p.ExitCode.ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    failmess = ex.Message;
                }

            }
            return failmess;
        }

        /// <summary>
        /// Needs a name, v1 and v2, with an optional number of seconds. A call with the current
        /// name only returns the next value and ignores the other arguments. A new name replaces
        /// the values and expiry, so 10 seconds sets expires to now plus 10 s and 0 or less means
        /// no expiry.
        /// </summary>
        [BuiltIn()]
        public static Object StartWiggle(Object env, params Object[] actuals)
        {
            var ido = env as IDoEnvironment;

            if (actuals.Length < 3) return "args";
            var name = Policy.Cast.ToString(actuals[0]);
            if (String.IsNullOrWhiteSpace(name)) return "print test name cannot be blank.";

            if (printtester.Instance.Name == name)
            {
                return printtester.Instance.NextValue(ido?.FullHandle);
            }
            printtester.Instance.Name = name;
            printtester.Instance.v1 = Policy.Cast.ToString(actuals[1]);
            printtester.Instance.v2 = Policy.Cast.ToString(actuals[2]);
            if (actuals.Length > 3)
            {
                var secs = Policy.Cast.ToDecimal(actuals[3]);
                if (secs > 0m)
                    printtester.Instance.expires = DateTime.Now.AddSeconds(Convert.ToDouble(secs));
                else
                    printtester.Instance.expires = null;
            }
            else printtester.Instance.expires = null;
            printtester.Instance.wiggle = true;
            return printtester.Instance.NextValue(ido?.FullHandle);
        }


        /// <summary>
        /// Works like StartWiggle but needs only the name and an optional number of seconds. A call
        /// with the current name just tests the state again.
        /// </summary>
        [BuiltIn()]
        public static Object StartIndeterminate(Object env, params Object[] actuals)
        {
            var ido = env as IDoEnvironment;

            if (actuals.Length < 1) return "args";
            var name = Policy.Cast.ToString(actuals[0]);
            if (String.IsNullOrWhiteSpace(name)) return "print test name cannot be blank.";

            if (printtester.Instance.Name == name)
            {
                return printtester.Instance.TestIndet(ido);
            }

            printtester.Instance.Name = name;

            if (actuals.Length > 1)
            {
                var secs = Policy.Cast.ToDecimal(actuals[1]);
                if (secs > 0m)
                    printtester.Instance.expires = DateTime.Now.AddSeconds(Convert.ToDouble(secs));
                else
                    printtester.Instance.expires = null;
            }
            else printtester.Instance.expires = null;

            printtester.Instance.indet = true;
            return printtester.Instance.TestIndet(ido);
        }

        /// <summary>
        /// Whole days since the "foldercreated" date, rounded up, plus 2. For example, 10.5 days
        /// gives 11 + 2 = 13. It is 0 when there is no date.
        /// </summary>
        public int ImpliedAge
        {
            get
            {
                var cutoff = ImpliedCutoffDate;
                if (!cutoff.HasValue) return 0;
                return Convert.ToInt32(Math.Ceiling((DateTime.Now - cutoff.Value).TotalDays)) + 2;  // fudge factor
            }
        }

        public DateTime? ImpliedCutoffDate
        {
            get
            {
                var startParams = GetStartupParams();
                if (startParams == null) return null;
                var sdate = startParams["foldercreated"];
                if (String.IsNullOrEmpty(sdate)) return null;
                DateTime dt = DateTime.MinValue;
                // Accepts only the exact "MM.dd.yyyy" form. Anything else gives null, and so an
                // ImpliedAge of 0.
                if (!DateTime.TryParseExact(sdate, "MM.dd.yyyy", null, System.Globalization.DateTimeStyles.None, out dt))
                    return null;
                return dt;
            }
        }

		/// <summary>
		/// Starts a background user-info request with an empty callback. It applies the saved
		/// filters through a made-up "INITIALIZATION" change and widens the age limit when the
		/// folder is older. Only after that does it subscribe, so these start-up values are not
		/// written back as preferences.
		/// </summary>
		public void AppPersistance()
		{
			BankBoxPortal.bankbox bb = this.MyBankBox;
			if (bb == null) return;

			TrackedJob.RunAsync(() =>
				{
					bb.CTWebClient.BeginGetUserInfo
						(new MeldeTro.AsyncScope<XElement>((xel) => { }), 200);		
				});

            SaveFilterPreferences(bb, new PropertyChangedEventArgs("INITIALIZATION"));
            var age = ImpliedAge;
            if (age > bb.AgeLimitDaysAbs)
                bb.AgeLimitDays = age;
            bb.PropertyChanged += SaveFilterPreferences;

            var auth = this.GetStartupParams();
            if (auth != null)
            {
                var spon = auth["company"];
                if (!String.IsNullOrEmpty(spon))
                        bb.SponsorId = spon;
            }
		}

        /// <summary>
        /// "INITIALIZATION" loads the saved values, with 0 days meaning 90. The three filter
        /// properties each write their value back to the repository. Any other property name is
        /// ignored.
        /// </summary>
        private void SaveFilterPreferences(object sender, PropertyChangedEventArgs e)
        {
            var target = sender as bankbox;
            if (target == null) return;
            switch (e.PropertyName)
            {
                case "INITIALIZATION":
                    int days = CT.Repository.InProcess.Get<int>("FolderAgeDays");
                    if (days == 0) days = 90;
                    target.AgeLimitDays = days;
                    target.HistoryFilter = CT.Repository.InProcess.Get<bool>("SortHistory");
                    target.ActionFilter = CT.Repository.InProcess.Get<bool>("SortAction");
                    break;
                case "AgeLimitDays":
                    // AgeLimitDaysAbs is stored, not AgeLimitDays.
                    CT.Repository.InProcess.SetValue("FolderAgeDays", target.AgeLimitDaysAbs);
                    break;
                case "HistoryFilter":
                    CT.Repository.InProcess.SetValue("SortHistory", target.HistoryFilter);
                    break;
                case "ActionFilter":
                    CT.Repository.InProcess.SetValue("SortAction", target.ActionFilter);
                    break;
            }
        }

        /// <summary>
        /// Published as "LoadBestBrowser". It opens the URL in a detached browser and always
        /// returns null.
        /// </summary>
        private static string LoadBestBrowser(string url)
        {
			BrowserUsage.Utility.LaunchBrowserDetached(url);
            return null;
        }
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using CT;
using CommonExtensions;
using BriveRex;
using GradualClosing;
using BankBoxPortal;

namespace MelneFen
{
	/// <summary>
	/// The program's main window (App.xaml's StartupUri): registered as the repository's
	/// "MainWindow", sized and placed from the "Settings" (AppSettings), it chooses the target
	/// and signs in (the AgentView waits for the portal's LoginSucceeded), hosts the AgentView,
	/// closes the splash screen once it shows, and closes through EndTimes, which runs the
	/// registered termination points first.
	/// </summary>
	public partial class choosetarget : Window, ITopLevel, ITestScript
	{
		public const double absminheight = 600.0;
		public const double absminwidth = 800.0;

		readonly EndTimes endtimes = new EndTimes();
		readonly AppSettings settings = Repository.InProcess.Get<AppSettings>("Settings");
		string iconpath;

		public choosetarget()
		{
			InitializeComponent();
			MinHeight = absminheight;
			MinWidth = absminwidth;
			Repository.InProcess.SetValue("MainWindow", this);
			if (settings != null)
			{
				Height = settings.NormalWindowHeight;
				Width = settings.NormalWindowWidth;
				Left = settings.NormalWindowLeft;
				Top = settings.NormalWindowTop;
				WindowState = settings.WindowState;
				StateChanged += (s, e) => settings.WindowState = WindowState;
			}

			var app = Application.Current as App;
			if (app != null)
			{
				RestartParams = app.GetStartupParams();
				// the target: the start link's, else the one chosen last; a restart for another target comes back on that one
				var target = Repository.InProcess.Get<bool>("TargetRestart") ? null : RestartParams["target"];
				Repository.InProcess.SetValue("TargetRestart", false);
				if (string.IsNullOrEmpty(target)) target = Repository.InProcess.Get<string>("LastTarget");
				ChooseTarget(target);
				ShowLogin(target, RestartParams["login"]);
				// a start link naming a folder opens it only when the link was made for this login
				if (app.FolderToLoad.HasValue && !app.FolderWasAssigned)
					ErrorManagement.WriteToLog("The start link names folder " + app.FolderToLoad + ", which is not assigned to this login.\r\n");
				ContentRendered += (s, e) => app.CloseSplashScreen();
			}

			endtimes.Entwine(this);
			Closing += SaveBounds;
			Closed += (s, e) => { if (RestartRequested) (Application.Current as ICTApp)?.Restart(); };
			HostAgentView(app);
			PreviewKeyDown += CallKeyFunction;
		}

		/// <summary>
		/// Its dictionaries, policies and folders follow "Target"; its dna loads now. The dictionaries
		/// load once (DictManager.Start): another target after one was chosen starts the program again on it (LastTarget).
		/// </summary>
		void ChooseTarget(string target)
		{
			if (string.IsNullOrEmpty(target))
			{
				ErrorManagement.WriteToLog("No target: the start link names none and none was chosen before.\r\n");
				return;
			}
			if (target == Repository.InProcess.Get<string>("Target")) return;
			Repository.InProcess.SetValue("LastTarget", target);
			if (!string.IsNullOrEmpty(Repository.InProcess.Get<string>("Target"))) { Repository.InProcess.SetValue("TargetRestart", true); RestartRequested = true; Close(); return; }
			Repository.InProcess.SetValue("Target", target);
			App.loadeddna.Restart();
		}

		/// <summary>The sign-in strip: the logins used before for the target (LoginHist), the start link's login first.</summary>
		LoginHist logins;
		void ShowLogin(string target, string login)
		{
			logins = new LoginHist { Target = target };
			TargetBox.Text = target ?? "";
			LoginBox.ItemsSource = logins.Collection;
			LoginBox.Text = login ?? logins.Collection.FirstOrDefault() ?? "";
		}

		/// <summary>Logs in through the portal session (App.MyBankBox), whose LoginSucceeded the AgentView follows.</summary>
		async void LogIn_Click(object sender, RoutedEventArgs e)
		{
			var bb = (Application.Current as App)?.MyBankBox;
			if (bb == null) return;
			string target = TargetBox.Text.Trim(), user = LoginBox.Text.Trim(), password = Password.Password;
			ChooseTarget(target);
			if (RestartRequested) return;
			LoginError.Text = "";
			var reply = await System.Threading.Tasks.Task.Run(() => bb.Login(user, password));
			if (string.IsNullOrEmpty(bb.CTWebClient.AuthenticationToken))
			{
				LoginError.Text = reply?.Name == "error" ? reply.Value : "The login was refused.";
				return;
			}
			logins.Target = target;
			logins.Note(user);
			LoginPanel.Visibility = Visibility.Collapsed;
		}

		/// <summary>The keys whose functions the AgentView registers: F2 (the focused field's input) and Ctrl-Q (the calc quality check).</summary>
		void CallKeyFunction(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.F2)
				Repository.InProcess.Call<System.Threading.Tasks.Task>("F2", null);
			else if (e.Key == System.Windows.Input.Key.Q && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
				Repository.InProcess.Call<System.Threading.Tasks.Task>("Ctrl-Q", null);
		}

		Tester tester;
		/// <summary>Opens the script tester over the context given; Ctrl-X in the AgentView runs its script again.</summary>
		public void ToTryScripting(Func<CTDataProviderBase> establishcontext)
		{
			if (tester == null) tester = new Tester { Owner = this };
			tester.GetContext = establishcontext;
			tester.ShowMe();
		}
		public void RunScriptAgain() { tester?.RunAgain(); }

		/// <summary>Creates the AgentView and shows it as this window's content (choosetarget.AgentView.cs).</summary>
		partial void HostAgentView(App app);

		void SaveBounds(object sender, CancelEventArgs e)
		{
			if (settings == null || WindowState != WindowState.Normal) return;
			settings.NormalWindowHeight = ActualHeight;
			settings.NormalWindowWidth = ActualWidth;
			settings.NormalWindowLeft = Left;
			settings.NormalWindowTop = Top;
		}

		public void Maximize() { WindowState = WindowState.Maximized; }
		public void Normalize() { WindowState = WindowState.Normal; }
		public bool IsMinimized { get { return WindowState == WindowState.Minimized; } }
		public bool IsMaximized { get { return WindowState == WindowState.Maximized; } }
		public bool RestartRequested { get; set; }
		public bool RestartAfterUpdate { get; set; }
		public NameValueCollection RestartParams { get; set; }
		public void FinalClose() { endtimes.FinalClose(); }
		public List<TerminationPoint> RegisteredTerminations { get { return endtimes.regterm; } }

		/// <summary>Brings the window to the user's attention.</summary>
		public void Alert()
		{
			if (IsMinimized) WindowState = WindowState.Normal;
			Activate();
		}

		public string IconPath
		{
			get { return iconpath; }
			set
			{
				iconpath = value;
				if (!string.IsNullOrEmpty(value)) Icon = BitmapFrame.Create(new Uri(value, UriKind.RelativeOrAbsolute));
			}
		}
	}
}

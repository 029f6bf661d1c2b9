/*
 * Defines nested types for AgentView. RolesSelectedDS keeps a lock-guarded cache of per-role
 * active flags, which it loads from the registry under a key built from the target, account id and
 * owner user name, and writes back on a background job. NewMenu is a scroll viewer of
 * folder-creation choices whose bound properties are computed lazily by pull fields. Its Interact
 * method resets state and awaits a task that the first click or Cancel completes. The termination
 * points save or unload the loaded folder on close, wait for pending data saves, or run a supplied
 * stop action. LoadedNotifier, InitDirective and GotoOneOfFacilitator are small helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using System.Windows.Resources;

using Newtonsoft.Json;

using CT;
using CT.Net;
using DoScript;
using Policy;

using CommonExtensions;

using BankBoxPortal;

using BelroRel;
using Printing;

namespace MelneFen
{
	public partial class AgentView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		public partial class RolesSelectedDS : CT.IRestartableResource
		{
			/// <summary>
			/// Returns true only when the stored flag for the role actually changed. When no
			/// registry key is known yet, an unknown role is rejected, and a cached role gets
			/// ModifyStored with a function returning true, and false is returned whatever v is.
			/// </summary>
			public bool SetActive(string role, bool v)
			{
				PullField<bool> pf;

				if (string.IsNullOrEmpty(role)) return false;

				pf = null;

				string lku;

				// lastkeyused is captured under the same lock as the cache lookup, so the later
				// checks use a key that matches the cache contents.
				lock (cache)
				{
					lku = lastkeyused;

					if (!cache.TryGetValue(role, out pf))
					{
						if (string.IsNullOrEmpty(lku)) return false;
						cache[role] = pf = new PullField<bool>();
					}
				}

				if (string.IsNullOrEmpty(lku))
				{
					pf.ModifyStored((ign) => true);
					return false;
				}

				bool diff = (pf.Look != v);

				if (diff)
					pf.Set(v);

				// Persist is queued on every call with a key, even when nothing changed. It
				// rereads the cache itself, so several queued runs write the same result.
				TrackedJob.RunAsync(Persist);

				return diff;
			}

			/// <summary>
			/// Writes the comma-joined names of the active roles. For example, {Admin:true,
			/// Guest0:false} writes "Admin". When no role is active, nothing is written.
			/// </summary>
			private void Persist()
			{
				lock (cache)
				{
					if (string.IsNullOrEmpty(lastkeyused)) return;

					string sset = string.Join(",", (from j in cache where j.Value.Look select j.Key).ToArray());
					if (string.IsNullOrEmpty(sset)) return;

					AgentView.WriteRegistry(lastkeyused, sset);
				}
			}

			/// <summary>
			/// Registers itself with MarkDirty, so a change in anything GetKey reads runs it again.
			/// It rebuilds the cache only when the key actually changes.
			/// </summary>
			void Update()
			{
				var hnd = MarkDirty.GetHandleForAction(Update);

				string newkey = GetKey(hnd);

				if (hnd.Indeterminate) return;

				if (string.Equals(lastkeyused, newkey)) return;

				string sset = string.Empty;
				if (!string.IsNullOrEmpty(newkey))
					sset = Cast.ToString(AgentView.ReadRegistry(newkey));

				// A missing registry value, or a null key, falls back to the single default role.
				if (string.IsNullOrEmpty(sset))
				{
					sset = "Guest0";
				}

				List<PullField<bool>> whichofthese = null;

				// Duplicates collapse, so "Admin,Guest0,Admin" gives two roles. Empty pieces are
				// kept, so "a,,b" also adds an empty-string role.
				var setoftokens = (from g in sset.Split(new char[] {','}) select g).Distinct().ToList();

				lock (cache)
				{
					whichofthese = cache.Values.ToList();
					cache.Clear();

					foreach (string tok in setoftokens)
					{
						// Each listed role starts active, because the registry only stores active
						// roles.
						cache[tok] = new PullField<bool>(true);
					}

					lastkeyused = newkey;
				}

				//notify all old ones that their state may have changed
				foreach (var bo in whichofthese)
				{
					// Setting the opposite of the current value guarantees a change, so anything
					// still holding an old field is notified.
					bo.Set(!bo.Look);
				}
			}

			/// <summary>
			/// Builds "RolesActive/&lt;target&gt;/&lt;user&gt;.&lt;accountId&gt;". For example,
			/// target T1, user u1 and id 42 give "RolesActive/T1/u1.42". A '.' or '/' in target or
			/// user name, a missing connector or owner, or an id of 0 or less gives null.
			/// </summary>
			private string GetKey(Handle h)
			{
				string targ = Repository.InProcess.Get<string>(h, "Target");

				if (string.IsNullOrEmpty(targ) || targ.IndexOfAny(new char[] {'.','/'}) >= 0) return null;

				BankBoxPortal.bankbox web2connector = Repository.InProcess.Get<BankBoxPortal.bankbox>("BankBoxPortal");

				if (web2connector == null) return null;

				User acc = web2connector.pull_account.Get(h);

				if (acc == null || acc.Id <= 0) return null;

				User own = Repository.InProcess.Pull<User>(h, "OwnerObject");
				if (own == null) return null;

				string un = own._UserName();
				if (string.IsNullOrEmpty(un) || un.IndexOfAny(new char[] {'.','/'}) >= 0) return null;

				return "RolesActive/" + targ + "/" + un + "." + acc.Id;
			}

			public bool Refresh(string subcomponent)
			{
				return false;
			}

			public string InspectItem(string subcomponent)
			{
				return "no subitems available.";
			}

			public bool Restart()
			{
				// GetKey only returns null or a string starting with "RolesActive/", so this value
				// makes Update rebuild the cache.
				lastkeyused = "reset"; //make sure it can't match anything
				Update();
				return true;
			}

			/// <summary>
			/// Takes a snapshot under the lock and then builds XML outside it. Only active roles
			/// get the active attribute.
			/// </summary>
			public string Inspect()
			{
				Dictionary<string, bool> ret;

				string rk = GetKey(null);

				lock (cache)
				{
					ret = cache.ToDictionary(c => c.Key, c => c.Value.Look); //copy
				}

				XElement xe = new XElement("rolesSelected");

				if (!string.IsNullOrEmpty(rk))
					xe.SetAttributeValue("MasterKey", rk);

				foreach (var kvp in ret)
				{
					XElement xr = new XElement("role");
					xr.SetAttributeValue("key", kvp.Key);
					if (kvp.Value)
						xr.SetAttributeValue("active", "True");
					xe.Add(xr);
				}

				string rd = xe.ToString();

				return rd;
			}
		}

		public class prog
		{
			//json serialized
			public string Id {get; set;}

			public string Category_Name {get; set;}
			public string Program_Name {get; set;}

			public Guid? Seed {get; set;} //non-null => require/exist

			public string Bitly {get; set;}
		}

		public class progblob
		{
			public string Id {get; set;}
			public prog ParsedContent {get; set;}

			/// <summary>
			/// Copies the outer Id into the parsed content in place, then returns that same object,
			/// or null.
			/// </summary>
			internal prog ParsedContentCopyId()
			{
				if (ParsedContent != null) ParsedContent.Id = Id;
				return ParsedContent;
			}
		}

		public class NewMenu : System.Windows.Controls.ScrollViewer, System.ComponentModel.INotifyPropertyChanged
		{
			public bool Aborted {get; private set;}

			public bool StartEmpty {get; private set;}
			public bool StartSeed {get; private set;}
			public string SeedLabel {get; set;}

			public bool UseProgram {get; private set;}
			public Guid ProgramSelected {get; private set;}
			public XElement SeedData {get; set;}

			public string sourceid {get; set;}

			/// <summary>
			/// After the first attempt, pullf_programsKnown short-circuits to the current list, so
			/// the web service is not called again until myoption_Click clears the flag. A failure
			/// in any step yields null, and the finally block still marks the list as known.
			/// </summary>
			private IEnumerable<prog> compute_programs(IMarkDirty m)
			{
				if (pullf_programsKnown.Get(m)) return pull_programs.Current;

				string sj = pull_sponsorid.Get(m);
				if (string.IsNullOrEmpty(sj)) return null;

				var b = pull_bb.Get(m);
				if (b == null) return null;

				pullf_gettingprograms.Set(true);

				try
				{
					var wm = new CT.Net.WebManager() {Url = Values.BankBoxApi + "programlist/" + Uri.EscapeUriString(sj)};

					string ss = wm.FetchOrThrow();

					var jj = (from jx in JsonConvert.DeserializeObject<progblob[]>(ss) where jx.ParsedContent != null select jx.ParsedContentCopyId()).ToList();
					// Programs without a seed are dropped before the folder lookup, because that
					// lookup is keyed by seed.
					jj.RemoveAll((pi) => !pi.Seed.HasValue);

					// Seeds are sent as 32-digit "N" strings, one per line.
					var rqst = (from fff in jj select fff.Seed.Value.ToString("N")).ToArray();

					var x = b.CTWebClient.GetFolderInfo(string.Join("\n", rqst));

					// A folder counts only if it parses, was created after the year 2000, is
					// flagged as a seed, and belongs to this menu's target. Other folders map to
					// Guid.Empty.
					var seeddict = new HashSet<Guid>(x.DescendantsAndSelf("folder").Select((fx) =>
					                                 {
							var fv = BankBoxPortal.Folder.CreateIsolated(0L);
							if (fv.Read(fx))
								if (fv.CreatedAbs.Year > 2000 && fv.Seed && fv.target == Target) return fv.UUIDAbs;

							return Guid.Empty;
					}));

					jj.RemoveAll((pi) => !seeddict.Contains(pi.Seed.Value));

					// Program buttons appear in name order.
					jj.Sort((pa, pb) => string.Compare(pa.Program_Name, pb.Program_Name));

					return jj;
				}
				catch
				{
					return null;
				}
				finally
				{
					pullf_programsKnown.Set(true);
					pullf_gettingprograms.Set(false);
				}
			}

			private BankBoxPortal.bankbox compute_bb(IMarkDirty m)
			{
				return Repository.InProcess.Get<BankBoxPortal.bankbox>(MarkDirty.GetHandle(m), "BankBoxPortal");
			}

			PullCollection<prog> pull_programs = new PullCollection<prog>();
			PullProperty<bankbox> pull_bb = new PullProperty<bankbox>();
			internal PullProperty<string> pull_sponsorid = new PullProperty<string>();

			/// <summary>
			/// The sponsor id comes through the connector's own pull, so a change there flows into
			/// this menu's pulls.
			/// </summary>
			private string compute_sponsorid(IMarkDirty m)
			{
				var web2connector = pull_bb.Get(m);

				if (web2connector == null) return null;

				return web2connector.pull_sponsorid.Get(m);
			}

			public string SponsorId
			{
				get {return pull_sponsorid.Get(null);}
			}

			PullProperty<bool> pull_ready = new PullProperty<bool>();

			void CheckSponsorId() {_Raise("SponsorId");}

			private bool compute_ready(IMarkDirty m)
			{
				return (!string.IsNullOrEmpty(pull_sponsorid.Get(m)));
			}

			void CheckReady()
			{
				_Raise("Ready");
			}

			public bool Ready
			{
				get {return pull_ready.Get((IMarkDirty)null);}
			}

			public IList<prog> Programs
			{
				get {return pull_programs.collection;}
			}

			public void CheckPrograms()
			{
				_Raise("Programs");
			}

			/// <summary>
			/// With no programs, the plain button is the only choice and reads "Continue".
			/// Otherwise it reads "Other".
			/// </summary>
			private string compute_emptylabel(IMarkDirty m)
			{
				var q = pull_programs.pull_datalist.Get(m);
				if (q == null || !q.Any()) return "Continue";

				return "Other";
			}

			public PullProperty<string> pull_emptylabel = new PullProperty<string>();

			public string EmptyLabel
			{
				get {return pull_emptylabel.Get(null);}
			}

			void CheckEmptyLabel()
			{
				_Raise("EmptyLabel");
			}

			/// <summary>
			/// A missing sponsor takes priority over the fetching message. Null leaves the status
			/// text empty.
			/// </summary>
			private string compute_status(IMarkDirty m)
			{
				if (!pull_ready.Get(m)) return "Company id unknown. No folder creation available.";
				if (pullf_gettingprograms.Get(m)) return "getting programs...";
				return null;
			}

			public PullProperty<string> pull_status = new PullProperty<string>();

			PullField<bool> pullf_gettingprograms = new PullField<bool>();
			PullField<bool> pullf_programsKnown = new PullField<bool>();

			public string Status
			{
				get {return pull_status.Get((IMarkDirty)null);}
			}

			void CheckStatus()
			{
				_Raise("Status");
			}

			private StackPanel p = new StackPanel();
			private TextBlock t = new TextBlock() {FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MaxWidth = 300};
			private ItemsControl progitems = new ItemsControl();

			private Button news = null;

			public NewMenu(string targ)
			{
				this.Target = targ;

				// Generators must be wired before the bindings below read the bound properties.
				Pulls();

				this.Margin = new Thickness(10);
				this.MaxHeight = 300;

				this.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
				this.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;

				p.Children.Add(new TextBlock() {Text = "Create Folder...", HorizontalAlignment = System.Windows.HorizontalAlignment.Center});

				t.SetBinding(TextBlock.TextProperty, new Binding("Status") {Source = this});
				p.Children.Add(t);

				progitems.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Programs") {Source = this, Mode = BindingMode.OneWay});

				// Each generated button's DataContext is its prog item, which Program_Click reads
				// back.
				FrameworkElementFactory pb = new FrameworkElementFactory(typeof(Button));
				pb.SetValue(Button.ContentProperty, new Binding("Program_Name"));
				pb.SetValue(Button.MarginProperty, new Thickness(5));

				pb.AddHandler(Button.ClickEvent, new RoutedEventHandler(Program_Click));

				progitems.ItemTemplate = new DataTemplate() {VisualTree = pb};
			    p.Children.Add(progitems);

				Button empty = new Button() {Margin = new Thickness(5), Background = Brushes.LightGreen};
				empty.SetBinding(Button.ContentProperty, new Binding("EmptyLabel") {Source = this});
				empty.Click += this.Empty_Click;
				p.Children.Add(empty);

				news = new Button() {Content = "New SEED Folder", Margin = new Thickness(5), Background = Brushes.LightPink};
				news.Click += this.Seed_Click;
				news.SetBinding(Button.VisibilityProperty, new Binding("ShowSeed") {Converter = new BriveRex.VisibilityConverter(), Source = this, Mode = BindingMode.OneWay});
				p.Children.Add(news);

				this.Content = p;

				// The whole menu stays disabled until a sponsor id is known.
				this.SetBinding(Button.IsEnabledProperty, new Binding("Ready") {Source = this});

				ContextMenu = new ContextMenu();
				MenuItem mi = new MenuItem() {Header = "Refresh Options"};
				mi.Click += this.myoption_Click;
				ContextMenu.Items.Add(mi);
			}

			/// <summary>
			/// The seed button shows only when some chosen role is current admin or developer and
			/// the connector's justseeds flag is set.
			/// </summary>
			private bool compute_showseed(IMarkDirty m)
			{
				var roles = Repository.InProcess.Get<RolesPresentation>(MarkDirty.GetHandle(m), "RoleCh");

				if (roles == null) return false;

				var rd = roles.pull_chosen.Get(m).ToList();

				if (!rd.Any((k) => k.IsCurrentAdmin || k.IsDeveloper)) return false;

				var w2c = pull_bb.Get(m);
				if (w2c == null) return false;

				return w2c.pullf_justseeds.Get(m);
			}

			void CheckShowSeed()
			{
				_Raise("ShowSeed");
			}

			PullProperty<bool> pull_showseed = new PullProperty<bool>();

			public bool ShowSeed
			{
				get
				{
					return pull_showseed.Get(null);
				}
			}


			private void myoption_Click(object sender, RoutedEventArgs e)
			{
				//debug to retest which progs we want
				pullf_programsKnown.Set(false);
			}

			/// <summary>
			/// 0 means no choice has been made yet. The first Interlocked.Increment to reach 1
			/// wins, and Reset sets it back to 0.
			/// </summary>
			int processing = 0;

			/// <summary>
			/// Pulls wired to DoNothing raise no property change. The rest raise the property that
			/// their Check method names.
			/// </summary>
			private void Pulls()
			{
				pullf_gettingprograms.MainThreadNotify = MarkDirty.DoNothing;
				pullf_programsKnown.MainThreadNotify = MarkDirty.DoNothing;

				pull_bb.generate = compute_bb;
				pull_bb.MainThreadNotify = MarkDirty.DoNothing;

				pull_emptylabel.generate = compute_emptylabel;
				pull_emptylabel.MainThreadNotify = CheckEmptyLabel;

				pull_programs.generate = compute_programs;
				pull_programs.MainThreadNotify = CheckPrograms;

				pull_ready.generate = compute_ready;
				pull_ready.MainThreadNotify = CheckReady;

				pull_showseed.generate = compute_showseed;
				pull_showseed.MainThreadNotify = CheckShowSeed;

				pull_sponsorid.generate = compute_sponsorid;
				pull_sponsorid.MainThreadNotify = CheckSponsorId;

				pull_status.generate = compute_status;
				pull_status.MainThreadNotify = CheckStatus;
			}

			private void Program_Click(object sender, RoutedEventArgs e)
			{
				// This cheap check skips the increment when a choice is already made. The
				// Interlocked test below settles races between clicks.
				if (processing > 0) return;

				var but = sender as Button;

				if (but == null) return;

				var f = but.DataContext as prog;

				if (f == null || !f.Seed.HasValue) return;

				// The prog instance's seed and id are recorded before the task completes, so the
				// awaiting caller reads them.
				if (Interlocked.Increment(ref processing) != 1) return;

				this.ProgramSelected = f.Seed.Value;
				this.sourceid = f.Id;
				this.UseProgram = true;

				tcs.TrySetResult(true);
			}

			private void Seed_Click(object sender, RoutedEventArgs e)
			{
				if (Interlocked.Increment(ref processing) != 1) return;

				this.StartSeed = true;

				tcs.TrySetResult(true);
			}

			private void Empty_Click(object sender, RoutedEventArgs e)
			{
				if (Interlocked.Increment(ref processing) != 1) return;

				this.StartEmpty = true;

				tcs.TrySetResult(true);
			}

			/// <summary>
			/// A fresh TaskCompletionSource is needed each time, because the previous one may
			/// already be completed.
			/// </summary>
			private void Reset()
			{
				tcs = new TaskCompletionSource<bool>();
				processing = 0;
				StartEmpty = false;

				UseProgram = false;
				Aborted = false;
				StartSeed = false;

				SeedLabel = null;

				ProgramSelected = Guid.Empty;
				SeedData = null;
				sourceid = null;

				SetCurrentValue(IsEnabledProperty, true);
			}

			/// <summary>
			/// Completes with true after a program, seed or empty choice, and with false after
			/// Cancel.
			/// </summary>
			public async Task<bool> Interact()
			{
				Reset();
				bool ret = await tcs.Task;

				return ret;
			}

			TaskCompletionSource<bool> tcs = null;

			public string Target {get; private set;}

			/// <summary>
			/// Shares the counter with the clicks, so a cancel after a choice, or a click after a
			/// cancel, has no effect.
			/// </summary>
			public void Cancel(object ign)
			{
				if (Interlocked.Increment(ref processing) != 1) return;

				Aborted = true;

				tcs.TrySetResult(false);
			}
			#region INotifyPropertyChanged
			public event PropertyChangedEventHandler PropertyChanged
			{
				add
				{
					CT.PropertyChanges.EventManager.AddListener(this, value);
				}

				remove
				{
					CT.PropertyChanges.EventManager.RemoveListener(this, value);
				}
			}

			private void _Raise(string s)
			{
				CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
			}

			#endregion
		}

		public class foldercheckoutstatus
		{
			public Guid uuid {get; set;}

			public int checkedOutBy {get; set;}
			public string checkedOutBySession {get; set;}
		}

		/// <summary>
		/// Splits "path/&lt;guid&gt;" into path and refer. Text with no '/', an empty path as in
		/// "/&lt;guid&gt;", or a final piece that is not a GUID leaves the fields at their
		/// defaults, which Usable rejects.
		/// </summary>
		public class InitDirective
		{
			public string path;
			public Guid refer;

			public static bool Usable(InitDirective i)
			{
				return i != null && i.refer != Guid.Empty && !string.IsNullOrEmpty(i.path);
			}

			public InitDirective(string i)
			{
				string uuid = i.Split('/').Last();

				if (uuid.Length + 1 >= i.Length) return;

				if (string.IsNullOrWhiteSpace(uuid) || !Guid.TryParse(uuid, out refer)) return;

				path = i.Substring(0, i.Length - uuid.Length - 1);
			}

			public static InitDirective MakeNew(string i)
			{
				return new InitDirective(i);
	        }
		}

		public class aboutFolder
		{
			public Guid folder {get; set;}

			public bool askUnload { get; set; }
			public bool force { get; set; }
			public bool askAlive { get; set; }
			public bool unloading {get; set;}

			public bool AmAlive {get; set;}
			public bool HaveUnsaved {get; set;}

			public string from {get; set;} //sourceId
			public string replyto {get; set;}
		}

			/// <summary>
			/// Trigger removes itself from Loaded, so each subscription fires once. Changed is
			/// skipped when it is the same delegate as Ready, so that delegate runs only once.
			/// </summary>
			public class LoadedNotifier
			{
				public IHandle target;

				public LoadedNotifier(IHandle nf)
				{
					target = nf;
				}

				public void Trigger(object o, RoutedEventArgs e)
				{
					BriveRex.FrameworkWhatever fe = new BriveRex.FrameworkWhatever(o);

					fe.Loaded -= Trigger;

					if (target.Ready != null) target.Ready();
					if (target.Changed != null && target.Changed != target.Ready) target.Changed();
				}
			}

			/// <summary>
			/// Allow always agrees. Proceed runs the supplied action, if any, and reports success.
			/// </summary>
			public class StopPingPong : TerminationPoint
			{
				public StopPingPong(Action a)
				{
					act = a;
				}

				public override string Description
				{
					get {return "Stop network health check";}
				}

				public async override Task<bool> Allow()
				{
					await Task.Delay(1);
					return true;
				}

				public async override Task<bool> Proceed()
				{
					if (act != null) act();
					await Task.Delay(1);
					return true;
				}

				Action act = null;
			}

		/// <summary>
		/// Allow returns true at once when there is no account or no loaded folder. An existing
		/// folder sets newlabel to "!", so Description reports a save. A new folder prompts for a
		/// label, and a null answer returns false to block closing.
		/// </summary>
		public class AgentView_Closing : TerminationPoint
	{
		public AgentView aview;

		public AgentView_Closing(AgentView av)
		{
			aview = av;
			if (aview == null) throw new Exception("Improper init of AgentView_Closing");
		}

		string newlabel = null;

		public async override Task<bool> Allow()
		{
			newlabel = null;

			if (aview.Web2Connector.AccountIdSync == 0) return true;

			BankBoxPortal.Folder fl = aview.currentlyLoaded;

			if (fl == null) return true;

			newlabel = "!";
			if (!fl.New) return true;

			newlabel = null;

			string alttitle = "You have unsaved changes. Save them?";

			string suggest = AgentView.baselineFolderName(fl.UUIDAbs);

			newlabel = await aview.GetLabelForNewFolder(suggest, true, alttitle);

			if (newlabel == null) return false;

			return true;
		}

		public override string Description { get { return (!string.IsNullOrEmpty(newlabel)) ? "Saving folder data" : string.Empty; } }

		/// <summary>
		/// A new folder with a blank label, such as an empty answer in Allow, is unloaded without
		/// committing. Otherwise it is committed under that label. An existing folder returns the
		/// unload task's result, and any exception is shown and blocks closing.
		/// </summary>
		public async override Task<bool> Proceed()
		{
			if (aview.Web2Connector.AccountIdSync == 0) return true;

			Folder fl = aview.currentlyLoaded;

			if (fl == null) return true;
			try
			{
				if (fl.New)
				{
					if (string.IsNullOrWhiteSpace(newlabel))
					{
						await aview.ExecuteFastUnload();
						return true;
					}

					await aview.CommitFolderAsyncExtra(newlabel, false, false);

					return true;
				}
				else
				{
					bool b = await aview.ExecuteUnloadTaskAsync();

					return b;
				}
			}
			catch (Exception ex)
			{
				AgentView.ShowException(ex);
				return false;
			}
		}
	}

	public class PushOutCommunications : TerminationPoint
	{
		public AgentView aview;

		public override string Description
		{
			get {return "Remaining data-save tasks";}
		}

		public async override Task<bool> Allow()
		{
			if (aview == null) return true;

			bankbox w2c = aview.Web2Connector;

			if (w2c == null) return true;

			await Task.Delay(1);

			return true;
		}

		public async override Task<bool> Proceed()
		{
			if (aview == null) return true;

			bankbox w2c = aview.Web2Connector;

			if (w2c == null) return true;

			// Set before checking pending saves, whatever that check returns.
			w2c.ShutdownInProgress = true;

			if (!w2c.HasDataSavesPending) return true;

			TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

			Action act = () => { tcs.TrySetResult(true); };

			w2c.OnDataSavesComplete += act;

			// Checks again after subscribing, because saves that finish between the first check
			// and the subscription would never fire the handler.
			if (!w2c.HasDataSavesPending)
			{
				w2c.OnDataSavesComplete -= act;
				return true;
			}

			return await tcs.Task;
		}
	}

		public partial class GotoOneOfFacilitator
		{
			AgentView view;

			public List<FormPageOrd> spots;
			public int pg;

			public List<object> ord;
			public BriveRex.CTDataProviderBase context;

			public BriveRex.IDocSpotExtender.ActivationFlags flag = 0;

			/// <summary>
			/// Subscribes to a static event, so the handler stays attached until Active is set to
			/// false.
			/// </summary>
			public GotoOneOfFacilitator(AgentView av)
			{
				view = av;
				BriveRex.IDocSpotExtender.OnSpotCreated += OnSpot;
			}

			bool act = true;

			public bool Active
			{
				get
				{
					return act;
				}

				// Only the change to false touches the subscription, and it removes the
				// constructor's handler.
				set
				{
					if (act == value) return;
					act = value;
					if (!act) BriveRex.IDocSpotExtender.OnSpotCreated -= OnSpot;
				}
			}

			int allowdelay = 3;
		}
	}
}

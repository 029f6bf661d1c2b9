/*
 * A script-testing window that runs the editor's script against a data provider obtained from the
 * GetContext delegate, either directly or inside a floating Output view. ExpandPath is exposed as
 * a script built-in. It repeatedly rewrites each '/'-separated path segment through
 * InputDeps.SimpleSymbol, using the symbols and replacements of the repository's dna. StartAnalyze
 * repeats InputDeps passes in a TrackedJob, showing progress in a floating list and offering the
 * final sorted paths for the clipboard. The last test script is stored in Repository.InProcess
 * under "LastTestScript", and closing the window only hides it.
 */
using CT;
using BriveRex;
using DoScript;
using TorraVio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MelneFen
{
	[DoScript.Extension]
	public partial class Tester : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Backing field; the constructor fills it directly, so loading neither writes back to the
		/// repository nor raises a change.
		/// </summary>
		string ts;
		public string TestScript
		{
			get { return ts; }
			set
			{
				ts = value;
				Repository.InProcess.SetValue("LastTestScript", ts);
				_Raise("TestScript");
			}
		}
		/// <summary>
		/// Has no field of its own; it reads and replaces textBox1's text.
		/// </summary>
		public string Script
		{
			get { return textBox1.Text; }
			set
			{
				textBox1.Text = value;
				_Raise("Script");
			}
		}

		public Tester()
		{
			ts = Repository.InProcess.Get<string>("LastTestScript") ?? "GetValueOf(\"\")";
			InitializeComponent();
		}
		/// <summary>
		/// Subscriptions go through PropertyChanges.EventManager keyed on this window, and _Raise
		/// fires through the same manager.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { PropertyChanges.EventManager.AddListener(this, value); }
			remove { PropertyChanges.EventManager.RemoveListener(this, value); }
		}

		private void _Raise(string s)
		{
			PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
		}
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			RunAgain();			
		}
		/// <summary>
		/// When GetContext is unset or returns null, it only shows a message; otherwise the context
		/// becomes the DataContext before the script runs.
		/// </summary>
		public void RunAgain()
		{
			var cont = GetContext?.Invoke();
			if (cont == null)
			{
				Message.Show("No context for script");
				return;
			}
			this.DataContext = cont;
			cont.ExecuteScript("Script tester", Script);
		}
		
		/// <summary>
		/// Output receives the script text as it stands now, so later edits in the editor don't
		/// change this floater's script.
		/// </summary>
		private void Run_Async(object sender, RoutedEventArgs e)
		{
			var cont = GetContext?.Invoke();
			if (cont == null)
			{
				Message.Show("No context for script");
				return;
			}
			this.DataContext = cont;
			Output b = new Output { MinWidth = 100, MinHeight = 50, Script = this.Script, DataContext = cont };

			ScrollViewer v = new ScrollViewer()
			{
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				MaxWidth = 600,
				MaxHeight = 400,
				Content = b
			};

			ErrorManager.ShowFloater(v);
		}

		/// <summary>
		/// Invoked afresh by every entry point, so the context may differ from one run to the next.
		/// </summary>
		public System.Func<CTDataProviderBase> GetContext = null;
		public void ShowMe()
		{
			// Unlike the run handlers, a null context is accepted here and simply clears the
			// binding.
			var cont = GetContext?.Invoke();
			this.DataContext = cont;
			this.ShowReliably();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling the close keeps this instance alive, so ShowMe can show it again.
			e.Cancel = true;
			Hide();
		}

		[BuiltIn]
		public static object ExpandPath(object env, params object[] actuals)
		{
			// Returns null when called with no arguments; only the first argument is used.
			if (actuals.Length < 1)
				return null;
			string path = DoScript.Environment.GetString(actuals[0]);
			return ExpandPathInternal(path);
		}

		private static string ExpandPathInternal(string k)
		{
			if (string.IsNullOrEmpty(k))
				return null;
			// At most 30 rounds; the avoid set is shared by every segment and round and is passed
			// to SimpleSymbol.
			int limit = 30;
			var avoid = new HashSet<string>();
			var pf = Repository.InProcess.Get<Platform>("Platform");
			InputDeps idep = new InputDeps { platform = pf };
			TorraVio.dna d = Repository.InProcess.Get<TorraVio.dna>("dna");
			Dictionary<string, string> symbols = new Dictionary<string, string>();
			Dictionary<string, string[]> replacements = new Dictionary<string, string[]>();
			// Without dna in the repository, empty maps are used.
			if (d != null)
			{
				symbols = d.Symbols;
				replacements = d.Replacements;
			}
			idep.replacements = symbols;
			idep.dreplacements = replacements;

			for (int i = limit; i > 0; i--)
			{
				var syms = k.Split(new char[] { '/' });
				string run = null;
				foreach (string oldsym in syms)
				{
					// A segment "a[2]" splits into symbol "a" and tail "[2]"; the tail is
					// reattached to the expansion, and a segment whose symbol SimpleSymbol maps to
					// null is kept verbatim.
					string currsym = oldsym.Split(new char[] { '[' }).First();
					string tail = oldsym.Substring(currsym.Length);

					List<string> newsyms = new List<string>();

					string newsym = InputDeps.SimpleSymbol(idep, currsym, out newsyms, avoid);
					if (run == null)
						run = string.Empty;
					else
						run += "/";
					if (newsym != null)
						run += newsym + tail;
					else
						run += oldsym;
				}
				// Stops when a round changes nothing or shortens the path. Example: if "x/y"
				// becomes "p/q/y", the loop goes on, and if the next round leaves "p/q/y"
				// unchanged, that is returned.
				if ((run == k) || (run.Length < k.Length))
					return run;
				k = run;
			}
			// After 30 growing rounds, the last path is returned with a note appended.
			return k + "(reach limit of " + limit + " expansions)";
		}

		private void StartAnalyze(object sender, RoutedEventArgs e)
		{
			var cont = GetContext?.Invoke();
			if (cont == null)
			{
				Message.Show("No context for script");
				return;
			}
			this.DataContext = cont;

			// The context type and the script text are captured on the calling thread before the
			// background job starts.
			ITran limitingType = cont.MyType;
			string script = this.Script;
			InputDeps idep = new InputDeps();
			TorraVio.dna d = Repository.InProcess.Get<TorraVio.dna>("dna");
			Dictionary<string, string> symbols = new Dictionary<string, string>();
			Dictionary<string, string[]> replacements = new Dictionary<string, string[]>();
			Func<string, string> inspectapi = null;
			Platform pf = null;
			if (d != null)
			{
				symbols = d.Symbols;
				replacements = d.Replacements;
				// The dna's platform takes precedence; the repository's "Platform" is only a
				// fallback.
				pf = d.MyPlatform;
				inspectapi = d.InspectItem;
			}
			if (pf == null)
				pf = Repository.InProcess.Get<Platform>("Platform");
			idep.Init(script, pf, cont.MyType, symbols, replacements, inspectapi);
			if (!idep.Result.Any())
			{
				Message.Show("No symbol dependencies found");
				return;
			}
			// Set by the floater's close callback; the loop checks it only at the start of each
			// pass, so a pass already running completes.
			bool stop = false;

			ListBox bx = new ListBox
			{
				ItemsSource = new[] { "Computing paths..." },
				Height = 600,
				Width = 800,
				Margin = new Thickness(0, 25, 0, 0)
			};
			bx.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);

			Grid g = new Grid();
			g.Children.Add(bx);
			var span = new StackPanel() { Orientation = Orientation.Horizontal };
			span.VerticalAlignment = VerticalAlignment.Top;
			var sayer = new TextBlock() { Text = "Computing paths..."};
			span.Children.Add(sayer);
			g.Children.Add(span);
			stop = false;
			ErrorManager.ShowFloater(g,
				null,
				null,
				obj => stop = true);

			// Each pass snapshots and sorts the current keys, and the list and status text are
			// updated inside TrackedJob.SchedBackground rather than directly in the job.
			TrackedJob.RunAsync(() =>
			{
				int times = 1;
				for(;;)
				{
					if (stop)
						return;
					var sortem = idep.Result.Keys.ToList();
					sortem.Sort(ByTransition);
					string say = "Pass " + times + " on " + sortem.Count + " expression(s)...";
					TrackedJob.SchedBackground(
						() =>
						{
							bx.ItemsSource = sortem;
							sayer.Text = say;
						});

					try
					{
						// A false result from DoPass ends the loop and leads to pruning and
						// simplification; an exception shows its message and abandons the run
						// without final results.
						if (!idep.DoPass(idep.quitafter))
						{
							break;
						}
					}
					catch (Exception e1)
					{
						Message.Show("ERROR: " + e1.Message);
						return;
					}
					times++;
				}

				idep.RemoveStupid(limitingType);
				idep.Simplify(pf);
				var asortem = idep.Result.Keys.ToList();
				asortem.Sort(ByTransition);

				// Joins the final sorted paths with CRLF, one per line.
				Action dosave = () =>
				{
					string go = string.Join("\r\n", asortem.Select(ss => ss.Path).ToArray());
					System.Windows.Clipboard.SetData(System.Windows.DataFormats.Text, go);
				};

				TrackedJob.SchedBackground(
					() =>
					{
						bx.ItemsSource = asortem;
						sayer.Text = "Inputs: " + asortem.Count + "   ";
						Button btn = new Button { Content = "Save to clipboard" };

						btn.Click += (a1, b1) => dosave();
						span.Children.Add(btn);
					});
			});
		}
		/// <summary>
		/// Paths containing "//" sort after all others and compare as plain strings among
		/// themselves. The rest compare step by step on mainsymb, then orig. A step list that is a
		/// prefix of the other sorts first, so steps [a] come before [a,b].
		/// </summary>
		private static int ByTransition(TorraVio.SteppedString a, TorraVio.SteppedString b)
		{
			if (a.Path.Contains("//"))
			{
				if (b.Path.Contains("//"))
					return a.Path.CompareTo(b.Path);
				else
					return 1;
			}
			else if (b.Path.Contains("//"))
				return -1;
			var listA = a.mysteps;
			var listB = b.mysteps;
			for (int i = 0; ; i++)
			{
				if (i == listA.Length)
				{
					if (i == listB.Length)
					{
						break;
					}
					return -1;
				}
				else if (i == listB.Length)
					return 1;
				var stepA = listA[i];
				var stepB = listB[i];
				string keyA = stepA.mainsymb;
				string keyB = stepB.mainsymb;
				int shorts = keyA.CompareTo(keyB);
				if (shorts != 0)
					return shorts;
				shorts = stepA.orig.CompareTo(stepB.orig);
				if (shorts != 0)
					return shorts;
			}
			return 0;
		}
	}
}

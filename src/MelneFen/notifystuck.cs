using System;
using System.Windows;
using System.Windows.Controls;

namespace MelneFen
{
	/// <summary>
	/// The window Startup shows, on a thread of its own, while the main thread (the dispatcher)
	/// does not respond. IsDead says the main thread made no progress at all since the last report;
	/// it may change while the window shows.
	/// </summary>
	public class notifystuck : Window
	{
		static bool isdead;
		static event Action DeadChanged;

		public static bool IsDead
		{
			get { return isdead; }
			set
			{
				isdead = value;
				DeadChanged?.Invoke();
			}
		}

		readonly TextBlock text = new TextBlock { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };

		public notifystuck()
		{
			Title = "MelneFen is busy";
			Width = 380; SizeToContent = SizeToContent.Height;
			Topmost = true;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			Content = text;
			Describe();
			Action changed = () => Dispatcher.BeginInvoke(new Action(Describe));
			DeadChanged += changed;
			Closed += (s, e) => DeadChanged -= changed;
		}

		void Describe()
		{
			text.Text = IsDead
				? "MelneFen has stopped responding and is making no progress. A report has been written to the log; you may have to close it."
				: "MelneFen is not responding at the moment. Please wait; this window closes when it responds again.";
		}
	}
}

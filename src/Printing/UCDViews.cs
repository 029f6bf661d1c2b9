using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using BriveRex;
using CT;

namespace Printing
{
	/// <summary>
	/// What a UCD submission left in its print record (DralaLio.UCDPrinter.GetPrintEventMore; the
	/// DataContext is the record, whose Other holds the audit details Item1..Item4: printer,
	/// "submitted", the reply id and the service's error flag).
	/// </summary>
	public class UCDMore : StackPanel
	{
		public UCDMore()
		{
			Children.Add(Line("Submission reply: ", "Other[Item3]"));
			Children.Add(Line("Service reported an error: ", "Other[Item4]"));
		}

		internal static TextBlock Line(string label, string path)
		{
			var tb = new TextBlock();
			tb.Inlines.Add(new Run(label));
			var val = new Run();
			val.SetBinding(Run.TextProperty, new Binding(path) { Mode = BindingMode.OneWay, TargetNullValue = "(none)", FallbackValue = "(none)" });
			tb.Inlines.Add(val);
			return tb;
		}
	}

	/// <summary>
	/// The Fannie Mae submission's record: as UCDMore, and where the case file id is kept.
	/// </summary>
	public class UCDMore2 : UCDMore
	{
		public UCDMore2()
		{
			Children.Add(new TextBlock { Text = "The FannieMaeCasefileIdentifier of the reply is recorded in the folder (*CT8130/CT8139)." });
		}
	}

	/// <summary>
	/// Configures the credentials a UCD submission printer uses, for one company, target, provider
	/// (the config suffix) and mode (Testing): the stored values MF1/dna:choice22063.UserName and
	/// .Password with the suffix (provider, then "Test"), read when shown and written by Save.
	/// Only an administrator may change them.
	/// </summary>
	public class UCDConfig2 : StackPanel
	{
		public string Company { get; set; }
		public string Target { get; set; }
		public string Provider { get; set; }
		public bool Testing { get; set; }

		readonly TextBox user = new TextBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
		readonly PasswordBox pass = new PasswordBox { Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
		readonly TextBlock status = new TextBlock();

		public UCDConfig2()
		{
			Margin = new Thickness(20);
			Loaded += (s, e) => Build();
		}

		string Suffix { get { return (Provider ?? string.Empty) + (Testing ? "Test" : string.Empty); } }

		static CTDataProviderBase DB { get { return Repository.InProcess.Get<CTDataProviderBase>("DB"); } }

		void Build()
		{
			if (Children.Count > 0) return;
			Children.Add(new TextBlock { Text = "Company: " + Company + "   Target: " + Target });
			Children.Add(new TextBlock { Text = "Provider: " + (string.IsNullOrEmpty(Provider) ? "Freddie" : Provider) + (Testing ? " (test)" : string.Empty) });
			Children.Add(new TextBlock { Text = "UCD UserName:" });
			Children.Add(user);
			Children.Add(new TextBlock { Text = "UCD Password:" });
			Children.Add(pass);
			var save = new Button { Content = "Save", Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
			save.Click += (s, e) => Save();
			Children.Add(save);
			Children.Add(status);
			var am = Repository.InProcess.GetValue(null, "MenuVisibility");
			SetBinding(IsEnabledProperty, new Binding("CanAdmin") { Source = am, Mode = BindingMode.OneWay });
			var db = DB;
			if (db == null) { status.Text = "No folder is open."; return; }
			var v = db.GetValueOf("MF1/dna:choice22063.UserName" + Suffix);
			user.Text = v is Exception ? string.Empty : Policy.Cast.ToString(v) ?? string.Empty;
		}

		void Save()
		{
			var db = DB;
			if (db == null) { status.Text = "No folder is open."; return; }
			var r = db.SetValueOf("MF1/dna:choice22063.UserName" + Suffix, user.Text);
			if (!(r is Exception) && pass.Password.Length > 0) r = db.SetValueOf("MF1/dna:choice22063.Password" + Suffix, pass.Password);
			status.Text = r is Exception ? "Not saved: " + ((Exception)r).Message : "Saved.";
		}
	}
}

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;

namespace MelneFen
{
	/// <summary>
	/// The WPF font cache repair dialog (a WinForms form, as it runs before the WPF application
	/// exists). A main thread stalled in MilComposition_SyncFlush is the sign of a damaged WPF font
	/// cache: Startup writes a flag file then, and offers this repair on the next start. The repair
	/// stops the WPF font cache service, deletes its cache files and starts it again; it needs an
	/// elevated process.
	/// </summary>
	public class FontCache : Form
	{
		const string ServiceName = "FontCache3.0.0.0";	// Windows Presentation Foundation Font Cache 3.0.0.0

		static string FlagFile
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelneFen", "fontcache.flag"); }
		}

		public static bool DetectFileFlag()
		{
			return File.Exists(FlagFile);
		}

		public static void WriteFileFlag()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FlagFile));
				File.WriteAllText(FlagFile, DateTime.Now.ToString("u"));
			}
			catch { }
		}

		public static bool IsElevated()
		{
			using (var id = WindowsIdentity.GetCurrent())
				return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>Starts this program again, elevated (the user is asked), with the given argument.</summary>
		public static void Elevate(string arg)
		{
			try
			{
				using (Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, arg) { UseShellExecute = true, Verb = "runas" }))
				{
				}
			}
			catch (Win32Exception) { }	// the user declined
		}

		readonly Label status = new Label { Dock = DockStyle.Fill, Padding = new Padding(10) };

		public FontCache()
		{
			Text = "WPF Font Cache Utility";
			Width = 460; Height = 220;
			StartPosition = FormStartPosition.CenterScreen;
			status.Text = "MelneFen stopped responding while drawing text, which a damaged WPF font cache causes.\r\n\r\n"
				+ "Repair stops the WPF font cache service, deletes its cache files and starts the service again.";
			var repair = new Button { Text = "Repair", Dock = DockStyle.Bottom };
			var close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
			repair.Click += (s, e) => { status.Text = Repair(); repair.Enabled = false; };
			Controls.Add(status);
			Controls.Add(repair);
			Controls.Add(close);
			CancelButton = close;
		}

		static string Repair()
		{
			try
			{
				using (var sc = new ServiceController(ServiceName))
				{
					bool running = sc.Status != ServiceControllerStatus.Stopped;
					if (running)
					{
						sc.Stop();
						sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
					}
					var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
					var cachedir = Path.Combine(win, "ServiceProfiles", "LocalService", "AppData", "Local");
					if (Directory.Exists(cachedir))
						foreach (var f in Directory.GetFiles(cachedir, "FontCache3.0.0.0*.dat"))
							File.Delete(f);
					var fnt = Path.Combine(win, "System32", "FNTCACHE.DAT");
					if (File.Exists(fnt)) File.Delete(fnt);
					if (running) sc.Start();
				}
				File.Delete(FlagFile);
				return "The font cache has been repaired. Start MelneFen again.";
			}
			catch (Exception ex)
			{
				return "The repair failed: " + ex.Message;
			}
		}
	}
}

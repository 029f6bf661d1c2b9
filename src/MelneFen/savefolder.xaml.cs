/*
 * Modal prompt for a save name. AskSave returns Save at once when altname is already non-empty;
 * otherwise it shows the window. The Save button stores the trimmed name in Tag, and the close
 * button records Skip. AskSave then returns the decision and writes into altname either the name
 * or, for Skip, null.
 */
using BriveRex;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CT;

namespace MelneFen
{
    public partial class savefolder : Window
    {
        public enum Decision { Abort, Skip, Save, NoNeed, Impossible }

        /// <summary>
        /// Stays Abort unless a button handler runs, so closing the window any other way reports
        /// Abort.
        /// </summary>
        public savefolder.Decision myaction = savefolder.Decision.Abort;

        public savefolder()
        {
			InitializeComponent();
			TrackedJob.SchedBackground(() => savename.SetFocusWithin());
        }
        /// <summary>
        /// Save is enabled only when the text has a non-whitespace character, so "   " keeps it
        /// disabled.
        /// </summary>
        private void enabler(object sender, TextChangedEventArgs e)
        {
			var xx = this.savename.Text;
			if (xx == null) savebutton.IsEnabled = false;
			else if (xx.Trim().Length == 0) savebutton.IsEnabled = false;
			else savebutton.IsEnabled = true;
		}
		private void savenow(object sender, RoutedEventArgs e)
		{
            // Tag carries the trimmed name back to AskSave.
            this.Tag = (savename.Text ?? string.Empty).Trim();
            myaction = savefolder.Decision.Save;
			this.Close();
		}
		private void closenow(object sender, RoutedEventArgs e)
		{
            this.Tag = null;
            myaction = savefolder.Decision.Skip;
            this.Close();
		}
        public static Decision AskSave(Window par, string why, ref string altname)
        {
            if (!string.IsNullOrEmpty(altname)) return Decision.Save;

            string origname = altname;

            savefolder w = new savefolder();
            w.Owner = par;
            if (!string.IsNullOrEmpty(why))
            {
                w.Why.Text = why;
                w.Why.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrEmpty(origname))
            {
                w.savename.Text = origname;
                w.savename.SelectAll();
                w.savename.TextChanged += (xx,yy) =>
                                              {
                                                  if (string.IsNullOrEmpty(w.savename.Text))
                                                  {
                                                      w.savename.Text = origname;
                                                      w.savename.SelectAll();
                                                  }

                                              };
            }
            w.SafeShowDialog();
            if (w.myaction == Decision.Skip)
            {
                altname = null;
                return Decision.Skip;
            }
            // For Save, this is the trimmed name set by savenow.
            altname = w.Tag as string;
            return w.myaction;
        }


    }
}

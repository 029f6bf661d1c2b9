using System;
using System.Linq;
using System.Text;

namespace Exchangers
{
    public partial class LoanProspectorXChange
    {
        /// <summary>
        /// Opens (or reuses) the Internet Explorer window and navigates it; with post data the page is
        /// asked for by a form post. Each page that comes in is read for feedback (ix_DocumentComplete).
        /// </summary>
        private void LaunchBrowser(string url, string postData)
        {
            try
            {
                if (running_session == null)
                {
                    var ie = new SHDocVw.InternetExplorer();
                    ie.DocumentComplete += ix_DocumentComplete;
                    ie.OnQuit += running_session_OnQuit;
                    running_session = ie;
                    // only a WPF program has an Application whose exit closes the window
                    if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"))
                        CloseOnExit();
                }
                running_session.Visible = true;
                object flags = null, frame = null, post = null, headers = null;
                if (postData != null)
                {
                    post = Encoding.ASCII.GetBytes(postData);
                    headers = "Content-Type: application/x-www-form-urlencoded\r\n";
                }
                running_session.Navigate(url, ref flags, ref frame, ref post, ref headers);
            }
            catch (Exception ex)
            {
                showerror(ex);
            }
        }

        void CloseOnExit()
        {
            var app = System.Windows.Application.Current;
            if (app != null)
                app.Dispatcher.BeginInvoke(new Action(() => app.Exit += Current_Exit));
        }
    }
}

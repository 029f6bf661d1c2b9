/*
 * Opens a URL in a new, visible Internet Explorer window through COM and swallows any exception.
 */
namespace BrowserUsage
{
    public static class Utility
    {
        public static void LaunchBrowserDetached(string url)
        {
            try
            {
                SHDocVw.IWebBrowserApp bro = new SHDocVw.InternetExplorer();
                // Internet Explorer windows created through COM start hidden.
                bro.Visible = true;
                bro.Navigate(url);
            }
            catch { return; }
        }
    }
}

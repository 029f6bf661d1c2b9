/*
 * Hosts a 10-by-10 scroll viewer as the root visual of its own HwndSource, and disposes that
 * source once the creating thread's dispatcher finishes shutting down.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using CT;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Printing;
using System.Windows.Media.Animation;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Interop;

namespace DralaLio
{
    public class PrintStagingArea : ScrollViewer
    {
        /// <summary>
        /// Owns the window hosting this control; set back to null after the shutdown handler
        /// disposes it.
        /// </summary>
        HwndSource psource = null;

        public PrintStagingArea()
        {
            Width = 10;
            Height = 10;
            Margin = new Thickness(0);
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            Visibility = System.Windows.Visibility.Visible;

            psource = new HwndSource(new HwndSourceParameters()) { RootVisual = this };

            // Get this controls dispatcher
            Dispatcher dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            // FromThread returns null when the current thread has no dispatcher, so cleanup is
            // only registered when one exists.
            if(dispatcher!=null)
                dispatcher.ShutdownFinished += new EventHandler(disp_ShutdownFinished);
        }

        private void disp_ShutdownFinished(object sender, EventArgs e)
        {
            Dispatcher dispatcher = sender as Dispatcher;
            // Removing a new delegate instance still works, because delegate removal matches on
            // target and method rather than reference.
            if (dispatcher != null) dispatcher.ShutdownFinished -= new EventHandler(disp_ShutdownFinished);

            if (psource != null)
            {
                psource.Dispose();
                psource = null;
            }
        }

        public void EnsureQuality()
        {
            // Both offsets go to zero so the content is shown from its top-left origin.
            ScrollToHorizontalOffset(0);
            ScrollToVerticalOffset(0);
        }
    }
}

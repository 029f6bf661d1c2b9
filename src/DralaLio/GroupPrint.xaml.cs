/*
 * Code-behind for a printing panel whose handlers mostly pass work to the PackageDetails bound as
 * the DataContext of mainborder: committing folders and then printing, halting, and clearing its
 * log. A static diagnostic asks the print manager about a stuck job and turns the result into a
 * message box, writing errors and unrecognized results to the log. Other handlers refresh the
 * printer list, configure the current printer, keep the log box scrolled to its end, and toggle
 * group or attachment state.
 */
namespace DralaLio
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using CT;
    using CTData;
    using BriveRex;
    using static CTPrintManager;
    using System.Printing;
    using System.Windows.Markup;
    using System.Xml.Serialization;
    using Root=CT.Net;

    /// <summary>
    /// Interaction logic for GroupPrint.xaml
    /// </summary>
    public partial class GroupPrint : UserControl
    {
        public PackageDetails MyPackage
        {
            // Yields null when mainborder does not exist yet or its DataContext is not a
            // PackageDetails.
            get { return mainborder == null ? null : mainborder.DataContext as PackageDetails; }
        }


        public GroupPrint()
        {
            InitializeComponent();
        }

        private async void Print_Click(object sender, RoutedEventArgs args)
        {
            // Printing begins only after the folder commit check returns true; otherwise the click
            // ends here.
            var ok = await MyPackage.CheckFolderCommit();
            if (!ok) return;
            await MyPackage.BeginPrint();
        }

        private void Clear_Log(object sender, RoutedEventArgs e)
        {
            MyPackage.ClearLog();
        }

        void RefreshList(object sender, RoutedEventArgs e)
        {
            PrinterEnum.MyPrinters.RefreshPrinters();
        }

        private void runpjobdiag(object sender, RoutedEventArgs e)
        {
            runprintjobdiagnostic(sender, e);
        }
        /// <summary>
        /// Static so it can be called from outside this control. The result's type picks the
        /// message: null gives a fixed notice; a FormPage, or a StuckInfo whose details is a
        /// FormPage, reports form and page numbers; an Exception is reported and its message shown;
        /// anything else is logged and shown through ToString.
        /// </summary>
        static public void runprintjobdiagnostic(object sender, RoutedEventArgs e)
        {
            object result = PrintManager.DebugStuckJob();

            if (result == null)
            {
                Message.Show("There is no diagnostic information available on print activity.");
            }
            else
            {
                var p = result as FormPage;
                if (p != null)
                {
                    Message.Show(String.Format("Current page (Form {0}, Page {1}) is ready for image capture.", p.FormNumber, p.PageNumber));
                }
                else
                {
                    var x = result as Exception;
                    if (x != null)
                    {
                        ErrorManagement.ReportException(x);
                        Message.Show(x.Message);
                    }
                    else
                    {
                        var s = result as StuckInfo;
                        if (s != null)
                        {
                            p = s.details as FormPage;
                            if (p != null)
                            {
                                Message.Show(String.Format("Current page (Form {0}, Page {1}) is ready for image capture.", p.FormNumber, p.PageNumber));
                                // Returning here keeps the page message from falling through to
                                // the generic log-and-show path below.
                                return;
                            }
                        }
                        var msg = result.ToString();
                        ErrorManagement.WriteToLog("\r\n ---- Print Diagnostic -------\r\n" + msg + "\r\n");
                        Message.Show(msg);
                    }
                }
            }
        }

        private void cancelprintbutton_Click(object sender, RoutedEventArgs e)
        {
            MyPackage.Halt();
        }

        private void scrolllogview(object sender, EventArgs e)
        {
            // Runs on each firing of the event so the newest log text stays visible.
            textBox1.ScrollToEnd();
        }

        private void versioncombo_DropDownOpened(object sender, EventArgs e)
        {
            FrameworkElement cb = sender as FrameworkElement;
            if (cb == null) return;
            ChoosableAttachment ca = cb.DataContext as ChoosableAttachment;
            if (ca == null) return;
            // Opening the version drop-down stops the bound attachment's version fetch; senders
            // without a ChoosableAttachment context are ignored.
            ca.StopGetVersionToPrint();
        }

        private void toggleme(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b == null) return;
            ChoosingGrouper<ChoosableAttachment> cg = b.DataContext as ChoosingGrouper<ChoosableAttachment>;
            if (cg == null) return;
            // True becomes false; any other value becomes true.
            cg.PrintSelected = cg.PrintSelected != true;
        }

        private void ConfigCurrentPrinter(object sender, RoutedEventArgs e)
        {
            // The null-conditional calls make this do nothing when there is no package or no
            // current printer.
            MyPackage?.CurrentPrinter?.Config();
        }
    }
}

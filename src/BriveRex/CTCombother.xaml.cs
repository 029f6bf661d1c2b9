/*
 * Hosts two editors, mycombo and myalpha, and shows one at a time according to whether the oth tab
 * in mytabs is selected. The tabs appear only while keyboard focus is inside the control, and F5
 * flips the tab selection. DataPath is pushed to both editors, while ItemStream reaches only
 * mycombo.
 */
using CTData;
using BriveRex;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;

namespace BriveRex
{
    /// <summary>
    /// Interaction logic for CTCombother.xaml
    /// </summary>
    public partial class ctcombother : System.Windows.Controls.UserControl
    {
        #region Constructors
        public ctcombother()
        {
            // Builds the elements from the markup. mytabs, mycombo, myalpha and oth are used by
            // the members below and exist only after this call.
            InitializeComponent();
        }
        #endregion



        #region Styling
        public bool IsPopUp
        {
            get
            {
                // Always false, regardless of state.
                return false;
            }
        }
        #endregion

        #region Focus Events
        // Shows the tabs while keyboard focus is within the control
        private void timefortabs(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Hidden rather than Collapsed keeps the tabs' layout space, so the control does not
            // resize as focus enters or leaves.
            if (this.IsKeyboardFocusWithin)
                mytabs.Visibility = System.Windows.Visibility.Visible;
            else
                mytabs.Visibility = System.Windows.Visibility.Hidden;
        }

        // Hides combo/box when it should
        private void switchem(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (oth.IsSelected)
            {
                // The unused editor is collapsed and the other shown, so only one takes space.
                // Focus follows the newly shown editor.
                mycombo.Visibility = System.Windows.Visibility.Collapsed;
                myalpha.Visibility = System.Windows.Visibility.Visible;
                myalpha.Focus();
            }
            else
            {
                myalpha.Visibility = System.Windows.Visibility.Collapsed;
                mycombo.Visibility = System.Windows.Visibility.Visible;
                mycombo.SetFocusWithin();
            }
        }
        #endregion

        #region Public Properties

        public string DataPath
        {
            get
            {
                return mycombo.DataPath;
            }
            set
            {
                // Both editors get the same value, but the getter reads only mycombo's.
                mycombo.DataPath = myalpha.DataPath = value;
            }
        }

        public string ItemStream
        {
            get
            {
                return mycombo.ItemStream;
            }
            set
            {
                // Only mycombo receives the stream. myalpha never gets it.
                mycombo.ItemStream = value;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return false;
            }
            // The assigned value is discarded, and the getter always returns false.
            set
            {
            }
        }

        #endregion

        #region Other Events
        private void lookforf5(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Leaves the key unhandled, so it keeps routing to other handlers even after F5 is
            // processed.
            e.Handled = false;

            if (e.Key == System.Windows.Input.Key.F5)
            {
                // Toggles the tab: with oth selected it selects index 0, otherwise index 1.
                if (oth.IsSelected)
                    mytabs.SelectedIndex = 0;
                else
                    mytabs.SelectedIndex = 1;
            }
        }
        #endregion


    }




}

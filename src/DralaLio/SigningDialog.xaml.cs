/*
 * Modal dialog that records the current login on a SignRec, either as e-signer or as certifier. It
 * binds to itself for the description, login, company title and roles. It shows the e-sign option
 * only to the login that the record allows. Picking an option reveals and labels the confirm
 * button, and confirming sets DialogResult from the signing call.
 */
namespace DralaLio
{
    using System.Windows;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using CT;
    using BriveRex;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for SigningDialog.xaml
    /// </summary>
    public partial class SigningDialog : Window
    {
        SignRec n = null;
        string currentlogin = null;
        string companytitle = null;
        /// <summary>
        /// Shared visibility values used to toggle the e-sign option and the confirm button.
        /// </summary>
        internal static Visibility hide = Visibility.Collapsed;
        internal static Visibility show = Visibility.Visible;
        List<RoleCh> role = null;

        public SigningDialog()
        {
            this.InitializeComponent();
        }

        public string Description
        {
            get { return n == null ? null : n.description; }
        }

        /// <summary>
        /// Comma-joined display names of the roles flagged as employee; for example, two such roles
        /// give "A, B". It is null when no role list was given.
        /// </summary>
        public string Role
        {
            get
            {
                if (role == null) return null;
                return string.Join(", ", role.Where(ri => ri.employee).Select(ri => ri.ShowName).ToArray());
            }
        }

        public string CurrentLogin
        {
            get
            {
                return currentlogin;
            }
        }

        public string CompanyTitle
        {
            get
            {
                return companytitle;
            }
        }


        /// <summary>
        /// False means certify; set by whichever option was picked last.
        /// </summary>
        bool intendesign = false;

        public SigningDialog(SignRec ni,string curlogin, List<RoleCh> irole,string icompanytitle)
        {
            n = ni;
            currentlogin = curlogin;
            companytitle = icompanytitle;
            role = irole;
            // DataContext is set before InitializeComponent so the markup bindings find this
            // dialog when they are created.
            this.DataContext = this;
            InitializeComponent();
            if (n != null) Title = Title + " - " + n.description;
            // E-sign stays visible only when there is a login and a record, and the login equals
            // AllowESignBy; every other case hides it.
            if (string.IsNullOrEmpty(currentlogin))
            {
                esign.Visibility = hide;
            }
            else if (n == null || currentlogin != n.AllowESignBy)
            {
                esign.Visibility = hide;
            }
        }

        /// <summary>
        /// Without a record or a login, the dialog closes with false.
        /// </summary>
        void affixed(object sender, RoutedEventArgs e)
        {
            if ((n != null) && !string.IsNullOrEmpty(currentlogin))
            {
                // The choice made last, e-sign or certify, decides which role the login is
                // recorded in; the dialog reports true only when that signature was made.
                DialogResult = intendesign ? n.SetESigner(currentlogin) : n.SetCertifier(currentlogin);
            }
            else DialogResult = false;
            Close();
        }

        void esignpicked(object sender, RoutedEventArgs e)
        {
            intendesign = true;
            bigbutton.Visibility = show;
            bigbutton.IsEnabled = true;
            bigbutton.Content = "Affix Signature";
            esign.Opacity = 1.0;
        }

        /// <summary>
        /// Dimming the e-sign option rather than hiding it keeps it available to switch back to.
        /// </summary>
        void certpicked(object sender, RoutedEventArgs e)
        {
            intendesign = false;
            bigbutton.Visibility = show;
            bigbutton.IsEnabled = true;
            bigbutton.Content = "Certify";
            esign.Opacity = 0.4;
        }

    }
}

/*
 * TextBoxNF is a TextBox tagged with INotEligibleForFocus. ComboEditFocus closes a loaded combo
 * box's open drop-down and moves focus back to the combo box, and otherwise does nothing.
 */
using System.Windows.Controls;
using BriveRex;

namespace MelneFen
{
    public class TextBoxNF : TextBox, INotEligibleForFocus
    {
        public TextBoxNF()
        {
        }
    }

    public class ComboEditFocus
    {
        private ComboBox target;

        public ComboEditFocus(ComboBox targ)
        {
            target = targ;
        }

        public void Act()
        {
            if (target == null) return;
            if (!target.IsLoaded) return;
            if (!target.IsDropDownOpen) return;

            target.IsDropDownOpen = false;
            target.Focus();
        }
    }
}

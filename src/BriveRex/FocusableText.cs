/*
 * A read-only TextBox styled to look like plain, centred, wrapped text with no border or
 * background, while staying focusable and a tab stop so the text can be reached by keyboard and
 * selected.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using CT;

namespace BriveRex
{
    public class FocusableText : TextBox
    {
        public FocusableText()
        {
            Margin = new Thickness(20);
            IsReadOnly = true;
            IsTabStop = true;
            Focusable = true;
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            HorizontalAlignment = HorizontalAlignment.Center;
            TextWrapping = System.Windows.TextWrapping.Wrap;
        }
        bool _autocloses = false;
        public bool AutoCloses
        {
            get { return _autocloses; }
            set
            {
                if (AutoCloses == value)
                    return;
                _autocloses = value;
            }
        }
    }
}

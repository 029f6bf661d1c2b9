/*
 * A one-pixel, borderless TextBox that, whenever it receives focus, calls the shared static
 * CloseInputCard delegate with its own Back flag.
 */
namespace BriveRex
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public class InputCloser : TextBox, INotEligibleForFocus
    {
        public bool Back { get; set; }

        private static void NoAction(bool b) { }

        /// <summary>
        /// Replaceable hook shared by every instance; until something assigns it, it points at
        /// NoAction, so focusing an InputCloser has no effect.
        /// </summary>
        public static Action<bool> CloseInputCard = NoAction;

        public static void CloseInputCardFwd() { CloseInputCard(false); }

        public InputCloser()
        {
            this.Width = 1;
            this.Height = 1;
            this.BorderThickness = new Thickness(0, 0, 0, 0);
            this.Padding = new Thickness(0, 0, 0, 0);
            this.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            CloseInputCard(Back);
        }
    }

}

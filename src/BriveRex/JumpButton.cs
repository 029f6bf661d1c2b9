/*
 * A button tied to the static JumpInputTree routed command, which it also fires when Tab is
 * pressed without Shift.
 */
namespace BriveRex
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using CT;

    public class JumpButton : Button
    {
        public JumpButton()
        {
            Width = double.NaN;
            HorizontalAlignment = HorizontalAlignment.Center;
            Command = JumpInputTree;
            PreviewKeyDown += JumpButton_PreviewKeyDown;
         }

        private void JumpButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Tab is swallowed and the command runs later through
            // TrackedJob.SchedBackground, with CommandParameter and this button as target;
            // Shift+Tab keeps normal focus movement.
            if (e.Key == Key.Tab && (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                TrackedJob.SchedBackground(DoJump);
            }
        }

        private void DoJump()
        {
            JumpInputTree.Execute(CommandParameter, this);
        }

        public static RoutedCommand JumpInputTree = new RoutedCommand("JumpInputTree", typeof(JumpButton));
    }

}

/*
 * Shows message boxes from any thread. All overloads funnel into the two fullest Show methods,
 * which hand the call to the main thread through TrackedJob when they can, or otherwise show the
 * box directly. On the main thread the box is owned by the MainWindow from the in-process
 * repository when one is registered. Null text and captions become empty strings.
 */
using System.Windows;
using CT;

namespace BriveRex
{
    public class Message
    {
        /// <summary>
        /// The one- and two-argument forms use an OK button, no image and OK as the default result.
        /// </summary>
        public static void Show(string simple)
        {
            Show(simple, string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }
        public static void Show(string simple, string caption)
        {
            Show(simple, caption, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK);
        }
        /// <summary>
        /// A question to confirm: onok runs only when the user answers OK (an OK/Cancel box).
        /// </summary>
        public static void Show(string simple, string caption, System.Action onok)
        {
            // A null onok just shows the question and does nothing with the answer.
            if (Show(simple, caption, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK && onok != null)
                onok();
        }
        public static MessageBoxResult Show(string simple, string caption, MessageBoxButton button)
        {
            return Show(simple, caption, button, MessageBoxImage.None);
        }
        public static MessageBoxResult Show(string simple, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            // Off the main thread, the call is re-run there when TrackedJob can dispatch;
            // otherwise the box is shown on the calling thread with no owner.
            if (!TrackedJob.IsInMainThread())
            {
                if (TrackedJob.CanDispatch)
                    return TrackedJob.GetInMainThread(() => Show(simple, caption, button, image));
                return MessageBox.Show(simple ?? string.Empty, caption ?? string.Empty, button, image);
            }
            using (new MTFast())
            {
                // The owner is looked up under the key "MainWindow"; if none is found the box is
                // shown without an owner.
                Window mw = Repository.InProcess.Get<Window>("MainWindow");
                if (mw == null)
                    return MessageBox.Show(simple ?? string.Empty, caption ?? string.Empty, button, image);
                else return MessageBox.Show(mw, simple ?? string.Empty, caption ?? string.Empty, button, image);
            }     
        }
        /// <summary>
        /// Follows the same thread and owner rules as the four-argument form, also passing dfres as
        /// the default result.
        /// </summary>
        public static MessageBoxResult Show(string simple, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult dfres)
        {
            if (!TrackedJob.IsInMainThread())
            {
                if (TrackedJob.CanDispatch)
                    return TrackedJob.GetInMainThread(() => Show(simple, caption, button, image, dfres));
                return MessageBox.Show(simple ?? string.Empty, caption ?? string.Empty, button, image, dfres);
            }
            using (new MTFast())
            {
                Window mw = Repository.InProcess.Get<Window>("MainWindow");
                if (mw == null)
                    return MessageBox.Show(simple ?? string.Empty, caption ?? string.Empty, button, image, dfres);
                else return MessageBox.Show(mw, simple ?? string.Empty, caption ?? string.Empty, button, image, dfres);
            }         
        }
    }
   
}

/*
 * Exposes one read-only string that an implementer supplies as tooltip text.
 */
using System.Windows;
using System.Windows.Controls;
namespace BriveRex {
    public interface IToolTipTopical {
        string UseInToolTip { get; }
    }
}

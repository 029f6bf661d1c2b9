/*
 * Clears an ObservableCollection only when it has items, so an empty one raises no reset
 * notification.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;

using CT;
using System.Collections.ObjectModel;

namespace BriveRex
{
    public static class ObservableFixes
    {
        public static void ClearSmart<T>(ObservableCollection<T> tt)
        {
            if (tt.Any())
                tt.Clear();
        }
    }
}

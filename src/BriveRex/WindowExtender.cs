/*
 * Extension methods that open a WPF window or print dialog modally inside an MTFast scope and
 * return ShowDialog's nullable bool result unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CT;

namespace BriveRex
{
    public static class WindowExtender
    {
        public static Nullable<bool> SafeShowDialog(this Window w)
        {
            using (new MTFast())
                return w.ShowDialog();
        }
        public static Nullable<bool> SafeShowDialog(this PrintDialog pdia)
        {
            using (new MTFast())
                return pdia.ShowDialog();
        }
    }
}

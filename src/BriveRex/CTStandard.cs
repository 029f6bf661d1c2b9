/*
 * Holds shared sizing values for the UI: a line height, a font size, fractions of the line height,
 * and grid lengths derived from the line height. SetBig switches between two size presets and then
 * recomputes the grid lengths. Nothing else refreshes them, so assigning LineHeight directly
 * leaves them at their old values.
 */
using CT;
using System;
using System.Windows;

namespace BriveRex
{
    public static class Standard
    {
        public const double SmallerFont = 12.2;
        public const double BiggerFont = 18;
        public static void SetBig(bool b)
        {
            if (b)
            {
                LineHeight = 30;
                FontSize = BiggerFont;
            }
            else
            {
                LineHeight = 22;
                FontSize = SmallerFont;
            }
            // This call must come after LineHeight is set. For example, big mode gives Value 30,
            // Spacer 9 and LineHeightPlus 36.
            StandardGridLengths.Refresh();
        }
        public static double LineHeight = 22;
        public static double FontSize = 11;
        public static double Percent90 { get { return LineHeight * 0.9; } }
        public static double Percent60 { get { return LineHeight * 0.6; } }
        public static double Half { get { return LineHeight * 0.5; } }
        public static string MagnifyingGlass = "⌕";
        public static string HamburgerMenu = "☰";
    }

    public static class StandardGridLengths
    {
        public static void Refresh()
        {
            Value = new GridLength(Standard.LineHeight);
            Spacer = new GridLength(Standard.LineHeight * 0.3);
            LineHeightPlus = new GridLength(Standard.LineHeight + 6);
        }
        public static GridLength Value = new GridLength(Standard.LineHeight);
        public static GridLength Spacer = new GridLength(Standard.LineHeight * 0.3);
        public static GridLength LineHeightPlus = new GridLength(Standard.LineHeight + 6);
    }
}

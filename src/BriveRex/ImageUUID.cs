/*
 * A small bottom-left output whose script reads the control's pre-assigned identifier and returns
 * it prefixed with 'uuid: '. It returns nothing when the identifier equals either of the two
 * values the script tests.
 */
using System.Windows;
namespace BriveRex
{
    public class ImageUUID : Output
    {
        const string stdscript = @"
             c = thisControl.NoX.PreAssignedUUID()
             if Equal(c,'00000000000000000000000000000000') Return()
             if Equal(c,'') Return()
             Return('uuid: '+c)
";
        public ImageUUID()
        {
            Name = "ImageUUID";
            FontSize = 9.34;
            FontWeight = FontWeights.Normal; 
            Width = 200;
            Height = 15;
            this.HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Bottom;
            Script = stdscript;
        }
    }
}

// requires reference to System.Windows.Forms.dll
using System.Windows.Forms;
using BriveRex;
using CT;

namespace DoScript
{
    [CreateManaged]
    public static class SFD
    {
        /// <summary>
        /// Returns a new Windows Forms SaveFileDialog as an object; the caller configures and shows
        /// it.
        /// </summary>
        [CreateManaged("SaveFileDialog")]
        public static object Create() 
        {
            return new SaveFileDialog();
        }
    }
}

// requires reference to System.Windows.Forms.dll
using System.Windows.Forms;
using BriveRex;
using CT;

namespace DoScript
{
    [CreateManaged]
    public static class OFD
    {
        /// <summary>
        /// Returns a new Windows Forms OpenFileDialog as an object; the caller configures and shows
        /// it.
        /// </summary>
        [CreateManaged("OpenFileDialog")]
        public static object Create()
        {
            return new OpenFileDialog();
        }
    }
}

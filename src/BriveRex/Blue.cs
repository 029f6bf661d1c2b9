/*
 * An Output variant flagged as blue and drawn with its own display brush. Its script is not set
 * directly but derived from MyType through the blue script table. That happens in the constructor
 * and again whenever MyType actually changes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Media;
using CT;
using Microsoft.Win32;

namespace BriveRex
{
    public class Blue : Output
    {
        #region do alternate
        public override bool IsBlue { get { return true; } }
        #endregion
        public Blue()
        {
            ReactMyType();
        }

        #region react mytype
        private void ReactMyType()
        {
            // Rebuilds the script from the type's name, so a new MyType always replaces any
            // earlier script.
            Script = DoScript.BlueScripts.AdjustScript(MyType.ToString());
        }

        /// <summary>
        /// The developer view uses DisplayBrush instead of the base brush.
        /// </summary>
        protected override Brush BaseDeveloperBrush
        {
            get { return DisplayBrush; }
        }


        #endregion
        #region type of output

        /// <summary>
        /// Different effects, specified by the data?
        /// </summary>
        [CTDev.DevProperty(Enumerable = typeof(BlueCast))]
        public new BlueCast MyType
        {
            get { return base.MyType; }
            set
            {
                // Setting the same value again does not rebuild the script.
                if (base.MyType == value) return;
                base.MyType = value;
                ReactMyType();
            }
        }
        #endregion
        #region some properties grabbed from Output

        /// <summary>
        /// These members hide the base ones and pass values straight through.
        /// </summary>
        public new bool WhiteOut
        {
            get { return base.WhiteOut; }
            set
            {
                base.WhiteOut = value;
            }
        }

        public new bool wo
        {
            get { return base.wo; }
            set
            {
                base.wo = value;
            }
        }

        /// <summary>
        /// Approximate definition
        /// </summary>
        public override bool DoInputInPlace { get { return (Global == 0) || base.DoInputInPlace; } }

        #endregion
        /// <summary>
        /// An alternate drawing mode.
        /// </summary>
        public static Brush DisplayBrush = MTBrush( 64, 32, 96, 255 );
    }
}

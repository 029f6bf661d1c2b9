/*
 * Wraps the inner PBox1 element and exposes DataPath and InputScript, which store nothing on this
 * control but pass straight through to the matching Input get and set calls on PBox1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CTDev;
using BriveRex;
using CTData;

namespace BriveRex
{
	using System.CodeDom.Compiler;
	using System.Runtime.CompilerServices;
	using System.Windows.Markup;
	/// <summary>
	/// Interaction logic for ObscureBox.xaml
	/// </summary>
	public partial class ObscureBox : UserControl
	{
		public ObscureBox()
		{
			// This must run first, because it creates PBox1, which both property accessors below
			// use.
			this.InitializeComponent();
		}

		[DevProperty]
		public string DataPath // of the value..
		{
			get { return Input.GetDataPath(PBox1);  }
			set {Input.SetDataPath(PBox1, value);  } 
		}
		[DevProperty(MultiLine = true)]
		public string InputScript
		{
			get { return Input.GetInputScript(PBox1); }
			set { Input.SetInputScript(PBox1, value); }
		}
	}
}

using System.Windows;
using System.Windows.Controls;

namespace BriveRex
{
    /// <summary>
    /// companion class. This is a centered jump command.
    /// Turns out, Jump with null label jumps to self, so that
    /// just needs to be bound to null to get the effect of INPUT.
    /// </summary>
    public partial class centeredjump : UserControl
    {
        /// <summary>
        /// Defaults to null, with no coercion or change callback.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(centeredjump), new PropertyMetadata());
        public string Label
        {
            get { return GetValue(LabelProperty)as string; }
            set { SetValue(LabelProperty, value); }
        }

        /// <summary>
        /// Defaults to null and accepts any object.
        /// </summary>
        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(centeredjump), new PropertyMetadata());
        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        /// <summary>
        /// The markup declares no content, only the name "me".
        /// </summary>
        public centeredjump()
        {
            InitializeComponent();
        }
    }
}

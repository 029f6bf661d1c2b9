/*
 * Invisible WPF control that copies its In value to Out and, when TwoWay is set, copies Out back
 * to In, so one binding can feed another.
 */
using System.Windows;
using System.Windows.Controls;
using CT;
using System.ComponentModel;

namespace MelneFen
{
	public class Bridge : Control, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged { add { PropertyChanges.EventManager.AddListener(this, value); } remove { PropertyChanges.EventManager.RemoveListener(this, value); } }
		protected void Raise(string s) { PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s)); }

		private bool way2 = false;
		/// <summary>
		/// Turning TwoWay on immediately pushes the current Out into In.
		/// </summary>
		public bool TwoWay { get { return way2; } set { if (way2 == value) return; way2 = value; OutChanged(); } }

		public static readonly DependencyProperty InProperty = DependencyProperty.Register("In", typeof(object), typeof(Bridge), new PropertyMetadata(_InChanged));
		public object In { get { return GetValue(InProperty); } set { SetValue(InProperty, value); Raise("In"); } }
		public static readonly DependencyProperty OutProperty = DependencyProperty.Register("Out", typeof(object), typeof(Bridge), new PropertyMetadata(_OutChanged));
		public object Out { get { return GetValue(OutProperty); } set { SetValue(OutProperty, value); Raise("Out"); } }
		private static void _InChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			Bridge st = obj as Bridge;
			if (st != null) st.InChanged();
		}
		private static void _OutChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			Bridge st = obj as Bridge;
			if (st != null) st.OutChanged();
		}
		private void InChanged()
		{
			// The Out wrapper also raises PropertyChanged for Out. The copy back cannot loop,
			// because WPF fires a change callback only when the value actually differs.
			Out = In;
		}
		private void OutChanged()
		{
			if (!TwoWay) return;
			In = Out;
		}
		public Bridge()
		{
			// Collapsed and unfocusable, so it takes no layout space and is skipped when tabbing.
			this.Visibility = Visibility.Collapsed;
			this.Focusable = IsTabStop = false;
		}
	}
}

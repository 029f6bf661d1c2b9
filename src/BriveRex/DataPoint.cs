using System;
using System.Windows;
using CT;

namespace BriveRex
{
	/// <summary>
	/// A binding source whose Value is the data at Path in the owner's data context (the folder
	/// data), recomputed when that data or the owner's DataContext changes.
	/// </summary>
	public class DataPoint : PropertyNotifier
	{
		PullProperty<object> pull_value = new PullProperty<object>();
		PullField<CTDataProviderBase> context = new PullField<CTDataProviderBase>();
		public string Path { get; private set; }

		public DataPoint(string path, FrameworkElement owner)
		{
			Path = path;
			pull_value.generate = m =>
			{
				var ctx = context.Get(m);
				if (ctx == null || string.IsNullOrEmpty(Path)) return null;
				var v = ctx.GetValueOf(MarkDirty.GetHandle(m), Path);
				return v is Exception ? null : v;
			};
			pull_value.MainThreadNotify = () => _Raise("Value");
			if (owner == null) return;
			context.Set(owner.DataContext as CTDataProviderBase);
			owner.DataContextChanged += (s, e) => context.Set(e.NewValue as CTDataProviderBase);
		}

		public object Value { get { return pull_value.Get(); } }
	}

	/// <summary>
	/// A DataPoint placed in XAML: Value follows DataPath in this element's data context.
	/// </summary>
	public class CTDataPoint : FrameworkElement
	{
		DataPoint dp;
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(CTDataPoint));
		public object Value { get { return GetValue(ValueProperty); } }

		public string DataPath
		{
			get { return dp?.Path; }
			set
			{
				dp = new DataPoint(value, this);
				SetBinding(ValueProperty, new System.Windows.Data.Binding("Value") { Source = dp, Mode = System.Windows.Data.BindingMode.OneWay });
			}
		}
	}
}

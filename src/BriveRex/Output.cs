using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml.Linq;

using CT;

namespace BriveRex
{
	/// <summary>
	/// The form's output field: an Out that is also a spot of the document (IDocSpot), so it takes
	/// part in input bindings, issues, tab order and activation. It also holds the attached
	/// properties that every output-like control reads (Global, ProposedTIndex, ShowOff, BaseSize).
	/// </summary>
	public class Output : Out, IDocSpot, ICaptureText
	{
		/// <summary>
		/// What an output shows: its value (Normal, Live), or for the developer its global id,
		/// compliance name, ordinal or tab index. Steering marks tab-index editing by clicks.
		/// </summary>
		public enum ShowMode { Normal, Live, Global, Compliance, Ordinal, TabOrder, SettingTabs, Steering }

		/// <summary>
		/// The kind of value a field holds; String (0) is the default and is not written out.
		/// </summary>
		public enum BlueCast { String, Numeric, Date, Phone, YesNo }

		/// <summary>
		/// The text shown in place of a script result when the field has no data to run against.
		/// </summary>
		public const string questionable_context = "(no context)";

		/// <summary>
		/// A frozen brush, so it can be made on any thread and used on the UI thread.
		/// </summary>
		public static Brush MTBrush(byte a, byte r, byte g, byte b)
		{
			var sb = new SolidColorBrush(Color.FromArgb(a, r, g, b));
			sb.Freeze();
			return sb;
		}

		/// <summary>
		/// The bytes are alpha, red, green, blue.
		/// </summary>
		public static Brush MTBrush(byte[] argb)
		{
			return MTBrush(argb[0], argb[1], argb[2], argb[3]);
		}

		/// <summary>
		/// The global id whose script a control shows; 0 means none.
		/// </summary>
		public static readonly DependencyProperty GlobalProperty = DependencyProperty.RegisterAttached("Global", typeof(int), typeof(Output),
			new FrameworkPropertyMetadata(0, GlobalChanged));

		static void GlobalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DependencyShadow.Shadow(d, e);
			var o = d as Output;
			if (o != null && (int)e.NewValue > 0) o.OnGotGlobal?.Invoke();
		}

		/// <summary>
		/// A tab index proposed while tab order is edited; -1 means none, so the saved one counts.
		/// </summary>
		public static readonly DependencyProperty ProposedTIndexProperty = DependencyProperty.RegisterAttached("ProposedTIndex", typeof(int), typeof(Output),
			new FrameworkPropertyMetadata(-1, DependencyShadow.Shadow));

		public static readonly DependencyProperty ShowOffProperty = DependencyProperty.RegisterAttached("ShowOff", typeof(ShowMode), typeof(Output),
			new FrameworkPropertyMetadata(ShowMode.Normal, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow));
		public static ShowMode GetShowOff(UIElement u) { if (u == null) return ShowMode.Normal; return (ShowMode)u.GetValue(ShowOffProperty); }
		public static void SetShowOff(UIElement u, ShowMode m) { if (u == null) return; u.SetValue(ShowOffProperty, m); }

		public static readonly DependencyProperty BaseSizeProperty = DependencyProperty.RegisterAttached("BaseSize", typeof(double), typeof(Output),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow));

		public Output()
		{
			implement.BaseDeveloperBrush = BaseDeveloperBrush;
			this.PrepareMenu();
			PreviewMouseUp += MiniForm.On_MouseDown;
		}

		public virtual bool IsBlue { get { return false; } }

		/// <summary>
		/// The shading shown to a forms developer.
		/// </summary>
		protected virtual Brush BaseDeveloperBrush { get { return Brushes.Transparent; } }

		BlueCast mytype = BlueCast.String;
		[CTDev.DevProperty(Enumerable = typeof(BlueCast))]
		public BlueCast MyType { get { return mytype; } set { if (mytype == value) return; mytype = value; _Raise("MyType"); } }

		string itemstream;
		/// <summary>
		/// The choices offered for the field (see ComboBuiltIns).
		/// </summary>
		[CTDev.DevProperty(MultiLine = true, EditorType = typeof(_ItemStreamEditor))]
		public string ItemStream { get { return itemstream; } set { if (itemstream == value) return; itemstream = value; _Raise("ItemStream"); } }

		bool whiteout;
		/// <summary>
		/// Paints the field white under its text, hiding what the page has printed there.
		/// </summary>
		[CTDev.DevProperty(IsBoolean = true)]
		public bool WhiteOut
		{
			get { return whiteout; }
			set
			{
				if (whiteout == value) return;
				whiteout = value;
				SetBinding(BackgroundProperty, new Binding("NormalBrush") { Source = implement, Mode = BindingMode.OneWay, Converter = whiteout ? new WhiteUnder() : null });
				_Raise("WhiteOut");
			}
		}
		public bool wo { get { return WhiteOut; } set { WhiteOut = value; } }

		/// <summary>
		/// Turns a missing or see-through shading into white; other shading stays.
		/// </summary>
		class WhiteUnder : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				var b = value as SolidColorBrush;
				if (value == null || (b != null && b.Color.A == 0)) return Brushes.White;
				return value;
			}
			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Whether the value is typed into the field itself rather than into an input card.
		/// </summary>
		[CTDev.DevProperty(IsBoolean = true)]
		public virtual bool DoInputInPlace { get; set; }

		public string Prompt { get; set; }

		public string DataName { get { return Compliance.GetDataName(this); } }

		public FrameworkElement ContextMenuAnchor { get { return this; } }

		public MenuItem IssueMenu { get; set; }

		public TextBox LiveTextBox { get { return null; } }

		public int TIndex { get { return IDocSpotExtender.EffectiveTIndex(null, this); } }

		/// <summary>
		/// The tab order shown in the TabOrder and SettingTabs modes.
		/// </summary>
		public new int AcquireTabIndex(IMarkDirty m)
		{
			return IDocSpotExtender.EffectiveTIndex(m, this);
		}

		/// <summary>
		/// Raised when the field is given a global id.
		/// </summary>
		public event Action OnGotGlobal;

		public string TotalIssues { get { return IDocSpotExtender.GetIssueCount(null, string.Empty, this); } }

		#region IBindToInput
		public int FormNumber { get { return general_dependencies.GetValue<int>(null, FormId.FormNumberProperty); } }
		public int PageNumber { get { return general_dependencies.GetValue<int>(null, FormId.PageNumberProperty); } }
		public string Ordinal { get { return implement.Ordinal; } }
		public FormPageOrd MainFPO { get { return implement.MainFPO; } }
		public CTDataProviderBase Context { get { return implement.Context; } }
		public HashSet<string> Physms { get { return implement.pull_physms.Get(null); } }

		public XElement BoundToGlobal
		{
			get { return this._GetBoundTree(null, Global); }
			set { using (new MTWaits()) this._SetBoundTree(Global, value); }
		}

		public XElement BoundToFPO
		{
			get { return this._GetBoundTree(null, MainFPO); }
			set { using (new MTWaits()) this._SetBoundTree(MainFPO, value); }
		}

		public XElement BoundToDNA { get { return this._GetBoundDNA(null, MainFPO); } }

		/// <summary>
		/// DNA binding wins over the form-page binding, which wins over the global binding.
		/// </summary>
		public XElement BoundOutline { get { return BoundToDNA ?? BoundToFPO ?? BoundToGlobal; } }

		public void EndAffected(object token)
		{
			this._EndAffected(token);
		}
		#endregion

		/// <summary>
		/// Answers what the output base knows, plus the spot's own kind.
		/// </summary>
		public object Pull(IMarkDirty m, string nam)
		{
			switch (nam)
			{
				case "ControlType": return MyType;
				case "IsBlue": return IsBlue;
				case "BoundOutline": return BoundOutline;
			}
			return implement.Pull(m, nam);
		}
	}
}

/*
 * A WPF text box whose Text is two-way bound, with UpdateSourceTrigger.PropertyChanged, to the
 * Value of a RawDataBinding (rdb) created in the constructor, passing through the converter from
 * MyValueConverter. Keyboard and focus handlers set when an edit is committed. Return in a
 * single-line box, Tab and losing focus commit and clear IsolateValue, Escape refreshes from the
 * source, and most other keys set IsolateValue. Subclasses hook in through SpecialInit,
 * OnAnyKeyDown, PreviewKey, KeyFilter and SeeSymbol. DecimalBox and DigitStringConvert restrict
 * input to a signed decimal and reformat it, using Backoff to redisplay the stored value.
 * CTCommandBinding runs a script on a CTDataProviderBase found in the command source's DataContext
 * or in the command parameter.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CT;
using System.ComponentModel;
using System.Collections.Generic;
using CTDev;
using System.Windows.Markup;

namespace BriveRex
{
	using Math = System.Math;
	[ContentProperty]
	public class BindableTextBox : TextBox, IDataBound, INotifyPropertyChanged,
		IPullPropertySource, IDependencyShadow, IRaisePropertyChanged, IToolTipTopical
	{
		public object Pull(IMarkDirty m, string key)
		{
			return this.PullImpl(m, key);
		}

		public void RaisePropertyChanged(string propertyname) { _Raise(propertyname); }

		/// <summary>
		/// Created in the constructor, where it registers DataContext, Displacement and DataPath
		/// and receives DataContextChanged through DepChange2.
		/// </summary>
		public DependencyShadow general_dependencies { get; private set; }

		[DevProperty(ReadOnly = true)]
		public string Displacement
		{
			get { return Input.GetDisplacement(this); }
		}

		[DevProperty]
		public string DataPath
		{
			get { return Input.GetDataPath(this); }
			set { Input.SetDataPath(this, value); }
		}

		/// <summary>
		/// Listeners are kept by CT.PropertyChanges.EventManager rather than in a field, so raising
		/// must also go through that manager, as _Raise does.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { CT.PropertyChanges.EventManager.AddListener(this, value); }
			remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
		}

		internal void _Raise(string s)
		{
			CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
		}

		/// <summary>
		/// The turtle styling depends on three attached properties, so a change to any of them
		/// reapplies ReactTurtle; Box_Loaded applies it once as well.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (
				e.Property == Input.TurtleProperty || e.Property == Input.TurtleMaxProperty
				|| e.Property == Input.CurrentDocSpotProperty
				)
			{
				ReactTurtle();
			}
		}

		[DevProperty(MultiLine = true)]
		public string InputScript
		{
			get { return Input.GetInputScript(this); }
			set { Input.SetInputScript(this, value); }
		}

		internal RawDataBinding rdb;
		public virtual void SeeSymbol(ISymbol saw)
		{
			// A null symbol makes the box read-only.
			if (saw == null) { IsReadOnly = true; return; }
			// CharLimit is applied only when MaxLength has no local value, so a length set in
			// markup or code takes precedence.
			if (ReadLocalValue(TextBox.MaxLengthProperty) == DependencyProperty.UnsetValue) MaxLength = saw.CharLimit;
		}

		public List<string> Physms
		{
			get { return rdb.physm; }
		}

		/// <summary>
		/// Read by the base constructor while it builds the binding, so an override runs before the
		/// derived constructor body and must not depend on state that body sets.
		/// </summary>
		public virtual IValueConverter MyValueConverter { get { return null; } }

		private List<Exception> fail = new List<Exception>();

		public BindableTextBox()
		{
			var dp = general_dependencies = new DependencyShadow(this);
			dp.Register(DataContextProperty);
			dp.Register(Input.DisplacementProperty);
			dp.Register(Input.DataPathProperty);
			DataContextChanged += dp.DepChange2;
			Loaded += ContextMenuSetup.Init;

			// rdb must exist before SetBinding uses it as Source. ConverterParameter = this is how
			// converters reach the box, for example to read DecimalBox settings.
			rdb = new RawDataBinding(this);
			SetBinding(TextBox.TextProperty,
				new Binding("Value") { Source = rdb, Mode = BindingMode.TwoWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged, Converter = MyValueConverter, ConverterParameter = this });
			this.MinHeight = this.MinWidth = 10;

			this.BorderThickness = new Thickness(0);
			this.KeyDown += Box_KeyDown;
			this.PreviewKeyDown += Box_PreviewKeyDown;
			this.Loaded += Box_Loaded;
			// Runs after the key and load handlers are attached; DecimalBox uses it to right-align
			// its text.
			SpecialInit();

			CTDevSupport.PrepareDevelopment(this);
			Tip.InitTip(this);
		}

		protected virtual void SpecialInit() { }

		private void Box_Loaded(object sender, RoutedEventArgs e)
		{
			ReactTurtle();
		}

		protected override void OnToolTipOpening(ToolTipEventArgs e)
		{
			base.OnToolTipOpening(e);
			Tip.Generic_ToolTipOpening(this, e);
		}

		protected virtual void OnAnyKeyDown() { }

		/// <summary>
		/// Return in a single-line box is swallowed, commits, ends isolation and moves focus to the
		/// next element; with AcceptsReturn the TextBox inserts a line break instead. Other keys
		/// first go to the PreviewKey hook.
		/// </summary>
		private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			OnAnyKeyDown();
			if (e.Key == Key.Return)
			{
				if (AcceptsReturn) return;
				e.Handled = true;
				rdb.Commit();
				rdb.IsolateValue = false;
				MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
			}
			else
			{
				PreviewKey(e);
				// Tab and Escape are left out because Box_KeyDown commits or refreshes on them and
				// clears the flag itself.
				if (e.Key != Key.Tab && e.Key != Key.Escape) rdb.IsolateValue = true;
			}
		}


		protected virtual void PreviewKey(KeyEventArgs e)
		{
		}

		internal void Escape()
		{
			rdb.RefreshValue();
		}

		/// <summary>
		/// Escape discards the edit by reloading from rdb, and Tab commits. Any other key goes to
		/// KeyFilter, where subclasses set e.Handled to reject it.
		/// </summary>
		private void Box_KeyDown(object sender, KeyEventArgs e)
		{
			OnAnyKeyDown();
			if (e.Key == Key.Escape)
			{
				Escape();
				rdb.IsolateValue = false;
			}
			else if (e.Key == Key.Tab)
			{
				rdb.Commit();
				rdb.IsolateValue = false;
			}
			else KeyFilter(e);
		}

		protected virtual void KeyFilter(KeyEventArgs e) { }

		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			// Losing focus commits in the same way as Tab, so clicking away keeps the edit.
			rdb.Commit();
			rdb.IsolateValue = false;
		}

		/// <summary>
		/// Justify and Left both map to Left through the default branch.
		/// </summary>
		public static HorizontalAlignment xlate(TextAlignment t)
		{
			switch(t)
			{
				case TextAlignment.Center:
					return HorizontalAlignment.Center;
				case TextAlignment.Right:
					return HorizontalAlignment.Right;
				default: return HorizontalAlignment.Left;
			}
		}

		/// <summary>
		/// Walks up the parent chain, giving each FrameworkElement parent the child's
		/// HorizontalAlignment. It stops at the first parent that is null, not a FrameworkElement,
		/// a VisionGrid or a ScrollViewer.
		/// </summary>
		public static void AlignmentOutward(FrameworkElement t)
		{
			if (t == null) return;
			var p = t.Parent as FrameworkElement;
			if (p != null && !(p is VisionGrid) && !(p is ScrollViewer))
			{
				p.HorizontalAlignment = t.HorizontalAlignment;
				AlignmentOutward(p);
			}
		}

		/// <summary>
		/// Does nothing unless the Turtle attached property is true. TurtleMax caps the size when
		/// present, and the CurrentDocSpot's LiveTextBox supplies the text alignment, which is then
		/// pushed up through the parents.
		/// </summary>
		private void ReactTurtle()
		{
			if (!Input.GetTurtle(this)) return;
			Background = Output.MTBrush(255, 196, 196, 196);
			var f = Input.GetTurtleMax(this);
			if(f != null)
			{
				MaxWidth = f.Value.Width;
				MaxHeight = f.Value.Height;
			}
			var x = Input.GetCurrentDocSpot(this);
			if(x != null && x.LiveTextBox != null)
			{
				TextAlignment = x.LiveTextBox.TextAlignment;
				HorizontalAlignment = xlate(x.LiveTextBox.TextAlignment);
				// trying both directions, not very elegant
				AlignmentOutward(this);
			}
		}

		public List<Exception> Failures { get { return fail; } }

		/// <summary>
		/// A null argument clears the current list instead of storing null, so Failures never
		/// returns null.
		/// </summary>
		public void SetFailures(List<Exception> ex) { if (ex == null) ClearFailures(); else fail = ex; }

		public void ClearFailures() { fail.Clear(); }

		/// <summary>
		/// Queues rdb.RaiseV through TrackedJob.SchedBackground instead of calling it inline.
		/// DigitStringConvert.ConvertBack and DecimalBox format changes use it to redisplay the
		/// stored value.
		/// </summary>
		internal void Backoff() { // try to encapsulate the count
			TrackedJob.SchedBackground(rdb.RaiseV);
		}

		public bool CanPlay { get { return false; } }

		public bool CanRecord { get { return false; } }

		public DataH DataH
		{
			get { return null; }
			set {}
		}

		/// <summary>
		/// Maps top-row and numeric-keypad digit keys to their character and every other key to
		/// (char)0, which callers test for.
		/// </summary>
		public static char IsDigit(Key k)
		{
			switch (k)
			{
				case Key.D0: case Key.NumPad0: return '0';
				case Key.D1: case Key.NumPad1: return '1';
				case Key.D2: case Key.NumPad2: return '2';
				case Key.D3: case Key.NumPad3: return '3';
				case Key.D4: case Key.NumPad4: return '4';
				case Key.D5: case Key.NumPad5: return '5';
				case Key.D6: case Key.NumPad6: return '6';
				case Key.D7: case Key.NumPad7: return '7';
				case Key.D8: case Key.NumPad8: return '8';
				case Key.D9: case Key.NumPad9: return '9';
				default: return (char)0;
			}
		}

		public string UseInToolTip { get { return "Input:" + DataPath; } }

		// --------------------------------------------------------------------------
		object IDataBound.DataContext { get { return this.DataContext; } }
		/// <summary>
		/// The explicit IDataBound members forward to the control's own properties, and MaxLength
		/// can only be set through the interface.
		/// </summary>
		bool IDataBound.IsReadOnly { get { return this.IsReadOnly; } set { this.IsReadOnly = value; } }
		int IDataBound.MaxLength { set { MaxLength = value; } }
		System.Windows.Threading.Dispatcher IDataBound.Dispatcher { get { return this.Dispatcher; } }
	}

	/// <summary>
	/// A right-aligned numeric box. A change to any of its four format properties calls
	/// FormatChanged, so the current value is reconverted with the new settings. The defaults are
	/// no decimal places, 16 characters, negatives allowed and commas shown.
	/// </summary>
	public class DecimalBox : BindableTextBox
	{
		public static readonly DependencyProperty DecimalPlacesProperty = DependencyProperty.Register("DecimalPlaces", typeof(int),
			typeof(DecimalBox), new PropertyMetadata(0, new PropertyChangedCallback(OnDecimalPlacesChanged)));

		public static readonly DependencyProperty MaxCharsProperty = DependencyProperty.Register("MaxChars", typeof(int),
			typeof(DecimalBox), new PropertyMetadata(16, new PropertyChangedCallback(OnDecimalPlacesChanged)));

		public static readonly DependencyProperty AllowNegProperty = DependencyProperty.Register("AllowNeg", typeof(bool),
			typeof(DecimalBox), new PropertyMetadata(true, new PropertyChangedCallback(OnDecimalPlacesChanged)));

		public static readonly DependencyProperty OmitCommasProperty = DependencyProperty.Register("OmitCommas", typeof(bool),
			typeof(DecimalBox), new PropertyMetadata(false, new PropertyChangedCallback(OnDecimalPlacesChanged)));

		public DecimalBox()
		{
			CTDevSupport.PrepareDevelopment(this); // here is where you hook up anything CTDev needs to work with this class.
		}

		public override IValueConverter MyValueConverter
		{
			get { return new DigitStringConvert(); }
		}

		protected override void SpecialInit()
		{
			TextAlignment = TextAlignment.Right;
		}

		/// <summary>
		/// The caret's distance from the end of the text, captured before each key and restored
		/// after each text change. The caret therefore keeps its place relative to the right edge
		/// when commas appear or vanish. For example, with the caret at the end of "1,234" the
		/// distance is 0, and after typing 5 the caret stays at the end of "12,345".
		/// </summary>
		int posfromright = -1;

		protected override void OnAnyKeyDown()
		{
			GetCaretFromRight();
		}

		void GetCaretFromRight()
		{
			posfromright = this.Text.Length - SelectionStart - SelectionLength;
		}

		void SetCaretFromRight()
		{
			SelectionLength = 0;
			SelectionStart = Math.Max(Text.Length - posfromright, 0);
		}

		/// <summary>
		/// A decimal point is blocked when DecimalPlaces is 0 or less and otherwise passes. A minus
		/// never reaches the text but toggles the sign on rdb.Value, so "12" becomes "-12" and then
		/// "12" again. Every other non-digit is rejected.
		/// </summary>
		protected override void KeyFilter(KeyEventArgs e)
		{
			if (e.Key == Key.Decimal || e.Key == Key.OemPeriod)
			{
				if (DecimalPlaces <= 0)
				{
					e.Handled = true;
					return;
				}
			}
			else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
			{
				if (AllowNeg)
				{
					if (rdb.Value == null) rdb.Value = "-";
					else if (rdb.Value.Contains('-')) rdb.Value = rdb.Value.Replace("-", "");
					else rdb.Value = "-" + rdb.Value;
				}
				e.Handled = true;
				return;
			}
			else if (BriveRex.BindableTextBox.IsDigit(e.Key) == (char)0)
			{
				e.Handled = true;
				return;
			}
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			SetCaretFromRight();
		}

		[DevProperty]
		public int DecimalPlaces
		{
			get { return (int)GetValue(DecimalPlacesProperty); }
			set { SetValue(DecimalPlacesProperty, value); }
		}

		[DevProperty]
		public int MaxChars
		{
			get { return (int)GetValue(MaxCharsProperty); }
			set { SetValue(MaxCharsProperty, value); }
		}

		[DevProperty]
		public bool AllowNeg
		{
			get { return (bool)GetValue(AllowNegProperty); }
			set { SetValue(AllowNegProperty, value); }
		}

		[DevProperty]
		public bool OmitCommas
		{
			get { return (bool)GetValue(OmitCommasProperty); }
			set { SetValue(OmitCommasProperty, value); }
		}

		/// <summary>
		/// For numeric symbols DecimalPlaces comes from FractionLimit unless it was set locally;
		/// the base call has already made the box read-only for a null symbol.
		/// </summary>
		public override void SeeSymbol(ISymbol saw)
		{
			base.SeeSymbol(saw);
			if (saw == null) return;

			if (saw.isnumeric)
			{
				if (ReadLocalValue(DecimalPlacesProperty) == DependencyProperty.UnsetValue) DecimalPlaces = saw.FractionLimit;
			}
		}

		private static void OnDecimalPlacesChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (sender is DecimalBox) (sender as DecimalBox).FormatChanged();
		}

		private void FormatChanged()
		{
			Backoff();
		}
	}

	/// <summary>
	/// Convert turns the stored value into display text and ConvertBack turns typed text into the
	/// stored value; both pass the value through unchanged when the parameter is not a DecimalBox.
	/// </summary>
	[ValueConversion(typeof(String), typeof(String))]
	public class DigitStringConvert : IValueConverter
	{
		/// <summary>
		/// Recursively peels off the last three digits, so "1234567" becomes "1" + ",234" + ",567".
		/// </summary>
		private string InsertCommas(string k)
		{
			int l = k.Length;
			if (l <= 3) return k;
			return InsertCommas(k.Substring(0, l - 3)) + "," + k.Substring(l - 3);
		}

		public object Convert(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			if (value == null) return null;
			DecimalBox u = parameter as DecimalBox;
			if (u == null) return value;
			string s = value.ToString();
			if (s.Length == 0) return null;

			bool haddot = s.Contains('.');
			var arr = s.Split(new char[] { '.' }, 2);
			string tail = String.Empty;
			string head = arr[0];
			// The fraction is kept only if it is non-empty, but haddot still records the point, so
			// a trailing "12." survives while the user is typing.
			if (arr.Length > 1 && arr[1].Length > 0) tail = arr[1];
			bool neg = head.Contains('-') || tail.Contains('-');

			// again better but still not perfect

			head = new string(head.ToCharArray().Where<char>(c => Char.IsDigit(c)).ToArray());
			// Sign, commas and stray characters are stripped from both parts. For example
			// "-1234567.5" with one decimal place becomes "-1,234,567.5", and the sign is kept
			// only when AllowNeg is set.
			tail = new string(tail.ToCharArray().Where<char>(c => Char.IsDigit(c)).ToArray());

			string b = String.Empty;
			if (u.AllowNeg && neg) b += "-";
			if (head.Length > 3 && !u.OmitCommas)
			{
				b += InsertCommas(head);
			}
			else b += head;
			// With no decimal places allowed, the point and fraction are dropped from the display.
			if (u.DecimalPlaces <= 0) return b;

			if (haddot) b += ".";
			b += tail;

			return b;
		}

		/// <summary>
		/// Cleans typed text to digits, at most one point and an optional sign, and checks it
		/// against DecimalPlaces and MaxChars. For example "1,234.56" with two places is stored as
		/// "1234.56", while with one place it is rejected.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter,
			System.Globalization.CultureInfo culture)
		{
			if (value == null) return null;
			DecimalBox u = parameter as DecimalBox;
			if (u == null) return value;
			var s = value.ToString();
			if (s.Length == 0) return null;

			var neg = s.Contains('-');
			// More than one minus sign, or negatives being disallowed, drops the sign altogether.
			if (!u.AllowNeg || s.Count(j => j == '-') > 1) neg = false;

			string us = new string(s.ToCharArray().Where<char>(c => Char.IsDigit(c) || c == '.').ToArray());

			bool failed = us.Count<char>((c) => c == '.') > 1;
			if (!failed)
			{ // pluralize integer digits, don't allow erasing
				int k = us.IndexOf('.');
				if (k >= 0) // <= is improper
				{
					if (u.DecimalPlaces <= 0) failed = true;
					else if (us.Length - k - 1 > u.DecimalPlaces) failed = true;
				}
			}
			if (!failed)
			{
				if (neg) us = "-" + us;
				// MaxChars counts the sign and the point but not commas, which were stripped.
				if (us.Length > u.MaxChars) failed = true;
			}
			// On rejection the previously stored value is returned, and a Backoff is queued so the
			// box redisplays it.
			if (failed) { TrackedJob.SchedBackground(u.Backoff); return u.rdb.Value; }

			// this shouldn't be here, but I don't know why it breaks stuff
			if (String.Equals(u.rdb.Value, us))
			{
				TrackedJob.SchedBackground(u.Backoff);
			}

			return us;
		}
	}

	public class CTCommandBinding : CommandBinding
	{
		public string Script { get { return str; } set { str = value; } }
		private string str;

		/// <summary>
		/// The provider is taken from the DataContext of e.Source, or of sender when the source is
		/// not a FrameworkElement. The script then receives a ComplexCaller and the command
		/// parameter, inside an MTWaits scope.
		/// </summary>
		private void OnExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			FrameworkElement src = e.Source as FrameworkElement;
			if (src == null) src = sender as FrameworkElement;
			if (src != null)
			{
				CTDataProviderBase current = src.DataContext as CTDataProviderBase;
				if (current != null)
				{
					using (new MTWaits()) // nest waits
					{
						current.ExecuteScript(new ComplexCaller { control = src, Identity = "CTCommandBinding script" }, Script, new object[] { e.Parameter });
					}
					return;
				}
			}
			// Reached only when no provider was found in the DataContext; the command parameter
			// itself may be the provider, and the script then gets sender and the event args. If
			// neither is found, nothing runs.
			var fallthrough = e.Parameter as CTDataProviderBase;
			if (fallthrough != null)
			{
				using (new MTWaits()) // nest waits
				{
					fallthrough.ExecuteScript("CTCommandBinding script", str, new[] { sender, e });
				}
			}
		}

		public CTCommandBinding()
		{
			Executed += OnExecuted;
		}
	}
}

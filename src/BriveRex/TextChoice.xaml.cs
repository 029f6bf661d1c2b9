/*
 * Hosts a WPF text box with a drop-down list, keeping all choice state in the TextChoiceCore held
 * in mycore. The Value and ItemStream dependency properties push changes down into the core
 * through DownCopy. The core's OnDataValueChange pushes DataValue back up into Value. Key, typing,
 * paste and checkbox handlers turn user input into core calls such as BestMatch, SelectPrefix,
 * UpChoice and DownChoice, then place the caret in mytext. HasItems is a pulled value derived from
 * the core's item list and announced through _Raise.
 */
using CT;
using CTData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace BriveRex
{
	public partial class TextChoice: UserControl, INotifyPropertyChanged
	{
		public void _Raise( string s )
		{ CT.PropertyChanges.EventManager.Fire( this, new PropertyChangedEventArgs( s ) ); }
		public event PropertyChangedEventHandler PropertyChanged
		{ add { CT.PropertyChanges.EventManager.AddListener( this, value ); } remove { CT.PropertyChanges.EventManager.RemoveListener( this, value ); } }
		
		public TextChoiceCore MyCore
		{ get { return mycore; } }

		private TextChoiceCore mycore = new TextChoiceCore();

		/// <summary>
		/// Shares DownCopy with ItemStreamProperty; the callback tells the two apart by e.Property.
		/// </summary>
		public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(TextChoice),new PropertyMetadata(null,new PropertyChangedCallback(DownCopy)));
		/// <summary>
		/// Called from the core's OnDataValueChange. Writing Value re-enters DownCopy, but the core
		/// ignores an unchanged DataValue, so the round trip stops there.
		/// </summary>
		private void UpCopy( string newdataval )
		{ this.Value = newdataval; }
		private static void DownCopy( DependencyObject o , DependencyPropertyChangedEventArgs e )
		{ TextChoice tc = o as TextChoice;
			if( tc == null )
				return;
			if( e.Property == ItemStreamProperty )
				tc.MyCore.ItemStream = e.NewValue as string;
			else if( e.Property == ValueProperty )
				tc.MyCore.DataValue = e.NewValue as string;
		}


		private PullProperty<bool> pull_hasitems = new PullProperty<bool>( );

		public event RoutedEventHandler OnUserClose = null;

		/// <summary>
		/// Subscribing before InitializeComponent lets a Value set in XAML flow back through
		/// UpCopy. The last call gives ShowText its starting text, such as ExpressBlank when no
		/// data value is set.
		/// </summary>
		public TextChoice()
		{
			mycore.OnDataValueChange += UpCopy;

			InitializeComponent();

			Pulls();

			mycore.OnExternalItemStreamChange();
		}

		public bool IsReadOnly
		{
			get { return mycore.IsReadOnly; }
			set { mycore.IsReadOnly = value; }
		}


		private void Pulls()
		{ pull_hasitems.generate = compute_hasitems;
			pull_hasitems.MainThreadNotify = CheckHasItems;
		}
		private void CheckHasItems()
		{ _Raise( "HasItems" ); }
		/// <summary>
		/// Reads the core's pulled list with the same IMarkDirty and reports whether it holds at
		/// least one item; null counts as empty.
		/// </summary>
		private bool compute_hasitems( IMarkDirty m )
		{ List<CTComboItem> list = mycore.pull_list.Get(m);
			if( list == null || !list.Any() )
				return false;
			return true;
		}

		public bool HasItems
		{ get { return pull_hasitems.Get(null); } }
		
		public static readonly DependencyProperty ItemStreamProperty = DependencyProperty.Register("ItemStream",  typeof(string), typeof(TextChoice), new PropertyMetadata(null, new PropertyChangedCallback(DownCopy)));
		[CTDev.DevProperty]
		public string ItemStream
		{
			get { return GetValue( ItemStreamProperty ) as string; }
			set { if( string.Equals(value,ItemStream) ) return; SetValue( ItemStreamProperty , value); }
		}

		public int MaxLength
		{ set { } }

		public bool IsExpanded
		{
			get { return mycore?.Expanded ?? false; }
			set { if( mycore != null ) mycore.Expanded = value; }
		}

		private void RaiseUserClose()
		{ OnUserClose?.Invoke( this , new RoutedEventArgs() ); }

		/// <summary>
		/// Toggles the list and returns focus to the text box; OnUserClose fires only when the
		/// click closes an open list.
		/// </summary>
		private void openclose_Click( object sender , RoutedEventArgs e )
		{ bool e2 = mycore.Expanded;
			mycore.Expanded = !e2;
			mytext.Focus();
			if( e2 )
				RaiseUserClose();
		}

		public static readonly DependencyProperty ExpressBlankProperty = DependencyProperty.Register("ExpressBlank" , typeof(string) , typeof(TextChoice) , new PropertyMetadata( new PropertyChangedCallback(expressBlankChanged) ));
		private static void expressBlankChanged( DependencyObject o , DependencyPropertyChangedEventArgs e )
		{ TextChoice tc = o as TextChoice;
			if( tc == null )
				return;
			tc.MyCore.ExpressBlank = Convert.ToString(e.NewValue);
			tc._Raise( "ExpressBlank" );
		}
		[CTDev.DevProperty]
		public string ExpressBlank
		{
			get { return GetValue(ExpressBlankProperty) as string; }
			set { this.SetValue( ExpressBlankProperty , value); }
		}

		// Accessible from the xaml
		public string Value
		{
			get { return GetValue(ValueProperty) as string; }
			set { this.SetValue(ValueProperty , value); }
		}

		// Keydowns and the like //

		private void mytest_KeyDown( object sender , KeyEventArgs e )
		{ if( e.Key == Key.F4 )
			{ bool b = this.mycore.Expanded;
				// F4 toggles like the button but leaves focus alone; closing raises OnUserClose.
				mycore.Expanded = !b;
				if( b ) RaiseUserClose();
				return;
			}
			if( e.Key == Key.Delete )
			{ if( mycore.IsReadOnly ) return;
				// Clearing ShowText makes the core clear DataValue and show ExpressBlank.
				mycore.ShowText = null;
			}
			else if( e.Key == Key.Down )
				mycore.DownChoice();
			else if( e.Key == Key.Up )
				mycore.UpChoice();
			else if( e.Key == Key.Back )
			{ if( mycore.IsReadOnly ) return;
				// Backspace shrinks the matched prefix instead of deleting text. With the caret at
				// 0, n is -1 and the text is cleared; at 1 the caret just moves to the start. With
				// "Apple" and the caret at 3, the prefix "Ap" is matched again and the caret
				// returns to 2.
				e.Handled = true;
				int n = mytext.SelectionStart - 1;
				if( n < 0 )
					mycore.ShowText = null;
				else if( n == 0 ) // Yeah, select the start of the mytext. Yup weird.
					mytext.SelectionStart = 0;
				else
				{ string s = mytext.Text ?? string.Empty;
					string s2 = s.Substring( 0 , n );
					mycore.SelectPrefix( s2 );
					mytext.SelectionStart = n;
				}
			}
		}


		/// <summary>
		/// Handles only space, digits (number-pad keys mapped to '0'-'9') and letters, whose
		/// virtual-key codes equal their ASCII codes; other keys pass through unhandled. A letter
		/// is lowercased when Shift and Caps Lock agree. If nothing matches, the caret resets to 0.
		/// </summary>
		private void mtest_chardown( object sender , KeyEventArgs e )
		{ int n = KeyInterop.VirtualKeyFromKey(e.Key);
			if( e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 )
				n = '0' + (e.Key - Key.NumPad0);
			else if( n != 32 && (n < 48 || n > 57) && (n < 65 || n > 90) )
				return;
			e.Handled = true;
			char c = Convert.ToChar(n);
			if( ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) == Keyboard.IsKeyToggled(Key.CapsLock) )
				c = char.ToLowerInvariant(c);
			if( !InsertChar(c , true) )
				mytext.SelectionStart = 0;
		}

		/// <summary>
		/// Matches the text before the caret plus the new character; BestMatch also sets the core's
		/// DataValue. With items "Apple" and "Apricot", typing 'A' at caret 0 gives prefix "A", and
		/// pushright moves the caret to 2 because both share "Ap".
		/// </summary>
		private bool InsertChar( char aschar , bool pushright )
		{ string s = mytext.Text ?? string.Empty;
			int n = 0;
			if( !string.IsNullOrEmpty(s) && mytext.SelectionStart > 0 )
				n = mytext.SelectionStart;
			string s2 = s.Substring(0, n) + aschar.ToString();
			n = mycore.BestMatch(s2 , pushright);
			if( n < 0 )
				return false;

			mytext.SelectionStart = n;
			return true;
		}

		private void test_paste( object sender , CanExecuteRoutedEventArgs e )
		{ e.CanExecute = !mytext.IsReadOnly && System.Windows.Clipboard.ContainsText();
		  e.Handled = true;
		}

		/// <summary>
		/// Each pasted character goes through InsertChar without pushright, and pasting stops at
		/// the first character that matches no item.
		/// </summary>
		private void do_paste( object sender , ExecutedRoutedEventArgs e )
		{ e.Handled = true;
		  if( mytext==null || mytext.IsReadOnly || !System.Windows.Clipboard.ContainsText() )
		  	return;

			string s = Clipboard.GetText();
		  if( string.IsNullOrEmpty( s ) )
		  	return;
		  foreach( char c in s )
		  	if( !InsertChar(c,false) )
		  		return;
		}

		private void on_undo( object sender , ExecutedRoutedEventArgs e )
		{ e.Handled = true;
			mytext.Undo();
		}
		private void on_redo( object sender , ExecutedRoutedEventArgs e )
		{ e.Handled = true;
			mytext.Redo();
		}

		private void selection_clicked( object sender , RoutedEventArgs e ) // Ensures that the one you press on is the one that gets selected,
		{ e.Handled = true;
		  CheckBox c = sender as CheckBox;
			if( c == null )
				return;
			c.BringIntoView();
			mytext.Focus();
			// Checking an item makes its data value current; unchecking clears the value.
			if( c.IsChecked.GetValueOrDefault() )
			{ CommonExtensions.IShova showdata = c.DataContext as CommonExtensions.IShova;
				if( showdata == null )
					return;
				mycore.DataValue = showdata.DataValue;
			}
			else
				mycore.DataValue = null;
		}

		/// <summary>
		/// Runs when a checkbox binding transfers a value; only an IsChecked change that ends
		/// checked scrolls the box into view.
		/// </summary>
		private void wasselected( object sender , DataTransferEventArgs e )
		{ CheckBox c = sender as CheckBox;
			if( c == null )
				return;
			if( e.Property != ToggleButton.IsCheckedProperty )
				return;
			if( c.IsChecked.GetValueOrDefault() )
				c.BringIntoView();
		}

		private void newcheckbox( object sender , RoutedEventArgs e )
		{ CheckBox c = sender as CheckBox;
			if( c == null )
				return;
			if( c.IsChecked.GetValueOrDefault() )
				c.BringIntoView();
		}

		/// <summary>
		/// When the list is visible, scrolls the first selected item's container into view; nothing
		/// happens if none is selected or no container exists.
		/// </summary>
		private void locatecheckbox( object sender , DependencyPropertyChangedEventArgs e )
		{ ItemsControl ic = sender as ItemsControl;
			if( ic == null )
				return;
			if( !ic.IsVisible )
				return;
			CTComboItem citem = mycore.List.FirstOrDefault( g => g.Selected );
			if( citem == null )
				return;
			FrameworkElement fe = ic.ItemContainerGenerator.ContainerFromItem( citem ) as FrameworkElement;
			if( fe == null )
				return;
			fe.BringIntoView();
		}
	}
}

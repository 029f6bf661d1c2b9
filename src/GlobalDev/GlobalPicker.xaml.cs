/*
 * Lists the "global" ids that an input map links to blocks whose name contains Key, for the data
 * provider behind GlobalTarget, and lets the user pick one. Setting GlobalTarget or Key runs Fill,
 * which clears the list unless a data context, key and target name are all present. The map for
 * the target is fetched once, cached with its target name, and Fill runs again when it arrives.
 * Each Global item loads its prompt, type and script from the picker only when a bound property is
 * first read. Its Behavior text is worked out by running its script through the same data context.
 */
using CT;
using CT.Net;
using BriveRex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Xml.Linq;
using System.Collections.ObjectModel;

namespace GlobalDev
{
	/// <summary>
	/// Lets a Global call back into its owner for lazy loading and script runs without depending on
	/// the picker type.
	/// </summary>
	public interface IGlobalContext
	{
		string GetBehavior( string id, Action act, string script );

		void Populate( Global g );
	}


	/// <summary>
	/// Interaction logic for GlobalPicker.xaml
	/// </summary>
	public partial class GlobalPicker : UserControl, IGlobalContext
	{
		ICTDesignable _globaltarget = null;
		/// <summary>
		/// Assigning the same reference again returns early, so it neither clears the list nor
		/// starts another fetch.
		/// </summary>
		public ICTDesignable GlobalTarget { get { return _globaltarget; } set { if (_globaltarget==value) return; _globaltarget = value; Fill(); } }
	
		

		ObservableCollection<Global> globals = new ObservableCollection<Global>();


		public GlobalPicker()
		{
			InitializeComponent();


			mylistview.ItemsSource = globals;
		}

		/// <summary>
		/// Cached map for a single target; ProcessInputMappings stamps it with a "target" attribute
		/// that Fill compares to decide whether to fetch again.
		/// </summary>
		XElement inputmappings = null;

		string key;
		public string Key
		{
			get
			{
				return key;
			}
			set
			{
				// string.Equals accepts nulls on either side, so setting null over null does not
				// run Fill.
				if ( string.Equals( key, value ) )
					return;
				key = value;
				Fill();
			}
		}


		void Fill()
		{
			if ( GlobalTarget == null )
			{
				globals.Clear();
				return;
			}


			CTDataProviderBase dataContext = GlobalTarget.DataContext as CTDataProviderBase;

			if ( dataContext == null )
			{
				globals.Clear();
				return;
			}


			if ( string.IsNullOrEmpty( key ) )
			{
				globals.Clear();
				return;
			};


			string targ = dataContext.Target;

			if ( string.IsNullOrEmpty( targ ) )
			{
				globals.Clear();
				return;
			}


			// The cache is set to null before fetching, so any Fill for this target also finds no
			// map until ProcessInputMappings stores one.
			if ( inputmappings == null || inputmappings.Attributes( "target" ).Select( t => t.Value ).FirstOrDefault() != targ )
			{
				inputmappings = null;

				new WebManager( "Fetching inputmap for target" )
				{
					InMainThread = TrackedJob.InMainThread,
					OnError = xx => globals.Clear(),

					Url = "http://inputmaps.example/" + targ + "/inputmap.xml"
				}
				.Fetch( str => ProcessInputMappings( str, targ ) );
				// The list is left as it is for now; on success the callback runs Fill again, and
				// on error the list is cleared.
				return;
			}


			// Substring match on any element's blockname: key "Pump" selects both "Pump1" and
			// "MainPump".
			var insmaps = inputmappings.Descendants().Attributes( "blockname" ).Where( bn => bn.Value.Contains( key ) ).Select( pd => pd.Parent ).ToList();
			if ( !insmaps.Any() )
			{
				globals.Clear();
				return;
			}



			// Several blocks can share a global, and Distinct keeps one entry per id; blocks
			// without a "global" attribute add nothing.
			var glos = insmaps.Attributes( "global" ).Select( g => g.Value ).Distinct().ToList();

			if ( !glos.Any() )
			{
				globals.Clear();
				return;
			}



			// populated is false so the first read of Prompt, MyType or Script calls Populate.
			List<Global> gs = glos.Select( gid => new Global { id = gid, context = this, populated = false } ).ToList();

			globals.UpdateCollection( gs );


		}

		void ProcessInputMappings(string str, string targ)
		{
			 inputmappings = XElement.Parse( str );
			inputmappings.SetAttributeValue( "target", targ );

			Fill();
		}



		private void pickedit( object sender, RoutedEventArgs e )
		{
			CheckBox cb = sender as CheckBox;
			if ( cb == null )
				return;

			Global location = cb.DataContext as Global;
			if ( location == null )
				return;


			if ( GlobalTarget != null )
			{
				int loc = 0;
				// "12" sets Global to 12, while "abc", "0" or "-3" leave it unchanged.
				if ( int.TryParse( location.Id, out loc ) && loc > 0 )
					GlobalTarget.Global = loc;
			}

		}

		public event EventHandler Closed;
		private void closeme( object sender, RoutedEventArgs e )
		{

			FrameworkElement f = this.Parent as FrameworkElement;
			if ( f != null )
				ZOrderManager.BottomOfZOrder( f );
			else
				ZOrderManager.BottomOfZOrder( this );

			if ( Closed != null )
				Closed( this, new System.EventArgs() );
		}

		private void recheck( object sender, RoutedEventArgs e )
		{
			CheckBox cb = sender as CheckBox;
			if ( cb == null )
				return;

			// Sets the box back to checked through TrackedJob, which undoes an uncheck by the
			// user.
			TrackedJob.SchedBackground( () => cb.IsChecked = true );
		}

		public string GetBehavior( string id, Action act, string script )
		{
			if ( GlobalTarget == null )
				return "<< no search target >>";
			CTDataProviderBase dataContext = GlobalTarget.DataContext as CTDataProviderBase;
			if ( dataContext == null )
				return "<< no data context >>";

			Handle hand = new Handle( act );

			
			object result = dataContext.ExecuteScriptAsync( "Global script " + id, hand, script );

			// The Handle wraps act, and Global passes InvalidateMe as act; while the result is
			// pending, this placeholder is shown.
			if ( hand.Indeterminate )
				return "getting...";
			if ( result == null )
				return "<<null>>";
			string reststring = result.ToString();
			// A blank result is reported by its length: "   " gives "<<string length 3>>".
			if ( reststring.Trim().Length == 0 )
				return "<<string length " + reststring.Length + ">>";
			return reststring;
		}

		public void Populate( Global g )
		{
			if ( GlobalTarget == null )
				return;
			CTDataProviderBase dataContext = GlobalTarget.DataContext as CTDataProviderBase;

			if ( dataContext == null )
				return;


			Handle hand = new Handle( g.Pop );
			// The key is "g:xml" plus the id, e.g. "g:xml12".
			XElement xe = dataContext.GetValueOf(  hand, "g:xml" + g.Id ) as XElement;
			// populated stays false while the value is pending, so the next property read tries
			// again.
			if ( hand.Indeterminate )
				return;

			if ( xe == null )
			{
				// Marked as loaded even with no XML, so the lookup is not repeated.
				g.populated = true;
				return;
			}

			if ( xe.Attribute( "descr" ) != null )
				g.prompt = xe.Attribute( "descr" ).Value;
			if ( xe.Attribute( "mytype" ) != null )
				g.mytype = xe.Attribute( "mytype" ).Value;
			if ( xe.Element( "script" ) != null )
				g.script = xe.Element( "script" ).Value;

			g.populated = true;
			g.InvalidateMe();
		}

		
	}


	public class Global : PropertyNotifier, IKeyed
	{
		public IGlobalContext context;
		public string id;

		

		public string Id
		{
			get { return id; }
		}
		internal void Pop()
		{
			if ( populated  )
				return;

			if ( context == null )
				return;

			context.Populate( this );
		}

		public object Key
		{
			get { return id; }
		}

		public string Prompt
		{
			get { Pop(); return prompt; }
		}

		public string MyType
		{
			get { Pop(); return mytype; }
		}

		public string Script
		{
			get { Pop(); return script; }
		}
		

		public void InvalidateMe()
		{
			_Raise( null );
		}
		public string Behavior
		{
			get
			{
				if ( context == null )
					return "<< no context >> ";
				// Not cached: each read runs the script again through GetBehavior.
				return context.GetBehavior( id, InvalidateMe, script );
			}
		}


		/// <summary>
		/// Defaults to true, so a Global not made by Fill never calls Populate.
		/// </summary>
		public bool populated = true;
		public string prompt;
		public string mytype;
		public string script;
	}
}

/*
 * Defines a printer target that submits an image, identified by the inherited processUUID, to a
 * web submission service rather than keeping the printed file. The constructor installs MyHandler
 * as the XPS handler. Each run deletes the produced file, gets a bearer token, sends destination
 * and image UUID, and parses the JSON reply for a uuid, an error flag and a casefile identifier.
 * These are kept in fields that AllDetails reports and RecordOtherData writes into the data
 * context, so those calls reflect the latest handler run. Config opens a two-tab settings dialog;
 * UCDConfig is the editor shown on the first tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using Printing;
using CT;
using System.Windows.Input;
using System.IO;
using System.Diagnostics;
using BriveRex;
using CTData;
using CT.Net;
using Microsoft.Win32;
using FormClass;
using DralaLio;
using CTJSON;

namespace DralaLio
{
	public class UCDPrinter : UCDFullExtractor
	{
		private bool Testing = false;
		private string  dest = null;
		private string  configsuffix = string.Empty;

		/// <summary>
		/// Null means the last handler run did not end with a valid reply uuid.
		/// </summary>
		private Guid? lastreply = null;
		private bool lastreplybad = false;  //in case we wanted to record something special in this case.
		private string  lastcasefileid = null; 

		/// <summary>
		/// Name example: destination "Alpha" with test true gives "Alpha UCD Service (test)"; a
		/// blank destination gives "UNUSABLE UCD Service". Key is set equal to Name.
		/// </summary>
		public UCDPrinter( string destination, string cfgsuffix, bool test )
		{
			this.Testing = test;
			dest = destination;
			configsuffix = cfgsuffix ?? string.Empty;

			string nam = string.IsNullOrWhiteSpace( dest ) ? "UNUSABLE" : dest;
			nam += " UCD Service";
			if ( Testing )
				nam += " (test)";
			this.Name = nam;
			this.Key = Name;

			this.HandleXps = MyHandler;
			this.MustRecord = true;
		}

		/// <summary>
		/// A non-blank config suffix selects UCDMore2, otherwise UCDMore. Both are created through
		/// GetInMainThread because WPF elements belong to the thread that creates them.
		/// </summary>
		public override FrameworkElement GetPrintEventMore()
		{
			if ( !string.IsNullOrWhiteSpace( configsuffix ) )
				return TrackedJob.GetInMainThread( () => ShowFNMAResultGrid() );
			else
				return TrackedJob.GetInMainThread( () => ShowResultGrid() );
		}

		private FrameworkElement ShowResultGrid()
		{
			return new Printing.UCDMore();
		}

		private FrameworkElement ShowFNMAResultGrid()
		{
			return new Printing.UCDMore2();
		}

		/// <summary>
		/// The inherited ucd_xmlx is cleared only after the base pass has finished.
		/// </summary>
		public override async Task<bool> PrePrintPass( PackageDetails pack, List<ChoosableAttachment> choices, bool final )
		{
			var retval = await base.PrePrintPass( pack, choices, final );
			ucd_xmlx = null;
			return retval;
		}

		/// <summary>
		/// A 4-tuple including reply uuid and error flag when a reply was accepted, otherwise a
		/// 2-tuple with name and status only.
		/// </summary>
		public override object AllDetails( int copies )
		{
			if ( lastreply != null )
				return new Tuple<string, string, string, bool>( Name, "submitted", lastreply.Value.ToString(), lastreplybad );
			else
				return new Tuple<string, string>( Name, "submitted" );
		}

		/// <summary>
		/// Acts only when Name contains the checked substring. Each failure path logs to both the
		/// error log and the package log and stops: no data context, no identifier from the last
		/// reply, a value already present in the target field (never overwritten), a null result
		/// from SetValueOf, or an Exception returned, not thrown, by SetValueOf.
		/// </summary>
		public override void RecordOtherData( CTDataProviderBase b, PackageDetails pack )
		{
			//ideally we should be able to pre-pregister a handler for "extract fnma casefile", but ..,
			if ( Name == null || !Name.Contains( "Fannie" ) )
				return;

			if ( b == null )
			{
				ErrorManagement.WriteToLog( "--WARNING--  a data context was not provided for recording a FannieMaeCasefileIdentifier.\r\n" );
				pack.AppendLog( "--WARNING--  a data context was not provided for recording a FannieMaeCasefileIdentifier." );
				return;
			}

			var fnmacf = lastcasefileid;
			if ( string.IsNullOrWhiteSpace( fnmacf ) )
			{
				ErrorManagement.WriteToLog( "--WARNING-- a FannieMaeCasefileIdentifier was not extracted from the reply.\r\n" );
				pack.AppendLog( "--WARNING-- a FannieMaeCasefileIdentifier was not extracted from the reply." );
				return;
			}

			// The same field path is read first to guard against overwriting and then written.
			const string cf = "*CT8130/CT8139";
			var already = Policy.Cast.ToString( b.GetValueOf(cf) );
			if ( !string.IsNullOrWhiteSpace( already ) )
			{
				var msg = "--NOTE-- Extracted FannieMaeCasefileIdentifier '" + fnmacf + "' was not recorded in " + cf + " because of pre-existing value '" + already + "'.";
				ErrorManagement.WriteToLog( msg + "\r\n" );
				pack.AppendLog( msg );
				return;
			}

			pack.AppendLog( "Attempting to record the FannieMaeCasefileIdentifier '" + fnmacf + "'..." );
			var sr = b.SetValueOf( cf, lastcasefileid );
			if ( sr == null )
			{
				ErrorManagement.WriteToLog( "--WARNING-- setting FannieMaeCasefileIdentifier returned a null result.\r\n" );
				pack.AppendLog( "--WARNING-- setting FannieMaeCasefileIdentifier returned a null result." );
				return;
			}

			if ( sr as Exception != null )
			{
				var lx = ( sr as Exception );
				ErrorManagement.WriteToLog( "ERROR:  setting FannieMaeCasefileIdentifier failed: \r\n" );
				ErrorManagement.ReportException( lx );
				pack.AppendLog( "ERROR:  setting FannieMaeCasefileIdentifier failed: " + lx.Message );
				return;
			}

			ErrorManagement.WriteToLog( "SUCCESS: FannieMaeCasefileIdentifer recorded.\r\n" );
			pack.AppendLog( "SUCCESS: FannieMaeCasefileIdentifer recorded." );
		}

		/// <summary>
		/// Reply state is reset before anything else, so a failed run never leaves a previous reply
		/// behind, and the produced file is deleted on every call. With no package the method
		/// reports success without submitting.
		/// </summary>
		internal async Task<bool> MyHandler( string  filename, PackageDetails pack )
		{
			lastreply = null;
			lastreplybad = false;
			lastcasefileid = null;
			File.Delete( filename );
			if ( pack == null )
				return true;

			if ( processUUID == null )
			{
				pack.AppendLog( "No image UUID available for submission to the UCD service.");
				return false;
			}

			if ( processUUID.Value == Guid.Empty )
			{
				pack.AppendLog( "The image UUID is empty.");
				return false;
			}

			// A missing destination is only logged; the submission still goes ahead.
			if ( string.IsNullOrEmpty( dest ) )
			{
				pack.AppendLog( "The destination for this service has not been designated properly.");
			}

			// GetToken fills the inherited token field; a blank token stops the run.
			await GetToken();
			if ( string.IsNullOrWhiteSpace( token ) )
			{
				pack.AppendLog( "Unable to retrieve credentials for calling the submission service.");
				return false;
			}

			// The call times out after 60 seconds. In test mode "Test" is appended to the
			// destination, for example "Alpha" becomes "AlphaTest".
			var man = new WebManager
			{
				Url =  Values.SecureWebCall("UCD"),
				TimeOut = TimeSpan.FromSeconds (60)
			};

			man.SetParam( "destination", Testing ? dest + "Test" : dest );
			man.SetParam( "response" , "attachment" );
            man.SetParam( "imageuuid", processUUID.Value.ToString() );  
			man.SetHeader( "Authorization", "Bearer " + token );
			man.AppendData( "no content will be read" );

			pack.AppendLog( "Submitting to the web service. Please wait..." );
			string result;
			// Transport failures are logged with any extra content detail extracted from the
			// exception and end the run as failed.
			try
			{
				result = await man.FetchTaskAsync();
			}
			catch ( Exception ex )
			{
				pack.AppendLog( "Exception calling UCD Web Service: " + ex.Message );
				var cex = ErrorManagement.GetContentError( ex );
				if ( !string.IsNullOrWhiteSpace( cex ) )
					pack.AppendLog( "Additional info: "  + cex );
				return false;
			}
			if ( string.IsNullOrWhiteSpace( result ) )
			{
				pack.AppendLog( "The reply from the submission service was empty." );
				return false;
			}

			Dictionary<string, object> parsed = null;

			// Parse errors are swallowed; parsed also stays null when the reply is not a JSON
			// object, which leads to the raw reply being logged below.
			try
			{
				parsed = JSONParsing.Parse( result ) as Dictionary<string,object>;

			}
			catch {  }

			bool resultbad = false;
			Guid resultguid = Guid.Empty;
			string fnmacasefile = null;
			if ( parsed != null )
			{
				object o = null;
				// A missing, null, blank or unparsable uuid leaves resultguid empty.
				if ( parsed.TryGetValue( "uuid", out o ) )
				{
					var sresultguid = o == null ? null : o.ToString();
					if ( !string.IsNullOrWhiteSpace( sresultguid ) )
						if ( ! Guid.TryParse( sresultguid, out resultguid ) )
							resultguid = Guid.Empty;
				}

				// The error flag counts only when it arrives as a boolean; any other value reads
				// as false.
				if ( parsed.TryGetValue( "error", out o ) )
					resultbad = (o as bool?) ?? false;

				if ( parsed.TryGetValue( "FannieMaeCasefileIdentifier" , out o ) )
					fnmacasefile = o == null ? null : o.ToString();

			}

			// Only a valid uuid makes the run succeed; a reply with error true still succeeds here
			// and is kept in lastreplybad.
			if ( resultguid == Guid.Empty )
			{
				pack.AppendLog( "Reply from submission service: "  + result );
				return false;
			}

			lastreply = resultguid;
			lastreplybad = resultbad;
			lastcasefileid = fnmacasefile;
			pack.AppendLog("Response received and processed.");
			return true;
		}

		/// <summary>
		/// Returns without a window when there is no "DB" provider. The company value is supplied
		/// to the second tab through a SyncEvalPull over db.getcompany.
		/// </summary>
		public override void Config()
		{
			var db = Repository.InProcess.Get<CTDataProviderBase>( "DB" );
			if ( db == null )
				return;

			var dbtarget = db.Target;
			var co = new SyncEvalPull<string>(  (m) => db.getcompany( m.SetDirty ) ).Provide( TimeSpan.FromSeconds( 1 ) );

			var window = new Window
				{
					Owner = Repository.InProcess.Get<Window>( "MainWindow" ),
					Title = "Configure UCD Submission Printer",
					Width = 500,
				};

			var tc = new TabControl ();

			// old way
			var grid = new Grid();
			// The grid has no row or column definitions, so the message and the UCDConfig panel
			// share one cell and the panel is drawn over the message.
			grid.Children.Add(new TextBlock { Text = "Only an administrator may configure this printer.", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
			grid.Children.Add(new UCDConfig(Testing, configsuffix));
			grid.DataContext = db;
			tc.Items.Add( new TabItem{ Header = "Old", Content = grid } );

			// new way
			var grid2 = new Printing.UCDConfig2 ();
			grid2.Company = co;
			grid2.Target = dbtarget;
			grid2.Provider = configsuffix;
			grid2.Testing = Testing;
			tc.Items.Add( new TabItem { Header = "New", Content = grid2 } );

			window.Content = tc;
			window.SafeShowDialog();
		}

		/// <summary>
		/// Implicit styles keyed by type are added to Resources, so every TextBlock and AlphaBox
		/// inside the panel picks them up. Each data path gets the suffix configsuffix plus "Test"
		/// in test mode, for example suffix "X" under test gives "UserNameXTest".
		/// </summary>
		public class UCDConfig : StackPanel
		{
			public UCDConfig(bool testing, string configsuffix)
			{
                Margin = new Thickness(20);
                Background = Brushes.LightGreen;
                var standard = new Style { TargetType = typeof(TextBlock) };
                standard.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
                standard.Setters.Add(new Setter(TextBlock.FontSizeProperty, (double)20));
                Resources.Add(standard.TargetType, standard);
                var albox1 = new Style { TargetType = typeof( AlphaBox ) };
                albox1.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Left));
                albox1.Setters.Add(new Setter(TextBlock.FontSizeProperty, (double)20));
                albox1.Setters.Add(new Setter(WidthProperty, (double)200));
                albox1.Setters.Add(new Setter(HeightProperty, (double)30));
                albox1.Setters.Add(new Setter(TextBox.MaxLengthProperty, 200));
                albox1.Setters.Add(new Setter(MarginProperty, new Thickness(5, 0, 0, 10 )));
                albox1.Setters.Add(new Setter(Control.FontFamilyProperty, new FontFamily("Times New Roman")));
                Resources.Add(albox1.TargetType, albox1);

				var suffix = configsuffix + (testing?"Test":string.Empty);

				// Visibility comes from CanAdmin through an inverted converter, the reverse of the
				// password box's binding below.
				var msg = new TextBlock {Text = "Only an Administrator can modify the following", Visibility=Visibility.Hidden, Margin=new Thickness(10) };
				var am = Repository.InProcess.GetValue( null, "MenuVisibility" );
                var visconv = new VisibilityConverter { Invert = true };
                msg.SetBinding ( TextBlock.VisibilityProperty,
					new Binding("CanAdmin") { Source = am, Mode = BindingMode.OneWay, Converter=visconv } );
                Children.Add( msg );

                Children.Add(new TextBlock {Text="UCD UserName:" });
				Children.Add(new AlphaBox { DataPath = "MF1/dna:choice22063.UserName"+suffix });

                Children.Add(new TextBlock { Text = "UCD Password:" });
				var passwdbox = new AlphaBox { DataPath = "MF1/dna:choice22063.Password" + suffix };
				var visconvpw = new VisibilityConverter();
                passwdbox.SetBinding(TextBlock.VisibilityProperty,
					new Binding("CanAdmin") { Source = am, Mode = BindingMode.OneWay, Converter=visconvpw } );
				Children.Add( passwdbox );

				// The link, customer id and customer type fields are added only when no config
				// suffix is set.
				if ( string.IsNullOrEmpty(configsuffix) )
				{
					var pwr = new Run("Change Password in Loan Closing Advisor(tm)");
					var pwl = new Hyperlink(pwr){ NavigateUri = new Uri("https://www.freddiemac.com/pkmspasswd")};
                    // Navigation is handled by starting explorer.exe with the link target; the
                    // returned process object is disposed at once.
                    pwl.RequestNavigate += ( object sender, RequestNavigateEventArgs aa ) => 
                    {
                        var l = sender as Hyperlink;
                        if ( l == null )
                            return;

                        var dest2 = l.NavigateUri.ToString();
                        using ( var process = Process.Start("explorer.exe", dest2) ){
                        }
                    };

                    var pw = new TextBlock ( pwl );
	                Children.Add( pw );

					Children.Add(new TextBlock {Text="Customer Id:" });
					Children.Add(new AlphaBox { DataPath = "MF1/dna:choice22063.CustomerId"+suffix } );

					Children.Add(new TextBlock {Text="Customer Type:" });
					Children.Add(new CTCombo {  DataPath = "MF1/dna:choice22063.CustomerType"+suffix, Width = 200, Height = 30, ItemStream = "|Correspondent|Seller|SettlementAgent", HorizontalAlignment = HorizontalAlignment.Left });
				}

                // Enabling of the whole panel follows CanAdmin, one-way from the menu-visibility
                // object.
                this.SetBinding(IsEnabledProperty, 
					new Binding("CanAdmin") { Source = am, Mode = BindingMode.OneWay} );

			}
		}

	}

}

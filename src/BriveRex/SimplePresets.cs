/*
 * Lets the user edit a set of rows held as child elements of an XElement in a WPF window. The
 * XElement and a data provider feed a SimplePresetDataSource, which supplies the rows and the
 * "when" columns. The outcome column and one grid column per entry in WhenColumns are built in
 * code when the window loads, so WhenColumns must be final before the window is shown. Clicking a
 * cell floats an editor, or a brief read-only notice, in inputborder over that cell.
 * inputborder.Tag keeps an action that clears the previous cell's highlight, and it runs on the
 * next click. Three list views share scroll position and selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Windows.Data;
using CT;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Markup;
using System;
using System.Threading.Tasks;

namespace BriveRex
{
	public partial class SimplePresets : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// A non-null savechanges replaces the data source's save handler. The data source's
		/// OnClosing runs whenever the window closes, except through exitnow.
		/// </summary>
		public SimplePresets(XElement xi,CTDataProviderBase bi, Func<XElement, bool> savechanges=null)
        {
			datasource = new SimplePresetDataSource(xi, bi);
			if (savechanges != null)
				datasource.OnSave = savechanges;
			InitializeComponent();
			Loaded += SimplePresets_Loaded;
			Closing += datasource.OnClosing;
		}

        void SimplePresets_Loaded(object sender, RoutedEventArgs e)
        {
			// Detaches itself so the columns are built only once, even if the window is loaded
			// again.
			this.Loaded -= SimplePresets_Loaded;
			// AdvancedAction is a plain field assigned after construction, so HaveAdvanced is
			// raised here to make bindings read its current value.
			this._Raise("HaveAdvanced");
			// the attribute 'q' was used to describe
			// which ActiveQuestion we query on for the outcome.
			var have = datasource.dh.Attributes("q").Select(j=>j.Value).FirstOrDefault();
			// Passes true for the outcome column, where each when column's converter gets false.
			var outconvert = new FactorConverter(have, datasource.b, true);
			{
				outcomecolumn.HeaderTemplate = mktitletemplate(outconvert);
				outcomecolumn.HeaderContainerStyle = mkoutcomeheaderstyle();
				outcomecolumn.CellTemplate = mkoutcomecellfor(outconvert);
			}
			// Columns are appended after the columns declared in markup, in the order WhenColumns
			// holds them after LaunchEditor has reordered it.
			foreach (var k in datasource.WhenColumns)
			{
				gv.Columns.Add(new GridViewColumn()
				{
					HeaderTemplate = mktitletemplate(k.converter),
					HeaderContainerStyle=mkwhenheaderstyle(),
					Width = double.NaN,
					CellTemplate = mkcellfor(k)
				});
			}
        }

		private Style mkwhenheaderstyle()
		{
			var ans = new Style();
			ans.Setters.Add(new Setter(BackgroundProperty, Brushes.LightGray));
			ans.Setters.Add(new Setter(FontSizeProperty, 9.0));
			return ans;
		}
		private Style mkoutcomeheaderstyle()
		{
			var ans = new Style();
			ans.Setters.Add(new Setter(BackgroundProperty, Brushes.LightPink));
			ans.Setters.Add(new Setter(FontSizeProperty, 9.0));
			return ans;
		}
		private DataTemplate mktitletemplate(FactorConverter fac)
		{
			var tb= new FrameworkElementFactory(typeof(TextBlock));
			tb.SetValue(TextBlock.TextProperty, new Binding("Title") { Source = fac });
			return new DataTemplate() { VisualTree = tb };
		}
		private DataTemplate mkoutcomecellfor(FactorConverter foroutcome)
		{
			var tb = new FrameworkElementFactory(typeof(TextBlock));
			tb.SetValue(TextBlock.TextProperty, new Binding("Outcome") { Converter = foroutcome });
			tb.SetValue(MinWidthProperty, 30.0);
			tb.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(wantdataentry));
			var helplook = TryFindResource("TextBlockEntry") as Style;
			if (helplook != null)
				tb.SetValue(StyleProperty, helplook);
			// The border is named so the trigger's setter can reach it by target name.
			var inbo = new FrameworkElementFactory(typeof(Border), "borderboy");
			inbo.SetValue(Border.BorderBrushProperty, Brushes.Blue);
			inbo.AppendChild(tb);
			var ans = new DataTemplate() { VisualTree = inbo };
			// A border 2 thick marks the row whose outcome cell is being edited.
			var trigs = new DataTrigger() { 
				Binding = new Binding("OutcomeHighlighted"),
				Value = true,
			};
			trigs.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2.0), "borderboy"));
			ans.Triggers.Add(trigs);
			return ans;
		}
		private DataTemplate mkcellfor(ColumnInf k)
		{
			var tb = new FrameworkElementFactory(typeof(TextBlock));
			// Binds through the Whens indexer with this column's path as the key. The Highlighted
			// binding below uses the same key.
			tb.SetValue(TextBlock.TextProperty, new Binding("Whens[" + k.path + "]") { Converter = k.converter });
			tb.SetValue(MinWidthProperty, 30.0);
			// Suppressed columns (set from hidecol in LaunchEditor) get the read-only handler
			// instead of the editor.
			if (k.suppress)
			{
				tb.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(denydataentry));
			}
			else
			{
				tb.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(wantdataentry));
			}
			var magic = TryFindResource("TextBlockRedOnDup") as Style;
			if (magic != null)
				tb.SetValue(StyleProperty, magic);
			var inbo = new FrameworkElementFactory(typeof(Border), "borderboy");
			inbo.SetValue(Border.BorderBrushProperty, Brushes.Blue);
			inbo.AppendChild(tb);
			var ans = new DataTemplate() { VisualTree = inbo };
			// Highlighter keeps one key per row, so at most one when cell in a row shows the thick
			// border.
			var trigs = new DataTrigger()
			{
				Binding = new Binding("Highlighted[" + k.path + "]"),
				Value = true,
			};
			trigs.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2.0), "borderboy"));
			ans.Triggers.Add(trigs);
			return ans;
		}

		/// <summary>
		/// Commits any open editor and clears the last highlight first. It then highlights this
		/// cell, shows "Read-Only" over it for one second and hides the overlay. The highlight
		/// stays until the next click.
		/// </summary>
		private async void denydataentry(object sender, MouseButtonEventArgs e)
		{
			var tomustflush = inputborder.Child as IValueEditor;
			if (tomustflush != null)
				tomustflush.Flush();
			var unhigh = inputborder.Tag as Action;
			inputborder.Tag = null;
			if (unhigh != null)
				unhigh();
			var k = sender as TextBlock;
			if (k == null)
				return;
			var bindo = k.GetBindingExpression(TextBlock.TextProperty);
			if (bindo == null)
				return;
			var bdetail = bindo.ParentBindingBase as Binding;
			if (bdetail == null)
				return;
			// The converter's f is used as the Highlighted key.
			var bconvert = bdetail.Converter as FactorConverter;
			var dat = k.DataContext as RowWrap;
			if (dat != null && bconvert != null)
			{
				var col = bconvert.f;
				dat.Highlighted[col] = true;
				inputborder.Tag = new Action(() => dat.Highlighted[col] = false);
			}

			// Converts the cell's top-left corner from screen coordinates to mastergrid
			// coordinates, so the overlay's margin places it over the cell.
			var scr=k.PointToScreen(new Point(0, 0));
			var ingrid = mastergrid.PointFromScreen(scr);
			inputborder.Margin = new Thickness(ingrid.X, ingrid.Y, 0, 0);
			inputborder.Width = k.Width;
			inputborder.Height = k.Height;
			inputborder.Visibility = Visibility.Visible;
			inputborder.Child = new TextBlock { Text = "Read-Only" };
			await Task.Delay(TimeSpan.FromSeconds(1.0));
			inputborder.Visibility = Visibility.Collapsed;
		}
		/// <summary>
		/// Commits any open editor and runs the pending unhighlight. It then asks the cell's
		/// converter for an editor and highlights either the outcome or the clicked when cell.
		/// Last, it places the editor over the cell, bound to the same row.
		/// </summary>
		private async void wantdataentry(object sender, MouseButtonEventArgs e)
        {
			var tomustflush = inputborder.Child as IValueEditor;
			if (tomustflush != null)
				tomustflush.Flush();
			var unhigh = inputborder.Tag as Action;
			inputborder.Tag = null;
			if (unhigh != null)
				unhigh();
			var k=sender as TextBlock;
			if (k == null)
				return;
			var bindo = k.GetBindingExpression(TextBlock.TextProperty);
			if (bindo == null)
				return;
			var bdetail = bindo.ParentBindingBase as Binding;
			if (bdetail == null)
				return;
			var bconvert = bdetail.Converter as FactorConverter;
			var dat = k.DataContext as RowWrap;
			IValueEditor getinp = null;
			if (dat != null && bconvert != null)
			{
				// The editor stays null if the cell has no RowWrap or no FactorConverter. Child is
				// then set to null while the overlay is still made visible.
				getinp = await bconvert.GetInputter();
				if (bconvert.IsOutcome)
				{
					dat.OutcomeHighlighted = true;
					inputborder.Tag = new Action(() => dat.OutcomeHighlighted = false);
				}
				else
				{
					var col = bconvert.f;
					dat.Highlighted[col] = true;
					inputborder.Tag = new Action(() => dat.Highlighted[col] = false);
				}
			}

			var scr = k.PointToScreen(new Point(0, 0));
			var ingrid = mastergrid.PointFromScreen(scr);
			inputborder.Margin = new Thickness(ingrid.X, ingrid.Y, 0, 0);
			inputborder.Width = k.Width;
			inputborder.Height = k.Height;
			inputborder.Visibility = Visibility.Visible;
			if (getinp != null)
			{
				getinp.DataContext = k.DataContext;
			}
			inputborder.Child = getinp as UIElement;
			if (getinp != null)
			{
				// Removing before adding keeps exactly one CollapseInput subscription, even if the
				// converter hands back the same editor again.
				getinp.Finished -= CollapseInput;
				getinp.Finished += CollapseInput;
				TrackedJob.SchedBackground(getinp.PrepareToShow);
			}
		}

		private void CollapseInput(object sender, EventArgs e)
		{
			inputborder.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Recommended paths are added as new columns if absent, or else moved to the end, in
		/// recommendation order. For example, columns a,b,c with recommended b,d become a,c,b,d.
		/// Columns whose path is in hidecol become read-only. All of this runs before ShowReliably,
		/// because the columns are built from WhenColumns on Loaded.
		/// </summary>
		public static void LaunchEditor(XElement x, CTDataProviderBase bi, Action advancedAction = null, List<string> hidecol = null, List<XElement> recommend = null,Func<XElement,bool> savechanges=null)
        {
			var theundelying = new SimplePresets(x, bi,savechanges);
			var recompaths = new List<string>();
			if (recommend != null && recommend.Any())
			{
				recompaths = recommend.Attributes("q").Select(qa => qa.Value).ToList();
			}
			var useforallcols = theundelying.DataSource.WhenColumns;
			if (recompaths.Any())
			{
				foreach (var k in recompaths)
				{
					var foundoldref = useforallcols.Where(c => c.path == k).FirstOrDefault();
					if (foundoldref == null)
						useforallcols.Add(new ColumnInf(k,bi));
					else
					{
						useforallcols.Remove(foundoldref);
						useforallcols.Add(foundoldref);
					}
				}
			}
			// recommendation means we want to retain all correlation's
			// but focus on a subset of factors to answer 
			// more numerous correlations.
			if (hidecol != null && hidecol.Any())
			{
				var suppressed = new System.Collections.Generic.HashSet<string>(hidecol);
				foreach (var k in useforallcols)
				{
					if (suppressed.Contains(k.path))
						k.suppress = true;
				}
			}
			theundelying.Owner = Repository.InProcess.Get<Window>("MainWindow");
			theundelying.AdvancedAction = advancedAction;
			theundelying.ShowReliably();
        }

		/// <summary>
		/// Removes every selected row's element from its XML parent.
		/// </summary>
		private async void deleterows(object sender, RoutedEventArgs e)
        {
			var rows = await datasource.RowsSync();
			if (rows == null || !rows.Any())
				return;
			var marked = rows.Where(j => j.pullf_selected.Look).ToList();
			if (!marked.Any())
				return;
			marked.ForEach(mar => mar.wraps.Remove());
        }
		private async void copyrow(object sender, RoutedEventArgs e)
		{
			var rows = await datasource.RowsSync();
			if (rows == null || !rows.Any())
				return;
			var marked = rows.Where(j => j.pullf_selected.Look).ToList();
			if (!marked.Any())
				return;
			// Copying needs exactly one selected row; with two or more nothing happens.
			if (marked.Count > 1)
				return;
			var todo = marked.First();
			// Appends a copy of the selected row's element to the end of the data source's
			// element.
			datasource.dh.Add(new XElement(todo.wraps));
		}
		public bool HaveAdvanced { get { return AdvancedAction != null; } }

		#region PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged
		{
			add { CT.PropertyChanges.EventManager.AddListener(this, value); }
			remove { CT.PropertyChanges.EventManager.RemoveListener(this, value); }
		}
		private void _Raise(string s)
		{

			CT.PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
		}
		#endregion
		public SimplePresetDataSource DataSource { get { return datasource; } }
		private SimplePresetDataSource datasource = null;
		private async void savechanges(object sender, RoutedEventArgs e)
		{
			await this.datasource.DoSave();
		}
		private void exitnow(object sender, RoutedEventArgs e)
        {
			// Detaching first means closing through this button skips the data source's closing
			// handler.
			Closing -= datasource.OnClosing;
			Close();
        }
		public Action AdvancedAction = null;
		private void CallAdvancedAction(object sender, RoutedEventArgs e)
        {
			// With no action, it only re-raises HaveAdvanced so any control bound to it refreshes.
			if (this.AdvancedAction == null)
			{
				this._Raise("HaveAdvanced");
				return;
			}
			this.AdvancedAction();
        }
		/// <summary>
		/// One slot per list view (outcomeview, lview, selectview), passed by ref to
		/// ScrollVertical.
		/// </summary>
		ScrollViewer[] svcache = new ScrollViewer[3];
		/// <summary>
		/// Copies the vertical offset of the view that scrolled to the other two and skips the
		/// sender itself.
		/// </summary>
		private void keepup(object sender, ScrollChangedEventArgs e)
        {
			if (sender!=outcomeview)
				outcomeview.ScrollVertical(e.VerticalOffset, ref svcache[0]);
			if (sender != lview)
				lview.ScrollVertical(e.VerticalOffset, ref svcache[1]);
			if (sender != selectview)
				selectview.ScrollVertical(e.VerticalOffset, ref svcache[2]);
        }
		private void commonselect(object sender, SelectionChangedEventArgs e)
		{
			var chosen = sender as ListView;
			if (chosen == null)
				return;
			// Gives the other two views the selected index of the view that changed.
			foreach (var k in new ListView[] { outcomeview, lview, selectview }.Except(new ListView[] { chosen }))
				k.SelectedIndex = chosen.SelectedIndex;
		}
	}
}

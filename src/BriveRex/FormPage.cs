/*
 * Shows one page of a form by downloading its XAML in a background job and parsing it on the main
 * thread. Each change to Target, FormNumber or PageNumber starts a new load, and a counter lets
 * only the most recent load replace Content. A successful load raises PageReady. A failed read or
 * parse is kept in LoadError and reported instead. Pull answers the three page properties through
 * the dependency shadow and passes every other name to the inherited form in context.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using CT;
using CommonExtensions;

namespace BriveRex
{
	/// <summary>
	/// One page of a form: shows the page's XAML (Values.XamlPath of Target, FormNumber and
	/// PageNumber), read in the background and parsed on the main thread. The form in context
	/// (FIC, inherited by the page's panels) answers every other pull. PageReady is raised when a
	/// page has been shown, or by hand through RaisePageReady.
	/// </summary>
	public class FormPage : ContentControl, IDocPage, IDependencyShadow
	{
		/// <summary>
		/// Inherits lets every element below the page read the same form in context without setting
		/// it on each one.
		/// </summary>
		public static readonly DependencyProperty FICProperty = DependencyProperty.RegisterAttached("FIC", typeof(IPullPropertySource), typeof(FormPage), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
		/// <summary>
		/// All three page keys share Reload, so setting them one after another starts one load per
		/// change, and only the last one survives.
		/// </summary>
		public static readonly DependencyProperty TargetProperty = DependencyProperty.Register("Target", typeof(string), typeof(FormPage), new PropertyMetadata(null, Reload));
		public static readonly DependencyProperty FormNumberProperty = DependencyProperty.Register("FormNumber", typeof(int), typeof(FormPage), new PropertyMetadata(0, Reload));
		public static readonly DependencyProperty PageNumberProperty = DependencyProperty.Register("PageNumber", typeof(int), typeof(FormPage), new PropertyMetadata(1, Reload));

		public string Target { get { return (string)GetValue(TargetProperty); } set { SetValue(TargetProperty, value); } }
		public int FormNumber { get { return (int)GetValue(FormNumberProperty); } set { SetValue(FormNumberProperty, value); } }
		public int PageNumber { get { return (int)GetValue(PageNumberProperty); } set { SetValue(PageNumberProperty, value); } }
		public IPullPropertySource FIC { get { return GetValue(FICProperty) as IPullPropertySource; } set { SetValue(FICProperty, value); } }
		/// <summary>The form shown (the form in context).</summary>
		public object Form { get { return FIC; } }
		public string Permissions { get { return FIC?.Pull(null, "Permissions") as string ?? string.Empty; } }
		public CTDataProviderBase Context { get { return FIC?.Pull(null, "Context") as CTDataProviderBase ?? DataContext as CTDataProviderBase; } }

		/// <summary>The XAML of the page shown, as XML (null before one loads); development edits it.</summary>
		public System.Xml.Linq.XElement ContentAsXml { get; private set; }
		public Exception LoadError { get; private set; }
		public event EventHandler PageReady;
		public DependencyShadow general_dependencies { get; private set; }
		int loads;

		public FormPage()
		{
			general_dependencies = new DependencyShadow(this);
			general_dependencies.ShadowDataContext();
		}

		static void Reload(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			DependencyShadow.Shadow(d, e);
			((FormPage)d).Load();
		}

		void Load()
		{
			var target = Target; int f = FormNumber, p = PageNumber;
			// The counter is bumped before the validity test, so an invalid change also makes any
			// download still in flight stale. For example, if loads goes from 3 to 4 while load 3
			// downloads, its callback sees 3 != 4 and stops.
			var mine = ++loads;
			if (string.IsNullOrEmpty(target) || f <= 0 || p <= 0) { Content = null; ContentAsXml = null; return; }
			// When TestAlternate gives null, the plain path is used.
			var path = Values.XamlPath(target, f, p).TestAlternate() ?? Values.XamlPath(target, f, p);
			TrackedJob.SchedBackground(() =>
			{
				string text = null; Exception err = null;
				try { using (var wc = new WebClient()) text = wc.DownloadString(path); }
				catch (Exception ex) { err = ex; }
				TrackedJob.InMainThread(() =>
				{
					if (mine != loads) return;
					LoadError = err; ContentAsXml = null; Content = null;
					// The text is parsed as XML first, then as XAML. PageReady below fires only
					// when neither the download nor either parse threw.
					try { if (text != null) { text = text.RemoveUTF8(); ContentAsXml = System.Xml.Linq.XElement.Parse(text); Content = XamlReader.Parse(text); } }
					catch (Exception ex) { LoadError = ex; }
					if (LoadError != null) ErrorManagement.ReportException(LoadError);
					else RaisePageReady();
				});
			});
		}

		public void RaisePageReady()
		{
			PageReady?.Invoke(this, EventArgs.Empty);
		}

		public object Pull(IMarkDirty m, string propertyname)
		{
			switch (propertyname)
			{
				case "FormNumber": return general_dependencies.GetValue<int>(m, FormNumberProperty);
				case "PageNumber": return general_dependencies.GetValue<int>(m, PageNumberProperty);
				case "Target": return general_dependencies.GetValue<string>(m, TargetProperty);
			}
			// Any other name goes to FIC, read through the shadow with m. A missing FIC gives
			// null.
			return general_dependencies.GetValue<IPullPropertySource>(m, FICProperty)?.Pull(m, propertyname);
		}
	}
}

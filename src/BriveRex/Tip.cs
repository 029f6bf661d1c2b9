using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using CT;
using CT.Net;

namespace BriveRex
	{
	/// <summary>
	/// Provides a tool tip, and is also the object that associates a tooltip with a control, plus manages global tooltip behavior
	/// </summary>
	public class Tip : ToolTip
		{
		/// <summary>
		/// What is the current tooltip text
		/// </summary>
		internal string Text
			{
			get { return mainbl.Text; }
			set
				{
				mainbl.Text = value;
				// Empty or null text collapses the text block, so it takes no height and the size
				// check above can hide the tip.
				if (string.IsNullOrEmpty(value)) mainbl.Visibility = Visibility.Collapsed; else mainbl.Visibility = Visibility.Visible;
				}
			}
		private TextBlock mainbl = new TextBlock() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
		private StackPanel mainpanel = new StackPanel();

		private void Init()
			{
			this.Content = mainpanel;
			mainpanel.Children.Add(mainbl);
			// The tip starts hidden and only becomes visible once SizeChanged reports a height of
			// at least 14.
			this.Visibility = Visibility.Hidden;
			this.SizeChanged += new SizeChangedEventHandler(Tip_SizeChanged);
			}

		void Tip_SizeChanged(object sender, SizeChangedEventArgs e)
			{
			// A tip shorter than 14 units is hidden, so one with collapsed text and no detail
			// elements never shows as an empty box.
			if (this.ActualHeight < 14) this.Visibility = Visibility.Hidden; else this.Visibility = Visibility.Visible;
			}

		/// <summary>
		/// Even an empty tooltip will hide stuff in a tooltip. We don't wish to do that. We want a transparent tip when no tooltip.
		/// For full coverage, do the following
		/// 1 - on every WPF window of the app, in its OnSourcesInitialized() method, call Tip.InitTip(this)
		/// 2 - on every WPF window of the app, handle the ToolTipOpening event, connecting it to Tip.Generic_ToolTipOpening
		/// </summary>
		public Tip()
			{
			// A default Tip shows a request for a developer to assign text, unlike Tip(null),
			// which shows nothing.
			Init(); Text = "Tooltip undefined. Request that a software developer assign one here.";
			}

		/// <summary>
		/// Create a tooltip with the assigned text. Use null for no text
		/// </summary>
		/// <param name="s"></param>
		public Tip(string s)
			{
			Init(); Text = s;
			}

		/// <summary>
		/// Make a tooltip that copies the text of the copy source
		/// </summary>
		/// <param name="from"></param>
		public Tip(Tip from)
			{
			Init();
			if (from == null) return;
			Text = from.Text;
			}

		private static Tip _stdtip = new Tip();

		/// <summary>
		/// This series of detail elements is added to the top of the ordinary tooltip content
		/// </summary>
		/// <param name="ui"></param>
		public void InsertDetail(UIElement ui)
			{
			if (ui != null)
				{
				// Each detail is inserted at index 0, so the latest one sits above earlier details
				// and above the text.
				mainpanel.Children.Insert(0, ui);
				}
			}

		private static WebManager ttman = null;

		/// <summary>
		/// Trigger presumes EnhancedSyncContext, and will use this if not available or cannot find otherwise
		/// </summary>
		public static Tip StandardTip
			{
			get
				{
				var cp = EnhancedSyncContext.Cur();
				// WPF elements belong to one thread, so each thread with a context gets its own
				// standard tip; without a context the single static tip is shared.
				if (cp != null) return cp.FindOrCreateThreadLocal<Tip>("StandardTip", () => new Tip()); else return _stdtip;
				}
			}

		/// <summary>
		/// Call once on each window in our app, typically in OnSourceInitialized
		/// </summary>
		/// <param name="m"></param>
		public static void InitTip(FrameworkElement m)
			{
			// A bound ToolTip is left alone, and an existing tooltip is never replaced.
			if (m.GetBindingExpression(FrameworkElement.ToolTipProperty) != null) return; // Something is set up, probably nothing to do
			if (m.ToolTip == null) m.ToolTip = StandardTip; // use the default here
			}

		/// <summary>
		/// Try to get the ToolTipKey of this element. Null if none was found
		/// </summary>
		/// <param name="elem"></param>
		/// <returns></returns>
		public static string GetToolTipKey(FrameworkElement elem)
			{
			if (elem == null)
				return null;
			if (elem is IDocSpot)
				{
				IDocSpot d = elem as IDocSpot;
				using (var vn = new MTWaits())
					{
					// A nonzero Global key takes precedence over the form/page key, and both take
					// precedence over the element Name.
					if (d.Global != 0) return "Global:" + d.Global;
					FormPageOrd mainfpo = d.MainFPO;
					if (!mainfpo.Empty) return "FPO: " + mainfpo;
					}
				}
			if (!string.IsNullOrEmpty(elem.Name)) return elem.Name;
			if (elem is MenuItem)
				{
				MenuItem mi = elem as MenuItem;
				if (mi.Header == null)
					return "Menu:noheader";
				else
					return "Menu:" + mi.Header.ToString();
				}
			if (elem is IToolTipTopical)
				{
				string topic = (elem as IToolTipTopical).UseInToolTip;
				if (!string.IsNullOrEmpty(topic)) return topic;
				}
			if (elem is CheckBox)
				{
				CheckBox cb = elem as CheckBox;
				return "CheckBox:" + cb.Content;
				}
			else if (elem is Button)
				{
				Button bn = elem as Button;
				if (bn.DataContext is INumberedForm)
					{
					return "Form:" + (bn.DataContext as INumberedForm).NumberAsForm;
					}
				return "Button:" + bn.Content;
				}
			else if (elem is ComboBoxItem)
				{	// combo-box item content will usually be string, or enumerated (ID,text) elements. Summarize:
				ComboBox cbo = elem.Ancestors().OfType<ComboBox>().FirstOrDefault();
				string cbotag = "Combo";
				if (cbo != null)
					{	// does this combo-box have a ToolTipKey? Will use it if so
					// The search starts at the combo box itself and walks up through its visual
					// ancestors; the first non-empty key becomes the prefix, otherwise "Combo" is
					// used.
					string yep = cbo.VisualAncestorsOrSelf().OfType<FrameworkElement>().Select(fr => GetToolTipKey(fr)).Where(ky=>!string.IsNullOrEmpty(ky)).FirstOrDefault();
					if (yep != null) cbotag = yep;
					}
				ComboBoxItem cbi = elem as ComboBoxItem;
				IToolTipTopical idx = cbi.Content as IToolTipTopical;
				if (idx != null) // probably an IDTextExp
					return cbotag + ":" + idx.UseInToolTip;
				else
					return cbotag + ":" + cbi.Content;
				}
			return null;
			}

		private static void OnToolTipUTF8(byte[] b)
			{
			string s = System.Text.Encoding.UTF8.GetString(b);
			OnToolTipData(s);
			}

		private static void OnToolTipData(string s)
			{
			try
				{
				XElement x = XElement.Parse(s);
				lock (ttips)
					{
					// The list is cleared only after XElement.Parse succeeds, so malformed data
					// leaves the previous tips in place.
					ttips.Clear();
					var xs = x.Elements("tooltip");
					foreach (var e in xs)
						{
						// Add throws on a duplicate or missing id; the empty catch then keeps only
						// the entries added before it.
						ttips.Add(e.Attributes("id").Select(c=>c.Value).FirstOrDefault(), e);
						}
					}
				}
			catch { }
			}

		/// <summary>
		/// Refresh the tooltips list from the tooltip service. An empty target clears the list.
		/// </summary>
		public static void RefreshToolTips(string targ)
			{
			// Any pending fetch is cancelled and dropped before a new target is requested or the
			// list is cleared.
			if (ttman != null)
				{
				ttman.Cancel();
				ttman = null;
				}
			if (string.IsNullOrEmpty(targ))
				{
				lock (ttips)
					{
					ttips.Clear();
					}
				}
			else
				{
				ttman = new WebManager("Looking up tooltips");
				ttman.Url = "http://tooltip-service.example/ToolTipService.svc/" + targ;
				ttman.RetryCount = 1;
				ttman.FetchBytes(OnToolTipUTF8);
				}
			}

		private static Dictionary<string, XElement> ttips = new Dictionary<string, XElement>();
		
		/// <summary>
		/// Generic Tooltip Open handler. Probably hook each window and control up explicitly with this.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public static void Generic_ToolTipOpening(object sender, ToolTipEventArgs e)
			{
			var elem = sender as FrameworkElement;
			if (elem == null)
				return;
			if (elem is Border && IgnoreBorders(elem.TemplatedParent))
				return;
			if (elem.ToolTip == null)
				return;
			// Only Tip instances are replaced here; any other tooltip object is left to show
			// itself.
			if (elem.ToolTip as Tip == null)
				return; // if this is a particular kind of tooltip, we'll insert our stuff into it.  Otherwise, it's handling its own thing.
			string ky = GetToolTipKey(elem);
			if (string.IsNullOrEmpty(ky))
				{
				if (IsDeveloper())
					{
					// Developers see which element type lacks a key; the event is not handled, so
					// this message pops up.
					elem.ToolTip = new Tip("No tooltip key for this " + elem.GetType());
					}
				else
					{
					elem.ToolTip = new Tip();
					// Setting Handled suppresses the popup for this opening.
					e.Handled = true;
					}
				}
			else
				{
				XElement xml = DirectMatch(ky);
				if (xml == null)
					{
					// With no entry for the key, an empty tip is assigned and the popup is
					// suppressed.
					elem.ToolTip = new Tip(string.Empty);
					e.Handled = true; // Don't pop up next ToolTip
					}
				else
					{
					string rn = xml.Elements("text").Select(c => c.Value).FirstOrDefault();
					elem.ToolTip = new Tip(rn);
					// An entry without a text element, or with empty text, also suppresses the
					// popup.
					if (string.IsNullOrEmpty(rn))
						{
						e.Handled = true;
						}
					}
				}
			}

		/// <summary>
		/// Specify a new tooltip key being sent from the server.
		/// </summary>
		/// <param name="ttkey"></param>
		/// <param name="x"></param>
		public static void DirectSetTip(string ttkey, XElement x)
			{
			// Null keys are ignored because a Dictionary rejects them.
			if (ttkey == null) return;
			lock (ttips)
				{
				ttips[ttkey] = x;
				}
			}

		/// <summary>
		/// Because of the caching architecture, this should almost never return null.
		/// </summary>
		/// <param name="ttkey"></param>
		/// <returns>null on no match</returns>
		public static XElement DirectMatch(string ttkey)
			{
			XElement xml = null;
			lock (ttips)
				{
				// TryGetValue throws on a null key; both callers pass only non-empty keys.
				if (!ttips.TryGetValue(ttkey, out xml))
					xml = null;
				}
			return xml;
			}

		/// <summary>
		/// Trigger that editing process of ToolTips
		/// </summary>
		/// <param name="refr"></param>
		/// <param name="gettipkey">if null, will use the Standard approach</param>
		public static void EditToolTipExecuted(DependencyObject refr, Func<FrameworkElement, string> gettipkey)
			{
			if (!IsDeveloper())
				{
				Message.Show("Tooltip edititing available only to a developer");
				return;
				}
			IInputElement dover = Mouse.DirectlyOver;
			if (dover == null)
				{
				Message.Show("Mouse not over an input control");
				return;
				}
			FrameworkElement tdis = dover as FrameworkElement;
			if (tdis == null)
				{
				Message.Show("Mouse was over a control of type " + dover.GetType() + ", but we wanted a FrameworkElement");
				return;
				}
			// The nearest element, itself or a visual ancestor, that has a tooltip is the one
			// edited.
			tdis = tdis.VisualAncestorsOrSelf().OfType<FrameworkElement>().Where(j => j.ToolTip != null).FirstOrDefault();
			if (tdis == null)
				{
				Message.Show("This " + dover.GetType() + " has no tooltip defined, nor do any of its containing controls, so redefining it will not be possible.");
				return;
				}
			if (tdis.ToolTip as Tip == null)
				{
				Message.Show("This control, or its container, has a tooltip that cannot be bound.");
				return;
				}
			if (gettipkey == null) gettipkey = GetToolTipKey;
			string reftipkey = gettipkey(tdis);
			if (string.IsNullOrEmpty(reftipkey))
				{
				Message.Show("This control, or its container, lacks a tooltip key. Type=" + tdis.GetType());
				return;
				}
			// load up the tooltip where it is, if it is already set. In the meantime...
			XElement xml = DirectMatch(reftipkey);
			// Without a stored entry, the version is "0" and the text is null; an entry lacking a
			// ver attribute gives a null version.
			string rn = null, vern = "0";
			if (xml != null)
				{
				rn = xml.Elements("text").Select(t => t.Value).FirstOrDefault();
				vern = xml.Attributes("ver").Select(t => t.Value).FirstOrDefault();
				}
			OnEdit(refr, reftipkey, vern, rn);
			}

		/// <summary>
        /// Determines whether this is a developer
		/// </summary>
		public static Func<bool> IsDeveloper = () => false;

		/// <summary>
		/// Tells whether to ignore a specific border control.
		/// </summary>
		public static Func<DependencyObject, bool> IgnoreBorders = (DependencyObject bholder) => false;

		public static Action<DependencyObject, string, string, string> OnEdit = (DependencyObject a, string b, string c, string d) => { };
		}
	}

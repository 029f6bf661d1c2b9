using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using CT;
using BriveRex;
using Norbelor;
using FormClass;
using MeldeTro;

namespace MelneFen
{
	using Math = System.Math;

	/// <summary>
	/// AgentView's window-side members its other files call and none defines: the hooks the
	/// constructor hands out (debug forms, Ctrl-Q, F2, details of dna inputs, signing, the credit
	/// vendors' profile, login), the circles put up around an activated output, and the place a
	/// Go-to-page finds.
	/// </summary>
	public partial class AgentView
	{
		#region Hooks the constructor hands out

		/// <summary>
		/// "DebugForms": the forms in use listed in a floater, each with its number, the rights
		/// the user's roles give on it and the login using it.
		/// </summary>
		void ShowFormsInUse()
		{
			TrackedJob.InMainThread(() =>
			{
				var sb = new StringBuilder();
				var forms = formmanager == null ? null : formmanager.pull_forminstances.Get();
				foreach (var f in forms ?? new List<FormManager.FormInContext>())
					sb.AppendLine(f.NumberAsForm + "\t" + f + "\trights: " + f.ComputeRights(null) + "\tused by: " + f.WhosUsing(null));
				if (sb.Length == 0) sb.Append("No forms are in use.");
				var tb = new TextBox { Text = sb.ToString(), IsReadOnly = true, Width = 700, Height = 400, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
				ErrorManager.ShowFloater(tb, null, false, null);
			});
		}

		/// <summary>
		/// Ctrl-Q: the calc quality check over the loaded folder's container (over the tracked
		/// calculations alone when no folder is loaded).
		/// </summary>
		async Task CheckCalcQuality()
		{
			var dc = DBForAll?.MyContainer;
			var checker = new CalcQualityChecker(dc, dc == null ? "no folder is loaded" : null);
			await checker.Run();
		}

		/// <summary>
		/// F2: the input of the spot in hand opens for editing: the spot holding the keyboard
		/// focus, else the output last activated.
		/// </summary>
		Task DoF2()
		{
			TrackedJob.InMainThread(() =>
			{
				var fo = Keyboard.FocusedElement as DependencyObject;
				IDocSpot spot = fo as IDocSpot ?? (fo == null ? null : fo.Ancestors().OfType<IDocSpot>().FirstOrDefault()) ?? pullf_clicked.Look as IDocSpot;
				if (spot != null) IDocSpotExtender.DnaInputFromDocSpot(spot);
			});
			return Task.FromResult(0);
		}

		/// <summary>
		/// Render.GetDetails: a dna input with no editor of its own. An issue shows as its
		/// description (who must okay it, when someone must) with a button for its properties;
		/// other kinds are left out (null).
		/// </summary>
		FrameworkElement GetDetails(TorraVio.InputSpec ins)
		{
			var rec = ins == null ? null : ins.otherinput as TorraVio.IssueRec;
			var iss = rec == null ? null : rec.self;
			if (iss == null) return null;
			var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
			var more = new Button { Content = "Properties", Margin = new Thickness(4, 0, 0, 0) };
			more.Click += (s, e) => MelneFenView.issuepanel.DoPopupIssueProperties(iss);
			DockPanel.SetDock(more, Dock.Right);
			row.Children.Add(more);
			string say = iss.Description ?? iss.About;
			if (rec.needok) say += " (to be okayed by " + rec.needokby + ")";
			row.Children.Add(new TextBlock { Text = say, TextWrapping = TextWrapping.Wrap, Foreground = rec.needok ? Brushes.DarkOrange : Brushes.Red });
			return row;
		}

		/// <summary>
		/// SigningBorder.SigningDisabled: no form, a read-only folder, or no sign permission for
		/// the user (IFormInContext.SignPermission) keeps signing off; react is called when what
		/// the permission was read from changes.
		/// </summary>
		bool DisableSigning(Action react, IFormInContext onform)
		{
			if (onform == null) return true;
			var cx = onform.Context;
			if (cx != null && cx.MyContainer != null && cx.MyContainer.IsReadOnly) return true;
			return !onform.SignPermission(react == null ? null : new Handle(react));
		}

		#endregion

		#region Credit vendors' profile and login

		/// <summary>The profile fragment holding the credit vendors' settings of the account.</summary>
		const string CreditProfileElement = "credit.vendors", CreditProfileName = "profile";
		/// <summary>ProfileManager's reload, asked again at each login (another account, another profile).</summary>
		Action creditprofilefreshen;
		/// <summary>The profile waiting to be saved; the edits of one moment go up in one save.</summary>
		XElement creditprofiletosave;
		bool loginmonitorsstarted;

		/// <summary>
		/// ProfileManager.RetrieveProfile: the account's profile fragment from the agent service
		/// (an empty one when it has none, an "error" element when it cannot be had) goes to set;
		/// before a login there is nothing to fetch: the login asks again through freshen.
		/// </summary>
		void ProfileManager_RetrieveProfile(Action freshen, Action<XElement> set)
		{
			creditprofilefreshen = freshen;
			var bb = Web2Connector;
			if (bb == null || bb.AccountIdSync <= 0) return;
			bb.FetchProfile(CreditProfileElement, CreditProfileName, set);
		}

		/// <summary>
		/// ProfileManager.UpdateProfile: the edited profile saved to the account (SetProfile).
		/// Every edit of the document calls this, so a copy waits half a second and the latest is
		/// what is saved.
		/// </summary>
		void ProfileManager_UpdateProfile(XElement profile)
		{
			var bb = Web2Connector;
			if (profile == null || bb == null || bb.AccountIdSync <= 0) return;
			if (Interlocked.Exchange(ref creditprofiletosave, new XElement(profile)) != null) return;
			TrackedJob.RunDelayed(() =>
			{
				var x = Interlocked.Exchange(ref creditprofiletosave, null);
				if (x == null) return;
				bb.CTWebClient.BeginSetProfile(new AsyncScope<bool>(ok => { })
				{
					OnException = ex => ErrorManager.DoMessageNotification("The credit vendors' settings could not be saved: " + ex.Message)
				}, x);
			}, 500);
		}

		/// <summary>
		/// The portal's login (or the constructor, when already logged in): once the view is
		/// hosted, the session's watchers start (the admin role's company filter, the target's
		/// icon and tooltips, the sponsor's state profiles), and the credit vendors' profile is
		/// read again for this account.
		/// </summary>
		void Web2Connector_LoggedIn(object sender, EventArgs e)
		{
			TrackedJob.SchedAfter(() =>
			{
				if (!loginmonitorsstarted)
				{
					loginmonitorsstarted = true;
					if (presenter != null) AdminFilter();
					if (Within != null) HaveNewTarget();
					MonitorCompanySponsor();
				}
				var fresh = creditprofilefreshen;
				if (fresh != null) fresh();
			});
		}

		#endregion

		#region Circles around an activated output

		/// <summary>The circles up now (ClearAdorners takes them down).</summary>
		readonly List<CircleAdorner> circlesshown = new List<CircleAdorner>();

		/// <summary>
		/// A ring drawn around an output that was activated: closed (ClosedCircle) or open,
		/// thicker and red when emphasized. It takes no clicks.
		/// </summary>
		public class CircleAdorner : Adorner
		{
			/// <summary>How far the ring stands off the element.</summary>
			public const double Pad = 8;
			/// <summary>
			/// The area, from the element's top left corner, brought into view with it, so its
			/// ring and a margin show: BringIntoView(Clearance).
			/// </summary>
			public static readonly Rect Clearance = new Rect(-3 * Pad, -3 * Pad, 240, 80);

			readonly bool closed, emphasis;

			public CircleAdorner(UIElement e, IDocSpotExtender.ActivationFlags flags) : base(e)
			{
				closed = (flags & IDocSpotExtender.ActivationFlags.ClosedCircle) != 0;
				emphasis = (flags & (IDocSpotExtender.ActivationFlags.EmphasisGroup | IDocSpotExtender.ActivationFlags.EmphasisSingle)) != 0;
				IsHitTestVisible = false;
			}

			protected override void OnRender(DrawingContext dc)
			{
				var r = new Rect(AdornedElement.RenderSize);
				r.Inflate(Pad, Pad);
				double rx = r.Width / 2, ry = r.Height / 2;
				var c = new Point(r.Left + rx, r.Top + ry);
				var pen = new Pen(emphasis ? Brushes.Red : Brushes.OrangeRed, emphasis ? 3 : 2);
				if (closed)
				{
					dc.DrawEllipse(null, pen, c, rx, ry);
					return;
				}
				// Open: the ring less a gap at its upper right.
				Func<double, Point> at = deg => new Point(c.X + rx * Math.Cos(deg * Math.PI / 180), c.Y - ry * Math.Sin(deg * Math.PI / 180));
				var fig = new PathFigure { StartPoint = at(60), IsClosed = false };
				fig.Segments.Add(new ArcSegment(at(30), new Size(rx, ry), 0, true, SweepDirection.Counterclockwise, true));
				dc.DrawGeometry(null, pen, new PathGeometry(new[] { fig }));
			}
		}

		/// <summary>Takes down every circle put up around activated outputs.</summary>
		void ClearAdorners()
		{
			TrackedJob.InMainThread(() =>
			{
				foreach (var a in circlesshown)
				{
					var layer = AdornerLayer.GetAdornerLayer(a.AdornedElement);
					if (layer != null) layer.Remove(a);
				}
				circlesshown.Clear();
			});
		}

		/// <summary>
		/// An output was activated (ActivateMe): it becomes the one clicked, the earlier circles
		/// come down and one goes round it (round its group for EmphasisGroup; none for a
		/// PlainVisit), a tab or mouse activation gives it the keyboard focus, and its input is
		/// built (BoundInputActivate).
		/// </summary>
		Task Output_OutputClicked(FrameworkElement fe, IDocSpotExtender.ActivationFlags flags)
		{
			pullf_clicked.Set(fe);
			ClearAdorners();
			if ((flags & IDocSpotExtender.ActivationFlags.PlainVisit) == 0)
			{
				var around = (flags & IDocSpotExtender.ActivationFlags.EmphasisGroup) != 0 ? (VisualTreeHelper.GetParent(fe) as FrameworkElement ?? fe) : fe;
				var layer = AdornerLayer.GetAdornerLayer(around);
				if (layer != null)
				{
					var ring = new CircleAdorner(around, flags);
					layer.Add(ring);
					circlesshown.Add(ring);
				}
			}
			if ((flags & (IDocSpotExtender.ActivationFlags.TabPressed | IDocSpotExtender.ActivationFlags.MousePressed | IDocSpotExtender.ActivationFlags.Controlled)) != 0 && fe.Focusable)
				fe.Focus();
			return BoundInputActivate(fe, flags);
		}

		#endregion

		#region Go to a form or page

		/// <summary>What the user clicked last to get somewhere (an output, or the issues' manager).</summary>
		PullField<object> pullf_clicked = new PullField<object>();

		/// <summary>The place PrimaryPass found: the form, and its page (0: the form's own).</summary>
		IFormInContext foundplaceform;
		int foundplacepage;

		/// <summary>
		/// The first pass of a Go-to (pass names it in the log): fandp is a form's number among the
		/// forms in use, else a page of the form on screen. The place found is kept for NextPage;
		/// false when there is none (a user's request that finds none is logged).
		/// </summary>
		bool PrimaryPass(string pass, int fandp, PageLoad how, IHandle m)
		{
			foundplaceform = null;
			foundplacepage = 0;
			var cur = pullf_currentformshowing.Get(m);
			var forms = formmanager == null ? null : formmanager.pull_forminstances.Get(m);
			// The form on screen wins over the same form in another context.
			var form = forms == null ? null : forms.Where(f => f.NumberAsForm == fandp).OrderBy(f => (object)f == cur ? 0 : 1).FirstOrDefault();
			if (form != null)
			{
				foundplaceform = form;
				return true;
			}
			var pages = TrackedJob.GetInMainThread(() => PageSource.Pages == null ? new List<int>() : PageSource.Pages.Select(p => p.PageNumber).ToList());
			if (cur != null && pages.Contains(fandp))
			{
				foundplaceform = cur;
				foundplacepage = fandp;
				return true;
			}
			if (how == PageLoad.UserInitiated && !m.Indeterminate)
				ErrorManagement.WriteToLog(pass + ": no form or page " + fandp + "\r\n");
			return false;
		}

		/// <summary>
		/// How far the view turns to the place found: 1 brings the Pages tab forward, 2 also gives
		/// the page the keyboard focus; 0 leaves the view as it is.
		/// </summary>
		void PresentDataTab(int level)
		{
			if (level <= 0) return;
			TrackedJob.InMainThread(() =>
			{
				PresentTab(DataTab);
				if (level >= 2) FormSV.Focus();
			});
		}

		/// <summary>
		/// Shows the place PrimaryPass found (with advance, the page after the one on screen):
		/// its form becomes the current form (loaded into the form page), and its page is selected in the page list and shown.
		/// </summary>
		void NextPage(IHandle m, bool advance)
		{
			var fic = foundplaceform ?? pullf_currentformshowing.Get(m);
			if (fic == null) return;
			int page = advance ? pull_currentpage.Get(m) + 1 : foundplacepage;
			TrackedJob.InMainThread(() =>
			{
				if (fic is FormManager.FormInContext loads) OnGotoFormInContext(loads);
				else CurrentForm = fic;
				if (page < 1) return;
				var pi = PageSource.Pages == null ? null : PageSource.Pages.FirstOrDefault(p => p.PageNumber == page);
				if (pi != null) pi.IsSelected = true;
				if (fic.AsAttachment != null) ImagePager.PageNumber = page - 1;
				else MyFormPage.PageNumber = page;
			});
		}

		/// <summary>
		/// Keeps the place on screen (folder, form, page) in the program's settings under
		/// "SuspendRestore", to come back to after the program is suspended or restarted.
		/// </summary>
		void SaveSuspendRestore()
		{
			var f = pullf_currentlyloaded.Look;
			var fic = pullf_currentformshowing.Look;
			if (f == null || f == NoneLoaded || fic == null) return;
			WriteRegistry("SuspendRestore", new XElement("place", new XAttribute("folder", f.UUIDAbs.ToString("N")),
				new XAttribute("form", fic.NumberAsForm), new XAttribute("page", pull_currentpage.Get())).ToString());
		}

		/// <summary>
		/// The data context of the form on screen; Validate(m) reads it under m and checks it is
		/// not left dirty.
		/// </summary>
		ViewContextPull pull_viewcontext
		{
			get
			{
				if (viewcontextpull == null)
					viewcontextpull = new ViewContextPull { generate = m => { var f = pullf_currentformshowing.Get(m); return f == null ? null : f.Context; } };
				return viewcontextpull;
			}
		}
		ViewContextPull viewcontextpull;

		internal class ViewContextPull : PullProperty<CTDataProviderBase>
		{
			public void Validate(IMarkDirty m)
			{
				Get(m);
				if (!Indeterminate) Validate();
			}
		}

		#endregion

		public partial class CalcQualityChecker
		{
			/// <summary>
			/// One check: every object of the container, each calculated value of it left stale
			/// (ICleanCalc.NeedsCleaning) listed under the object, then the other tracked
			/// calculations; each stale one's recalculation waits for "Make Corrections". Closing
			/// the floater stops it.
			/// </summary>
			public async Task Run()
			{
				runagain.IsEnabled = false;
				repair.Visibility = Visibility.Collapsed;
				detail.Clear();
				corrections = new OneShotEvent();
				var seen = new HashSet<ICleanCalc>();
				objects = (IDataContainerHelper.Get<object[]>(core, "AllObjects") ?? new object[0]).OfType<ObjNode>().ToList();
				allpulls = PullPropTracking.Snapshot();
				int stale = 0;
				obi = 0;
				foreach (var on in objects)
				{
					if (cancan.IsCancellationRequested) return;
					obi++;
					obname = on.ToString();
					incontext = null;
					List<DatNode> dns;
					using (new betterlock(on.datnodes))
						dns = on.datnodes.Values.ToList();
					await SetProgress(dns.Count + " values");
					foreach (var dn in dns)
					{
						var pv = dn.pull_value;
						if (pv == null || !seen.Add(pv) || !pv.NeedsCleaning) continue;
						stale++;
						corrections.Add(pv.CleanCalc);
						await SetResults("  " + dn.fullkey + ": stale");
					}
				}
				obname = "other calculations";
				incontext = null;
				await SetProgress(allpulls.Length + " tracked");
				foreach (var p in allpulls)
				{
					if (cancan.IsCancellationRequested) return;
					if (!seen.Add(p) || !p.NeedsCleaning) continue;
					stale++;
					corrections.Add(p.CleanCalc);
					await SetResults("  " + p + ": stale");
				}
				progress.Text = stale + " stale calculations in " + objects.Count + " objects and " + allpulls.Length + " tracked calculations.";
				repair.IsEnabled = true;
				repair.Visibility = stale > 0 ? Visibility.Visible : Visibility.Collapsed;
				runagain.IsEnabled = true;
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CT;
using BriveRex;

namespace MelneFen
{
	/// <summary>
	/// AgentView's form navigation and issue answering: going to a spot of a page by its ords, bringing a
	/// form up, and the input an issue's answer is given in (an elevated-policy outline or DNA values).
	/// </summary>
	public partial class AgentView
	{
		/// <summary>
		/// Activates the first spot of page pg (of the form showing) whose ord is one of the strings in ord,
		/// tried in their order; other entries of ord (the issue that asked) are passed over. FailArgs: no
		/// page or no ord; PageMissing: the page list lacks the page yet; PageChange: the page was asked for
		/// and the call must come again once it shows; FailMatch: no spot has the ords; FailDelay: the spot
		/// is hidden; FailActivate: activation refused it.
		/// </summary>
		async Task<GFFPOResult> GotoFirstFormPageOrd(int pg, List<object> ord, IDocSpotExtender.ActivationFlags flag)
		{
			if (!TrackedJob.IsInMainThread())
			{
				var done = new TaskCompletionSource<GFFPOResult>();
				TrackedJob.InMainThread(async () => done.TrySetResult(await GotoFirstFormPageOrd(pg, ord, flag)));
				return await done.Task;
			}
			var ords = (ord ?? new List<object>()).OfType<string>().Where(o => !string.IsNullOrEmpty(o)).ToList();
			if (pg <= 0 || !ords.Any()) return GFFPOResult.FailArgs;
			var pages = PageListBox.PageSource.Pages;
			if (pages == null || !pages.Any(p => p.PageNumber == pg)) return GFFPOResult.PageMissing;
			if (await makepage(pg)) return GFFPOResult.PageChange;
			var spots = ((DependencyObject)MyFormPage).Descendants().Concat(((DependencyObject)ImagePager).Descendants())
				.OfType<IDocSpot>().Distinct().ToList();
			IDocSpot best = null;
			foreach (var o in ords)
			{
				best = spots.FirstOrDefault(s => s.MainFPO != null && s.MainFPO.p == pg && s.MainFPO.ord == o);
				if (best != null) break;
			}
			if (best == null) return GFFPOResult.FailMatch;
			if (!best.IsVisible) return GFFPOResult.FailDelay;
			return await ActivateMe(best, flag) ? GFFPOResult.Success : GFFPOResult.FailActivate;
		}

		/// <summary>
		/// Brings the form up in the Pages tab as the current form: a live form in the form page, a
		/// finished form's image in the image pager (its Url the address XPSReader2 loaded the image
		/// under, once the image is fetched). Those waiting on AchievedPage are told when its page has
		/// shown (FormPage_PageReady), or at once when no page is to load. Asking for XpsReady fetches the image.
		/// </summary>
		void OnGotoFormInContext(FormManager.FormInContext fic)
		{
			if (fic == null) return;
			TrackedJob.InMainThread(async () =>
			{
				PresentTab(DataTab);
				CurrentForm = fic;
				PageSource.FormBase = fic;
				bool reloads = false;
				var image = fic.AsAttachment;
				MyFormPage.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
				ImagePager.Visibility = image == null ? Visibility.Collapsed : Visibility.Visible;
				if (image == null)
				{
					reloads = !string.IsNullOrEmpty(Target) && fic.NumberAsForm > 0 && (MyFormPage.Target != Target || MyFormPage.FormNumber != fic.NumberAsForm);
					MyFormPage.FIC = fic;
					MyFormPage.Target = Target;
					MyFormPage.FormNumber = fic.NumberAsForm;
				}
				if (!reloads) AchievedPage.Fire();
				if (image == null) return;
				if (await new SyncEvalPull<bool>(m => image.Pull(m, "XpsReady") as bool? == true) { AllowDefault = false }.Get(TimeSpan.FromSeconds(20)) && CurrentFormSync == fic)
					ImagePager.Url = (image.Xps as XpsDoc)?.Uri?.AbsoluteUri;
			});
		}

		/// <summary>
		/// Shows the DNA outline of an issue's answer (the nested N elements of its About) as input over the
		/// issue's context; whether the answer was given shows later, so the adorners stay while it is up.
		/// </summary>
		void SetDNAValues(XElement dna, bool inmain, Func<CTDataProviderBase> incontext)
		{
			TrackedJob.InMainThread(async () =>
			{
				var cx = incontext == null ? null : incontext();
				var rendering = dna == null || cx == null ? null : await TorraVio.Render.AsXAMLTree(dna, inmain, true, true);
				if (rendering == null)
				{
					ClearAdorners();
					Message.Show("The input for this answer could not be built.");
					return;
				}
				rendering.Margin = new Thickness(BriveRex.Standard.LineHeight, 0, 0, 0);
				var content = new ScrollViewer() { IsTabStop = false, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rendering, DataContext = cx };
				MainDataStack?.ReplaceDataView(content);
				PresentTab(DataTab);
			});
		}

		/// <summary>
		/// The elevated-policy input found for an issue's About (InputPoints.FromAbout): Take is the derived
		/// outline the user is to answer in; null when the About leads to no block.
		/// </summary>
		internal class PolicyInfo
		{
			public Policy.InputPoints Take { get; private set; }

			public static implicit operator PolicyInfo(Policy.InputPoints ip)
			{
				return ip == null ? null : new PolicyInfo { Take = ip };
			}
		}

		/// <summary>
		/// What the user is asked to do next: Proposed is the input proposed (an answer's outline); setting
		/// Shift moves the view to it, shown over the loaded folder in the Pages tab.
		/// </summary>
		internal static class BusinessActivityMonitor
		{
			public static Policy.InputPoints Proposed { get; set; }

			public static bool Shift
			{
				set
				{
					var take = Proposed;
					if (!value || take == null) return;
					TrackedJob.InMainThread(() =>
					{
						var view = Repository.InProcess.Get<AgentView>("AgentView");
						if (view == null) return;
						var content = new Policy.fullinput() { InputPoints = take, Flatten = true, DataContext = DBForAll };
						content.inputcloser.IsEnabled = true;
						view.MainDataStack?.ReplaceDataView(content);
						view.PresentTab(view.DataTab);
					});
				}
			}
		}
	}
}

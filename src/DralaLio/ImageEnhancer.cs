using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using CT;
using BriveRex;
using FormClass;

namespace DralaLio
{
	/// <summary>
	/// The layer drawn over one page of a form: its data context is the form's signature
	/// snapshot, and it places a SigningBorder on each signature spot of its page. The spots find
	/// it through the inherited Owner property and read from it the repository, the chosen
	/// roles and the form. ContentReady is raised once every spot shows its current face.
	/// </summary>
	public class ImageEnhancer : Grid
	{
		public static readonly DependencyProperty OwnerProperty = DependencyProperty.RegisterAttached("Owner", typeof(ImageEnhancer), typeof(ImageEnhancer),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

		public PullField<bool> pullf_topaper = new PullField<bool>();
		public PullField<bool> pullf_showneed = new PullField<bool>();
		PullField<XElement> pullf_signshot = new PullField<XElement>();
		public PullProperty<Repository> pull_repos = new PullProperty<Repository>();
		public PullProperty<IEnumerable<RoleCh>> pull_chosen = new PullProperty<IEnumerable<RoleCh>>();
		public PullProperty<bool> pull_isemployee = new PullProperty<bool>();
		public PullProperty<bool> pull_troubled = new PullProperty<bool>();
		public PullProperty<IFormInContext> pull_ifm = new PullProperty<IFormInContext>();
		public PullProperty<CTDataProviderBase> pull_context = new PullProperty<CTDataProviderBase>();

		public event EventHandler<EventArgs> ContentReady;
		bool contentraised;

		public ImageEnhancer()
		{
			SetValue(OwnerProperty, this);
			pullf_topaper.MainThreadNotify = MarkDirty.DoNothing;
			pullf_showneed.MainThreadNotify = MarkDirty.DoNothing;
			pullf_signshot.MainThreadNotify = MarkDirty.DoNothing;
			pull_context.generate = m => Top(m)?.Annotation<CTDataProviderBase>();
			pull_context.MainThreadNotify = MarkDirty.DoNothing;
			pull_ifm.generate = m => Top(m)?.Annotation<IFormInContext>();
			pull_ifm.MainThreadNotify = MarkDirty.DoNothing;
			pull_repos.generate = m => pull_context.Get(m)?.Session ?? Repository.InProcess;
			pull_repos.MainThreadNotify = MarkDirty.DoNothing;
			pull_chosen.generate = compute_chosen;
			pull_chosen.MainThreadNotify = MarkDirty.DoNothing;
			pull_isemployee.generate = m => pull_chosen.Get(m).Any(r => r.employee);
			pull_isemployee.MainThreadNotify = MarkDirty.DoNothing;
			pull_troubled.generate = m => { var f = pull_ifm.Get(m); return f != null && f.Trouble != TroubleCode.None; };
			pull_troubled.MainThreadNotify = MarkDirty.DoNothing;
			DataContextChanged += (s, e) => Build();
			LayoutUpdated += CheckReady;
		}

		/// <summary>Paper output: no sign buttons, no red borders, no edit menu; unsigned spots show as needed.</summary>
		public bool ToPaper { get { return pullf_topaper.Look; } set { pullf_topaper.Set(value); pullf_showneed.Set(value); } }

		int pageindex;
		/// <summary>The page shown, from 0; signature spots number their pages from 1.</summary>
		public int PageIndex { get { return pageindex; } set { pageindex = value; Build(); } }

		XElement Top(IMarkDirty m)
		{
			var x = pullf_signshot.Get(m);
			while (x != null && x.Parent != null) x = x.Parent;
			return x;
		}

		IEnumerable<RoleCh> compute_chosen(IMarkDirty m)
		{
			var repos = pull_repos.Get(m);
			var pres = repos == null ? null : repos.Get<RolesPresentation>("RoleCh");
			if (pres == null) return new RoleCh[0];
			return pres.GetChosen(m);
		}

		void Build()
		{
			var shot = DataContext as XElement;
			pullf_signshot.Set(shot);
			Children.Clear();
			contentraised = false;
			if (shot == null) return;
			foreach (var s in shot.DescendantsAndSelf("sign").Where(x => SignData.From(x).pagenumber == pageindex + 1))
				Children.Add(new SigningBorder { DataContext = SignRec.From(s) });
		}

		void CheckReady(object sender, EventArgs e)
		{
			if (contentraised || !IsLoaded) return;
			if (!Children.OfType<IImageEnhancement>().All(c => c.Ready)) return;
			contentraised = true;
			ContentReady?.Invoke(this, EventArgs.Empty);
		}
	}
}

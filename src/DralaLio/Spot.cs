/*
 * A spot is a hover-highlighted border over a form image whose state is held in pull fields and
 * pull properties. The fields are set from outside: the owner property, the show-off property,
 * mouse enter and leave, the data context and the ordinal. The computed properties read those
 * fields and the owner's own pulls through the IMarkDirty passed to their generators. NormalBrush
 * and Ordinal hand their changes to PropertyChanged, so WPF bindings follow them. The IDocSpot
 * members answer from the same pulls, with 0 or null when no owner, form or page data is present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using CT;
using BriveRex;

namespace DralaLio
{
	/// <summary>
	/// A spot of a page drawn over a form image by its ImageEnhancer (found through the inherited
	/// Owner property): it places itself at a box of the page, knows its form, page and ordinal,
	/// its data context (the folder), developer display and trouble, and takes the issue menu of
	/// a document spot. Subclasses build their faces in ProcessDataContext and Pulls.
	/// </summary>
	public class Spot : Border, IDocSpot, INotifyPropertyChanged
	{
		/// <summary>
		/// Set only from OnPropertyChanged when the owner property changes; pull_within just
		/// mirrors it, so the owner's pulls are reached through one property.
		/// </summary>
		protected PullField<ImageEnhancer> pullf_within = new PullField<ImageEnhancer>();
		protected PullProperty<ImageEnhancer> pull_within = new PullProperty<ImageEnhancer>();
		protected PullField<string> pullf_ordinal = new PullField<string>();
		protected PullField<object> pullf_datacontext = new PullField<object>();
		protected PullField<bool> pullf_mouseover = new PullField<bool>();
		PullField<Output.ShowMode> pullf_showoff = new PullField<Output.ShowMode>();
		protected PullProperty<CTDataProviderBase> pull_context = new PullProperty<CTDataProviderBase>();
		protected PullProperty<bool> pull_devdisplay = new PullProperty<bool>();
		protected PullProperty<TroubleCode> pull_trouble = new PullProperty<TroubleCode>();
		protected PullProperty<Brush> pull_normalbrush = new PullProperty<Brush>();
		public PullProperty<bool> pull_canedit = new PullProperty<bool>();

		public Spot()
		{
			// Pulls runs before the binding below, so NormalBrush already has its generator when
			// the binding first reads it.
			Pulls();
			// The background follows NormalBrush only because pull_normalbrush raises
			// "NormalBrush" through PropertyChanged; the binding has no other way to learn of a
			// change.
			SetBinding(BackgroundProperty, new System.Windows.Data.Binding("NormalBrush") { Source = this, Mode = System.Windows.Data.BindingMode.OneWay });
			// Hovering sets this field, which compute_normalbrush reads, giving LightGreen while
			// the mouse is over the spot and Transparent otherwise.
			MouseEnter += (s, e) => pullf_mouseover.Set(true);
			MouseLeave += (s, e) => pullf_mouseover.Set(false);
			// The field is set before the hook runs, so a subclass's ProcessDataContext already
			// sees the new value.
			DataContextChanged += (s, e) => { pullf_datacontext.Set(e.NewValue); ProcessDataContext(); };
		}

		protected virtual void Pulls()
		{
			pullf_within.MainThreadNotify = MarkDirty.DoNothing;
			// Only Ordinal and NormalBrush have notify hooks that raise PropertyChanged; every
			// other pull has a hook that does nothing.
			pullf_ordinal.MainThreadNotify = () => _Raise("Ordinal");
			pullf_datacontext.MainThreadNotify = MarkDirty.DoNothing;
			pullf_mouseover.MainThreadNotify = MarkDirty.DoNothing;
			pullf_showoff.MainThreadNotify = MarkDirty.DoNothing;
			pull_within.generate = m => pullf_within.Get(m);
			pull_within.MainThreadNotify = MarkDirty.DoNothing;
			// Null when the spot has no owner yet; it changes once the owner property arrives.
			pull_context.generate = m => pull_within.Get(m)?.pull_context.Get(m);
			pull_context.MainThreadNotify = MarkDirty.DoNothing;
			pull_devdisplay.generate = compute_devdisplay;
			pull_devdisplay.MainThreadNotify = MarkDirty.DoNothing;
			// With no owner or no form, the trouble is None.
			pull_trouble.generate = m => { var f = pull_within.Get(m)?.pull_ifm.Get(m); return f == null ? TroubleCode.None : f.Trouble; };
			pull_trouble.MainThreadNotify = MarkDirty.DoNothing;
			pull_normalbrush.generate = compute_normalbrush;
			pull_normalbrush.MainThreadNotify = () => _Raise("NormalBrush");
			pull_canedit.generate = compute_canedit;
			pull_canedit.MainThreadNotify = MarkDirty.DoNothing;
		}

		protected virtual void ProcessDataContext() { }

		/// <summary>Editable only on screen, on a form whose workflow step is open (live, corrected or always editable).</summary>
		bool compute_canedit(IMarkDirty m)
		{
			var ie = pull_within.Get(m);
			// A set pullf_topaper on the owner makes the spot read-only, whatever the form's
			// state.
			if (ie == null || ie.pullf_topaper.Get(m)) return false;
			var f = ie.pull_ifm.Get(m);
			if (f == null) return false;
			var st = f._State;
			return st == FormClass.WorkFlowState.Live || st == FormClass.WorkFlowState.LiveCorrected || st == FormClass.WorkFlowState.EditForever;
		}

		/// <summary>Run by a subclass once its data context is placed: the spot's pulls read it again.</summary>
		protected void _Common()
		{
			pull_context.SetDirty();
			pull_trouble.SetDirty();
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Casting with "as" turns an owner of another type, or a cleared owner, into null, and
			// each pull that depends on it then falls back.
			if (e.Property == ImageEnhancer.OwnerProperty) pullf_within.Set(e.NewValue as ImageEnhancer);
			else if (e.Property == Output.ShowOffProperty) pullf_showoff.Set((Output.ShowMode)e.NewValue);
		}

		bool compute_devdisplay(IMarkDirty m)
		{
			var so = pullf_showoff.Get(m);
			// Every show mode other than Normal and Live counts as developer display.
			return so != Output.ShowMode.Normal && so != Output.ShowMode.Live;
		}

		/// <summary>
		/// A spot's record with an error shows that error; an unsigned one shows "Signature
		/// Needed" when the owner asks for needs to be shown.
		/// </summary>
		protected string compute_errortext(IMarkDirty m)
		{
			// Data contexts that are not a SignRec give no error text at all.
			var s = pullf_datacontext.Get(m) as SignRec;
			if (s == null) return null;
			// A record's error is checked first, so it is shown even when the record is signed.
			if (s.pull_haserror.Get(m)) return s.pull_error.Get(m);
			if (s.pull_issigned.Get(m)) return null;
			var ie = pull_within.Get(m);
			if (ie != null && ie.pullf_showneed.Get(m)) return "Signature Needed";
			return null;
		}

		protected virtual Brush compute_normalbrush(IMarkDirty m)
		{
			return pullf_mouseover.Get(m) ? Brushes.LightGreen : Brushes.Transparent;
		}
		public Brush NormalBrush { get { return pull_normalbrush.Get(); } }

		public virtual bool Signs { get { return false; } }

		/// <summary>
		/// Setting the ordinal raises "Ordinal" through the field's notify hook. Reading it passes
		/// null, so no dependency is recorded.
		/// </summary>
		public string Ordinal { get { return pullf_ordinal.Get(null); } set { pullf_ordinal.Set(value); } }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void _Raise(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

		#region IDocSpot
		/// <summary>
		/// 0 when there is no owner or no form. For example, a spot that has not yet been placed
		/// reports form 0.
		/// </summary>
		public int FormNumber { get { var f = pull_within.Get(null)?.pull_ifm.Get(null); return f == null ? 0 : f.NumberAsForm; } }
		/// <summary>
		/// Only SignData contexts carry a page; any other context gives page 0.
		/// </summary>
		public int PageNumber { get { var s = pullf_datacontext.Look as SignData; return s == null ? 0 : s.pagenumber; } }
		public FormPageOrd MainFPO { get { return new FormPageOrd(null, FormNumber, PageNumber, Ordinal); } }
		public CTDataProviderBase Context { get { return pull_context.Get(null); } }
		public int Global { get { return (int)GetValue(Output.GlobalProperty); } }
		/// <summary>
		/// A new empty set is built on each read, so additions made by a caller are lost.
		/// </summary>
		public HashSet<string> Physms { get { return new HashSet<string>(); } }
		public XElement BoundToGlobal
		{
			get { return this._GetBoundTree(null, Global); }
			set { using (new MTWaits()) this._SetBoundTree(Global, value); }
		}
		public XElement BoundToFPO
		{
			get { return this._GetBoundTree(null, MainFPO); }
			set { using (new MTWaits()) this._SetBoundTree(MainFPO, value); }
		}
		public XElement BoundToDNA { get { return this._GetBoundDNA(null, MainFPO); } }
		/// <summary>
		/// The first non-null tree wins, in this order: DNA, then the form-page-ordinal tree, then
		/// the global one.
		/// </summary>
		public XElement BoundOutline { get { return BoundToDNA ?? BoundToFPO ?? BoundToGlobal; } }
		public bool Affected { get; set; }
		public void EndAffected(object token) { this._EndAffected(token); }
		public bool IsBlue { get { return false; } }
		public FrameworkElement ContextMenuAnchor { get { return this; } }
		public MenuItem IssueMenu { get; set; }
		public string Prompt { get { return Ordinal; } }
		public string DataName { get { return Compliance.GetDataName(this); } }
		public Output.BlueCast MyType { get { return Output.BlueCast.String; } }
		public string ItemStream { get { return null; } }
		public int TIndex { get { return IDocSpotExtender.EffectiveTIndex(null, this); } }
		public bool ConcealMe { get { return false; } }
		/// <summary>
		/// Subscriptions are discarded, so handlers added here are never called.
		/// </summary>
		public event Action OnGotGlobal { add { } remove { } }
		public string TotalIssues { get { return IDocSpotExtender.GetIssueCount(null, string.Empty, this); } }
		public TextBox LiveTextBox { get { return null; } }
		/// <summary>
		/// Only three names are answered, and all others give null. Context and Ordinal are read
		/// through m, so the caller is told when they change; MainFPO is rebuilt on each call
		/// without recording a dependency.
		/// </summary>
		public object Pull(IMarkDirty m, string name)
		{
			switch (name)
			{
				case "MainFPO": return MainFPO;
				case "Context": return pull_context.Get(m);
				case "Ordinal": return pullf_ordinal.Get(m);
			}
			return null;
		}
		#endregion
	}
}

/*
 * Hosts an input-points tree in a tree view (InputMaster), or a flattened view where the
 * blockstacker list shows one node's content items. It keeps every top-level node's context in
 * step with this control's DataContext, and mirrors the current doc spot as the only IDocSpot
 * annotation on InputPoints.ip. After the tree first loads, a queued job picks the flat or the
 * tree layout. The jump command searches for the next anchor off the UI thread, then opens the
 * found node level by level using the NeededExpandOrCreate sentinel. Focus in flat mode waits
 * until the first right-side container exists, is visible and has height.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FocusInputDesign;
using CT;
using BriveRex;
using CommonExtensions;

namespace Policy
{
	
	/// <summary>
	/// Interaction logic for fullinput.xaml
	/// </summary>
	public partial class fullinput : System.Windows.Controls.UserControl
	{
		public bool doautoclose=false;

		public fullinput()
		{
			this.InitializeComponent();
			// Seeds the pull field with the current value because CheckFlatten reads it from a job
			// that may run off the UI thread, where the dependency property cannot be read.
			pullf_inputpoints.Set(InputPoints);
			DataContextChanged+=fullinput_DataContextChanged;

			CommandBindings.Add(new System.Windows.Input.CommandBinding(System.Windows.Input.ApplicationCommands.New,insertnewlistobject));
		}
		
		// ADD A BLANK ENTRY TO A LIST
		async void insertnewlistobject(object sender,System.Windows.Input.ExecutedRoutedEventArgs args)
		{
			// Only the "InputListItem" parameter is handled, and only from a Button or
			// PassiveButton source.
			if(args.Parameter==null||args.Parameter.ToString()!="InputListItem") return;
			var btn=args.OriginalSource as System.Windows.Controls.Button;
			if(btn==null)
			{
				var b2=args.OriginalSource as PassiveButton;
				if(b2==null) return;
			}
			
			var inode=InputMaster.SelectedItem as InputPoints.IPNode;
			if(inode==null) return;
			// A list item stands for its list, so the command acts on the parent; only list
			// references react, through Pushed.
			if(inode.IsListItem) { inode=inode.Parent; if(inode==null) return; }
			if(inode.IsListRef) {
				await inode.Pushed();
				return;
			}
		}

		public BriveRex.IDocSpot CurrentDocSpot
		{
			get { return _curdocspot; }
			// Replaces any earlier IDocSpot annotation, so at most one stays on ip; null just
			// clears it. InputPointsChanged re-applies the spot when ip's owner changes.
			set { _curdocspot=value;
				if(InputPoints!=null&&InputPoints.ip!=null) {
					InputPoints.ip.RemoveAnnotations<BriveRex.IDocSpot>();
					if(_curdocspot!=null) InputPoints.ip.AddAnnotation(_curdocspot);
				}
			}
		}

		BriveRex.IDocSpot _curdocspot=null;

		public static DependencyProperty InputPointsProperty=DependencyProperty.Register("InputPoints",typeof(InputPoints),typeof(fullinput),new PropertyMetadata(null,oninputpointschanged));

		public InputPoints InputPoints
		{
			get { return GetValue(InputPointsProperty) as InputPoints; }
			set { SetValue(InputPointsProperty,value); }
		}

		internal static void oninputpointschanged(DependencyObject obj,DependencyPropertyChangedEventArgs e)
		{
			var f=obj as fullinput; if(f!=null) f.InputPointsChanged(e.OldValue as InputPoints,e.NewValue as InputPoints); 
		}

		private PullField<InputPoints> pullf_inputpoints = new PullField<InputPoints>();
		
		// NEW INPUT POINTS SET.. MONITOR THE TOP-LEVEL ITEMS COLLECITON FOR ADDS/REMOVES
		void InputPointsChanged(InputPoints was,InputPoints noware)
		{
			// Keeps the pull field in step with the property for later background reads.
			pullf_inputpoints.Set(noware);
			// Detaching from the old instance stops it from calling maintaincontext and ForceOpen
			// on this control after the switch.
			if(was!=null) {
				was.TopLevelItems.RemoveHandler(maintaincontext);
				was.AutoSelectDetected-=ForceOpen;
			}
			if(noware!=null) {
				noware.TopLevelItems.AddHandler(maintaincontext);
				noware.AutoSelectDetected+=ForceOpen;
			}
			if(noware!=null) {
				if(noware.ip!=null) {
					noware.ip.RemoveAnnotations<BriveRex.IDocSpot>();
					if(CurrentDocSpot!=null) noware.ip.AddAnnotation(CurrentDocSpot);
				}
				// Existing top-level items get the context now; maintaincontext covers later
				// additions and fullinput_DataContextChanged covers later DataContext changes.
				if(noware.TopLevelItems!=null) foreach(var i in noware.TopLevelItems) i.ChangeContext(DataContext);
			}
			InputMaster.DataContext=noware; 
		}
		
		// NEW INPUT POINTS TOP-LEVEL ITEM ADDED.... SET DATACONTEXT OF ITEM TO THE WINDOW DATACONTEXT
		void maintaincontext(object sender,System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Removes and resets carry no new items, so there is nothing to set.
			if(e.NewItems==null) return;
			foreach(var c in e.NewItems.OfType<InputPoints.IPNode>()) {
				c.ChangeContext(DataContext);
			}
		}
		
		// DATACONTEXT CHANGED.... SET DATACONTEXT OF TOP-LEVEL ITEMS TO THE WINDOW DATACONTEXT
		void fullinput_DataContextChanged(object sender,DependencyPropertyChangedEventArgs e)
		{
			var ip=InputPoints;
			if(ip!=null) foreach(var d in ip.TopLevelItems) d.ChangeContext(DataContext);
		}
		
		// ADD BUTTONS CLICKED
		async void addremoveclicked(object sender,RoutedEventArgs e)
		{
			var fe=sender as FrameworkElement; if(fe==null) return;
			var n=fe.DataContext as InputPoints.IPNode; if(n==null) return;
			await n.Pushed();
		}
		
		// COPY DESIGN
		void CopyDesign(object sender,RoutedEventArgs e)
		{
			var fe=sender as FrameworkElement; if(fe==null) return;
			var n=fe.DataContext as InputPoints.IPNode; if(n==null) return;
			var dr=n.driver; if(dr==null) return;
			FocusInputDesign.Clipboard.Board.ClippedOutline=new XElement(dr);
		}
		
		// EXPLAIN RULES
		async void ExplainRules(object sender,RoutedEventArgs e)
		{
			var fe=sender as FrameworkElement; if(fe==null) return;
			var n=fe.DataContext as InputPoints.IPNode; if(n==null) return;
			var s=await n.ExplainRuledOut(); if(string.IsNullOrWhiteSpace(s)) return;
			Message.Show(s);
		}


		public bool Flatten { get { return flatten; } set { if(Flatten==value) return; flatten=value; } } bool flatten=false;

		bool reloaded=false;
		void treeloaded(object senderx,RoutedEventArgs ebba)
		{
			// Loaded can fire again when the control is re-attached; this guard makes the setup
			// run once.
			if(reloaded) return;
			reloaded=true;
			if(Input.GetTurtle(this)) {
				fullinputstacker.Margin=new Thickness(0);
				ScrollViewer.SetHorizontalScrollBarVisibility(InputMaster,ScrollBarVisibility.Hidden);
			}
			// tloaded needs item containers, which the tree only has after generating them, so it
			// is queued instead of called here.
			TrackedJob.SchedBackground(tloaded);
		}

		void tloaded()
		{
			var ctainer=InputMaster.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
			if(ctainer!=null) { ctainer.IsSelected=true; ctainer.IsExpanded=true; }
			// Tree mode takes the 50/50 split at once; flat mode shows the checking message while
			// CheckFlatten decides on a job.
			if(!Flatten) VisionGrid.SetFifty50(blockstacker,true);
			else {
				checkingmsg.Visibility=Visibility.Visible;
				TrackedJob.RunAsync(CheckFlatten);
			}
		}
		
		// DETERMINE IF THE INPUT TREE SHOULD BE FLATTENED OUT
		void CheckFlatten()
		{
			try{
				if(!Flatten) return;
				var ip=pullf_inputpoints.Get(); if(ip==null) return;
				// NotRequired flattens with no node (empty right side), CanTurtle and CanFlatten
				// flatten onto the preferred start node, and any other approach keeps the tree.
				switch(ip.pull_useapproach.Get()) {
					case InputApproach.NotRequired:
						MakeFlat(null);
						break;
					case InputApproach.CanTurtle: case InputApproach.CanFlatten:
						var ss=ip.pull_preferredstart.Get();
						MakeFlat(ss);
						break;
					default: MakeTree(); break;
				}
			}finally{ TrackedJob.SchedBackground(DoneChecking); }
		}
		
		void DoneChecking() {
			checkingmsg.Visibility=Visibility.Collapsed;
		}
		
		// MAKE FLAT
		void MakeFlat(InputPoints.IPNode ipnode)
		{
			// May be reached from the background job; it re-queues itself because everything below
			// touches UI elements.
			if(!TrackedJob.IsInMainThread.Invoke()) { TrackedJob.SchedAfter(()=>MakeFlat(ipnode)); return; }
			if(ipnode==null) blockstacker.ItemsSource=null; else {
				// One-way binding, so the right side follows later changes to the node's
				// ContentItems.
				blockstacker.SetBinding(ItemsControl.ItemsSourceProperty,new System.Windows.Data.Binding("ContentItems"){ Source=ipnode, Mode=System.Windows.Data.BindingMode.OneWay });
			}
			VisionGrid.SetFifty50(blockstacker,false);
			InputMaster.IsTabStop=InputMaster.Focusable=false;
			// make tree noexistent...
			treecolumn.Width=new GridLength(1,GridUnitType.Pixel);
			// Lifts the fixed 1100 by 400 size limits that MakeTree sets.
			MinHeight=MinWidth=0;
			MaxHeight=MaxWidth=double.PositiveInfinity;
			
			PutFocusToRight();
		}
		
		// MAKE NORMAL TREE
		void MakeTree()
		{
			if(!TrackedJob.IsInMainThread.Invoke()) { TrackedJob.SchedAfter(MakeTree); return; }
			VisionGrid.SetFifty50(blockstacker,true);
			InputMaster.IsTabStop=InputMaster.Focusable=true;
			MaxWidth=MinWidth=1100; MinHeight=MaxHeight=400;
			var ctainer=InputMaster.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
			// Expanding every level is queued at the lowest priority.
			if(ctainer!=null) TrackedJob.SchedLowest(()=>ExpandAll(ctainer));
		}
				
		void ExpandAll(TreeViewItem i)
		{
			if(i==null||!i.HasItems) return;
			var zero=i.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
			// No first child container yet: expand and retry once generation has happened. If the
			// item was already expanded, it stops, so an empty generation cannot loop forever.
			if(zero==null) {
				if(i.IsExpanded) return; 
				i.IsExpanded=true; TrackedJob.SchedBackground(()=>ExpandAll(i)); 
			} else {
				i.IsExpanded=true;
				// Recurses into every child; children without a container stop at the null guard.
				for(int j=0;j<i.Items.Count;++j) { ExpandAll(i.ItemContainerGenerator.ContainerFromIndex(j) as TreeViewItem); }
			}
		}
		
		void fullinputloaded(object sender,RoutedEventArgs e)
		{
			CommandBindings.Add(new System.Windows.Input.CommandBinding(JumpButton.JumpInputTree,DoJump));
		}

		void DoJump(object o,System.Windows.Input.ExecutedRoutedEventArgs e)
		{
			// An empty parameter means no anchor text, so the search falls back to nodes with
			// useful content.
			string mat=e.Parameter as string; if(string.IsNullOrEmpty(mat)) mat=null;
			
			var sel=InputMaster.SelectedItem as InputPoints.IPNode; if(sel==null) { return; }
			
			ErrorManager.DoTimedNotification("Looking for next tab location...",10,new TimedNotificationDetails() { initialdelay=200 });
			
			OnNearestAnchor(sel,mat,true,nextsel => {
				ErrorManager.EndTimedNotification();
					
				// With no further anchor found, the jump closes the input card.
				if(nextsel==null) { InputCloser.CloseInputCard(false); return; }
				// Reselects the starting node's item without expanding any parents before opening
				// the found node.
				var sectsel=TreeItemFor(InputMaster,sel,false);
				if(sectsel!=null) sectsel.IsSelected=true;
				
				ForceOpen(nextsel);
			});
		}
		
		void OnNearestAnchor(InputPoints.IPNode sel,string s,bool fwd,Action<InputPoints.IPNode> mthandler)
		{
			// NearestAnchor may block on ForceWait, so it runs as a job and the result is handed
			// back through SchedBackground.
			TrackedJob.RunAsync(()=> { var res=NearestAnchor(sel,s,fwd); TrackedJob.SchedBackground(()=>mthandler(res)); });
		}
		
		/// <summary>
		/// A sentinel that is never displayed, compared by reference: TreeItemFor returns it when
		/// it just expanded a parent or could not find the node yet, meaning try again later.
		/// </summary>
		public static TreeViewItem NeededExpandOrCreate=new TreeViewItem();

		public static int combo_delay=300;
		/// <summary>
		/// Pairs this control with a node so a queued ForceOpen can run later; equality and hash
		/// combine both fields.
		/// </summary>
		public class fullinput_IPNode {
			public fullinput f;
			public InputPoints.IPNode ip;
			
			[TrackedJobBehavior(IgnoreOnFolderUnload=true)]
			public void Force() { f.ForceOpen(ip); }
			
			public fullinput_IPNode(fullinput fi,InputPoints.IPNode iip) { f=fi; ip=iip; }
			
			public override bool Equals(object obj) {
				if(obj==this) return true;
				var me=obj as fullinput_IPNode;
				if(this==null||me==null) return false;
				return f==me.f && ip==me.ip;
			}
			public override int GetHashCode() {
				int x=0; if(this==null) return x;
				if(f!=null) x+=f.GetHashCode();
				if(ip!=null) x+=ip.GetHashCode();
				return x;
			}
			public override string ToString() { return f.ToString()+".ForceOpen=>"+ip.ToString(); }
		}
		
		void ForceOpen(InputPoints.IPNode nextsel)
		{
			var nxt=TreeItemFor(InputMaster,nextsel,true);
			// Each retry opens one more level. For a node two levels under a collapsed top item,
			// the first pass expands the top item, the second expands the middle one, and the
			// third selects the node.
			if(nxt==NeededExpandOrCreate) TrackedJob.SchedBackground(new fullinput_IPNode(this,nextsel).Force);
			else if(nxt!=null) { 
				nxt.IsSelected=true;
				// Waits on the dispatcher between selecting, scrolling and focusing, so each step
				// sees the layout of the step before it.
				DispatcherHelper.WaitForPriority();
				nxt.BringIntoView();
				DispatcherHelper.WaitForPriority();
				nxt.Focus();
			}
		}
		
		TreeViewItem TreeItemFor(TreeView t,InputPoints.IPNode n,bool opencreate)
		{
			ItemsControl p=null;
			if(n.Parent!=null) {
				p=TreeItemFor(t,n.Parent,opencreate);
			} else p=t;
			// Null and the sentinel pass up unchanged from the parent levels.
			if(p==null||p==NeededExpandOrCreate) return p as TreeViewItem;
			int i=p.Items.IndexOf(n);
			// Not yet in the parent's items: when opening, report the sentinel so the caller
			// retries once the items exist.
			if(i<0) { if(!opencreate) return null; else return NeededExpandOrCreate; }
			var v=p.ItemContainerGenerator.ContainerFromIndex(i);
			if(v==null) { if(!opencreate) return null; 
				var pitrep=p as TreeViewItem;
				if(pitrep==null) return null;
				// The parent is already expanded yet has no container, so expanding again would
				// not help.
				if(pitrep.IsExpanded) return null; // cant open
				pitrep.IsExpanded=true; return NeededExpandOrCreate;
			}
			if(opencreate) {
				var pit=p as TreeViewItem; if(pit!=null) pit.IsExpanded=true;
			}
			return v as TreeViewItem;
		}
		
		List<InputPoints.IPNode> DepthFirstOrder(InputPoints.IPNode n)
		{
			// Pre-order walk: a root A with children B (which has child C) and D gives [A, B, C,
			// D].
			return new InputPoints.IPNode[]{n}.Concat(n.pull_subitems.Get().ToList().SelectMany(si=> DepthFirstOrder(si)).ToList()).ToList();
		}
		
		// mat is a string to match, ignored if null.
		InputPoints.IPNode NearestAnchor(InputPoints.IPNode frm,string mat,bool fwd)
		{
			// find root
			var root=frm; while(root!=null && root.Parent!=null) root=root.Parent;
			if(root==null) return null;
			
			// get depth-first ordered list of all nodes in the tree
			var lvl=DepthFirstOrder(root);
			// A single-node tree returns the starting node itself.
			if(lvl.Count<2) return frm;
			var iofrm=lvl.IndexOf(frm);
			if(iofrm<0) return null;
			
			// With [A, B, C, D] and frm B, forward looks at [C, D] and backward at [A], nearest
			// first; backward from index 0 gives null.
			var opts=fwd?lvl.Skip(iofrm+1).ToList():
				iofrm>0?lvl.Take(iofrm).Reverse().ToList(): null;
			if(opts==null||!opts.Any()) return null;
			
			foreach(var op in opts) {
				if(mat!=null) {
					// Matches on the "anchor" attribute of the node's driver element.
					if(op.driver.Attributes("anchor").Any(a=> a.Value==mat) ) return op;
				} else {
					// Content items are loaded with ForceWait before asking whether the node has
					// useful content.
					op.pull_contentitems.Get(CT.ForceWait.Handle);
					if(op.pull_usefulcontent.Get(CT.ForceWait.Handle)) return op;
				}
			}
			
			return null;
		}
		
		private void expand_tree_node(object sender,RoutedEventArgs e)
		{
			var fe=sender as DependencyObject; if(fe==null) return;
			// Applies to the nearest tree view item enclosing the clicked element.
			var tvi=fe.Ancestors().OfType<TreeViewItem>().FirstOrDefault(); if(tvi==null) return;
			ExpandAll(tvi);
		}
		
		private void nodeloaded(object sender,RoutedEventArgs e)
		{
			var ip=InputPoints;
			if(ip==null) return;
			
			var fe=sender as DependencyObject; if(fe==null) return;
			var tvi=fe.Ancestors().OfType<TreeViewItem>().FirstOrDefault(); if(tvi==null) return;
			
			var n=tvi.DataContext as InputPoints.IPNode; if(n==null) return;
			var contx=n.pull_incontext.Get(ForceWait.Handle); if(contx==null) return;
			
			if(ip.AutoSelectContext==null) return;
			// Selects the first loaded node whose context matches, then clears AutoSelectContext
			// so no later node is auto-selected.
			if(contx.Context==ip.AutoSelectContext.Context) { ip.AutoSelectContext=null; tvi.IsSelected=true; }
		}
		
		void TagTargetUpdated(object sender,System.Windows.Data.DataTransferEventArgs e)
		{
			if(e.Property!=FrameworkElement.TagProperty) return;
			var tvi=sender as TreeViewItem;if(tvi==null) return;
			if(tvi.Tag==null||!(tvi.Tag is bool)) return;
			// Only a true Tag expands the item; false never collapses it.
			if((bool)tvi.Tag) tvi.IsExpanded=true;
		}
		
		void PutFocusToRight()
		{
			if(!Flatten) return;
			SetFocusReliablyWithin(blockstacker);
		}
		void SetFocusReliablyWithin(ItemsControl bs)
		{
			rightside.SetFocusWithin();
			var v=bs.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement;
			// Focus waits in stages: first for a container to be generated, then for it to become
			// visible, then for it to get height. Each handler detaches itself and calls
			// PutFocusToRight again. Removing a handler before adding it keeps at most one
			// subscription.
			if(v==null) {
				bs.ItemContainerGenerator.ItemsChanged-=monitorStacker;
				bs.ItemContainerGenerator.ItemsChanged+=monitorStacker;
				return;
			}
			if(!v.IsVisible) { v.IsVisibleChanged-=firstcontain_IsVisibleChanged; v.IsVisibleChanged+=firstcontain_IsVisibleChanged; }
			else if(v.ActualHeight<=0) { v.SizeChanged-=firstcontain_SizeChanged; v.SizeChanged+=firstcontain_SizeChanged; }
			else {
				var mft=rightside.SetFocusOnOrWithin(false);
				// When nothing got focus or a CTCombo did, focus is tried again after combo_delay.
				if(mft==null||mft is CTCombo) TrackedJob.DispatchDelayed(()=>rightside.SetFocusWithin(), combo_delay);					
			}
		}
		
		void firstcontain_SizeChanged(object sender,SizeChangedEventArgs e)
		{
			var fe=sender as FrameworkElement; if(fe!=null) fe.SizeChanged-=firstcontain_SizeChanged;
			PutFocusToRight();
		}

		void firstcontain_IsVisibleChanged(object sender,DependencyPropertyChangedEventArgs e)
		{
			var fe=sender as FrameworkElement; if(fe!=null) fe.IsVisibleChanged-=firstcontain_IsVisibleChanged;
			PutFocusToRight();
		}
		
		void monitorStacker(object sender,System.Windows.Controls.Primitives.ItemsChangedEventArgs e)
		{
			// Only an addition can supply the first container; other changes keep waiting.
			if(e.Action==System.Collections.Specialized.NotifyCollectionChangedAction.Add) {
				blockstacker.ItemContainerGenerator.ItemsChanged-=monitorStacker;
				PutFocusToRight();
			}
		}

		void VerifyBinding(object sender, RoutedEventArgs e)
		{
			var fw=sender as FrameworkElement; if(fw==null) { Message.Show("No binding context"); return; }
			var ctx=fw.DataContext; if(ctx==null) { Message.Show("Context is null"); return; } 
			var n=ctx as InputPoints.IPNode; if(n==null) { Message.Show("Context is type "+ctx.GetType()); return; }
			// Fetches the node's content items through a DoExamine receiver, then fires its
			// tofire.
			var de=new DoExamine();
			n.pull_contentitems.Get(de);
			de.tofire.Fire();
		}

	}

	public static class TextBoxExtender
	{
		public static void DecideAutoClose(this TextBox b)
		{
			// Holding Escape prevents the close; otherwise a visible box closes the input card.
			if(System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Escape)) return;
			if(b.Visibility==Visibility.Visible) BriveRex.InputCloser.CloseInputCard(false);
		}
	}
	
}

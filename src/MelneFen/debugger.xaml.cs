/*
 * Steps through a formula's bytecode one instruction at a time in a dialog and shows the
 * evaluator's stack, registers, current instruction and the data the formula reads. DebugFormula
 * checks that the symbol is a calculated formula, builds an Evaluator on it, and gives it a copy
 * of the context's resolver whose queries are routed through a Hooker. Window_Loaded decodes the
 * bytecode into TraceCode rows by offset; the step buttons advance the evaluator and call
 * UpdateContent, which refreshes every view from the evaluator's state. Hooker records each
 * context and symbol used as a HookedUse, whose Help command hands calculated symbols to
 * CTDevSupport.ToDebugMath.
 */
namespace MelneFen
{
using System;
using System.Windows;
using System.Windows.Controls;
using CT;
using BriveRex;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

public partial class Debugger
{
	/// <summary>
	/// Set by DebugFormula before the window loads; null means there is nothing to debug or
	/// preparation failed, and the handlers then return early.
	/// </summary>
	Evaluator ev=null;
	/// <summary>
	/// One row per instruction, keyed by its starting byte offset.
	/// </summary>
	List<TraceCode> decoded = new List<TraceCode>();
	Hooker hookcalls = new Hooker();
	public Debugger()
	{
		InitializeComponent();
	}
	void Window_Loaded(object sender, RoutedEventArgs e)
	{
		if(ev==null) return;
		// If the evaluator cannot be prepared it is dropped and the instruction list stays empty.
		if(!ev._PrepareEvaluate()) {
			ev=null;
			return;
		}
		decoded.Clear();
		byte[] bc=ev.toevaluate.bytecode;
		// Decode reads one instruction at pos and moves pos past it; the loop ends when pos leaves
		// the array, including when pos turns negative.
		for(int pos=0; pos>=0 && pos<bc.Length; ) {
			TraceCode tc = new TraceCode();
			tc.Offset1=pos;
			tc.Src = Evaluator.Decode(bc,ref pos);
			decoded.Add(tc);
		}
		Instructions.ItemsSource = decoded;
		UpdateContent();
	}
	/// <summary>
	/// When the checkbox is ticked, list operands on the stack are replaced by fresh ListOp copies
	/// holding their evaluated items. The original ops on the evaluator's stack are never modified.
	/// Lists that already hold their items (LoadStatic) are left as they are.
	/// </summary>
	IEnumerable<Op> EvalLists(IEnumerable<Op> start, CTDataProviderBase b)
	{
		// Without a data context nothing can be evaluated, so the stack is shown as it is.
		if(b==null) return start;
		List<Op> res = new List<Op>();
		foreach(Op o in start) {
			ListOp lo = o as ListOp;
			if(lo==null) { res.Add(o); continue; }
			if(lo.expr!=null && lo.expr.type!=ListExpr.NodeType.LoadStatic) {
				IEnumerable<CTDataProviderBase> items = lo.expr.EvalList(b,null,null);
				lo = new ListOp(TriState.Unknown);
				lo.SetList(items);
			}
			res.Add(lo);
		}
		return res;
	}
	void UpdateContent()
	{
		// Every view is cleared first, so a finished or dropped evaluator leaves nothing stale.
		StackBox.ItemsSource=null;
		RegisterBox.ItemsSource=null;
		ReturnBox.Text="???";
		foreach(TraceCode tc in decoded)
			tc.Current=false;
		Symbols.ItemsSource = null;
		if(ev==null) return;
		// Shown in the reverse of the evaluator's enumeration order.
		IEnumerable<Op> stack=Enumerable.Reverse<Op>(ev.stack);
		if(Enumerator.IsChecked==true)
			stack=EvalLists(stack,ev.context as CTDataProviderBase);
		StackBox.ItemsSource=stack;
		Symbols.ItemsSource=hookcalls.Uses;
		if(ev.registers!=null)
			RegisterBox.ItemsSource=ev.registers.ToList();
		// A negative ip means evaluation has ended: no row is marked, both step buttons are
		// disabled and the return box shows the result instead of ???.
		if(ev.ip>=0) {
			foreach(TraceCode tc in decoded)
				if(tc.Offset1==ev.ip) {
					tc.Current=true;
					Instructions.ScrollIntoView(tc);
					break;
				}
		}
		ToCursor.IsEnabled=Next.IsEnabled = ev.ip>=0;
		if(ToCursor.IsEnabled==false) ReturnBox.Text= ev.caseval.ShowValue;
	}
	void Button_Click(object sender, RoutedEventArgs e)
	{
		if(ev==null) return;
		bool finished=false;
		try {
			// _Step returns false once the formula has finished; an exception is treated as
			// finished too, and both close the dialog with DialogResult true.
			finished=!ev._Step();
		}
		catch(Exception x) {
			Message.Show("Exception: "+x.Message);
			finished=true;
		}
		if(finished) {
			DialogResult=true;
			Close();
		}
		else UpdateContent();
	}
	void ToCursor_Click(object sender, RoutedEventArgs e)
	{
		if(ev==null || ev.ip<0) return;
		TraceCode tc = Instructions.SelectedItem as TraceCode;
		if(tc==null) return;
		int to = tc.Offset;
		// Runs only forward; a target at or behind the current instruction does nothing.
		if(to <= ev.ip) return;
		bool finished=false;
		try {
			// Stops once ip reaches or passes the target, so a jump over the selected offset ends
			// at the first instruction beyond it.
			while(ev.ip<to) {
				if(!ev._Step()) { finished=true; break; }
			}
		}
		catch(Exception x) {
			Message.Show("Exception: "+x.Message);
			finished=true;
		}
		if(finished) {
			DialogResult=true;
			Close();
		}
		else UpdateContent();
	}
	public Resolver PrepareResolver(object from)
	{
		Resolver res = from as Resolver;
		if(res==null) return null;
		// Works on a copy so the context's own resolver keeps its handlers; the copy's OnQuery is
		// saved in Actual and replaced by the hook, which forwards to it.
		res=res.Copy();
		hookcalls.Actual = res.OnQuery;
		hookcalls.Self = res;
		res.OnQuery = hookcalls.OnQuery;
		// DataUsed goes to the hook alone, since Actualused is left null here.
		res.DataUsed = hookcalls.DataUsed;
		return res;
	}
	public static void DebugFormula(System.Windows.Window owner, CTDataProviderBase cx, string sym)
	{
		if(cx==null) {
			Message.Show("No context for formula debugging");
			return;
		}
		ISymbol fo = cx.LookupSymbol(null,sym);
		if(fo==null) {
			Message.Show("Unknown symbol: "+sym);
			return;
		}
		// Data-entry symbols have no formula to step through.
		if(fo.CanEdit) {
			Message.Show("Symbol "+sym+" is data entry");
			return;
		}
		SymbolInfo def = fo as SymbolInfo;
		if(def==null) {
			Message.Show("Unable to find formula for "+sym);
			return;
		}
		// Needs a defined formula with an owner and compiled bytecode.
		if(!(def.defined && def.owner!=null && def.formula!=null) || def.formula.bytecode==null) {
			Message.Show("Symbol "+sym+" cannot be calculated");
			return;
		}
		Evaluator ev = new Evaluator(def.formula);
		ev.context=cx;
		ev.about=ForceWait.Handle2;
		Debugger dbg=null;
		// Creating the window can throw where popups are not allowed; that is reported instead of
		// propagated.
		try {
			dbg = new Debugger();
		}
		catch {
			Message.Show("Unable to show debugger view: popup windows are prohibited");
			return;
		}
		dbg.Owner=owner;
		dbg.ev=ev;
		// The resolver is hooked before the dialog shows, so recording is in place when
		// Window_Loaded prepares the evaluator.
		ev.dictresolver=dbg.PrepareResolver(cx.MyResolver);
		dbg.Title="Debug Formula for "+sym;
		dbg.SafeShowDialog();
	}
	void ClearButton_Click(object sender, RoutedEventArgs e)
	{
		hookcalls.Clear();
		Symbols.ItemsSource=null;
	}
	void Enumerator_Checked(object sender, RoutedEventArgs e)
	{
		UpdateContent();
	}
	void ReplayButton_Click(object sender, RoutedEventArgs e)
	{
		if(ev==null) return;
		// Restarts the evaluator from the beginning and forgets recorded uses; a failed restart
		// drops the evaluator and leaves the views empty.
		if(!ev._PrepareEvaluate())
			ev=null;
		hookcalls.Clear();
		UpdateContent();
	}
	public class TraceCode : PropertyNotifier {
		public int Offset1;
		public string Src;
		/// <summary>
		/// Only CurIP depends on Current, so that is the property raised.
		/// </summary>
		protected void Ding()
		{
			_Raise("CurIP");
		}
		bool c=false;
		public bool Current {
			get { return c; }
			set {
				if(c==value) return;
				c=value;
				Ding();
			}
		}
		public int Offset { get { return Offset1; } }
		public string Source { get { return Src; } }
		public string CurIP { get { return Current ? "*" : null; } }
	}
	/// <summary>
	/// Derives from FrameworkElement so it can carry a Help command binding; change notifications
	/// go through PropertyChanges.EventManager instead of a plain event field.
	/// </summary>
	public class HookedUse : FrameworkElement, System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
			add {
				PropertyChanges.EventManager.AddListener(this, value);
			}
			remove {
				PropertyChanges.EventManager.RemoveListener(this, value);
			}
		}
		protected void Raise(string s)
		{
			PropertyChanges.EventManager.Fire(this, new System.ComponentModel.PropertyChangedEventArgs(s));
		}
		CTDataProviderBase b=null;
		SymbolInfo f=null;
		/// <summary>
		/// Marks that the input control is not known yet, which OnHelp tells apart from null,
		/// meaning there is none.
		/// </summary>
		public static readonly FrameworkElement MyInputUncertain=new FrameworkElement();
		public FrameworkElement MyInput=MyInputUncertain;
		public HookedUse(CTDataProviderBase bi, SymbolInfo fi)
		{
			b=bi; f=fi;
			CommandBindings.Add(new System.Windows.Input.CommandBinding(System.Windows.Input.ApplicationCommands.Help, OnHelp, CanHelp));
		}
		public static void OnHelp(object self, System.Windows.Input.ExecutedRoutedEventArgs args)
		{
			HookedUse hu = self as HookedUse;
			if(hu==null) return;
			if(hu.Context==null || hu.Symbol==null) return;
			// For data-entry symbols Help only reports on the input control; calculated ones also
			// need a defined symbol and a registered ToDebugMath hook.
			if(hu.Symbol.CanEdit) {
				if(hu.MyInput==MyInputUncertain) Message.Show("Unable to determine whether or not an input exists for this symbol");
				else if(hu.MyInput==null) Message.Show("No Input Control was found for this datum");
				return;
			}
			if(!hu.Symbol.defined) return;
			if(CTDev.CTDevSupport.ToDebugMath==null) return;
			CTDev.CTDevSupport.ToDebugMath(hu.Context, hu.Symbol.ToString());
		}
		public static void CanHelp(object self, System.Windows.Input.CanExecuteRoutedEventArgs args)
		{
			HookedUse hu = self as HookedUse;
			// Help is offered only for calculated symbols with both context and symbol set.
			if(hu==null || hu.Context==null || hu.Symbol==null) {
				args.CanExecute=false;
				return;
			}
			if(hu.Symbol.CanEdit) {
				args.CanExecute=false;
				return;
			}
			args.CanExecute=true;
		}
		public CTDataProviderBase Context { get { return b; } }
		public SymbolInfo Symbol { get { return f; } }
		protected void ValueChanged()
		{
			Raise("Value");
		}
		public Op Value {
			get {
				if(b==null) return null;
				// The handle wraps ValueChanged, which raises Value, so each read passes a
				// callback that can refresh bindings.
				return Resolver.OnGetData(new Handle(ValueChanged),b,f);
			}
		}
		public bool SameAs(HookedUse h)
		{
			// Compares context and symbol by reference; Hooker uses this to keep one entry per
			// pair.
			if(h==null) return false;
				return h.Context==Context && h.Symbol==Symbol;
		}
	}
	public class Hooker {
		public void Clear()
		{
			Uses.Clear();
		}
		public List<HookedUse> Uses=new List<HookedUse>();
		public ResolvingQuery Actual=null;
		public Action<object,SymbolInfo> Actualused=null;
		public Resolver Self=null;
		public Op OnQuery(object context, ListOp list, SymbolInfo fo, char statistic, Handle notif)
		{
			CTDataProviderBase b = context as CTDataProviderBase;
			// For a list query, every non-null item of the list, evaluated with the hooked
			// resolver, is recorded as used with fo before the query goes on to Actual, which must
			// already be set, as PrepareResolver does.
			if(b!=null && list!=null && list.expr!=null) {
				IEnumerable<CTDataProviderBase> values = list.expr.EvalList(b,null,Self);
				if(values!=null) {
					foreach(CTDataProviderBase cb in values) {
						if(cb==null)
							continue;
						DataUsed(cb, fo);
					}
				}
			}
			return Actual(context,list,fo,statistic,notif);
		}
		public void DataUsed(object context, SymbolInfo fo)
		{
			CTDataProviderBase b = context as CTDataProviderBase;
			if(b!=null) {
				HookedUse h = new HookedUse(b,fo);
				// Duplicates are dropped, so a symbol read twice in the same context is listed
				// once.
				if(Uses.Find(h.SameAs)==null)
					Uses.Add(h);
			}
			// Forwards to another listener when one is set.
			if(Actualused!=null)
				Actualused(context,fo);
		}
	}
}
}

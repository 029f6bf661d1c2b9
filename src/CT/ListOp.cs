/*
 * Holds a list operand as a ListExpr tree. A null tree is an empty constant list, a LoadStatic
 * node carries concrete items, a LoadThis node marks a sensitive list, and Add builds Union nodes.
 * Only LoadStatic nodes expose items, so Count, First, enumeration and DataList yield nothing for
 * any other node. AddData, DropData and DataList lock the instance while they touch the item list.
 * SetList and SetStatic replace the whole expression and turn empty input into null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonExtensions;
using BriveRex;

namespace CT
{
	public class ListOp : Op, IEnumerable
	{
		#region This is a list
		public ListExpr expr = null;
		public IEnumerator GetEnumerator()
		{
			// Count is zero for anything but a LoadStatic list, so other shapes enumerate as empty
			// instead of failing.
			if ( Count < 1 )
			{
				object[] n = new object[0];
				return n.GetEnumerator();
			}
			List<object> me =  expr.args as List<object>;
			return me.GetEnumerator();
		}
		public int Count {
			get {
				if ( expr == null )
					return 0;
				if ( expr.type != ListExpr.NodeType.LoadStatic )
					return 0;
				List<object> me =  expr.args as List<object>;
				if ( me == null )
					return 0;
				return me.Count;
			}
		}
		
		public object First {
			get	{
				if ( expr == null )
					return null;
				if ( expr.type != ListExpr.NodeType.LoadStatic )
					return null;
				List<object> me =  expr.args as List<object>;
				if ( me == null || me.Count < 1 )
					return null;
				return me[0];
			}
		}
		
		public ListOp( TriState st )
		{
			State = st;
		}
		public override Op Clone ()
		{
			ListOp p = new ListOp(TriState.Constant);
			CloneBase(p);
			// The copy gets its own ListExpr.Clone of the expression instead of the same node.
			if ( expr == null )
				p.expr = expr;
			else
				p.expr = expr.Clone();
			
			return p;
		}
		
		public override bool logic
		{
			get
			{
				return expr != null;
			}
		}
		
		
		public override void Add(Op b)
		{
			// The cast throws unless b is a ListOp. An empty addend changes nothing, and adding to
			// an empty list takes b's expression itself, so both operands then hold one tree.
			ListExpr asp = ((ListOp) b).expr;
			if ( asp == null )
				return;
			if ( expr == null ) {
				expr = asp;
				return;
			}
			// The current expression goes on the left and the addend's on the right, so repeated
			// adds grow a left-leaning tree.
			ListExpr thu = new ListExpr();
			thu.left = expr;
			thu.right = asp;
			thu.type = ListExpr.NodeType.Union;
			expr = thu;
		}
		public override int compare(Op with)
		{
			// Only tests equality. It returns 0 when both lists are empty or SameAs matches, and
			// -1 in every other case, even for a non-list.
			ListOp p = with as ListOp;
			if ( p == null )
				return -1;
			
			ListExpr istwo = p.expr;
			
			if ( istwo == null && expr == null )
				return 0;
			if ( istwo == null || expr == null )
				return -1;
		
			if ( expr.SameAs(istwo) )// give it our best shot.
				return 0;

			return -1;
			
		}
		public override bool islowerlimit {
			get {
				return expr == null;
			}
		}
		
		/// <summary>
		/// Null is Constant, an expression whose CSense() holds is CSense, and any other expression
		/// is NonConst.
		/// </summary>
		public override TriState State {
			get {
				if ( expr == null )
					return TriState.Constant;
				if ( expr.CSense() )
					return TriState.CSense;
				return TriState.NonConst;
			}
			set
			{
				// Setting Constant clears the list. Setting CSense keeps a sensitive expression or
				// replaces it with a LoadThis node, and setting NonConst adds a blank node only
				// when there is none.
				if ( value == TriState.Constant )
					expr = null;
				else if ( value == TriState.CSense ) {
					if ( expr == null || ! expr.CSense() ) {
						expr = new ListExpr();
						expr.type = ListExpr.NodeType.LoadThis;
					}
				}
				else {
					if ( expr == null )
						expr = new ListExpr();
				}
			}
		}
		
		
		public override string ShowValue {
			get {
				string ns = AsString();
				if ( string.IsNullOrEmpty(ns) )
					ns = "<empty list>";
				return ns;
			}
		}
		
		public override string AsString()
		{
			if ( expr == null )
				return string.Empty;
			string v = expr.ExprString();
			// A single outer brace pair is removed along with the spaces next to it. For example,
			// "{ a, b }" becomes "a, b".
			if ( v.LastIndexOf('{') == 0 && v.IndexOf('}') == (v.Length - 1) )
			{
				return v.TrimStart('{',' ').TrimEnd('}',' ');
			}
			return v;
		}
		
		public void InputList( string s, Resolver r)
		{
			if ( string.IsNullOrEmpty(s) ) {
				State = TriState.Constant;
				return;
			}
			s = s.Trim(' ');
			// Same unwrapping as AsString, so text of only braces and spaces, such as "{ }", ends
			// up empty and gives an empty list.
			if ( s.LastIndexOf('{') == 0 && s.IndexOf('}') == (s.Length - 1) )
				s = s.TrimStart('{', ' ').TrimEnd(' ', '}');
			if ( s == "" ) {
				State = TriState.Constant;
				return;
			}
			
			// The resolver's deserializer builds the expression, and an Undefined result counts as
			// empty. Without a deserializer, Op.Input throws because parsing is not supported.
			if ( r != null && r.OnDeserializeObjects != null ) {
				expr = r.OnDeserializeObjects(s);
				if ( expr != null && expr.type == ListExpr.NodeType.Undefined )
					expr = null;
				return;
			}
			
			base.Input(s);
		}
		
		public CTDataProviderBase[] DataList
		{
			get {
				lock( this ) {
					if ( expr == null || expr.type != ListExpr.NodeType.LoadStatic ) {
						return ListExpr.Nothing();
					}
					
					List<object> me =  expr.args as List<object>;
					if ( me == null || me.Count < 1 ) {
						return ListExpr.Nothing();
					}

					// Nulls and items that are not CTDataProviderBase are dropped, and the result
					// is a new array.
					return me.Where(v => v != null).OfType<CTDataProviderBase>().ToArray();
				}
			}
		}
		
		public bool AddData( CTDataProviderBase b)
		{
			if ( b == null )
				return false;
			
			lock( this ) 
			{
				
				// A missing or non-static expression is replaced by a one-item static list, and
				// the previous expression is discarded.
				if ( expr == null || expr.type != ListExpr.NodeType.LoadStatic) {
					expr = new ListExpr() { type = ListExpr.NodeType.LoadStatic, args = new ListExpr.ObjectList( new object[] { b } ) };
					return true;
				}
				
				ListExpr.ObjectList me =  expr.args as ListExpr.ObjectList;
				if ( me == null )
					expr.args = new ListExpr.ObjectList(new object[] { b } );
				else {
					// Duplicates are rejected, and false tells the caller that nothing changed.
					if ( me.IndexOf(b) >= 0 ) // already there 
						return false;
					me.Add(b);
				}
				return true;
			}

		}
		
		public bool DropData( CTDataProviderBase b)
		{
			if ( b == null )
				return false;
			
			lock( this )
			{
				if ( expr == null )
					return false;
				// Returns whether the item was present in an args list.
				List<object> me =  expr.args as List<object>;
				if ( me == null )
					return false;
				return me.Remove(b);
			}
		}
		
		public void SetStatic( object o )
		{
			CTDataProviderBase b = o as CTDataProviderBase;
			if ( b == null ) {
				expr = null;
				return;
			}
			SetList( new object[] { b } );
		}
		
		public void SetList( IEnumerable lob )
		{
			if ( lob == null ) {
				expr = null;
				return;
			}
			// An enumerable with no items leaves the list null instead of a static node with
			// nothing in it.
			ListExpr.ObjectList me = new ListExpr.ObjectList(lob);
			if ( me.Count < 1 ) {
				expr = null;
				return;
			}
			expr = new ListExpr();
			expr.type = ListExpr.NodeType.LoadStatic;
			expr.args = me;
		}
		#endregion This is a list
	}
}

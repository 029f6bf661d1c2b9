/*
 * Nested helper types for DnaDocument, plus generic grouping utilities. FormPageOrdLevel adds a
 * level to FormPageOrd's equality, hashing and text, and showlimits throws once a running node
 * count passes its allowance. MyGrouping.LinearGroupBy splits a sequence into runs of adjacent
 * equal keys. MyBranch.Arrange then nests those runs into a tree by key prefix.
 */
using CT;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml.XPath;
using BriveRex;

namespace TorraVio
{
	public partial class DnaDocument : PropertyNotifier, IRestartableResource
	{
		public enum ActivationFlags
		{
			None=0,
			List=1,
			Partial=2
		}

		public enum HeaderUse { Grouping = 0, Collapsing = 1, Itemizing = 2, Hiding = 3 }

		public partial class FormPageOrdLevel:FormPageOrd
		{
			public override bool Equals (object obj)
			{
				FormPageOrdLevel l=obj as FormPageOrdLevel;
				if (l == null) return false;
				// A plain FormPageOrd is never equal here, because the cast gives null.
				return base.Equals (l) && l.level==level;
			}

			public override int GetHashCode ()
			{
				return base.GetHashCode ()+level;
			}

			public override string ToString ()
			{
				var stars="";
				// Levels other than 1 and 2 get no suffix.
				if (level==1) stars="(beta)";
				else if (level==2) stars="(alpha)";
				return base.ToString ()+stars;
			}
			public FormPageOrdLevel() : base()
			{
			}

			public FormPageOrdLevel (string s, int f, int p, string c) : base (s, f, p, c)
			{
			}
		}

		public class showlimits {
			public int totalrecovered=0;
			public int totalallowed=1000;

			public void Process(int amt){
				// Zero and negative amounts are ignored; with the default 1000, a running total of
				// 1001 throws.
				if (amt>0){
					totalrecovered+=amt;
					if (totalrecovered>totalallowed)
						throw new Exception("DNA: Too many nodes included in showable interface");
				}
			}
		}

		public class AutoBud
		{
			public static AutoBud Default=new AutoBud();

			 public AutoBud ()
			{
			}
		}

		public class SequentialNumberer
		{
			int nextValue=1;

			public int Next ()
			{
				return nextValue++;
			}

			public SequentialNumberer ()
			{
			}
		}

	}
	public class MyGrouping<T,E> : List<E>, IGrouping<T,E>, IKeyedBy<T>
	{
		public T Key {get;set;}

		public List<E> Items {
			get {
				// ToList returns a new list, so changes to Items do not reach this grouping.
				return this.ToList (); //IList object from List
			}
		}

		/// <summary>
		/// Only adjacent items are grouped: keys A,A,B,A give [A,A],[B],[A]. Keys are compared with
		/// object.Equals.
		/// </summary>
		public static List<MyGrouping<T,E>> LinearGroupBy(IEnumerable<E> e, Func<E,T> g ){
			var gs = new List<MyGrouping<T,E>>();
			MyGrouping<T,E> cur=null;
			foreach (var x in e) {
				var got=g (x);
				if (cur==null)
					cur=new MyGrouping<T, E>{Key=got};
				else if (!object.Equals(got, cur.Key))
				{
					gs.Add (cur);					
					cur=new MyGrouping<T, E>{Key=got};
				}
				cur.Add (x);
			}
			// Empty input yields an empty list.
			if (cur!=null) gs.Add (cur);
			return gs;
		}
	}


	public class MyBranch<K,E> : MyGrouping<K,E> where K:IEnumerable<object>
	{
		public List<MyBranch<K,E>> Children;

		static bool IsPrefix (IEnumerable<object> shorter, IEnumerable<object> longer)
		{
			if (shorter == null || longer == null) return false;
			return shorter.SequenceEqual (longer.Take (shorter.Count ()));
		}

		public static List<MyBranch<K, E>> Arrange(IEnumerable<MyGrouping<K, E>> from )
		{
			var roots = new List<MyBranch<K, E>>();
			var remaining=from.ToList ();

			while (remaining.Any())
			{
				var next = remaining.First ();
				remaining.RemoveAt (0);

				var branch = new MyBranch<K, E>();
				branch.Key = next.Key;
				branch.AddRange(next);
				// Only the consecutive following groups whose key starts with this key become
				// children, so descendants must directly follow their parent. For example,
				// [a],[a,b],[a,b,c],[d] nests [a,b,c] under [a,b] under [a], with [d] as a second
				// root.
				var amInside = remaining.TakeWhile(j => IsPrefix(branch.Key, j.Key)).ToList ();
				remaining.RemoveRange(0, amInside.Count);
				branch.Children = Arrange(amInside);
				roots.Add(branch);
			}
			return roots;
		}
	}
}

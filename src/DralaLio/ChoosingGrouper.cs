/*
 * Combines a list of items into one three-state print selection and pushes a single choice back to
 * all of them. PrintSelected is a lazily computed pull property: compute_printselected reads each
 * item through ItemGet, and Add marks it dirty. Setting PrintSelected, or calling Force, writes
 * one value to every item through ItemSet. While that write runs, the ignore-changes flag makes
 * the computation keep answering its current value. The remaining properties are fixed answers (no
 * number, always allowed, never duplex and so on).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using Printing;
using CT;
using System.Windows.Markup;
using CTData;
using CT.Net;
using BriveRex;
using FormClass;
using DralaLio;

namespace DralaLio
{
	public class ChoosingGrouper < T > : PropertyNotifier
	{
		List<T> items = new List<T>();
		/// <summary>
		/// Until the owner assigns these delegates, every item reads as unselected and writes are
		/// ignored.
		/// </summary>
		public Func<T,IMarkDirty,bool> ItemGet = ( T t, IMarkDirty m ) => false;
		public Action<T,bool> ItemSet = ( T t, bool v ) => {};

		public void  Add( T item )
		{
			items.Add( item );
			pull_printselected.SetDirty();
		}

		private PullField<bool> pullf_ignorechanges = new PullField<bool>();
		private PullProperty<bool?> pull_printselected = new PullProperty<bool?>();
		/// <summary>
		/// Empty list gives false, since Any finds nothing; for example items reading [true, true]
		/// give true, [false, false] give false and [true, false] give null. The marker m goes to
		/// the flag read and to each ItemGet.
		/// </summary>
		private bool? compute_printselected( IMarkDirty m )
		{
			if ( pullf_ignorechanges.Get( m ) )
				return pull_printselected.Current;
			var vl = items.Select(  k => ItemGet( k, m ) ).ToArray();
			if ( !vl.Any( v => v ) )
				return false;
			if ( vl.All( v => v ) )
				return true;
			return null;
		}

		public bool?  PrintSelected
		{
			get {
				return pull_printselected.Get();
			}
			// Null is stored as false through GetValueOrDefault, so assigning null clears every
			// item.
			set {
				Force( value.GetValueOrDefault() );
			}
		}

		private void CheckPrintSelected()
		{
			_Raise("PrintSelected");
		}

		/// <summary>
		/// The flag is reset in finally, so an ItemSet that throws does not leave the aggregate
		/// stuck returning its cached value.
		/// </summary>
		public void  Force( bool sameval )
		{
			pullf_ignorechanges.Set(true);
			try
			{
				foreach ( var k in items )
					ItemSet( k, sameval );
			}
			finally
			{ 
				pullf_ignorechanges.Set(false);
			}
		}

		public ChoosingGrouper()
		{
			// Wiring order: the flag's own notifications are discarded, while the aggregate's
			// recomputation and change notification are attached here.
			pullf_ignorechanges.MainThreadNotify = MarkDirty.DoNothing;
			pull_printselected.generate = compute_printselected;
			pull_printselected.MainThreadNotify = CheckPrintSelected;
		}

		public string Name { get; set; }
		public string Number { get { return null; } }
		public bool Allowed { get { return true; } }
		public bool NotLocked { get { return true; } }
		public bool IsGrouper { get { return true; } }
		public bool DuplexPossible { get { return false; } }
		public string Warning { get { return null; } }
		public bool Adverse { get { return false; } }
		public string Watermark { get { return null; } }
		public string ExpectedPages { get { return null; } }
		public string PaperType { get { return null; } }
		public object VersionToPrint { get { return null; } set { } }
		public object AvailableVersions { get { return null; } }
		public string ExpectPages { get { return null; } }
		public string UseSides { get { return null; } }
		public object AllowedCopies { get { return null; } }
		public string LoopCopies { get { return null; } }
		public object DocCopies { get { return null; } set { } }
		public object WantSides { get { return null; } set { } }
		public object SidesOverrides { get { return null; } }
	}
}

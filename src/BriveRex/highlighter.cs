/*
 * Supports the preset grid: a per-row single-key highlight flag, a column descriptor and a row
 * wrapper over an XElement that exposes its outcome and when values and notifies on change.
 */
using CT;
using System;
using System.Linq;
using System.Xml.Linq;

namespace BriveRex
{
	/// <summary>
	/// Holds at most one highlighted key. Setting one key true clears whichever key was set before.
	/// </summary>
	public class Highlighter : CT.PropertyNotifier
	{
		private string match = null;
		public bool this[string key]
		{
			get
			{
				return string.Equals(match, key);
			}
			set
			{
				// Setting false on a key that is not current returns here. For example, with match
				// "a", this["b"]=false leaves "a" highlighted.
				if (this[key] == value)
					return;
				if (value)
					match = key;
				else
					match = null;
				// Every key's value may have changed, so all properties are raised.
				this.raiseall();
			}
		}
	}
	public class ColumnInf
	{
		public ColumnInf(string s, CTDataProviderBase b)
		{
			path = s;
			converter = new FactorConverter(s, b, false);
		}
		public string path;
		public FactorConverter converter;
		public bool suppress = false;
	}
	public class RowWrap : PropertyNotifier
	{
		internal XElement wraps = null;
		/// <summary>
		/// True when any "u" child has delete="True".
		/// </summary>
		internal bool IsDeleted { 
			get
			{
				if (wraps == null)
					return false;
				return wraps.Elements("u").Attributes("delete").Any(t => t.Value == "True");
			} 
		}
		internal PullField<bool> pullf_selected= new PullField<bool>();
		private void CheckIsSelected()
		{
			this._Raise("IsSelected");
		}
		public bool IsSelected
        {
			get { return pullf_selected.Get(); }
			set { pullf_selected.Set(value); }
        }
		public int Priority { get; internal set; }
		private RowWrap(XElement c)
		{
			this.wraps = c;
			// The annotation lets Make return this same wrapper for the element later.
			c.AddAnnotation(this);
			Whens = new ColDict(c);
			Highlighted = new Highlighter();
			Pulls();
		}
		private void Pulls()
		{
			pullf_isdup.MainThreadNotify = CheckIsDup;
			pullf_och.MainThreadNotify = CheckOCH;
			pullf_selected.MainThreadNotify = CheckIsSelected;
		}
		/// <summary>
		/// Returns one wrapper per element, creating it on the first call.
		/// </summary>
		public static RowWrap Make(XElement from)
		{
			if (from == null)
				return null;
			var fan = from.Annotation<RowWrap>();
			if (fan == null)
				fan = new RowWrap(from);
			return fan;
		}
		public int Intensity { get { return wraps.Elements("when").Count(); } }
		public string Outcome
		{
			get
			{
				return wraps.Elements("u").Select(u=>u.Value).FirstOrDefault();
			}
			set
			{
				if (string.Equals(value, this.Outcome))
					return;
				// An empty value or a missing "u" element writes nothing. A change notification is
				// still scheduled so bindings re-read the stored value.
				if (string.IsNullOrEmpty(value))
				{
					TrackedJob.SchedBackground(CheckOutcome);
					return;
				}
				var olds = wraps.Elements("u").FirstOrDefault();
				if (olds == null)
				{
					TrackedJob.SchedBackground(CheckOutcome);
					return;
				}
				olds.Value = value;
				CheckOutcome();
			}
		}
		private void CheckOutcome()
		{
			this._Raise("Outcome");
		}
		private PullField<bool> pullf_och=new PullField<bool>();
		private void CheckOCH()
		{
			this._Raise("OutcomeHighlighted");
		}
		public bool OutcomeHighlighted {
			get { return pullf_och.Get(); }
			set { pullf_och.Set(value); }
		}
		public ColDict Whens {get;private set;}
		public Highlighter Highlighted {get;private set;}
		internal PullField<bool> pullf_isdup = new PullField<bool>();
		public bool IsDup { get { return pullf_isdup.Get(); } }
		private void CheckIsDup()
		{
			this._Raise("IsDup");
		}
	}
}

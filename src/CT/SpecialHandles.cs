using System;
using System.Collections.Generic;


namespace CT
{
	//this isn't a real anticipator!  It assumes the user has already made WeakActions if
	//desired!  Anticipator does that -- just pull into anticipator if you need this functionality.
	/// <summary>
	/// A MarkDirty class that has inadequate functionality for anticipation,
	/// but it can accept registration -- until he is dirtied (and dethroned).
	/// </summary>
	public class ForceWait : IMarkDirty
	{
		/// <summary>
		/// All members are no-ops. PullField.Get returns the value for this marker without
		/// subscribing.
		/// </summary>
		public void SetDirty() { }
		public void Validate() { }
		public void SetDirtyAndClear() { }
		public bool Indeterminate { get { return false; } set { } }
		public bool Async { get { return false; } }
		
		public static ForceWait Handle = new ForceWait();
		public static Handle Handle2 = new Handle();
	}

	public class  DoExamine:IMarkDirty
	{
        public void SetDirty() { }
		public void Validate(){
			
		}
		//This is more of a triage, but since it can provide the output
		//the triage tool doesn't need to.
		Dictionary<object, int> seen = new Dictionary<object, int>();
		int nxt=1;
		
		public void SetDirtyAndClear() { }
		public bool Indeterminate { get { return false; } set { } }
		public bool Async { get { return false; } }
		/// <summary>
		/// Gives each object a stable id. Returns true and logs a back reference when the object
		/// was already seen, which stops cycles in examination output.
		/// </summary>
		public bool notice(object o, out int id)
		{
			lock (seen)
			{
				if (!seen.TryGetValue(o, out id))
					seen[o] = id = nxt++;
				else
				{
					string s = new string(' ', depth * 2) + "(" + id + ") see above\r\n";
					ErrorManagement.WriteToLog(s);
					return true;
				}
			}
			return false;
		}

		public int depth=0;
		public OneShotEvent tofire = new OneShotEvent();
	}

	public class DoValidate : IMarkDirty
	{				
		public void SetDirty() { }
		public void Validate(){ }
		public void SetDirtyAndClear() { }
		public bool Indeterminate { get { return false; } set { } }
		public bool Async { get { return false; } }
		public static DoValidate Handle = new DoValidate();
	}

	public class WrapHandle : Handle
	{
		IMarkDirty wrapped;
		public WrapHandle(IMarkDirty m)
		:base()
		{
			wrapped = m;
			// Changed and FastChanged both go to the wrapped object; Ready is set only for async
			// objects.
			this.Changed=this.FastChanged=m.SetDirty;
			if (m.Async)
				Ready = m.SetDirty;
		}
		public override bool Indeterminate
		{
			set
			{
				base.Indeterminate = wrapped.Indeterminate = value;
			}
		}
		public override void SetDirtyAndClear()
		{
			wrapped.SetDirtyAndClear();
		}
		public override void SetDirty()
		{
			wrapped.SetDirty();
		}
	}

	public class WrapClearHan : Handle
	{
		MarkDirty wrapped;
		public WrapClearHan(MarkDirty md)
		{
			wrapped = md;
			// Every path, including SetDirty, goes to SetDirtyAndClear on the wrapped object.
			this.Changed =this.FastChanged= md.SetDirtyAndClear;
			if (md.Async)
				Ready = md.SetDirtyAndClear;
		}
		public override bool Indeterminate
		{
			set { base.Indeterminate = wrapped.Indeterminate = value; }
		}
		public override void SetDirty()
		{
			wrapped.SetDirtyAndClear();
		}
	}

	public class SyncEvalHandle : Handle
	{
		/// <summary>
		/// FastChanged is set as well, so fromIHandle yields this action only once.
		/// </summary>
		public SyncEvalHandle(System.Action a) : base(null, a) 
		{ 
			FastChanged = a; 
		}
	}
}//close namespace

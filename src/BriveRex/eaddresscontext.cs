using System;
using System.ComponentModel;
using CT;

namespace BriveRex
{
	/// <summary>
	/// The "eac" resource of EAddress: DoNone says the person has no e-address (stored as "no!").
	/// Init follows the committed value, so DoNone shows what is stored; a change of DoNone by the
	/// user raises OnReset, which makes EAddress commit "no!" or clear the value.
	/// </summary>
	public class eaddresscontext : PropertyNotifier
	{
		bool donone, following;
		public event EventHandler OnReset;

		public bool DoNone
		{
			get { return donone; }
			set
			{
				if (donone == value) return;
				donone = value;
				_Raise("DoNone");
				if (!following) OnReset?.Invoke(this, EventArgs.Empty);
			}
		}

		public void Init(INotifyPropertyChanged source, string property)
		{
			var pi = source.GetType().GetProperty(property);
			Action follow = () =>
			{
				following = true;
				try { DoNone = (pi.GetValue(source) as string) == "no!"; }
				finally { following = false; }
			};
			source.PropertyChanged += (s, e) => { if (e.PropertyName == property) follow(); };
			follow();
		}
	}
}

/*
 * Owns the input-points definition for one target and exposes status, error, source and test mode
 * as pull-field properties that raise change notifications through _Raise. Assigning
 * TargetRepository is allowed only once. It registers this object and a business-rule lookup in
 * the repository and then loads through ActOnTarget. Restart creates the BareInputPoints on first
 * use and reuses it afterwards. Trigger scripts from the loaded definition are returned as BizRule
 * arrays.
 */
using System;
using CT;
using CT.Net;
namespace Policy
{
	public class BasePolicyDict : CT.PropertyNotifier, CT.IRestartableResource
	{
		public event EventHandler OnLoaded;

		internal void RaiseOnLoaded()
		{
			// The handler is copied first, so it cannot become null between the check and the
			// call.
			var e = OnLoaded;
			if (e != null)
				e(this, new EventArgs());
		}

		public BasePolicyDict()
		{
			OnLoaded = null;
			pullf_targetrepository = new PullField<Repository>() { MainThreadNotify = MarkDirty.DoSynchronous };
			Pulls();
			Status = "Unknown target";
		}

		private void Pulls()
		{
			pullf_error.MainThreadNotify = CheckError;
			pullf_inputpoints.MainThreadNotify = CheckInputPoints;
			pullf_intestmode.MainThreadNotify = CheckInTestMode;
			pullf_source.MainThreadNotify = CheckSource;
			pullf_status.MainThreadNotify = CheckStatus;
			pullf_targetrepository.MainThreadNotify = MarkDirty.DoNothing;
		}

		PullField<Repository> pullf_targetrepository;
		PullField<string> pullf_intestmode = new PullField<string>();
		PullField<string> pullf_source = new PullField<string>();
		PullField<string> pullf_error = new PullField<string>();
		PullField<string> pullf_status = new PullField<string>();
		public PullField<BareInputPoints> pullf_inputpoints = new PullField<BareInputPoints>();

		public Repository TargetRepository
		{
			get
			{
				return pullf_targetrepository.Get();
			}
			set
			{
				// The first non-null value wins, and later assignments, including null, are
				// ignored.
				if (TargetRepository != null)
					return;
				if (value == null)
					return;
				pullf_targetrepository.Set(value);
				value.SetValue("PolicyDictionary", this);
				value.SetFunc("GetAttachedBusinessRules", new Func<string, BizRule[]>(GetAttachedBusinessRules));
				// This runs after registration, so the load can read Target from the repository.
				ActOnTarget();
			}
		}

		/// <summary>
		/// Returns at most one rule. A null name, no definition, or a missing or empty trigger each
		/// give an empty array. Trigger "onSave" gives src "InputPoints/onSave".
		/// </summary>
		private BizRule[] GetAttachedBusinessRules(string s)
		{
			if (s == null || InputPoints == null) return new BizRule[] { };
			string script;
			if (InputPoints.triggers.TryGetValue(s, out script) && !string.IsNullOrEmpty(script))
				return new BizRule[] { new BizRule() { script = script, src = "InputPoints/" + s } };
			return new BizRule[] { };
		}

		public string Target
		{
			get
			{
				var r = TargetRepository;
				if (r == null) return null;
				return r.Get<string>(new Handle(ActOnTarget), "Target");
			}
		}

		public virtual void ActOnTarget()
		{
			Refresh();
		}

		public string InTestMode
		{
			get
			{
				return pullf_intestmode.Get();
			}
			set
			{
				pullf_intestmode.Set(value);
			}
		}

		private void CheckInTestMode()
		{
			_Raise("InTestMode");
		}

		private void CheckSource()
		{
			_Raise("Source");
		}

		public string Source
		{
			get
			{
				return pullf_source.Get();
			}
			set
			{
				pullf_source.Set(value);
			}
		}

		public string Error
		{
			get
			{
				return pullf_error.Get();
			}
			set
			{
				pullf_error.Set(value);
			}
		}

		private void CheckError()
		{
			_Raise("Error");
			// An error message replaces the status text.
			Status = Error;
		}

		private void CheckStatus()
		{
			_Raise("Status");
		}

		public string Status
		{
			get
			{
				return pullf_status.Get();
			}
			set
			{
				pullf_status.Set(value);
			}
		}

		protected virtual BareInputPoints InitInputPoints()
		{
			return new BareInputPoints() { indict = this };
		}

		public void Refresh()
		{
			Restart();
		}

		/// <summary>
		/// Refreshing a single subcomponent is not supported.
		/// </summary>
		public bool Refresh(string subcomponent)
		{
			return false;
		}

		public string InspectItem(string subcomponent)
		{
			return "No items to inspect.";
		}

		/// <summary>
		/// Clearing Status does not mean the load has finished, because Get may complete later.
		/// Completion is signalled through OnLoaded.
		/// </summary>
		public bool Restart()
		{
			var t = Target;
			if (string.IsNullOrEmpty(t))
			{
				Status = "Unknown target";
				return false;
			}
			// Subclasses can supply a derived type through InitInputPoints.
			if (inputpoints == null)
				inputpoints = InitInputPoints();
			inputpoints.Get(t);
			Source = inputpoints.Source;
			Status = null;
			return true;
		}

		public string Inspect()
		{
			if (inputpoints == null)
				return "no content";
			var d = inputpoints.ip;
			// ip stays null until a load succeeds, and it is null again after a failure.
			if (d == null)
				return "no content";
			return d.ToString();
		}

		private void CheckInputPoints()
		{
			_Raise("InputPoints");
		}

		private BareInputPoints inputpoints
		{
			get
			{
				return pullf_inputpoints.Look;
			}
			set
			{
				pullf_inputpoints.Set(value);
			}
		}

		public BareInputPoints InputPoints
		{
			get
			{
				return pullf_inputpoints.Get();
			}
		}
	}
}

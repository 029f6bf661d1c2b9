using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using BriveRex;

namespace MelneFen
{
	/// <summary>
	/// AgentView's critical-issues tab: the loaded folder's issues that stop printing, whether
	/// there are any, and whether the tab shows.
	/// </summary>
	public partial class AgentView
	{
		/// <summary>
		/// The loaded folder's critical issues: those still unmet that stop printing
		/// (TroubleCode.Fatal), with the sub issues of the folder's issues; group definitions aside.
		/// </summary>
		IEnumerable<Issue> compute_baddies(IMarkDirty m)
		{
			var im = DBPull(m)?.MyContainer.Get<IssuesManager>(m, "IssuesManager");
			if (im == null) return null;
			return im.ComputeIssuesForPredicate(m, i => true)
				.Where(i => !i.pull_groupdef.Get(m) && i.pull_trouble.Get(m) == TroubleCode.Fatal).ToList();
		}

		/// <summary>The loaded folder has a critical issue ("IsCritical").</summary>
		bool compute_iscritical(IMarkDirty m)
		{
			return pull_baddies.Get(m).Any();
		}

		/// <summary>
		/// The folder's issues are still being made ("PresetsPreparing"): the shared presets and
		/// the smart folder's issues rest on data still arriving, so the issue list can't yet be told
		/// (read through a responsive handle, as IssuesManager reads that data).
		/// </summary>
		bool compute_presetspreparing(IMarkDirty m)
		{
			var im = DBPull(m)?.MyContainer.Get<IssuesManager>(m, "IssuesManager");
			if (im == null) return false;
			var h = MarkDirty.GetResponsiveHandle(m);
			im.pull_allissues.Get(h);
			return h.Indeterminate;
		}

		/// <summary>
		/// The critical tab shows once the folder's critical issues are settled and there are some;
		/// once its content has been loaded it stays, so meeting the last issue doesn't take it away.
		/// </summary>
		bool compute_showcritical(IMarkDirty m)
		{
			return pullf_crittab_loaded.Get(m) || (pull_iscritical.Get(m) && !pull_presetspreparing.Get(m));
		}
		public bool ShowCritical { get { return pull_showcritical.Get(); } }

		/// <summary>The critical tab brought forward loads its issues' input (ReloadCriticalItems).</summary>
		void CriticalTabSelected(object sender, System.Windows.RoutedEventArgs e)
		{
			if (e.OriginalSource == sender) ReloadCriticalItems();
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CT;
using CTData;
using BriveRex;

namespace MelneFen
{
	/// <summary>
	/// AgentView's setup of a new folder of a given type: the target's datainit.xml (CTData.DataInit)
	/// names, for each folder type, the path its starting data goes on and the smart-data schemes it comes
	/// from; the sponsor's items of those schemes are laid over the new folder, then its drivers start.
	/// </summary>
	public partial class AgentView
	{
		/// <summary>The folder's init case is the one of the folder type (a case's path or title).</summary>
		void PrepareMatchingType(CTDataProviderBase folder, string foldertype)
		{
			var di = DataInit.FindOrCreateDataInit(null, folder);
			if (di != null) di.pullf_currentpath.Set(foldertype);
		}

		/// <summary>
		/// The smart items (ids, "N" format) the sponsoring company has in effect under the schemes of the
		/// folder's init case; none when the target has no datainit.xml or the case names no source.
		/// </summary>
		async Task<List<string>> GatherDataInit(CTDataProviderBase folder, string target, string sponsorid)
		{
			var di = DataInit.FindOrCreateDataInit(null, folder);
			if (di == null || string.IsNullOrWhiteSpace(sponsorid)) return new List<string>();
			di.pullf_currentcompany.Set(sponsorid);
			var items = await new SyncEvalPull<List<string>>(m =>
			{
				var h = MarkDirty.GetHandle(m);
				di.OnLoaded.Add(h);
				di.OnIntegrated.Add(h);
				if (!di.Loaded) return m.Indet<List<string>>(null);
				var found = di.pull_currentitems.Get(m);
				if (found == null) return new List<string>();
				return found.Where(i => i.uuid != Guid.Empty).Select(i => i.uuid.ToString("N")).Distinct().ToList();
			}) { AllowDefault = false }.Get(TimeSpan.FromSeconds(10));
			if (items == null) throw new Exception("The starting data of folder type " + target + "/" + di.pullf_currentpath.Look + " could not be read in time.");
			return items;
		}

		/// <summary>Lays each smart item over the folder, on the path of the folder's init case.</summary>
		async Task PerformInit(List<string> items, CTDataProviderBase folder)
		{
			if (folder == null || items == null || !items.Any()) return;
			var di = DataInit.FindOrCreateDataInit(null, folder);
			var onpath = di?.pull_currentgroup.Get()?.Path;
			var keys = items.Select(GuidParsing.ToGuidOrEmpty).Where(g => g != Guid.Empty).ToList();
			var sources = await new SyncEval<List<CTDataProviderBase>>(h => SmartItems.LookupBatch(h, keys, folder)) { AllowDefault = false }.Get(TimeSpan.FromSeconds(10));
			if (sources == null) throw new Exception("The starting data of the new folder could not be fetched in time.");
			foreach (var src in sources)
				SmartItems.Overlay(folder, onpath, src);
		}

		/// <summary>
		/// Starts what runs with a folder's data, new or loaded (GetLoadedTaskAsync): its issues manager
		/// (temporary saves start once it is stored, MakeFolderAppearLoaded) and its presets' monitor
		/// (pull_dmon's DataHMonitor over the published container); when no starting data came
		/// from the folder type, the forms' preset values are applied instead.
		/// </summary>
		void InstallDrivers(IDataContainer dc, bool installeddefaults)
		{
			if (dc == null) return;
			if (!(dc.GetAssoc((IHandle)null, "IssuesManager") is IssuesManager))
				new IssuesManager().MyContainer = dc;
			pull_dmon.Get();
			if (!installeddefaults) RunBluePresets();
		}

		/// <summary>
		/// Folder > New folder: the folder on screen is put away first (as on loading another), then the
		/// NewMenu's choice makes the new one (CreateNew): empty, a SEED folder, or a program's seed data.
		/// </summary>
		async void OnNewFolder(object sender, System.Windows.RoutedEventArgs e)
		{
			if (openingnew || !await GetLoadedTaskAsync(NoneLoaded)) return;
			newstuff = newstuff ?? new NewMenu(Target);
			var pop = new System.Windows.Controls.Primitives.Popup { Child = newstuff, PlacementTarget = sender as System.Windows.UIElement ?? this, StaysOpen = false };
			pop.Closed += (s, a) => newstuff.Cancel(null);
			openingnew = true;
			pop.IsOpen = true;
			try
			{
				if (!await newstuff.Interact()) return;
				pop.IsOpen = false;
				var seed = newstuff.UseProgram ? MyAgentDataAdapter.FetchSeed(newstuff.ProgramSelected) : newstuff.SeedData;
				await CreateNew(newstuff.StartSeed ? "StartSeed" : newstuff.sourceid, seed);
			}
			catch (Exception ex) { ShowException(ex); }
			finally { pop.IsOpen = false; pop.Child = null; openingnew = false; }
		}
	}
}

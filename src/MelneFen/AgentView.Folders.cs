using System;
using System.Threading.Tasks;
using System.Windows;
using CT;
using BriveRex;
using BelroRel;

namespace MelneFen
{
	/// <summary>
	/// The folder core of the view: one folder is loaded at a time (checked out, or fetched
	/// read-only for a peek), its data published to the session as "DB" through the folder
	/// factory, and unloaded again by checking its changes in, undoing the check-out, or just
	/// dropping it. beingLoaded/beingUnloaded say which folder is on its way in or out meanwhile.
	/// </summary>
	public partial class AgentView
	{
		/// <summary>
		/// Makes f the loaded folder; NoneLoaded just unloads. The folder loaded now is unloaded
		/// first (a new one is offered to be saved, as on closing). Peek fetches it read-only;
		/// otherwise it is checked out, after the check-out assistant when another session holds
		/// it; TakeOver takes the check-out whoever holds it, with the temporary changes saved up
		/// to then. False when the user cancels, another change is under way, or it fails (shown).
		/// </summary>
		private async Task<bool> GetLoadedTaskAsync(BankBoxPortal.Folder f, FolderLoadFlags flags = FolderLoadFlags.None)
		{
			if (f == null) f = NoneLoaded;
			if (beingLoaded != null || beingUnloaded != null) return false;
			var was = currentlyLoaded;
			if (was != null && was != NoneLoaded)
			{
				if (f != NoneLoaded && was.UUIDAbs == f.UUIDAbs) return true;
				if (was.New)
				{
					string label = await GetLabelForNewFolder(baselineFolderName(was.UUIDAbs), true, "You have unsaved changes. Save them?");
					if (label == null) return false;
					try
					{
						if (string.IsNullOrWhiteSpace(label)) await ExecuteFastUnload();
						else await CommitFolderAsyncExtra(label, false, false);
					}
					catch (Exception ex) { ShowException(ex); return false; }
				}
				else if (!await ExecuteUnloadTaskAsync()) return false;
			}
			if (f == NoneLoaded || f.UUIDAbs == Guid.Empty) return true;

			bool peek = flags == FolderLoadFlags.Peek, takeover = flags == FolderLoadFlags.TakeOver;
			beingLoaded = f;
			try
			{
				if (!peek && !takeover && f.CheckedOutToOtherAbs)
				{
					var asked = await folders_checkout_status(f);
					if (asked == false) return false;
					takeover = asked == true;
				}
				ErrorManagement.DoTimedNotification((peek ? "Retrieving " : "Checking out ") + f.Name + "...", 5, null);
				if (peek) await f.LoadTaskAsync();
				else await f.CheckOutTaskAsync(takeover);
				if (f.Data == null) throw new Exception("No data came back for folder " + f.Name);
				FolderComponent.LoadXml(f.Data, NORBELORFactory.LoadFlags.PublishToSession | (peek ? NORBELORFactory.LoadFlags.LoadReadOnly : NORBELORFactory.LoadFlags.LoadNormal));
				var dc = FolderComponent.Container;
				if (IDataContainerHelper.GetKey<Guid>(dc) != f.UUIDAbs) throw new Exception("The data of folder " + f.Name + " carries another folder's UUID.");
				if (!dc.IsReadOnly) dc.SetKey(f);
				// its issues manager, as a new folder's (its presets were laid when it was new)
				InstallDrivers(dc, true);
				// Taken-over data holds the other session's temporary saves: changes, already temp-saved.
				if (takeover && dc.Writeable) { (dc as Norbelor.DataContainer)?.core.Changed(); dc.Modifications = ModifyStatus.Saved; }
				currentlyLoaded = f;
				await MakeFolderAppearLoaded();
				return true;
			}
			catch (Exception ex)
			{
				ErrorManagement.WriteToLog("FAILURE loading folder " + f.Name + "\r\n");
				ErrorManagement.ReportException(ex);
				try
				{
					bool mine = HeldHere(f);
					f.UnloadFast();
					if (!peek && mine) await f.CheckInTaskAsync(false);
				}
				catch (Exception ex2) { ErrorManagement.ReportException(ex2); }
				// Whatever got published for it goes too: the folder before it was unloaded already.
				currentlyLoaded = null;
				await MakeFolderAppearUnloaded();
				ShowException(ex);
				return false;
			}
			finally
			{
				beingLoaded = null;
				ErrorManagement.EndTimedNotification();
			}
		}

		/// <summary>
		/// Unloads the loaded folder: its container's changes are checked in; with none, the
		/// check-out is undone. A read-only, new or no-longer-held folder is just dropped. False
		/// (shown, and the folder stays loaded) when the check-in fails.
		/// </summary>
		internal async Task<bool> ExecuteUnloadTaskAsync()
		{
			var f = currentlyLoaded;
			if (f == null || f == NoneLoaded) return true;
			var dc = DBForAll?.MyContainer;
			if (dc != null && IDataContainerHelper.GetKey<Guid>(dc) != f.UUIDAbs) dc = null;
			beingUnloaded = f;
			try
			{
				bool mine = dc != null && dc.Writeable && f.IdSync > 0 && HeldHere(f);
				if (dc != null) TempSaver.StopTempSave(dc);
				if (mine && dc.Modifications != ModifyStatus.NoChange)
				{
					ErrorManagement.DoTimedNotification("Saving changes to " + f.Name + "...", 5, null);
					var x = dc.AsXml(false);
					if (x == null) throw new Exception("Unable to obtain the folder data to store");
					f.Data = x;
					await f.CheckInTaskAsync(true);
				}
				else
				{
					if (f.IdSync > 0 && dc != null && dc.Writeable && dc.Modifications != ModifyStatus.NoChange)
						ErrorManagement.WriteToLog("Folder " + f.UUIDAbs + " (" + f.Name + ") unloaded without its changes: it is not checked out to this session.\r\n");
					f.UnloadFast();
					if (mine) await f.CheckInTaskAsync(false);
				}
				currentlyLoaded = null;
				await MakeFolderAppearUnloaded();
				return true;
			}
			catch (Exception ex)
			{
				ErrorManagement.WriteToLog("FAILURE unloading folder " + f.Name + "\r\n");
				ErrorManagement.ReportException(ex);
				if (dc != null) TempSaver.For(dc);
				ShowException(ex);
				return false;
			}
			finally
			{
				beingUnloaded = null;
				ErrorManagement.EndTimedNotification();
			}
		}

		/// <summary>
		/// f is held by this account and session (a check-out just made has no session recorded
		/// yet), read from its raw check-out fields, not the computed ones that lag a check-out.
		/// </summary>
		static bool HeldHere(BankBoxPortal.Folder f)
		{
			string sess = f.CheckedOutBySessionAbs;
			return f.iface != null && f.CheckedOutByAbs != 0 && f.CheckedOutByAbs == f.iface.AccountIdSync
				&& (string.IsNullOrEmpty(sess) || sess == MeldeTro.CTWebClient.GetUniformSessionId());
		}

		/// <summary>
		/// Drops the loaded folder at once: nothing is checked in or undone, and any check-out
		/// stays as it is on the server (it was lost, or the folder was never stored).
		/// </summary>
		internal async Task ExecuteFastUnload()
		{
			var f = currentlyLoaded;
			if (f == null || f == NoneLoaded) return;
			beingUnloaded = f;
			try
			{
				f.UnloadFast();
				currentlyLoaded = null;
				await MakeFolderAppearUnloaded();
			}
			finally { beingUnloaded = null; }
		}

		/// <summary>
		/// Stores the loaded new folder in Web storage under title (null: the name its data gives
		/// it, else a dated one), as a seed folder when seed. With staycheckedout it stays loaded
		/// and checked out; otherwise it is checked in and unloaded. Throws when it can't be stored.
		/// </summary>
		internal async Task CommitFolderAsyncExtra(string title, bool seed, bool staycheckedout)
		{
			if (!staycheckedout) beingUnloaded = currentlyLoaded;
			try
			{
				await PostFolderDetails(title, seed, staycheckedout);
			}
			finally
			{
				if (!staycheckedout) beingUnloaded = null;
			}
		}

		/// <summary>
		/// The loaded folder's data, published as "DB", now stands for it: its changes are
		/// temp-saved (TempSaver, through HandleTempSaveImage) once it has Web storage.
		/// </summary>
		Task MakeFolderAppearLoaded()
		{
			TempSaver.HandleTempSaveImage = HandleTempSaveImage;
			var f = currentlyLoaded;
			var dc = DBForAll?.MyContainer;
			if (f != null && f.IdSync > 0 && dc != null && IDataContainerHelper.GetKey<Guid>(dc) == f.UUIDAbs)
				TempSaver.For(dc);
			return Task.FromResult(0);
		}

		/// <summary>
		/// Releases the folder data published as "DB" (temp-saving stopped, the container
		/// discarded) and takes its form off the screen; the critical tab shows again only for the
		/// next folder's critical issues.
		/// </summary>
		async Task MakeFolderAppearUnloaded()
		{
			var dc = DBForAll?.MyContainer;
			if (dc != null)
			{
				TempSaver.StopTempSave(dc);
				dc.Discarded = true;
			}
			Repository.InProcess.SetValue("DB", null);
			pullf_crittab_loaded.Set(false);
			await ShowNoForms();
		}

		/// <summary>
		/// Without the publish/subscribe service the session holding f can't be asked to let it
		/// go: the user decides whether to take it over (true) or not (false).
		/// </summary>
		async Task<bool?> _StaticUsage(BankBoxPortal.Folder f)
		{
			string user = await new SyncEvalPull<string>(f.compute_checkedoutbyuser) { AllowDefault = false }.Get(TimeSpan.FromSeconds(2));
			return BriveRex.Message.Show("'" + f.Name + "' is checked out to " + (string.IsNullOrEmpty(user) ? "someone else" : user)
				+ " in another session, which cannot be reached from here.\r\n\r\nTake over the folder (data loss possible)?", "Check-Out Assistant",
				MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes;
		}

		/// <summary>Runs a on the main thread and waits until it has run.</summary>
		void SyncEvalPush(Action a)
		{
			TrackedJob.GetInMainThread(() => { a(); return true; });
		}

		/// <summary>
		/// While the folder's holder is asked to check it in, the program counts as busy waiting
		/// for the answer, for two minutes at most.
		/// </summary>
		void BusyFor()
		{
			const string waiting = "Waiting for the folder's holder to check it in";
			TrackedJob.AddBusy(waiting);
			TrackedJob.RunDelayed(() => TrackedJob.DropBusy(waiting), 2 * 60 * 1000);
		}

		/// <summary>
		/// After a forced remote check-in: the folders' check-out details are read again, so the
		/// list shows the folder's new holder.
		/// </summary>
		void CleanupNow()
		{
			var conn = Web2Connector;
			if (conn != null) conn.RefreshFolders();
		}
	}
}

/*
 * Creates and holds the current Norbelor data container for a session, and raises property
 * notifications when the session, container or UUID changes. The first non-null session triggers
 * resolution of its TargetInfo repository and Platform, and a default container is built once both
 * are known. New, NewSeed, the seeded New and LoadXml replace the container under a lock, and can
 * publish its main folder to the session as "DB". UseFolderName runs a script against the main
 * folder to derive a display name.
 */
using System;
using BriveRex;
using CT;
using Policy;

namespace BelroRel
{
	public class NORBELORFactory : CT.PropertyNotifier
	{
		/// <summary>
		/// Cached once resolved; the ?? in SessionChanged keeps an earlier result.
		/// </summary>
		Repository targetinfo;
		PullField<Repository> pullf_session = new PullField<Repository>();

		/// <summary>
		/// Script text executed by UseFolderName against the main folder.
		/// </summary>
		const string FolderNameScript = "Return(GetValueOf(\"CT13391\"))";
		PullProperty<CTDataProviderBase> pull_db = new PullProperty<CTDataProviderBase>();
		public PullField<IDataContainer> pullf_container = new PullField<IDataContainer>();
		Guid _uuid = Guid.Empty;

		public NORBELORFactory()
		{
			//initialize pulls
			Pulls();
		}
		private void Pulls()
		{
			pullf_container.MainThreadNotify = CheckContainer;
			pullf_session.MainThreadNotify = CheckSession;
			// pull_db reads the container through the dirty marker, so the main folder is
			// recomputed when the container changes; its notification raises no property.
			pull_db.generate = m => compute_db(m);
			pull_db.MainThreadNotify = MarkDirty.DoNothing;
		}
		private void CheckSession()
		{
			_Raise("Session");
		}
		public Repository Session
		{
			get { return pullf_session.Get(); }
			set
			{
				// Only the first non-null session is accepted; nulls and all later assignments are
				// ignored.
				if (value == null) return;
				var wassession = pullf_session.Look;
				if (wassession!=null) return;
				pullf_session.Set(value);
				SessionChanged();
			}
		}
		public Platform platform
		{
			get;
			private set;
		}

		private void SessionChanged()
		{
			// Once any container exists this does nothing, so a container from New or LoadXml is
			// not replaced here.
			if (pullf_container.Look != null) return;
			var sess = pullf_session.Look;
			if (sess == null) { targetinfo = null; platform = null; return; };
			// The lookups pass a Handle built on SessionChanged as their change callback, and the
			// ?? means only pieces still missing are fetched.
			targetinfo = targetinfo ?? sess.Get<Repository>(new Handle(SessionChanged), "TargetInfo");
			if (targetinfo == null) { platform = null; return; };
			platform = platform ?? targetinfo.Get<Platform>(new Handle(SessionChanged), "Platform");
			// Without a platform the method stops and leaves Container unset.
			if (platform == null)
			{
				return;
			}

			var pp = new Norbelor.DataContainer(sess, platform);
			// Checked again right before assignment so an existing container is not overwritten.
			if (pullf_container.Look == null)
			{
				Container = pp;
			};
		}
		public bool New()
		{
			lock (this)
			{
				// Every creation method needs the platform resolved by SessionChanged and returns
				// false without it, while LoadXml throws instead.
				if (platform == null) return false;
				var pp = new Norbelor.DataContainer(Session, platform);
				Container = pp;
				// Publishes the new main folder to the session under "DB"; the result reports
				// whether that folder exists.
				Session.SetValue("DB", pp.MainFolder);
				return (pp.MainFolder != null);
			}
		}
		public bool NewSeed()
		{
			lock (this)
			{
				if (platform == null) return false;
				var pp = new Norbelor.DataContainer(Session, platform);
				pp.SetAssoc("shareable","seed");
				Container = pp;
				Session.SetValue("DB", pp.MainFolder);
				return (pp.MainFolder != null);
			}
		}
		public bool New(string source, object seeddata)
		{
			lock (this)
			{
				if (platform == null) return false;
				var pp = new Norbelor.DataContainer(Session, seeddata, false, platform, false);
				// An unsaveable or read-only seeded container is rejected before anything is
				// published or replaced.
				if (IDataContainerHelper.IsUnsaveable(pp)) return false;
				if (pp.IsReadOnly) return false;
				pp.BypassUUID = Guid.NewGuid();
				var f = pp.MainFolder;
				if (!string.IsNullOrEmpty(source))
				{
					// The source id is limited to 32 characters; a 33-character id is logged and
					// returns false with Container unchanged.
					if (source.Length > 32)
					{
						ErrorManagement.WriteToLog("The source id for a seeded folder cannot exceed 32 characters in length:\r\n" + source + "\r\n");
						return false;
					}
					if (f != null)
					{
						object o = null;
						using (new SyncWrap("seed creator"))
						{
							// The source id is set with NativeRequired cleared, inside a SyncWrap;
							// success means the call returns the folder itself, and null, an
							// Exception or any other object is logged as failure.
							o = f.SetValueOf("$$159",  source , SetFlags.Default & ~ SetFlags.NativeRequired);
						};
						if (o == null)
						{
							ErrorManagement.WriteToLog("Unexpected null result when attempting to set the source id for a new seeded folder: " + source + "\r\n");
							return false;
						}
						var ex = o as Exception;
						if (ex != null)
						{
							ErrorManagement.WriteToLog("ERROR attempting to set source id for new seeded folder: " + source + "\r\n");
							ErrorManagement.ReportException(ex);
							return false;
						};
						if (o != f)
						{
							ErrorManagement.WriteToLog("Unexpected result when attempting to set the source id for a new seeded folder (" + source + "):\r\n" + o.ToString() + "\r\n");
							return false;
						}
					}
				};
				// Reached only when the checks pass or no source was given; the container is
				// replaced even if f is null, and in that case false is returned.
				Container = pp;
				Session.SetValue("DB", f);
				return (f != null);
			}
		}
		/// <summary>
		/// Bit flags that combine, e.g. LoadReadOnly | PublishToSession = 5 loads read-only and
		/// publishes "DB".
		/// </summary>
		public enum LoadFlags
		{
			LoadNormal = 0,
			LoadReadOnly = 1,
			LoadMinimal = 2,
			PublishToSession = 4,
			SetSeedStatus = 8
		};
		public void LoadXml(object o, LoadFlags flags)
		{
			lock (this)
			{
				if (platform == null) throw new Exception("Unable to load NORBELOR data stream into factory without resolved data dictionaries");
				bool ro = (flags & LoadFlags.LoadReadOnly) != 0;
				bool minimal = (flags & LoadFlags.LoadMinimal) != 0;
				bool seed = (flags & LoadFlags.SetSeedStatus) != 0;
				var pp = new Norbelor.DataContainer(Session, o, ro, platform, minimal);
				// SetSeedStatus marks the loaded container "shareable" = "seed", as NewSeed does.
				if(seed) pp.SetAssoc("shareable", "seed");
				Container = pp;
				if ((flags & LoadFlags.PublishToSession) != 0)
				{
					Session.SetValue("DB", pp.MainFolder);
				};
			}
		}
		CTDataProviderBase compute_db(IMarkDirty m)
		{
			IDataContainer ps = pullf_container.Get(m);
			if (ps == null) return null;
			return ps.MainFolder;
		}

		private void CheckContainer()
		{
			_Raise("Container");
		}
		public IDataContainer Container
		{
			get
			{
				return pullf_container.Get();
			}
			// Changing the container also refreshes UUID from its Guid key, or Guid.Empty for
			// null.
			private set
			{
				pullf_container.Set(value);
				if (value == null) UUID = Guid.Empty;
				else UUID = IDataContainerHelper.GetKey<Guid>(value);
			}
		}
		public Guid UUID
		{
			get
			{
				return _uuid;
			}
			private set
			{
				// "UUID" is raised only when the value actually changes.
				if (value == _uuid) return;
				_uuid = value;
				_Raise("UUID");
			}
		}

		public string UseFolderName(IMarkDirty m, CTDataProviderBase data = null, bool final=false)
		{
			var script = FolderNameScript;
			var db = data ?? pull_db.Get(m);
			if (db == null) return string.Empty;
			object o = null;
			// With final set or no dirty marker the script runs synchronously inside MTWaits;
			// otherwise it is started with ExecuteScriptAsync using the handle for m.
			if (final || (m == null))
			{
				using (new MTWaits())
				{
					o = db.ExecuteScript("Folder name script", script);
				}
			}
			else
				o = db.ExecuteScriptAsync("Folder name script", MarkDirty.GetHandle(m), script);
			// A null or Exception result gives an empty name; otherwise the text is trimmed and
			// capped at 45 characters, so a 50-character result keeps its first 45.
			if (o == null || o is Exception) return string.Empty;
			var n = o.ToString().Trim();
			if (n.Length > 45) return n.Substring(0,45);
			return n;
		}
	}// public class NORBELORFactory {  }
}

using System;
using System.Collections.Generic;
using BriveRex;
using CT;
using BelroRel;

namespace BelroRel
{
	public class EmptyDataContainer : BriveRex.IDataContainer
	{
		public IDataContainer master { get { return null; } set { } }
		public EmptyDataContainer()
		{
		}

		/// <summary>
		/// Root and MainFolder both return this one NoData instance, created with each container.
		/// </summary>
		BriveRex.CTDataProviderBase root = new BriveRex.NoData(null);
		public BriveRex.CTDataProviderBase Root { get { return root; } }
		public BriveRex.CTDataProviderBase MainFolder { get { return root; } }

		public IDataContainer FindSandbox(string nm) { return null; }
		public IDataContainer CreateSandbox(string nm) { return null; }
		public string GetSandboxId(IDataContainer ofc) { return null; }

		public object GetAssoc(IHandle h, string nm) { return null; }
		public object GetAssoc(IMarkDirty m, string nm) { return null; }
		public object SetAssoc(string nm, object v) { return null; }

		public string SandboxId { get { return null; } }


		public ICTNamespaceResolver NS { get { return null; } set { } }

		public Repository Session { get { return null; } set { } }
		public CT.Repository TargetRepository { get { return null; } }

		public object GetPlatform(IHandle h) { return null; }
		public bool IsValidObject(object d) { return false; }
		public CTDataProviderBase[] Deserialize(string label) { return new CTDataProviderBase[0]; }
		public CTDataProviderBase CreateOne(ITran type) { return null; }
		public IDataContainer CloneContainer(CloneType type, string modifs) { return null; }
		public IDataContainer VariationOf { get { return null; } }
		public CloneType KindOfClone { get { return CloneType.NotClone; } }
		public void PutToBackground(Action a) { }
		public void TakeFromBackground(Action a) { }
		public void AddError(Exception ex) { }
		/// <summary>
		/// Answers with a fixed empty key for each supported type: Guid.Empty, 0, 0L or
		/// DateTime.MinValue; any other type gives null.
		/// </summary>
		public object GetKey(Type keytype)
		{
			if (keytype == typeof(Guid)) return Guid.Empty;
			if (keytype == typeof(int)) return 0;
			if (keytype == typeof(long)) return 0L;
			if (keytype == typeof(DateTime)) return DateTime.MinValue;
			return null;
		}
		public bool SetKey(object key) { return false; }
		public bool IsReadOnly { get { return true; } }
		public bool Writeable { get { return false; } }
		public bool Viable { get { return false; } set { } }
		public bool TestOnly { get { return false; } set { } }
		/// <summary>
		/// Discarded is the only member that keeps a value assigned to it.
		/// </summary>
		public bool Discarded { get; set; }
        public void SetListActivation(Dictionary<string, bool> current) { }
        /// <summary>
        /// Returns a definite false rather than null, unlike a container that has no answer.
        /// </summary>
        public bool? GetListActivation(IHandle h, string key) { return false; }

        /// <summary>
        /// Returns null rather than an empty array, so callers must check for null.
        /// </summary>
        public CTDataProviderBase[] AllocatePseudoObjects(int n) { return null; }

        public void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, IStep step) { }

        public void LogAuditRecord(string entity, string ctxt, string symbol, string oldvalue, string newvalue) { }

        public ModifyStatus Modifications { get { return ModifyStatus.NoModification; } set { } }

        /// <summary>
        /// Add and remove are empty, so subscribed handlers are never stored or called.
        /// </summary>
        public event EventHandler OnAltered
        {
            add { }
            remove { }
        }
	}
}

/*
 * Presents a variation of another data container: every data object from the underlying container
 * is wrapped in a VaryNode owned by this component, cached by its serial, and variations parsed
 * from XML are set on those nodes. Most container properties and calls pass through to
 * VariationOf. A fixed list of association names is read from the underlying container, and all
 * other associations are held locally. Sandboxes are shallow clones of the underlying container,
 * recorded by id with this component as master. Any other clone is a new VaryComponent layered
 * over this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CT;
using BriveRex;
using Norbelor;


namespace ExtendedDataSpace
{
	public class VaryComponent : BriveRex.IDataContainer, BriveRex.ICTNamespaceResolver
	{
		public BriveRex.IDataContainer master { get; set; }

		/// <summary>
		/// With no master the component counts as discarded; the setter ignores its value.
		/// </summary>
		public bool Discarded { get { return master == null ? true : master.Discarded; } set { } }

		/// <summary>
		/// VaryNode wrappers keyed by the wrapped object's SafeSerial, guarded by a lock on this
		/// dictionary in MyVersion.
		/// </summary>
		private Dictionary<string, VaryNode> generated = new Dictionary<string, VaryNode>();
		private Dictionary<string, BriveRex.IDataContainer> sandy = new Dictionary<string, BriveRex.IDataContainer>();
		private Dictionary<string, object> associations = new Dictionary<string, object>();

		public VaryComponent(IDataContainer ofc)
		{
			// VariationOf must be set first, since MainFolder wraps VariationOf.MainFolder and
			// creates its VaryNode here.
			VariationOf = ofc;
			mypump.GetOwner = () => this;
			CTDataProviderBase.ActivateVisionRules(MainFolder);
		}

		/// <summary>
		/// Expects an element with vary children carrying loc, id and val attributes; text not
		/// starting with '&lt;' or failing to parse is ignored, as is any entry with no loc or id,
		/// or whose loc or symbol cannot be resolved.
		/// </summary>
		internal void ApplyVariations(string sx)
		{
			if (string.IsNullOrEmpty(sx)) return;
			sx = sx.Trim();
			if (!sx.StartsWith("<")) return;
			XElement xl = null;
			try
			{
				xl = XElement.Parse(sx);
			}
			catch { return; }
			var vrs = xl.Elements("vary").ToList<XElement>();
			if (!vrs.Any()) return;
			foreach (var v in vrs)
			{
				var loc = v.Attributes("loc").Select(l => l.Value).FirstOrDefault();
				if (string.IsNullOrEmpty(loc))
				{
					// Instruction to remove an object from the VM (for all intents and purposes) will not work in this scenario.
					continue;
				}
				var itmid = v.Attributes("id").Select(l => l.Value).FirstOrDefault();
				if (string.IsNullOrEmpty(itmid)) continue;
				// Deserialize returns VaryNode wrappers, and only the first object found for loc
				// receives the variation.
				var vobjs = Deserialize(loc);
				if (vobjs == null || !vobjs.Any()) continue;
				var vobj = vobjs.First() as VaryNode;
				if (vobj == null) continue;
				var lkup = ILookupHelper.LookupSymbol(vobj, itmid) as SymbolInfo;
				if (lkup == null) continue;
				// A missing val attribute passes null to SetVariation.
				string var = v.Attributes("val").Select(l => l.Value).FirstOrDefault();
				vobj.SetVariation(lkup, var);
			}
		}

		/// <summary>
		/// Maps an underlying object to this component's wrapper. A VaryNode comes back unchanged
		/// only when this component owns it, otherwise null; objects without a SafeSerial also give
		/// null.
		/// </summary>
		internal CTDataProviderBase MyVersion(CTDataProviderBase b)
		{
			if (b == null) return null;
			var vn = b as VaryNode;
			if (vn != null)
			{
				if (vn.owner == this) return b;
				return null;
			}
			var id = b.SafeSerial;
			if (string.IsNullOrEmpty(id)) return null;
			VaryNode r;
			lock (generated)
			{
				if (generated.TryGetValue(id, out r) && r!=null)
				{
					// A cached node that wraps a different object under the same serial is dropped
					// and replaced by a new one.
					if (r.wraps != b)
					{
						generated.Remove(id);
						r = null; // this case should never happen, without lots of message responses.....
					}
				}
				if (r == null)
					generated[id] = r = new VaryNode(this, b);
			}
			return r;
		}

		public CTDataProviderBase Root { get { return MyVersion(VariationOf.Root); } }

		public CTDataProviderBase MainFolder { get { return MyVersion(VariationOf.MainFolder); } }

		public IDataContainer FindSandbox(string nm)
		{
			if (string.IsNullOrEmpty(nm)) return null;
			if (!sandy.TryGetValue(nm, out var f)) return null;
			return f;
		}

		public IDataContainer CreateSandbox(string id)
		{
			var r = FindSandbox(id);
			if (r != null) return r;
			// The sandbox is a shallow clone, which comes from VariationOf rather than being a
			// VaryComponent.
			r = CloneContainer(CloneType.Shallow, null);
			if (r == null) return r;
			sandy[id] = r;
			r.master = this;
			return r;
		}

		public string GetSandboxId(IDataContainer ofc)
		{
			// When no sandbox matches, the default pair gives a null key.
			return sandy.Where(g => g.Value == ofc).FirstOrDefault().Key;
		}

		/// <summary>
		/// Names in the list, including null and empty, are read from the underlying container; all
		/// others come from the local store.
		/// </summary>
		public object GetAssoc(IMarkDirty m, string nm)
		{
			switch (nm)
			{
				case null:
				case "":
				case "journal":
				case "folderviable":
				case "issues":
				case "accountsreferenced":
				case "creator":
				case "createdon":
				case "nextaction":
				case "longid":
				case "dherrors":
				case "uuid":
					return VariationOf.GetAssoc(m, nm);
				default: return GetAssoc(nm);
			}
		}

		public object GetAssoc(IHandle h, string nm)
		{
			switch (nm)
			{
				case null:
				case "":
				case "journal":
				case "folderviable":
				case "issues":
				case "accountsreferenced":
				case "creator":
				case "createdon":
				case "nextaction":
				case "longid":
				case "dherrors":
				case "uuid":
					return VariationOf.GetAssoc(h, nm);
				default: return GetAssoc(nm);
			}
		}

		private object GetAssoc(string nm)
		{
			// AllObjects returns a snapshot of every VaryNode generated so far; any other name
			// returns null when not stored.
			if (nm == "AllObjects")
			{
				return generated.Values.OfType<object>().ToArray();
			}
			else
			{
				object a;
				lock (associations)
				{
					if (!associations.TryGetValue(nm, out a)) a = null;
				}
				return a;
			}
		}

		/// <summary>
		/// Listed names are not stored: the call only returns the underlying container's value.
		/// Other names are stored locally, and the previous value, or null, is returned.
		/// </summary>
		public object SetAssoc(string nm, object v)
		{
			switch (nm)
			{
				case null:
				case "":
				case "journal":
				case "folderviable":
				case "issues":
				case "accountsreferenced":
				case "creator":
				case "createdon":
				case "nextaction":
				case "longid":
				case "dherrors":
				case "uuid":
					return VariationOf.GetAssoc((IHandle)null, nm);
			}
			object r;
			lock (associations)
			{
				if (!associations.TryGetValue(nm, out r)) r = null;
				associations[nm] = v;
			}
			return r;
		}



		public string SandboxId { get { return null; } }

		public ICTNamespaceResolver NS { get { return this; } set { } }

		public Repository Session { get { return VariationOf.Session; } set { } }

		public Repository TargetRepository { get { return VariationOf.TargetRepository; } }

		public object GetPlatform(IHandle h)
		{
			return VariationOf.GetPlatform(h);
		}

		public bool IsValidObject(object d)
		{
			var vn = d as VaryNode;
			if (vn == null) return false;
			return vn.MyContainer == this;
		}

		/// <summary>
		/// Returns an array of data objects — but these will be VaryNode objects, not the original object from the VM
		/// </summary>
		/// <param name="label"></param>
		/// <returns></returns>
		public CTDataProviderBase[] Deserialize(string label)
		{
			var a = VariationOf.Deserialize(label);
			if (a == null) return null;
			return a.Select(i => MyVersion(i)).ToArray();
		}

		public CTDataProviderBase CreateOne(ITran type)
		{
			return null; // cannot create objects in this container
		}

		public IDataContainer CloneContainer(CloneType type, string modifs)
		{
			// Shallow clones come straight from the underlying container; any other type builds a
			// VaryComponent over this one with modifs applied as variations.
			if (type == CloneType.Shallow) return VariationOf.CloneContainer(type, modifs);
			// all variations and nested conatiners will be cloned deep
			var r = new VaryComponent(this);
			r.ApplyVariations(modifs);
			return r;
		}

		public IDataContainer VariationOf { get; protected set; }

		public CloneType KindOfClone { get { return CloneType.Deep; } }

		private Norbelor.PoolPump mypump = new Norbelor.PoolPump();

		public void PutToBackground(Action a)
		{
			mypump.Add(a);
		}

		public void TakeFromBackground(Action a)
		{
			mypump.Remove(a);
		}

		public void AddError(Exception ex)
		{ }

		public object GetKey(Type keytype)
		{
			return VariationOf.GetKey(keytype);
		}

		public bool SetKey(object key)
		{
			throw new VaryException("SetKey not implemented in VaryComponent");
		}

		public bool IsReadOnly { get { return VariationOf.IsReadOnly; } }

		public bool Writeable { get { return VariationOf.Writeable; } }

		public bool Viable { get { return VariationOf.Viable; } set { } }

		public bool TestOnly { get { return VariationOf.TestOnly; } set { } }

		public void SetListActivation(Dictionary<string,bool> current)
		{
			throw new VaryException("SetListActivation not implemented in VaryComponent");
		}

		public bool? GetListActivation(IHandle h, string key)
		{
			return VariationOf.GetListActivation(h, key);
		}

		public CTDataProviderBase[] AllocatePseudoObjects(int n)
		{
			return VariationOf.AllocatePseudoObjects(n);
		}

		public void LogAuditRecord(string entity, string ctxt, string symbol, string oldvalue, string newvalue)
		{
			// Not supported in variations, at least through this route - you can just construct the audit record in the standard way
		}
		
		public void WhyCreated(CTDataProviderBase src, CTDataProviderBase target, BriveRex.IStep step)
		{}

		public CTDataProviderBase FindNamespace(string name, CTDataProviderBase orig)
		{
			// $folder or $folder.xx will be handled by binding someone else's $folder directly into this datacontainer.
			// Here we are only concerned with namespaces in the objects themselves
			if (VariationOf.NS == null) return null;
			// A null orig resolves against this component's main folder wrapper.
			return VariationOf.NS.FindNamespace(name, orig ?? MainFolder);
		}

		public ModifyStatus Modifications { get { return ModifyStatus.read; } set { } }

		public event EventHandler OnAltered { add { } remove { } }
	}
}

/*
 * Finds the classes in Projection's assembly that carry this attribute, numbers them from 1 in
 * discovery order, and runs one by class name. CallProjection, exposed to scripts, unpacks a name,
 * an optional argument and an optional alternate context, then calls PseudoCopy. PseudoCopy maps
 * the name to an id, builds an instance, picks its main context and fetches the result. Results
 * are cached per container under a key built from the context and id, so later calls reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using CT;
using BriveRex;
using DoScript;

namespace Sim
{
	[AttributeUsage(AttributeTargets.Class)]
	[Extension]
	public class SpecialProjection : System.Attribute
	{
		public const int missgcthold = 5;

		static List<SpecialProjection> all = null;
		static Dictionary<string, SpecialProjection> allmapped = null;

		Type about = null;
		ConstructorInfo builder = null;
		ushort assignedid = 0;

		public SpecialProjection()
		{
			about = null;
			builder = null;
			assignedid = 0;
		}

		/// <summary>
		/// Returns null when the type lacks the attribute or has no public parameterless
		/// constructor. Otherwise it fills in about and builder on the attribute instance.
		/// </summary>
		static SpecialProjection SPFor(Type t)
		{
			object[] arr;
			object x;
			SpecialProjection sp;
			arr = t.GetCustomAttributes(typeof(SpecialProjection), false);
			if (arr == null || arr.Length == 0) return null;
			x = arr[0];
			sp = x as SpecialProjection;
			if (sp == null) return sp;
			if (sp.about == null) sp.about = t;
			if (sp.builder == null)
			{
				ConstructorInfo[] ary;
				ary = t.GetConstructors();
				if (ary == null || ary.Length == 0) return null;
				foreach (ConstructorInfo ci in ary)
				{
					if (ci.GetParameters().Length == 0)
					{
						sp.builder = ci;
						break;
					}
				}
				if (sp.builder == null) return null;
			}
			return sp;
		}

		public class CritSec
		{
		}
		static CritSec mutex = new CritSec();

		/// <summary>
		/// Uses double-checked locking. all is published last, after allmapped, so a thread that
		/// passes the first check also finds the map filled. Ids equal list position + 1, which is
		/// what Create relies on.
		/// </summary>
		static int EnumerateAll()
		{
			if (all != null) return all.Count;
			lock (mutex)
			{
				if (all != null) return all.Count;
				List<SpecialProjection> found;
				Dictionary<string, SpecialProjection> allm;
				Type test;
				Assembly assembly;
				Type[] types;
				found = new List<SpecialProjection>();
				allm = new Dictionary<string, SpecialProjection>();
				test = typeof(Projection);
				assembly = test.Assembly;
				types = assembly.LoadableTypes();
				foreach (Type tp in types)
				{
					SpecialProjection ans;
					ans = SPFor(tp);
					if (ans == null)
					{
						continue;
					}
					found.Add(ans);
					ans.assignedid = Convert.ToUInt16(found.Count);
					string x = tp.Name;
					// Two marked types with the same Name make Add throw.
					allm.Add(x, ans);
				}
				allmapped = allm;
				Interlocked.Exchange<List<SpecialProjection>>(ref SpecialProjection.all, found);
				return all.Count;
			}
		}
		private static ushort idOfProjection(string s)
		{
			SpecialProjection ans;
			EnumerateAll();
			if (allmapped == null || !allmapped.ContainsKey(s)) return 0;
			ans = allmapped[s];
			return ans.assignedid;
		}

		/// <summary>
		/// all is null until EnumerateAll has run, so ids should come from idOfProjection.
		/// </summary>
		internal static Projection Create(ushort id)
		{
			SpecialProjection ans;
			if (id < 1 || id > all.Count) return null;
			ans = all[id - 1];
			return ans.builder.Invoke(null) as Projection;
		}

		/// <summary>
		/// The per-container map is created under the container lock, and lookups then lock the
		/// map. With a null handle, a missing entry yields null instead of being created.
		/// </summary>
		public static object FindOrCreateProjectionResult(CT.IHandle h, CTDataProviderBase cx, ushort id)
		{
			if (cx == null || id == 0) return null;
			IDataContainer idc = cx.MyContainer;
			if (idc == null) return null;
			Dictionary<ProjectionKey, PullProperty<object>> hashmap = null;
			lock (idc) // Can't use h because it is most often null.
			{
				hashmap = idc.GetAssoc(null, "CachedProjections") as Dictionary<ProjectionKey, PullProperty<object>>;
				if (hashmap == null) idc.SetAssoc("CachedProjections", hashmap = new Dictionary<ProjectionKey, PullProperty<object>>());
			}
			ProjectionKey ky = new ProjectionKey(cx, id);
			PullProperty<object> pp = null;
			lock (hashmap)
			{
				if (!hashmap.TryGetValue(ky, out pp))
				{
					if (h == null) return null;		// the value did not exist, and we are not going to create it.
					hashmap[ky] = pp = new PullProperty<object>() { generate = ky.generate_projection };
				}
			}
			return pp.Get(h);
		}

		[BuiltIn]
		public static object CallProjection(object env, params object[] actuals)
		{
			// The first actual is the name. The second supplies the argument, of which only the
			// first element is used. The third replaces the context; if it is invalid, an
			// Exception object is returned rather than thrown.
			if (actuals == null || actuals.Length < 1) return null;
			string nm = DoScript.Environment.GetString(actuals[0]);
			if (string.IsNullOrEmpty(nm)) return null;
			IDoEnvironment ev = env as IDoEnvironment;
			if (ev == null) return null;
			CTDataProviderBase ctx = ev.DataContext as CTDataProviderBase;
			if (ctx == null) return null;
			ListOp args = new ListOp(TriState.Undetermined);
			Resolver res;
			Handle hfull;
			ListOp ans;
			if (actuals.Length > 1)
			{
				CTDataProviderBase[] ary = ctx.ConvertToList(actuals[1]);
				if (ary != null && ary.Any()) args.SetStatic(ary.First());
			}
			if (actuals.Length > 2)
			{
				CTDataProviderBase[] ary = ctx.ConvertToList(actuals[2]);
				if (ary == null || !ary.Any() || ary.First() == null) return new Exception("Invalid alternate context");
				ctx = ary.First();
			}
			res = ctx.MyResolver as Resolver;
			hfull = ev.FullHandle as CT.Handle;
			ans = PseudoCopy(hfull, res, ctx, nm, args) as ListOp;
			if (ans == null) return null;
			return ans.First;
		}
		/// <summary>
		/// Returns an empty ListOp for an unknown name, a failed construction or a null main
		/// context. It throws only when ctxt is not a data provider.
		/// </summary>
		public static Op PseudoCopy(CT.Handle notif, Resolver r, object ctxt, string nm, ListOp listop)
		{
			ListOp ans = new ListOp(TriState.Undetermined);
			ushort id;
			id = idOfProjection(nm);
			if (id == 0) return ans;
			Projection pr;
			pr = Create(id);
			if (pr == null) return ans;
			CTDataProviderBase cx = ctxt as CTDataProviderBase;
			if (cx == null) throw new Exception("Projection requested on a non-CTDataProviderBase");
			CTDataProviderBase ss = pr.MainContext(cx, listop);
			if (ss == null) return ans;
			object pp = FindOrCreateProjectionResult(notif, ss, id);
			if (pp != null) ans.SetStatic(pp);
			return ans;
		}
	}
}

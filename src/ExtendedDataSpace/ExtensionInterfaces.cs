using System;
using System.Collections.Generic;
using System.Linq;
using BriveRex;
using CT;
using System.Diagnostics.CodeAnalysis;

namespace ExtendedDataSpace
{
	/// <summary>
	/// An instance of type InitAttribute should never be created.  It's purpose is to flag an assembly
	/// as containing data extensions (providers) that should be considered by the various Map*() 
	/// methods on this class.
	/// </summary>
	[SuppressMessage("Microsoft.Interoperability", "CA1409:ComVisibleTypeBaseTypesShouldBeComVisible")]
	[AttributeUsage(AttributeTargets.Assembly)]
	public class InitAttribute : Attribute
	{
		/// <summary>
		/// The delegate type used to make specialized lookup functions available to the solver.
		/// </summary>
		public delegate ISymbol LookupFunc(IHandle cb, string symbol, ILookupTran targetsupplier);
		/// <summary>
		/// The delegate type used to allow for the expansion of the set of recognized namespaces in CTScript expressions.
		/// </summary>
		public delegate CTDataProviderBase DataSpaceGenerator(CTDataProviderBase from, CTDataProviderBase orig);
		/// <summary>
		/// Maps a string to a function that constructs a lookup function capable of resolving a symbol directly to a value.
		/// </summary>
		public static LookupFunc MapLookup(string str)
		{
			if (str == null) return null;
			InitEntryPoints();
			LookupFunc ret = null;
			if (!LookupMappings.TryGetValue(str, out ret) || ret == null) return null;
			return ret;
		}
		/// <summary>
		/// Maps a namespace to a data provider that presents an alternative view of the main domain, or a specialized view of the domain
		/// provided as the second parameter.  Namespaces are allowed to compose.
		/// </summary>
		public static CTDataProviderBase MapNamespace(string str, CTDataProviderBase mainf, CTDataProviderBase specif)
		{
			if (str == null) return null;
			InitEntryPoints();
			DataSpaceGenerator ret = null;
			if (!DataSpaceMappings.TryGetValue(str, out ret) || ret == null) return null;
			return ret(mainf, specif);
		}
		/// <summary>
		/// A special Critical Section reference for exclusive management of the entry point mappings
		/// </summary>
		private static CritSec epCritsec = new CritSec();
		/// <summary>
		/// Records the namespaces defined over the supported actors and relations. May be null, include that check on access.
		/// </summary>
		internal static Dictionary<string, DataSpaceGenerator> DataSpaceMappings = null;
		/// <summary>
		/// Records the lookup values defined over the supported actors and relations.  May be null, include that check on access.
		/// </summary>
		internal static Dictionary<string, LookupFunc> LookupMappings = null;
		/// <summary>
		/// A basic critical section utility type used for locking.
		/// </summary>
		public class CritSec
		{
		}
		/// <summary>
		/// Used to insert an extra processing step to be applied for all assemblies about to be loaded; not used when the content of DataSpaceMappings /is/ ready.
		/// This is a coarse implementation, it may fail to handle concurrency cases.
		/// </summary>
		public static Action PreloadAssemblies = delegate { };
		/// <summary>
		/// Call may be redundant, or forced early.  This should only be called while not holding a critical section of any other kind.
		/// </summary>
		public static void InitEntryPoints()
		{
			if (DataSpaceMappings != null) return; // This should happen before a lock is applied
			// This code should be the only code to access the shared data outside the critical section.  It should not
			// read this data without obtaining the critical section first (though if this statement changes, each of the 
			// read statements in the two mapping functions may need to be protected by locks.)
			lock (epCritsec) // First lock on epCritsec
			{
				if (DataSpaceMappings != null) return; // This can happen if threads race past the outside check.
				PreloadAssemblies();
				Dictionary<string, DataSpaceGenerator> LDataSpaceMappings = new Dictionary<string, DataSpaceGenerator>();
				Dictionary<string, LookupFunc> LLookupMappings = new Dictionary<string, LookupFunc>();
				System.Collections.Generic.List<System.Reflection.Assembly> assies = AppDomain.CurrentDomain.GetAssemblies().Where(ass => !ass.GlobalAssemblyCache).ToList();
				foreach (var assy in assies)
				{
					if (!assy.GetCustomAttributes(typeof(InitAttribute), false).Any()) continue;
					foreach (var typo in assy.LoadableTypes().Where(typo => typo.IsClass))
					{
						ProviderAttribute pa = typo.GetCustomAttributes(typeof(ProviderAttribute), false).OfType<ProviderAttribute>().FirstOrDefault();
						if (pa == null) continue;
						System.Reflection.MethodInfo[] meths = typo.GetMethods();
						foreach (var method in meths)
						{
							if (!method.IsStatic) continue;
							var fl = method.GetCustomAttributes(typeof(ForLookupAttribute), false).OfType<ForLookupAttribute>().ToList();
							if (fl == null || !fl.Any()) continue;
							if (!typeof(ISymbol).IsAssignableFrom(method.ReturnType)) continue;
							System.Reflection.ParameterInfo[] parmz = method.GetParameters();
							if (parmz.Any(kpi => !(!kpi.IsOut && !kpi.IsOptional) || kpi.IsRetval)) continue;
							if (parmz.Length != 3) continue;
							if (parmz[0].ParameterType != typeof(IHandle)) continue;
							if (parmz[1].ParameterType != typeof(string)) continue;
							if (parmz[2].ParameterType != typeof(ILookupTran)) continue;
							foreach (var cand in fl)
							{
								System.Reflection.MethodInfo mcopy = method;
								LLookupMappings[cand.prefix] = (cb, str, ok) => mcopy.Invoke(null, new object[] { cb, str, ok }) as ISymbol;
							}
						}
						foreach (var method in meths)
						{
							DataSpaceAttribute dsa = method.GetCustomAttributes(typeof(DataSpaceAttribute), false).OfType<DataSpaceAttribute>().FirstOrDefault();
							if (dsa == null) continue;
							if (!typeof(CTDataProviderBase).IsAssignableFrom(method.ReturnType)) continue;
							System.Reflection.ParameterInfo[] parmz = method.GetParameters();
							if (parmz.Any(kpi => !(!kpi.IsOut && !kpi.IsOptional) || kpi.IsRetval)) continue;
							if (method.IsStatic)
							{
								if (parmz.Length != 2 || parmz.Any(ki => ki.ParameterType != typeof(CTDataProviderBase))) continue;
								System.Reflection.MethodInfo mcopy = method;
								LDataSpaceMappings[dsa.prefix] = (c1, c2) => mcopy.Invoke(null, new object[] { c1, c2 }) as CTDataProviderBase;
							}
							else
							{
								if (!typeof(CTDataProviderBase).IsAssignableFrom(typo)) continue;
								if (parmz.Length != 1) continue;
								if (parmz[0].ParameterType != typeof(CTDataProviderBase)) continue;
								System.Reflection.MethodInfo mcopy = method;
								LDataSpaceMappings[dsa.prefix] = (c1, c2) => mcopy.Invoke(c1, new object[] { c2 }) as CTDataProviderBase;
							}
						}
					}
				}
				// Above may leave this as empty, however, below is the primary marker that says it's ready for successful access
				// NEVER access this except from within this critical section. Always protected by lock(epCritsec)
				LookupMappings = LLookupMappings;
				// NEVER access this except from within this critical section. Always protected by lock(epCritsec)
				DataSpaceMappings = LDataSpaceMappings;
			}
		}
	}

	/// <summary>
	/// Used to flag a class as a provider class (factory that supports MapUsing and namespace generation)
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class ProviderAttribute : Attribute
	{
		/// <summary>
		/// Constructor purposefullly offers no data
		/// The class must be public, itself otherwise compatible with the 
		/// Activator class, and with methods marked for the appropriate
		/// namespace resolution functions.
		/// </summary>
		public ProviderAttribute()
		{
		}
	}
	/// <summary>
	/// Used to flag a method as the constructor for a specific namespace.
	/// 
	/// If the method is of the form Data, Data -> Data then it is static.
	/// If the method is of the form Data -> Data then it is on a provider class (flagged so using the provider class attribute) and not static.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class DataSpaceAttribute : Attribute
	{
		/// <summary>
		/// The prefix that causes CTScript parsing and compilation to map an identifier like xx:yy to this method handler.
		/// </summary>
		public string prefix { get; private set; }
		/// <summary>
		/// The prefix that shall be matched at the start of a CTScript expression in order to use this constructor.
		/// </summary>
		public DataSpaceAttribute(string pfx)
		{
			prefix = pfx;
		}
	}

	/// <summary>
	/// Used to flag a method as one that may resolve a symbol (or "word") that corresponds to this namespace.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class ForLookupAttribute : Attribute
	{
		/// <summary>
		/// The name which this method handler will be held responsible for resolving.
		/// </summary>
		public string prefix { get; private set; }
		/// <summary>
		/// The name which this method handler will be held responsible for resolving.
		/// </summary>
		public ForLookupAttribute(string pfx)
		{
			prefix = pfx;
		}
	}

}

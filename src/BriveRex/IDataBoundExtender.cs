/*
 * Extension methods read binding values from an IDataBound. When the object also implements
 * IDependencyShadow, they read from its general_dependencies store, passing along the IMarkDirty.
 * Otherwise they read the object's own DataContext, DataPath and Displacement. PullImpl maps a
 * string key to one of the two readers.
 */
using System;

using System.Windows;
using System.Windows.Automation;
using CT;
using CTData;

namespace BriveRex
{
    public static class IDataBoundExtender
    {
        public static object PullImpl(this IDataBound db, IMarkDirty m, string key)
        {
            if (db == null)
                return null;

            // Any other key, including null, yields null.
            switch (key)
            {
                case "Context":
                    return db.AnyThreadContext(m);
                case "FullDataPath":
                    return db.FullDataPath(m);
            }
            return null;
        }

        public static CTDataProviderBase AnyThreadContext(this IDataBound db, IMarkDirty m)
        {
            if (db == null)
                return null;
            var nr = db as IDependencyShadow;
            if (nr != null)
                return nr.general_dependencies.GetValue<CTDataProviderBase>(m,FrameworkElement.DataContextProperty);
            return db.DataContext as CTDataProviderBase;
        }

        // Return the full data path, with the displacement prefixed.
        public static string FullDataPath(this IDataBound db, IMarkDirty m)
        {
            if (db == null)
                return null;

            var dp = "";
            var dpm = "";
            IDependencyShadow nr = db as IDependencyShadow;
            if (nr != null)
            {
                dp = nr.general_dependencies.GetValue<string>(m, Input.DataPathProperty);
                dpm = nr.general_dependencies.GetValue<string>(m, Input.DisplacementProperty);
            } else
            {
                dp = db.DataPath;
                dpm = db.Displacement;
            }
            // An empty data path gives null even when a displacement is set.
            if (String.IsNullOrEmpty(dp))
                return null;
            if (String.IsNullOrEmpty(dpm))
                return dp;
            // Example: displacement "a/b/" with path "c" gives "a/b/c"; trailing slashes are
            // trimmed so exactly one joins them.
            return dpm.TrimEnd('/') + "/" + dp;
        }
    }
}

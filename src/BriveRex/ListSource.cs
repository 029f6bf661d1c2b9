/*
 * Evaluates a data path against an owner's DataContext to produce a list of data providers,
 * reading the owner's values through its DependencyShadow. The path is either fixed at
 * construction or taken from the owner's DataPath, and compute_netpath joins it with the
 * Displacement. compute_list then evaluates that path either locally or against the main folder,
 * depending on Local. An Exception returned by the evaluation is kept in the failure list instead
 * of producing a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CT;

namespace BriveRex
{
    public class ListSource
    {
        private IDependencyShadow customer;
        private List<Exception> bindingfailures = new List<Exception>();
        public List<Exception> Failures
        {
            // Returns a copy, so callers never see later clears or additions.
            get { return bindingfailures.ToList(); }
        }
        string fixedpath = null;
        PullProperty<string> pull_netpath = new PullProperty<string>();
        public PullListProperty<CTDataProviderBase> pull_list = new PullListProperty<CTDataProviderBase>();
        internal CTDataProviderBase BaseContext = null;
        internal string DataPath = null;

        public ListSource(IDependencyShadow c, string fp)
        {
            customer = c;
            fixedpath = fp;
            Common();
        }
        public ListSource(IDependencyShadow c)
        {
            customer = c;
            Common();
        }
        /// <summary>
        /// With no owner nothing is registered and both computations return null. DataPath is
        /// registered only when no fixed path was given, since a fixed path takes its place.
        /// </summary>
        void Common()
        {
            Pulls();
            if (customer == null)
                return;
            if (string.IsNullOrEmpty(fixedpath))
            {
                customer.general_dependencies.Register(Input.DataPathProperty);
            }
            customer.general_dependencies.Register(Input.DisplacementProperty);
            customer.general_dependencies.Register(Input.LocalProperty);
            customer.general_dependencies.ShadowDataContext();
        }
        void Pulls()
        {
            pull_list.generate = compute_list;
            pull_list.MainThreadNotify = MarkDirty.DoNothing;
            pull_netpath.generate = compute_netpath;
            pull_netpath.MainThreadNotify = MarkDirty.DoNothing;
        }
        string compute_netpath(IMarkDirty m)
        {
            if (customer == null)
                return null;
            // a file path could be a single argument binding(s), or it could be shadowed from all the binding fields of the underlying element
            string fpath = fixedpath;
            if (string.IsNullOrEmpty(fpath))
                fpath = customer.general_dependencies.GetValue<string>(m, Input.DataPathProperty);
            if (string.IsNullOrEmpty(fpath))
                return null;
            if (fpath.Contains(':'))
            {   // existing protocol
                return fpath;
            }
            string disp = customer.general_dependencies.GetValue<string>(m, Input.DisplacementProperty);
            if (string.IsNullOrEmpty(disp))
                return fpath;
            // Displacement 'root/sub/' with path 'items' gives 'root/sub/items'. Displacement
            // '/root/' with './items' gives './root/items', the displacement being inserted after
            // the leading dot.
            bool slash = fpath.StartsWith("./");
            if (slash)
                return "./" + disp.Trim('/') + fpath.Substring(1);
            return disp.TrimEnd('/') + "/" + fpath;
        }

        public bool BackTag { get; private set; }
        public string BackTagSym { get; private set; }
        public ISymbol BackTagSymbol { get; private set; }
        public string BackTagAt { get; private set; }

        bool testsymbol(string s, CTDataProviderBase cx)
        {
            // Cleared first, so a failed test leaves every back-tag property null.
            BackTagSym = BackTagAt = null;
            BackTagSymbol = null;
            if(cx == null || string.IsNullOrEmpty(s))
            {
                return false;
            }
            // Only the last path segment counts, and it must be '*' followed by a list symbol the
            // context knows.
            string x = s.Split('/').Last();
            if(string.IsNullOrEmpty(x))
            {
                return false;
            }
            if(!x.StartsWith("*"))
            {
                return false;
            }
            x = x.Substring(1);
            ISymbol si = cx.LookupSymbol(x);
            if(si == null || !si.islist)
            {
                return false;
            }
            BackTagSymbol = si;
            BackTagSym = x;
            BackTagAt = s.TrimEnd(x.ToCharArray()).TrimEnd('*').TrimEnd('/');
            return true;
        }

        public IEnumerable<CTDataProviderBase> compute_list(IMarkDirty m)
        {
            BackTag = false;
            if (customer == null)
                return null;
            // DataContext is read through the shadow with the mark, and only a CTDataProviderBase
            // context yields a list. These early returns come before the failure list is cleared,
            // so earlier failures stay.
            CTDataProviderBase cb = customer.general_dependencies.GetValue<CTDataProviderBase>(m, FrameworkElement.DataContextProperty);
            BaseContext = cb;
            if (cb == null)
                return null;
            string path = pull_netpath.Get(m);
            if (string.IsNullOrEmpty(path))
                return null;
            // we want to remember this for listbinding interrogates @phys
            DataPath = path;

            BackTag = testsymbol(path, cb);

            bool local = customer.general_dependencies.GetValue<bool>(m, Input.LocalProperty);
            // When Local is false, both the base context and the evaluation switch to the
            // container's main folder through GetMainValueOf.
            if (!local)
                BaseContext = cb.MyContainer.MainFolder;

            // Cleared just before evaluating so Failures reflects only this evaluation. An
            // Exception returned as the value is recorded and gives a null list instead of being
            // converted.
            bindingfailures.Clear();
            object obj = local ? cb.GetValueOf(m.GetHandle(), path) : cb.GetMainValueOf(m.GetHandle(), path);
            Exception ex = obj as Exception;
            if (ex != null)
            {
                bindingfailures.Add(ex);
                return null;
            }
            return cb.ConvertToList(obj);
        }
    }
}

/*
 * Two providers wrap another data provider and answer path queries about lists. ListDS looks up
 * list definitions for a handle through a ScopedListResolver and returns one of four things: a
 * definition, its instance or active entries, a property, or a choice list built from entries.
 * ListStringDS counts the items at a path, returns them as an array, or checks whether one more
 * can be created, and it adds or removes items through a SlideController. Each provider is built
 * by a static factory marked with a DataSpace attribute. Most failures come back as a null or
 * Exception return value instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using CT;
using CTData;
using CommonExtensions;
using xdict;
using BriveRex;
using System.IO;

namespace ExtendedDataSpace
{
    [ProviderAttribute]
    public class ListDS : CTDataProviderWrapper
    {
        /// <summary>
        /// Taken from the wrapped provider's context when the provider is built; if it is null,
        /// every lookup returns null.
        /// </summary>
        ScopedListResolver resolver;
        OneShotEvent defschanged = new OneShotEvent();


        public ListDS(CTDataProviderBase b) : base(b) {
            resolver = ScopedListResolver.FromContext(b);
        }
        /// <summary>
        /// Returns the main folder of the first non-null candidate: the candidate itself if
        /// IsMainFolder, otherwise its container's MainFolder. Candidates that yield null are
        /// skipped. Example: (null, x) where x is not main and x's container has MainFolder m gives
        /// m.
        /// </summary>
        public static CTDataProviderBase FindMainFolder(params CTDataProviderBase[] candid)
        {
            if (candid == null) return null;
            return
                candid
                .Where(cdt => cdt != null)
                .Select(j => j.IsMainFolder ? j : j.MyContainer != null ? j.MyContainer.MainFolder : null)
                .Where(cdt => cdt != null)
                .FirstOrDefault();

        }
        /// <summary>
        /// The main-folder argument is tried before the specific one, and no provider is made when
        /// neither gives a main folder.
        /// </summary>
        [DataSpace("list")]
        static public CTDataProviderBase mkit(CTDataProviderBase mainf, CTDataProviderBase specif)
        {
            var cdt = FindMainFolder(mainf, specif);
            if (cdt == null) return null;
            return new ListDS(cdt);
        }

        void dchange()
        {
            defschanged.Fire();
        }

        

        public override object GetValueOf(IHandle cb, string path)
        {
            if (String.IsNullOrEmpty(path)) return null;
            if (wrapped == null) return null;
            if (resolver == null) return null;
            // Definitions are pulled per handle, so results depend on the caller's scope.
            var defs = resolver.pull_scopedefs.Get(cb);
            if (defs == null) return null;


            //path:
            //string: alldefs -> what it says
            //otherwise: Path.Parameter
            if (path == "alldefs")
            {
                // The pulled values are discarded; these calls only request instances and active
                // entries for every definition before the whole set is returned.
                foreach(var df in defs.Values)
                {
                    df.pull_instances.Get(cb);
                    df.pull_active.Get(cb);
                }
                return defs;
            }
            // Splits the directory off the last segment. For "forms/color.Active.addblank", slidx
            // is 6, dirpart is "forms/", and the dotted parts are color, Active and addblank, so
            // datapath becomes "forms/color". Without a slash, LastIndexOf gives -1, slidx is 0
            // and dirpart stays empty.
            var slidx = path.LastIndexOf('/') + 1;
            string dirpart = string.Empty;
            if (slidx > 0)
            {
                dirpart = path.Substring(0, slidx);
                path = path.Substring(slidx);
            }

            var spts = path.Split('.');

            var datapath = dirpart + spts[0];

            // A definition matches on its Path, or on its DynamicName if it is dynamic; the first
            // match wins.
            var def = defs.Values.FirstOrDefault(di => di.Path == datapath || (di.IsDynamic && di.DynamicName == datapath));

            if (def == null) return def;

            var insts = def.pull_instances.Get(cb);
            var actiz = def.pull_active.Get(cb);

            if (spts.Length > 1)
            {
                List<ListInstance> values = null;

                switch (spts[1])
                {
                    case "Instances":
                        values = insts;
                        break;
                    case "Active":
                        values = actiz;
                        break;
                    case "AssumeOffered":
                        return def.AssumeOffered ? "yes" : "no";
                    case "DynamicName":
                        return def.DynamicName;
                    case "IsDynamic":
                        return def.IsDynamic ? "yes" : "no";
                    case "Path":
                        return def.Path;
                    // Reports "yes" when the value stored at the definition's path is not among
                    // the active keys. It gives an empty string when there is no value, the value
                    // is an Exception, or it prints as empty, and null while the active list is
                    // unavailable.
                    case "Deprecated":
                        if (wrapped == null) return string.Empty;
                        var cval = wrapped.GetValueOf(cb, def.Path);
                        if (cval == null) return string.Empty;
                        var exz = cval as Exception;
                        if (exz != null) return string.Empty;
                        var cvs = cval.ToString();
                        if (string.IsNullOrEmpty(cvs)) return string.Empty;
                        if (actiz == null) return null; // the active entries are still being pulled
                        if (!actiz.Any(c => string.Equals(c.Key, cvs))) return "yes";
                        return "no";
                }

                if (values == null) return null;
                // With exactly two parts, the raw entry list is returned without conversion.
                if (spts.Length < 3) return values;

                // Every part after the second must be a known directive. Order does not matter and
                // repeats collapse, but any unknown word makes the whole query return null.
                var dirs = new HashSet<string>(spts.Skip(2));
                var addcurrent = dirs.Remove("addcurrent");
                var addblank = dirs.Remove("addblank");
                var tostream = dirs.Remove("tostream");
                if (dirs.Any()) return null;

                var choices = values.Select(k => new Shova(){ ShowValue = k.DisplayName, DataValue = k.Key }).ToList();

                // The blank choice goes first, and only when no existing choice already has an
                // empty data value.
                if (addblank && !choices.Any(t => String.IsNullOrEmpty(t.DataValue))) choices.Insert(0, new Shova() { ShowValue = "", DataValue = "" });

                // Appends the currently stored value, marked NonConforming, when no choice carries
                // it. Its label comes from all instances, not just the selected list, and falls
                // back to the raw value. Example: active keys a and b with stored value c appends
                // c.
                if (addcurrent)
                {
                    var cur = string.Empty;
                    if(wrapped != null)
                    {
                        var xob = wrapped.GetValueOf(cb, def.Path);
                        if (xob != null) cur = xob.ToString() ?? string.Empty;
                    }
                    if(!choices.Any(t=>string.Equals(t.DataValue, cur)))
                    {
                        var disp = insts.Where(k => k.Key == cur).Select(k => k.DisplayName).FirstOrDefault();
                        if (String.IsNullOrEmpty(disp)) disp = cur;
                        choices.Add(new Shova() { ShowValue = disp, DataValue = cur, NonConforming = true });
                    }
                }

                if(tostream) return Shova.BuildStream(choices);

                return choices;
            }
            return def;
        }
    }

    [ProviderAttribute]
    public class ListStringDS : CTDataProviderWrapper
    {
        /// <summary>
        /// The first dotted segment of a read path must be one of these; the rest is the list path
        /// on the wrapped provider.
        /// </summary>
        static HashSet<string> allowedstats = new HashSet<string>(new string[] { "count", "array", "canadd", "plus1" });
        static HashSet<string> alloweddirectives = new HashSet<string>(new string[] { "add", "remove" });

        public ListStringDS(CTDataProviderBase b) : base(b) { }


        [DataSpace("liststring")]
        public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
        {
            if (orig == null) return null;
            return new ListStringDS(orig);
        }

        public override object GetValueOf(IHandle cb, string path)
        {

            if (wrapped == null) return null;
            if (String.IsNullOrWhiteSpace(path)) return null;
            // Splits at the first dot only, so "count.rows/row" gives stat "count" and path2
            // "rows/row".
            var sps = path.Split(new char[]{'.'},2);
            if (sps.Length < 2) return null;
            var stat = sps[0];
            if (!allowedstats.Contains(stat)) return new Exception("Unknown list property:" + stat);
            var path2 = sps[1];

            // A null list counts as zero items.
            var items = wrapped.ConvertToList(wrapped.GetValueOf(cb, path2));

            var cnt = 0;
            if (items != null) cnt = items.Length;


            switch (stat)
            {
                case "count":
                    return cnt.ToString();
                case "array":
                    if (items == null) return new string[0];
                    return items.Select(j => j.SafeSerial).ToArray();
                case "canadd":
                    return SlideController._CanCreate(wrapped, path2, cnt);
                case "plus1":
                    var cnt2 = cnt;
                    if (SlideController._CanCreate(wrapped, path2, cnt)) cnt2++;
                    // Builds one positional reference per item, plus one more when creation is
                    // allowed. Example: SafeSerial S, path2 row, two items, creatable gives
                    // S/row[position()='0'], '1' and '2'.
                    return Enumerable.Range(0, cnt2).Select(a => wrapped.SafeSerial + "/" + path2 + "[position()='" + a + "']").ToArray();
            }
            return null;
        }

        public override object SetValueOf(string path, object val, SetFlags flgsin)
        {
            // Only NoAutoCreate and Recursed may be set; any other flag bit yields an Exception.
            if ((flgsin & (~(SetFlags.NoAutoCreate | SetFlags.Recursed))) != SetFlags.None) return new Exception("Invalid setvalueof flag(s) used.");
            if (String.IsNullOrWhiteSpace(path)) return new Exception("Empty path not allowed.");
            var sps = path.Split(new char[] { '.' }, 2);
            if (sps.Length < 2) return new Exception("Path must conform to directive.FA/CT");
            var dir = sps[0];
            if (!alloweddirectives.Contains(dir)) return new Exception("Unknown liststring directive:" + dir);
            var path2 = sps[1];
            // A value prefixed by the wrapped provider's SafeSerial and a slash is treated as a
            // reference. Everything after the first slash is read back from the wrapped provider,
            // matching the strings plus1 produces.
            if (val != null && val.ToString().StartsWith(wrapped.SafeSerial + "/"))
            {
                var remv = val.ToString().Split(new char[] { '/' }, 2)[1];
                val = wrapped.GetValueOf(remv);
            }

            var sc = new SlideController
            {
                DataPath = sps[1],
                StartContext = wrapped
            };
            // Waits up to three seconds for the can-create result, which only the add directive
            // checks.
            var can = (new SyncEval<bool>(sc.pull_cancreate.Get) { AllowDefault = true }).Provide(TimeSpan.FromSeconds(3));

            CTDataProviderBase[] items = null;

            switch(dir)
            {
                case "add":
                    if (!can) return new Exception("Unable to add item to list");
                    return sc.Create();
                case "remove":
                    items = wrapped.ConvertToList(val);
                    // Only the first object in the converted value is removed.
                    if (items == null || items.Length < 1 || items[0] == null) return new Exception("Unknown object to remove: " + val);
                    return sc.RemoveItem(items[0]);
            }

            return null;
        }
    }

}

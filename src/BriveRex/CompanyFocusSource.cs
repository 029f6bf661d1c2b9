/*
 * Publishes seven string properties read from a data provider, registering itself in the session
 * repository so it can be found there. When the session changes, the instance moves its
 * registration from the old repository to the new one. Each Rebind looks up, for every bound
 * property, a field name in the current focus settings and reads that field's value from the
 * provider. Missing settings, unmapped properties and empty values clear the property to null.
 */
using CT;
using System;

namespace BriveRex
{
    public class CompanyFocusSource : _ProfileSource
    {
        /// <summary>
        /// The entry key is the class name, so the old repository loses its reference before the
        /// new one gains it.
        /// </summary>
        protected override void OnSessionInit(Repository oldr, Repository newr)
        {
            if (oldr != null)
                oldr.SetValue(nameof(CompanyFocusSource), null);
            if (newr != null)
                newr.SetValue(nameof(CompanyFocusSource), this);
        }

        /// <summary>
        /// Each name is passed to SetProp and LongForm on every Rebind, in this order.
        /// </summary>
        private string[] propstobind = new string[]
        {
            "Adverb",
            "SubjectMod",
            "FS6",
            "ObjectMod",
            "Object",
            "Verb",
            "State",
        };

        public CompanyFocusSource()
        {
            // On the main thread Init is queued through RunAsync rather than run inside the
            // constructor; on other threads it runs at once.
            if (mysync.IsInMainThread())
                mysync.RunAsync(new Action(Init));
            else
                Init();
        }
        public override void Init()
        {
            base.Init();
            AutoSelectSingle = false;
            AddNullEntries = false;
            WriteToContext = false;
            WriteZipTo = null;
            AutoResetWhenDBChange();
        }

        private void SetProp(string pname, string v)
        {
            // A name matching no case leaves every property unchanged.
            switch (pname)
            {
                case AdverbF:
                    Adverb = v;
                    break;
                case SubjectModFSh:
                    SubjectMod = v;
                    break;
                case FS6F:
                    FS6 = v;
                    break;
                case ObjectModFSh:
                    ObjectMod = v;
                    break;
                case ObjectF:
                    Object = v;
                    break;
                case VerbF:
                    Verb = v;
                    break;
                case StateF:
                    State = v;
                    break;
            }
        }

        protected override void Rebind(IMarkDirty m, CTDataProviderBase d)
        {
            base.Rebind(m, d);
            var foset = pull_foset.Get(m);
            // A settings object without focus settings counts as absent, so every property is
            // cleared below.
            if (foset != null && foset.pullf_focussettings.Get(m) == null)
                foset = null;
            foreach (var f in propstobind)
            {
                if (d == null || foset == null)
                {
                    SetProp(f, null);
                    continue;
                }
                var fset = (string)null;
                var flong = LongForm(f);
                if ((!foset.allowedsettings.TryGetValue(flong, out fset))
                        || string.IsNullOrEmpty(fset))
                {
                    SetProp(f, null);
                    continue;
                }
                var h = MarkDirty.GetResponsiveHandle(m);
                var val = d.GetValueOf(h, fset);
                // An indeterminate read skips the property and keeps its previous value rather
                // than clearing it.
                if (h.Indeterminate) continue;
                // Errors and empty text both end as null; for example "" becomes null.
                if (val is Exception)
                    val = null;
                var v = (string)null;
                if (val != null)
                    v = val.ToString();
                if (string.IsNullOrEmpty(v))
                    v = null;
                SetProp(f, v);
            }
        }
    }
}

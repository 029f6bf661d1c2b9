/*
 * Process-wide cache of per-control binding XML keyed by FormPageOrd, plus a table of the
 * form/pages that were loaded or requested. Find returns a PullField value for a key; for a page
 * not yet requested it creates an empty field and fetches the whole page. Consume fills fields
 * from the reply and, past 20 pages, evicts the oldest page and nulls its fields. The bindings
 * lock guards both tables. Update and UpdateTab change stored elements locally only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using CT;
using CT.Net;
using BriveRex;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using BelroRel;

namespace MelneFen
{
    public class XamlModifs
    {
        private static Dictionary<FormPageOrd, PullField<XElement?>> bindings = new(); 
        /// <summary>
        /// Value is the load time used to pick the oldest page, or 2100-06-06 while a fetch is in
        /// flight.
        /// </summary>
        private static Dictionary<long, DateTime> formsbuffered = new(); 

        public static void CacheForm(string targ, int n, int p)
        {
            // Only form and page feed the key; the key text does not affect it.
            long k = GetFormPageKey(new FormPageOrd(null, n, p, "XXX"));
            if (k == 0) return; 

            lock (bindings)
            {
                // For a known page the time is refreshed to now, but the in-flight date is later
                // than now and stays; no second request starts.
                if (formsbuffered.ContainsKey(k))
                {
                    var wt = formsbuffered[k];
                    var rn = DateTime.Now;
                    if (rn > wt) formsbuffered[k] = rn; //bump us up
                    return;
                }
                else
                {
                    // The in-flight marker is set under the lock before fetching, so concurrent
                    // callers do not start a second request.
                    formsbuffered[k] = new DateTime(2100, 6, 6);
                }
            }

            var cli = new TabIndexClient(); //corresponding http service carries bind info for bulk transfer
            cli.GetBindings(targ, n, p, null, "TabIndex", null, (ex, uri) =>
            {
                // A failed fetch clears its in-flight marker so a later request can fetch again.
                lock (bindings)
                {
                    if (formsbuffered.TryGetValue(k, out var mt) && mt == new DateTime(2100, 6, 6)) formsbuffered.Remove(k);
                }
                HandleComError(ex,uri, $"Error retrieving tabindex bindings for form {n} page {p}: {ex.Message}");
            }, Consume); //get all the modifications for every control
        }

        private static void HandleComError(Exception ex, Uri u, string say)
        {
            ErrorManagement.ReportException(new Exception("Error retrieving input bindings: URI: " + u, ex));
            ErrorManager.DoMessageNotification(say + "\r\nDetails of this error have been written to MelneFenLog.txt"); 
        }

        /// <summary>
        /// Packs form into the high 32 bits and page into the low 32, with page below 1 treated as
        /// 1: form 3, page 0 gives (3 &lt;&lt; 32) + 1 = 12884901889. A form below 1 returns 0,
        /// which callers treat as no key.
        /// </summary>
        public static long GetFormPageKey(FormPageOrd o)
        {
            long key = o.f; 
            if (key < 1) return 0; 

            var p = o.p;
            if (p < 1) p = 1; 

            key <<= 32;
            key += p;

            return key; 
        }

        public static XElement? Find(IMarkDirty? m, FormPageOrd o) //and ensure it'll be populated soon
        {
            var fpk = GetFormPageKey(o);
            if (fpk == 0) return null; 

            PullField<XElement?> qq;
            bool reach = false;

            lock (bindings)
            {
                if (bindings.TryGetValue(o, out qq))
                {
                    return qq.Get(m);
                }

                // Without m no field is created and no fetch is started.
                if (m == null) return null;

                if (formsbuffered.TryGetValue(fpk, out var wt))
                {
                    //nothing, whatever it is we're good to go 
                }
                else
                {
                    reach = true;
                }

                // The empty field is stored before the lock is released, so a second caller finds
                // it instead of creating another.
                qq = new PullField<XElement?>()
                {
                    MainThreadNotify = MarkDirty.DoSynchronous
                };
                bindings[o] = qq;
            }

            // The fetch starts after the lock is released, using the target held in the in-process
            // repository.
            if (reach) //force the issue otherwise it might be a while
            {
                var targ = Repository.InProcess.Get<string>("Target");
                CacheForm(targ, o.f, o.p);
            }

            return qq.Get(m); 
        }

        public static int? FindTabIndex(IMarkDirty m, FormPageOrd o)
        {
            var x = Find(m, o);
            if (x == null) return null;

            var at = x.Attribute("TabIndex");
            if (at == null) return null;

            var res = 0;
            if (!int.TryParse(at.Value, out res)) return null;

            return res; 
        }

        /// <summary>
        /// Keys that have no field are ignored, so an update never creates an entry.
        /// </summary>
        public static void Update(FormPageOrd o, XElement? modifiedto)
        {
            lock (bindings)
            {
                if (!bindings.TryGetValue(o, out var qq)) return;

                qq.Set(modifiedto);
            }
        }

        public static void UpdateTab(FormPageOrd o, int tx)
        {
            // Find with null m never creates a field; the element is copied so the stored one is
            // not changed in place before Update replaces it.
            var x = Find(null, o);
            if (x == null) x = new XElement("binding");
            else x = new XElement(x);

            x.SetAttributeValue("TabIndex", tx);

            Update(o, x); 
        }


        /// <summary>
        /// Expects a root with numeric form and page attributes and child binding elements with key
        /// attributes; anything else is ignored.
        /// </summary>
        private static void Consume(XElement x) //see bindings.aspx for xml format
        {
            var  fy = (from c in x.Attributes("form") select c.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(fy)) return; 

            var ip = 0; 
            if (!int.TryParse(fy, out ip)) return;

            fy = (from c in x.Attributes("page") select c.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(fy)) return;

            var ip2 = 0;
            if (!int.TryParse(fy, out ip2)) return; 

            long fk = GetFormPageKey(new FormPageOrd(null, ip, ip2, "XXX")); 
            if (fk == 0) return;

            var keyatts = x.Elements("binding").Attributes("key").ToList();

            var forters = new Dictionary<FormPageOrd, XElement>(); 
            foreach (var att in keyatts)
            {
                var ord = new FormPageOrd(null, ip, ip2, att.Value);
                // With duplicate keys the later binding element wins.
                forters[ord] = att.Parent; 
            }

            var discards = new List<PullField<XElement?>>(); 

            lock (bindings)
            {
                foreach (var kvp in forters)
                {
                    // Existing fields are set so their waiters are notified; new keys get fields
                    // already holding their element.
                    if (bindings.TryGetValue(kvp.Key, out var qq)) qq.Set(kvp.Value); 
                    else bindings[kvp.Key] = new PullField<XElement?>(kvp.Value); 
                }

                formsbuffered[fk] = DateTime.Now; 
                
                // On the 21st page the one with the oldest time is evicted; an in-flight date is
                // far in the future, so such a page sorts last.
                if (formsbuffered.Count > 20)
                {
                    //remove oldest
                    var olds = formsbuffered.OrderBy(it => it.Value).Select(it => it.Key).FirstOrDefault();
                    formsbuffered.Remove(olds);

                    // Splits the evicted key back into form (high 32 bits) and page (low 32 bits).
                    var discform = (int)(olds >> 32);
                    var discpg = (int)(olds & 0xffffffff);

                    var toget = bindings.Keys.Where(k => k.f == discform && k.p == discpg).ToList();
                    foreach (var td in toget)
                    {
                        discards.Add(bindings[td]);
                        bindings.Remove(td);
                    }
                }
            }

            // Evicted fields are set to null after the lock is released, so holders of those
            // fields see null.
            foreach(var dd in discards) dd.Set(null); 
        }
    }
}

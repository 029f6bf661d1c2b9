using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using CT;
using BriveRex;

namespace CTData
{
    static public class DataHServices
    {
        /// <summary>
        /// Filters the Scope children of within to those with as many valid when clauses as whens;
        /// an empty whens list keeps only scopes with no valid clauses.
        /// </summary>
        static public IEnumerable<XElement> FirstPassWhen(XElement within, IEnumerable<XElement> whens)
        {
            // whens is enumerated several times here and later, so it must be a sequence that
            // yields the same elements on every pass.
            int numwhens = whens.Count();
            var scopes = within.Elements("Scope");
            if (!scopes.Any())
                return scopes;
            // First pass keeps only scopes whose count of valid when clauses equals the number of
            // requested whens; e.g. 2 whens keeps scopes with exactly 2 valid clauses, so a scope
            // with 3 is dropped even if it covers both.
            scopes = scopes.Where(b => b.Elements("when").Where(c => DHServer.Validwhen(c)).Count() == numwhens);
            return scopes;
        }
        static public bool IsWild(XElement w)
        {
            if (!DHServer.IsWild(w))
                return false;
            XAttribute v = w.Attribute("v");
            return ((v == null) || string.IsNullOrEmpty(v.Value));
        }
        static public bool HasQMatch(XElement x, string c)
        {
            XAttribute q = x.Attribute("q");
            return ((q != null) && string.Equals(q.Value, c));
        }
        static public bool HasVMatch(XElement x, string c)
        {
            XAttribute v = x.Attribute("v");
            return ((v != null) && string.Equals(v.Value, c));
        }
        /// <summary>
        /// Narrows the count-matched scopes so that, for each requested when, some clause has the
        /// same q and either the same v or a wild v; with equal counts this makes the scope's
        /// clause set match the request.
        /// </summary>
        static public IEnumerable<XElement> FindExactCompliantScopes(XElement within, IEnumerable<XElement> whens)
        {
            var base_until = FirstPassWhen(within, whens);
            if (base_until.Any() && whens.Any())
            {
                // further match items
                foreach (var wh in whens)
                {
                    // Every when passed in must carry a q attribute, or this throws.
                    string whenq = wh.Attribute("q").Value, whenval = null;
                    if (wh.Attribute("v") != null) whenval = wh.Attribute("v").Value;
                    // A missing or empty v on the requested when asks for a wild clause with the
                    // same q, not for any value.
                    if (string.IsNullOrEmpty(whenval))
                    {
                        // must have wild match and same q
                        base_until = base_until.Where(a => a.Elements("when").Where(w => (HasQMatch(w, whenq) && IsWild(w))).Any());
                    }
                    else
                    {
                        // must have exact match
                        base_until = base_until.Where(a => a.Elements("when").Where(w => (HasQMatch(w, whenq) && HasVMatch(w, whenval))).Any());
                    }
                }
            }
            // The result is lazy; each Where closes over the loop variables copied into whenq and
            // whenval, so later iterations do not change earlier filters.
            return base_until;
        }

        // Report when clauses that are valid
        static public IEnumerable<XElement> ValidWhen(XElement inscope)
        {
            if (inscope == null) return new XElement[] { };

            return inscope.Elements("when").Where(i => DHServer.Validwhen(i));
        }
        
        /// <summary>
        /// Merges one u element, which must sit directly in a Scope, into modify; returns true only
        /// if modify was changed.
        /// </summary>
        static bool ApplyMod(XElement modify, XElement item)
        {
            if (item == null)
                return false;
            if (item.Name != "u")
                return false;
            var uscope = item.Parent;
            if (uscope == null)
                return false;
            if (uscope.Name != "Scope")
                return false;
            
            // whens should be valid at this stage
            IEnumerable<XElement> vwhens = ValidWhen(uscope);
            // walk through the replacement scopes, all should be DH Compliant by now
            var uarea = FindExactCompliantScopes(modify, vwhens);
            if (!uarea.Any())
            {
                // no exact match found, need to add a new scope
                if (item.Attributes("delete").Any(k => k.Value == "True"))
                    return false;
                var addscope = new XElement("Scope");
                // The new scope copies the source scope's valid whens so a later update with the
                // same conditions finds it as an exact match.
                addscope.Add(vwhens);
                addscope.Add(item);
                modify.Add(addscope);
                return true;
            }
            else
            { // found a matching scope
                // "first" is by tradition the least specific complete match
                XElement utarget = uarea.First();
                // gets the target (q) for each item ("at least") ...
                string q = item.Attributes("q").Select(j => j.Value).FirstOrDefault();
                // find every matching item e where q = e.q, AND the scope has all whens in e's when's ... 
                var entries = utarget.Elements("u").Where(u => HasQMatch(u, q)).ToList();
                // we assume that there is AT MOST one item e to which these requirements apply (only because we'e updating/deleting...)
                // next steps depend on IsDeletion and whether there is an item update that complies
                if (item.Attributes("delete").Any(t => t.Value == "True"))
                {
                    // find a matching item
                    if (!entries.Any())
                        return false;

                    // Removes every u with the same q in the target scope, not just the first.
                    entries.Remove();
                    return true;
                }
                else
                {
                    XElement ie = entries.FirstOrDefault();
                    if (ie == null)
                    { // just add the item in the matched scope
                        utarget.Add(item);
                        return true;
                    }
                    else
                    {
                        bool didchange = false;
                        // Duplicates for the same q beyond the first are removed so that only one
                        // entry carries the value afterwards.
                        XElement[] theuselessones = entries.Skip(1).ToArray();
                        // After this point there is one item e that we could update to fulfill the intake..
                        // but let's be sure there is only one to update ...
                        if (theuselessones.Any())
                        {
                            // delete if updated has excess entries on the same QZ (qval and scope level) ...
                            theuselessones.Remove();
                            didchange = true;
                        }
                        // check if an update is needed at all ...
                        if (!string.Equals(ie.Value, item.Value))
                        {
                            // Setting Value replaces the element's content with text; child
                            // elements of ie are dropped.
                            ie.Value = item.Value; // yes.
                            didchange = true;
                        }
                        // False when there was a single entry already holding the same value.
                        return didchange;
                    }
                }
            }

        }
        // Update to modify, return true if changed
        static public bool ApplyMods(XElement incremental = null, XElement tomodify = null)
        {
            if (incremental == null) return false;
            if (tomodify == null) return false;
            // get the updates in order - we assume just overwriting whether or not changes exist.
            var directqs = incremental.Elements("Scope").Elements("u").Attributes("q").Select(j => j.Parent).ToList();
            if (!directqs.Any()) return false;
            bool didchange = false;
            foreach (var ue in directqs)
            {
                // ApplyMod needs to be sequential so we can't use Any().
                if (ApplyMod(tomodify, ue))
                    didchange = true;
                
            }
            return didchange;
        }
    }
}

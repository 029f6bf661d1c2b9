/*
 * Answers path queries about the issues held by an IssuesManager, which is looked up through the
 * wrapped provider's container. GetValueOf strips optional prefixes from the path ("activated.",
 * then "defined." or "unsatisfied.", then "count.", "comment." or "list."). It turns what remains
 * into a filter and narrows the manager's issue list with it. The result is a count, joined
 * comments or the list itself. SymbolFor repeats the prefix parsing to choose a symbol for the
 * same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using CTData;
using BriveRex;

namespace ExtendedDataSpace
{
    [ExtendedDataSpace.Provider]
    public class IssuesDS : CTDataProviderWrapper
    {
        public IssuesDS(CTDataProviderBase b) : base(b) { }

        [ExtendedDataSpace.DataSpace("issues")]
        public static CTDataProviderBase mkit(CTDataProviderBase from, CTDataProviderBase orig)
            => orig==null ? null : new IssuesDS(orig);

        /// <summary>
        /// Only ERROR and SEVERE count as bad, and this decides which issues are active in the
        /// default queries.
        /// </summary>
        public static bool IsBad(TroubleCode c)
            => (((c == TroubleCode.ERROR)) || (c == TroubleCode.SEVERE));

        /// <summary>
        /// Yields null when no IssuesManager is associated with the handle. A "comment." path gets
        /// a plain symbol and "list." gets one with et 'O'. Every other path, including empty and
        /// "activated.", gets the count-style symbol.
        /// </summary>
        public override ISymbol SymbolFor(IHandle cb, string path)
        {
            IssuesManager im = wrapped?.MyContainer?.GetAssoc(cb, "IssuesManager") as IssuesManager;
            if (im == null) return null;
            if (string.IsNullOrEmpty(path) || path.StartsWith("activated."))
                return new ContainerDS.Sym(wrapped) { et = '#', climit = 16 };
 
            
            bool comment = false;
            bool detail = false;
            if (path.StartsWith("defined."))
            {
                path = path.Substring(8);
            }
            else if (path.StartsWith("unsatisfied."))
            {
                path = path.Substring(12);
            }
           
            if (path.StartsWith("count.")) path = path.Substring(6);
            else if (path.StartsWith("comment."))
            {
                path = path.Substring(8);
                comment = true;
            }
            else if (path.StartsWith("list."))
            {
                path = path.Substring(5);
                detail = true;
            }

            if (comment) return new ContainerDS.Sym(wrapped);
            if (detail) return new ContainerDS.Sym(wrapped) { et = 'O' };
            return new ContainerDS.Sym(wrapped) { et = '#', climit = 16 };
        }

        /// <summary>
        /// When the manager can't be located, the result is an Exception object rather than a
        /// throw, so callers must check for it. Example: "count." strips to an empty remainder, so
        /// the filter stays permissive and the result is the number of bad-trouble issues left
        /// after the context filters.
        /// </summary>
        public override object GetValueOf(IHandle cb, string path)
        {
            if (wrapped == null) return new Exception("Unable to locate issues manager: no context.");
            if (wrapped.MyContainer == null) return new Exception("Unable to locate issues manager: no data container.");
            IssuesManager im = wrapped.MyContainer.GetAssoc(cb, "IssuesManager") as IssuesManager;
            if (im == null) return new Exception("Unable to locate issues manager in data container.");
            // By default every issue passes the filter, and an issue is active only when its
            // current trouble code is bad. The "defined." prefix replaces the activity test so
            // that every issue counts.
            Predicate<Issue> filter = (iss) => true;
            Func<Issue, bool> isActive = (iss) => IsBad(iss.pull_trouble.Get(cb));
            bool unsatisfied = false;
            bool comment = false;
            bool detail = false;
            if (string.IsNullOrEmpty(path))
            {
            }
            else if (path.StartsWith("activated."))
            {
                // Takes a comma-separated list of Guids, skipping blank and unparsable entries.
                // The first listed issue found activated answers "1", and otherwise the result is
                // null. The main-folder and "issues:" filtering below is never reached for these
                // paths.
                path = path.Substring(10);
                List<string> uids 
                    = path.Split(',')
                        .Select((str) => str.Trim())
                        .Where((str) => str.Length > 0)
                        .ToList();
                foreach (string uuid in uids)
                {
                    Guid ug;
                    if (!Guid.TryParse(uuid, out ug)) continue;
                    List<Issue> issx = im.pull_allissues.pull_datalist.Get(cb).Where((ti) => ti.pull_uuid.Get(cb) == ug).ToList();
                    if (!issx.Any()) continue;
                    foreach (Issue iss in issx)
                        if (iss.pull_activated.Get(cb)) return "1";
                    // any one of these guids can satisfy the request; and none were active;
                }
                return null;
            }
            else
            {
                if (path.StartsWith("defined."))
                {
                    path = path.Substring(8);
                    isActive = (i) => true;
                    // Only "defined." sets this flag. In the main folder it then drops issues that
                    // have a group parent instead of dropping group definitions.
                    unsatisfied = true;
                }
                else if (path.StartsWith("unsatisfied."))
                {
                    path = path.Substring(12);
                }
                if (path.StartsWith("count.")) path = path.Substring(6);
                else if (path.StartsWith("comment."))
                {
                    path = path.Substring(8);
                    comment = true;
                }
                else if (path.StartsWith("list."))
                {
                    path = path.Substring(5);
                    detail = true;
                }
                if (path.Length > 0)
                {
                    // The text is treated as a comma list only when every piece parses to a
                    // non-empty reference. An issue then matches if any of its references equals
                    // one of them, ignoring index.
                    if (path.Contains(',') && path.Split(',').Select((pi) => new FormPageOrd(pi, 0, 0)).All((j) => !j.Empty))
                    {
                        List<FormPageOrd> fpoadditional
                            = path.Split(',').Select((pi) => new FormPageOrd(pi, 0, 0)).ToList();

                        filter = (iss) => iss.pull_fpos.Get(cb).Intersect(fpoadditional, FormPageOrd.ICompareIgnIndex).Any();
                    }
                    else
                    {
                        // Tries the most specific match first: a full reference ignoring index,
                        // then form plus page, then form alone, then an issue Guid, and finally
                        // exact equality with the issue's about text.
                        FormPageOrd fpo = new FormPageOrd(path, 0, 0, FormPageOrd.FillFromLeft).AsFormOnlyReference();
                        Guid directguid;
                        if (!fpo.Empty)
                            filter = (iss) => iss.pull_fpos.Get(cb).Any((po) => po.SameAsIgnIndex(fpo));
                        else if (fpo.p > 0)
                            filter = (iss) => iss.pull_fpos.Get(cb).Any((po) => po.f == fpo.f && po.p == fpo.p);
                        else if (fpo.f > 0)
                            filter = (iss) => iss.pull_fpos.Get(cb).Any((po) => po.f == fpo.f);
                        else if (Guid.TryParse(path, out directguid))
                            filter = (iss) => iss.pull_uuid.Get(cb) == directguid;
                        else
                            filter = (iss) => iss.pull_about.Get(cb) == path;
                    }
                }
            }

            bool isdata = wrapped==null || wrapped.IsMainFolder;
            List<Issue> isl = im.pull_allissues.pull_datalist.Get(cb).ToList();
            isl.RemoveAll((i) => !filter(i));
            // Issues whose about text starts with "issues:" are removed. A null about is treated
            // as empty, so such issues are kept.
            isl.RemoveAll((i) => (i.pull_about.Get(cb) ?? string.Empty).StartsWith("issues:"));
            if (isdata)
            {
                if (unsatisfied) isl.RemoveAll((i) => i.pull_groupparent.Get(cb) != null);
                else isl.RemoveAll((i) => i.pull_groupdef.Get(cb));
            }
            else IssuesManager.FilterForContext(cb, isl, wrapped);
            isl = isl.Where(isActive).ToList();
            // "list." returns the list even when it is empty. The other modes give null when
            // nothing matches, and "comment." joins full comments with CRLF.
            if (detail) return isl;
            int howmany = isl.Count;
            if (howmany == 0) return null;
            if (comment) return  String.Join("\r\n", isl.Select((i) => i.pull_fullcomment.Get(cb)).ToArray());
            return howmany;
        }

    }

}

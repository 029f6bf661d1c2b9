/*
 * Presents several paginators as one. Each added source contributes its page count times its own
 * DocCopies as a consecutive block. The blocks form a loop, and the whole loop repeats DocCopies
 * of this object times. Page-count and page requests are forwarded to the sub-paginators, and
 * their completion events are translated back into this paginator's numbering. Because it is
 * itself an IRepeatPaginatorSource that returns itself as paginator and source, it can be nested
 * inside another SuperPaginator.
 */
namespace DralaLio
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Documents.Serialization;
    using System.ComponentModel;

    /// <summary>
    /// appends the pages of all documents one after the other
    /// </summary>
    public class SuperPaginator : DocumentPaginator, DralaLio.IRepeatPaginatorSource
    {
        List<IRepeatPaginatorSource> subs = new List<IRepeatPaginatorSource>();

        public int DocCopies { get; set; }

        /// <summary>
        /// User state of the last asynchronous request, cancelled before the next one starts.
        /// </summary>
        object lastob;

        public void Add(IRepeatPaginatorSource ir)
        {
            // Sources with no copies or no paginator are skipped, so every entry contributes at
            // least one copy.
            if (ir == null || ir.DocCopies <= 0 || ir.DocumentPaginator == null) return;
            subs.Add(ir);
            ir.DocumentPaginator.ComputePageCountCompleted += DocumentPaginator_ComputePageCountCompleted;
        }

        /// <summary>
        /// Raises this paginator's completion only when all subs have valid counts, so an earlier
        /// sub finishing on its own raises nothing.
        /// </summary>
        void DocumentPaginator_ComputePageCountCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (this.IsPageCountValid) OnComputePageCountCompleted(e);
        }

        public override void ComputePageCount()
        {
            foreach (var v in subs) v.DocumentPaginator.ComputePageCount();
        }

        public override void ComputePageCountAsync()
        {
            ComputePageCountAsync(null);
        }

        public override void ComputePageCountAsync(object userState)
        {
            this.CancelAsync(lastob);
            this.lastob = userState;
            inasync = true;
            foreach (var v in subs) v.DocumentPaginator.ComputePageCountAsync(userState);
        }

        public override bool IsPageCountValid
        {
            get { return subs.All(j => j.DocumentPaginator.IsPageCountValid); }
        }
        /// <summary>
        /// pages over all page sets
        /// </summary>
        internal int LoopCount
        {
            get
            {
                if (!subs.Any()) return 0;
                // For example, a 3-page source with 2 copies and a 2-page source with 1 copy give
                // 3*2 + 2*1 = 8.
                return Convert.ToInt32(subs.Sum(j => j.DocCopies * j.DocumentPaginator.PageCount));
            }
        }

        public override int PageCount
        {
            get {
                if (DocCopies <= 0 || !subs.Any()) return 0;
                // With the 8-page loop above and DocCopies 2, PageCount is 16.
                return Convert.ToInt32(LoopCount * DocCopies);
            }
        }

        /// <summary>
        /// get the equivalent page to what document at docdex (zero based) and page pgdex would be in this pagina
        /// -1 if not found
        /// </summary>
        public int EquivPage(int docdex, int pgdex)
        {
            // Maps a page of one sub to its first position in the loop: pgdex wraps within that
            // sub's page count, and the blocks of earlier subs are added. For example, sub 1 page
            // 1, after a 3-page sub with 2 copies, gives 1 + 6 = 7.
            if (docdex < 0 || pgdex < 0) return -1;
            if (docdex >= subs.Count) return -1;

            var x = subs[docdex];
            if (x.DocumentPaginator.PageCount < 1) return -1;

            var localpage = pgdex % x.DocumentPaginator.PageCount;
            if (docdex == 0) return localpage;
            return localpage + Convert.ToInt32(subs.Take(docdex).Sum(m => m.DocumentPaginator.PageCount * m.DocCopies));            
        }

        /// <summary>
        /// This one repeats the pages of all documents 
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            if (pageNumber < 0) return null;
            var looplen = LoopCount;
            if (looplen == 0) return null;
            // Trace with the 8-page loop: page 14 gives 14 % 8 = 6. The first block has 6 pages,
            // so 6 is past it and becomes 0, which lands on page 0 of the second source. Page 11
            // gives 3, which is inside the first block, and 3 % 3 = 0.
            var localpage = pageNumber % looplen;
            foreach (IRepeatPaginatorSource z in subs)
            {
                int lp = z.DocumentPaginator.PageCount * z.DocCopies;
                if (localpage < lp)
                {
                    int nlp = localpage % z.DocumentPaginator.PageCount;
                    return z.DocumentPaginator.GetPage(Convert.ToInt32(nlp));
                }
                localpage -= lp;
            }
            return null;
        }

        public override void GetPageAsync(int pageNumber)
        {
            GetPageAsync(pageNumber, null);
        }

        int lastpage = -1;

        /// <summary>
        /// Finds the target sub the same way as GetPage, asks it for its local page, and remembers
        /// the requested outer number in lastpage. Out-of-range requests return without raising any
        /// event.
        /// </summary>
        public override void GetPageAsync(int pageNumber, object userState)
        {
            CancelAsync(lastob);
            lastob = null;
            if (pageNumber < 0) return;
            var looplen = LoopCount;
            if (looplen == 0) return;
            var localpage = pageNumber % looplen;
            foreach (IRepeatPaginatorSource z in subs)
            {
                int lp = z.DocumentPaginator.PageCount * z.DocCopies;
                if (localpage < lp)
                {
                    int nlp = localpage % z.DocumentPaginator.PageCount;
                    z.DocumentPaginator.GetPageCompleted += gpc;
                    lastob = userState;
                    lastpage = pageNumber;
                    inasync = true;
                    z.DocumentPaginator.GetPageAsync(Convert.ToInt32(nlp), userState);
                    return;
                }
                localpage -= lp;
            }
        }

        /// <summary>
        /// Forwards only when an async call is outstanding, and then to every sub with the given
        /// state.
        /// </summary>
        public override void CancelAsync(object userState)
        {
            if (!inasync) return;
            foreach (var v in subs) v.DocumentPaginator.CancelAsync(userState);
            inasync = false;
        }

        private bool inasync = false;

        /// <summary>
        /// Detaches from the responding sub and re-raises the event with lastpage, the outer page
        /// number, because the sub reports its own local number. A completion with no pending
        /// request is dropped.
        /// </summary>
        void gpc(object obj, GetPageCompletedEventArgs e)
        {
            var la = obj as DocumentPaginator;
            if (la != null) la.GetPageCompleted -= gpc;
            if (lastpage < 0) return;
            inasync = false;
            var n = lastpage;
            lastpage = -1;
            OnGetPageCompleted(new GetPageCompletedEventArgs(e.DocumentPage, n, e.Error, e.Cancelled, e.UserState));
        }

        /// <summary>
        /// Stored only; the value is not passed on to the subs.
        /// </summary>
        public override Size PageSize
        {
            get;
            set;
        }

        /// <summary>
        /// Both the source and its paginator are this object.
        /// </summary>
        public override IDocumentPaginatorSource Source
        {
            get { return this;}
        }

        DocumentPaginator IDocumentPaginatorSource.DocumentPaginator
        {
            get { return this; }
        }
    }
}

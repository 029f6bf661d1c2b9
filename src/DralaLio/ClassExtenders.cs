/*
 * Wraps three callback-based operations as awaitable tasks. Each one creates a
 * TaskCompletionSource, passes completion callbacks into the underlying call, and returns that
 * source's task. Print jobs and XPS passing fault the task on error. Form preparation instead
 * reports errors, cancellation and success through its result value.
 */
namespace DralaLio
{
    using System;
    using System.Threading.Tasks;
    using CT;
    using CTData;
    using FormClass;
    using BriveRex;
    using System.Windows;
    using System.Printing;
    using System.Threading;
    using System.Windows.Xps;
    using System.Windows.Documents.Serialization;

    public static class ClassExtenders
    {
        public async static Task<CTPrintJob> PrintXpsTaskAsync(this CTPrintManager printmanager, ExtendedPaginator docsource, bool inmemory, bool uselegal)
        {
            var tcs = new TaskCompletionSource<CTPrintJob>();
            // Completes the task from the job callback: a job carrying an Error faults it,
            // otherwise the job itself is the result. Because it uses TrySet, a second callback is
            // ignored rather than throwing.
            Action<CTPrintJob> handler = (ctpj) =>
            {
                if (ctpj.Error != null) tcs.TrySetException(ctpj.Error);
                else tcs.TrySetResult(ctpj);
            };
            printmanager.PrintXps(docsource, inmemory, uselegal, handler);
            return await tcs.Task;
        }

        public async static Task PassXpsFileTaskAsync(this WorkingPrinter p, EnhancedSyncContext mysync, System.Printing.PrintTicket ptick, string filename)
        {
            var tcs = new TaskCompletionSource<bool>();
            p.PassXpsFile(mysync, ptick, filename, () => tcs.TrySetResult(true), (Exception ex) => tcs.TrySetException(ex));
            await tcs.Task;
        }

        /// <summary>
        /// The result is an object: the prepared IFormInContext, or the Exception if preparation
        /// failed. It is null when ifc is null, when the token was cancelled, or when preparation
        /// failed without a recorded error. Errors never throw from the returned task.
        /// </summary>
        public async static Task<object> PrepareCorrectTaskAsync(this IFormInContext ifc, System.Threading.CancellationToken tok)
        {
            if (ifc == null) return null;
            var tcs = new TaskCompletionSource<object>();
            Action<IFormInContext, Exception> gotnewifc = null;
            gotnewifc = (IFormInContext newifc, Exception e) =>
            {
                // Detaches itself first, so the handler completes the task once per call and
                // leaves no subscription on ifc.
                ifc.FinishedPrepareCorrect -= gotnewifc;
                if (e != null) tcs.TrySetResult(e);
                else if (tok.IsCancellationRequested) tcs.TrySetResult(null);
                else tcs.TrySetResult(newifc);
            };

            // Subscribing before starting the job keeps a quick finish from being missed.
            ifc.FinishedPrepareCorrect += gotnewifc;
            Action a = () =>
            {
                // When PrepareCorrect returns false, the handler is called directly with
                // LastPrepareCorrectError, which both completes the task and unsubscribes.
                if (!ifc.PrepareCorrect()) gotnewifc(null, ifc.LastPrepareCorrectError);
            };
            TrackedJob.RunAsync(a);
            return await tcs.Task;
        }


    }
}

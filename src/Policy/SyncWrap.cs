/*
 * Tags the code on a thread with a source identifier for the lifetime of a using block, while
 * passing all scheduling to the synchronization context that was current before. If that context
 * is an EnhancedSyncContext, the identifier is swapped into its "Actor" thread-local value;
 * otherwise this object becomes the current context. Dispose undoes whichever change the
 * constructor made. Because the current context is per thread, Dispose must run on the
 * constructing thread.
 */
using CT;
using System;
using System.Threading;

namespace Policy
{
    public class SyncWrap:SynchronizationContext,IDisposable
    {
        /// <summary>
        /// Holds the context that was current at construction, or null, in which case the base
        /// class behaviour is used.
        /// </summary>
        SynchronizationContext old;
        /// <summary>
        /// Holds the given id, or, when wrapping an EnhancedSyncContext, the Actor value it
        /// replaced so Dispose can put it back.
        /// </summary>
        string src;

        public string Source
        {
            get
            {
                EnhancedSyncContext x = old as EnhancedSyncContext;
                // Reads the live Actor value, since src holds the replaced one in this case.
                if (x != null)  return x.GetThreadLocal<string>("Actor");
                return src;
            }
        }

        public SyncWrap(string id)
        {
            src = id;
            old = SynchronizationContext.Current;
            if (old != null)
            {
                SyncWrap osw = old as SyncWrap;
                if (osw != null)
                {
                    // Nesting with the same id leaves the existing wrapper current and installs
                    // nothing.
                    if (osw.src == src) return;
                }
                else
                {
                    EnhancedSyncContext esc = old as EnhancedSyncContext;
                    if (esc != null)
                    {
                        src = esc.GetThreadLocal<string>("Actor");
                        esc.SetThreadLocal<string>("Actor",id);
                        return;
                    }
                }
            }
            SynchronizationContext.SetSynchronizationContext(this);
        }

        public override SynchronizationContext CreateCopy()
        {
            // Returns null when there was no previous context.
            return old?.CreateCopy();
        }

        public override void OperationCompleted()
        {
            old?.OperationCompleted();
        }

        public override void OperationStarted()
        {
            old?.OperationStarted();
        }

        /// <summary>
        /// With no previous context, posted work is queued to the thread pool.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            if (old == null)
                base.Post(d, state);
            else
                old.Post(d, state);
            return;
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (old == null)
                base.Send(d, state);
            else
                old.Send(d, state);
            return;
        }

        public override int Wait(IntPtr[] waitHandles, bool waitAll, int millisecondsTimeout)
        {
            if (old == null)
                return base.Wait(waitHandles, waitAll, millisecondsTimeout);
            return old.Wait(waitHandles, waitAll, millisecondsTimeout);
        }

        /// <summary>
        /// Setting the context back to old also covers the same-id nesting case, where old is
        /// already current.
        /// </summary>
        public void Dispose()
        {
            EnhancedSyncContext x = old as EnhancedSyncContext;
            if (x != null) x.SetThreadLocal<string>("Actor", src);
            else SynchronizationContext.SetSynchronizationContext(old);
        }

    }
}

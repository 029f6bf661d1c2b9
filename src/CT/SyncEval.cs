/*
 * Reruns a generator until it returns a value that is deterministic and passes allowed, or until a
 * time limit passes. A result counts as deterministic when the handle it was given is not marked
 * indeterminate after the call. Provide does this on the calling thread, blocking on an event the
 * handle can set. Get runs the same loop asynchronously, invoking the generator through the
 * captured EnhancedSyncContext and racing it against a delay. The one-argument, no-argument and
 * SyncEvalPull subclasses route simpler generator shapes through a mapper that ignores the unused
 * int arguments.
 */
using CT;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CT {
    // methods for thread-safe getting of a useful result, even if
    // computations may actually be multi-threaded and even if the result may
    // be dependent on other computed values.  Provide is blocking...Do not
    // call it on the UI thread!
    public class SyncEval<T1, T2, Ret> {

        public SyncEval(Func<IHandle, T1, T2, Ret> gen, T1 a1, T2 a2) {
            generator = gen;
            arg1 = a1;
            arg2 = a2;
        }

        // main synchronously-used entry point
        // use Get() for the asynchronous alternative
        public Ret Provide(TimeSpan waitvalid) {
            // The deadline is fixed once; each attempt gets a fresh event, and a handle that sets
            // that event when signalled.
            DateTime end = DateTime.Now + waitvalid;
            for (;;) {
                using (SafeEventWait ev = new SafeEventWait()) {
                    SyncEvalHandle h = new SyncEvalHandle(ev.TrySet);
                    Ret v = generator(h, arg1, arg2);
                    TimeSpan left = end - DateTime.Now;
                    // Past the deadline, an indeterminate or disallowed value ends in Finish. A
                    // deterministic allowed value still falls through and is returned even though
                    // it arrived late.
                    if (left < TimeSpan.FromTicks(1) && (h.Indeterminate || !allowed(v))) {
                        return Finish();
                    }
                    if (h.Indeterminate) {
                        // Indeterminate results wait for the handle's signal for up to the
                        // remaining time, then recompute; no signal in time ends in Finish.
                        if (!ev.WaitOne(left))
                            return Finish();
                    }
                    else {
                        if (allowed(v))
                            return v;
                        // A deterministic but disallowed value is recomputed after at most 0.3 s,
                        // or sooner if the remaining time is shorter or the event is set.
                        var gap = TimeSpan.FromSeconds(0.30F);
                        if (left > gap)
                            left = gap;
                        ev.WaitOne(left);
                    }
                }
            }
        }

        /// <summary>
        /// With isp of 2 s, a Loop that finishes first returns its value. Otherwise stopped is set
        /// and both pending completion sources are cancelled, so Loop exits at its next check; then
        /// default(Ret) is returned or a TimeoutException is thrown.
        /// </summary>
        public async Task<Ret> Get(TimeSpan isp) {
            Task<Ret> first = Loop();
            var h = await Task.WhenAny(first, Task.Delay(isp));
            if (h == first)
                return await first;
            stopped = true;
            getter?.TrySetCanceled();
            hitter?.TrySetCanceled();
            if (ThrowOnTimeout)
                throw new TimeoutException("Timeout waiting for stable result.");
            return default(Ret);
        }

        protected Func<IHandle, T1, T2, Ret> generator;
        T1 arg1;
        T2 arg2;

        /// <summary>
        /// allowed rejects any value listed in Disallow first, then default(Ret) only when
        /// AllowDefault is false; for int with AllowDefault false, 0 is rejected.
        /// </summary>
        public bool AllowDefault = true;
        public bool ThrowOnTimeout = false;
        public Ret[] Disallow = null;

        internal bool allowed(Ret v) {
            if (Disallow != null && Disallow.Contains(v))
                return false;
            if (AllowDefault)
                return true;
            return !Object.Equals(v, default(Ret));
        }

        /// <summary>
        /// Captured when the object is built; GetOnce always runs through it.
        /// </summary>
        EnhancedSyncContext mysync = EnhancedSyncContext.Cur();
        bool stopped = false;
        /// <summary>
        /// Shared between Loop and GetOnce and replaced on every iteration; Get cancels whichever
        /// instances are current.
        /// </summary>
        TaskCompletionSource<Det<Ret>> getter = null;
        TaskCompletionSource<bool> hitter = null;

        private void Hit() {
            hitter?.TrySetResult(true);
        }

        private void GetOnce() {
            // hitter is created before the generator runs, so a Hit raised during the call still
            // completes it.
            hitter = new TaskCompletionSource<bool>();
            var h = new SyncEvalHandle(Hit);
            Det<Ret> d = new Det<Ret>();
            try {
                d.value = generator(h, arg1, arg2);
            }
            catch (Exception e) {
                // Generator exceptions fault getter, so they surface through Loop's await instead
                // of being swallowed, since Loop catches only TaskCanceledException.
                getter?.TrySetException(e);
                return;
            }
            d.deterministic = !h.Indeterminate;
            getter?.TrySetResult(d);
        }

        private async Task<Ret> Loop() {
            stopped = false;
            for (; ; ) {
                getter = new TaskCompletionSource<Det<Ret>>();
                mysync.RunAsync(GetOnce);
                try {
                    var res = await getter.Task;
                    if (stopped)
                        break;
                    // A deterministic disallowed value is retried after 300 ms. An indeterminate
                    // one waits for the handle's hit, then retries after 100 ms.
                    if (res.deterministic) {
                        var cand = res.value;
                        if (allowed(cand))
                            return cand;
                        await Task.Delay(300);
                    }
                    else {
                        await hitter.Task;
                        if (stopped)
                            break;
                        // even though a hit signalled, we want to give one
                        // graceful retry in case this was just transient
                        await Task.Delay(100);
                    }
                    if (stopped)
                        break;
                    continue;
                }
                catch (TaskCanceledException) {
                    break;
                }
            }
            // Reached only after stopping or cancellation.
            return default(Ret);
        }

        /// <summary>
        /// Timeout outcome shared by Provide: default(Ret), or a TimeoutException when
        /// ThrowOnTimeout is set.
        /// </summary>
        private Ret Finish() {
            if (!ThrowOnTimeout)
                return default(Ret);
            else
                throw new TimeoutException("Timeout computing synchronous result.");
        }
    }

    public class SyncEval<T1, Ret> : SyncEval<T1, int, Ret> {
        /// <summary>
        /// The base receives null because the constructor initializer cannot reference the instance
        /// method mapper; generator is assigned right after.
        /// </summary>
        public SyncEval(Func<IHandle, T1, Ret> gen, T1 arg1) : base(null, arg1, 0) {
            generator = mapper;
            simplegenerator = gen;
        }

        Func<IHandle, T1, Ret> simplegenerator;
        private Ret mapper(IHandle h, T1 arg1, int ign2) {
            return simplegenerator(h, arg1);
        }
    }

    public class SyncEval<Ret> : SyncEval<int, int, Ret> {
        public SyncEval(Func<IHandle, Ret> gen) : base(null, 0, 0) {
            generator = mapper;
            simplegenerator = gen;
        }

        Func<IHandle, Ret> simplegenerator;
        private Ret mapper(IHandle h, int ign1, int ign2) {
            return simplegenerator(h);
        }
    }

    public class SyncEvalPull<Ret> : SyncEval<int, int, Ret> {
        public SyncEvalPull(Func<IMarkDirty, Ret> gen) : base(null, 0, 0) {
            generator = mapper;
            simplegenerator = gen;
        }

        Func<IMarkDirty, Ret> simplegenerator;
        private Ret mapper(IHandle h, int ign1, int ign2) {
            return simplegenerator(h);
        }
    }


}

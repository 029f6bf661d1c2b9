/*
 * Runs an action under state captured when its wrapper was built, and raises thread pool minimums
 * and maximums once per process. ThreadStateExchanger goes through two replaceable static
 * delegates, which by default return null and do nothing.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
namespace System.Threading {
    public static class Extensions {
        public static void SetPriority(this Thread t, ThreadPriority p){
            if (t == null) return;
            t.Priority = p;
        }
        public static bool IsMainThread(this Thread t){
            // Any single-threaded-apartment thread counts here, not just the first.
            return t.GetApartmentState() == ApartmentState.STA;
        }
    }
    public class ThreadStateExchanger {
        public static Func<object> GetThreadState = new Func<object>(() => null);
        public static Action<object> SetThreadState = new Action<object>(_ => {});

        /// <summary>
        /// Captured on the constructing thread, before the constructor body runs.
        /// </summary>
        private object jobstate = GetThreadState();
        private Action wrapped;
        private string usename;

        public ThreadStateExchanger(Action a, string iname) { wrapped = a; usename = iname; }
        public void Do()
        {
            // The running thread's own state is saved first so the finally block restores it even
            // if the action throws.
            var mystate = GetThreadState();
            SetThreadState(jobstate);
            var crt = Thread.CurrentThread;
            if(crt.Name == null && !string.IsNullOrEmpty(usename))
                crt.Name = usename;
            try {
                wrapped();
            } finally
            {
                SetThreadState(mystate);
            }
        }
    }
    public static class PoolJunk {
        static int threadpoolcheck = 0;
        public static void PoolCheck(){
            // The first caller swaps 0 for 1 and does the work; later calls return at once.
            if(Interlocked.CompareExchange(ref threadpoolcheck, 1, 0) == 1)
            {
                return;
            }
            else{
                try {
                    int w = 0, c = 0;
                    ThreadPool.GetMinThreads(out w, out c);
                    bool doit = false;
                    // Each minimum is raised to at least 10; for example, 4 and 8 become 10 and
                    // 10.
                    if(w < 10)
                    {
                        w = 10;
                        doit = true;
                    }
                    if(c < 10)
                    {
                        c = 10;
                        doit = true;
                    }
                    if(doit)
                        ThreadPool.SetMinThreads(w, c);
                    doit = false;
                    ThreadPool.GetMaxThreads(out w, out c);
                    if(w < 25)
                    {
                        w = 25;
                        doit = true;
                    }
                    if(c < 25)
                    {
                        c = 25;
                        doit = true;
                    }
                    if(doit)
                        ThreadPool.SetMaxThreads(w, c);
                } catch {

                }

            }
        }
    }
}

/*
 * Runs a script against a context built on demand, then reruns it.
 */
using System;
using CT;

namespace BriveRex {
    public interface ITestScript {
        void ToTryScripting(Func<CTDataProviderBase> establishcontext);
        void RunScriptAgain();
    }
}

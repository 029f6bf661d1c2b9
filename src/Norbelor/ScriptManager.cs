/*
 * Runs DoScript source for a caller, either with a completion handle or directly, and lists the
 * symbols a script uses. Both execute paths build a new Environment from the data context and its
 * resolver. They then take the identity or control from the caller, bind extra arguments as arg1,
 * arg2 and so on, and evaluate with mode 'i'. The first instance constructed registers another
 * instance in the in-process repository under "ScriptHandler".
 */
namespace Norbelor
{
    public class ScriptManager : BriveRex.IScriptHandler
    {
        /// <summary>
        /// Stays 0 until the first constructor claims registration, then stays 1.
        /// </summary>
        private static int registered = 0;
        public ScriptManager()
        {
            // The plain check skips the atomic step once registration is done. CompareExchange
            // lets only one of several racing constructors register. The nested new
            // ScriptManager() sees 1 and does not register again.
            if (registered == 0)
            {
                if (System.Threading.Interlocked.CompareExchange(ref registered, 1, 0) == 0)
                {
                    CT.Repository.InProcess.SetValue("ScriptHandler", new ScriptManager());
                }
            }
        }

        /// <summary>
        /// A string gives only the identity, a ComplexCaller gives control and identity, and any
        /// other object becomes the control. Null leaves the environment untouched.
        /// </summary>
        private void ExtractCallerAndId(object obj, DoScript.Environment env)
        {
            if (obj == null)
                return;

            if (obj is string)
                env.Identity = obj as string;
            else if (obj is BriveRex.ComplexCaller)
            {
                var caller = obj as BriveRex.ComplexCaller;
                env.MyControl = caller.control;
                env.Identity = caller.Identity;
            }
            else env.MyControl = obj;
        }

        public object ExecuteAsync(CT.IHandle cb, object caller, BriveRex.CTDataProviderBase context, string doscript, params object[] args)
        {
            // A null or empty script returns an empty string without building an environment.
            if (string.IsNullOrEmpty(doscript))
                return string.Empty;
            DoScript.Environment env = new DoScript.Environment();
            env.Context = context;
            if (context != null)
                env.Resolver = context.MyResolver as CT.Resolver;
            env.Synchronous = false;
            env.Allhandles = cb;
            ExtractCallerAndId(caller, env);
            if (args != null)
            {
                // Numbering starts at 1 because i is incremented before the name is built, so args
                // {x, y} bind arg1 = x and arg2 = y.
                int i = 0;
                foreach (var arg in args)
                {
                    i++;
                    var name = "arg" + i;
                    env.Add(name, arg);
                }
            }
            // Without a caller, script exceptions propagate unchanged. With one, they are wrapped
            // in an exception that names the caller and keeps the original as the inner exception.
            if (caller is null)
                return env.EvaluateScript(doscript, 'i');
            try
            {
                return env.EvaluateScript(doscript, 'i');
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Script Execution failed near " + caller, ex);
            }
        }

        /// <summary>
        /// Follows the same steps as ExecuteAsync but leaves Synchronous and Allhandles at the
        /// Environment defaults.
        /// </summary>
        public object Execute(object caller, BriveRex.CTDataProviderBase context, string doscript, params object[] args)
        {
            if (string.IsNullOrEmpty(doscript))
                return string.Empty;
            DoScript.Environment env = new DoScript.Environment();
            env.Context = context;
            if (context != null)
                env.Resolver = context.MyResolver as CT.Resolver;
            ExtractCallerAndId(caller, env);
            if (args != null)
            {
                int i = 0;
                foreach (var arg in args)
                {
                    i++;
                    var name = "arg" + i;
                    env.Add(name, arg);
                }
            }
            if (caller is null)
                return env.EvaluateScript(doscript, 'i');
            try
            {
                return env.EvaluateScript(doscript, 'i');
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Script Execution failed near " + caller, ex);
            }
        }

        public System.Collections.Generic.List<string> GetSymbols(string doscript, CT.ILookupTran lookup)
        {
            return DoScript.Walker.GetSymbols(doscript, lookup);
        }
    }
}

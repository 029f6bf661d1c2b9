/*
 * Exposes DoRule as a script built-in that forwards its arguments to the elevated rule handler of
 * the in-process policy dictionary. It answers "no" when no dictionary with input points is
 * registered.
 */
using BriveRex;
using CT;
using Policy;

namespace DoScript
{
    [Extension]
    public class Rules
    {
        [BuiltIn]
        public static object DoRule(object env, params object[] actuals)
        {
            PolicyDict p = Repository.InProcess.Get<PolicyDict>("PolicyDictionary");
            if (p == null || p.InputPoints == null) return "no";
            return p.Elevated.DoRule(env, actuals);
        }
    }
}

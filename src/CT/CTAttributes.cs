/*
 * Declares two marker attributes, one with an IgnoreOnFolderUnload flag that defaults to false,
 * plus a static event through which subscribers append text to a caller's StringBuilder.
 */
using System;
using System.Text;

namespace CT
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class TabBlockingAttribute : System.Attribute 
    {
        public TabBlockingAttribute() : base() { }
    }

      [AttributeUsage(AttributeTargets.Method)]
      public class TrackedJobBehaviorAttribute : System.Attribute 
      {
              public TrackedJobBehaviorAttribute() : base() { }

              public bool IgnoreOnFolderUnload = false;
      }


    public static class MemoryDiagnostics
    {
        public static event Action<StringBuilder> OnMemoryCheck;

        public static void RaiseOnMemoryCheck(StringBuilder b)
        {
            // Copying the event to a local keeps an unsubscribe on another thread from nulling the
            // delegate between the check and the call.
            var oomc = MemoryDiagnostics.OnMemoryCheck;
            if (oomc != null) oomc(b);
        }
    }
}

/*
 * WFAction wraps a data provider and reads its fields by key: a time of occurrence, an actor, an
 * assigned identifier and an error text. The error is served through a pull property whose
 * generator is computeerror and whose main-thread notification raises a change for "Error".
 * Writing Error stores only the message text under the same key. Revocation is an action whose own
 * field holds a list, and it wraps the first item of that list as the action it revokes.
 */
using System;
using System.Linq;
using BriveRex;
using Policy;
using CT;
using FormClass;

namespace FormManager
{
    public class TransitionEventArgs : EventArgs
    {
        public bool InTransition { get; private set; }
        public TransitionEventArgs(bool b) { InTransition = b; }
    }
    public class WFAction : PropertyNotifier, IKeyed
    {
        internal CTDataProviderBase core;
        /// <summary>
        /// The hash comes from the provider's identity, not its contents, which matches the
        /// reference comparison in Equals. A null provider hashes to 0.
        /// </summary>
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(core); }
        /// <summary>
        /// Two actions are equal only when they wrap the same provider instance. GetHashCode is
        /// taken from the provider instance, so equal actions hash alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            WFAction wf = obj as WFAction;
            if (object.ReferenceEquals(wf, this)) return true;
            if (this == null || wf == null) return false;
            return object.ReferenceEquals(this.core, wf.core);
        }
        internal CT.PullProperty<Exception> pull_error = new PullProperty<Exception>();
        public WFAction(CTDataProviderBase b) 
        { core = b;
        // Both hooks are wired up in the constructor, so every instance recomputes and reports its
        // error in the same way.
        pull_error.generate = computeerror;
        pull_error.MainThreadNotify = (CheckError);
        }
        /// <summary>
        /// A null provider yields DateTime.MinValue. Stored text that can't be read as a date makes
        /// Convert.ToDateTime throw.
        /// </summary>
        public DateTime Occurred { get { return (core == null) ? DateTime.MinValue : Convert.ToDateTime(core.GetValueOf("$$148")); } }
        public string Actor { get { return (core == null) ? null : Convert.ToString(core.GetValueOf("$$146")); } }
        private Exception computeerror(IMarkDirty m)
        {
            if (core == null) return null;
            // Unlike the plain getters, this read goes through the handle obtained from m.
            var v = core.GetValueOf(MarkDirty.GetHandle(m), "RT13");
            if (v == null) return null;
            string s = v.ToString();
            // Null or empty text means there is no error. Otherwise only the text comes back,
            // wrapped in a new Exception, so the original exception type is lost.
            if (string.IsNullOrEmpty(s)) return null;
            return new Exception(s);
        }
        /// <summary>
        /// Assigning null clears the stored text. With a null provider the assignment is ignored.
        /// </summary>
        public Exception Error { get { return pull_error.Get(null); } internal set { if (core == null) return; if (value == null) core.SetValueOf("RT13", null); else core.SetValueOf("RT13", value.Message); } }
        private void CheckError() { _Raise("Error"); }
        public Guid AssignedUUID { get { 
            if (core == null) return Guid.Empty;
            string s = Convert.ToString(core.GetValueOf("$$137"));
            return GuidParsing.ToGuidOrEmpty(s);
        } }
        public Guid GetAssignedUUID(IHandle h)
        {
            if (core == null) return Guid.Empty;
            string s = Convert.ToString(core.GetValueOf(h, "$$137"));
            Guid g;
            // Text that doesn't parse gives Guid.Empty rather than throwing.
            if (Guid.TryParse(s, out g)) return g;
            return Guid.Empty;
        }
        /// <summary>
        /// With a null provider, AssignedUUID is Guid.Empty, so the result depends only on how that
        /// compares with the constant.
        /// </summary>
        public bool IsSkip { get { return AssignedUUID == FormInContext.SignatureNotRequiredGuid; } }
        public object Key { get { return core == null ? null : core.Key; } }
    }
    public class Revocation : WFAction
    {
        public Revocation(CTDataProviderBase b) : base(b) { }
        public WFAction Revokes { get { 
            if (core==null) return null;
            // An empty list makes FirstOrDefault return null, which gives a WFAction with a null
            // provider whose getters return defaults instead of null.
            var a = core.ConvertToList(core.GetValueOf("$$152"));
            if (a == null) return null;
            return new WFAction (a.FirstOrDefault());
        } }
    }
}

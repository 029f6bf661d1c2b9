/*
 * Provides shared header entries, one cached FormHeader per distinct step string. Every status
 * member returns a fixed false, null or default value, and its setters discard what they are
 * given.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AttachmentManager;

namespace FormManager
{
    public class FormHeader : IFormHeader
    {
        /// <summary>
        /// Cache keyed by step string, guarded by locking the dictionary itself.
        /// </summary>
        internal static Dictionary<string, FormHeader> instances = new Dictionary<string, FormHeader>();

        private string step = null;

        internal FormHeader(string s)
        {
            step = s;
        }

        public static FormHeader Get(string si)
        {
            // A null key yields no header and no cache entry, since Dictionary rejects null keys.
            if (si == null) return null;
            FormHeader found = null;
            lock (instances)
            {
                if (instances.TryGetValue(si, out found)) return found;
            }
            // The instance is built outside the lock and the key is checked again before storing.
            // Concurrent callers for the same string therefore all receive the one instance stored
            // first, and any duplicate is discarded.
            FormHeader created = new FormHeader(si);
            lock (instances)
            {
                if (instances.TryGetValue(si, out found)) return found;
                instances[si] = created;
            }
            return created;
        }

        public string Step { get { return step; } }
        public bool IsHeader { get { return true; } }
        public CT.TroubleCode Trouble { get { return default(CT.TroubleCode); } }
        public bool? IsCompleted { get { return false; } set { } }
        public bool CanDoUndoSkip { get { return false; } set { } }
        public string State { get { return null; } }
        public bool IsLive { get { return false; } set { } }
        public bool InTransition { get { return false; } }
        public bool HasHistory { get { return false; } }
        public FormClass.IFormInContext AsAttachment { get { return null; } }
        public AttachmentManager.Attachment CurrentAttachment { get { return null; } }
        public ObservableCollection<AttachmentManager.Attachment> MyHistory { get { return null; } }
        public ObservableCollection<AttachmentManager.Attachment> MyAttachments { get { return null; } }
    }
}

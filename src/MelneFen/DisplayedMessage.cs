/*
 * Plain holder for a message shown to the user, whose derived flags decide whether sender, reply,
 * dismiss and retry options apply.
 */
using System;
using CT;
using CTData;

namespace MelneFen {
    public class DisplayedMessage{
        public string From { get; set; }
        public bool HasFrom { get { return !string.IsNullOrWhiteSpace(From);}}
        public string ReplyTo { get; set; }
        public string Message { get; set; }
        public bool CanReply { get { return !(String.IsNullOrEmpty(ReplyTo)); } }
        public bool CanIgnore { get; set; } // determines whether to show message dismiss button
        /// <summary>
        /// Retry is offered exactly when retryfunc has been assigned.
        /// </summary>
        public bool CanRetry { get { return retryfunc != null; } }
        public Action retryfunc = null;
        public Action ondismissed = null;
        public DisplayedMessage() { this.CanIgnore = true; }

    }
}

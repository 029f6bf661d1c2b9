/*
 * Both ends of a named-pipe request/reply channel share the pipe name. StartReceive opens a
 * single-instance asynchronous server and waits for a connection. For each client, the Waiter
 * callback reads one framed ASCII string, passes it to MessageReceived, writes back the reply,
 * disconnects, and starts waiting again on the same server stream. SendMessage is the client side:
 * it connects, writes a request in the same framing and reads the reply. A frame is a 4-byte
 * BitConverter length followed by the bytes. EndReceive nulls the shared stream and closes it,
 * which ends the wait loop.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.Security.Principal;

namespace System.IO
{
    public class PiedPiper
    {
        private string name = null;
        /// <summary>
        /// Null means not receiving. The callback reads this field on every connection, so setting
        /// it to null stops the loop.
        /// </summary>
        private NamedPipeServerStream npss = null;
        public Exception LastError = null;
        public PiedPiper(string n) { name = n; }
        public bool Receiving { get { return npss != null; } }
        public bool StartReceive()
        {
            // Calling again while already receiving is a no-op that reports success.
            if (Receiving) return true;

            PipeSecurity ps = new PipeSecurity();

            // Allow Users read and write access to the pipe. 
            ps.AddAccessRule(new PipeAccessRule("Users", PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

            // Allow the Current User full access to the pipe.
            ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Name, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            // Allow the System full access to the pipe.
            ps.AddAccessRule(new PipeAccessRule("SYSTEM", PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            try
            {
                // Only one server instance is allowed, so clients are served one at a time.
                // PipeOptions.Asynchronous is needed for BeginWaitForConnection.
                npss = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024,ps);
                BeginWait();
            }
            catch (Exception err) 
            {
                LastError = err;
                // If BeginWait throws after the stream is created, the stream is disposed so that
                // Receiving reports false.
                if (npss != null)
                {
                    npss.Dispose();
                    npss = null;
                }
                return false;
            }
            return true;
        }
        public static string ReadString(PipeStream t)
        {
            if (t == null) return null;
            byte[] b4 = new byte[4];
            // Example: a frame for "hello" is the length 5 as four bytes, in machine byte order,
            // followed by five bytes.
            int length = t.Read(b4, 0, 4);
            if (length != 4) return null;
            int count = BitConverter.ToInt32(b4, 0);
            if (count < 0) return null;
            if (count == 0) return string.Empty;
            // Counts over 4096 are rejected on read, but WriteString does not limit length.
            if (count > 4096) return null;
            byte[] bms = new byte[count];
            int act = t.Read(bms, 0, count);
            if (act != count) return null;
            return Encoding.ASCII.GetString(bms);

        }
        public static void WriteString(PipeStream npcs, string s)
        {
            if (s == null) s = string.Empty;
            // Encoding.ASCII replaces characters outside ASCII with '?', so the byte count equals
            // the character count.
            byte[] bms = Encoding.ASCII.GetBytes(s);
            byte[] b4 = BitConverter.GetBytes(bms.Length);
            npcs.Write(b4, 0, b4.Length);
            npcs.Write(bms, 0, bms.Length);
        }


        private void BeginWait()
        {
            // A new Waiter is created for each wait so that the callback can reach this instance.
            Waiter w = new Waiter(this);
            npss.BeginWaitForConnection(w.Callback, w);
        }
        public class Waiter
        {
            private PiedPiper np;
            public Waiter(PiedPiper npi) { np = npi; }
            public void Callback(IAsyncResult r)
            {
                CT.ThreadGather.Detect();
                NamedPipeServerStream t = np.npss;
                if (t == null) return;
                try
                {
                    t.EndWaitForConnection(r);
                }
                catch 
                {
                    return; //t got disposed - any logging done by owner
                }
                try
                {
                    string m = ReadString(t); 
                    // A bad frame gets no reply, but the finally block still disconnects and waits
                    // again.
                    if (m == null) return;
                    // A null reply, or no subscribed handler, is sent back as an empty frame, so
                    // the client always reads a framed reply.
                    m = np.Send(m) ?? string.Empty;
                    PiedPiper.WriteString(t, m);
                }
                catch { }
                finally
                {
                    try { t.Disconnect(); } catch { }
                    // After EndReceive, npss is null and this call throws, which is swallowed
                    // here.
                    try { np.BeginWait(); } catch { }
                }
            }
        }
        public void EndReceive() 
        { MessageReceived = null; 
            NamedPipeServerStream t = npss; npss = null;
            try
            { if (t != null) t.Close(); } catch { }
        }
        internal string Send(string s)
        {
            // If several handlers are subscribed, only the last one's return value is used.
            if (MessageReceived != null) return MessageReceived(s);
            return null;
        }
        public event Func<string,string> MessageReceived;
        public bool SendMessage(string s, int timeout, out string reply)
        {
            reply = null;
            if (s == null) return false;
            byte[] bms = Encoding.ASCII.GetBytes(s);
            int length = bms.Length;
            byte[] b4 = BitConverter.GetBytes(length);
            using (NamedPipeClientStream npc = new NamedPipeClientStream(name))
            {
                try
                {
                    // On timeout Connect throws, and the catch turns that into false.
                    npc.Connect(timeout);
                    if (!npc.IsConnected) return false;
                    PiedPiper.WriteString(npc, s);
                    // This blocks until the server has read everything written, and only then is
                    // the reply read.
                    npc.WaitForPipeDrain();
                    reply = PiedPiper.ReadString(npc);
                // The result is true even when the reply frame was malformed and reply is null.
                return true;
                }
                catch { return false; }
            }
        }
        public bool IsUp
        {
            get
            {
                string s;
                // An empty message with a 30 ms timeout acts as a ping. Any framed answer from the
                // server counts as up.
                return SendMessage(string.Empty, 30, out s);
            }
        }
    }
}

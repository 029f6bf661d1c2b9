/*
 * Records visited paths as "serial/path" strings in a set, so repeats collapse. Objects that are
 * not CTDataProviderBase, empty paths and null serials are ignored.
 */
using System;
using CT;
using System.Collections.Generic;

namespace BriveRex
{
    public class TraceHandle : Handle, IHandle
    {
        public HashSet<string> traced = new HashSet<string>();
        public void Visited(object obj, string pth)
        {
            var source = obj as CTDataProviderBase;
            if (source == null) return;
            if (string.IsNullOrEmpty(pth)) return;
            var key = source.SafeSerial;
            if (key == null) return;
            var final = key + "/" + pth;
            traced.Add(final);
        }
        public TraceHandle(Action a) : base(a) { }
        public TraceHandle(IHandle h) : base(h) { }

    }
}

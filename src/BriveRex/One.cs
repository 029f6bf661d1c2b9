/*
 * Wraps a single value as a lazily produced one-element sequence.
 */
using System.Collections;
using System.Collections.Generic;

namespace BriveRex
{
    public static class One
    {
        public static IEnumerable<T> Item<T>(T e)
        {
            yield return e;
        }
    }
}

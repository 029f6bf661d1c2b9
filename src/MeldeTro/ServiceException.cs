/*
 * An exception type that carries only a message and is marked serializable.
 */
using System;

namespace MeldeTro
{
    [Serializable]
    public class ServiceException : Exception
    {
        public ServiceException(string s) : base(s) { }
    }
}

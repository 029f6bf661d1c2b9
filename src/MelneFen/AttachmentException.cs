/*
 * Exception that carries an AttachmentError, kept in the public code field next to the message.
 */
using System;
using CT;
using CT.Net;
using DoScript;


namespace MelneFen
{
    public class AttachmentException : Exception
    {
        public AttachmentError code;

        public AttachmentException(string s, AttachmentError e) : base(s)
        {
            code = e; 
        }

    }
}

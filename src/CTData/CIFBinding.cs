/*
 * Holds a Source-to-Target pair; Valid requires both strings to be non-empty, and ToString shows
 * "Source => Target" only when valid, otherwise the default type name.
 */
using System;
using CT;

namespace CTData
{
	public class CIFBinding
	{
        public string Target { get; set; }
        public string Source { get; set; }

        public bool Valid
        {
            get
            {
                return !String.IsNullOrEmpty(Target) && !String.IsNullOrEmpty(Source);
            }
        }

        public override string ToString()
        {
            if (!Valid)
                return base.ToString();
            return Source + " => " + Target;
        }
	}
}

/*
 * Plain data holder with a list of spot entries, an optional document id and error text; ToString
 * renders the whole object as indented JSON through Json.NET.
 */
using BriveRex;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ExtendedDataSpace
{
    public class esignDetail : IDesireEAddress
    {
        public int form { get; set; }
        public int index { get; set; }

        public string error { get; set; }

        public Guid? doc { get; set; }

        public string identityKey { get; set; }
        /// <summary>
        /// Starts as an empty list, so the JSON shows [] rather than null when nothing is added.
        /// </summary>
        public List<spot> pageords { get; set; } = new List<spot>();

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
        public string desiredEAddress { get; set; }
    }
}

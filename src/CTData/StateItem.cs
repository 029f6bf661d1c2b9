using System;
using System.Linq;
using Deadlock;
using Policy;
using CT;
using BriveRex;

namespace CTData
{
    public class StateItem : IFastEqualCheck<StateItem>, IEquatable<StateItem>
    {
		// the actual value being accessed
		public string v;
		
		// represents whether the value came from fed by a human or program
		public bool human;

		// true if the entry is derived from a schematic when answers are changed the entry might now be a repeat of data 
		public bool degraded;
		#region IEquatable and static From

		public bool Equals (StateItem other)
		{
			if (object.ReferenceEquals (this, other)) return true;
			if (other == null) return false;
			if (!string.Equals(this.v, other.v)) return false;
			if (this.human != other.human) return false;
			if (this.degraded != other.degraded) return false;
			return true;
		}


        /// <summary>
        /// Always reports "not known to differ", so callers must fall back to Equals.
        /// </summary>
        public bool FastNotEqual(StateItem ign)
        {
            return false;
        }



		public static StateItem From (IHandle h, string path, CTDataProviderBase db, string[] nodepath= null)
		{
			var ret = new StateItem ();
			if ( db == null || string.IsNullOrWhiteSpace(path)) return ret;
            // For a "dna:ancestor" path, the text after that 12-character prefix is checked
            // against nodepath; e.g. "dna:ancestorX" matches a node "X" and yields "1" as a human
            // value.
            if (path.StartsWith("dna:ancestor") && (nodepath!=null) && nodepath.Any())
            {
                var hnodepath = new System.Collections.Generic.HashSet<string>(nodepath);
                string v = path.Substring(12);
                if (hnodepath.Contains(v))
                    return new StateItem() { v = "1", human = true };
            }
            var oval = db.GetValueOf(h, path);
            var sval = Cast.ToString(oval);
            var ret2 = new StateItem() { v = sval, human = h.Scented };
            // A non-empty value under forms:using/ whose forms:baseline/ counterpart is blank is
            // marked degraded.
            if ( path.Contains("forms:using/") && (string.IsNullOrWhiteSpace(ret2.v) == false))
            {
                var basepath = path.Replace("forms:using/", "forms:baseline/");
                var offset2 = db.GetValueOf(h, basepath);
                var s2 = Cast.ToString(offset2);
                if (string.IsNullOrWhiteSpace(s2)) ret2.degraded = true;
            }
			return ret2;
		}

		#endregion		
	}

}

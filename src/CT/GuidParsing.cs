using System;

namespace CT
{
    /// <summary>
    /// Guid from text in any of its forms (callers mostly send N); text that is no Guid gives null
    /// (or Guid.Empty from ToGuidOrEmpty).
    /// </summary>
    public static class GuidParsing
    {
        /// <summary>emptyIsNull: the all-zero Guid counts as no Guid.</summary>
        public static Guid? ToGuid(this string s, bool emptyIsNull = false)
        {
            Guid g;
            if (s == null || !Guid.TryParse(s.Trim(), out g)) return null;
            if (emptyIsNull && g == Guid.Empty) return null;
            return g;
        }

        public static Guid ToGuidOrEmpty(this string s) { return ToGuid(s) ?? Guid.Empty; }
    }
}

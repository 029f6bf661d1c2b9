using System;
using CT;

namespace Math
{
    /// <summary>
    /// Represents termlevel type.
    /// </summary>
    public enum termlevel
    {
        /// <summary>
        /// Represents an instance of soft.
        /// </summary>
        soft = 1,
        /// <summary>
        /// These values differ from TermType (soft 1, back 2, softback 3), so converting between
        /// the two needs a mapping, not a cast.
        /// </summary>
        hard = 3,
        /// <summary>
        /// Represents an instance of softback.
        /// </summary>
        softback = 4,
        /// <summary>
        /// Represents an instance of back.
        /// </summary>
        back = 12
    };
}

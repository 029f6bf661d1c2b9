using System;

namespace MeldeTro
{
    /// <summary>
    /// Interface to an auto-clean that will detect
    /// replayed nonces in each method call.
    /// </summary>
    public interface INonceDetector
    {
        /// <summary>
        /// Determines if this is not a duplicate and if it is accepted
        /// </summary>
        /// <returns>Returns null if ok, or an exception if violation</returns>
        Exception Accept(Guid nonce, DateTime expires);


        /// <summary>
        /// Provides a way to synchronize server time to a remote host
        /// </summary>
        /// <returns>Shift in seconds</returns>
        int SyncUTC(DateTime UTCSent);
    }
}

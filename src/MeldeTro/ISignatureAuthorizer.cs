using System;
using System.Collections.Generic;

namespace MeldeTro
{
    /// <summary>
    /// Provides the ability to sign webservice call data elements
    /// </summary>
    public interface ISignatureAuthorizer
    {
        /// <summary>
        /// Asks for a signature for the specified call parameters
        /// </summary>
        String GetSignatureFor(IEnumerable<String> paramsInOrder);
    }
}

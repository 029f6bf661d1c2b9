using System;
using System.Security;
using System.Security.Principal;


namespace MeldeTro
{
    /// <summary>
    /// Defines the interface for any authentication object
    /// </summary>
    public interface IAuthenticator
    {
        /// <summary>
        /// Performs the authentication
        /// </summary>
        /// <param name="user">Username</param>
        /// <param name="password">Password</param>
        /// <param name="useRetries">
        /// Whether to retry after a failure
        /// </param>
        bool Authenticate(String user, String password, bool useRetries);

        /// <summary> 
        /// Allows changing of the current users password.
        /// </summary>
        /// <returns>True if password is changed</returns>
        bool ChangeAuthentication(String newpassword);


        /// <summary>
        /// Error that may have occured when the last authentication request was made
        /// </summary>
        string LastAuthenticationError { get; }


        /// <summary>
        /// Holds the current authentication identity
        /// </summary>
        object AuthenticationIdentity { get; }


        /// <summary>
        /// Allows the caller to set a new session
        /// </summary>
        void SetSession(String sessionid);
    }
}

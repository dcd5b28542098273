using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown on connection authentication issues such as: AUTHENTICATION_FAILURE.
    /// </summary>
    public class ConnectionAuthenticationException : SystemException
    {
        /// <summary>
        /// Public fields so handlers can report which host and account failed to authenticate.
        /// </summary>
        public string Hostname;

        public string Username;

        public ConnectionAuthenticationException(string hostname, string username, string message, Exception innerException) : base(message, innerException)
        {
            this.Hostname = hostname;
            this.Username = username;
        }
    }
}

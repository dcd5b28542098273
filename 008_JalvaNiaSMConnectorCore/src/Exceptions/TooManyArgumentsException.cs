using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown when too many command line arguments are supplied by the caller.
    /// </summary>
    public class TooManyArgumentsException : ArgumentException
    {
        /// <summary>
        /// Derives from ArgumentException, so handlers catching ArgumentException also catch it.
        /// </summary>
        public TooManyArgumentsException(string message) : base(message)
        {
            // No action required.
        }
    }
}

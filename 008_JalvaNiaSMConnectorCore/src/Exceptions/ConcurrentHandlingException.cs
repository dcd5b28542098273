using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown on concurrency issues such as: CONCURRENT_INSTANCE_CREATION, CONCURRENT_SETCONTEXT.
    /// </summary>
    public class ConcurrentHandlingException : Exception
    {
        /// <summary>
        /// Constructor for handling concurrent requests without exception
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public ConcurrentHandlingException(string message, Exception innerException) : base(message, innerException)
        {
            // No action required.
        }

        /// <summary>
        /// Constructor for handling concurrent requests with exception
        /// </summary>
        /// <param name="message"></param>
        public ConcurrentHandlingException(string message) : base(message)
        {
            // No action required.
        }
    }
}

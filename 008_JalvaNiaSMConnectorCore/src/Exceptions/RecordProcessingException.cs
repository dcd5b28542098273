using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown on record handling issues such as: RECORD_UNKNOWN_TYPE, RECORD_INVALID_DATA.
    /// </summary>
    public class RecordProcessingException : SystemException
    {
        /// <summary>
        /// Message only, for invalid data found directly.
        /// </summary>
        public RecordProcessingException(string message) : base(message)
        {
            // No action required.
        }

        /// <summary>
        /// Keeps the underlying failure when wrapping an exception raised while processing a
        /// record.
        /// </summary>
        public RecordProcessingException(string message, Exception innerException) : base(message, innerException)
        {
            // No action required.
        }
   }
}

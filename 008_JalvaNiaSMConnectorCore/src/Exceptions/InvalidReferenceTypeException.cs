using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown on technical reference issues such as: INVALID_REFERENCE_TYPE.
    /// </summary>
    public class InvalidReferenceTypeException : SystemException
    {
        /// <summary>
        /// Only a message constructor exists, so no inner exception can be attached.
        /// </summary>
        public InvalidReferenceTypeException(string message) : base(message) {
            /* No action required */
        }
    }
}

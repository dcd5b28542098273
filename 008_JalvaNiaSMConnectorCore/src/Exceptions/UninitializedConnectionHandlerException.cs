using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown when a command is tried to be executed on an uninitialized connection handler.
    /// </summary>
    public class UninitializedConnectionHandlerException : SystemException
    {
        /// <summary>
        /// Only a message constructor exists; no inner exception can be attached.
        /// </summary>
        public UninitializedConnectionHandlerException(string message) : base(message)
        {
            // No action required.
        }
    }
}

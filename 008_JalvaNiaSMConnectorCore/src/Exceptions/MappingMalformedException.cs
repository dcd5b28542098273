using System;

namespace JalvaNia.SMConnector.Core.Exceptions
{
    /// <summary>
    /// This exception will be thrown on configuration integrity issues such as: MAPPINGS_MALFORMED.
    /// </summary>
    public class MappingMalformedException : SystemException
    {
        /// <summary>
        /// Thrown when a target field is null at assignment or when a mapping is run.
        /// </summary>
        public MappingMalformedException(string message) : base(message) {
            /* No action required. */
        }
    }
}

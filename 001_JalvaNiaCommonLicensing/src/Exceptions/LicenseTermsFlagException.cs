using System;

namespace JalvaNia.Common.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when a license flag could not be set or accessed.
    /// </summary>
    public class LicenseTermsFlagException : SystemException
    {
        public LicenseTermsFlagException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used without an inner exception for empty keys, null values and missing flags.
        /// </summary>
        public LicenseTermsFlagException(string message)
            : base(message)
        {
        }
    }
}

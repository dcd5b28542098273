using System;

namespace JalvaNia.Common.Licensing.Exceptions
{
    /// <summary>
    /// General exception thrown when a license is not valid.
    /// </summary>
    public class LicenseInvalidException : SystemException
    {
        /// <summary>
        /// Exception thrown when a license is not valid.
        /// </summary>
        public LicenseInvalidException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Exception thrown when a license is not valid.
        /// </summary>
        public LicenseInvalidException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

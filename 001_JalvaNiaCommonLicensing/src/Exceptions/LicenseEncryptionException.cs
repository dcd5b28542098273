using System;

namespace JalvaNia.Common.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when a license could not be encrypted.
    /// </summary>
    public class LicenseEncryptionException : SystemException
    {
        public LicenseEncryptionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Used without an inner exception when the supplied key lacks its private part.
        /// </summary>
        public LicenseEncryptionException(string message)
            : base(message)
        {
        }
    }
}

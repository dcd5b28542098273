using System;

namespace JalvaNia.Common.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when a license could not be decrypted.
    /// </summary>
    public class LicenseDecryptionException : SystemException
    {
        /// <summary>
        /// Carries the underlying crypto or parsing failure as the inner exception.
        /// </summary>
        public LicenseDecryptionException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

using System;

namespace JalvaNia.Common.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when a license file could not be read, written or saved.
    /// </summary>
    public class LicenseIOException : SystemException
    {
        /// <summary>
        /// Wraps file access and deserialization failures; messages include the file name.
        /// </summary>
        public LicenseIOException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

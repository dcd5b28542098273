/*
 * Exception for failures while generating RSA keys, such as the provider failing to initialize; it
 * can wrap the underlying cause.
 */
using System;

namespace JalvaNia.Common.Licensing.Exceptions
{
    /// <summary>
    /// Thrown when the KeyGenerator fails.
    /// </summary>
    public class KeyGeneratorException : SystemException
    {
        public KeyGeneratorException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public KeyGeneratorException(string message)
            : base(message)
        {
        }
    }
}

using System;
using System.Security.Cryptography;
using JalvaNia.Common.Licensing.Exceptions;

namespace JalvaNia.Common.Licensing
{
    /// <summary>
    /// Generates RSA keys for encryption and decryption of license files.
    /// </summary>
    public class KeyGenerator
    {
        #region Fields

        private RSACryptoServiceProvider cryptoServiceProvider;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Instantiates and initializes an RSA cryptographic provider.
        /// </summary>
        public KeyGenerator()
        {
            try
            {
                // Each instance creates its own key pair, so take the private and public key from
                // the same instance.
                cryptoServiceProvider = new RSACryptoServiceProvider();
            }
            catch (Exception ex)
            {
                throw new KeyGeneratorException("Could not initialize crypto service provider", ex);
            }
        }

        #endregion Constructors

        #region Functions

        /// <summary>
        /// Returns the private key including the public key as a string from the <see cref="cryptoServiceProvider"/>.
        /// </summary>
        public string GetPrivateKey()
        {
            // Includes the private parameters, which SaveToFile needs for signing.
            return cryptoServiceProvider.ToXmlString(true);
        }

        /// <summary>
        /// Returns the public key as a string from the <see cref="cryptoServiceProvider"/>.
        /// </summary>
        public string GetPublicKey()
        {
            // Holds only the public part: enough for LoadFromFile to verify, not to sign.
            return cryptoServiceProvider.ToXmlString(false);
        }

        #endregion Functions
    }
}

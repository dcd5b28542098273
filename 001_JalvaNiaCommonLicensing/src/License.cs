/*
 * Signs license terms with an RSA private key and writes them to an XML file, then later reads
 * that file back and rebuilds the terms only after the signature checks out against a public key.
 * SaveToFile serializes Terms to bytes, signs them with SHA-512, stores both as base64 in
 * TermsData and SignatureData, and then serializes the whole object. LoadFromFile reverses these
 * steps, and the hour helpers measure the time left until the dates in Terms.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using JalvaNia.Common.Licensing.Exceptions;

namespace JalvaNia.Common.Licensing
{
    /// <summary>
    /// The data contract serializer writes all three members, private ones included, so the file
    /// carries the terms, the signed bytes and the signature.
    /// </summary>
    [DataContract]
    public class License
    {
        #region Properties

        [DataMember]
        public LicenseTerms Terms { get; set; }

        [DataMember]
        private string SignatureData { get; set; }

        [DataMember]
        private string TermsData { get; set; }

        #endregion Properties

        #region Functions

        public static License LoadFromFile(string fileName, string publicKey)
        {
            var licenseObject = ReadFile(fileName);

            // Both base64 strings must be present before decoding, because an empty or missing one
            // leaves nothing to verify.
            if (!IsValid(licenseObject))
                throw new LicenseInvalidException(string.Format("License file '{0}' does not contain all required data", fileName));

            var termsData = Convert.FromBase64String(licenseObject.TermsData);
            var signatureData = Convert.FromBase64String(licenseObject.SignatureData);

            var cryptoServiceProvider = new RSACryptoServiceProvider();

            try
            {
                cryptoServiceProvider.FromXmlString(publicKey);
            }
            catch (Exception ex)
            {
                throw new LicenseDecryptionException("Exception initializing cryptographic provider", ex);
            }

            // Terms read from the file's own Terms element are discarded and replaced by those
            // rebuilt from the verified bytes, so only signed content is returned.
            licenseObject.Terms = VerifyTerms(termsData, signatureData, cryptoServiceProvider);
            
            return licenseObject;
        }

        public void SaveToFile(string fileName, string privateKey)
        {
            if (Terms == null)
                throw new LicenseInvalidException("No license terms defined");

            if(!Terms.IsValid())
                throw new LicenseInvalidException("License terms are not valid");

            var cryptoServiceProvider = new RSACryptoServiceProvider();

            try
            {
                cryptoServiceProvider.FromXmlString(privateKey);
            }
            catch (Exception ex)
            {
                throw new LicenseEncryptionException("Exception initializing cryptographic provider", ex);
            }

            // A key string holding only public parameters imports without error but cannot sign,
            // so it is rejected here before any data is set.
            if(cryptoServiceProvider.PublicOnly) throw new LicenseEncryptionException("Private key missing");

            // TermsData holds the exact byte form that is signed, which LoadFromFile later
            // verifies and deserializes.
            TermsData = Convert.ToBase64String(Terms.ToByteArray());
            SignatureData = SignTerms(Terms.ToByteArray(), cryptoServiceProvider);

            WriteFile(fileName);
        }

        /// <summary>
        /// Requires Terms to be set, for example by LoadFromFile.
        /// </summary>
        public int GetHoursTillProductExpiration()
        {
            return GetHoursTillExpiration(Terms.ProductExpirationDate);
        }

        public int GetHoursTillSupportExpiration()
        {
            return GetHoursTillExpiration(Terms.SupportExpirationDate);
        }

        #endregion Functions

        #region Helper Methods

        private static License ReadFile(string fileName)
        {
            try
            {
                var fileInfo = new FileInfo(fileName);
                
                // FileMode.Open fails when the file does not exist; that failure and any parse
                // failure surface as LicenseIOException.
                using (var fileStream = fileInfo.Open(FileMode.Open))
                {
                    var serializer = new DataContractSerializer(typeof(License));
                    return (License)serializer.ReadObject(fileStream);
                }
            }
            catch (Exception ex)
            {
                throw new LicenseIOException(string.Format("Could not read and deserialize the license file '{0}'", fileName), ex);
            }
        }

        private static bool IsValid(License licenseObject)
        {
            return !string.IsNullOrEmpty(licenseObject.TermsData) && !string.IsNullOrEmpty(licenseObject.SignatureData);
        }

        private static LicenseTerms VerifyTerms(byte[] termsData, byte[] signatureData, RSACryptoServiceProvider cryptoServiceProvider)
        {
            try
            {
                // The hash named here must match the SHA-512 used by SignTerms, or every correctly
                // signed file fails verification.
                var verificationResult = cryptoServiceProvider.VerifyData(termsData, CryptoConfig.MapNameToOID("SHA512"), signatureData);

                if (verificationResult)
                {
                    return LicenseTerms.FromByteArray(termsData);
                }

                throw new LicenseInvalidException("License signature is invalid");
            }
            catch (LicenseInvalidException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new LicenseDecryptionException("License file can't be verified", ex);
            }
        }

        /// <summary>
        /// Appending 23:59:59 makes the date count until the end of that day, and the difference is
        /// measured against local time, rounded to whole hours, and negative once passed. For
        /// example, date 2030-01-10 checked at 12:00 local gives 11.9997 hours, returned as 12.
        /// </summary>
        private int GetHoursTillExpiration(string date)
        {
            var dateParseCulture = new System.Globalization.CultureInfo("en-US");
            var dateToParse = string.Format("{0} 23:59:59", date);

            var dateDifference = Convert.ToDateTime(dateToParse, dateParseCulture) - DateTime.Now;
            return Convert.ToInt32(Math.Round(dateDifference.TotalHours));
        }

        private void WriteFile(string fileName)
        {
            try
            {
                // FileMode.Create truncates an existing file, so saving replaces any previous
                // license at that path.
                using (var fileStream = File.Open(fileName, FileMode.Create))
                {
                    var serializer = new DataContractSerializer(typeof(License));
                    serializer.WriteObject(fileStream, this);
                }
            }
            catch (Exception ex)
            {
                throw new LicenseIOException(string.Format("Could not save the license file '{0}'", fileName), ex);
            }
        }

        private string SignTerms(byte[] termsData, RSACryptoServiceProvider cryptoServiceProvider)
        {
            try
            {
                return Convert.ToBase64String(cryptoServiceProvider.SignData(termsData, new SHA512CryptoServiceProvider()));
            }
            catch (Exception ex)
            {
                throw new LicenseEncryptionException("License file could not be encrypted", ex);
            }
        }

        #endregion Helper Methods
    }
}

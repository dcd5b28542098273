using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using JalvaNia.Common.Licensing.Exceptions;

namespace JalvaNia.Common.Licensing
{
    /// <summary>
    /// Serializable is needed by BinaryFormatter in ToByteArray and FromByteArray; DataContract
    /// lets the terms appear in the license file too.
    /// </summary>
    [Serializable, DataContract]
    public class LicenseTerms
    {
        #region Fields

        /// <summary>
        /// BinaryFormatter writes all fields, so flags are part of the signed bytes; values must
        /// themselves be serializable.
        /// </summary>
        private Dictionary<string, object> flags = new Dictionary<string, object>();

        #endregion Fields

        #region Properties

        /// <summary>
        /// The Organization name the license was issued for.
        /// </summary>
        [DataMember]
        public string Organization { get; set; }
        /// <summary>
        /// The date at which the product will expire. Format (No Timezone): yyyy-mm-dd 
        /// </summary>
        [DataMember]
        public string ProductExpirationDate { get; set; }
        /// <summary>
        /// The date at which support will expire. Format (No Timezone): yyyy-mm-dd
        /// </summary>
        [DataMember]
        public string SupportExpirationDate { get; set; }
        /// <summary>
        /// Type of the license.
        /// </summary>
        [DataMember]
        public LicenseType LicenseType { get; set; }

        #endregion Properties

        #region Functions

        /// <summary>
        /// Returns a LicenseTerms object deserialized from the byte array.
        /// </summary>
        public static LicenseTerms FromByteArray(byte[] licenseTerms)
        {
            using (var memoryStream = new MemoryStream(licenseTerms))
            {
                // The as cast gives null when the bytes hold a different type.
                return new BinaryFormatter().Deserialize(memoryStream) as LicenseTerms;
            }
        }

        /// <summary>
        /// Serializes this LicenseTerms object to a byte array and returns it.
        /// </summary>
        public byte[] ToByteArray()
        {
            // The same required fields as IsValid; date limits are not checked here.
            if (string.IsNullOrEmpty(Organization) || string.IsNullOrEmpty(ProductExpirationDate) || string.IsNullOrEmpty(SupportExpirationDate))
            {
                throw new LicenseInvalidException("One or more term properties are empty");
            }

            using (var memoryStream = new MemoryStream())
            {
                var binaryFormatter = new BinaryFormatter();
                binaryFormatter.Serialize(memoryStream, this);
                return memoryStream.GetBuffer();
            }
        }

        /// <summary>
        /// Sets a flag to be attached to this license.
        /// </summary>
        /// <param name="key">The key identifier of the flag.</param>
        /// <param name="value">The value to store with the flag.</param>
        public void SetFlag(string key, object value)
        {
            if (string.IsNullOrEmpty(key)) throw new LicenseTermsFlagException("Key can't be null or empty");
            if (value == null) throw new LicenseTermsFlagException("Value can't be null");

            // Setting an existing key replaces its value.
            if (flags.ContainsKey(key)) flags[key] = value;
            else flags.Add(key, value);
        }

        /// <summary>
        /// Gets a flag attached to this license with the specified key identifier
        /// </summary>
        /// <param name="key">The key identifier of the flag.</param>
        public object GetFlag(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new LicenseTermsFlagException("Key can't be null or empty");

            if (flags.ContainsKey(key)) return flags[key];

            // Missing keys throw rather than return null, since null values are never stored.
            throw new LicenseTermsFlagException(string.Format("No flag with key '{0}' found", key));
        }

        /// <summary>
        /// Returns true if the license terms have all required values.
        /// </summary>
        public bool IsValid()
        {
            // A fixed culture keeps date parsing independent of the machine's regional settings.
            var dateParseCulture = new System.Globalization.CultureInfo("en-US");

            if (string.IsNullOrEmpty(Organization)) return false;
            if (string.IsNullOrEmpty(ProductExpirationDate) || string.IsNullOrEmpty(SupportExpirationDate)) return false;

            // A date without a time parses as midnight, so a product date of today counts as past
            // once that midnight has gone by.
            if (Convert.ToDateTime(ProductExpirationDate, dateParseCulture) < DateTime.UtcNow) return false;

            switch (LicenseType)
            {
                case LicenseType.NotForResale:
                case LicenseType.Subscription:

                    // Not-for-resale and subscription terms may run at most one year ahead, for
                    // both dates.
                    if (Convert.ToDateTime(ProductExpirationDate, dateParseCulture) > DateTime.UtcNow.AddYears(1)) return false;
                    if (Convert.ToDateTime(SupportExpirationDate, dateParseCulture) > DateTime.UtcNow.AddYears(1)) return false;
                    return true;

                case LicenseType.Trial:

                    // Trial terms may run at most three months ahead.
                    if (Convert.ToDateTime(ProductExpirationDate, dateParseCulture) > DateTime.UtcNow.AddMonths(3)) return false;
                    if (Convert.ToDateTime(SupportExpirationDate, dateParseCulture) > DateTime.UtcNow.AddMonths(3)) return false;
                    return true;

                case LicenseType.Perpetual:
                    // Perpetual terms have no upper limit on either date.
                    return true;
                default:
                    // Any undefined enum value is rejected.
                    return false;
            }
        }

        #endregion Functions
    }
}

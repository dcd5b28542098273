using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace JalvaNia.SMConnector.Configuration
{
    /// <summary>
    ///     Connection definition: is a direct child of Link
    ///     e.g. subscription, temporarily our smconnector config
    /// </summary>
    public class ConnectionConfiguration : ConfigurationElementCollection
    {
        /// <summary>
        /// When read from the file, the id is provisional: the count of existing keys as a string,
        /// replaced by the id attribute.
        /// </summary>
        public ConnectionConfiguration(string id)
        {
            Id = id;
        }

        /// <summary>
        ///     User defined configuration identifier.
        /// </summary>
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public string Id
        {
            get { return (string) this["id"]; }
            set { this["id"] = value; }
        }


        #region Connector settings

        /// <summary>
        ///     Connector type = SCOM/TOPdesk/AzureMonitor
        /// </summary>
        [ConfigurationProperty("connectionType", DefaultValue = "SCOM", IsRequired = true, IsKey = false)]
        public string ConnectionType
        {
            get { return (string) this["connectionType"]; }
            set { this["connectionType"] = value; }
        }

        /// <summary>
        ///     The polling interval - in how many ms the connector should 'check' for new events
        /// </summary>
        [ConfigurationProperty("pollingInterval", IsRequired = false, IsKey = false)]
        public int? PollingInterval
        {
            get { return (int?) this["pollingInterval"]; }
            set { this["pollingInterval"] = value; }
        }

        /// <summary>
        ///     SDK Server IP Address / FQDN. Preceding http:// is automatically added
        /// </summary>
        [ConfigurationProperty("server", IsRequired = false, IsKey = false)]
        public string Server
        {
            get { return (string) this["server"]; }
            set { this["server"] = value; }
        }

        /// <summary>
        ///     Connector user domain
        /// </summary>
        [ConfigurationProperty("domain", IsRequired = false, IsKey = false)]
        public string Domain
        {
            get { return (string) this["domain"]; }
            set { this["domain"] = value; }
        }

        /// <summary>
        ///     User name of the Connection
        /// </summary>
        [ConfigurationProperty("user", IsRequired = false, IsKey = false)]
        public string User
        {
            get { return (string) this["user"]; }
            set { this["user"] = value; }
        }

        /// <summary>
        ///     Plain password of the Connection
        /// </summary>
        [ConfigurationProperty("password", IsRequired = false, IsKey = false)]
        public string Password
        {
            get { return (string) this["password"]; }
            set { this["password"] = value; }
        }

        /// <summary>
        ///     Encrypted password of the Connection
        /// </summary>
        [ConfigurationProperty("securePassword", IsRequired = false, IsKey = false)]
        public string SecurePassword
        {
            // The file holds base64 ciphertext, decrypted on every read and encrypted on every
            // write. Only the same Windows user can decrypt it, and a value written under another
            // account throws CryptographicException. Setting null throws from Encoding.GetBytes.
            get { return DecryptPassword((string) this["securePassword"]); }
            set { this["securePassword"] = EncryptPassword(value); }
        }

        /// <summary>
        ///     For which Resolution State should alerts be checked. Resolution state Closed = 255
        /// </summary>
        [ConfigurationProperty("newResolutionState", IsRequired = false, IsKey = false)]
        public int? NewResolutionState
        {
            get
            {
                // This returns null whenever the attribute is absent from the file, whatever
                // default the property would otherwise report.
                return ElementInformation.Properties["newResolutionState"].ValueOrigin ==
                       PropertyValueOrigin.Default
                    ? (int?) null
                    : (int?) this["newResolutionState"];
            }
            set { this["newResolutionState"] = value; }
        }

        /// <summary>
        ///     What is the target ResolutionState value after a new Alert event is written - the CIValue will be increased by
        ///     this value. Normally any New alert is 'incremented' by one.
        /// </summary>
        [ConfigurationProperty("newResolutionStateIncValue", IsRequired = false, IsKey = false)]
        public int? NewResolutionStateIncValue
        {
            get
            {
                // Same rule as NewResolutionState: an absent attribute gives null rather than a
                // default.
                return ElementInformation.Properties["newResolutionStateIncValue"].ValueOrigin ==
                       PropertyValueOrigin.Default
                    ? (int?) null
                    : (int?) this["newResolutionStateIncValue"];
            }
            set { this["newResolutionStateIncValue"] = value; }
        }

        /// <summary>
        ///     What is the GUID of the connector - is added to the EgressConfig and the Connector object
        /// </summary>
        [ConfigurationProperty("connectorGUID", DefaultValue = "1154963f-5097-40e9-affa-cb6ec45c0a57",
            IsRequired = false, IsKey = false)]
        public string ConnectorGuid
        {
            get { return (string) this["connectorGUID"]; }
            set { this["connectorGUID"] = value; }
        }

        /// <summary>
        ///     What is the file name 'prefix' of the cache of the Connector - normally 'Configuration'
        /// </summary>
        [ConfigurationProperty("cache", DefaultValue = "Configuration", IsRequired = false, IsKey = false)]
        public string Cache
        {
            get { return (string) this["cache"]; }
            set { this["cache"] = value; }
        }

        /// <summary>
        ///     How many records should each call to the SDK return - useful when a property is added that leads to allerts not
        ///     being transmitted to Service-Now or JIRA. Keep increasing
        /// </summary>
        [ConfigurationProperty("sdkWindowSize", IsRequired = false, IsKey = false)]
        public int? SdkWindowSize
        {
            get { return (int?) this["sdkWindowSize"]; }
            set { this["sdkWindowSize"] = value; }
        }

        /// <summary>
        ///     What is the "authenticationMethod" of the Connector - normally 'ApplicationPassword'
        /// </summary>
        [ConfigurationProperty("authenticationMethod", DefaultValue = "ApplicationPassword", IsRequired = false,
            IsKey = false)]
        public string AuthenticationMethod
        {
            get { return (string) this["authenticationMethod"]; }
            set { this["authenticationMethod"] = value; }
        }

        /// <summary>
        ///     Should the context table be included when writing the SCOM object e.g. Computer? T/F - Normally preferred False!!
        ///     it is normally what kills Service-Now!
        /// </summary>
        [ConfigurationProperty("includeContext", DefaultValue = false, IsRequired = false, IsKey = false)]
        public bool IncludeContext
        {
            get
            {
                // An attribute that cannot be read as a bool throws on access. It is logged with
                // the connection Id and treated as false instead of stopping the caller.
                try
                {
                    return (bool) this["includeContext"];
                }
                catch (ConfigurationErrorsException e)
                {
                    Service.Log.LogEvent("CONFIG_ATTRIBUTE_CAST_EXCEPTION", null, Id, e.Message);
                    return false;
                }
            }
            set { this["includeContext"] = value; }
        }

        [ConfigurationProperty("port", DefaultValue = 80, IsRequired = false, IsKey = false)]
        public int Port
        {
            get
            {
                // The accepted range is 0 to 65535 inclusive. Anything else is logged and read as
                // 80 while the stored value stays unchanged, e.g. 70000 reads as 80.
                var port = (int) this["port"];
                if (port < 0 || port > 65535)
                {
                    Service.Log.LogEvent("CONFIG_CONN_PORT_INVALID", null, port);
                    return 80;
                }

                return port;
            }
            set
            {
                // An out-of-range value is never stored; 80 is written in its place, e.g. -1
                // becomes 80.
                if (value < 0 || value > 65535)
                {
                    Service.Log.LogEvent("CONFIG_CONN_PORT_INVALID", null, value);
                    this["port"] = 80;
                }
                else
                {
                    this["port"] = value;
                }
            }
        }


        #endregion


        /// <summary>
        /// With BasicMap, subscription elements sit directly under the connection element, without
        /// add/remove/clear tags.
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.BasicMap; }
        }

        protected override string ElementName
        {
            get { return "subscription"; }
        }

        public SubscriptionConfiguration this[int index]
        {
            get { return (SubscriptionConfiguration) BaseGet(index); }
            set
            {
                // Any element at the index is removed first, so the new one takes its position
                // rather than shifting the rest.
                if (BaseGet(index) != null)
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }

        public int IndexOf(SubscriptionConfiguration element)
        {
            return BaseIndexOf(element);
        }

        public void Add(SubscriptionConfiguration element)
        {
            BaseAdd(element);
        }

        public void Remove(SubscriptionConfiguration element)
        {
            // Removal goes by Id key and happens only when the element is present.
            if (BaseIndexOf(element) >= 0)
                BaseRemove(element.Id);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Clear()
        {
            BaseClear();
        }

        protected override void BaseAdd(ConfigurationElement element)
        {
            // Valid starts false and is set only by PostDeserialize. A subscription built in code
            // is therefore dropped here unless Valid is set to true first. Passing false means a
            // repeated id does not throw here.
            if (element is SubscriptionConfiguration subscriptionConfig && !subscriptionConfig.Valid)
                return;
            BaseAdd(element, false);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            // Provisional key: the current key count, so the third element gets "2" until its id
            // attribute is read.
            return new SubscriptionConfiguration(BaseGetAllKeys().Length.ToString());
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((SubscriptionConfiguration) element).Id;
        }

        /// <summary>
        ///     Encrypts a password & returns it as a base 64 string
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        private string EncryptPassword(string password)
        {
            try
            {
                // UTF-16 bytes, CurrentUser scope and no entropy; DecryptPassword must use the
                // same three to succeed.
                var encryptedPassword =
                    ProtectedData.Protect(Encoding.Unicode.GetBytes(password), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encryptedPassword);
            }
            catch (CryptographicException)
            {
                throw;
            }
        }

        /// <summary>
        ///     Decrypts a base64 string & returns it as a string
        /// </summary>
        /// <param name="securePassword"></param>
        /// <returns></returns>
        private string DecryptPassword(string securePassword)
        {
            // An empty stored value means no password and skips decoding. Text that is not base64
            // throws FormatException, which is not caught here.
            if (securePassword == string.Empty)
                return string.Empty;
            try
            {
                var passwordBytes = Convert.FromBase64String(securePassword);
                var plaintext = ProtectedData.Unprotect(passwordBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(plaintext);
            }
            catch (CryptographicException)
            {
                throw;
            }
        }
    }
}

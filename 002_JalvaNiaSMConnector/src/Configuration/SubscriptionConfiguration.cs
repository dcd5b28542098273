using System;
using System.Configuration;

namespace JalvaNia.SMConnector.Configuration
{
    /// <summary>
    ///     Subscription definition: is a direct child of Connection
    ///     e.g. Filter
    /// </summary>
    public class SubscriptionConfiguration : ConfigurationElement
    {
        /// <summary>
        /// The collection passes a provisional id. The id attribute overwrites it on read.
        /// </summary>
        public SubscriptionConfiguration(string id)
        {
            Id = id;
        }

        /// <summary>
        ///     A guid string, written to when read from settings
        /// </summary>
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public string Id
        {
            get { return (string) this["id"]; }
            set { this["id"] = value; }
        }

        /// <summary>
        ///     Is the subscription definition valid according to the rules?
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>
        ///     Filter reader, validator subelements
        /// </summary>
        [ConfigurationProperty("filter", IsRequired = false, IsKey = false)]
        public FilterConfiguration Filter
        {
            get { return (FilterConfiguration) this["filter"]; }
            set { this["filter"] = value; }
        }

        /// <summary>
        ///     Post serialize checks occur here!
        /// </summary>
        protected override void PostDeserialize()
        {
            try
            {
                // Any format Guid accepts, such as braces or no dashes, is rewritten to the
                // lower-case dashed form. Two spellings of one GUID therefore end up as the same
                // key.
                var guid = new Guid(Id);
                Id = guid.ToString();
                Valid = true;
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                // A subscription left invalid here is dropped by the owning connection's BaseAdd,
                // so this log entry is its only trace.
                Service.Log.LogEvent("CONFIG_SUBSCRIPTION_INVALID_ID", e, Id);
                Valid = false;
            }
        }
    }
}

/*
 * Configuration element holding one filter property as an id and value pair, checked after it is
 * read from XML. PostDeserialize sets Valid, which stays false until it runs. It looks the id up
 * in a fixed table of allowed names and their expected types, rejects names on a forbidden list,
 * and test-converts the value to the expected type. Each failure is logged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace JalvaNia.SMConnector.Configuration
{
    /// <summary>
    ///     Property definition: is a direct child of Filter
    ///     e.g. select Includex
    /// </summary>
    public class PropertyConfiguration : ConfigurationElement
    {
        /// <summary>
        ///     Name of the property configuration
        ///     e.g. select, alertState
        /// </summary>
        [ConfigurationProperty("id"
            , IsRequired = true
            , IsKey = true)]
        public string Id
        {
            get { return (string) this["id"]; }
            set { this["id"] = value; }
        }
        
        /// <summary>
        ///     Value of the property configuration
        /// </summary>
        [ConfigurationProperty("value"
            , IsRequired = true
            , IsKey = false)]
        public string Value
        {
            get { return (string) this["value"]; }
            set { this["value"] = value; }
        }

        /// <summary>
        ///     Is the XML child element valid according to schema? Either as a whole or based on children conditions.
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>
        ///     Post serialize checks begin here!
        /// </summary>
        protected override void PostDeserialize()
        {
            // The lookup is case-sensitive, so an id such as PageCount is treated as unknown.
            var validProperty = ValidTypes.TryGetValue(Id, out var type);
            try
            {
                if (!validProperty)
                {
                    Service.Log.LogEvent("CONFIG_FILTER_PROPERTY_NOTFOUND", null, Id);
                    Valid = false;
                    return;
                }

                // Every forbidden name is also in ValidTypes, so it passes the lookup above and is
                // rejected only here.
                if (ForbiddenTypes.Contains(Id))
                {
                    Service.Log.LogEvent("CONFIG_FILTER_PROPERTY_FORBIDDEN", null, Id, string.Join(", ", ForbiddenTypes));
                    Valid = false;
                    return;
                }

                // The converted result is discarded and the call only tests the value: pageCount
                // with "abc" throws FormatException, and with "99999999999" throws
                // OverflowException, while includeContext with "true" passes.
                Convert.ChangeType(Value, type);
                Valid = true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException ||
                                      e is ArgumentNullException)
            {
                Service.Log.LogEvent("CONFIG_FILTER_PROPERTY_WRONG_TYPE", e, Id, Value, type);
                Valid = false;
            }
        }

        /// <summary>
        /// Maps each accepted property id to the type its value must convert to; only pageCount and
        /// the two include flags are non-string.
        /// </summary>
        private static readonly Dictionary<string, Type> ValidTypes = new Dictionary<string, Type>
        {
            {"timeRange", typeof(string)},
            {"select", typeof(string)},
            {"sortOrder", typeof(string)},
            {"sortBy", typeof(string)},
            {"pageCount", typeof(int)},
            {"includeEgressConfig", typeof(bool)},
            {"includeContext", typeof(bool)},
            //AzureMonitor filters
            {"customTimeRange", typeof(string)},
            {"smartGroupId", typeof(string)},
            {"alertState", typeof(string)},
            {"severity", typeof(string)},
            {"monitorCondition", typeof(string)},
            {"monitorService", typeof(string)},
            {"targetResourceGroup", typeof(string)},
            {"targetResourceType", typeof(string)},
            {"targetResource", typeof(string)},
            {"alertRule", typeof(string)}
        };

        /// <summary>
        /// Ids listed here are refused with a log entry that names the full list.
        /// </summary>
        private static readonly List<string> ForbiddenTypes = new List<string>
        {
            "timeRange",
            "sortBy",
            "customTimeRange"
        };
    }
}

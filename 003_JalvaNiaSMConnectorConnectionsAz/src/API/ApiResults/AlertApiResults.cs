/*
 * Holds the shapes that alert JSON is deserialized into: one page of alerts in value, with
 * nextLink pointing to the following page, and for each alert its id, name, type and properties.
 * XmlRoot names the element when an alert is written as XML.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.Common.API;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults
{
    [XmlRoot("Alert")]
    public class AlertAPIResult : IAPIResult
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("properties")]
        public AlertPropertiesApiResult Properties { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    public class AlertCollectionApiResult : IAPIResult
    {
        [JsonProperty("nextLink")]
        public string NextLink { get; set; }

        [JsonProperty("value")]
        public AlertAPIResult[] Value { get; set; }
    }
}

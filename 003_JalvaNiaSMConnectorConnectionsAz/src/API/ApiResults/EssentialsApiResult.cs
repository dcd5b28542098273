/*
 * Receives the essentials block of an alert as plain strings, one property per JSON field, with no
 * conversion. Dates, severity and state stay as the service's text, so any comparison or parsing
 * falls to the code that reads them.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.Common.API;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults
{
    public class EssentialsApiResult : IAPIResult
    {
        [JsonProperty("alertRule")]
        public string AlertRule { get; set; }

        /// <summary>
        /// Kept as text, apart from the AlertState enum used for change-state requests; nothing
        /// here converts one into the other.
        /// </summary>
        [JsonProperty("alertState")]
        public string AlertState { get; set; }

        /// <summary>
        /// Timestamps here and below are stored unparsed; an absent field leaves its property null.
        /// </summary>
        [JsonProperty("lastModifiedDateTime")]
        public string LastModifiedDateTime { get; set; }

        [JsonProperty("lastModifiedUserName")]
        public string LastModifiedUserName { get; set; }

        [JsonProperty("monitorCondition")]
        public string MonitorCondition { get; set; }

        [JsonProperty("monitorConditionResolvedDateTime")]
        public string MonitorConditionResolvedDateTime { get; set; }

        [JsonProperty("monitorService")]
        public string MonitorService { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }

        [JsonProperty("signalType")]
        public string SignalType { get; set; }

        [JsonProperty("smartGroupId")]
        public string SmartGroupId { get; set; }

        [JsonProperty("smartGroupingReason")]
        public string SmartGroupingReason { get; set; }

        [JsonProperty("sourceCreatedId")]
        public string SourceCreatedId { get; set; }

        [JsonProperty("startDateTime")]
        public string StartDateTime { get; set; }

        /// <summary>
        /// The target fields copy the targetResource values from the reply as raw strings.
        /// </summary>
        [JsonProperty("targetResource")]
        public string TargetResource { get; set; }

        [JsonProperty("targetResourceGroup")]
        public string TargetResourceGroup { get; set; }

        [JsonProperty("targetResourceName")]
        public string TargetResourceName { get; set; }

        [JsonProperty("targetResourceType")]
        public string TargetResourceType { get; set; }
    }
}

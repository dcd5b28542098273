/*
 * Holds the fields of a TOPdesk ticket request, serialized with Newtonsoft.Json. Linked records
 * are Reference fields written by ReferenceConverter as {"tag": value}. Flags and numbers are
 * nullable, so an unset field stays null rather than taking false or zero. IsAPropertySet tells
 * whether anything beyond the external number was filled in.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization
{
    using System.Linq;

    using Newtonsoft.Json;

    /// <summary>
    /// Opt-in mode serializes only members marked with JsonProperty, so a new field needs the
    /// attribute to appear in the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class TOPdeskCreateTicketRequest
    {
        [JsonProperty("caller")]
        public Caller Caller;

        [JsonProperty("callerLookup")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference CallerLookup;

        [JsonProperty("callerBranch")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference CallerBranch;

        /// <summary>
        /// Status is sent as plain text, unlike the other lookups, which are References.
        /// </summary>
        [JsonProperty("status")]
        public string Status;

        [JsonProperty("briefDescription")]
        public string BriefDescription;

        [JsonProperty("request")]
        public string Request;

        [JsonProperty("action")]
        public string Action;

        [JsonProperty("entryType")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference EntryType;

        [JsonProperty("callType")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference CallType;

        [JsonProperty("category")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Category;

        [JsonProperty("subcategory")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Subcategory;

        /// <summary>
        /// IsAPropertySet skips this field, so setting it alone does not count as content.
        /// </summary>
        [JsonProperty("externalNumber")]
        public string ExternalNumber;

        [JsonProperty("object")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Object;

        [JsonProperty("location")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Location;

        [JsonProperty("impact")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Impact;

        [JsonProperty("urgency")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Urgency;

        [JsonProperty("priority")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Priority;

        [JsonProperty("duration")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Duration;

        [JsonProperty("targetDate")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference TargetDate;

        [JsonProperty("sla")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Sla;

        [JsonProperty("onHold")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference OnHold;

        [JsonProperty("operator")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Operator;

        [JsonProperty("operatorGroup")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference OperatorGroup;

        [JsonProperty("supplier")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Supplier;

        [JsonProperty("processingStatus")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference ProcessingStatus;

        /// <summary>
        /// Nullable so that "not given" differs from false; IsAPropertySet treats an explicit false
        /// as set.
        /// </summary>
        [JsonProperty("responded")]
        public bool? Responded;

        [JsonProperty("completed")]
        public bool? Completed;

        [JsonProperty("closed")]
        public bool? Closed;

        [JsonProperty("closureCode")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference ClosureCode;

        [JsonProperty("costs")]
        public float? Costs;

        [JsonProperty("feedbackRating")]
        public int? FeedbackRating;

        [JsonProperty("feedbackMessage")]
        public string FeedbackMessage;

        [JsonProperty("majorCall")]
        public bool? MajorCall;

        [JsonProperty("majorCallObject")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference MajorCallObject;

        [JsonProperty("publishToSsd")]
        public bool? PublishToSsd;

        [JsonProperty("optionalFields1")]
        public OptionalFields OptionalFields1;

        [JsonProperty("optionalFields2")]
        public OptionalFields OptionalFields2;

        /// <summary>
        /// Reflects over the public fields and returns true if any field other than ExternalNumber
        /// is non-null. With only ExternalNumber set it returns false; with Responded = false or
        /// BriefDescription = "" it returns true. Only fields are inspected, so a member turned
        /// into a property drops out of this check.
        /// </summary>
        public bool IsAPropertySet() {
            return this.GetType().GetFields().Where(p => p.Name != nameof(this.ExternalNumber)).Any(p => p.GetValue(this) != null);
        }
    }
}

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization
{
    /// <summary>
    ///     Model to represent a known caller within TOPdesk 
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    // ReSharper disable once InconsistentNaming
    public class Caller
    {
        /// <summary>
        ///     The organisational branch the caller is associated with
        /// </summary>
        [JsonProperty("branch")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Branch;

        /// <summary>
        ///     The caller's full name
        /// </summary>
        [JsonProperty("dynamicName")]
        public string DynamicName;

        /// <summary>
        ///     Caller's phone number
        /// </summary>
        [JsonProperty("phoneNumber")]
        public string PhoneNumber;

        /// <summary>
        ///     Caller's mobile phone number
        /// </summary>
        [JsonProperty("mobileNumber")]
        public string MobileNumber;

        /// <summary>
        ///     Caller's email address
        /// </summary>
        [JsonProperty("email")]
        public string Email;

        /// <summary>
        ///     The department the caller is associated with
        /// </summary>
        [JsonProperty("department")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Department;

        /// <summary>
        ///     The caller's office location
        /// </summary>
        [JsonProperty("location")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Location;
        
        /// <summary>
        ///     The caller's budget holder for charging changes 
        /// </summary>
        [JsonProperty("budgetHolder")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference BudhetHolder;

        /// <summary>
        ///     Caller's extra field A, the functionality of this field is defined by the implementor
        /// </summary>
        [JsonProperty("personExtraFieldA")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference PersonExtraFieldA;

        /// <summary>
        ///     Caller's extra field B, the functionality of this field is defined by the implementor
        /// </summary>
        [JsonProperty("personExtraFieldB")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference PersonExtraFieldB;
    }
}

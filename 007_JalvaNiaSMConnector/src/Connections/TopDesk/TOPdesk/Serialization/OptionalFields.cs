/*
 * Maps an incident's optional fields onto their JSON keys for Newtonsoft.Json; with opt-in
 * serialization only members marked JsonProperty are read or written. Booleans, numbers and dates
 * are nullable, so an unset slot stays null instead of false, zero or DateTime.MinValue, and
 * serializer settings that ignore nulls can then leave it out of a request body.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization
{
    
    /// <summary>
    ///     Model to represent all optional fields of an incident
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class OptionalFields
    {
        /// <summary>
        /// Six boolean slots, numbered 0 to 5; each JSON key is the lower-case form of the field
        /// name.
        /// </summary>
        [JsonProperty("boolean0")] public bool? Boolean0;
        [JsonProperty("boolean1")] public bool? Boolean1;
        [JsonProperty("boolean2")] public bool? Boolean2;
        [JsonProperty("boolean3")] public bool? Boolean3;
        [JsonProperty("boolean4")] public bool? Boolean4;
        [JsonProperty("boolean5")] public bool? Boolean5;

        /// <summary>
        /// Numeric values are held as float, so a whole number above 2^24 (16,777,216) loses
        /// precision: 16,777,217 is stored as 16,777,216.
        /// </summary>
        [JsonProperty("number0")] public float? Number0;
        [JsonProperty("number1")] public float? Number1;
        [JsonProperty("number2")] public float? Number2;
        [JsonProperty("number3")] public float? Number3;
        [JsonProperty("number4")] public float? Number4;
        [JsonProperty("number5")] public float? Number5;

        /// <summary>
        /// Date slots are numbered 1 to 5, unlike the other groups, which start at 0.
        /// </summary>
        [JsonProperty("date1")] public DateTime? Date1;
        [JsonProperty("date2")] public DateTime? Date2;
        [JsonProperty("date3")] public DateTime? Date3;
        [JsonProperty("date4")] public DateTime? Date4;
        [JsonProperty("date5")] public DateTime? Date5;

        /// <summary>
        /// Text and memo values are plain strings passed through unchanged; no length check is made
        /// on them here.
        /// </summary>
        [JsonProperty("text0")] public string Text0;
        [JsonProperty("text1")] public string Text1;
        [JsonProperty("text2")] public string Text2;
        [JsonProperty("text3")] public string Text3;
        [JsonProperty("text4")] public string Text4;
        [JsonProperty("text5")] public string Text5;

        [JsonProperty("memo0")] public string Memo0;
        [JsonProperty("memo1")] public string Memo1;
        [JsonProperty("memo2")] public string Memo2;
        [JsonProperty("memo3")] public string Memo3;
        [JsonProperty("memo4")] public string Memo4;
        [JsonProperty("memo5")] public string Memo5;

        /// <summary>
        /// Search-list values are sent as one typed key, such as {"name": "x"}, with the
        /// ReferenceConverter that the caller's reference fields use.
        /// </summary>
        [JsonProperty("searchlist0")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Searchlist0;

        /// <summary>
        /// Searchlist1 to Searchlist5 use the same single-key reference form as Searchlist0.
        /// </summary>
        [JsonProperty("searchlist1")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Searchlist1;

        [JsonProperty("searchlist2")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Searchlist2;

        [JsonProperty("searchlist3")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Searchlist3;

        [JsonProperty("searchlist4")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Searchlist4;

        [JsonProperty("searchlist5")]
        [JsonConverter(typeof(ReferenceConverter))]
        public Reference Searchlist5;
    }
}

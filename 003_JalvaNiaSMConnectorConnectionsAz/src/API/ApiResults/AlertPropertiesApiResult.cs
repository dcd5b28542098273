/*
 * Maps an alert's properties: essentials become a typed object, while the free-form context is
 * turned into an XmlDocument by a read-only converter. The converter loads whatever JSON sits at
 * the property and rebuilds it as XML under the root name passed in the attribute, so context of
 * any shape can be carried as XML.
 */
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalvaNia.SMConnector.Connections.Common.API;

namespace JalvaNia.SMConnector.Connections.AzureMonitor.API.ApiResults
{
    internal class ContextToXmlJsonConvert : JsonConverter
    {
        private readonly string customRoot;
        public ContextToXmlJsonConvert(string rootName)
        {
            customRoot = rootName;
        }
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(System.Type objectType)
        {
            return true;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new System.NotImplementedException("WriteJson not supported");
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // For example a context of {"a":1} with root name Context becomes
            // <Context><a>1</a></Context>.
            return JsonConvert.DeserializeXmlNode(JToken.Load(reader).ToString(), customRoot);
        }
    }

    public class AlertPropertiesApiResult : IAPIResult
    {
        [XmlElement("Essentials")]
        [JsonProperty("essentials")]
        public EssentialsApiResult EssentialsApiResult { get; set; }


        [XmlElement("Context")]
        [JsonProperty("context")]
        [JsonConverter(typeof(ContextToXmlJsonConvert),"Context")]
        public XmlDocument ContextApiResult { get; set; }
    }
}

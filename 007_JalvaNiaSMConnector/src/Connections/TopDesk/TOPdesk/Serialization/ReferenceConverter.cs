/*
 * Converts a Reference to and from a one-property JSON object keyed by its tag, such as {"id":
 * "42"}. Fields opt in through the JsonConverter attribute, as in TOPdeskCreateTicketRequest.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class ReferenceConverter : JsonConverter {
        /// <summary>
        /// Expects an object with one property such as {"id": "x"}; only the first property is used
        /// and an empty object throws. A JSON null leaves the field null.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            if (reader.TokenType == JsonToken.Null) {
                return null;
            }

            var jObject     = JObject.Load(reader);
            var listOfNames = jObject.Properties().Select(p => p.Name).ToList();
            var name        = listOfNames.FirstOrDefault();

            if (name == null) {
                throw new JsonReaderException("Could not find a property in a Reference Json Construct");
            }

            // Non-string tokens become their text form.
            var value = jObject[name].ToString();

            // The property name goes through Reference's string constructor, so a key like "Id"
            // throws InvalidJsonException.
            return new Reference(name, value);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            // Anything that is not a Reference is written as an empty object.
            var       reference = value as Reference;
            JObject o;

            if (reference != null) {
                o = new JObject(
                    new JProperty(reference.ReferenceType.ToString(), reference.Value));
            }
            else {
                o = new JObject();
            }

            o.WriteTo(writer);
        }

        /// <summary>
        /// Matches only the exact Reference type.
        /// </summary>
        public override bool CanConvert(Type objectType) {
            return objectType == typeof(Reference);
        }
    }
}

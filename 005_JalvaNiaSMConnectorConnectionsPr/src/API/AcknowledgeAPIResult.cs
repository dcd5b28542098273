/*
 * Result of an alarm acknowledgement, holding its HTTP status code as an integer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalvaNia.SMConnector.Connections.Prtg.API {
	public class AcknowledgeAPIResult : IAPIResult {
		[JsonProperty("Statuscode")]
		public int StatusCode { get; set; }
	}
}

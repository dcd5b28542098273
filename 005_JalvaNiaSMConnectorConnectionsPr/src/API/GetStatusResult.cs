/*
 * Holds the user time zone name and the server version returned by the status call.
 */
using Newtonsoft.Json;

namespace JalvaNia.SMConnector.Connections.Prtg.API {
	public class GetStatusResult : IAPIResult {
		[JsonProperty("UserTimeZone")]
		public string UserTimeZone { get; set; }

		[JsonProperty("Version")]
		public string Version { get; set; }
	}
}

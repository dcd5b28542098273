/*
 * Holds acknowledgement values mapped from an alert; AcknowledgeMessage is sent instead of
 * Acknowledge when it is set.
 */
namespace JalvaNia.SMConnector.Connections.Prtg {
	public class PrtgTicket {
		public string Acknowledge { get; set; }
		public string AcknowledgeMessage { get; set; }
	}
}

using System;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.Common.Logging;

namespace JalvaNia.SMConnector.Connections.Prtg {
	public class PrtgConnection : Connection {
		private readonly Log log;
		private readonly IPrtgConnectionHandler connectionHandler;

		/// <summary>
		/// Binding HandleAlert here routes PRTG alerts to this connection's link. A later
		/// connection built on the same handler would take them over.
		/// </summary>
		public PrtgConnection(IPrtgConnectionHandler connectionHandler, string id = "9999") : base(0, id) {
			log = Core.LogWrapper.Instance.Log;
			this.connectionHandler = connectionHandler;

			//Set handling alert to the correct method in connection
			this.connectionHandler.HandleAlert = AddAlertToLink;
		}

		/// <summary>
		/// Only records this connection created are finished here.
		/// </summary>
		protected override void HandleHandlingAckRecord(Record record) {
			if (record.Creator != this) {
				return;
			}

			lock (record) {
				record.State = TransferState.Done;
				Link.NotifyObservers(record);
			}
		}

		/// <summary>
		/// Only records created by other connections are handled here. Each state change is made
		/// under the record lock and then broadcast.
		/// </summary>
		protected override void HandleNewRecord(Record record) {
			if (record.Creator == this) {
				return;
			}

			//Set state to handling
			lock (record) {
				record.State = TransferState.Handling;
				Link.NotifyObservers(record);
			}

			var prtgAcknowledgement = new PrtgTicket();

			//Check if connection has a mapping
			if (!Link.Mappings.ContainsKey(id)) {
				var possibleMappings = string.Join(",", Link.Mappings.Keys);
				log.LogEvent("CONN_MAPPING_DOES_NOT_EXIST", null, id, possibleMappings);

				lock (record) {
					record.State = TransferState.Canceled;
					Link.NotifyObservers(record);
				}

				return;
			}

			//Transfer values from alert to a prtg acknowledgement object
			Link.Mappings[id].AlertToTicket(
				record.Alert,
				prtgAcknowledgement,
				false);

			//Check if there is a acknowledgement code
			if (prtgAcknowledgement.Acknowledge == null ||
				prtgAcknowledgement.Acknowledge.Equals(string.Empty)) {
				// With no acknowledge value there is nothing to send to PRTG, but the record still
				// moves on to HandlingAck.
				lock (record) {
					record.State = TransferState.HandlingAck;
					Link.NotifyObservers(record);
				}

				return;
			}

			//Acknowledge sensor in PRTG
			try {
				// Acknowledge the alert with the right message
				connectionHandler.AcknowledgeAlert(
					record.Alert.AlertId,
					prtgAcknowledgement.AcknowledgeMessage ?? prtgAcknowledgement.Acknowledge);
			} catch (Exceptions.APIExecuteException) {
				//Something went wrong while sending the command

				lock (record) {
					// A failed acknowledge cancels the record instead of retrying.
					record.State = TransferState.Canceled;
					Link.NotifyObservers(record);
				}

				return;
			}

			//Set state to handled
			lock (record) {
				record.State = TransferState.HandlingAck;
				Link.NotifyObservers(record);
			}
		}

		protected override void HandleHandlingRecord(Record record) { }

		protected override void HandleDoneRecord(Record record) {
			if (record.Creator != this) {
				return;
			}

			Link.RemoveRecord(this, record);
		}

		protected override void HandleCanceledRecord(Record record) {
			HandleDoneRecord(record);
		}
	}
}

using System;
using JalvaNia.Common.Logging;
using System.Linq;
using JalvaNia.SMConnector.Connections.AzureMonitor.Exceptions;
using CoreCEX = JalvaNia.SMConnector.Connections.Common.Exceptions;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Connections.AzureMonitor
{
	/// <summary>
	/// Bridges the link's records and the monitoring service: polled alerts enter the link and
	/// tickets from others change alert state.
	/// </summary>
	public class AzureMonitorConnection : Connection
	{
		private readonly Log log;

		private IAzureMonitorConnectionHandler connectionHandler;

		/// <summary>
		/// Constructor AzureMonitorConnection
		/// </summary>
		/// <param name="connectionHandler">Handler that processes the input</param>
		/// <param name="interval">The pollinterval in milliseconds</param>
		public AzureMonitorConnection(IAzureMonitorConnectionHandler connectionHandler, int interval, string id = "9999") : base(interval, id)
		{
			log = LogWrapper.Instance.Log;
			this.connectionHandler = connectionHandler;
		}

		protected override void HandleHandlingAckRecord(Record record)
		{
			//If this handler was not the creator of the record, do not change it.
			if (record.Creator != this)
				return;

			// Records are shared between connections, so state changes and notification happen
			// under the record lock.
			lock (record)
			{
				//Perform change of state
				record.State = TransferState.Done;
				Link.NotifyObservers(record);
			}
		}

		protected override void HandleNewRecord(Record record)
		{
			//If this handler was the creator of the record, ignore this event
			if (record.Creator == this)
				return;

			var alert = new AzureMonitorAlert();

			if (!Link.Mappings.ContainsKey(id))
			{
				var keys = string.Join(",", Link.Mappings.Keys);
				log.LogEvent("CONN_MAPPING_DOES_NOT_EXIST", null, id, keys);
				lock (record)
				{
					record.State = TransferState.Canceled;
					Link.NotifyObservers(record);
				}
				return;
			}

			//Convert record to ticket using mapping
			var ticketReady = Link.Mappings[id].AlertToTicket(record.Alert, alert, false, record.Id.ToString());

			//Only change the state if the conversion was successful and yielded a valid state
			if (ticketReady && Enum.TryParse(alert.State, out AlertState state))
			{
				//If the state could not be changed, cancel record
				if (!connectionHandler.ChangeAlertState(record.Alert.AlertId, state))
				{
					log.LogEvent("CONN_AZUREMONITOR_UPDATE_FAILED", null, record.Alert, state);
					lock (record)
					{
						record.State = TransferState.Canceled;
						Link.NotifyObservers(record);
					}
					return;
				}
				log.LogEvent("CONN_AZUREMONITOR_ALERT_UPDATED", null, record.Alert, state);
			}

			//No acknowledge is expected
			lock (record)
			{
				record.State = TransferState.Done;
				Link.NotifyObservers(record);
			}
		}

		protected override void HandleHandlingRecord(Record record)
		{
		}

		protected override void HandleDoneRecord(Record record)
		{
			//If this handler was not the creator of the record, do not change it.
			if (record.Creator != this)
				return;
			Link.RemoveRecord(this, record);
		}

		protected override void HandleCanceledRecord(Record record)
		{
			// Cancelled records it created are removed just like completed ones.
			HandleDoneRecord(record);
		}

		protected override void Poll()
		{
			var newAlerts = connectionHandler.GetAlerts().ToList();
			log.LogEvent("CONN_AZUREMONITOR_POLL_COUNT", null, id, newAlerts.Count);

			foreach (var newAlert in newAlerts)
			{
				AddAlertToLink(newAlert);
			}
		}
	}
}

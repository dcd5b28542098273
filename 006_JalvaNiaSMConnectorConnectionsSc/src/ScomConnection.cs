/*
 * Connects SCOM, reached through IScomConnectionHandler, to the shared Link by reacting to record
 * state changes and by polling. Poll fetches alerts, acknowledges closed ones that have no ticket
 * id, and passes the rest to AddAlertToLink. Records created by other connections move from New to
 * Handling to HandlingAck, and along the way their mapped fields are written onto the SCOM alerts
 * that carry the record's ticket id. Records this connection created get their ticket id and a new
 * resolution state written at HandlingAck, and are acknowledged and removed at Done or Canceled.
 * The handling dictionary, keyed by alert id, keeps one record per alert in processing. Background
 * work reports state changes through Link.NotifyObservers from task continuations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Connections.Scom
{
    public class ScomConnection : Connection
    {
        private readonly Log log;
        /// <summary>
        /// An absolute target resolution state. The constructor ensures exactly one of this and the
        /// increment is set.
        /// </summary>
        private readonly int? newResolutionState;
        /// <summary>
        /// An amount added to the alert's current resolution state, used when no absolute state is
        /// given.
        /// </summary>
        private readonly int? newResolutionStateIncValue;
        private IScomConnectionHandler connectionHandler;
        /// <summary>
        /// Alert ids currently being processed by HandleNewRecord. Entries are removed at
        /// HandlingAck or through HandleCanceledRecord.
        /// </summary>
        private ConcurrentDictionary<string, Alert> handling;

        public ScomConnection(int interval, IScomConnectionHandler connectionHandler, int? newResolutionState = null,
            int? newResolutionStateIncValue = null, string id = "9999") : base(interval, id)
        {
            log = LogWrapper.Instance.Log;
            handling = new ConcurrentDictionary<string, Alert>();
            this.connectionHandler = connectionHandler;
            // Throws when both values are null or both are set. For example, (2, null) and (null,
            // 1) are accepted, while (null, null) and (2, 1) throw.
            if (newResolutionState.HasValue == newResolutionStateIncValue.HasValue)
            {
                throw new System.ArgumentException("Invalid resolution state arguments supplied, either newResolutionState or newResolutionStateIncValue should be used");
            }
            this.newResolutionState = newResolutionState;
            this.newResolutionStateIncValue = newResolutionStateIncValue;
        }

        protected override void HandleHandlingRecord(Record record)
        {
            // Only records from other connections are resumed here.
            if (record.Creator == this)
                return;

            // An id that is still in the dictionary means processing is already running for this
            // alert.
            if (handling.ContainsKey(record.Alert.AlertId))
            {
                return;
            }

            log.LogDebugMessage(
                $"{record.Id} - record with state {record.State} is not in the handling list. Resuming handling process by sending the record to the new method.",
                "Debug");
            HandleNewRecord(record);
        }


        protected override void HandleHandlingAckRecord(Record record)
        {
            // Only records this connection put on the Link reach the SCOM update.
            if (record.Creator != this)
                return;

            Alert alert = record.Alert;
            // A non-empty TicketId node in the alert's XML means the SCOM alert is already linked.
            // The record is finished at once without touching SCOM.
            if (!string.IsNullOrEmpty(alert.RunQuery("//TicketId")))
            {
                log.LogDebugMessage(
                    $"{record.Id} - record is an update scenario, don't update alert in SCOM",
                    "Debug");
                record.State = TransferState.Done;
                Link.NotifyObservers(record);
                return;
            }

            var task = Task.Run(() =>
            {
                bool Filter(IInternalMonitoringAlert monitoringAlert)
                {
                    // Restricts the update to SCOM alerts that do not have a ticket id yet.
                    return string.IsNullOrEmpty(monitoringAlert.TicketId);
                }

                bool Update(IInternalMonitoringAlert monitoringAlert)
                {
                    monitoringAlert.TicketId = record.Alert.TicketId;
                    // An absolute state takes precedence. Otherwise the increment is added to the
                    // current state; for example, an increment of 1 on state 0 gives 1.
                    int? newResolutionState = this.newResolutionState ?? this.newResolutionStateIncValue + monitoringAlert.OriginalMonitoringAlert.ResolutionState;
                    // Alerts at 255 keep their state. The ticket id assigned above is still left
                    // on the object.
                    bool skipUpdate = !newResolutionState.HasValue || monitoringAlert.OriginalMonitoringAlert.ResolutionState == 255;
                    if (skipUpdate)
                    {
                        return false;
                    }
                    monitoringAlert.OriginalMonitoringAlert.ResolutionState = (byte) newResolutionState.Value;
                    return true;
                }

                connectionHandler.UpdateAlert(alert, Update, null, Filter,
                    "JalvaNia Service Management Connector", 10, record.Id.ToString());
            });

            // A task ends up either faulted or completed, so one of these two continuations sets
            // the final state: Canceled on failure, Done on success.
            task.ContinueWith(result =>
            {
                log.LogEvent("CONN_SCOM_ALERT_UPDATE_FAILURE", null, record.Alert.AlertId, record.Alert.TicketId,
                    record.Id);
                log.LogEvent("RECORD_PROCESSING_EXCEPTION", result.Exception?.InnerException, id, record.Id);
                record.State = TransferState.Canceled;
                Link.NotifyObservers(record);
            }, TaskContinuationOptions.OnlyOnFaulted);

            task.ContinueWith(result =>
            {
                record.State = TransferState.Done;
                Link.NotifyObservers(record);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }


        /// <summary>
        /// Only this connection's own records are handled. The acknowledgement runs in the
        /// background and is not awaited, so the record is removed from the Link right away; a
        /// failed acknowledgement is only logged.
        /// </summary>
        protected override void HandleDoneRecord(Record record)
        {
            if (record.Creator != this)
                return;

            connectionHandler.AcknowledgeAlert(record.Alert, record.Id.ToString()).ContinueWith(result
                => { log.LogEvent("RECORD_PROCESSING_EXCEPTION", result.Exception?.InnerException, id, record.Id); },
                TaskContinuationOptions.OnlyOnFaulted);
            Link.RemoveRecord(this, record);
        }

        protected override void HandleNewRecord(Record record)
        {
            if (record.Creator == this)
                return;

            // Locking the record keeps this state change and its notification from interleaving
            // with the background task's updates to the same record.
            lock (record)
            {
                // Spins until the id can be added. While another record for the same alert id is
                // still in the dictionary, this thread keeps looping until that entry is removed.
                while (!handling.TryAdd(record.Alert.AlertId, record.Alert))
                {
                }

                record.State = TransferState.Handling;

                if (!handling.ContainsKey(record.Alert.AlertId))
                {
                    log.LogDebugMessage(
                        $"{record.Id} - failed to add alert with alertId: {record.Alert.AlertId} to the handling array with length {handling.Count}",
                        "Debug");
                }

                Link.NotifyObservers(record);
            }

            Task.Run(() =>
            {
                // Mappings are keyed by this connection's id. Without an entry the record cannot
                // be mapped and is canceled.
                if (!Link.Mappings.ContainsKey(id))
                {
                    var mappingsString = string.Join(",", Link.Mappings.Keys);
                    log.LogEvent("CONN_MAPPING_DOES_NOT_EXIST", null, id, mappingsString);
                    lock (record)
                    {
                        record.State = TransferState.Canceled;
                        Link.NotifyObservers(record);
                    }
                }
                else
                {
                    Alert alert = record.Alert;
                    // Fetches the SCOM alerts that belong to the record's ticket id; the mapping
                    // is applied to each one.
                    var monitoringAlerts = connectionHandler.GetAlert(alert.TicketId);

                    foreach (IInternalMonitoringAlert monitoringAlert in monitoringAlerts)
                    {
                        // The mapping runs as the update delegate. A missing mapping key surfaces
                        // as a RecordProcessingException through MapAlertToMonitoringAlert.
                        connectionHandler.UpdateAlert(alert, monAlert => MapAlertToMonitoringAlert(alert, monAlert, record.Id.ToString()),
                            monitoringAlert, null, "Alert update by JalvaNia Service Management Connector due to a change in the corresponding ticket", 10, record.Id.ToString());
                    }

                    lock (record)
                    {
                        record.State = TransferState.HandlingAck;
                        // The id may already be gone when the record was canceled meanwhile.
                        handling.TryRemove(alert.AlertId, out _);

                        Link.NotifyObservers(record);
                    }
                }
            }).ContinueWith(result =>
            {
                // Any exception in the task above sends the record to Error. The notification
                // reaches this connection too, whose HandleCanceledRecord clears the alert id.
                record.State = TransferState.Canceled;
                Link.NotifyObservers(record);
                // Task.Run wraps failures in an AggregateException, so the inner exception decides
                // which event is logged. The record is canceled and observers are notified before
                // the cause is logged.
                if (result.Exception?.InnerException is ConnectionAuthenticationException)
                {
                    ConnectionAuthenticationException exception = result.Exception.InnerException as ConnectionAuthenticationException;
                    log.LogEvent("CONN_SCOM_CONNECT_FAILURE", exception, exception.Hostname, exception.Username, id);
                }
                else if (result.Exception?.InnerExceptions.First() is RecordProcessingException)
                {
                    log.LogEvent("RECORD_PROCESSING_EXCEPTION", result.Exception?.InnerException, id, record.Id);
                }
                else
                {
                    log.LogEvent("CONN_SCOM_NEW_UNEXPECTED", result.Exception);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        protected override void HandleCanceledRecord(Record record)
        {
            // Cancelled records this connection created are also acknowledged in SCOM and removed
            // from the Link.
            HandleDoneRecord(record);

            if (handling.ContainsKey(record.Alert.AlertId))
            {
                // If another thread removes the id between the ContainsKey check and TryRemove,
                // this call throws a ConcurrentHandlingException.
                if (!handling.TryRemove(record.Alert.AlertId, out _))
                {
                    throw new ConcurrentHandlingException(string.Format("Tried to remove alert with id '{0}' from scom handling array but failed",
                        record.Alert.AlertId));
                }
            }
        }

        /// <summary>
        /// async void, so every exception is caught here; a failed acknowledgement is logged and
        /// the other alerts of the poll still go on.
        /// </summary>
        protected override async void Poll()
        {
            try
            {
                IList<Alert> alerts = connectionHandler.GetAlerts();
                log.LogEvent("CONN_SCOM_POLL_COUNT", null, id, alerts.Count);
                foreach (Alert alert in alerts)
                {
                    // The value is compared as text from the alert's XML. A closed alert (255)
                    // with no ticket is acknowledged instead of being added to the Link.
                    if (alert.RunQuery("/alertProperties/ResolutionState") == "255" &&
                        string.IsNullOrEmpty(alert.TicketId))
                    {
                        log.LogEvent("CONN_SCOM_POLL_CLOSED_ALERT", null, id, alert.AlertId);
                        try
                        {
                            // The await sits inside the loop, so acknowledgements run one at a
                            // time in alert order.
                            await connectionHandler.AcknowledgeAlert(alert);
                        }
                        catch (Exception exception)
                        {
                            log.LogEvent("RECORD_PROCESSING_EXCEPTION", exception, id, alert.AlertId);
                        }
                    }
                    else
                    {
                        AddAlertToLink(alert);
                    }
                }
            }
            catch (ConnectionAuthenticationException exception)
            {
                log.LogEvent("CONN_SCOM_CONNECT_FAILURE", exception, exception.Hostname, exception.Username, id);
            }
            catch (Exception exception)
            {
                log.LogEvent("CONN_SCOM_NEW_UNEXPECTED", exception);
            }
        }

        private bool MapAlertToMonitoringAlert(Alert alert, IInternalMonitoringAlert monitoringAlert, string operationId = null)
        {
            try
            {
                // Returns the result of the mapping's AlertToTicket for this connection's mapping.
                return Link.Mappings[id].AlertToTicket(alert, monitoringAlert, operationId: operationId);
            }
            catch (KeyNotFoundException exception)
            {
                // Any KeyNotFoundException, including one raised inside AlertToTicket, is
                // rewrapped. The fault continuation in HandleNewRecord then logs it as a record
                // processing failure.
                throw new RecordProcessingException("Mappings key not found", exception);
            }
        }
    }
}

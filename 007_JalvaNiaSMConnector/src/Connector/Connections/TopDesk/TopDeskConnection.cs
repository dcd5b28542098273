using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.DataClasses.Mapping;

using JalvaNia.SMConnector.Connections.TopDesk.Exceptions;
using JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Connector.Connections.TopDesk
{
    /// <summary>
    /// Class that encapsulates an entire connection to a TOPdesk backend.
    /// Essentially, this is a wrapper and wires together a custom handler as well as the custom record mappings we have and forwards information from the handler to the link.
    /// </summary>
    public class TopDeskConnection : Core.Connector.Connection
    {
        private readonly Log log;

        /* Handler that handles all TOPdesk requests. */
        private ITopDeskConnectionHandler connectionHandler;

        // Last timestamp when we have updated entries we got
        private DateTime lastUpdate;

        // The records we are currently processing
        private ConcurrentDictionary<string, Record> handling;

        /// <summary>
        /// Creates the connection and stores the handler instance used to contact TOPdesk.
        /// </summary>
        /// <param name="interval">Interval how frequent we poll the TOPdesk endpoint</param>
        /// <param name="connectionHandler">Handler for contacting TOPdesk</param>
        /// <param name="id">Connection ID, should a value be provided. We do not use this, but LINK will.</param>
        public TopDeskConnection(int interval, ITopDeskConnectionHandler connectionHandler, string id = "9999") : base(interval, id)
        {
            log = LogWrapper.Instance.Log;

            // Starting from the construction time means tickets changed before the connector
            // started are never polled.
            lastUpdate = DateTime.Now;
            this.connectionHandler = connectionHandler;
            handling = new ConcurrentDictionary<string, Record>();
        }

        /// <inheritdoc />
        protected override void Poll()
        {
            // Tasks that should be run when we have a successful HTTP request
            Task<List<JObject>> ticketTask = connectionHandler.GetTicketsSince(lastUpdate);
            ticketTask.ContinueWith(result =>
            {
                List<JObject> ticketList = ticketTask.Result
                    // We want to remove anything that has the same timestamp, otherwise we will get it again
                    .Where(e =>
                    {
                        // Only tickets modified at least one second after their call date pass, so
                        // a ticket whose modification date equals its creation moment is not
                        // forwarded as an alert.
                        DateTime callDate = (DateTime)e["callDate"];
                        callDate = callDate.AddSeconds(1);
                        return callDate.CompareTo((DateTime)e["modificationDate"]) <= 0;
                    })
                    // Everything must have a newer date than the lastUpdate timestamp
                    .Where(e => ((DateTime)e["modificationDate"]).CompareTo(lastUpdate) > 0)
                    .ToList();

                // Avoid exception due to empty list, just keep the timestamp
                try
                {
                    // Max throws InvalidOperationException on an empty list; the catch below
                    // leaves lastUpdate unchanged so the next poll asks from the same point.
                    lastUpdate = ticketList.Max(element => (DateTime)element["modificationDate"]);
                }
                catch (InvalidOperationException)
                {
                }

                // Logs both the filtered count and the raw count returned by TOPdesk, so the
                // difference shows how many tickets the filters dropped.
                log.LogEvent("CONN_TOPDESK_POLL", null, id, ticketList.Count, ticketTask.Result.Count);

                // Add everything
                foreach (JObject e in ticketList)
                {
                    // Each surviving ticket becomes a new alert from this connection;
                    // HandleNewRecord later skips records whose creator is this connection, so
                    // these are not sent back to TOPdesk.
                    AddAlertToLink(MapTopDeskToAlert(e));
                }
            }, TaskContinuationOptions.OnlyOnRanToCompletion).ContinueWith(result =>
            {
                // This continuation runs only when the forwarding step above faults, such as a
                // missing or non-date field in a ticket; HTTP failures are logged by the separate
                // continuation below.
                log.LogEvent("CONN_TOPDESK_POLL_FAILURE", result.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);


            // Tasks that should be run when our HTTP request was not successful
            ticketTask.ContinueWith(result =>
            {
                // The handler's task wraps its failure in an AggregateException, so the timeout
                // type is checked on the inner exception.
                if (result?.Exception?.InnerException is HttpClientTimeoutOrCanceledException)
                {
                    log.LogEvent("CONN_TOPDESK_CLIENT_TIMEOUT", result.Exception.InnerException);
                }
                else
                {
                    log.LogEvent("CONN_TOPDESK_POLL_FAILURE", result?.Exception);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <inheritdoc />
        protected override void HandleNewRecord(Record record)
        {
            // Records this connection created are only forwarded to other connections, never
            // written back to TOPdesk.
            if (record.Creator == this)
            {
                return;
            }


            record.State = TransferState.Handling;

            log.LogDebugMessage($"{record.Id} - record added to the handling list");

            // Make sure the project is added to the work list, we don't care about the return value as it's only "success" or "failure"
            while (!handling.TryAdd(record.Alert.AlertId, record)) ;


            if (record.Alert.IsUpdate)
            {
                // Blocks on the lookup; the null-conditional also covers the handler returning no
                // task at all.
                JObject foundTicket = connectionHandler.GetTicketByExternalNumber(record.Alert.AlertId)?.Result;

                // Catching a weird edge case -> Alert sink reports about updated alert, but we never sent this to TOPdesk
                // Thus, we do not have its ticket id and cannot update it
                if (foundTicket == null)
                {
                    // An update can only be applied to a ticket found by its external number;
                    // without one the record fails here.
                    log.LogEvent("CONN_TOPDESK_TICKET_UPDATE_NO_OPEN_TICKET", null, id, record.Alert.AlertId);
                    // Record state changes and observer notification are done under the record
                    // lock, the same as in the task continuations, so concurrent transitions do
                    // not interleave.
                    lock (record)
                    {
                        record.State = TransferState.Canceled;
                        Link.NotifyObservers(record);
                    }

                    return;
                }

                // Catching a weird edge case -> Our ticket Id and the one we got from TOPdesk differ
                if(record.Alert.TicketId != null && record.Alert.TicketId != foundTicket["number"].ToString())
                {
                    // The inconsistency is only logged; the ticket number found in TOPdesk then
                    // overwrites the one on the alert.
                    log.LogEvent("CONN_TOPDESK_TICKET_UPDATE_INCONSISTENCY", null,record.Alert.AlertId,record.Alert.TicketId,foundTicket["number"].ToString());
                }

                record.Alert.TicketId = foundTicket["number"].ToString();
            }

            // Without a mapping for this connection id, MapAlertToTopDesk would fail on the
            // dictionary lookup, so the record fails here instead.
            if (!Link.Mappings.ContainsKey(id))
            {
                string mappings = string.Join(",", Link.Mappings.Keys);
                log.LogEvent("CONN_MAPPING_DOES_NOT_EXIST", null, id, mappings);

                lock (record)
                {
                    record.State = TransferState.Canceled;
                    Link.NotifyObservers(record);
                }

                return;
            }

            // Create object that we will use in our create/update call
            TOPdeskCreateTicketRequest requestObject =
                MapAlertToTopDesk(record.Alert, record.Alert.IsUpdate, record.Id.ToString());

            // Get a task that we are awaiting (or not) depending on the status of the alert 

            Task<Record> responseTask =
                (record.Alert.IsUpdate) ? connectionHandler.UpdateTicket(requestObject, record) : connectionHandler.CreateTicket(requestObject, record);

            // Runs only when the create or update call faults; the record is marked FAILED before
            // the cause is logged by exception type.
            responseTask.ContinueWith(result =>
            {
                log.LogDebugMessage($"{record.Id} - ticket task finished with an error");

                lock (record)
                {
                    record.State = TransferState.Canceled;
                    Link.NotifyObservers(record);
                }


                // Unwraps the AggregateException from the faulted task; with no inner exception
                // the default case logs null.
                Exception exception = result.Exception?.InnerException;
                switch (exception)
                {
                    case ConnectionAuthenticationException ex:
                        log.LogEvent("CONN_TOPDESK_CONNECT_FAILURE", ex, ex.Hostname, ex.Username, id);
                        break;
                    case RecordProcessingException _:
                        log.LogEvent("RECORD_PROCESSING_EXCEPTION", exception, id, record.Id);
                        break;
                    case HttpClientTimeoutOrCanceledException _:
                        log.LogEvent("CONN_TOPDESK_CLIENT_TIMEOUT", exception);
                        break;
                    default:
                        log.LogEvent("CONN_TOPDESK_UNKNOWN_EXCEPTION", exception);
                        break;
                }

            }, TaskContinuationOptions.OnlyOnFaulted);

            // In the end, we need to clean up everything
            responseTask.ContinueWith(result =>
            {
                log.LogDebugMessage($"{record.Id} - ticket task finished");

                lock (record)
                {
                    // Remove the record from the list now, the Records moves to the backend successfully.
                    // A record canceled meanwhile was already removed.
                    handling.TryRemove(record.Alert.AlertId, out _);

                    record.State = TransferState.HandlingAck;

                    log.LogDebugMessage($"{record.Id} - record removed from the handling list");

                    Link.NotifyObservers(record);
                }

                string logMessage = record.Alert.IsUpdate ? "CONN_TOPDESK_TICKET_UPDATE" : "CONN_TOPDESK_TICKET_CREATED";
                log.LogEvent(logMessage, null, record.Alert.TicketId, id, record.Id, record.Alert.AlertId);
            }, TaskContinuationOptions.OnlyOnRanToCompletion);

            // Notifies observers of the HANDLING state right away, without waiting for the request
            // task.
            Link.NotifyObservers(record);
        }

        /// <inheritdoc />
        protected override void HandleHandlingRecord(Record record)
        {
            // Make sure we ignore using our own connection.
            // The connection ID is renamed by the Core Link class. So, we need to double-check this.
            if (record.Creator == this)
            {
                return;
            }

            // Double-check it we don't already have this
            if (!handling.Values.Contains(record))
            {
                HandleNewRecord(record);
            }
        }

        /// <inheritdoc />
        protected override void HandleHandlingAckRecord(Record record)
        {
            // We ignore records we got from other connections
            if (record.Creator != this)
            {
                return;
            }

            // Only records this connection created are acknowledged; foreign ones were returned
            // above.
            record.State = TransferState.Done;
            
            Link.NotifyObservers(record);
        }

        /// <inheritdoc />
        protected override void HandleDoneRecord(Record record)
        {
            // If we're still the creator, we need to remove it
            if (record.Creator == this)
            {
                // Records are removed from the link only by the connection that created them.
                Link.RemoveRecord(this, record);
            }
        }

        /// <inheritdoc />
        protected override void HandleCanceledRecord(Record record)
        {
            if (record.Creator != this)
            {
                // Needed in case we have foreign cancellations, we need to clean up the handling list;
                // a record already handled or never added is not in it
                handling.TryRemove(record.Alert.AlertId, out _);
            }

            // After cleanup, cancelled records follow the same path as done records, removing them
            // from the link when this connection created them.
            HandleDoneRecord(record);
        }


        /// <summary>
        /// Maps an Alert to a TOPdeskCreateTicketRequest as this is needed to create a record.
        /// </summary>
        /// <param name="alert">The Alert to map</param>
        /// <param name="isUpdate">If this is an alert update or not</param>
        /// <param name="operationId">Some identifier to describe the operation used, we use record ID for this.</param>
        /// <returns></returns>
        private TOPdeskCreateTicketRequest MapAlertToTopDesk(Alert alert, bool isUpdate = false, string operationId = null)
        {
            TOPdeskCreateTicketRequest mappedRecord = new TOPdeskCreateTicketRequest();
            // The configured mapping for this connection fills the request; the external number is
            // set afterwards so the mapping cannot override it.
            Link.Mappings[id].AlertToTicket(alert, mappedRecord, isUpdate, operationId);

            // The external number carries the alert id, which GetTicketByExternalNumber later uses
            // to find the ticket again on update.
            mappedRecord.ExternalNumber = alert.AlertId;

            return mappedRecord;
        }

        /// <summary>
        /// Maps TOPdesk data to an Alert which can be sent to the Link
        /// </summary>
        /// <param name="ticket">The JObject that we are using to map</param>
        /// <returns></returns>
        private Alert MapTopDeskToAlert(JObject ticket)
        {
            Alert alert = new Alert
            {
                TicketId = ticket["number"].ToString(),
                CreationDate = DateTime.Parse(ticket["creationDate"].ToString()),
                Name = ticket["briefDescription"].ToString(),
                Description = ticket["request"].ToString(),
                Context = JsonConvert.DeserializeXmlNode(ticket.ToString(), "alertProperties"),
                AlertId = (string)ticket["externalNumber"]
            };

            return alert;
        }
    }
}

/*
 * Tracks alerts fetched from the connector so they are acknowledged in the order they arrived.
 * GetAlerts maps each new alert to an Alert and records it in two places: a FIFO window queue, and
 * a handling dictionary keyed by that Alert. AcknowledgeAlert flags the matching window entry and
 * runs MoveWindow. MoveWindow drains the flagged run at the head of the queue and acknowledges the
 * last entry it removed. UpdateAlert refreshes the underlying alert, applies a caller action and
 * retries on update collisions. The window queue is also the lock object that guards both
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Connections.Scom
{
    public class ScomConnectorConnectionHandler : IScomConnectionHandler
    {
        private readonly Log log;

        /// <summary>
        /// This is the number of alerts requested per fetch. It is also the queue length above
        /// which GetAlerts returns nothing.
        /// </summary>
        private readonly int windowSize;
        /// <summary>
        /// Keyed by the Alert instance handed out by GetAlerts, so lookups depend on Alert's
        /// equality. MoveWindow removes entries as it dequeues them.
        /// </summary>
        private Dictionary<Alert, IInternalMonitoringAlert> handling;

        /// <summary>
        /// Holds alerts in fetch order. An entry leaves only when it and every entry ahead of it
        /// have CanBeAcknowledged set.
        /// </summary>
        private Queue<IInternalMonitoringAlert> window;

        private IScomSdkHandler sdkHandler;

        public ScomConnectorConnectionHandler(IScomSdkHandler sdkHandler, int windowsize = 10)
        {
            log = LogWrapper.Instance.Log;
            this.sdkHandler = sdkHandler;

            windowSize = windowsize;
            window = new Queue<IInternalMonitoringAlert>();
            handling = new Dictionary<Alert, IInternalMonitoringAlert>();
        }

        /// <summary>
        /// Resolves the underlying alert; a missing key becomes RecordProcessingException. It then
        /// flags the window entry with the same AlertId and moves the window on a pool thread.
        /// Acknowledging an alert that sits behind an unflagged one only marks it. The alert leaves
        /// the queue later, once everything ahead of it is flagged.
        /// </summary>
        public async Task AcknowledgeAlert(Alert alert, string operationId)
        {
            IInternalMonitoringAlert monitoringAlert;

            try
            {
                lock (window)
                {
                    monitoringAlert = handling[alert];
                }
            }
            catch (Exception e)
            {
                throw new RecordProcessingException($"Exception occurred retrieving alert '{alert.AlertId}' from handling list", e);
            }

            // First throws when nothing matches, so the null check below is reached only if the
            // queue holds a null entry. Read under the lock, as MoveWindow dequeues meanwhile.
            IInternalMonitoringAlert windowAlert;
            lock (window)
            {
                windowAlert = window.First(element =>
                {
                    // The entry is matched by AlertId text rather than by reference.
                    return element.AlertId == monitoringAlert?.AlertId.ToString();
                });
            }

            if (windowAlert == null)
            {
                throw new RecordProcessingException($"Window does not contain a SCOM alert with id '{alert.AlertId}', probably the alert is already acknowledged");
            }

            lock (window)
            {
                windowAlert.CanBeAcknowledged = true;
                log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}acknowledge alert with id '{alert.AlertId}'",
                    "Debug");
            }

            await Task.Run(() => MoveWindow());
        }

        /// <summary>
        /// Example: with windowSize 10, a queue of 11 entries returns an empty list. A queue of 3
        /// still asks the SDK for up to 10 more alerts.
        /// </summary>
        public IList<Alert> GetAlerts()
        {
            if (window.Count > windowSize)
            {
                log.LogDebugMessage("Max window size reached, return empty list");
                return new List<Alert>();
            }

            var alerts = new List<Alert>();

            lock (window)
            {
                // The SDK result is lazy, so the fetch and the Authenticate call run inside this
                // lock as the loop enumerates.
                var internalAlerts = sdkHandler.GetMonitoringAlerts(windowSize);

                foreach (var alert in internalAlerts)
                {
                    var mappedAlert = MapScomToAlert(alert);

                    try
                    {
                        // This is a membership test by exception. First throws
                        // InvalidOperationException when no handled Alert has this AlertId, so the
                        // catch branch is the path for new alerts. Alerts that are already handled
                        // are skipped.
                        handling.First(keyValue => keyValue.Key.AlertId == mappedAlert.AlertId);
                    }
                    catch (InvalidOperationException)
                    {
                        alerts.Add(mappedAlert);
                        // New entries start unflagged, so MoveWindow stops at them until
                        // AcknowledgeAlert flags them.
                        alert.CanBeAcknowledged = false;
                        window.Enqueue(alert);
                        handling.Add(mappedAlert, alert);
                    }
                }
            }

            return alerts;
        }

        public IList<IInternalMonitoringAlert> GetAlert(string ticketId)
        {
            // The id is inserted into a single-quoted criteria expression, so only letters,
            // digits, hyphens and spaces are accepted. The pattern also accepts an empty string.
            if (!new Regex("^(([a-z]|[A-Z]|-| |\\d)*)$").IsMatch(ticketId))
            {
                throw new ArgumentException("TicketId must match following regex: ^(([a-z]|[A-Z]|-| |\\d)*)$");
            }

            var criteria = $"TicketId == '{ticketId}'";

            return sdkHandler.GetMonitoringAlertsByCriteria(criteria).ToList();
        }

        /// <summary>
        /// Returns null for text that is not a GUID. Otherwise it returns the first match, or null
        /// when nothing matches. Parsing re-formats the GUID before it goes into the criteria.
        /// </summary>
        public IInternalMonitoringAlert GetAlertById(string alertId)
        {
            if (!Guid.TryParse(alertId, out var id))
            {
                return null;
            }

            var criteria = $"Id == '{id}'";

            return sdkHandler.GetMonitoringAlertsByCriteria(criteria).ToList().FirstOrDefault();
        }

        public bool UpdateAlert(
            Alert alert,
            Func<IInternalMonitoringAlert, bool> action,
            IInternalMonitoringAlert monitoringAlert = null,
            Predicate<IInternalMonitoringAlert> predicate = null,
            string updateMessage = "JalvaNia Service Management Connector",
            int maxRetry = 10,
            string operationId = null)
        {
            monitoringAlert = GetMonitoringAlertFromHandling(monitoringAlert, alert);

            // The count is checked before it is decremented. With the default of 10, calls
            // carrying 10 down to 1 proceed, and the eleventh call, carrying 0, throws. That
            // allows at most ten attempts.
            if (maxRetry-- < 1)
            {
                throw new RecordProcessingException($"Max retry count reached for alert with id '{alert.AlertId}', too many failed attempts");
            }

            // Refreshing first lets the action and previousResolutionState see the current server
            // values.
            sdkHandler.RefreshMonitoringAlert(monitoringAlert);
            var previousResolutionState = monitoringAlert.ResolutionState;

            log.LogDebugMessage(
                $"{(operationId != null ? operationId + " - " : string.Empty)}alert with id '{monitoringAlert.AlertId}' refreshed, ticket id '{monitoringAlert.TicketId}'; resolution state '{monitoringAlert.ResolutionState}'",
                "Debug");

            // A failed predicate throws rather than returning false.
            if (predicate != null && predicate(monitoringAlert) == false)
            {
                throw new RecordProcessingException($"Predicate dit not hold for alert with id '{monitoringAlert.AlertId}'");
            }

            // An action that returns false counts as success and nothing is written.
            if (!action(monitoringAlert))
            {
                log.LogEvent("CONN_SCOM_NO_UPDATE", null, monitoringAlert.AlertId);
                return true;
            }

            // Alert was closed in this update
            if (previousResolutionState != 255
                && monitoringAlert.ResolutionState == 255
                && monitoringAlert.IsMonitorAlert)
            {
                sdkHandler.ResetMonitor(monitoringAlert, operationId);
                return true;
            }

            try
            {
                sdkHandler.UpdateMonitoringAlert(monitoringAlert, updateMessage);
                log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}alert with id '{monitoringAlert.AlertId}' updated, ticket id '{monitoringAlert.TicketId}'; resolution state '{monitoringAlert.ResolutionState}'",
                    "Debug");
            }
            catch (ConcurrentHandlingException)
            {
                log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}alert with id '{monitoringAlert.AlertId}' could not be updated due too a collision, retrying with max retry count {maxRetry}",
                    "Debug");

                // Exception caught, retry
                return UpdateAlert(alert, action, monitoringAlert, predicate, updateMessage, maxRetry, operationId);
            }

            return true;
        }

        private static Alert MapScomToAlert(IInternalMonitoringAlert scomAlert)
        {
            // A null TicketId becomes an empty string. IsUpdate is true when the alert already
            // carries a ticket.
            return new Alert
            {
                AlertId = scomAlert.AlertId,
                CreationDate = scomAlert.TimeRaised,
                Name = scomAlert.Name,
                Description = scomAlert.Description,
                Severity = scomAlert.Severity,
                Source = scomAlert.ObjectName,
                Path = scomAlert.ObjectPath,
                TicketId = scomAlert.TicketId ?? string.Empty,
                Context = scomAlert.Context,
                IsUpdate = !string.IsNullOrEmpty(scomAlert.TicketId)
            };
        }

        /// <summary>
        /// A caller-supplied alert wins. Otherwise the alert is looked up in handling under the
        /// lock, and a missing key becomes RecordProcessingException.
        /// </summary>
        private IInternalMonitoringAlert GetMonitoringAlertFromHandling(IInternalMonitoringAlert monitoringAlert, Alert alert)
        {
            if (monitoringAlert != null)
            {
                return monitoringAlert;
            }

            lock (window)
            {
                try
                {
                    monitoringAlert = handling[alert];
                }
                catch (Exception e)
                {
                    throw new RecordProcessingException($"Exception occurred retrieving alert '{alert.AlertId}' from handling list", e);
                }
            }

            return monitoringAlert;
        }

        /// <summary>
        /// Example: a queue of A(flagged), B(flagged), C(unflagged) dequeues A and B, stops at C
        /// and acknowledges B. A queue of A(unflagged), B(flagged) changes nothing.
        /// </summary>
        private void MoveWindow()
        {
            lock (window)
            {
                IInternalMonitoringAlert top = null;
                try
                {
                    // Peek throws on an empty queue. The exception is caught so top stays null.
                    top = window.Peek();
                }
                catch (InvalidOperationException ex)
                {
                    log.LogDebugMessage($"Exception caught: {ex.Message}");
                }

                if (top == null)
                {
                    log.LogDebugMessage("Window is empty, skip operation");
                    return;
                }

                if (top.CanBeAcknowledged == false)
                {
                    log.LogDebugMessage("First record in the window is not yet acknowledged, skip operation");
                    return;
                }

                IInternalMonitoringAlert current;
                do
                {
                    current = window.Dequeue();
                    log.LogDebugMessage($"Dequeued alert with id '{current.AlertId}'");

                    try
                    {
                        // Finds the handling entry by its value reference and removes it by its
                        // key.
                        var currentResult = handling.First(keyValue => Equals(keyValue.Value, current));
                        handling.Remove(currentResult.Key);
                        log.LogDebugMessage($"Removed alert with id '{current.AlertId}' from the handling list");
                    }
                    catch (NullReferenceException)
                    {
                        log.LogDebugMessage($"Alert found in the window but not in the handling list, alert id '{current.AlertId}'. This alert will be acknowledged by the connector.");
                    }

                    // Breaking when the queue is empty keeps the Peek in the loop condition from
                    // throwing.
                    if (window.Count is 0)
                    {
                        log.LogDebugMessage("Reached the end of the list");
                        break;
                    }
                } while (window.Peek().CanBeAcknowledged is true);

                log.LogDebugMessage($"Last alert to acknowledge has id '{current.AlertId}'");

                // Only the last dequeued alert is passed on. ScomSdkHandler acknowledges up to
                // that alert's modification time.
                sdkHandler.AcknowledgeMonitoringAlerts(new List<IInternalMonitoringAlert> { current });
                log.LogDebugMessage($"Alert with id '{current.AlertId}' acknowledged");
            }
        }
    }
}

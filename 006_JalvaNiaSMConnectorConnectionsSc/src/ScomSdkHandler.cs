/*
 * Wraps the management-group SDK connection and the connector that reads and acknowledges alerts.
 * Authenticate does setup on demand. It creates the ManagementGroup, or reconnects it if
 * disconnected, then finds the connector with the configured GUID or installs it. Most data
 * methods call Authenticate first. Alerts come back wrapped as InternalMonitoringAlert.
 * Concurrent-update errors are translated so UpdateAlert can retry. Acknowledgement passes the
 * connector one cutoff time taken from the given alerts. ResetMonitor resets a monitor after its
 * alert closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Monitoring;
using Microsoft.EnterpriseManagement.Runtime;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.Exceptions;
using Task = System.Threading.Tasks.Task;

namespace JalvaNia.SMConnector.Connections.Scom
{
    public class ScomSdkHandler : IScomSdkHandler
    {
        public ManagementGroup ManagementGroup { get; set; }
        public MonitoringConnector MonitoringConnector { get; set; }

        public readonly string ScomUsername;
        public readonly string ScomServerName;

        /// <summary>
        /// Identifies the connector that is found, installed or removed.
        /// </summary>
        private readonly Guid connectorGuid;

        /// <summary>
        /// GetCacheMode maps this text to a CacheMode.
        /// </summary>
        private readonly string cache;
        private readonly string scomDomainName;
        private readonly SecureString scomPassword;
        private Log log;


        /// <summary>
        /// Only stores settings. No connection is made until Authenticate runs.
        /// </summary>
        public ScomSdkHandler(string scomServerName, string scomDomainName, string scomUsername, SecureString scomPassword, Guid connectorGuid, string cache = "Configuration")
        {
            log = LogWrapper.Instance.Log;
            ScomServerName = scomServerName;
            this.scomDomainName = scomDomainName;
            ScomUsername = scomUsername;
            this.scomPassword = scomPassword;
            this.connectorGuid = connectorGuid;
            this.cache = cache;
        }

        /// <summary>
        ///     Authenticate and setup connection to the Management Group and Connector
        /// </summary>
        public void Authenticate()
        {
            // An existing group is touched only when it is disconnected. It is then reconnected
            // along with the connector. Any failure surfaces as ConnectionAuthenticationException.
            if (ManagementGroup != null)
            {
                if (ManagementGroup.IsConnected == false)
                {
                    try
                    {
                        log.LogDebugMessage("Reconnecting to management group");
                        ManagementGroup.Reconnect();

                        if (ManagementGroup.IsConnected == false)
                        {
                            throw new ConnectionAuthenticationException(ScomServerName, ScomUsername, "Reconnecting to the management group failed", null);
                        }

                        log.LogDebugMessage(
                            $"Connected to management group '{ManagementGroup.Name}' on hostname '{ScomServerName}' using account '{ScomUsername}'",
                            "Debug");

                        MonitoringConnector.Reconnect(ManagementGroup);
                    }
                    catch (Exception e)
                    {
                        throw new ConnectionAuthenticationException(ScomServerName, ScomUsername, e.Message, e);
                    }
                }
            }
            else
            {
                // The first connection uses the stored credentials and the configured cache mode.
                var mgConnSettings = new ManagementGroupConnectionSettings(ScomServerName)
                {
                    UserName = ScomUsername,
                    Domain = scomDomainName,
                    Password = scomPassword,
                    CacheMode = GetCacheMode()
                };

                try
                {
                    log.LogDebugMessage("Connecting to a new management group");
                    ManagementGroup = new ManagementGroup(mgConnSettings);

                    log.LogDebugMessage(
                        $"Connected to management group '{ManagementGroup.Name}' on hostname '{ScomServerName}' using account '{ScomUsername}'",
                        "Debug");
                }
                catch (Exception e)
                {
                    throw new ConnectionAuthenticationException(ScomServerName, ScomUsername, e.Message, e);
                }
            }

            // Once a connector is set, later calls skip the lookup.
            if (MonitoringConnector != null)
            {
                return;
            }

            var framework = ManagementGroup.ConnectorFramework;

            try
            {
                MonitoringConnector = framework.GetConnector(connectorGuid);
                log.LogDebugMessage($"Product connector with guid '{connectorGuid}' found and will be reused", "Debug");
            }
            catch (ObjectNotFoundException)
            {
                InstallConnector();
            }
        }

        /// <summary>
        /// Requires ManagementGroup to be set, which Authenticate does before calling this. The new
        /// connector is initialized before it is used.
        /// </summary>
        public void InstallConnector()
        {
            var framework = ManagementGroup.ConnectorFramework;

            var connInfo = new ConnectorInfo
            {
                Description = "Service Management Connector framework by JalvaNia",
                DisplayName = "JalvaNia Service Management Connector",
                Name = "JalvaNia Service Management Connector"
            };

            MonitoringConnector = framework.Setup(connInfo, connectorGuid);
            MonitoringConnector.Initialize();

            log.LogEvent("CONN_SCOM_CONNECTOR_INSTALL", null, connectorGuid, connInfo.DisplayName);
        }

        /// <summary>
        /// Requires ManagementGroup to be set. It deletes this connector's subscriptions first,
        /// then uninitializes the connector and removes it.
        /// </summary>
        public void UninstallConnector()
        {
            var framework = ManagementGroup.ConnectorFramework;
            MonitoringConnector = framework.GetConnector(connectorGuid);

            foreach (var sub in framework.GetConnectorSubscriptions())
            {
                if (sub.MonitoringConnectorId == connectorGuid)
                {
                    framework.DeleteConnectorSubscription(sub);
                }
            }

            MonitoringConnector.Uninitialize();
            framework.Cleanup(MonitoringConnector);
        }

        /// <summary>
        /// Because this is an iterator, Authenticate and the SDK call run when enumeration starts,
        /// not when the method is called.
        /// </summary>
        public IEnumerable<IInternalMonitoringAlert> GetMonitoringAlerts(int windowSize)
        {
            Authenticate();
            var unmappedAlerts = MonitoringConnector.GetMonitoringAlerts(windowSize);

            foreach (var alert in unmappedAlerts)
            {
                yield return new InternalMonitoringAlert(alert);
            }
        }

        /// <summary>
        /// Also lazy, so a malformed criteria string fails on first enumeration. GetAlert and
        /// GetAlertById enumerate at once through ToList.
        /// </summary>
        public IEnumerable<IInternalMonitoringAlert> GetMonitoringAlertsByCriteria(string criteria)
        {
            Authenticate();
            var monitoringAlertCriteria = new MonitoringAlertCriteria(criteria);

            var results = ManagementGroup.OperationalData.GetMonitoringAlerts(monitoringAlertCriteria, DateTime.MinValue);

            foreach (var result in results)
            {
                yield return new InternalMonitoringAlert(result);
            }
        }

        public void RefreshMonitoringAlert(IInternalMonitoringAlert monitoringAlert)
        {
            Authenticate();
            monitoringAlert.Refresh();
        }

        /// <summary>
        /// The SDK's ConcurrentUpdateException becomes ConcurrentHandlingException, which
        /// UpdateAlert catches to retry. Other exceptions pass through unchanged.
        /// </summary>
        public void UpdateMonitoringAlert(IInternalMonitoringAlert monitoringAlertToUpdate, string updateComments)
        {
            try
            {
                Authenticate();
                monitoringAlertToUpdate.Update(updateComments);
            }
            catch (ConcurrentUpdateException e)
            {
                throw new ConcurrentHandlingException("Error occured while updating a monitoring alert", e);
            }
        }

        /// <summary>
        /// The connector receives the latest OriginalLastModifiedByNonConnector among the given
        /// alerts. Example: values t1 &lt; t2 pass t2. An empty collection passes
        /// DateTime.MinValue.
        /// </summary>
        public void AcknowledgeMonitoringAlerts(ICollection<IInternalMonitoringAlert> monitoringAlertsToAcknowledge)
        {
            Authenticate();

            _ = monitoringAlertsToAcknowledge.Select(internalAlert => (ConnectorMonitoringAlert)internalAlert.OriginalMonitoringAlert).ToList();
            var updatedLatest = DateTime.MinValue;

            // The loop casts each element to the InternalMonitoringAlert class, so any other
            // implementation throws InvalidCastException.
            foreach(InternalMonitoringAlert alert in monitoringAlertsToAcknowledge)
            {
                log.LogDebugMessage($"Alert id '{alert.OriginalMonitoringAlert.Id}'; LastModifiedByNonConnector: {alert.OriginalMonitoringAlert.LastModifiedByNonConnector.ToString("dd-MM-yyyy HH:mm:ss:fff")}; OriginalLastModifiedByNonConnector: {alert.OriginalLastModifiedByNonConnector.ToString("dd-MM-yyyy HH:mm:ss:fff")}");
                if(alert.OriginalLastModifiedByNonConnector > updatedLatest)
                {
                    updatedLatest = alert.OriginalLastModifiedByNonConnector;
                }
            }

            log.LogDebugMessage($"Highest utc datetime used to acknowledge alerts: {updatedLatest}");
            MonitoringConnector.AcknowledgeMonitoringAlerts(updatedLatest);
        }

        /// <summary>
        /// Non-monitor alerts return before any connection work is done. Otherwise it loads the
        /// object by MonitoringObjectId and resets its state for RuleId.
        /// </summary>
        public void ResetMonitor(IInternalMonitoringAlert monitoringAlert, string operationId = null)
        {
            if (!monitoringAlert.IsMonitorAlert)
            {
                // Only monitor alerts (monitors) can be reset
                log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}alert with id '{monitoringAlert.AlertId}' is not a monitoring alert, skip reset",
                    "Debug");

                return;
            }

            Authenticate();

            var obj = ManagementGroup.EntityObjects.GetObject<PartialMonitoringObject>(monitoringAlert.MonitoringObjectId, ObjectQueryOptions.Default);

            log.LogDebugMessage(
                $"{(operationId != null ? operationId + " - " : string.Empty)}resetting monitor with objectid {monitoringAlert.MonitoringObjectId} because alert with id {monitoringAlert.AlertId} was closed",
                "Debug");

            var result = obj.ResetMonitoringState(monitoringAlert.RuleId);

            // TaskStatus here comes from the SDK's Runtime namespace, because only Task is aliased
            // to System.Threading.Tasks. A failed reset is logged as an event and not thrown.
            if (result.Status != TaskStatus.Succeeded)
            {
                log.LogEvent("CONN_SCOM_RESET_MONITOR_FAIL", null, monitoringAlert.AlertId, obj.Id, monitoringAlert.RuleId, result.Id, result.Status, result.ErrorMessage);

                return;
            }
            log.LogDebugMessage(
                $"{(operationId != null ? operationId + " - " : string.Empty)}monitor reset for alert with id '{monitoringAlert.AlertId}'; object id '{obj.Id}'; workflow id '{monitoringAlert.RuleId}' ",
                "Debug");
        }

        /// <summary>
        ///     <para><see langword="Default" /> CacheMode is Configuration</para>
        /// </summary>
        /// <returns>CacheMode</returns>
        private CacheMode GetCacheMode()
        {
            // The match is exact and case-sensitive. Any other value, including null, gives
            // Configuration.
            switch (cache)
            {
                case "None":
                    log.LogDebugMessage("Using cache mode 'None'");
                    return CacheMode.None;
                case "ManagementPacks":
                    log.LogDebugMessage("Using cache mode 'ManagementPacks'");
                    return CacheMode.ManagementPacks;
                default:
                    log.LogDebugMessage("Using default cache mode 'Configuration'");
                    return CacheMode.Configuration;
            }
        }
    }
}

/*
 * Defines the SDK operations that ScomConnectorConnectionHandler relies on: connection setup,
 * connector install and removal, alert queries, refresh, update, acknowledgement and monitor
 * reset.
 */
using System.Collections.Generic;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.ConnectorFramework;

namespace JalvaNia.SMConnector.Connections.Scom
{
    public interface IScomSdkHandler
    {
        void Authenticate();

        MonitoringConnector MonitoringConnector { get; set; }

        ManagementGroup ManagementGroup { get; set; }

        void InstallConnector();

        void UninstallConnector();

        /// <summary>
        /// windowSize caps how many connector alerts one call returns.
        /// </summary>
        IEnumerable<IInternalMonitoringAlert> GetMonitoringAlerts(int windowSize);

        IEnumerable<IInternalMonitoringAlert> GetMonitoringAlertsByCriteria(string criteria);

        void RefreshMonitoringAlert(IInternalMonitoringAlert internalMonitoringAlert);

        void UpdateMonitoringAlert(IInternalMonitoringAlert monitoringAlertToUpdate, string updateComments);

        /// <summary>
        /// ScomSdkHandler acknowledges by timestamp. It does not acknowledge per alert.
        /// </summary>
        void AcknowledgeMonitoringAlerts(ICollection<IInternalMonitoringAlert> monitoringAlertsToAcknowledge);

        void ResetMonitor(IInternalMonitoringAlert monitoringAlert, string operationId = null);
    }
}

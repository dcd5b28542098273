/*
 * Declares the alert states sent by change-state calls and the contract a handler meets to list
 * alerts and change one alert's state.
 */
using JalvaNia.SMConnector.Connections.AzureMonitor.API;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Connections.AzureMonitor
{
    public enum AlertState
    {
        Acknowledged= 0,
        Closed = 1,
        New
    }

    public interface IAzureMonitorConnectionHandler
    {
        System.Collections.Generic.IEnumerable<Alert> GetAlerts();
        bool ChangeAlertState(string alertId, AlertState newState);
    }
}

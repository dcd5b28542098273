using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Connections.Scom
{
    /// <summary>
    /// Hands out new alerts, updates them, and acknowledges them in fetch order.
    /// </summary>
    public interface IScomConnectionHandler
    {
         IList<Alert> GetAlerts();

         /// <summary>
         /// Throws when the alert was not returned by GetAlerts or is already out of the window.
         /// </summary>
         Task AcknowledgeAlert(Alert alert, string operationId = null);

        /// <summary>
        /// Update the alert with custom action. To prevent update, invoke action with false.
        /// </summary>
        /// <param name="alert">alert to retrieve underlying alert</param>
        /// <param name="updateMessage">message added to the update</param>
        /// <param name="action">custom action to update the alert. If custom action returns true, the alert is updated</param>
        /// <returns>true if the update was successful</returns>
        bool UpdateAlert(Alert alert,
            Func<IInternalMonitoringAlert, bool> action,
            IInternalMonitoringAlert monitoringAlert = null,
            Predicate<IInternalMonitoringAlert> predicate = null,
            string updateMessage = "JalvaNia Service Management Connector",
            int maxRetry = 10,
            string operationId = null);

         /// <summary>
         /// Returns every alert whose ticket id equals the given one; the id has to pass the
         /// character check.
         /// </summary>
         IList<IInternalMonitoringAlert> GetAlert(string ticketId);
    }
}

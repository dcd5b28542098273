/*
 * Gives ScomConnectorConnectionHandler and ScomSdkHandler one view of a monitoring alert. Callers
 * read an alert's details, change its writable fields, and call Update to save or Refresh to
 * reload.
 */
using System;
using System.Xml;
using JalvaNia.SMConnector.Core.DataClasses;

namespace JalvaNia.SMConnector.Connections.Scom
{
    public interface IInternalMonitoringAlert
    {
        Severity Severity { get; }
        string AlertId { get; }
        DateTime TimeRaised { get; }
        string Name { get; }
        string Description { get; set; }
        string Owner { get; set; }
        string ObjectName { get; }
        string ObjectPath { get; }
        Guid MonitoringObjectId { get; }
        Guid RuleId { get; }
        bool IsMonitorAlert { get; }
        string TicketId { get; set; }
        XmlDocument Context { get; }
        /// <summary>
        /// UpdateAlert treats 255 as the closed state. If an action moves a monitor alert into 255,
        /// the monitor is reset instead of the alert being updated.
        /// </summary>
        byte ResolutionState { get; set; }
        string CustomField1 { get; set; }
        string CustomField2 { get; set; }
        string CustomField3 { get; set; }
        string CustomField4 { get; set; }
        string CustomField5 { get; set; }
        string CustomField6 { get; set; }
        string CustomField7 { get; set; }
        string CustomField8 { get; set; }
        string CustomField9 { get; set; }
        string CustomField10 { get; set; }
        Microsoft.EnterpriseManagement.Monitoring.MonitoringAlert OriginalMonitoringAlert { get; set; }
        /// <summary>
        /// ScomConnectorConnectionHandler sets this to false when it queues the alert and to true
        /// when the alert is acknowledged. MoveWindow dequeues only a leading run of true entries.
        /// </summary>
        bool CanBeAcknowledged { get; set; }
        void Update(string comments);
        void Refresh();
    }
}

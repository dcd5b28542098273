using System;
using System.Xml;
using Microsoft.EnterpriseManagement.Configuration;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Connections.Scom
{
    /// <summary>
    /// Wrapper of monitoring alert, alert can represent monitoring or rule alerts.
    /// </summary>
    public class InternalMonitoringAlert : IInternalMonitoringAlert
    {
        public InternalMonitoringAlert(Microsoft.EnterpriseManagement.Monitoring.MonitoringAlert alert)
        {
            MapSystemCenterMonitoringAlert(alert);
        }

        public Severity Severity { get; private set; }
        public string AlertId { get; private set; }
        public DateTime TimeRaised { get; private set; }
        public string Name { get; private set; }
        public string Description { get; set; }
        public string Owner { get; set; }
        public string ObjectName { get; private set; }
        public string ObjectPath { get; private set; }
        public Guid MonitoringObjectId { get; private set; }
        public Guid RuleId { get; private set; }
        public bool IsMonitorAlert { get; set; }
        public string TicketId { get; set; }
        public XmlDocument Context { get; set; }
        public byte ResolutionState { get; set; }

        public string CustomField1 { get; set; }
        public string CustomField2 { get; set; }
        public string CustomField3 { get; set; }
        public string CustomField4 { get; set; }
        public string CustomField5 { get; set; }
        public string CustomField6 { get; set; }
        public string CustomField7 { get; set; }
        public string CustomField8 { get; set; }
        public string CustomField9 { get; set; }
        public string CustomField10 { get; set; }

        public Microsoft.EnterpriseManagement.Monitoring.MonitoringAlert OriginalMonitoringAlert { get; set; }
        public bool CanBeAcknowledged { get; set; }

        public DateTime OriginalLastModifiedByNonConnector { get; set; }

        /// <summary>
        /// Saves the changes on the wrapped SDK alert; any failure is rethrown as
        /// ConnectionException.
        /// </summary>
        public void Update(string comments)
        {
            try
            {
                OriginalMonitoringAlert.Update(comments);
            }
            catch (Exception ex)
            {
                throw new ConnectionException("CONN_SCOM_UPDATE_ALERT", ex, AlertId, comments);
            }
        }

        /// <summary>
        /// Reloads the wrapped SDK alert only; the copied properties of this wrapper keep their
        /// values.
        /// </summary>
        public void Refresh()
        {
            try
            {
                OriginalMonitoringAlert.Refresh();
            }
            catch (Exception ex)
            {
                throw new ConnectionException("CONN_SCOM_REFRESH_ALERT", ex, AlertId);
            }
        }

        private void MapSystemCenterMonitoringAlert(Microsoft.EnterpriseManagement.Monitoring.MonitoringAlert alert)
        {
            // Severities other than Error and Warning all map to Informational.
            Severity = alert.Severity switch
            {
                ManagementPackAlertSeverity.Error => Severity.Error,
                ManagementPackAlertSeverity.Warning => Severity.Warning,
                _ => Severity.Informational
            };

            AlertId = alert.Id.ToString();
            // Converted to UTC so timestamps compare consistently whatever the machine's time
            // zone.
            TimeRaised = alert.TimeRaised.ToUniversalTime();
            Name = alert.Name;
            Description = alert.Description;
            ObjectName = alert.MonitoringObjectDisplayName;
            ObjectPath = alert.MonitoringObjectPath;
            MonitoringObjectId = alert.MonitoringObjectId;
            RuleId = alert.RuleId;
            IsMonitorAlert = alert.IsMonitorAlert;
            TicketId = alert.TicketId;

            // Context stays null when the alert has none; LoadXml throws on malformed XML and so
            // fails the whole construction.
            if (alert.Context is not null)
            {
                Context = new XmlDocument();
                Context.LoadXml(alert.Context);
            }

            ResolutionState = alert.ResolutionState;

            CustomField1 = alert.CustomField1;
            CustomField2 = alert.CustomField2;
            CustomField3 = alert.CustomField3;
            CustomField4 = alert.CustomField4;
            CustomField5 = alert.CustomField5;
            CustomField6 = alert.CustomField6;
            CustomField7 = alert.CustomField7;
            CustomField8 = alert.CustomField8;
            CustomField9 = alert.CustomField9;
            CustomField10 = alert.CustomField10;

            OriginalMonitoringAlert = alert;
            // Recorded at fetch time and used as the acknowledgement time limit, so later changes
            // are not covered.
            OriginalLastModifiedByNonConnector = alert.LastModifiedByNonConnector.ToUniversalTime();
        }
    }
}

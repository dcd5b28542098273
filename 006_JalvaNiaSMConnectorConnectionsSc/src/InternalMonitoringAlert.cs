/*
 * Wraps a SCOM MonitoringAlert behind IInternalMonitoringAlert, so callers can read and write
 * alert fields whether or not an alert is wrapped. Getters read through to the wrapped alert and
 * fall back to empty strings, Guid.Empty, DateTime.MinValue, zero or false when it is null.
 * Setters write only when an alert is present. Description and CustomField1 also keep local values
 * that act as fallbacks. Context turns every public property of the alert into XML through
 * reflection, and Severity maps the SCOM severity and health state onto the connector's Severity
 * values.
 */
using System;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.DataClasses.Mapping;
using System.Xml;
using System.Reflection;

namespace JalvaNia.SMConnector.Connections.Scom
{
    public class InternalMonitoringAlert : IInternalMonitoringAlert
    {
        /// <summary>
        /// Fallback read by CustomField1 while no alert is wrapped; its setter updates this field
        /// even when an alert is present.
        /// </summary>
        private string customField1 = String.Empty;
        private string description = String.Empty;
        /// <summary>
        /// Copy of the alert's LastModifiedByNonConnector taken in the constructor; it stays
        /// default(DateTime), which is DateTime.MinValue, when the constructor receives null.
        /// </summary>
        private DateTime originalLastModifiedByNonConnector;

        public InternalMonitoringAlert(MonitoringAlert monitoringAlert)
        {
            OriginalMonitoringAlert = monitoringAlert;
            if (monitoringAlert != null)
            {
                // DateTime is a value type, so this keeps the construction-time value even if the
                // wrapped alert changes later or OriginalMonitoringAlert is replaced.
                originalLastModifiedByNonConnector = monitoringAlert.LastModifiedByNonConnector;
            }
        }

        public Severity Severity
        {
            get
            {
                if (OriginalMonitoringAlert != null)
                {
                    // Both values are passed because a MatchMonitorHealth severity is resolved
                    // from the health state instead.
                    return GetSeverity(OriginalMonitoringAlert.Severity, OriginalMonitoringAlert.MonitoringObjectHealthState);
                }
                return Severity.INFORMATIONAL;
            }
        }

        public string AlertId => OriginalMonitoringAlert?.Id.ToString() ?? String.Empty;

        public DateTime TimeRaised => OriginalMonitoringAlert?.TimeRaised ?? DateTime.MinValue;

        public string Name => OriginalMonitoringAlert?.Name ?? string.Empty;

        public DateTime OriginalLastModifiedByNonConnector => originalLastModifiedByNonConnector;

        public string Description
        {
            // The setter only stores the local field. While an alert is wrapped, the getter
            // returns the alert's description, and the local value shows only if that description
            // is null.
            get => OriginalMonitoringAlert?.Description ?? description;
            set { description = value; }
        }

        public string CustomField1
        {
            get => OriginalMonitoringAlert?.CustomField1 ?? customField1;
            // Writing both places means the value can be read back whether or not an alert is
            // wrapped.
            set
            {
                customField1 = value;
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField1 = value;
                }
            }
        }

        public string CustomField2
        {
            // CustomField2 to CustomField10, Owner, TicketId and ResolutionState share this shape:
            // reads fall back to empty or zero, and writes are dropped silently while no alert is
            // wrapped.
            get => OriginalMonitoringAlert?.CustomField2 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField2 = value;
                }
            }
        }

        public string CustomField3
        {
            get => OriginalMonitoringAlert?.CustomField3 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField3 = value;
                }
            }
        }

        public string CustomField4
        {
            get => OriginalMonitoringAlert?.CustomField4 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField4 = value;
                }
            }
        }

        public string CustomField5
        {
            get => OriginalMonitoringAlert?.CustomField5 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField5 = value;
                }
            }
        }

        public string CustomField6
        {
            get => OriginalMonitoringAlert?.CustomField6 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField6 = value;
                }
            }
        }

        public string CustomField7
        {
            get => OriginalMonitoringAlert?.CustomField7 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField7 = value;
                }
            }
        }

        public string CustomField8
        {
            get => OriginalMonitoringAlert?.CustomField8 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField8 = value;
                }
            }
        }

        public string CustomField9
        {
            get => OriginalMonitoringAlert?.CustomField9 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField9 = value;
                }
            }
        }

        public string CustomField10
        {
            get => OriginalMonitoringAlert?.CustomField10 ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.CustomField10 = value;
                }
            }
        }

        public string Owner
        {
            get => OriginalMonitoringAlert?.Owner ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.Owner = value;
                }
            }
        }

        public string ObjectName => OriginalMonitoringAlert?.MonitoringObjectName ?? string.Empty;

        public string ObjectPath => OriginalMonitoringAlert?.MonitoringObjectPath ?? string.Empty;


        public Guid MonitoringObjectId => OriginalMonitoringAlert?.MonitoringObjectId ?? Guid.Empty;

        public Guid RuleId => OriginalMonitoringAlert?.RuleId ?? Guid.Empty;

        public bool IsMonitorAlert => OriginalMonitoringAlert?.IsMonitorAlert ?? false;

        public string TicketId
        {
            // ScomConnection's filter uses IsNullOrEmpty on this value to pick alerts that have no
            // ticket yet.
            get => OriginalMonitoringAlert?.TicketId ?? string.Empty;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.TicketId = value;
                }
            }
        }

        /// <summary>
        /// Rebuilt on every access, so each read returns a new, separate document.
        /// </summary>
        public XmlDocument Context => OriginalMonitoringAlert == null ? new XmlDocument() : ConvertAllMonitoringAlertsToContext(OriginalMonitoringAlert);

        /// <summary>
        /// Assigning a different alert here does not change the OriginalLastModifiedByNonConnector
        /// snapshot.
        /// </summary>
        public MonitoringAlert OriginalMonitoringAlert { get; set; }

        public byte ResolutionState
        {
            // The value fits a byte (0–255). Because 0 is also the fallback, a 0 alone does not
            // show whether an alert is wrapped.
            get => OriginalMonitoringAlert?.ResolutionState ?? 0;
            set
            {
                if (OriginalMonitoringAlert != null)
                {
                    OriginalMonitoringAlert.ResolutionState = value;
                }
            }
        }

        /// <summary>
        /// A plain stored flag that is not derived from the wrapped alert.
        /// </summary>
        public bool CanBeAcknowledged { get; set; }

        public void Update(string comments)
        {
            // Requires a wrapped alert; with none, this line throws a NullReferenceException.
            // Refresh below has the same requirement.
            OriginalMonitoringAlert.Update(comments);
        }

        public void Refresh()
        {
            OriginalMonitoringAlert.Refresh();
        }

        /// <summary>
        /// Builds one child element per public property under an alertProperties root, named after
        /// the property and holding its ToString text. For example, an alert with ResolutionState
        /// 255 yields &lt;ResolutionState&gt;255&lt;/ResolutionState&gt;, which is the path
        /// ScomConnection.Poll queries as /alertProperties/ResolutionState.
        /// </summary>
        private static XmlDocument ConvertAllMonitoringAlertsToContext(MonitoringAlert monitoringAlert)
        {
            XmlDocument xmlDocument = new XmlDocument();
            PropertyInfo[] propertyInfos = monitoringAlert.GetType().GetProperties();
            XmlElement alertPropertiesElement = xmlDocument.CreateElement("alertProperties");
            xmlDocument.AppendChild(alertPropertiesElement);
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                XmlElement element = xmlDocument.CreateElement(propertyInfo.Name);
                object propertyValue = propertyInfo.GetValue(monitoringAlert);
                // A null property value becomes an empty element rather than being omitted, so
                // every property name is always present.
                element.InnerText = propertyValue == null ? string.Empty : propertyValue.ToString();
                alertPropertiesElement.AppendChild(element);
            }
            return xmlDocument;
        }

        /// <summary>
        /// Maps Error, Warning and Information to CRITICAL, WARNING and INFORMATIONAL. For example,
        /// Warning gives WARNING whatever the health state is.
        /// </summary>
        private static Severity GetSeverity(ManagementPackAlertSeverity monitoringAlertSeverity, HealthState monitoringAlertHealthState)
        {
            switch (monitoringAlertSeverity)
            {
                case ManagementPackAlertSeverity.Error: return Severity.CRITICAL;
                case ManagementPackAlertSeverity.Information: return Severity.INFORMATIONAL;
                case ManagementPackAlertSeverity.Warning: return Severity.WARNING;
                // The severity follows the monitored object's health: Error becomes CRITICAL,
                // Warning becomes WARNING and Success becomes INFORMATIONAL.
                case ManagementPackAlertSeverity.MatchMonitorHealth:
                    switch (monitoringAlertHealthState)
                    {
                        case HealthState.Error: return Severity.CRITICAL;
                        case HealthState.Warning: return Severity.WARNING;
                        case HealthState.Success: return Severity.INFORMATIONAL;
                        // Any other health state, such as Uninitialized, is treated as CRITICAL.
                        default: return Severity.CRITICAL;
                    }
                // Severities not listed above also map to CRITICAL.
                default: return Severity.CRITICAL;
            }
        }
    }
}

// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.Monitoring): alerts as copies of the
// management server's stored alerts, criteria "Property == 'value'", and monitor resets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Runtime;

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class MonitoringAlert
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ManagementPackAlertSeverity Severity { get; set; }
        public HealthState MonitoringObjectHealthState { get; set; }
        public DateTime TimeRaised { get; set; }
        public DateTime LastModified { get; set; }
        public DateTime LastModifiedByNonConnector { get; set; }
        public string Owner { get; set; }
        public string MonitoringObjectName { get; set; }
        public string MonitoringObjectPath { get; set; }
        public Guid MonitoringObjectId { get; set; }
        public Guid RuleId { get; set; }
        public bool IsMonitorAlert { get; set; }
        public string TicketId { get; set; }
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

        internal ServerState Server { get; set; }
        internal int Version { get; set; }

        /// <summary>
        /// Saves this copy on the server; the connector's own change leaves
        /// LastModifiedByNonConnector as it is.
        /// </summary>
        public void Update(string comments)
        {
            // The comments argument is not kept, whereas the SDK records it in the alert's
            // history.
            lock (Server)
            {
                var stored = Server.Alerts[Id];
                if (stored.Version != Version)
                {
                    throw new ConcurrentUpdateException($"Alert '{Id}' was changed since it was read");
                }
                var lastModifiedByNonConnector = stored.LastModifiedByNonConnector;
                stored.CopyFrom(this);
                stored.LastModifiedByNonConnector = lastModifiedByNonConnector;
                stored.LastModified = LastModified = Server.Now();
                Version = ++stored.Version;
            }
        }

        public void Refresh()
        {
            lock (Server)
            {
                var stored = Server.Alerts[Id];
                CopyFrom(stored);
                Version = stored.Version;
            }
        }

        internal void CopyFrom(MonitoringAlert other)
        {
            foreach (var property in typeof(MonitoringAlert).GetProperties().Where(p => p.CanWrite))
            {
                property.SetValue(this, property.GetValue(other));
            }
        }
    }

    public class MonitoringAlertCriteria
    {
        public MonitoringAlertCriteria(string criteria)
        {
            // Only one Property == 'value' comparison, matched as case-insensitive text, is
            // understood; anything else throws ArgumentException, whereas the SDK's criteria
            // language also has AND, OR and other operators.
            var match = Regex.Match(criteria, @"^\s*(\w+)\s*==\s*'(.*)'\s*$");
            if (!match.Success || typeof(MonitoringAlert).GetProperty(match.Groups[1].Value) == null)
            {
                throw new ArgumentException($"Invalid criteria '{criteria}'");
            }
            Property = match.Groups[1].Value;
            Value = match.Groups[2].Value;
        }

        internal string Property { get; }
        internal string Value { get; }

        internal bool Matches(MonitoringAlert alert)
        {
            var value = typeof(MonitoringAlert).GetProperty(Property).GetValue(alert);
            return string.Equals(Convert.ToString(value), Value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class OperationalDataManagement
    {
        private readonly ServerState server;

        internal OperationalDataManagement(ServerState server)
        {
            this.server = server;
        }

        /// <summary>
        /// The alerts that match the criteria and were modified on or after the given time.
        /// </summary>
        public ReadOnlyCollection<MonitoringAlert> GetMonitoringAlerts(MonitoringAlertCriteria criteria, DateTime lastModified)
        {
            lock (server)
            {
                return server.Alerts.Values
                    .Where(alert => criteria.Matches(alert) && alert.LastModified >= lastModified)
                    .Select(alert => (MonitoringAlert)server.Read(alert))
                    .ToList().AsReadOnly();
            }
        }
    }

    public class EntityObjectsManagement
    {
        private readonly ServerState server;

        internal EntityObjectsManagement(ServerState server)
        {
            this.server = server;
        }

        public T GetObject<T>(Guid id, ObjectQueryOptions options) where T : PartialMonitoringObject
        {
            // Returns an object for any id, known or not, and ignores the options, whereas the SDK
            // reads the object from the management server.
            return (T)new PartialMonitoringObject(server, id);
        }
    }

    public class PartialMonitoringObject
    {
        private readonly ServerState server;

        internal PartialMonitoringObject(ServerState server, Guid id)
        {
            this.server = server;
            Id = id;
        }

        public Guid Id { get; }

        /// <summary>
        /// Resets the monitor of this object: its alerts' health becomes Success.
        /// </summary>
        public MonitoringTaskResult ResetMonitoringState(Guid monitorId)
        {
            // monitorId is ignored: every alert of this object gets health Success at once and the
            // result is already Succeeded, whereas the SDK resets only the given monitor through a
            // task run on the server.
            lock (server)
            {
                server.Resets.Add(Id);
                foreach (var alert in server.Alerts.Values.Where(alert => alert.MonitoringObjectId == Id))
                {
                    alert.MonitoringObjectHealthState = HealthState.Success;
                }
            }
            return new MonitoringTaskResult { Id = Guid.NewGuid(), Status = TaskStatus.Succeeded };
        }
    }
}

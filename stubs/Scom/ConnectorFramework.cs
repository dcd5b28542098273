// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.ConnectorFramework): a connector gets
// the alerts changed by others after its last acknowledge time, oldest change first.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    public class ConnectorMonitoringAlert : MonitoringAlert
    {
    }

    public class ConnectorInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    public class MonitoringConnectorSubscription
    {
        public Guid MonitoringConnectorId { get; set; }
    }

    public class MonitoringConnector
    {
        private ServerState server;
        private DateTime acknowledged = DateTime.MinValue;

        internal MonitoringConnector(ServerState server, Guid id)
        {
            this.server = server;
            Id = id;
        }

        public Guid Id { get; }
        public bool Initialized { get; private set; }

        public void Initialize()
        {
            Initialized = true;
        }

        public void Uninitialize()
        {
            Initialized = false;
        }

        /// <summary>
        /// Does nothing here, whereas the SDK reconnects the connector to the given management
        /// group.
        /// </summary>
        public void Reconnect(ManagementGroup managementGroup)
        {
        }

        public ReadOnlyCollection<ConnectorMonitoringAlert> GetMonitoringAlerts(int maxCount)
        {
            lock (server)
            {
                return server.Alerts.Values
                    .Where(alert => alert.LastModifiedByNonConnector > acknowledged)
                    .OrderBy(alert => alert.LastModifiedByNonConnector)
                    .Take(maxCount)
                    .Select(server.Read)
                    .ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Every alert changed by others up to this UTC time is acknowledged.
        /// </summary>
        public void AcknowledgeMonitoringAlerts(DateTime upTo)
        {
            lock (server)
            {
                if (upTo > acknowledged)
                {
                    acknowledged = upTo;
                }
            }
        }
    }

    public class ConnectorFrameworkManagement
    {
        private readonly ServerState server;

        internal ConnectorFrameworkManagement(ServerState server)
        {
            this.server = server;
        }

        public MonitoringConnector GetConnector(Guid id)
        {
            lock (server)
            {
                if (!server.Connectors.TryGetValue(id, out var connector))
                {
                    throw new ObjectNotFoundException($"Connector '{id}' not found");
                }
                return connector;
            }
        }

        public MonitoringConnector Setup(ConnectorInfo info, Guid id)
        {
            lock (server)
            {
                // The ConnectorInfo is ignored, so no name, display name or description is stored
                // as the SDK stores them.
                return server.Connectors[id] = new MonitoringConnector(server, id);
            }
        }

        public IList<MonitoringConnectorSubscription> GetConnectorSubscriptions()
        {
            // Always empty here, and deleting does nothing, so no subscription is ever seen or
            // removed.
            return new List<MonitoringConnectorSubscription>();
        }

        public void DeleteConnectorSubscription(MonitoringConnectorSubscription subscription)
        {
        }

        public void Cleanup(MonitoringConnector connector)
        {
            lock (server)
            {
                server.Connectors.Remove(connector.Id);
            }
        }
    }
}

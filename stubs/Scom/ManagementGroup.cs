// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement): a plain in-memory management server
// with only the members the SCOM connection calls. Alerts live per server name; a test adds and
// changes them with ManagementServer, as another SCOM user would.
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.ConnectorFramework;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroupConnectionSettings
    {
        public ManagementGroupConnectionSettings(string serverName)
        {
            ServerName = serverName;
        }

        public string ServerName { get; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public SecureString Password { get; set; }
        public CacheMode CacheMode { get; set; }
    }

    public class ManagementGroup
    {
        public ManagementGroup(ManagementGroupConnectionSettings settings)
        {
            var server = ManagementServer.Get(settings.ServerName);
            Name = settings.ServerName;
            ConnectorFramework = new ConnectorFrameworkManagement(server);
            OperationalData = new OperationalDataManagement(server);
            EntityObjects = new EntityObjectsManagement(server);
            IsConnected = true;
        }

        public string Name { get; }
        public bool IsConnected { get; private set; }
        public ConnectorFrameworkManagement ConnectorFramework { get; }
        public OperationalDataManagement OperationalData { get; }
        public EntityObjectsManagement EntityObjects { get; }

        public void Reconnect()
        {
            IsConnected = true;
        }
    }

    /// <summary>
    /// The stand-in's own calls: what other SCOM users do on a management server.
    /// </summary>
    public static class ManagementServer
    {
        private static readonly Dictionary<string, ServerState> Servers = new Dictionary<string, ServerState>();

        /// <summary>
        /// Stores a copy of the alert as raised by SCOM and returns its id.
        /// </summary>
        public static Guid AddAlert(string serverName, MonitoringAlert alert)
        {
            var server = Get(serverName);
            lock (server)
            {
                var stored = new ConnectorMonitoringAlert();
                stored.CopyFrom(alert);
                if (stored.Id == Guid.Empty)
                {
                    stored.Id = Guid.NewGuid();
                }
                stored.LastModified = stored.LastModifiedByNonConnector = server.Now();
                server.Alerts[stored.Id] = stored;
                return stored.Id;
            }
        }

        /// <summary>
        /// Changes a stored alert as a user other than the connector.
        /// </summary>
        public static void ChangeAlert(string serverName, Guid id, Action<MonitoringAlert> change)
        {
            var server = Get(serverName);
            lock (server)
            {
                var stored = server.Alerts[id];
                change(stored);
                stored.LastModified = stored.LastModifiedByNonConnector = server.Now();
                stored.Version++;
            }
        }

        public static MonitoringAlert GetAlert(string serverName, Guid id)
        {
            var server = Get(serverName);
            lock (server)
            {
                return server.Read(server.Alerts[id]);
            }
        }

        /// <summary>
        /// The monitoring object ids whose monitor was reset, in order.
        /// </summary>
        public static IList<Guid> ResetMonitors(string serverName)
        {
            var server = Get(serverName);
            lock (server)
            {
                return new List<Guid>(server.Resets);
            }
        }

        internal static ServerState Get(string serverName)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(serverName ?? string.Empty, out var server))
                {
                    Servers[serverName ?? string.Empty] = server = new ServerState();
                }
                return server;
            }
        }
    }

    internal class ServerState
    {
        private DateTime last = DateTime.MinValue;

        public readonly Dictionary<Guid, ConnectorMonitoringAlert> Alerts = new Dictionary<Guid, ConnectorMonitoringAlert>();
        public readonly Dictionary<Guid, MonitoringConnector> Connectors = new Dictionary<Guid, MonitoringConnector>();
        public readonly List<Guid> Resets = new List<Guid>();

        /// <summary>
        /// UTC time that never repeats, so every change has its own modification time.
        /// </summary>
        public DateTime Now()
        {
            var now = DateTime.UtcNow;
            last = now > last ? now : last.AddTicks(1);
            return last;
        }

        public ConnectorMonitoringAlert Read(ConnectorMonitoringAlert stored)
        {
            var copy = new ConnectorMonitoringAlert();
            copy.CopyFrom(stored);
            copy.Server = this;
            copy.Version = stored.Version;
            return copy;
        }
    }
}

/*
 * Runs a SCOM connection and a TOPdesk connection in one link against stubs, and each test
 * instance gets its own stub server name and connector GUID. New SCOM alerts become incidents,
 * their resolution state is set to a fixed value or raised by an increment, and the incident
 * number is written back as the alert's TicketId. Alerts already closed are only acknowledged.
 * Closing the incidents sets a rule alert to 255 and resets the monitor behind a monitor alert. A
 * missing TOPdesk mapping cancels the record, logs the missing mapping and still acknowledges the
 * alert.
 */
using System;
using System.Linq;
using System.Security;
using JalvaNia.SMConnector.Connections.Scom;
using JalvaNia.SMConnector.Connector.Connections.TopDesk;
using JalvaNia.SMConnector.Core.Connector;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Monitoring;
using Stubs.Servers;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class ScomTopDeskTests
    {
        /// <summary>
        /// TOPdesk mapping used by these tests; Caller.DynamicName is a constant, so every incident
        /// gets Monitoring as its caller.
        /// </summary>
        internal const string TopDeskMapping =
            "<mappings connectorId=\"td\">"
            + "<mapping><target name=\"BriefDescription\" value=\"{name}\" /><source name=\"name\" type=\"property\" value=\"Name\" /></mapping>"
            + "<mapping><target name=\"Request\" value=\"{description} on {source}\" /><source name=\"description\" type=\"property\" value=\"Description\" /><source name=\"source\" type=\"property\" value=\"Source\" /></mapping>"
            + "<mapping><target name=\"Caller.DynamicName\" value=\"Monitoring\" /></mapping>"
            + "</mappings>";

        /// <summary>
        /// CustomField1 receives the TOPdesk number. Only a closed value of true maps to 255; any
        /// other value matches no transform, and skipIfEmpty then leaves ResolutionState unchanged.
        /// </summary>
        private const string ScomMapping =
            "<mappings connectorId=\"scom\">"
            + "<mapping><target name=\"CustomField1\" value=\"{number}\" /><source name=\"number\" type=\"property\" value=\"TicketId\" /></mapping>"
            + "<mapping><target name=\"ResolutionState\" value=\"{closed}\" skipIfEmpty=\"true\" /><source name=\"closed\" type=\"query\" value=\"/alertProperties/closed\"><transform original=\"true\" target=\"255\" /></source></mapping>"
            + "</mappings>";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server name and
        /// GUID. This keeps its alerts apart from those of other tests in the static
        /// ManagementServer store.
        /// </summary>
        private readonly string scomServer = "scom-" + Guid.NewGuid().ToString("N");
        private readonly Guid connectorGuid = Guid.NewGuid();

        /// <summary>
        /// A link with a SCOM and a TOPdesk connection, both subscribed and polling every second,
        /// as Service.TryCreateConnection joins them.
        /// </summary>
        private Link Start(TopDeskServer topDesk, string mappings, int? newResolutionState, int? increment = null)
        {
            var sdkHandler = new ScomSdkHandler(scomServer, "CORP", "svc-scom", new SecureString(), connectorGuid);
            return LinkTests.Join(mappings, 1,
                new ScomConnection(1, new ScomConnectorConnectionHandler(sdkHandler, 10), newResolutionState, increment, "scom"),
                new TopDeskConnection(1, new TopDeskV1_0_0ConnectionHandler("app-pass", "api", topDesk.Url), "td"));
        }

        /// <summary>
        /// By default the alert starts at resolution state 0 and comes from a rule; these tests use
        /// 255 for an alert that is already closed.
        /// </summary>
        private Guid Raise(string name, byte resolutionState = 0, bool monitor = false)
        {
            return ManagementServer.AddAlert(scomServer, new MonitoringAlert
            {
                Name = name,
                Description = name + " details",
                MonitoringObjectName = "web01",
                MonitoringObjectId = Guid.NewGuid(),
                ResolutionState = resolutionState,
                IsMonitorAlert = monitor,
                TimeRaised = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Counts the alerts that GetMonitoringAlerts still returns for this server and connector
        /// GUID; the tests wait for this count to fall to zero.
        /// </summary>
        private int Unacknowledged()
        {
            return new ScomSdkHandler(scomServer, null, null, null, connectorGuid).GetMonitoringAlerts(100).Count();
        }

        /// <summary>
        /// First case: a fixed new state of 10 with no increment gives 10. Second case: no fixed
        /// state and an increment of 5 on alerts raised at state 2 gives 7.
        /// </summary>
        [Theory]
        [InlineData(10, null, 10)]
        [InlineData(null, 5, 7)]
        public void NewScomAlertsBecomeIncidentsAndCarryTheirNumber(int? newResolutionState, int? increment, int expectedState)
        {
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                var first = Raise("Disk full", 2);
                var second = Raise("CPU high", 2);
                var link = Start(topDesk, TopDeskMapping, newResolutionState, increment);
                try
                {
                    // Waits until both alerts reach the expected state; the checks below then link
                    // each incident to its alert through externalNumber and TicketId.
                    Assert.True(LinkTests.WaitFor(() => new[] { first, second }.All(id => ManagementServer.GetAlert(scomServer, id).ResolutionState == expectedState)));

                    var incidents = topDesk.Incidents;
                    Assert.Equal(2, incidents.Count);
                    foreach (var id in new[] { first, second })
                    {
                        var alert = ManagementServer.GetAlert(scomServer, id);
                        var incident = incidents.Single(i => (string)i["externalNumber"] == id.ToString());
                        Assert.Equal((string)incident["number"], alert.TicketId);
                        Assert.Equal(alert.Name, (string)incident["briefDescription"]);
                        Assert.Equal($"{alert.Name} details on web01", (string)incident["request"]);
                        Assert.Equal("Monitoring", (string)incident["caller"]["dynamicName"]);
                    }
                    Assert.True(LinkTests.WaitFor(() => Unacknowledged() == 0 && link.Records.Values.All(records => records.Count == 0)));
                    // The extra 2.5 seconds span several one-second polls, so a repeated poll that
                    // created duplicates would show up as a third incident.
                    System.Threading.Thread.Sleep(2500);
                    Assert.Equal(2, topDesk.Incidents.Count);
                }
                finally
                {
                    link.Dispose();
                }
            }
        }

        [Fact]
        public void ClosedAlertWithoutTicketIsOnlyAcknowledged()
        {
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                // Raised directly at 255, so the alert must be acknowledged without any incident
                // or pending record.
                Raise("Already closed", 255);
                var link = Start(topDesk, TopDeskMapping, 10);
                try
                {
                    Assert.True(LinkTests.WaitFor(() => Unacknowledged() == 0));
                    System.Threading.Thread.Sleep(2500);
                    Assert.Empty(topDesk.Incidents);
                    Assert.All(link.Records.Values, records => Assert.Empty(records));
                }
                finally
                {
                    link.Dispose();
                }
            }
        }

        [Fact]
        public void ClosedIncidentUpdatesItsScomAlertAndResetsAMonitor()
        {
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                var rule = Raise("Rule alert");
                var monitor = Raise("Monitor alert", 0, true);
                var link = Start(topDesk, TopDeskMapping + ScomMapping, 10);
                try
                {
                    Assert.True(LinkTests.WaitFor(() => topDesk.Incidents.Count == 2 && Unacknowledged() == 0));
                    // The pause of just over a second comes before the incidents are closed, as in
                    // the PRTG acknowledge test.
                    System.Threading.Thread.Sleep(1100);
                    foreach (var incident in topDesk.Incidents)
                    {
                        topDesk.ChangeIncident((string)incident["number"], i => i["closed"] = true);
                    }

                    // The rule alert reaches 255 through the ScomMapping transform, and
                    // CustomField1 must equal its TicketId. The monitor alert must instead have
                    // its monitoring object among the reset monitors.
                    Assert.True(LinkTests.WaitFor(() => ManagementServer.GetAlert(scomServer, rule).ResolutionState == 255));
                    var ruleAlert = ManagementServer.GetAlert(scomServer, rule);
                    Assert.Equal(ruleAlert.TicketId, ruleAlert.CustomField1);
                    Assert.True(LinkTests.WaitFor(() => ManagementServer.ResetMonitors(scomServer).Contains(ManagementServer.GetAlert(scomServer, monitor).MonitoringObjectId)));
                    Assert.True(LinkTests.WaitFor(() => link.Records.Values.All(records => records.Count == 0)));
                }
                finally
                {
                    link.Dispose();
                }
            }
        }

        [Fact]
        public void WithoutTopDeskMappingTheRecordIsCanceledAndTheAlertAcknowledged()
        {
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                Raise("Unmapped");
                var link = Start(topDesk, ScomMapping, 10);
                try
                {
                    Assert.True(LinkTests.WaitFor(() => Unacknowledged() == 0 && link.Records.Values.All(records => records.Count == 0)));
                    Assert.Empty(topDesk.Incidents);
                    // With only the scom mappings loaded, the link logs that td has no mapping,
                    // and the alert is acknowledged with no incident and no pending record.
                    Assert.Contains("CONN_MAPPING_DOES_NOT_EXIST: No mapping for connection 'td', known mappings: scom", ConfigurationTests.ServiceLog());
                }
                finally
                {
                    link.Dispose();
                }
            }
        }
    }
}

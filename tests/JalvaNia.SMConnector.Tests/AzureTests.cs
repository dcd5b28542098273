/*
 * Tests the Azure Monitor connection against an in-process Azure server. Handler builds the API
 * and connection handlers with the server's URL. LinkTests.Join puts connections onto a link, and
 * a TopDeskServer is added where incidents are involved. Each test then adds or changes alerts or
 * incidents and waits, through LinkTests.WaitFor, for the link's records, the incidents or the
 * alert states to match. The tests sleep for just over a second between steps so that alerts made
 * before a step are set apart in time from those made after it. The last two tests call GetAlerts
 * on the handler directly, with no link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalvaNia.SMConnector.Connections.AzureMonitor;
using JalvaNia.SMConnector.Connections.AzureMonitor.API;
using JalvaNia.SMConnector.Connections.Common;
using JalvaNia.SMConnector.Connections.Common.API;
using JalvaNia.SMConnector.Connector.Connections.TopDesk;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.DataClasses;
using Newtonsoft.Json.Linq;
using Stubs.Servers;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class AzureTests
    {
        /// <summary>
        /// The two subscriptions differ only in their first character. Alerts placed under B, with
        /// a handler given A then B, show that a state change is tried on each subscription.
        /// </summary>
        private const string SubscriptionA = "6f9619ff-8b86-d011-b42d-00c04fc964ff";
        private const string SubscriptionB = "7f9619ff-8b86-d011-b42d-00c04fc964ff";

        /// <summary>
        /// Sets the Azure alert's State from the incident's closed flag: true gives "Closed" and
        /// false gives "Acknowledged". For example, an incident whose description changes while it
        /// stays open has closed false, so its alert becomes "Acknowledged".
        /// </summary>
        private const string AzureMapping =
            "<mappings connectorId=\"az\"><mapping><target name=\"State\" value=\"{closed}\" /><source name=\"closed\" type=\"query\" value=\"/alertProperties/closed\">"
            + "<transform original=\"true\" target=\"Closed\" /><transform original=\"false\" target=\"Acknowledged\" /></source></mapping></mappings>";

        /// <summary>
        /// The chain Service.CreateAzureConnection builds, with both endpoints on the replacement.
        /// </summary>
        private static AzureMonitorConnectionHandler Handler(AzureServer azure, string secret, params string[] subscriptions)
        {
            // Both the alerts calls and the token calls go to the one server.
            return Handler(new AzureMonitorAPIEndpoint(azure.Url), azure, secret, subscriptions);
        }

        /// <summary>
        /// The same chain with the alerts endpoint given, the token endpoint on the replacement.
        /// </summary>
        private static AzureMonitorConnectionHandler Handler(IAPIEndpoint apiEndpoint, AzureServer azure, string secret, params string[] subscriptions)
        {
            // The servers are built with client "client" and secret "secret", so the secret passed
            // here decides whether the token request succeeds.
            // WrongClientSecretIsLoggedAndGivesNoAlerts passes "wrong".
            var apiHandler = new AzureMonitorAPIHandler("tenant", "client", secret, apiEndpoint, new AzureMonitorAPIEndpoint(azure.Url));
            // Every subscription gets an empty filter and IncludeContext true. The first test
            // reads the alert's context through //Context//metric.
            return new AzureMonitorConnectionHandler(apiHandler,
                subscriptions.Select(id => new AzureSubscription { Guid = id, FilterParameters = new Dictionary<string, string>(), IncludeContext = true }).ToList(),
                new DateTimeProvider());
        }

        [Fact]
        public void PolledAlertsComeOntoTheLinkAndLaterChangesAsUpdates()
        {
            using (var azure = new AzureServer("client", "secret"))
            {
                // Both alerts exist before the connection starts. changedBefore is also
                // acknowledged then, and it must never reach the link. changedLater is changed
                // only after the new alerts, and it must arrive as an update.
                var changedLater = azure.AddAlert(SubscriptionA, "changed-later", "Sev2");
                var changedBefore = azure.AddAlert(SubscriptionA, "changed-before", "Sev2");
                azure.ChangeAlert(changedBefore, e => e["alertState"] = "Acknowledged");
                Thread.Sleep(1100);
                var connection = new AzureMonitorConnection(Handler(azure, "secret", SubscriptionA), 1, "az");
                var link = LinkTests.Join(AzureMapping, 3, connection);
                try
                {
                    Thread.Sleep(1100);
                    var critical = azure.AddAlert(SubscriptionA, "vm-down", "Sev1", new JObject { ["condition"] = new JObject { ["metric"] = "Percentage CPU" } });
                    var warning = azure.AddAlert(SubscriptionA, "cpu-high", "Sev3");
                    var informational = azure.AddAlert(SubscriptionA, "note", "Sev4");
                    Thread.Sleep(1100);
                    azure.ChangeAlert(changedLater, e => e["alertState"] = "Acknowledged");

                    // Rereads the connection's records on every call, copying them first, so each
                    // check sees the current state.
                    List<Alert> Alerts() => link.Records[connection].ToList().Select(r => r.Alert).ToList();
                    // Waits until each of the three new alerts is on the link as a new alert and
                    // changedLater is on it as an update. The assert fails if WaitFor gives up.
                    Assert.True(LinkTests.WaitFor(() => new[] { critical, warning, informational }.All(id => Alerts().Any(a => a.AlertId == id && !a.IsUpdate))
                                                        && Alerts().Any(a => a.AlertId == changedLater && a.IsUpdate)));

                    var alert = Alerts().First(a => a.AlertId == critical);
                    Assert.Equal("vm-down", alert.Name);
                    // Sev1 maps to CRITICAL, Sev3 to WARNING and Sev4 to INFORMATIONAL.
                    Assert.Equal(Severity.CRITICAL, alert.Severity);
                    Assert.Equal(Severity.WARNING, Alerts().First(a => a.AlertId == warning).Severity);
                    Assert.Equal(Severity.INFORMATIONAL, Alerts().First(a => a.AlertId == informational).Severity);
                    Assert.Equal("vm-down-host", alert.Source);
                    Assert.EndsWith("/providers/vm/vm-down-host", alert.Path);
                    Assert.Equal("Percentage CPU", alert.RunQuery("//Context//metric"));
                    Assert.DoesNotContain(Alerts(), a => a.AlertId == changedBefore);
                    // Takes the count, then lets more than two seconds of further polling pass. An
                    // unchanged count shows that no alert was added to the link a second time.
                    var count = Alerts().Count;
                    Thread.Sleep(2500);
                    Assert.Equal(count, Alerts().Count);
                }
                finally
                {
                    link.Dispose();
                }
            }
        }

        [Fact]
        public void NewAzureAlertsBecomeIncidentsAndLeaveTheLink()
        {
            using (var azure = new AzureServer("client", "secret"))
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                var connection = new AzureMonitorConnection(Handler(azure, "secret", SubscriptionA), 1, "az");
                // The TOPdesk mapping and the Azure mapping are joined into one mappings text, so
                // both connections have a mapping on the link.
                var link = LinkTests.Join(ScomTopDeskTests.TopDeskMapping + AzureMapping, 3, connection,
                    new TopDeskConnection(1, new TopDeskV1_0_0ConnectionHandler("app-pass", "api", topDesk.Url), "td"));
                try
                {
                    Thread.Sleep(1100);
                    var ids = new[] { azure.AddAlert(SubscriptionA, "vm-down", "Sev0"), azure.AddAlert(SubscriptionA, "disk-full", "Sev2") };

                    Assert.True(LinkTests.WaitFor(() => topDesk.Incidents.Count == 2));
                    // Each incident's external number is the id of the Azure alert it came from,
                    // and its brief description is that alert's name.
                    Assert.Equal(ids.OrderBy(i => i), topDesk.Incidents.Select(i => (string)i["externalNumber"]).OrderBy(i => i));
                    Assert.Equal(new[] { "disk-full", "vm-down" }, topDesk.Incidents.Select(i => (string)i["briefDescription"]).OrderBy(i => i));
                    // Once the incidents exist, the records drain from every connection on the
                    // link. The later count of 2 shows that no incident was made twice.
                    Assert.True(LinkTests.WaitFor(() => link.Records.Values.All(records => records.Count == 0)));
                    Thread.Sleep(2500);
                    Assert.Equal(2, topDesk.Incidents.Count);
                }
                finally
                {
                    link.Dispose();
                }
            }
        }

        [Fact]
        public void TopDeskChangeSetsTheAlertStateTryingEachSubscription()
        {
            using (var azure = new AzureServer("client", "secret"))
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                var closed = azure.AddAlert(SubscriptionB, "vm-down", "Sev0");
                var acknowledged = azure.AddAlert(SubscriptionB, "disk-full", "Sev2");
                // Makes one TOPdesk incident for each alert ahead of time, linked by
                // externalNumber, and keeps the incident numbers in the same order as the alerts.
                var incidents = new[] { closed, acknowledged }.Select(id => (string)topDesk.AddIncident(new JObject { ["externalNumber"] = id, ["briefDescription"] = "x" })["number"]).ToList();
                var link = LinkTests.Join(AzureMapping, 3,
                    new AzureMonitorConnection(Handler(azure, "secret", SubscriptionA, SubscriptionB), 3600, "az"),
                    new TopDeskConnection(1, new TopDeskV1_0_0ConnectionHandler("app-pass", "api", topDesk.Url), "td"));
                try
                {
                    Thread.Sleep(1100);
                    // Closing the first incident maps to "Closed". The second is changed only in
                    // its description, stays open and so maps to "Acknowledged".
                    topDesk.ChangeIncident(incidents[0], i => i["closed"] = true);
                    topDesk.ChangeIncident(incidents[1], i => i["briefDescription"] = "seen");

                    Assert.True(LinkTests.WaitFor(() => azure.AlertState(closed) == "Closed" && azure.AlertState(acknowledged) == "Acknowledged"));
                    Assert.True(LinkTests.WaitFor(() => link.Records.Values.All(records => records.Count == 0)));
                }
                finally
                {
                    link.Dispose();
                }
            }
        }

        /// <summary>
        /// The replacement's alerts endpoint, which a test can take down or whose replies it can change.
        /// </summary>
        private class Endpoint : IAPIEndpoint
        {
            private readonly AzureMonitorAPIEndpoint endpoint;
            public bool Down;
            /// <summary>
            /// The default leaves replies as they are.
            /// </summary>
            public Action<JObject> Change = reply => { };

            public Endpoint(string url)
            {
                endpoint = new AzureMonitorAPIEndpoint(url);
            }

            public async Task<JObject> TrySendAsync(IAPICall apiCall)
            {
                if (Down)
                {
                    throw new HttpClientTimeoutOrCanceledException();
                }
                var reply = await endpoint.TrySendAsync(apiCall);
                Change(reply);
                return reply;
            }
        }

        [Fact]
        public void FailedPollIsFetchedAgainAndAnUpdateWithoutModifiedTimeIsKept()
        {
            using (var azure = new AzureServer("client", "secret"))
            {
                var endpoint = new Endpoint(azure.Url);
                var handler = Handler(endpoint, azure, "secret", SubscriptionA);
                Thread.Sleep(1100);
                var id = azure.AddAlert(SubscriptionA, "vm-down", "Sev0");
                Thread.Sleep(1100);

                // The poll that fails returns nothing. The next poll, with the endpoint up, still
                // returns the alert as new, so an alert is not lost when its first poll fails.
                endpoint.Down = true;
                Assert.Empty(handler.GetAlerts());
                endpoint.Down = false;
                var alert = handler.GetAlerts().Single();
                Assert.Equal(id, alert.AlertId);
                Assert.False(alert.IsUpdate);

                azure.ChangeAlert(id, e => e["alertState"] = "Acknowledged");
                // Strips lastModifiedDateTime from the essentials of every alert in the reply. The
                // acknowledged alert must still come back as an update without it.
                endpoint.Change = reply => reply["value"].ToList().ForEach(a => ((JObject)a["properties"]["essentials"]).Remove("lastModifiedDateTime"));
                alert = handler.GetAlerts().Single();
                Assert.Equal(id, alert.AlertId);
                Assert.True(alert.IsUpdate);
            }
        }

        [Fact]
        public void WrongClientSecretIsLoggedAndGivesNoAlerts()
        {
            using (var azure = new AzureServer("client", "secret"))
            {
                var handler = Handler(azure, "wrong", SubscriptionA);
                Thread.Sleep(1100);
                azure.AddAlert(SubscriptionA, "vm-down", "Sev0");

                // A failed token request yields an empty result instead of an exception. The
                // failure is written to the shared service log, with the subscription id in the
                // entry.
                Assert.Empty(handler.GetAlerts());
                Assert.Contains($"CONN_AZUREMONITOR_API_AUTHENTICATION_ERROR: Azure Monitor authentication failed for subscription '{SubscriptionA}'", ConfigurationTests.ServiceLog());
            }
        }
    }
}

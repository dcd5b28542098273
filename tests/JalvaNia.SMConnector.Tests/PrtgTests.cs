/*
 * Runs PRTG connections against stub PRTG and TOPdesk servers. One test loads a link through the
 * service configuration and posts webhook bodies to the connection's port: a sensor id becomes a
 * TOPdesk incident, and a body that is not an id is refused. Another test checks that an
 * unreachable PRTG server fails handler construction and that sensor times are read the same under
 * a Dutch culture. The last test changes TOPdesk incidents and expects only the closed one to
 * acknowledge its sensor with the mapped message. Each link's records must drain to empty once
 * processing ends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using JalvaNia.SMConnector.Connections.Prtg;
using JalvaNia.SMConnector.Connections.Prtg.API;
using JalvaNia.SMConnector.Connections.Prtg.Exceptions;
using JalvaNia.SMConnector.Connector.Connections.TopDesk;
using JalvaNia.SMConnector.Core.Connector;
using Newtonsoft.Json.Linq;
using Stubs.Servers;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class PrtgTests
    {
        /// <summary>
        /// On the TOPdesk side, Request combines the alert's Severity property, the Status from the
        /// context document and the Source property.
        /// </summary>
        private const string TopDeskMapping =
            "<mappings connectorId=\"td\">"
            + "<mapping><target name=\"BriefDescription\" value=\"{name}\" /><source name=\"name\" type=\"property\" value=\"Name\" /></mapping>"
            + "<mapping><target name=\"Request\" value=\"{severity}: {status} on {device}\" /><source name=\"severity\" type=\"property\" value=\"Severity\" />"
            + "<source name=\"status\" type=\"query\" value=\"/alertProperties/Status\" /><source name=\"device\" type=\"property\" value=\"Source\" /></mapping>"
            + "</mappings>";

        /// <summary>
        /// On the PRTG side, Acknowledge becomes yes only when the context value closed is true,
        /// and the message carries the TOPdesk number read from TicketId.
        /// </summary>
        private const string PrtgMapping =
            "<mappings connectorId=\"prtg\">"
            + "<mapping><target name=\"Acknowledge\" value=\"{closed}\" /><source name=\"closed\" type=\"query\" value=\"/alertProperties/closed\"><transform original=\"true\" target=\"yes\" /></source></mapping>"
            + "<mapping><target name=\"AcknowledgeMessage\" value=\"Closed in TOPdesk as {number}\" /><source name=\"number\" type=\"property\" value=\"TicketId\" /></mapping>"
            + "</mappings>";

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port; the port is read back
        /// and the listener is released so the code under test can bind it.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Two sensors that are Down: 2001 Ping on web01 with priority 5, and 2002 Disk on db01
        /// with priority 3.
        /// </summary>
        private static PrtgServer Prtg()
        {
            var prtg = new PrtgServer("prtgadmin", "hash");
            prtg.SetSensor(new JObject { ["objid"] = 2001, ["name"] = "Ping", ["device"] = "web01", ["priority"] = 5, ["status"] = "Down", ["message"] = "Timeout", ["active"] = true });
            prtg.SetSensor(new JObject { ["objid"] = 2002, ["name"] = "Disk", ["device"] = "db01", ["priority"] = 3, ["status"] = "Down", ["message"] = "Full", ["active"] = true });
            return prtg;
        }

        /// <summary>
        /// The 90-second timeout is longer than the delay the webhook test expects before an
        /// answer; reading Result blocks until the response arrives.
        /// </summary>
        private static HttpResponseMessage Post(int port, string body)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) })
            {
                return client.PostAsync($"http://127.0.0.1:{port}/", new StringContent(body)).Result;
            }
        }

        [Fact]
        public void WebhookSensorBecomesAnIncidentAndNoNumberIsRefused()
        {
            using (var prtg = Prtg())
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                var folder = ConfigurationTests.Folder();
                File.WriteAllText(Path.Combine(folder, "mapping.xml"), $"<mappingConfiguration>{TopDeskMapping}{PrtgMapping}</mappingConfiguration>");
                var port = FreePort();
                var links = $"<link id=\"7\" mappingFile=\"{folder}/mapping.xml\">"
                    + $"<connection id=\"prtg\" connectionType=\"PRTG\" server=\"{prtg.Url}\" user=\"prtgadmin\" password=\"hash\" port=\"{port}\" />"
                    + $"<connection id=\"td\" connectionType=\"TOPdesk\" server=\"{topDesk.Url}\" user=\"api\" password=\"app-pass\" />"
                    + "</link>";
                // The first load moves the passwords into securePassword, the second builds the link.
                var service = ConfigurationTests.Reload(folder, links);
                // Passing the service from the first load makes this second load reuse it, rather
                // than start a new one.
                ConfigurationTests.Reload(folder, null, service);
                try
                {
                    // A body that does not parse as a sensor id gets 400 and a
                    // CONN_PRTG_REQUEST_INVALID line in the service log.
                    Assert.Equal(HttpStatusCode.BadRequest, Post(port, "not-a-sensor").StatusCode);
                    Assert.Contains("CONN_PRTG_REQUEST_INVALID: PRTG notification 'not-a-sensor' is not a sensor id", ConfigurationTests.ServiceLog());

                    var started = DateTime.Now;
                    // The test expects a valid sensor id to be answered with OK only after 29 to
                    // 60 seconds.
                    Assert.Equal(HttpStatusCode.OK, Post(port, "2001").StatusCode);
                    Assert.InRange((DateTime.Now - started).TotalSeconds, 29, 60);

                    Assert.True(LinkTests.WaitFor(() => topDesk.Incidents.Count == 1));
                    var incident = topDesk.Incidents.Single();
                    Assert.Equal("2001", (string)incident["externalNumber"]);
                    Assert.Equal("Ping", (string)incident["briefDescription"]);
                    // Priority 5 appears as CRITICAL in Severity, and the sensor status Down and
                    // device web01 fill the rest of the Request format.
                    Assert.Equal("CRITICAL: Down on web01", (string)incident["request"]);
                    // After the incident is created, every record list of the service's single
                    // link must drain to empty.
                    Assert.True(LinkTests.WaitFor(() => ConfigurationTests.Links(service).Single().Records.Values.All(records => records.Count == 0)));
                }
                finally
                {
                    service.Dispose();
                }
            }
        }

        [Fact]
        public void UnreachablePrtgFailsTheStartAndSensorTimesAreReadInAnyCulture()
        {
            // Nothing listens on a freshly freed port, so constructing the connection handler must
            // throw APIExecuteException.
            var unreachable = new PrtgAPIHandler(new PrtgAPIEndpoint($"http://127.0.0.1:{FreePort()}/", null, "prtgadmin", "hash"));
            Assert.Throws<APIExecuteException>(() => new PrtgConnectionHandler(unreachable, FreePort()));

            using (var prtg = Prtg())
            {
                // The fractional raw value must convert the same way under nl-NL, where the
                // decimal separator is a comma; the old culture is restored in finally so later
                // tests keep theirs.
                prtg.SetSensor(new JObject { ["objid"] = 2003, ["name"] = "Ping", ["status"] = "Down", ["lastup_raw"] = 43831.5 });
                var culture = CultureInfo.CurrentCulture;
                CultureInfo.CurrentCulture = new CultureInfo("nl-NL");
                try
                {
                    using (var handler = new PrtgConnectionHandler(new PrtgAPIHandler(new PrtgAPIEndpoint(prtg.Url, null, "prtgadmin", "hash")), FreePort()))
                    {
                        Assert.Equal("01/01/2020 12:00:00", handler.GetSensorInformation(2003).RunQuery("/alertProperties/LastupUtc"));
                    }
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                }
            }
        }

        [Fact]
        public void TopDeskChangeAcknowledgesTheSensorWithTheMappedMessage()
        {
            using (var prtg = Prtg())
            using (var topDesk = new TopDeskServer("api", "app-pass"))
            {
                // Each incident's externalNumber matches a sensor id, so a change to the incident
                // can be traced back to its sensor.
                var closed = (string)topDesk.AddIncident(new JObject { ["externalNumber"] = "2001" })["number"];
                var open = (string)topDesk.AddIncident(new JObject { ["externalNumber"] = "2002" })["number"];
                var link = LinkTests.Join(TopDeskMapping + PrtgMapping, 8,
                    new PrtgConnection(new PrtgConnectionHandler(new PrtgAPIHandler(new PrtgAPIEndpoint(prtg.Url, null, "prtgadmin", "hash")), FreePort()), "prtg"),
                    new TopDeskConnection(1, new TopDeskV1_0_0ConnectionHandler("app-pass", "api", topDesk.Url), "td"));
                try
                {
                    Thread.Sleep(1100);
                    topDesk.ChangeIncident(closed, i => i["closed"] = true);
                    topDesk.ChangeIncident(open, i => i["request"] = "looking into it");

                    // Closing the first incident turns closed true into Acknowledge yes, with the
                    // message built from its number; PRTG then shows the status Down
                    // (Acknowledged).
                    Assert.True(LinkTests.WaitFor(() => (string)prtg.Sensor(2001)["message"] == $"Closed in TOPdesk as {closed}"));
                    Assert.Equal("Down (Acknowledged)", (string)prtg.Sensor(2001)["status"]);
                    Assert.True(LinkTests.WaitFor(() => link.Records.Values.All(records => records.Count == 0)));
                    // The second incident only changed its request, which gives no yes for
                    // Acknowledge, so sensor 2002 stays Down.
                    Assert.Equal("Down", (string)prtg.Sensor(2002)["status"]);
                }
                finally
                {
                    link.Dispose();
                }
            }
        }
    }
}

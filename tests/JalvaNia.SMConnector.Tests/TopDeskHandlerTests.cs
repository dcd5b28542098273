using System;
using System.Linq;
using JalvaNia.SMConnector.Connections.TopDesk.Exceptions;
using JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization;
using JalvaNia.SMConnector.Connector.Connections.TopDesk;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.Exceptions;
using Newtonsoft.Json.Linq;
using Stubs.Servers;
using Xunit;
using Record = JalvaNia.SMConnector.Core.DataClasses.Record;

namespace JalvaNia.SMConnector.Tests
{
    public class TopDeskHandlerTests
    {
        private static Record Record(string alertId, string ticketId = null)
        {
            return new Record(new Alert { AlertId = alertId, TicketId = ticketId }, null);
        }

        private static Exception Inner(Action action)
        {
            var exception = Assert.ThrowsAny<Exception>(action);
            return exception is AggregateException aggregate ? aggregate.InnerException : exception;
        }

        [Fact]
        public void CreateTicketMakesAnIncidentAndGivesTheAlertItsNumber()
        {
            using (var server = new TopDeskServer("api", "app-pass"))
            {
                var handler = new TopDeskV1_0_0ConnectionHandler("app-pass", "api", server.Url);
                var request = new TOPdeskCreateTicketRequest
                {
                    Caller = new Caller { DynamicName = "Monitoring" },
                    BriefDescription = "Disk full",
                    Request = "Disk C: on web01 is full",
                    ExternalNumber = "alert-1",
                    Costs = 12.5f,
                    OptionalFields1 = new OptionalFields { Searchlist0 = new Reference(ReferenceType.name, "Server room") }
                };

                var record = handler.CreateTicket(request, Record("alert-1")).Result;

                var incident = server.Incidents.Single();
                Assert.Equal((string)incident["number"], record.Alert.TicketId);
                Assert.Equal("Disk full", (string)incident["briefDescription"]);
                Assert.Equal("Disk C: on web01 is full", (string)incident["request"]);
                Assert.Equal("Monitoring", (string)incident["caller"]["dynamicName"]);
                Assert.Equal("alert-1", (string)incident["externalNumber"]);
                Assert.Equal(12.5, (double)incident["costs"]);
                Assert.Equal(new JObject { ["name"] = "Server room" }, incident["optionalFields1"]["searchlist0"]);
                Assert.IsType<TicketAlreadyExistsException>(Inner(() => handler.CreateTicket(request, Record("alert-2", "I 0001")).Wait()));
                Assert.Single(server.Incidents);
            }
        }

        [Fact]
        public void UpdateFindsTheOpenIncidentByExternalNumberAndChangesIt()
        {
            using (var server = new TopDeskServer("api", "app-pass"))
            {
                var handler = new TopDeskV1_0_0ConnectionHandler("app-pass", "api", server.Url);
                server.AddIncident(new JObject { ["externalNumber"] = "alert-1", ["request"] = "old", ["closed"] = true });
                var open = server.AddIncident(new JObject { ["externalNumber"] = "alert-1", ["request"] = "old" });
                Assert.Null(handler.GetTicketByExternalNumber("alert-9").Result);

                var found = handler.GetTicketByExternalNumber("alert-1").Result;
                Assert.Equal((string)open["number"], (string)found["number"]);

                var record = Record("alert-1", (string)found["number"]);
                handler.UpdateTicket(new TOPdeskCreateTicketRequest { Request = "new" }, record).Wait();
                Assert.Equal("new", (string)server.Incidents.Single(i => (string)i["number"] == record.Alert.TicketId)["request"]);

                Assert.Same(record, handler.UpdateTicket(new TOPdeskCreateTicketRequest { Request = "new" }, record).Result);
            }
        }

        [Fact]
        public void GetTicketsSinceReadsEveryPage()
        {
            using (var server = new TopDeskServer("api", "app-pass"))
            {
                for (var i = 0; i < 105; i++)
                {
                    server.AddIncident(new JObject { ["briefDescription"] = $"incident {i}" });
                }
                var handler = new TopDeskV1_0_0ConnectionHandler("app-pass", "api", server.Url);

                var incidents = handler.GetTicketsSince(DateTime.Now.AddMinutes(-1)).Result;

                Assert.Equal(105, incidents.Select(i => (string)i["number"]).Distinct().Count());
                Assert.Empty(handler.GetTicketsSince(DateTime.Now.AddDays(2)).Result);
            }
        }

        [Fact]
        public void OperatorLoginFetchesOneTokenAndUsesIt()
        {
            using (var server = new TopDeskServer("operator", "op-pass"))
            {
                var handler = new TopDeskV1_0_0ConnectionHandler("op-pass", "operator", server.Url, false);

                handler.GetTicketsSince(DateTime.Now).Wait();
                handler.CreateTicket(new TOPdeskCreateTicketRequest { BriefDescription = "x" }, Record("alert-1")).Wait();

                Assert.Equal(1, server.Logins);
                Assert.Single(server.Incidents);
                handler.Dispose();
            }
        }

        [Fact]
        public void ErrorsBecomeTheNamedExceptions()
        {
            using (var server = new TopDeskServer("api", "app-pass"))
            {
                var wrong = new TopDeskV1_0_0ConnectionHandler("wrong", "api", server.Url);
                var poll = Inner(() => wrong.GetTicketsSince(DateTime.Now).Wait());
                Assert.IsType<RequestFailedException>(poll);
                Assert.Equal("Invalid username or password", poll.Message);
                var create = Inner(() => wrong.CreateTicket(new TOPdeskCreateTicketRequest(), Record("a")).Wait());
                Assert.IsType<RecordProcessingException>(create);
                Assert.IsType<RequestFailedException>(create.InnerException);
                Assert.Equal("Invalid username or password", create.InnerException.Message);

                var login = Inner(() => new TopDeskV1_0_0ConnectionHandler("wrong", "operator", server.Url, false).GetTicketsSince(DateTime.Now).Wait());
                Assert.IsType<ConnectionAuthenticationException>(login);
                Assert.Equal("Invalid username or password", login.Message);

                var handler = new TopDeskV1_0_0ConnectionHandler("app-pass", "api", server.Url);
                var update = Inner(() => handler.UpdateTicket(new TOPdeskCreateTicketRequest { Request = "x" }, Record("a", "I 9999 999")).Wait());
                Assert.IsType<RecordProcessingException>(update);
                Assert.IsType<InvalidRequestException>(update.InnerException);
                Assert.IsType<RecordProcessingException>(Inner(() => handler.UpdateTicket(new TOPdeskCreateTicketRequest { Request = "x" }, Record("a")).Wait()));
            }
        }
    }
}

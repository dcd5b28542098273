/*
 * Loads mapping sets for connector id m through a Link and applies them to a sample alert and a
 * TOPdesk create-ticket request. Each source reads either an alert property or an XPath query on
 * the alert's context document. A source can also be cut with a regex, shifted into a time zone,
 * or replaced by the first matching transform. Targets can apply their own regex, be skipped when
 * empty, name nested fields with dots, or be limited to updates. AlertToTicket returns whether it
 * changed the ticket.
 */
using System;
using System.Xml;
using JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.DataClasses;
using JalvaNia.SMConnector.Core.DataClasses.Mapping;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class MappingTests
    {
        /// <summary>
        /// The link is disposed as soon as the lookup returns, and every test here goes on using
        /// the returned Mappings object after that.
        /// </summary>
        private static Mappings<object> Load(string mappings)
        {
            using (var link = new Link(LinkTests.MappingFile($"<mappings connectorId=\"m\">{mappings}</mappings>")))
            {
                return link.Mappings["m"];
            }
        }

        /// <summary>
        /// The context document supplies Host, Raised and State for queries. Description abc42x
        /// holds a digit run for regex sources, and Source web01.example has a lowercase prefix for
        /// the target regex.
        /// </summary>
        private static Alert Alert()
        {
            var context = new XmlDocument();
            context.LoadXml("<alertProperties><Host>web01</Host><Raised>2026-12-13 13:05:00</Raised><State>Closed</State></alertProperties>");
            return new Alert { AlertId = "a-1", Name = "Disk full", Description = "abc42x", Source = "web01.example", Context = context };
        }

        [Fact]
        public void PropertyAndQuerySourcesWithRegexAndTimeZoneFillTheFormat()
        {
            var mappings = Load(
                "<mapping><target name=\"BriefDescription\" value=\"{name} on {host}: {number}\" />"
                + "<source name=\"name\" type=\"property\" value=\"Name\" />"
                + "<source name=\"host\" type=\"query\" value=\"/alertProperties/Host\" />"
                + "<source name=\"number\" type=\"property\" value=\"Description\" regex=\"\\d+\" /></mapping>"
                + "<mapping><target name=\"Request\" value=\"{raised}|{missing}\" />"
                + "<source name=\"raised\" type=\"query\" value=\"//Raised\" timeZone=\"Europe/Amsterdam\" />"
                + "<source name=\"missing\" type=\"property\" value=\"NoSuchField\" /></mapping>");
            var ticket = new TOPdeskCreateTicketRequest();

            // Traced: Name gives Disk full, the Host query gives web01, and regex \d+ on abc42x
            // gives 42, so the result is "Disk full on web01: 42". Raised 13:05 converted to the
            // Amsterdam zone gives 14:05, and the unknown property NoSuchField gives an empty
            // string after the pipe.
            Assert.True(mappings.AlertToTicket(Alert(), ticket));

            Assert.Equal("Disk full on web01: 42", ticket.BriefDescription);
            Assert.Equal("12/13/2026 14:05:00|", ticket.Request);
            // Applying the same alert again changes nothing, so AlertToTicket returns false.
            Assert.False(mappings.AlertToTicket(Alert(), ticket));
        }

        [Fact]
        public void FirstMatchingTransformWinsAndNoMatchGivesEmpty()
        {
            // Transforms on a source are tried in order and the first match wins. With the regex
            // ^Clo listed first, Closed becomes closed-by-regex; with the literal original first,
            // it becomes closed. When no transform matches, the value is empty, so Request is [].
            // A regex transform may match only part of the value, here 42 in abc42x. An original
            // is compared literally, so {full} is not read as a placeholder.
            var mappings = Load(
                "<mapping><target name=\"Status\" value=\"{state}\" /><source name=\"state\" type=\"query\" value=\"//State\">"
                + "<transform regex=\"^Clo\" target=\"closed-by-regex\" /><transform original=\"Closed\" target=\"closed\" /></source></mapping>"
                + "<mapping><target name=\"Action\" value=\"{state}\" /><source name=\"state\" type=\"query\" value=\"//State\">"
                + "<transform original=\"Closed\" target=\"closed\" /><transform regex=\"^Clo\" target=\"closed-by-regex\" /></source></mapping>"
                + "<mapping><target name=\"Request\" value=\"[{state}]\" /><source name=\"state\" type=\"query\" value=\"//State\">"
                + "<transform original=\"Open\" target=\"open\" /></source></mapping>"
                + "<mapping><target name=\"BriefDescription\" value=\"{number}\" /><source name=\"number\" type=\"property\" value=\"Description\">"
                + "<transform regex=\"\\d{2}\" target=\"two digits\" /></source></mapping>"
                + "<mapping><target name=\"FeedbackMessage\" value=\"{name}\" /><source name=\"name\" type=\"property\" value=\"Name\">"
                + "<transform original=\"{full}\" target=\"braces\" /></source></mapping>");
            var ticket = new TOPdeskCreateTicketRequest();
            var alert = Alert();
            alert.Name = "{full}";

            mappings.AlertToTicket(alert, ticket);

            Assert.Equal("closed-by-regex", ticket.Status);
            Assert.Equal("closed", ticket.Action);
            Assert.Equal("[]", ticket.Request);
            Assert.Equal("two digits", ticket.BriefDescription);
            Assert.Equal("braces", ticket.FeedbackMessage);
        }

        [Fact]
        public void TargetRegexSkipIfEmptyAndDottedTargets()
        {
            var mappings = Load(
                "<mapping><target name=\"BriefDescription\" value=\"{host}\" regex=\"^[a-z]+\" /><source name=\"host\" type=\"property\" value=\"Source\" /></mapping>"
                + "<mapping><target name=\"Request\" value=\"{x}\" skipIfEmpty=\"true\" /><source name=\"x\" type=\"query\" value=\"//Nothing\" /></mapping>"
                + "<mapping><target name=\"Caller.DynamicName\" value=\"Monitoring {host}\" /><source name=\"host\" type=\"query\" value=\"//Host\" /></mapping>"
                + "<mapping><target name=\"Caller.NoSuchField\" value=\"x\" /></mapping>");
            // Request starts as kept, which shows that skipIfEmpty leaves the field alone when
            // //Nothing finds no node.
            var ticket = new TOPdeskCreateTicketRequest { Request = "kept" };

            mappings.AlertToTicket(Alert(), ticket);

            // The target regex ^[a-z]+ keeps only web from web01.example. The Caller.NoSuchField
            // mapping runs without throwing, since the test gets this far.
            Assert.Equal("web", ticket.BriefDescription);
            Assert.Equal("kept", ticket.Request);
            Assert.Equal("Monitoring web01", ticket.Caller.DynamicName);
        }

        [Fact]
        public void OnlyApplyOnUpdateMappingsRunForAnUpdate()
        {
            var mappings = Load(
                "<mapping><target name=\"BriefDescription\" value=\"{name}\" /><source name=\"name\" type=\"property\" value=\"Name\" /></mapping>"
                + "<mapping applyOnUpdate=\"true\"><target name=\"Request\" value=\"{name}\" /><source name=\"name\" type=\"property\" value=\"Name\" /></mapping>");
            var ticket = new TOPdeskCreateTicketRequest();

            // With the update flag set, only the mapping marked applyOnUpdate runs, so
            // BriefDescription stays null while Request gets Disk full.
            Assert.True(mappings.AlertToTicket(Alert(), ticket, true));

            Assert.Null(ticket.BriefDescription);
            Assert.Equal("Disk full", ticket.Request);
        }
    }
}

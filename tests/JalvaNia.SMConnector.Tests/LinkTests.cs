/*
 * Checks how a Link loads its mapping file. Mappings are keyed by connector id, a file rewritten
 * while the link lives is reloaded, and malformed or incomplete files throw at construction. A
 * file that stays broken after a reload makes the link drop its observers and log an unload event.
 * MappingFile, WaitFor and Join are shared helpers used by the mapping, PRTG and SCOM tests, which
 * write their own mappings through them.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using JalvaNia.SMConnector.Connector.Connections.TopDesk;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Core.Exceptions;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class LinkTests
    {
        /// <summary>
        /// Wraps the given mappings elements in one mappingConfiguration root and writes them to
        /// mapping.xml in the folder returned by ConfigurationTests.Folder, then returns that path.
        /// </summary>
        internal static string MappingFile(string mappings)
        {
            var file = Path.Combine(ConfigurationTests.Folder(), "mapping.xml");
            File.WriteAllText(file, $"<mappingConfiguration>{mappings}</mappingConfiguration>");
            return file;
        }

        /// <summary>
        /// Checks the condition every 100 ms until it holds or the deadline passes, then checks it
        /// once more so a change at the last moment still counts; callers assert on the returned
        /// value.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Subscribes the connections to a new Link and starts their polling, as
        /// Service.TryCreateConnection does.
        /// </summary>
        internal static Link Join(string mappings, int id, params Connection[] connections)
        {
            var link = new Link(MappingFile(mappings), id);
            foreach (var connection in connections)
            {
                connection.Subscribe(link);
                connection.StartPolling();
            }
            return link;
        }

        /// <summary>
        /// The smallest mapping set the link accepts: one mapping with a constant target value and
        /// no sources, with {0} replaced by the connector id.
        /// </summary>
        private const string Constant = "<mappings connectorId=\"{0}\"><mapping><target name=\"BriefDescription\" value=\"x\" /></mapping></mappings>";

        [Fact]
        public void MappingsAreKeyedByConnectorIdAndReloadedOnChange()
        {
            var file = MappingFile(string.Format(Constant, "a") + string.Format(Constant, "b"));
            using (var link = new Link(file, 5))
            {
                // Keys come back in file order, a before b.
                Assert.Equal(new[] { "a", "b" }, link.Mappings.Keys);

                // Rewriting the file while the link is open triggers a reload, so the test waits
                // for key c and then checks that a and b are gone.
                File.WriteAllText(file, $"<mappingConfiguration>{string.Format(Constant, "c")}</mappingConfiguration>");

                Assert.True(WaitFor(() => link.Mappings.ContainsKey("c")));
                Assert.Single(link.Mappings);
            }
        }

        [Fact]
        public void MalformedOrInvalidMappingFileIsRefused()
        {
            // An unclosed element fails in XML deserialization with InvalidOperationException.
            // Three cases each give MappingMalformedException: a mappings element with no mapping,
            // a {host} placeholder with no matching source, and a source of type none.
            Assert.Throws<InvalidOperationException>(() => new Link(MappingFile("<mappings connectorId=\"a\"><mapping>")));
            Assert.Throws<MappingMalformedException>(() => new Link(MappingFile("<mappings connectorId=\"a\" />")));
            Assert.Throws<MappingMalformedException>(() => new Link(MappingFile("<mappings connectorId=\"a\"><mapping><target name=\"BriefDescription\" value=\"{host}\" /></mapping></mappings>")));
            Assert.Throws<MappingMalformedException>(() => new Link(MappingFile("<mappings connectorId=\"a\"><mapping><target name=\"BriefDescription\" value=\"{host}\" /><source name=\"host\" type=\"none\" value=\"Source\" /></mapping></mappings>")));
            // A path that does not exist fails at construction with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new Link(MappingFile(string.Empty) + ".missing"));
        }

        [Fact]
        public void MappingFileThatStaysBrokenDisposesTheLink()
        {
            var file = MappingFile(string.Format(Constant, "a"));
            var link = new Link(file, 6);
            // A connection with a null handler is enough here, since it only needs to appear in
            // the link's private observers list, which is read by reflection below.
            new TopDeskConnection(0, null, "a").Subscribe(link);
            var observers = (IList)ConfigurationTests.Field(link, "observers");
            Assert.Single(observers);

            // The unterminated document makes the reload fail; the link must then empty its
            // observers and write LINK_UNLOAD_MAPPING_EXCEPTION to the service log.
            File.WriteAllText(file, "<mappingConfiguration><mappings");

            Assert.True(WaitFor(() => observers.Count == 0));
            Assert.Contains("LINK_UNLOAD_MAPPING_EXCEPTION: Link '6' could not reload mapping file", ConfigurationTests.ServiceLog());
        }
    }
}

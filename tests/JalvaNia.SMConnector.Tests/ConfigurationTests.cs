/*
 * Tests how the service loads its configuration. Reload writes a config file into a fresh temp
 * folder, points Service's private configurationBase at it and calls the private ReloadConfig
 * through reflection. Field then reads private state such as the links, their observers, the
 * parsed section and the connection handlers' fields. ServiceLog reads the static service log that
 * every test shares, so checks look for an entry anywhere in it, or only past a length recorded
 * earlier. AzureTests uses ServiceLog too.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using JalvaNia.SMConnector.Configuration;
using JalvaNia.SMConnector.Connections.AzureMonitor;
using JalvaNia.SMConnector.Connections.Scom;
using JalvaNia.SMConnector.Connector.Connections.TopDesk;
using JalvaNia.SMConnector.Core.Connector;
using Xunit;

namespace JalvaNia.SMConnector.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Connector "td" gets one mapping that sets BriefDescription to the fixed value "x". That
        /// is enough for a link to be built.
        /// </summary>
        private const string Mapping = "<mappingConfiguration><mappings connectorId=\"td\"><mapping><target name=\"BriefDescription\" value=\"x\" /></mapping></mappings></mappingConfiguration>";

        internal static string Folder()
        {
            // A new folder on each call keeps config files from different tests apart.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static object Field(object target, string name)
        {
            // Finds instance fields, public or not, on the object's runtime type. If there is no
            // such field, GetField gives null and the GetValue call throws. If the field holds
            // null, InvalidOperationException is thrown with the field's name.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy).GetValue(target)
                   ?? throw new InvalidOperationException(name);
        }

        /// <summary>
        /// Runs the service's own ReloadConfig on a config file holding the given links.
        /// </summary>
        internal static Service Reload(string folder, string links, Service service = null)
        {
            var file = Path.Combine(folder, "test.config");
            // With links null, the file is loaded as it stands. This is used for a second load and
            // to reread a file the service has rewritten.
            if (links != null)
            {
                Write(file, links);
            }
            // Passing an existing service reloads that same instance, so its links from the last
            // load are replaced.
            service = service ?? new Service();
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
            // The field is set before ReloadConfig runs. ReloadConfig gets false so that it works
            // on this mapped file.
            typeof(Service).GetField("configurationBase", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, configuration);
            typeof(Service).GetMethod("ReloadConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { false });
            return service;
        }

        private static void Write(string file, string links)
        {
            // Declares the applicationConfiguration section with its type in the
            // JalvaNia.SMConnector assembly, and wraps the given links in a connectorConfiguration
            // at log level INFO.
            File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>"
                + "<section name=\"applicationConfiguration\" type=\"JalvaNia.SMConnector.Configuration.ApplicationConfiguration, JalvaNia.SMConnector\" />"
                + $"</configSections><applicationConfiguration><connectorConfiguration logLevel=\"INFO\">{links}</connectorConfiguration></applicationConfiguration></configuration>");
        }

        internal static List<Link> Links(Service service)
        {
            return (List<Link>)Field(service, "links");
        }

        internal static string ServiceLog()
        {
            // Service.Log is static, so this text holds the entries of every test run so far in
            // this process.
            return ServiceStartTests.ReadShared((string)Field(Service.Log, "filePath"));
        }

        [Fact]
        public void LinksAndConnectionsAreBuiltPerTypeAndAnUnknownTypeDropsItsLink()
        {
            var folder = Folder();
            File.WriteAllText(Path.Combine(folder, "mapping.xml"), Mapping);
            // Link 1 holds one connection each of TOPdesk, scom and AzureMonitor. Link 2 has an
            // unknown type "Nagios", so only link 1 is expected to survive.
            var service = Reload(folder,
                $"<link id=\"1\" mappingFile=\"{folder}/mapping.xml\">"
                + "<connection id=\"td\" connectionType=\"TOPdesk\" server=\"http://127.0.0.1:1/\" user=\"u\" pollingInterval=\"3600\" />"
                + "<connection id=\"sc\" connectionType=\"scom\" server=\"config-scom\" user=\"u\" pollingInterval=\"3600\" newResolutionState=\"10\" />"
                + "<connection id=\"az\" connectionType=\"AzureMonitor\" domain=\"t\" user=\"c\" pollingInterval=\"3600\" />"
                + "</link>"
                + $"<link id=\"2\" mappingFile=\"{folder}/mapping.xml\">"
                + "<connection id=\"td2\" connectionType=\"TOPdesk\" server=\"http://127.0.0.1:1/\" pollingInterval=\"3600\" />"
                + "<connection id=\"unknown-type-conn\" connectionType=\"Nagios\" />"
                + "</link>");
            try
            {
                var links = Links(service);
                Assert.Equal(new[] { 1 }, links.Select(l => l.Id));
                var types = links[0].Records.Keys.Select(c => c.GetType()).ToList();
                Assert.Equal(3, types.Count);
                Assert.Contains(typeof(TopDeskConnection), types);
                Assert.Contains(typeof(ScomConnection), types);
                Assert.Contains(typeof(AzureMonitorConnection), types);
                // A working link has observers registered. After the reload below, the old link's
                // observer list must be empty.
                Assert.NotEmpty((System.Collections.IList)Field(links[0], "observers"));
                Assert.Contains("CONFIG_UNKNOWN_CONNECTION_TYPE: Unknown connection type 'Nagios' for connection 'unknown-type-conn'", ServiceLog());

                var first = links[0];
                // Reloads the same file into the same service. A link with id 1 is built again,
                // and the first one is left with no observers.
                Reload(folder, null, service);
                Assert.Equal(new[] { 1 }, Links(service).Select(l => l.Id));
                Assert.Empty((System.Collections.IList)Field(first, "observers"));

                // The polling interval "often" cannot be read. That load gives a new service with
                // no links and a CONFIG_EXCEPTION entry in the log.
                var unreadable = Reload(Folder(), "<link id=\"3\"><connection id=\"x\" connectionType=\"TOPdesk\" pollingInterval=\"often\" /></link>");
                Assert.Empty(Links(unreadable));
                Assert.Contains("CONFIG_EXCEPTION", ServiceLog());
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void PlainPasswordIsEncryptedSavedAndUsedOnTheNextLoad()
        {
            var folder = Folder();
            File.WriteAllText(Path.Combine(folder, "mapping.xml"), Mapping);
            Write(Path.Combine(folder, "test.config"),
                $"<link id=\"1\" mappingFile=\"{folder}/mapping.xml\">"
                + "<connection id=\"td\" connectionType=\"TOPdesk\" server=\"http://127.0.0.1:1/\" user=\"u\" password=\"s3cret\" pollingInterval=\"3600\" />"
                + "<connection id=\"az\" connectionType=\"AzureMonitor\" domain=\"t\" user=\"c\" password=\"az-s3cret\" pollingInterval=\"3600\">"
                + "<subscription id=\"6f9619ff-8b86-d011-b42d-00c04fc964ff\"><filter><property id=\"alertState\" value=\"New\" /></filter></subscription>"
                + "</connection></link>");
            // The watcher as OnStart sets it; its reload reopens the test's file as ReloadConfig(true)
            // reopens the exe's.
            var service = new Service();
            // Only log text written after this length is checked at the end.
            var logged = ServiceLog().Length;
            var watcher = new FileSystemWatcher { Path = folder, Filter = "test.config", EnableRaisingEvents = true };
            // When the load rewrites the file with an encrypted password, this watcher fires and
            // loads the file again. That second load must use the stored secure password.
            watcher.Changed += delegate { Reload(folder, null, service); };
            typeof(Service).GetField("configurationWatcher", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, watcher);
            Reload(folder, null, service);
            try
            {
                var saved = File.ReadAllText(Path.Combine(folder, "test.config"));
                Assert.DoesNotContain("s3cret", saved);
                // Splitting on the empty attribute gives one more piece than it has matches. Two
                // matches mean both passwords were blanked, one for each connection.
                Assert.Equal(2, saved.Split(new[] { "password=\"\"" }, StringSplitOptions.None).Length - 1);
                Assert.Matches("securePassword=\"[A-Za-z0-9+/=]{8,}\"", saved);
                // The rewrite keeps the subscription and its filter.
                Assert.Contains("<subscription id=\"6f9619ff-8b86-d011-b42d-00c04fc964ff\">", saved);
                Assert.Contains("<property id=\"alertState\" value=\"New\" />", saved);

                // The watcher's reload runs on another thread, so the test waits for links to
                // appear. The last link is the one from the latest load.
                Assert.True(LinkTests.WaitFor(() => Links(service).Count > 0));
                var connections = Links(service).Last().Records.Keys.ToList();
                // The TOPdesk handler holds the plain password again, read back from the encrypted
                // value.
                Assert.Equal("s3cret", Field(Field(connections.OfType<TopDeskConnection>().Single(), "connectionHandler"), "topDeskPassword"));
                var subscription = ((List<AzureSubscription>)Field(Field(connections.OfType<AzureMonitorConnection>().Single(), "connectionHandler"), "subscriptions")).Single();
                Assert.Equal("New", subscription.FilterParameters["alertState"]);
                // Checks only the new part of the log, so CONFIG_EXCEPTION entries from earlier
                // tests are ignored.
                Assert.DoesNotContain("CONFIG_EXCEPTION", ServiceLog().Substring(logged));
            }
            finally
            {
                service.Dispose();
            }
        }

        [Fact]
        public void InvalidSubscriptionsFilterPropertiesAndPortsAreLeftOut()
        {
            var folder = Folder();
            // The mapping file does not exist, so the link cannot be created, but the section is
            // still parsed. The port 70000 is out of range, "not-a-guid" is no GUID, and three of
            // the five filter properties are each rejected for a different reason.
            var service = Reload(folder,
                $"<link id=\"1\" mappingFile=\"{folder}/none.xml\">"
                + "<connection id=\"az\" connectionType=\"AzureMonitor\" port=\"70000\">"
                + "<subscription id=\"not-a-guid\" />"
                + "<subscription id=\"{6F9619FF-8B86-D011-B42D-00C04FC964FF}\"><filter>"
                + "<property id=\"alertState\" value=\"New\" />"
                + "<property id=\"pageCount\" value=\"abc\" />"
                + "<property id=\"timeRange\" value=\"1h\" />"
                + "<property id=\"color\" value=\"red\" />"
                + "<property id=\"includeContext\" value=\"true\" />"
                + "</filter></subscription>"
                + "</connection><connection id=\"pr\" connectionType=\"PRTG\" port=\"8090\" /></link>");
            try
            {
                var section = (ApplicationConfiguration)Field(service, "configuration");
                // The indexers give the first link's first connection, then the first subscription
                // left on it after "not-a-guid" was dropped.
                var connection = section.Configuration[0][0];
                var subscription = connection[0];
                Assert.Single(connection);
                // The GUID given in braces and upper case is stored lower-case, without the
                // braces.
                Assert.Equal("6f9619ff-8b86-d011-b42d-00c04fc964ff", subscription.Id);
                Assert.Equal(new[] { "alertState", "includeContext" }, subscription.Filter.Cast<PropertyConfiguration>().Select(p => p.Id).OrderBy(i => i));
                // The out-of-range port falls back to 80, while 8090 on the PRTG connection is
                // kept.
                Assert.Equal(80, connection.Port);
                Assert.Equal(8090, section.Configuration[0][1].Port);
                var log = ServiceLog();
                Assert.Contains("CONFIG_SUBSCRIPTION_INVALID_ID: Subscription id 'not-a-guid'", log);
                Assert.Contains("CONFIG_FILTER_PROPERTY_WRONG_TYPE: Filter property 'pageCount' with value 'abc'", log);
                Assert.Contains("CONFIG_FILTER_PROPERTY_FORBIDDEN: Filter property 'timeRange'", log);
                Assert.Contains("CONFIG_FILTER_PROPERTY_NOTFOUND: Filter property 'color'", log);
                Assert.Contains("SERVICE_LINK_EXCEPTION: Link with id '1' could not be created", log);
            }
            finally
            {
                service.Dispose();
            }
        }
    }
}

/*
 * Runs as a Windows service or, when launched interactively, as a console program. On start it
 * launches the heartbeat and checks the license. Only if the license is valid does it read the
 * exe's configuration, copy plain passwords into SecurePassword and save, and build a link per
 * configured link element. Each link is fed by connections that subscribe to it and poll. Every
 * build, at startup or after a file change, first disposes the previous links and runs under a
 * lock on the links list. Stopping releases the collector, heartbeat, links and watcher through
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Xml;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.PerfCounterCollector;
using Microsoft.Win32;
using JalvaNia.Common.Logging;
using JalvaNia.SMConnector.Configuration;
using JalvaNia.SMConnector.Connections.AzureMonitor;
using JalvaNia.SMConnector.Connections.AzureMonitor.API;
using JalvaNia.SMConnector.Connections.Common;
using JalvaNia.SMConnector.Connections.Prtg;
using JalvaNia.SMConnector.Connections.Prtg.API;
using JalvaNia.SMConnector.Connections.Scom;
using JalvaNia.SMConnector.Core;
using JalvaNia.SMConnector.Core.Connector;
using JalvaNia.SMConnector.Licensing;
using JalvaNia.SMConnector.Resources;
using FileSystemWatcher = System.IO.FileSystemWatcher;

namespace JalvaNia.SMConnector
{
    public class Service : ServiceBase
    {
        private IContainer components;
        private static readonly string InstrumentationKey = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// InstrumentationKey must stay declared above this field, since static fields initialize
        /// in text order and this one reads it; the shared log is reached as Service.Log from
        /// LicenseHelper and static handlers.
        /// </summary>
        public static Log Log = new Log(@"JalvaNia.SMConnector.log", Resources.Resources.ApplicationRegisteryKey, Resources.Resources.EventLogName, Resources.Resources.Events, 1000, Log.FileDebug.HIGH, InstrumentationKey);
        /// <summary>
        /// Used when a connection sets no polling interval, and as the lowest interval
        /// CreateTopDeskConnection accepts.
        /// </summary>
        private const int DefaultPollingInterval = 300;
        private PerformanceCollectorModule performanceCollector;
        private ApplicationConfiguration configuration;
        private System.Configuration.Configuration configurationBase;
        private FileSystemWatcher configurationWatcher;
        /// <summary>
        /// Doubles as the lock object for every configuration build; it is created once in the
        /// constructor and only ever cleared, never replaced, so the lock stays the same object.
        /// </summary>
        private List<Link> links;
        private LicenseHelper licenseHelper;
        private Heartbeat heartbeat;

        protected override void Dispose(bool disposing)
        {
            Log.LogDebugMessage(@"Dispose called");
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // ReloadConfig disposes and clears the links of the previous configuration, so only
            // the current ones are disposed here.
            if (disposing)
            {
                performanceCollector?.Dispose();
                heartbeat?.Dispose();
                links?.ForEach(item => item.Dispose());
                configurationWatcher?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = @"JalvaNiaSMConnector";
        }

        public Service()
        {
            InitializeComponent();
            // Heartbeat takes its log from LogWrapper, so this must run before OnStart creates the
            // heartbeat.
            LogWrapper.Instance.Log = Log;
            Log.LogEvent(@"SERVICE_INIT");
            Log.LogDebugMessage("Initializing uncaught exception handler");
            // Registered early, so an exception thrown unhandled later on any thread is still
            // logged as SERVICE_UNCAUGHT_EXCEPTION.
            AppDomain.CurrentDomain.UnhandledException += UncaughtExceptionHandler;
            InitializeApplicationInsightsPerformanceCollector();
            // Created here rather than in OnStart because the lock in OnStart and the cleanup in
            // Dispose both use this list.
            links = new List<Link>();
        }

        ~Service()
        {
            Log.LogDebugMessage("Destructor invoked");
        }

        public static void Main(string[] args)
        {
            Service service = new Service();
            // An interactive launch calls OnStart directly and waits for console input; otherwise
            // Run hands the lifecycle to the service control manager.
            if (Environment.UserInteractive)
            {
                service.OnStart(args);

                Console.WriteLine("Running as console application.");
                Console.Read();

                Thread.Sleep(Timeout.Infinite);
                service.OnStop();
            }
            else
            {
                Run(service);
            }
        }

        public static void UncaughtExceptionHandler(object sender, UnhandledExceptionEventArgs arguments)
        {
            // The exception object need not be an Exception; then the cast gives null and the
            // event is logged without one.
            Log.LogEvent(@"SERVICE_UNCAUGHT_EXCEPTION", arguments.ExceptionObject as Exception);
        }

        protected override void OnStart(string[] args)
        {
            // Started before the license check, so it is already running even when that check
            // stops the service at once.
            heartbeat = new Heartbeat();
            // The license file is looked up next to the running assembly, and passing this lets a
            // failed check stop the service.
            licenseHelper = new LicenseHelper(Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location), this);
  
            // Without a valid license nothing else starts: no watcher, no configuration and no
            // links.
            if (licenseHelper.LicenseValid)
            {
                configurationBase = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Watches only the exe's own .config file; Changed can fire several times for one
                // save, and each time triggers a full reload, one at a time.
                configurationWatcher = new FileSystemWatcher
                {
                    Path = Path.GetDirectoryName(configurationBase.FilePath),
                    Filter = Path.GetFileName(configurationBase.FilePath),
                    EnableRaisingEvents = true
                };
                configurationWatcher.Changed +=
                    delegate { lock (links) { ReloadConfig(true); } };
                // The first build takes the same lock as watcher reloads, so a change event raised
                // during startup waits for it to finish.
                lock (links)
                {
                    ReloadConfig();
                }

                // Reads the .NET Framework 4.x release value from the 32-bit registry view to log
                // with SERVICE_START; an empty string means it was missing or unreadable.
                string dotNetVersionRegisteryDword =
                    TryGetRegKeyValue(@"Software\Microsoft\NET Framework Setup\NDP\v4\Full\Release");
                Log.LogEvent("SERVICE_START",
                    null, dotNetVersionRegisteryDword);
            }
        }

        protected override void OnStop()
        {
            Log.LogEvent("SERVICE_STOP");
            // Dispose releases the collector, heartbeat, links and watcher before the base class
            // completes the stop.
            Dispose();
            base.OnStop();
        }

        protected override void OnPause()
        {
            Log.LogDebugMessage(@"Service pause event");
            base.OnPause();
        }

        private static string TryGetRegKeyValue(string regkey)
        {
            // Splits at the last backslash into key path and value name: ...\v4\Full\Release gives
            // key ...\v4\Full and value Release. The argument must contain a backslash, since with
            // none LastIndexOf gives -1 and Substring throws before the try.
            string keyPath = regkey.Substring(0, regkey.LastIndexOf(@"\", StringComparison.Ordinal));
            string keyValue = regkey.Substring(regkey.LastIndexOf(@"\", StringComparison.Ordinal) + 1);
            try
            {
                using (RegistryKey rk = RegistryKey
                    .OpenBaseKey(RegistryHive.LocalMachine,
                        RegistryView.Registry32)
                    .OpenSubKey(keyPath))
                {
                    // A missing key or value falls through to the empty string below instead of
                    // throwing.
                    if (rk != null && rk.GetValue(keyValue) != null)
                    {
                        return Convert.ToString(rk.GetValue(keyValue));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogDebugMessage($"Could not read registery key '{regkey}', exception {ex.Message}");
            }

            return string.Empty;
        }

        private static List<AzureSubscription> GetAzureMonitorSubscriptions(ConnectionConfiguration configurationConnectionElement)
        {
            // Builds one AzureSubscription per subscription element, each with its own filter map
            // and the connection's IncludeContext flag.
            List<AzureSubscription> result = new List<AzureSubscription>();
            foreach (SubscriptionConfiguration subscriptionConfiguration in configurationConnectionElement)
            {
                Dictionary<string, string> filter = new Dictionary<string, string>();
                foreach (PropertyConfiguration propertyConfiguration in subscriptionConfiguration.Filter)
                {
                    // If two filter entries shared an Id, Dictionary.Add would throw, and
                    // CreateLink would log the exception and drop the link.
                    filter.Add(propertyConfiguration.Id, propertyConfiguration.Value);
                }
                AzureSubscription subscription = new AzureSubscription
                {
                    Guid = subscriptionConfiguration.Id,
                    FilterParameters = filter,
                    IncludeContext = configurationConnectionElement.IncludeContext
                };
                result.Add(subscription);
            }
            return result;
        }

        private void InitializeApplicationInsightsPerformanceCollector()
        {
            if (InstrumentationKey == null)
            {
                Log.LogDebugMessage("Application Insight instrumentation key missing");
                return;
            }

            // No performance counters if provider is disabled
            if (Log.ApplicationInsightsClient == null)
            {
                Log.LogDebugMessage("Application Insights integration not enabled, don't initialize performance counters");
                return;
            }

            // The collector exists only when Application Insights is enabled, which is why Dispose
            // reaches it through ?.
            performanceCollector = new PerformanceCollectorModule();
            var defaultCounters = performanceCollector.DefaultCounters;

            // Four counters are requested besides the defaults: free memory, total CPU, and this
            // process's CPU and private bytes; the collector resolves the ??APP_WIN32_PROC??
            // placeholder to the current process.
            performanceCollector.Counters.Add(new PerformanceCounterCollectionRequest(@"\Memory\Available Bytes", @"\Memory\Available Bytes"));
            performanceCollector.Counters.Add(new PerformanceCounterCollectionRequest(@"\Processor(_Total)\% Processor Time", @"\Processor(_Total)\% Processor Time"));
            performanceCollector.Counters.Add(new PerformanceCounterCollectionRequest(@"\Process(??APP_WIN32_PROC??)\% Processor Time", @"\Process(??APP_WIN32_PROC??)\% Processor Time"));
            performanceCollector.Counters.Add(new PerformanceCounterCollectionRequest(@"\Process(??APP_WIN32_PROC??)\Private Bytes", @"\Process(??APP_WIN32_PROC??)\Private Bytes"));
            // Collection starts with a telemetry configuration built from the same instrumentation
            // key the log uses.
            performanceCollector.Initialize(new Microsoft.ApplicationInsights.Extensibility.TelemetryConfiguration(InstrumentationKey));
            Log.LogDebugMessage("Application Insights Performance Counter initialized");
        }

        private void ReloadConfig(bool reload = false)
        {
            Log.LogDebugMessage(@"Start loading config");
            try
            {
                // A reload reopens the file, because the configuration object opened earlier still
                // holds the old contents; the first call reuses the object OnStart just opened.
                if (reload)
                {
                    configurationBase = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }

                configuration = configurationBase.Sections.Get("applicationConfiguration") as ApplicationConfiguration;
                // A missing or wrongly typed section returns before the old links are disposed, so
                // they keep running.
                if (configuration == null)
                {
                    Log.LogEvent("CONFIG_LOAD_FAILURE");
                    return;
                }

                // When passwords were moved, the save raises another watcher event and that reload
                // builds the links, so this pass stops here; the next read finds no plain
                // passwords and continues.
                if (VerifyPasswordEncryption(configuration))
                {
                    SaveConfig();
                    return;
                }
            }
            catch (Exception exc)
            {
                Log.LogEvent(@"CONFIG_EXCEPTION", exc);
                // The service stops, and no links are built from a configuration that failed.
                Stop();
                return;
            }

            Log.LogDebugMessage(@"Dispose all known links");
            // Old links are disposed and removed, so the list holds only the new ones.
            links.ForEach(item => item.Dispose());
            links.Clear();

            Log.LogDebugMessage(@"Create new links based on the new configuration");
            // CreateLink is called for every link element and logs its own failures, so one bad
            // link does not keep the others from starting.
            foreach (LinkConfiguration linkElement in configuration.Configuration)
            {
                CreateLink(linkElement);
            }

            Log.LogEvent(@"CONFIG_LOADED");
        }

        private bool VerifyPasswordEncryption(ApplicationConfiguration configSection)
        {
            // Returns true when at least one connection had its plain password moved, which tells
            // the caller to save.
            bool isChanged = false;
            foreach (LinkConfiguration linkConfiguration in configSection.Configuration)
            {
                foreach (ConnectionConfiguration connectionConfiguration in linkConfiguration)
                {
                    try
                    {
                        // Check if the password isn't already encrypted
                        if (connectionConfiguration.ElementInformation.Properties[@"password"].ValueOrigin == PropertyValueOrigin.SetHere && connectionConfiguration.Password != string.Empty)
                        {
                            if (connectionConfiguration.SecurePassword != string.Empty)
                            {
                                Log.LogDebugMessage("SecurePassword is set and will be overwritten");
                            }
                            // The plain value moves to SecurePassword and the plain attribute is
                            // emptied, so the next load sees Password empty and skips the
                            // connection. A CryptographicException here skips it before isChanged
                            // is set.
                            connectionConfiguration.SecurePassword = connectionConfiguration.Password;
                            connectionConfiguration.Password = string.Empty;
                            isChanged = true;
                            Log.LogDebugMessage($@"Password for connection {connectionConfiguration.Id} encrypted");
                        }
                    }
                    catch (NullReferenceException)
                    {
                        // Raised when an element has no password property entry; that connection
                        // is skipped and the remaining ones are still checked.
                        Log.LogDebugMessage(@"Null reference exception reading password properties");
                    }
                    catch (CryptographicException exception)
                    {
                        Log.LogEvent(@"CONFIG_PASSWORD_ENCRYPTION_EXCEPTION", exception);
                    }
                }
            }
            return isChanged;
        }

        /// <summary>
        /// A failure in any connection disposes the whole link. On an unknown type the disposed
        /// link is left out of the list.
        /// </summary>
        private void CreateLink(LinkConfiguration linkElement)
        {
            // Declared outside the try so the catch can dispose a link that was only partly built.
            Link link = null;
            try
            {
                // Initialize the link
                link = new Link(linkElement.MappingFile, linkElement.Id);

                // Initialize all destination and subscribe them to the link
                foreach (ConnectionConfiguration connectionElement in linkElement)
                {
                    if (!TryCreateConnection(link, connectionElement))
                    {
                        link.Dispose();
                        return;
                    }
                }
                // Only links whose connections were all created are kept.
                links.Add(link);
            }
            catch (Exception exception)
            {
                // Exceptions from the link constructor or from any connection factory end up here;
                // the link Id is logged and the link is not added.
                Log.LogEvent("SERVICE_LINK_EXCEPTION", exception, linkElement.Id);
                link?.Dispose();
            }
        }

        private bool TryCreateConnection(Link link, ConnectionConfiguration connectionElement)
        {
            Log.LogDebugMessage($@"Creating connection with id '{connectionElement.Id}' and type '{connectionElement.ConnectionType}'");

            // The stored secure password is copied character by character into a SecureString,
            // which only CreateScomConnection takes; the other factories get the string itself.
            SecureString securePassword = new SecureString();
            Array.ForEach(connectionElement.SecurePassword.ToCharArray(), c => securePassword.AppendChar(c));

            Connection destinationConnection = null;
            // A missing PollingInterval falls back to the default, so an element without the
            // attribute gets 300.
            int pollingInterval = connectionElement.PollingInterval ?? DefaultPollingInterval;

            try
            {
                // Type names are matched case-insensitively, so "AzureMonitor" and "azuremonitor"
                // choose the same factory.
                switch (connectionElement.ConnectionType.ToLower())
                {
                    case "azuremonitor":
                        destinationConnection = CreateAzureConnection(connectionElement, pollingInterval);
                        break;
                    case "scom":
                        destinationConnection = CreateScomConnection(connectionElement, pollingInterval, securePassword);
                        break;
                    case "prtg":
                        destinationConnection = CreatePrtgConnection(connectionElement);
                        break;
                    case "topdesk":
                        destinationConnection = CreateTopDeskConnection(connectionElement, pollingInterval);
                        break;
                    default:
                        Log.LogEvent("CONFIG_UNKNOWN_CONNECTION_TYPE", null, connectionElement.ConnectionType, connectionElement.Id);
                        return false;
                }
            }
            catch (Exception)
            {
                // The exception is rethrown so that CreateLink logs it against the link Id and
                // drops the whole link.
                destinationConnection?.Dispose();
                throw;
            }

            // Only known types reach this point, so destinationConnection has been set.
            destinationConnection.Subscribe(link);
            destinationConnection.StartPolling();
            return true;
        }

        private void SaveConfig()
        {
            // The watcher is off while the file is written, so no reload reads it half written;
            // touching the file after the last write fires the reload that builds the links.
            if (configurationWatcher != null)
            {
                configurationWatcher.EnableRaisingEvents = false;
            }

            // Mono's Configuration.Save writes no change made inside the collection elements, and
            // empties the section once an element changed while it was read (a subscription id).
            // So the file as read before the save is written back, with the moved passwords.
            var document = new XmlDocument();
            document.Load(configurationBase.FilePath);

            // ForceSave writes the section even when the runtime detects no change in it.
            configuration.SectionInformation.ForceSave = true;
            configurationBase.Save(ConfigurationSaveMode.Modified);

            foreach (LinkConfiguration linkElement in configuration.Configuration)
            {
                foreach (ConnectionConfiguration connectionElement in linkElement)
                {
                    // Reads the stored securePassword property value, and patches only connections
                    // where that value is non-empty.
                    var securePassword = (string)connectionElement.ElementInformation.Properties[@"securePassword"].Value;
                    // The XPath selects the connection by link Id and connection Id; if nothing
                    // matches, that connection stays unchanged in the saved file.
                    if (!string.IsNullOrEmpty(securePassword) && document.SelectSingleNode(
                            $"/configuration/applicationConfiguration/connectorConfiguration/link[@id='{linkElement.Id}']/connection[@id='{connectionElement.Id}']") is XmlElement element)
                    {
                        // Password was emptied by VerifyPasswordEncryption, so the plain attribute
                        // is blanked next to the secure one.
                        element.SetAttribute(@"password", connectionElement.Password);
                        element.SetAttribute(@"securePassword", securePassword);
                    }
                }
            }
            document.Save(configurationBase.FilePath);
            if (configurationWatcher != null)
            {
                configurationWatcher.EnableRaisingEvents = true;
                File.SetLastWriteTimeUtc(configurationBase.FilePath, DateTime.UtcNow);
            }

            Log.LogEvent("CONFIG_SAVE");
        }

        private Connection CreateTopDeskConnection(ConnectionConfiguration connectionElement, int pollingInterval)
        {
            // Verify whether the polling interval was set
            if (!connectionElement.PollingInterval.HasValue)
            {
                Log.LogEvent("CONFIG_NO_POLLING_SPECIFIED");
            }

            // Throttle the Polling interval if it is lower than the default
            if (pollingInterval < DefaultPollingInterval)
            {
                Log.LogEvent("CONN_TOPDESK_POLL_LIMIT", null, pollingInterval, DefaultPollingInterval);
                // For example, a configured 60 is logged together with the default and then raised
                // to 300.
                pollingInterval = DefaultPollingInterval;
            }

            // Set API call permissons for operator/application
            bool allowUpdateOperation = true;

            // The method name is trimmed and lower-cased. "operator" turns off update calls and
            // "applicationpassword" keeps them. Any other value is logged but still allows
            // updates.
            if (connectionElement.AuthenticationMethod.ToLower().Trim() == "operator")
            {
                allowUpdateOperation = false;
                Log.LogEvent("CONN_TOPDESK_AUTHENTICATION_OPERATOR");
            }
            else if (connectionElement.AuthenticationMethod.ToLower().Trim() != "applicationpassword")
            {
                Log.LogEvent("CONN_TOPDESK_AUTHENTICATION_UNKNOWN_METHOD", null, connectionElement.Id, connectionElement.AuthenticationMethod);
            }

            // Create a TD connector
            var connectorHandler = new Connector.Connections.TopDesk.TopDeskV1_0_0ConnectionHandler(
                connectionElement.SecurePassword,
                connectionElement.User,
                connectionElement.Server,
                allowUpdateOperation);

            // This handler gets the stored secure password string, not the SecureString that
            // CreateScomConnection uses.
            return new Connector.Connections.TopDesk.TopDeskConnection(pollingInterval, connectorHandler, connectionElement.Id);
        }

        private Connection CreatePrtgConnection(ConnectionConfiguration connectionElement)
        {
            // This factory takes no polling interval, so PollingInterval has no effect here; the
            // port goes to the connection handler, not to the endpoint.
            PrtgAPIEndpoint apiEndpoint = new PrtgAPIEndpoint(connectionElement.Server, connectionElement.Domain, connectionElement.User, connectionElement.SecurePassword);
            PrtgAPIHandler apiHandler = new PrtgAPIHandler(apiEndpoint);
            PrtgConnectionHandler connectorHandler = new PrtgConnectionHandler(apiHandler, connectionElement.Port);
            return new PrtgConnection(connectorHandler, connectionElement.Id);
        }

        private Connection CreateScomConnection(ConnectionConfiguration connectionElement, int pollingInterval, SecureString securePassword)
        {
            // Verify whether the polling interval was set
            if (!connectionElement.PollingInterval.HasValue)
            {
                Log.LogEvent("CONFIG_NO_POLLING_SPECIFIED");
            }

            // ConnectorGuid must parse as a GUID, or new Guid throws and CreateLink drops the
            // link.
            ScomSdkHandler sdkHandler = new ScomSdkHandler(
                connectionElement.Server,
                connectionElement.Domain,
                connectionElement.User,
                securePassword,
                new Guid(connectionElement.ConnectorGuid),
                connectionElement.Cache);

            // SdkWindowSize defaults to 10
            int sdkWindowSize = 10;
            // Only a configured value is logged; an unset one keeps the 10 set above.
            if (connectionElement.SdkWindowSize.HasValue)
            {
                sdkWindowSize = connectionElement.SdkWindowSize.Value;
                Log.LogDebugMessage($@"Using window size {sdkWindowSize}");
            }
            ScomConnectorConnectionHandler connectorHandler = new ScomConnectorConnectionHandler(sdkHandler, sdkWindowSize);

            return new ScomConnection(
                pollingInterval,
                connectorHandler,
                connectionElement.NewResolutionState,
                connectionElement.NewResolutionStateIncValue,
                connectionElement.Id);
        }

        private Connection CreateAzureConnection(ConnectionConfiguration connectionElement, int pollingInterval)
        {
            // Verify whether the polling interval was set
            if (!connectionElement.PollingInterval.HasValue)
            {
                Log.LogEvent("CONFIG_NO_POLLING_SPECIFIED");
            }

            // Subscriptions and their filters are built before the API handler, so a bad filter
            // entry fails before any endpoint object is created.
            var subscriptions = GetAzureMonitorSubscriptions(connectionElement);
            // Monitoring and login go to two separate fixed endpoints, which are passed to the
            // handler along with Domain, User and the stored secure password.
            var apiMonitorEndpoint = new AzureMonitorAPIEndpoint("https://management.azure.com/");
            var apiLoginEndpoint = new AzureMonitorAPIEndpoint("https://login.windows.net/");

            var apiHandler = new AzureMonitorAPIHandler(
                connectionElement.Domain,
                connectionElement.User,
                connectionElement.SecurePassword,
                apiMonitorEndpoint,
                apiLoginEndpoint);

            AzureMonitorConnectionHandler connectorHandler = new AzureMonitorConnectionHandler(apiHandler, subscriptions, new DateTimeProvider());
            return new AzureMonitorConnection(connectorHandler, pollingInterval, connectionElement.Id);
        }
    }
}

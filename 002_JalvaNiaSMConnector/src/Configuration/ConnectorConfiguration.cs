/*
 * Root collection of link elements, each keyed by its integer id, plus a required logLevel
 * attribute that defaults to INFO. Links enter through Add or through deserialization via
 * CreateNewElement, and both reach the BaseAdd override. That override skips a link whose id is
 * already stored and logs when the base collection still reports a duplicate. The static Main
 * writes a sample section with one link holding one connection to the executable's configuration
 * file. It then reloads and prints that section whenever a watched directory changes.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace JalvaNia.SMConnector.Configuration
{
    /// <summary>
    ///     Root configuration holder
    /// </summary>
    public class ConnectorConfiguration : ConfigurationElementCollection
    {
        [ConfigurationProperty("logLevel", DefaultValue = "INFO", IsRequired = true, IsKey = false)]
        public string Loglevel
        {
            get { return (string) this["logLevel"]; }
            set { this["logLevel"] = value; }
        }

        /// <summary>
        ///     Dummy method for testing
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // The section is added only when missing, then fetched back so conf refers to the
            // instance tied to the opened file.
            var conf = new ApplicationConfiguration();
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.Sections["ApplicationConfiguration"] == null)
                config.Sections.Add("ApplicationConfiguration", conf);
            conf = config.Sections.Get("ApplicationConfiguration") as ApplicationConfiguration;

            var test = new LinkConfiguration(1);
            test.Add(new ConnectionConfiguration("1"));
            conf.Configuration.Add(test);

            // ForceSave makes the section be written even when nothing in it is marked as changed.
            conf.SectionInformation.ForceSave = true;
            config.Save(ConfigurationSaveMode.Modified);

            Console.WriteLine("Created configuration file: {0}", config.FilePath);
            var fsw = new System.IO.FileSystemWatcher
            {
                Path = @"C:\Users\developer\Source\Repos\TOPdesk Connector\JalvaNia.SMConnector\JalvaNia.SMConnector\bin\Debug",
                EnableRaisingEvents = true
            };
            // The lambda reassigns the captured conf, so the print loop below shows the reloaded
            // section after any change event.
            fsw.Changed += (source, eventargs) =>
            {
                Console.WriteLine("Change!");
                var thing = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                conf = thing.Sections.Get("ApplicationConfiguration") as ApplicationConfiguration;
            };

            // Prints the raw section XML every 200 ms until the process is stopped.
            while (true)
            {
                Console.WriteLine(conf.SectionInformation.GetRawXml());
                Thread.Sleep(200);
            }
        }

        /// <summary>
        ///     Collection of links
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType =>
            ConfigurationElementCollectionType.BasicMap;

        /// <summary>
        ///     Collects the elements
        /// </summary>
        protected override string ElementName => "link";

        public LinkConfiguration this[int index]
        {
            get => (LinkConfiguration) BaseGet(index);
            set
            {
                if (!(BaseGet(index) is null))
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }

        public int IndexOf(LinkConfiguration element)
        {
            return BaseIndexOf(element);
        }

        public void Add(LinkConfiguration element)
        {
            BaseAdd(element);
        }

        public void Remove(LinkConfiguration element)
        {
            if (BaseIndexOf(element) >= 0)
                BaseRemove(element.Id);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Clear()
        {
            BaseClear();
        }

        /// <summary>
        /// The starting Id is the count of stored keys, e.g. 2 when two links exist; the required
        /// id attribute read from the element then replaces it.
        /// </summary>
        protected override ConfigurationElement CreateNewElement()
        {
            return new LinkConfiguration(BaseGetAllKeys().Length);
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((LinkConfiguration) element).Id;
        }


        protected override void BaseAdd(ConfigurationElement element)
        {
            try
            {
                var conn = (LinkConfiguration) element;
                // Contains compares the boxed int ids with Equals, so a repeated id returns here
                // without adding anything or logging.
                if (BaseGetAllKeys().Contains(conn.Id)) return;
                BaseAdd(element, true);
            }
            catch (ConfigurationErrorsException e)
            {
                Service.Log.LogEvent("CONFIG_LINK_DUPLICATE_ID", e, ((LinkConfiguration) element).Id);
            }
        }
    }
}

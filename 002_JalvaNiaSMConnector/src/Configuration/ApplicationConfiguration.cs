/*
 * Binds the section's "connectorConfiguration" element to a typed ConnectorConfiguration
 * collection, which the service walks when it builds its links.
 */
using System.Configuration;

namespace JalvaNia.SMConnector.Configuration
{
    public class ApplicationConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("connectorConfiguration", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(ConnectorConfiguration))]
        public ConnectorConfiguration Configuration => (ConnectorConfiguration)this["connectorConfiguration"];
    }
}

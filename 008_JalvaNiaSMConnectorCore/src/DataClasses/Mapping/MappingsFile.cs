using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    /// <summary>
    /// Root of the mapping XML; holds one mappings group per connector.
    /// </summary>
    [XmlRoot("mappingConfiguration")]
    public class MappingsFile<T>
    {
        public MappingsFile()
        {
            mappingsList = new List<Mappings<T>>();
        }

        [XmlElement("mappings")]
        public List<Mappings<T>> MappingsList
        {
            get
            {
                return mappingsList;
            }
            set
            {
                mappingsList = value;
            }
        }

        private List<Mappings<T>> mappingsList;

        /// <summary>
        /// Tests the integrity of a MappingsFile instance.
        /// </summary>
        /// <returns>True when the MappingsFile instance is valid, false otherwise.</returns>
        public bool IsValid()
        {
            // An empty file with no groups counts as valid, since All over an empty list is true.
            return mappingsList.All((mappings) => mappings.IsValid());
        }
    }
}

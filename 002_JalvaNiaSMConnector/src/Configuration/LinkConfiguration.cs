/*
 * Configuration element for one link: a required integer id, a mapping file path with a default,
 * and a keyed collection of connection elements whose keys are their string Id. Connections enter
 * through Add or through deserialization via CreateNewElement, and both end in BaseAdd without the
 * throw-on-duplicate flag.
 */
using System.Configuration;

namespace JalvaNia.SMConnector.Configuration
{
    /// <summary>
    ///     Link definition: is a direct child of Configuration
    ///     e.g. connection
    /// </summary>
    public class LinkConfiguration : ConfigurationElementCollection
    {
        public LinkConfiguration(int id)
        {
            Id = id;
        }

        /// <summary>
        ///     Path of the mapping file
        /// </summary>
        [ConfigurationProperty("mappingFile", DefaultValue = "C:/program files/jalvania/smconnector",
            IsRequired = true, IsKey = true)]
        public string MappingFile
        {
            get { return (string) this["mappingFile"]; }
            set { this["mappingFile"] = value; }
        }

        /// <summary>
        ///     User defined configuration identifier.
        /// </summary>
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public int Id
        {
            get { return (int) this["id"]; }
            set { this["id"] = value; }
        }

        /// <summary>
        ///     Collection of connections
        /// </summary>
        public override ConfigurationElementCollectionType CollectionType =>
            ConfigurationElementCollectionType.BasicMap;

        /// <summary>
        ///     Collects the elements
        /// </summary>
        protected override string ElementName => "connection";

        /// <summary>
        /// The setter removes whatever sits at index before inserting value there, so that position
        /// is replaced rather than shifted.
        /// </summary>
        public ConnectionConfiguration this[int index]
        {
            get => (ConnectionConfiguration) BaseGet(index);
            set
            {
                if (!(BaseGet(index) is null))
                    BaseRemoveAt(index);
                BaseAdd(index, value);
            }
        }

        public int IndexOf(ConnectionConfiguration element)
        {
            return BaseIndexOf(element);
        }

        public void Add(ConnectionConfiguration element)
        {
            BaseAdd(element);
        }

        /// <summary>
        /// Removal goes by the element's Id key, and only after the element is found in the
        /// collection.
        /// </summary>
        public void Remove(ConnectionConfiguration element)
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

        protected override void BaseAdd(ConfigurationElement element)
        {
            // Passing false means an already present key raises no exception, unlike the link
            // collection, which logs on that error.
            BaseAdd(element, false);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            // The starting Id is the count of stored keys as a string, e.g. "3" with three
            // connections, until the id attribute is read.
            return new ConnectionConfiguration(BaseGetAllKeys().Length.ToString());
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ConnectionConfiguration) element).Id;
        }
    }
}

/*
 * Holds "property" child elements in a basic map keyed by each element's Id, creating a
 * PropertyConfiguration for every entry read, so callers can look them up by name or by position.
 */
using System.Configuration;

namespace JalvaNia.SMConnector.Configuration
{
    public class FilterConfiguration : ConfigurationElementCollection
    {
        public override ConfigurationElementCollectionType CollectionType => ConfigurationElementCollectionType.BasicMap;

        protected override string ElementName => @"property";

        public new PropertyConfiguration this[string name] => (PropertyConfiguration)BaseGet(name);

        public PropertyConfiguration this[int index]
        {
            get => (PropertyConfiguration)this.BaseGet(index);
            set
            {
                // Setting an index first removes any element already in that slot, so the new
                // element replaces it instead of pushing it along.
                if (this.BaseGet(index) != null)
                {
                    this.BaseRemoveAt(index);
                }

                this.BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Elements whose Valid is false are dropped silently instead of being stored; the false
        /// argument means a repeated Id does not throw.
        /// </summary>
        protected override void BaseAdd(ConfigurationElement element)
        {
            if (element is PropertyConfiguration propertyConfiguration && (!propertyConfiguration.Valid))
            {
                return;
            }

            this.BaseAdd(element, false);
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new PropertyConfiguration();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((PropertyConfiguration) element).Id;
        }
    }
}

using System.Xml.Serialization;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    /// <summary>
    /// Defines if a mapping entry is a Property, Query or nothing
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// XmlEnum names are the lowercase strings the mapping file must use; renaming these
        /// members keeps files compatible.
        /// </summary>
        [XmlEnum(Name = "none")]
        None,
        [XmlEnum(Name = "property")]
        Property,
        [XmlEnum(Name = "query")]
        Query
    }
}

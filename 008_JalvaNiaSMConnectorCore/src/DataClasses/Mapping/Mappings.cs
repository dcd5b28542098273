/*
 * Groups the mappings for one connector and applies them in list order to a single ticket,
 * reporting whether any of them changed it. AddMapping and AlertToTicket both lock the list
 * object, so adding a mapping cannot interleave with a pass over the list. AddMapping keeps only
 * the first mapping for each target name, but lists assigned through MappingList skip that check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    /// <summary>
    /// This class groups the mappings that belong to one connector.
    /// </summary>
    /// <typeparam name="T">The datatype that can be used as target for the mapping function AlertToTicket.</typeparam>
    [XmlRoot("mappings")]
    public class Mappings<T>
    {
        /// <summary>
        /// This list is also the lock object, so assigning a new list through the setter also
        /// replaces what AddMapping and AlertToTicket lock on.
        /// </summary>
        private List<Mapping<T>> mappingList;
        private string connectorId;

        public Mappings()
        {
            this.mappingList = new List<Mapping<T>>();
        }

        [XmlElement("mapping")]
        public List<Mapping<T>> MappingList
        {
            get
            {
                return mappingList;
            }
            set
            {
                mappingList = value;
            }
        }

        [XmlAttribute("connectorId")]
        public string ConnectorId
        {
            get
            {
                return connectorId;
            }

            set
            {
                connectorId = value;
            }
        }

        public void AddMapping(Mapping<T> mapping)
        {
            lock (mappingList)
            {
                // A mapping whose target name is already present is dropped silently, so the first
                // one added wins.
                if (mappingList.TrueForAll((existingMapping) => existingMapping.TargetName != mapping.TargetName))
                {
                    this.mappingList.Add(mapping);
                }
            }
        }

        public bool AlertToTicket(Alert alert, T ticket, bool isUpdate = false, string operationId = null)
        {
            bool change = false;
            lock (mappingList)
            {
                // Every mapping runs, even after an earlier one has changed the ticket.
                this.mappingList.ForEach((mapping) =>
                {
                    try
                    {
                        bool mappingChanged = mapping.AlertToTicket(alert, ticket, isUpdate, operationId);
                        // The flags are combined with OR: results of false, true, false give true.
                        change |= mappingChanged;
                    }
                    catch (Exception exc) when (exc is ArgumentException || exc is FieldAccessException)
                    {
                        if (exc is ArgumentException)
                        {
                            LogWrapper.Instance.Log.LogEvent("MAPPINGS_TARGETFIELD_NOTFOUND", exc, exc.Data["targetName"], exc.Data["ticketType"]);
                        }

                        if (exc is FieldAccessException)
                        {
                            LogWrapper.Instance.Log.LogEvent("MAPPINGS_TARGETFIELD_NOTWRITABLE", exc, exc.Data["targetName"]);
                        }
                    }
                });
            }
            return change;
        }

        /// <summary>
        /// Tests the integrity of a Mappings instance.
        /// </summary>
        /// <returns>True when the Mappings instance is valid, false otherwise.</returns>
        public bool IsValid()
        {
            // An empty group counts as invalid even though applying it would do nothing.
            if (mappingList.Count < 1)
            {
                LogWrapper.Instance.Log.LogDebugMessage("No mapping elements found");
                return false;
            }
            return mappingList.All((mapping) => mapping.IsValid());
        }
    }
}

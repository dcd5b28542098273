using System;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    /// <summary>
    /// Mapping class that contains target- and sourcefields. These are used to transform a Alert to a Ticket.
    /// </summary>
    /// <typeparam name="T">The datatype that can be used as target for the mapping function AlertToTicket.</typeparam>
    [XmlRoot(ElementName = "mapping")]
    public class Mapping<T>
    {
        private TargetField targetField;
        private SourceField[] sourceFields;
        private bool applyOnUpdate;

        /// <summary>
        /// A null sourceFields array passed here is kept as null, unlike the SourceFields setter,
        /// which turns null into an empty array.
        /// </summary>
        public Mapping(string targetName, string format, params SourceField[] sourceFields)
        {
            this.targetField = new TargetField(targetName, format);
            this.sourceFields = sourceFields;
        }

        public Mapping()
        {
            // Used for XML parsing.
        }

        /// <summary>
        /// Convenience getter for accessing the targetname.
        /// </summary>
        public string TargetName
        {
            get
            {
                return this.targetField.TargetName;
            }
        }

        /// <summary>
        /// Convenience getter for accessing the format.
        /// </summary>
        public string FormatString
        {
            get
            {
                return this.targetField.Format;
            }
        }

        /// <summary>
        /// Get or set the target field this Mapping uses.
        /// </summary>
        [XmlElement("target")]
        public TargetField TargetField
        {
            get
            {
                return this.targetField;
            }
            set
            {
                if (value == null)
                {
                    throw new Exceptions.MappingMalformedException("Tried to assign null target field");
                }
                this.targetField = value;
            }
        }

        /// <summary>
        /// Get or set the source fields this Mapping uses.
        /// </summary>
        [XmlElement("source")]
        public SourceField[] SourceFields
        {
            get
            {
                return this.sourceFields;
            }
            set
            {
                // Null becomes an empty array, so AlertToTicket and IsValid can use sourceFields
                // without a null check.
                this.sourceFields = value ?? new SourceField[0];
            }
        }

        /// <summary>
        /// Get or set the boolean that will allow the mapping to run on alert updates
        /// </summary>
        [XmlAttribute("applyOnUpdate")]
        [DefaultValue(false)]
        public bool ApplyOnUpdate
        {
            get
            {
                return applyOnUpdate;
            }
            set
            {
                this.applyOnUpdate = value;
            }
        }

        /// <summary>
        /// This function performs the Mapping on the given parameters.
        /// </summary>
        /// <param name="alert">The alert to be used.</param>
        /// <param name="ticket">The ticket to be used, it will be changed after this function has returned.</param>
        /// <param name="isUpdate">True when the alert is an update</param>
        /// <param name="operationId">Optional easier identification in logging</param>
        /// <returns>True when the mapping resulted in a change on the ticket.</returns>
        public bool AlertToTicket(Alert alert, T ticket, bool isUpdate = false, string operationId = null)
        {
            if (this.TargetField == null)
            {
                throw new Exceptions.MappingMalformedException("Target field can not be empty");
            }
            // Mappings run on updates only when applyOnUpdate is set in the XML; it defaults to
            // false.
            if (isUpdate && !applyOnUpdate)
            {
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}not using mapping because of update");
                return false;
            }

            ConcurrentDictionary<string, string> sourceFieldResults = new ConcurrentDictionary<string, string>();
            // Locks on the alert object itself, not on AlertLock, so callers must lock the same
            // object to be excluded.
            lock (alert)
            {
                // Source fields are resolved in parallel, so which of two same-named fields wins
                // TryAdd is not fixed; the log text saying "first" does not follow declaration
                // order.
                sourceFields.AsParallel().ForAll(element =>
                {
                    if (!sourceFieldResults.TryAdd(element.Name, element.Content(alert, operationId)))
                    {
                        LogWrapper.Instance.Log.LogDebugMessage(
                            $"{(operationId != null ? operationId + " - " : string.Empty)}duplicate source element name '{element.Name}', only the first source element will be used");
                    }
                });
            }
            // Placeholders with no matching source name stay in the text as written, e.g. "{x}".
            string value = Format(FormatString, sourceFieldResults);
            // Returns whether the ticket was really changed; an equal value gives false.
            return this.TargetField.SetValue(value, ticket, operationId);
        }

        /// <summary>
        /// Tests the integrity of the Mapping.
        /// </summary>
        /// <returns>True when the Mapping is valid, false otherwise.</returns>
        public bool IsValid()
        {
            if (targetField == null)
            {
                LogWrapper.Instance.Log.LogDebugMessage("Mapping is invalid, a target element must exist");
                return false;
            }
            if (!targetField.IsValid())
            {
                return false;
            }
            // A format with placeholders such as "{host}" needs at least one source field to fill
            // it.
            if (sourceFields.Length == 0 &&
                System.Text.RegularExpressions.Regex.IsMatch(this.TargetField.Format, @"{\w+}"))
            {
                LogWrapper.Instance.Log.LogDebugMessage(
                    "Mapping is invalid, target innerText contains placeholders while there are no source elements");
                return false;
            }
            return sourceFields.All((sourceField) => sourceField.IsValid());
        }

        /// <summary>
        /// This Function replaces the variables in a string based on a Dictionary which maps string->string.
        /// </summary>
        /// <param name="formatString">The format string containing the variables, for example: '{var1} is replaced by var2'</param>
        /// <param name="values">The key/value pairs, for example: ("var1", "content1"), ("var2", "content2")</param>
        /// <returns>The resulting string, in our example: 'content1 is replaced by content2'</returns>
        private string Format(string formatString, ConcurrentDictionary<string, string> values)
        {
            // Replaces in key order; a value that contains another key's "{name}" may then be
            // replaced too. A null formatString throws here.
            string result = formatString.Clone() as string;
            foreach (string key in values.Keys)
            {
                string searchstring = "{" + key + "}";
                if (result != null)
                {
                    result = result.Replace(searchstring, values[key]);
                }
            }
            return result;
        }
    }
}

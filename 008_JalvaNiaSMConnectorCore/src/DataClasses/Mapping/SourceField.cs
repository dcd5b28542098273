/*
 * Resolves one named value from an alert. It either reads a public field of Alert by name or runs
 * an XPath query through Alert.RunQuery, then optionally narrows the text with a regex, converts
 * it to a time zone and maps it through transforms, in that order. Mapping.AlertToTicket calls
 * Content for every source in parallel and puts each result into the target format under the
 * source's Name.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using System.Linq;
using System.Text.RegularExpressions;
using JalvaNia.SMConnector.Core.Exceptions;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    /// <summary>
    /// A source field that takes an object of class T for resolving sources of type property, query or direct
    /// alert as source element.
    /// </summary>
    [XmlRoot("source")]
    public class SourceField
    {
        /// <summary>
        /// An invalid pattern is only logged here and the regex stays null, so no narrowing
        /// happens; the Regex property setter, used by XML loading, throws instead.
        /// </summary>
        public SourceField(FieldType type, string value, String name, string regex = null, string timeZone = null)
        {
            Name = name;
            this.type = type;
            this.sourceValue = value;
            transformList = new List<Transform>();
            this.timeZone = timeZone;
            if (regex != null)
            {
                try
                {
                    this.regex = new Regex(regex);
                }
                catch (ArgumentException exc)
                {
                    LogWrapper.Instance.Log.LogEvent(
                        "MAPPINGS_REGEX_INVALID", exc, regex);
                }
            }
        }

        /// <summary>
        /// Serialization default constructor
        /// </summary>
        public SourceField()
        {
            transformList = new List<Transform>();
        }

        [XmlAttribute("name")]
        public String Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
        [XmlAttribute("type")]
        public FieldType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        [XmlAttribute("value")]
        public string Value
        {
             get
            {
                return sourceValue;
            }
            set
            {
                sourceValue = value;
            }
        }

        [XmlAttribute("regex")]
        public string Regex
        {
            get
            {
                // Returns the pattern text, or null when no regex is set.
                return regex?.ToString();
            }
            set
            {
                regex = new Regex(value);
            }
        }

        [XmlAttribute("timeZone")]
        public string TimeZone
        {
            get
            {
                return timeZone;
            }
            set
            {
                timeZone = value;
            }
        }

        [XmlElement("transform")]
        public List<Transform> TransformList
        {
            get
            {
                return transformList;
            }
            set
            {
                transformList = value ?? new List<Transform>();
            }
        }

        /// <summary>
        /// Looks up a system time zone by id and turns the listed exceptions into false. A null id
        /// throws ArgumentNullException, which the filter does not catch; Content only passes a
        /// non-null zone.
        /// </summary>
        public static bool TryLoadTimeZone(string timezoneName, out TimeZoneInfo timeZoneInfo)
        {
            TimeZoneInfo tzoneInfo;
            try {
                tzoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezoneName);
                timeZoneInfo = tzoneInfo;
                return true;
            }
            catch (Exception exc) when (exc is TimeZoneNotFoundException || exc is InvalidTimeZoneException || exc is System.Security.SecurityException || exc is OutOfMemoryException)
            {
                // No action required.
            }
            timeZoneInfo = null;
            return false;
        }

        public static bool TryConvertTimeZone(string timeZone, DateTime time, out string result)
        {
            result = null;
            if (!TryLoadTimeZone(timeZone, out TimeZoneInfo tzoneInfo))
            {
                LogWrapper.Instance.Log.LogEvent("MAPPINGS_TIMEZONE_NOT_LOADABLE", null, timeZone);
                return false;
            }
            // The slashes are escaped so that a literal '/' is written, not the culture's date
            // separator. A UTC time of 13:00:00 converted to a zone at UTC+2 gives 15:00:00 in
            // this format.
            result = TimeZoneInfo.ConvertTime(time, tzoneInfo).ToString(@"MM\/dd\/yyyy HH:mm:ss");
            return true;
        }

        public string Content(Alert alert, string operationId = null)
        {
            string innerText = string.Empty;
            switch (type)
            {
                case FieldType.Property:
                    // Only public fields of Alert are found this way, not properties, and the name
                    // match is case-sensitive.
                    FieldInfo propertyInfo = alert.GetType().GetField(Value);
                    if (propertyInfo != null)
                    {
                        try
                        {
                            // A null field value becomes an empty string, and a Severity becomes
                            // its enum member name.
                            innerText = Convert.ToString(propertyInfo.GetValue(alert));
                            LogWrapper.Instance.Log.LogDebugMessage(
                                $"{(operationId != null ? operationId + " - " : string.Empty)}property '{Value}' resolved to '{innerText}' for sourcefield '{name}'");
                        }
                        catch (ArgumentException ex)
                        {
                            LogWrapper.Instance.Log.LogEvent("MAPPINGS_SOURCEFIELD_NOT_CONVERTIBLE", ex, Value, propertyInfo.FieldType);
                        }
                    }
                    else
                    {
                        LogWrapper.Instance.Log.LogDebugMessage(
                            $"{(operationId != null ? operationId + " - " : string.Empty)}property '{Value}' not found in the alert for sourcefield '{name}'");
                    }
                    break;
                case FieldType.Query:
                    // RunQuery already returns an empty string for an invalid query or a missing
                    // XML context.
                    innerText = alert.RunQuery(Value);
                    LogWrapper.Instance.Log.LogDebugMessage(
                        $"{(operationId != null ? operationId + " - " : string.Empty)}query '{Value}' resolved to '{innerText}' for sourcefield '{name}'");
                    break;
                // This branch covers FieldType.None and any undefined value. It returns before the
                // regex, time-zone and transform steps run.
                default:
                    LogWrapper.Instance.Log.LogDebugMessage(
                        $"{(operationId != null ? operationId + " - " : string.Empty)}unknown sourcefield type '{type}' for sourcefield '{name}', emtpy string will be returned");

                    return string.Empty;
            }

            if (regex != null) {
                string originalvalue = innerText;
                // Only the first match is kept, and no match gives an empty string: \d+ applied to
                // "host42 down" gives "42".
                innerText = regex.Match(innerText).ToString();
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}regex performed on sourcefield {this.name}; Regex: {this.Regex}; Original: {originalvalue}; Result: {innerText}");
            }

            // The regex runs first, so it can cut a timestamp out of longer text before the time
            // is parsed.
            if (timeZone != null)
            {
                var originalTime = innerText;
                try
                {
                    // A time with a UTC marker or offset is read as that instant; one without is
                    // taken as UTC.
                    var date = DateTime.Parse(innerText, null, DateTimeStyles.AdjustToUniversal);
                    // Setting the kind to Utc makes ConvertTime convert from UTC rather than from
                    // local time.
                    date = DateTime.SpecifyKind(date, DateTimeKind.Utc);
                    // If the zone cannot be loaded, innerText keeps the time as it was.
                    if (TryConvertTimeZone(timeZone, date, out var convertedTime))
                    {
                        innerText = convertedTime;
                        LogWrapper.Instance.Log.LogDebugMessage(
                            $"{(operationId != null ? operationId + " - " : string.Empty)}timezone conversion performed on sourcefield {this.name}; TimeZone: {this.TimeZone}; Original: {originalTime}; Result: {innerText}");
                    }
                } catch (FormatException)
                {
                    LogWrapper.Instance.Log.LogEvent("MAPPINGS_TIME_NOT_CONVERTIBLE", null, originalTime);
                }
            }

            // With no transforms, the value after the regex and time-zone steps is the result.
            if (TransformList.ToArray().Length == 0)
            {
                return innerText;
            }

            // Transforms are tried in list order, and the first one that returns non-null decides
            // the result.
            foreach (Transform transform in TransformList)
            {
                String candidate = transform.Apply(innerText, operationId);
                if (candidate != null)
                {
                    LogWrapper.Instance.Log.LogDebugMessage(
                        $"{(operationId != null ? operationId + " - " : string.Empty)}matching transform found for sourcefield '{name}'");
                    return candidate;
                }
            }
            LogWrapper.Instance.Log.LogDebugMessage(
                $"{(operationId != null ? operationId + " - " : string.Empty)}no matching transform found for sourcefield '{name}', return empty string");
            // Once transforms are configured, an unmatched value becomes empty instead of keeping
            // its text: "warn" with only a "crit" transform gives "".
            return string.Empty;
        }

        /// <summary>
        /// Tests the integrity of the SourceField class.
        /// </summary>
        /// <returns>True when the SourceField is valid, false otherwise.</returns>
        public bool IsValid()
        {
            // Only the name, value, type and transforms are checked; the regex and time zone are
            // not.
            if (this.name == null || this.Value == null || this.type == FieldType.None)
            {
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"Source field '{name}' is invalid. Name attribute, type attribute and value must be filled");
                return false;
            }
            return transformList.All((transformElement) => transformElement.IsValid());
        }

        private string name;
        private FieldType type;
        private string sourceValue;
        private Regex regex;
        private string timeZone;

        private List<Transform> transformList;
    }
}

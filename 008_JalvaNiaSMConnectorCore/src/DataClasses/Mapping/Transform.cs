/*
 * Maps a source value to a fixed target string when the value matches a regex or equals an exact
 * original. Apply returns null when nothing matches, and SourceField.Content then tries the next
 * transform in its list. The regex is compiled on the first Apply and reused afterwards.
 */
using System.Xml.Serialization;
using System;
using System.Text.RegularExpressions;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    [XmlRoot("transform")]
    public class Transform
    {
        private string original;
        private string regexPattern;
        private string target;
        /// <summary>
        /// Built on the first Apply. Setting RegexPattern afterwards leaves this compiled regex in
        /// use.
        /// </summary>
        private Regex regex;

        public Transform(string original, string target, string regexPattern=null)
        {
            this.Original = original;
            this.Target = target;
            this.RegexPattern = regexPattern;
        }

        public Transform()
        {
            // Default construct for XML serialization.
        }

        [XmlAttribute("original")]
        public string Original
        {
            get
            {
                return original;
            }
            set
            {
                original = value;
            }
        }

        [XmlAttribute("regex")]
        public string RegexPattern
        {
            get
            {
                return regexPattern;
            }
            set
            {
                regexPattern = value;
            }
        }

        [XmlAttribute("target")]
        public string Target
        {
            get
            {
                return target;
            }
            set
            {
                target = value;
            }
        }

        public string Apply(string value, string operationId = null)
        {
            // The regex is tried first; if it does not match, the exact comparison below still
            // runs.
            if (regexPattern != null)
            {
                if (regex == null)
                {
                    try
                    {
                        regex = new Regex(regexPattern);
                    }
                    catch (ArgumentException exc)
                    {
                        LogWrapper.Instance.Log.LogEvent(
                            "MAPPINGS_TRANSFORM_PATTERN_INVALID", exc, regexPattern);
                        // An invalid pattern returns null without trying Original. Because nothing
                        // is cached, every call tries to compile it again and logs again.
                        return null;
                    }
                }

                // IsMatch finds the pattern anywhere in the value: "err" matches "Server error"
                // unless the pattern is anchored.
                if (regex.IsMatch(value))
                {
                    LogWrapper.Instance.Log.LogDebugMessage(
                        $"{(operationId != null ? operationId + " - " : string.Empty)}transform match based on regex; Value: {value}; Regex: {regexPattern}; Result: {Target}");
                    return this.Target;
                }
            }

            // The comparison is ordinal and case-sensitive, so "Error" does not match "error".
            if (value.Equals(Original))
            {
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}transform match based on orignal; Value: {value}; Original: {Original}; Result: {Target}");
                return this.Target;
            }

            return null;
        }

        // Used in SourceField.IsValid().
        public bool IsValid()
        {
            // Target is required, together with at least one way to match, either Original or a
            // regex.
            return this.Target != null && (this.Original != null || this.regexPattern != null);
        }
    }
}

/*
 * Writes one formatted string into a ticket object. The text is first narrowed by an optional
 * regex and skipped if empty when configured. A dotted target name is then walked through public
 * fields, creating any null objects along the way, and the last member is set after conversion to
 * its type. The return value says whether the stored value changed. A missing member throws
 * ArgumentException with "targetName" and "ticketType" in Data, which Mappings.AlertToTicket logs.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalvaNia.SMConnector.Core.DataClasses.Mapping
{
    [XmlRoot("target")]
    public class TargetField
    {
        /// <summary>
        /// Stays null unless the Regex property is set; neither constructor sets it.
        /// </summary>
        private Regex regex;
        private string targetName;
        private string format;
        private bool skipIfEmpty;

        public TargetField(string targetName, string format)
        {
            this.targetName = targetName;
            this.format = format;
            skipIfEmpty = false;
        }

        // Serialization default constructor
        public TargetField()
        {
            skipIfEmpty = false;
        }

        [XmlAttribute("name")]
        public string TargetName
        {
            get
            {
                return targetName;
            }
            set
            {
                targetName = value;
            }
        }

        [XmlAttribute("regex")]
        public string Regex
        {
            get
            {
                return regex?.ToString();
            }
            set
            {
                // An invalid or null pattern throws here during loading.
                regex = new Regex(value);
            }
        }

        [XmlAttribute("skipIfEmpty")]
        public bool SkipIfEmpty
        {
            get
            {
                return skipIfEmpty;
            }
            set
            {
                skipIfEmpty = value;
            }
        }

        [XmlAttribute("value")]
        public string Format
        {
            get
            {
                return format;
            }
            set
            {
                format = value;
            }
        }

        public bool SetValue<T>(string value, T ticket, string operationId = null)
        {
            LogWrapper.Instance.Log.LogDebugMessage(
                $"{(operationId != null ? operationId + " - " : string.Empty)}trying to set targetfield '{targetName}' to value '{value}'");
            // Narrowing comes before the empty check, so a pattern that finds no match gives "",
            // which skipIfEmpty can then skip.
            if (regex != null) {
                var originalvalue = value;
                value = regex.Match(value).ToString();
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}regex performed on targetfield {targetName}; Regex: {Regex}; Original: {originalvalue}; Result: {value}");
            }

            // Without skipIfEmpty, an empty value is still written. A string member is set to "",
            // while a numeric member fails conversion and is logged.
            if (skipIfEmpty && string.IsNullOrEmpty(value)) {
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"{(operationId != null ? operationId + " - " : string.Empty)}skip targetfield '{targetName}', value is empty or null");
                return false;
            }
            // "Caller.Name" splits into ["Caller", "Name"]: the loop steps into Caller, and Name
            // is the member that is set.
            string[] fields = targetName.Split('.');
            object memberObject = ticket;
            for (int i = 0; i < fields.Length - 1; i++)
            {
                // Every segment except the last must be a public field; a property in the middle
                // of the path is not found and throws.
                FieldInfo field = memberObject.GetType().GetField(fields[i]);
                if (field == null)
                {
                    ArgumentException exc = new ArgumentException($"Variable could not be found with targetName: {this.TargetName}");
                    exc.Data.Add("targetName", this.TargetName);
                    exc.Data.Add("ticketType", memberObject.GetType().Name);
                    throw exc;
                }
                if (field.GetValue(memberObject) == null)
                {
                    // A null segment is filled with a new instance, which needs a parameterless
                    // constructor. The new object stays on the ticket even if a later step fails.
                    field.SetValue(memberObject, Activator.CreateInstance(field.FieldType));
                }
                memberObject = field.GetValue(memberObject);
            }
            // For the last segment a public field is tried first, then a property.
            FieldInfo fieldInfo = memberObject.GetType().GetField(fields.Last());
            if (fieldInfo != null)
            {
                try
                {
                    // ChangeType cannot target Nullable<T>, so the underlying type is used: "5"
                    // becomes an int for an int? member.
                    Type fieldType = Nullable.GetUnderlyingType(fieldInfo.FieldType) ?? fieldInfo.FieldType;
                    
                    // When the value is unchanged the method returns false, so a field that
                    // already holds 5 and receives "5" does not count as a change.
                    if (Equals(fieldInfo.GetValue(memberObject), Convert.ChangeType(value, fieldType)))
                    {
                        return false;
                    }
                    fieldInfo.SetValue(memberObject, Convert.ChangeType(value, fieldType));
                    return true;
                }
                catch (Exception exc) when (exc is InvalidCastException || exc is FormatException)
                {
                    // The member is left unchanged and no exception reaches the caller.
                    LogWrapper.Instance.Log.LogEvent(
                        "MAPPINGS_TARGETFIELD_NOT_CONVERTIBLE", exc, fieldInfo.Name);
                    return false;
                }
            }

            PropertyInfo propertyInfo = memberObject.GetType().GetProperty(fields.Last());
            if (propertyInfo == null)
            {
                ArgumentException exc = new
                    ArgumentException($"Property could not be found with targetName: {this.TargetName}");
                exc.Data.Add("targetName", this.TargetName);
                exc.Data.Add("ticketType", memberObject.GetType().Name);
                throw exc;
            }
            try
            {
                Type propertyType = Nullable.GetUnderlyingType(propertyInfo.PropertyType) ?? propertyInfo.PropertyType;
                if (Equals(propertyInfo.GetValue(memberObject), Convert.ChangeType(value, propertyType)))
                {
                    return false;
                }
                propertyInfo.SetValue(memberObject, Convert.ChangeType(value, propertyType));
                return true;
            }
            catch (FieldAccessException exc)
            {
                // Only "targetName" is attached here, which is the only key Mappings reads for
                // this exception.
                exc.Data.Add("targetName", this.TargetName);
                throw;
            }
            catch (Exception exc) when (exc is InvalidCastException ||exc is FormatException)
            {
                LogWrapper.Instance.Log.LogEvent("MAPPINGS_TARGETFIELD_NOT_CONVERTIBLE", exc, propertyInfo.Name);
            }
            // Reached only after a logged conversion failure; the property is left unchanged.
            return false;
        }

        /// <summary>
        /// Tests the integrity of the TargetField class.
        /// </summary>
        /// <returns>True when the TargetField is valid, false otherwise.</returns>
        public bool IsValid()
        {
            // Only the name and format are checked; the regex and skipIfEmpty are not.
            if (targetName == null || format == null)
            {
                LogWrapper.Instance.Log.LogDebugMessage(
                    $"Target field '{targetName}' is invalid. Name attribute and innerText must be filled");
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}

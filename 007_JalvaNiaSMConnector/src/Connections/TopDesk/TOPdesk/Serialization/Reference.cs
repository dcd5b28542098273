/*
 * A Reference holds one string value tagged as email, name or id. The Id, Email and Name
 * properties share that value and each returns it only when the tag matches. An optional allowed
 * list limits which tags may be set: the ReferenceType setter checks a new tag against it, and the
 * AllowedTypes setter checks the current tag. Either check throws ReferenceTypeNotAllowedException
 * on a mismatch. ReferenceConverter builds these from JSON and writes them back.
 */
namespace JalvaNia.SMConnector.Connections.TopDesk.TOPdesk.Serialization {
    using System.ComponentModel;
    using System.Linq;

    public class Reference {
        /// <summary>
        /// Starts as email, the enum's zero value, so a Reference from the parameterless
        /// constructor reads as email with an empty value.
        /// </summary>
        private ReferenceType     referenceType;
        /// <summary>
        /// Null lets any tag be set.
        /// </summary>
        private ReferenceType[]   allowedTypes = null;
        private string            value        = string.Empty;

        /// <summary>
        /// Names match exactly, so "Email" or "ID" reach the default branch and throw. The setter
        /// accepts the tag because no allowed list exists yet.
        /// </summary>
        public Reference(string type, string value) {
            switch (type) {
                case "email":
                    this.ReferenceType = ReferenceType.email;

                    break;
                case "name":
                    this.ReferenceType = ReferenceType.name;

                    break;
                case "id":
                    this.ReferenceType = ReferenceType.id;

                    break;
                default: {
                    // Appends ", " and each enum name, giving ", email, name, id" in the message.
                    var values = System.Enum.GetValues(typeof(ReferenceType));
                    var str    = string.Empty;

                    foreach (var val in values) {
                        str = $"{str}, {val}";
                    }

                    throw new Exceptions.InvalidJsonException($"A reference type can only be one of {str}. But it was {type}");
                }
            }

            this.value = value;
        }

        public Reference(ReferenceType type, string value) {
            ReferenceType = type;
            Value         = value;
        }

        public Reference() { }

        /// <summary>
        /// Each setter re-tags before storing, so if the allowed list rejects the tag the value
        /// stays unchanged. After Email = "a", Id and Name return null.
        /// </summary>
        public string Id {
            get {
                return this.referenceType == ReferenceType.id ? this.value : null;
            }

            set {
                this.ReferenceType = ReferenceType.id;
                this.value         = value;
            }
        }

        public string Email {
            get {
                return this.referenceType == ReferenceType.email ? this.value : null;
            }

            set {
                this.ReferenceType = ReferenceType.email;
                this.value         = value;
            }
        }

        public string Name {
            get {
                return this.referenceType == ReferenceType.name ? this.value : null;
            }

            set {
                this.ReferenceType = ReferenceType.name;
                this.value         = value;
            }
        }

        public ReferenceType ReferenceType {
            get {
                return this.referenceType;
            }

            set {
                if (this.allowedTypes == null) {
                    this.referenceType = value;
                }
                else {
                    if (this.allowedTypes.Contains(value)) {
                        this.referenceType = value;
                    }
                    else {
                        var comment = this.allowedTypes.Aggregate("Allowed referenceTypes: ", (current, referenceType) => current + $"{referenceType} ");

                        throw new Exceptions.ReferenceTypeNotAllowedException($"{comment}. Assigned reference type: {value}");
                    }
                }
            }
        }

        /// <summary>
        /// Changes only the value, keeping the tag and skipping the allowed-list check.
        /// </summary>
        public string Value {
            get {
                return this.value;
            }

            set {
                this.value = value;
            }
        }

        /// <summary>
        /// A new list must contain the current tag, so set the tag before narrowing; an empty array
        /// always throws.
        /// </summary>
        public ReferenceType[] AllowedTypes {
            get {
                return this.allowedTypes;
            }

            set {
                if (value == null) {
                    this.allowedTypes = null;
                }
                else {
                    if (value.Contains(this.referenceType)) {
                        this.allowedTypes = value;
                    }
                    else {
                        var comment = value.Aggregate("Tried to set allowed referenceTypes: ", (current, referenceType) => current + $"{referenceType} ");

                        throw new Exceptions.ReferenceTypeNotAllowedException($"{comment}. While reference type was: {this.referenceType}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// ReferenceConverter uses member names as JSON property names, so renaming one changes the
    /// JSON.
    /// </summary>
    public enum ReferenceType {
        [Description("email")]
        email = 0,

        [Description("name")]
        name,

        [Description("id")]
        id
    }
}

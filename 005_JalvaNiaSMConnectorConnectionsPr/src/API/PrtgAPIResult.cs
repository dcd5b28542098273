/*
 * Holds one PRTG object row as deserialized from JSON, with each column bound by a JsonProperty
 * name. Most columns come both as display text and as a _raw value, and nearly all of them are
 * kept as strings. Four Utc properties are computed from their _raw columns. Those columns count
 * days, fractions included, from the base date in rawBaseDateTime. The computed properties return
 * an invariant-culture date string, or an empty string when the raw value is missing or cannot be
 * converted.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace JalvaNia.SMConnector.Connections.Prtg.API
{
    public class PrtgAPIResult : IAPIResult
    {

        /// <summary>
        /// Typed as int, so deserialization fails if objid does not convert to an integer; the
        /// string columns accept any scalar value.
        /// </summary>
        [JsonProperty("objid")]
        public int Objid { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tags")]
        public string Tags { get; set; }


        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("downtime")]
        public string Downtime { get; set; }

        [JsonProperty("downtime_raw")]
        public string Downtime_raw { get; set; }

        [JsonProperty("downtimetime")]
        public string Downtimetime { get; set; }

        [JsonProperty("Downtimetime_raw")]
        public string Downtimetime_raw { get; set; }

        [JsonProperty("downtimesince")]
        public string Downtimesince { get; set; }

        [JsonProperty("downtimesince_raw")]
        public string Downtimesince_raw { get; set; }

        [JsonProperty("uptime")]
        public string Uptime { get; set; }

        [JsonProperty("uptime_raw")]
        public string Uptime_raw { get; set; }

        [JsonProperty("uptimetime")]
        public string Uptimetime { get; set; }

        [JsonProperty("uptimetime_raw")]
        public string Uptimetime_raw { get; set; }

        [JsonProperty("uptimesince")]
        public string Uptimesince { get; set; }

        [JsonProperty("uptimesince_raw")]
        public string Uptimesince_raw { get; set; }

        [JsonProperty("knowntime")]
        public string Knowntime { get; set; }

        [JsonProperty("knowntime_raw")]
        public string Knowntime_raw { get; set; }

        [JsonProperty("cumsince")]
        public string Cumsince { get; set; }

        /// <summary>
        /// Get-only and recomputed on every read from Cumsince_raw; with no setter it is never
        /// filled from JSON.
        /// </summary>
        public string CumsinceUtc => TryGetUtcDateTime(this.Cumsince_raw);

        [JsonProperty("cumsince_raw")]
        public string Cumsince_raw { get; set; }

        [JsonProperty("sensor")]
        public string Sensor { get; set; }

        [JsonProperty("interval")]
        public string Interval { get; set; }

        [JsonProperty("interval_raw")]
        public string Interval_raw { get; set; }

        [JsonProperty("lastcheck")]
        public string Lastcheck { get; set; }

        /// <summary>
        /// Same conversion as CumsinceUtc, applied to Lastcheck_raw.
        /// </summary>
        public string LastcheckUtc => TryGetUtcDateTime(this.Lastcheck_raw);

        [JsonProperty("lastcheck_raw")]
        public string Lastcheck_raw { get; set; }

        [JsonProperty("lastup")]
        public string Lastup { get; set; }

        /// <summary>
        /// Same conversion, applied to Lastup_raw.
        /// </summary>
        public string LastupUtc => TryGetUtcDateTime(this.Lastup_raw);

        [JsonProperty("lastup_raw")]
        public string Lastup_raw { get; set; }

        [JsonProperty("lastdown")]
        public string Lastdown { get; set; }

        /// <summary>
        /// Same conversion, applied to Lastdown_raw.
        /// </summary>
        public string LastdownUtc => TryGetUtcDateTime(this.Lastdown_raw);

        [JsonProperty("lastdown_raw")]
        public string Lastdown_raw { get; set; }

        [JsonProperty("device")]
        public string Device { get; set; }

        [JsonProperty("group")]
        public string Group { get; set; }

        [JsonProperty("probe")]
        public string Probe { get; set; }

        [JsonProperty("grpdev")]
        public string Grpdev { get; set; }

        [JsonProperty("notifiesx")]
        public string Notifiesx { get; set; }

        [JsonProperty("notifisx_raw")]
        public string Notifiesx_raw { get; set; }

        [JsonProperty("intervalx")]
        public string Intervalx { get; set; }

        /// <summary>
        /// Has no JsonProperty, so it binds by its own property name, which Newtonsoft matches
        /// without regard to case.
        /// </summary>
        public string Intervalx_raw { get; set; }

        [JsonProperty("access")]
        public string Access { get; set; }

        [JsonProperty("access_raw")]
        public string Access_raw { get; set; }

        [JsonProperty("dependency")]
        public string Dependency { get; set; }

        [JsonProperty("probegroupdevice")]
        public string Probegroupdevice { get; set; }

        [JsonProperty("probegroupdevice_raw")]
        public string Probegroupdevice_raw { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("status_raw")]
        public string Status_raw { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("message_raw")]
        public string Message_raw { get; set; }

        /// <summary>
        /// Like Objid, the value must convert to an integer or deserialization fails.
        /// </summary>
        [JsonProperty("priority")]
        public int Priority { get; set; }

        [JsonProperty("lastvalue")]
        public string Lastvalue { get; set; }

        [JsonProperty("lastvalue_raw")]
        public string Lastvalue_raw { get; set; }

        [JsonProperty("upsens")]
        public string Upsens { get; set; }

        [JsonProperty("upsens_raw")]
        public string Upsens_raw { get; set; }

        [JsonProperty("downsens")]
        public string Downsens { get; set; }

        [JsonProperty("downsens_raw")]
        public string Downsens_raw { get; set; }

        [JsonProperty("downacksens")]
        public string Downacksens { get; set; }
        [JsonProperty("downacksens_Raw")]
        public string Downacksens_raw { get; set; }

        [JsonProperty("partialdownsens")]
        public string Partialdownsens { get; set; }

        [JsonProperty("partialdownsens_raw")]
        public string Partialdownsens_raw { get; set; }

        [JsonProperty("warnsens")]
        public string Warnsens { get; set; }

        [JsonProperty("warnsens_raw")]
        public string Warnsens_raw { get; set; }

        [JsonProperty("pausedsens")]
        public string Pausedsens { get; set; }

        [JsonProperty("pausedsens_raw")]
        public string Pausedsens_raw { get; set; }

        [JsonProperty("unusualsens")]
        public string Unusualsens { get; set; }

        [JsonProperty("unusualsens_raw")]
        public string Unusualsens_raw { get; set; }

        [JsonProperty("undefinedsens")]
        public string Undefinedsens { get; set; }

        [JsonProperty("undefinedsens_raw")]
        public string Undefinedsens_raw { get; set; }

        [JsonProperty("totalsens")]
        public string Totalsens { get; set; }
        [JsonProperty("totalsens_raw")]
        public string Totalsens_raw { get; set; }

        [JsonProperty("favorite")]
        public string Favorite { get; set; }
        [JsonProperty("favorite_raw")]
        public string Favorite_raw { get; set; }
        [JsonProperty("schedule")]
        public string Schedule { get; set; }
        [JsonProperty("schedule_raw")]
        public string Schedule_raw { get; set; }
        [JsonProperty("comments")]
        public string Comments { get; set; }
        /// <summary>
        /// Turns a raw day count into a date string; null returns empty at once, and unparsable
        /// text or a count that pushes the date outside DateTime's range throws inside the try and
        /// also returns empty.
        /// </summary>
        private string TryGetUtcDateTime(string rawValue)
        {
            if (rawValue == null) return string.Empty;

            try
            {
                // AddDays returns a new DateTime, so the field stays the base for every later
                // conversion; for example, raw "1.5" gives the base plus 36 hours.
                var rawDateTime = rawBaseDateTime;
                // The invariant culture reads '.' as the decimal point on every machine and ',' as
                // a thousands separator, so "1,5" parses as 15, not one and a half.
                rawDateTime = rawDateTime.AddDays(Convert.ToDouble(rawValue, CultureInfo.InvariantCulture));
                // The value keeps Kind Utc, but the invariant general format writes month/day/year
                // and a 24-hour time with no zone marker.
                return rawDateTime.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception) { return string.Empty; }
        }

        /// <summary>
        /// Declared after the method, but instance field initializers run at construction, so the
        /// base is set before any Utc property can be read.
        /// </summary>
        readonly DateTime rawBaseDateTime = new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc);
    }
}

using System;
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    /// <summary>
    /// Google can send us either a date or date + time
    ///     Date:
    ///         "end": {
    ///             "date": "2015-03-20"
    ///         } 
    ///     Date+time:
    ///         "end": {
    ///             "dateTime": "2015-03-23T19:00:00-04:00"
    ///         } 
    /// </summary>
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleDateTime
    {
        /// <summary>
        /// Google sends date only as "date": "2015-03-20"
        /// </summary>
        [JsonProperty(propertyName: "date")]
        public string DateOnlyString
        {
            // Only one of "date" and "dateTime" is non-null at a time. With
            // NullValueHandling.Ignore, serializing then writes only the form that was last set.
            get { return "DATEONLY".Equals(_type) ? _theDate.Value.ToString("yyyy-MM-dd") : null; }
            set
            {
                // DateTime.Parse yields a local-kind value. Converting it to DateTimeOffset gives
                // it the machine's current offset, so "2015-03-20" keeps its calendar day.
                _theDate = DateTime.Parse(value);
                _type = "DATEONLY";
            }
        }

        /// <summary>
        /// Not a JSON property. It lets code build an all-day value without going through a string.
        /// </summary>
        public DateTimeOffset? DateOnly
        {
            get { return "DATEONLY".Equals(_type) ? _theDate : null; }
            set
            {
                _theDate = value;
                _type = "DATEONLY";
            }
        }

        /// <summary>
        /// Google sends date+time as "dateTime": "2015-03-23T19:00:00-04:00"
        /// </summary>
        [JsonProperty(propertyName: "dateTime")]
        public DateTimeOffset? DateWithTime
        {
            get { return "DATETIME".Equals(_type) ? _theDate : null; }
            set
            {
                _theDate = value;
                _type = "DATETIME";
            }
        }

        /// <summary>
        /// Google sends timeZone as "timeZone": "America/New_York"
        /// </summary>
        [JsonProperty(propertyName: "timeZone")]
        public string TimeZone { get; set; }

        //Back to regular C# land which is what we want to primarily work with
        public DateTime Value
        {
            // Throws when neither "date" nor "dateTime" has been set. The offset is dropped, so
            // "2015-03-23T19:00:00-04:00" reads as 19:00 on that date.
            get { return _theDate.Value.DateTime; }
        }

        /// <summary>
        /// Exactly one of the date, date-only or date-with-time setters decides which JSON form the
        /// getters expose.
        /// </summary>
        private DateTimeOffset? _theDate = null;
        private String _type = null;
    }
}

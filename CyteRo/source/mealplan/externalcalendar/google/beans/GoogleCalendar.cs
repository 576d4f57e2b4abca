/*
 * Holds one Google calendar's id, title and description for JSON exchange, plus the events the
 * connector loads for it.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    [JsonObject(MemberSerialization.OptIn)]
    class GoogleCalendar
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("summary")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Carries no JsonProperty, so under opt-in serialization it is neither read from nor sent
        /// as JSON; PopulateGoogleCalendars fills it after fetching.
        /// </summary>
        public List<GoogleCalendarEvent> Events { get; set; }
    }
}

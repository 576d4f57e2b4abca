/*
 * Wraps the "items" array of a Google event list reply; OptIn skips every other field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleCalendarEventsResponse
    {
        [JsonProperty(propertyName: "items")]
        public List<GoogleCalendarEvent> Events { get; set; }
    }
}

/*
 * Wraps the "items" array of a Google calendar list reply; OptIn skips every other field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleCalendarListResponse
    {
        [JsonProperty(propertyName: "items")]
        public List<GoogleCalendar> Calendars { get; set; }
    }
}

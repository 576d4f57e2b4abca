/*
 * JSON shapes for the calendar REST API: a calendar with id, name and description, and two
 * wrappers whose "data" array holds events or calendars. Events has no JsonProperty attribute; the
 * connector fills it after a separate events request.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.liveconnect.beans
{
    public class OutlookCalendar
    {
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }

        public List<OutlookEvent> Events { get; set; }
    }
    public class OutlookCalendarEventsResponse
    {
        [JsonProperty("data")]
        public List<OutlookEvent> Events { get; set; }
    }
    public class OutlookCalendarsResponse
    {
        [JsonProperty("data")]
        public List<OutlookCalendar> Calendars { get; set; }
    }
}

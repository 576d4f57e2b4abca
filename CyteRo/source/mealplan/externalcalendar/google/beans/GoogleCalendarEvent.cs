/*
 * JSON shape of a Google Calendar event, plus a Matches check that compares it with a planned
 * meal.
 */
using System;
using Newtonsoft.Json;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    /// <summary>
    /// OptIn means only members marked with JsonProperty are read or written, so CalendarID never
    /// goes to or from JSON.
    /// </summary>
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleCalendarEvent
    {
        [JsonProperty(propertyName: "id")]
        public string ID { get; set; }
        [JsonProperty(propertyName: "summary")]
        public string Name { get; set; }
        [JsonProperty(propertyName: "description")]
        public string Description { get; set; }
        [JsonProperty(propertyName: "start")]
        public GoogleDateTime Start { get; set; }
        [JsonProperty(propertyName: "end")]
        public GoogleDateTime End { get; set; }
        [JsonProperty(propertyName: "sequence")]
        public int Sequence { get; set; }

        //This is not set by the calendar, we set it when we fetch events from the calendar
        public string CalendarID { get; set; }

        /// <summary>
        /// Start and End exist even when the JSON lacks them, but their Value still needs a date to
        /// have been set.
        /// </summary>
        public GoogleCalendarEvent() : base()
        {
            Start = new GoogleDateTime();
            End = new GoogleDateTime();
        }

        /// <summary>
        /// Name and Description must both equal the meal's CalendarText, and both start and end
        /// must fall on the planned day. Only the dates are compared, and Sequence is ignored.
        /// </summary>
        public bool Matches(PlannedMeal plannedMeal)
        {
            return
                   (StringUtils.Equals(Name, plannedMeal.CalendarText)
                   && StringUtils.Equals(Description, plannedMeal.CalendarText)
                   && this.Start.Value.Date.Equals(plannedMeal.DatePlanned.Date)
                   && this.End.Value.Date.Equals(plannedMeal.DatePlanned.Date)
                   );
        }
    }
}

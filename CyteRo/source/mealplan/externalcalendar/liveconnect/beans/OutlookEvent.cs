/*
 * Holds a calendar event exchanged as JSON with snake_case property names, and tells whether it
 * already represents a given planned meal.
 */
using System;
using Newtonsoft.Json;
using CyteRo.source.mealplan.beans;
using CyteRo.source.common.utility;

namespace CyteRo.source.mealplan.externalcalendar.liveconnect.beans
{
    public class OutlookEvent
    {

        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("calendar_id")]
        public string CalendarID { get; set; }

        [JsonProperty("start_time")]
        public DateTimeOffset StartTime { get; set; }

        [JsonProperty("end_time")]
        public DateTimeOffset EndTime { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("is_all_day_event")]
        public bool IsAllDayEvent { get; set; }

        [JsonProperty("availability")]
        public string Availability { get; set; }

        [JsonProperty("visibility")]
        public string Visibility { get; set; }

        /// <summary>
        /// Both name and description must equal the meal's CalendarText under EqualsTrim. Start and
        /// end must both fall on the planned date, read from each offset's own clock time with time
        /// of day ignored. For a meal on day 5, an event running from day 5 to day 6 does not
        /// match.
        /// </summary>
        public bool Matches(PlannedMeal plannedMeal)
        {
            if (StringUtils.EqualsTrim(Name, plannedMeal.CalendarText) &&
                StringUtils.EqualsTrim(Description, plannedMeal.CalendarText) &&
                StartTime.DateTime.Date.Equals(plannedMeal.DatePlanned.Date) && 
                EndTime.DateTime.Date.Equals(plannedMeal.DatePlanned.Date))
            {
                return true;
            }

            return false;
        }
    }
}

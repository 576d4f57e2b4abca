/*
 * One entry of the "errors" array in a Google error reply, holding its domain, reason and message
 * strings; OptIn skips any other fields.
 */
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleError
    {
        [JsonProperty(propertyName: "domain")]
        public string Domain { get; set; }
        [JsonProperty(propertyName: "reason")]
        public string Reason { get; set; }
        [JsonProperty(propertyName: "message")]
        public string Message { get; set; }
    }
}

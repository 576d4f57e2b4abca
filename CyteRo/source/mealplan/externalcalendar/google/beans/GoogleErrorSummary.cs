/*
 * Contents of a Google "error" object: the code, kept as a string, the message, and the list of
 * individual errors that RestResult.FormattedError draws on.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleErrorSummary
    {
        [JsonProperty(propertyName: "errors")]
        public List<GoogleError> Errors { get; set; }
        [JsonProperty(propertyName: "code")]
        public string Code { get; set; }
        [JsonProperty(propertyName: "message")]
        public string Message { get; set; }
    }
}

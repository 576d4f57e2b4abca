/*
 * Top level of a Google error body; RestResult.Error deserializes the response text into this
 * shape.
 */
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.google.beans
{
    [JsonObject(memberSerialization: MemberSerialization.OptIn)]
    internal class GoogleErrorResponse
    {
        [JsonProperty(propertyName: "error")]
        public GoogleErrorSummary Error { get; set; }
    }
}

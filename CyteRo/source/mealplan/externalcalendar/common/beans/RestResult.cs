using Newtonsoft.Json;
using CyteRo.source.mealplan.externalcalendar.google.beans;

namespace CyteRo.source.mealplan.externalcalendar.common.beans
{
    /// <summary>
    /// Represents the result of a REST call made to a webservice, it has the raw data more or less
    /// and a couple helper functions
    /// </summary>
    class RestResult
    {
        public bool Success { get; set; }
        public string ResponseString { get; set; }

        public bool NotConnected { get; set; }
        public string ErrorSummary { get; set; }

        /// <summary>
        /// Throws if the body isn't valid JSON for T.
        /// </summary>
        public T GetAsObject<T>()
        {
            return JsonConvert.DeserializeObject<T>(this.ResponseString);
        }

        public string FormattedError
        {
            get
            {
                // Parses ResponseString on every access, and also throws if the body isn't JSON.
                GoogleErrorResponse err = this.Error;
                if (err != null)
                {
                    GoogleErrorSummary summary = err.Error;
                    if (summary != null)
                    {
                        // For example, "Error 401 - Invalid Credentials".
                        return "Error " + err.Error.Code + " - " + summary.Message;
                    }
                }
                return null;
            }
        }

        //Google Calendar specific
        public GoogleErrorResponse Error
        {
            get
            {
                if (this.ResponseString != null)
                {
                    return JsonConvert.DeserializeObject<GoogleErrorResponse>(ResponseString);
                }
                return null;
            }
        }
    }
}

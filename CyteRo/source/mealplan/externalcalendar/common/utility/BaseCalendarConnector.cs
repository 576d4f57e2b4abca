using CyteRo.source.common.utility;
using CyteRo.source.mealplan.externalcalendar.common.beans;
using CyteRo.source.mealplan.externalcalendar.common.interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace CyteRo.source.mealplan.externalcalendar.common.utility
{
    /// <summary>
    /// Base class for anything calendar provider specific (like Outlook, Google).
    /// Handles things like token management and implementation is designed to be singleton each.
    /// </summary>
    abstract class BaseCalendarConnector
    {
        private static string TAG = "BaseCalendarConnector";
        protected static string MEAL_PLAN_CALENDAR_NAME = "Meals";

        //For Google JSON serialization options
        protected static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings() {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateParseHandling = DateParseHandling.DateTimeOffset,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            //Informs the target api no to send values that have no data (IE we just need calendar name, 
            //there is a lot of metadata in that json for which we don't want to send blank data)
            //this will work if we do the serialization ourselves, if we let .NET WebClient do it, we need to mark
            //the class props with [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };
        #region Abstract methods to be implemented by each provider

        /// <summary>
        /// Calendar Provider specific login process.  Usually an Embedded browser.
        /// </summary>
        public abstract void Login();
        /// <summary>
        /// Calendar Provider specific token fetching process.  Usually an Embedded browser.
        /// </summary>
        protected abstract void GetNewAccessToken(RestResult result);

        protected abstract void SyncInternal(DateTime startDate, DateTime endDate,
            ExternalCalendarSyncResult syncResult);
        #endregion

        internal string AuthorizationCode { get; set; }
        protected string AccessToken { get; set; }
        protected RestResult LastRestResult { get; set; }

        internal IWebCalendarListener CalendarListener { get; set; }
        internal bool IsSyncing { get; private set; }

        protected WebClient _webClient;

        /// <summary>
        /// Only one sync runs at a time; a call made while IsSyncing is true returns without
        /// notifying the listener. The work runs on a BackgroundWorker, so the completion callback
        /// returns on the thread that called Sync. The flag is cleared only in that callback or
        /// when setup throws, so if the completion handler throws, the flag could stay set.
        /// </summary>
        public void Sync(DateTime startDate, DateTime endDate, bool userInitiated)
        {
            if (IsSyncing)
            {
                Log.d(TAG, "Skipping sync external calendar because sync is already running...");
                return;
            }

            // Set before the worker starts, so a second call arriving during setup is also
            // skipped.
            IsSyncing = true;

            try
            {
                if (CalendarListener != null)
                {
                    CalendarListener.CalendarSyncStarting();
                }

                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += (object s, DoWorkEventArgs args) =>
                {
                    //Stores the results of syncing our calendar with the calendar provider
                    //shows things that happened during the sync
                    ExternalCalendarSyncResult syncResult = new ExternalCalendarSyncResult();
                    try
                    {
                        // SyncInternal fills syncResult as it goes. An exception is turned into a
                        // failed result instead of being passed through RunWorkerCompleted's Error
                        // property.
                        SyncInternal(startDate, endDate, syncResult);
                    }
                    catch (Exception e)
                    {
                        syncResult.Success = false;
                        syncResult.ErrorMessage = e.Message;
                    }
                    args.Result = syncResult;
                };
                bw.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
                {
                    // e.Result is always an ExternalCalendarSyncResult here, because DoWork
                    // catches every exception before it sets the result.
                    ExternalCalendarSyncResult syncResult = (ExternalCalendarSyncResult)e.Result;
                    if (CalendarListener != null)
                    {
                        CalendarSyncFinishedArgs a = new CalendarSyncFinishedArgs();
                        a.Ran = true;
                        a.Success = syncResult.Success;
                        a.Result = syncResult;
                        a.UserInitiated = userInitiated;

                        //This is a cheezy way to determine if the internet was down
                        //the results don't really tell us this...
                        if (LastRestResult != null && LastRestResult.NotConnected) {
                            // NotConnected comes from the last REST call made on this connector.
                            // Because of that, a sync that failed for some other reason after an
                            // earlier connection failure could still be reported as not ran.
                            a.Ran = false;
                        }

                        if (!a.Success)
                        {
                            // An exception message from SyncInternal takes priority over the REST
                            // error details. Example: "Bad Request (Error 400 - Invalid value)".
                            if (StringUtils.IsNotEmpty(syncResult.ErrorMessage))
                            {
                                a.Message = syncResult.ErrorMessage;
                            }
                            else if (LastRestResult != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.Append(LastRestResult.ErrorSummary);
                                if (StringUtils.IsNotEmpty(LastRestResult.FormattedError))
                                {
                                    sb.Append(" (");
                                    sb.Append(LastRestResult.FormattedError);
                                    sb.Append(")");
                                }
                                else if (LastRestResult.NotConnected)
                                {
                                    sb.Append(" (No internet connection)");
                                }
                                a.Message = sb.ToString();
                            }
                        }
                        
                        CalendarListener.CalendarSyncFinished(a);
                    }

                    // Cleared even when there is no listener, so later syncs can run.
                    IsSyncing = false;
                };
                bw.RunWorkerAsync();
            }
            catch (Exception e)
            {
                Log.e(TAG, "Error in BaseCalendarConnector.Sync()", e);
                IsSyncing = false;
            }
        }
        /// <summary>
        /// On a 401 Unauthorized response, this refreshes the access token in the same result
        /// object and asks for one retry only if the refresh succeeded. Any other status, or a
        /// response that isn't HTTP, returns false.
        /// </summary>
        protected bool ShouldTryAgain(RestResult result, WebException e)
        {
            //Access token has expired
            if (e.Response is HttpWebResponse
                && (e.Response as HttpWebResponse).StatusCode == HttpStatusCode.Unauthorized)
            {
                this.GetNewAccessToken(result);
                //If we were able to get a new access code we should
                //execute the request again
                return result.Success;
            }
            return false;
        }

        protected void HandleRestError(RestResult result, WebException e)
        {
            try
            {
                // DNS and connect failures produce no response body. NotConnected is the only
                // signal the completion handler can use for "no internet".
                if (e.Status == WebExceptionStatus.NameResolutionFailure || e.Status == WebExceptionStatus.ConnectFailure)
                {
                    result.NotConnected = true;
                }

                // The error body is kept so that RestResult.FormattedError can parse Google's
                // error JSON later.
                if (e != null && e.Response != null)
                {
                    Stream stream = e.Response.GetResponseStream();
                    if (stream != null)
                    {
                        using (stream)
                        {
                            using (StreamReader sr = new StreamReader(stream))
                            {
                                result.ResponseString = sr.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failing to read the error body must not hide the original WebException handling.
                LogUtility.ProcessError(ex);
            }
        }
        /// <summary>
        /// Every value must be a JSON string, or deserialization into string values fails.
        /// </summary>
        protected static Dictionary<string, string> DeserializeJson(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
    
            //Important:  The content-type on the request and response must be application/json
    
            Dictionary<string, string> tokenResponse = serializer.Deserialize<Dictionary<string, string>>(json); 
            return tokenResponse;
        }
        /// <summary>
        /// Drop the time portion of a valid date for Google
        /// R Format:   2013-09-06T00:00:00-04:00 (has time)
        ///             2013-09-06 (has no time)
        /// Total # of chars in either case is the same, 10.  I am guessing if I send a date with time
        /// it will error if I try to delete, so I am dropping the time always since my insert/update routines
        /// use the same hours anyway (all day events).
        /// </summary>
        protected static string FormatDateDropTime(DateTime datetime)
        {
            // The local offset as "-04:00" or "+05:30", escaped for the query string, where a bare
            // "+" would read as a space.
            return Uri.EscapeDataString(FormatDateDropTime(datetime, datetime.Date.ToString("zzz")));
        }
        protected static string FormatDateDropTime(DateTime datetime, string timezoneOffset)
        {
            // The time is always midnight. The offset text is inserted literally, so the caller
            // decides its form.
            string format = "yyyy-MM-dd'T'HH:mm:ss'" + timezoneOffset + "'";
            return datetime.Date.ToString(format);
        }
        protected void InitWebClient()
        {
            // One WebClient is created lazily and reused for all requests from this connector.
            if (_webClient == null)
            {
                _webClient = new WebClient();
            }
        }
        /// <summary>
        /// Returns true when a request can go ahead. With no access token and no refresh token, it
        /// starts the login flow and returns false. With a refresh token, the result depends on the
        /// token refresh, which writes into the caller's result.
        /// </summary>
        protected bool CheckAccessToken(RestResult result)
        {
            //If we don't have an access token go get it
            if (StringUtils.IsEmpty(AccessToken))
            {
                //If we don't have a refresh token, we need to send the user back to the login screen
                if (StringUtils.IsEmpty(ExternalCalendarUtility.CalendarProviderRefreshToken))
                {
                    this.Login();
                    return false;
                }
                //We have a refresh token so get a new access token
                this.GetNewAccessToken(result);
                return result.Success;
            }

            //We already had an access token
            return true;
        }

        /// <summary>
        /// Do any provider specific disconnecting
        /// </summary>
        public abstract void Disconnect();


        public abstract string Name { get; }
    }
}

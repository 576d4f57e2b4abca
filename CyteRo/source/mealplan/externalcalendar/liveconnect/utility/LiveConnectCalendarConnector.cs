/*
 * Keeps local calendars and events in step with a remote calendar account over REST, then
 * publishes planned meals back to it. PopulateOutlookCalendars fetches every remote calendar with
 * its events for the date range. It files the one named MEAL_PLAN_CALENDAR_NAME in
 * MealPlanCalendar and the rest in OutlookCalendars. SyncInternal mirrors the others into SQLite
 * in one transaction, then pushes each planned meal as an all-day event into the meal-plan
 * calendar, creating that calendar if needed. Every remote call goes through ExecuteQueryApi or
 * ExecuteUpdateApi, which add the bearer token, retry when ShouldTryAgain allows, and leave the
 * latest outcome in LastRestResult. Login opens a window, and on close GetNewAccessToken trades
 * the authorization code for tokens.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Net;
using System.Text;
using System.Web;
using Calendar;
using Newtonsoft.Json;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.events.beans;
using CyteRo.source.mealplan.events.dao;
using CyteRo.source.mealplan.externalcalendar.common.beans;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.externalcalendar.liveconnect.beans;
using CyteRo.ui.mealplan.externalcalendar;

namespace CyteRo.source.mealplan.externalcalendar.liveconnect.utility
{
    class LiveConnectCalendarConnector : BaseCalendarConnector
    {
        private static string _clientID = "YOUR_CLIENT_ID";
        private static string _clientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Sent as redirect_uri in every token request and also exposed through RedirectURI.
        /// </summary>
        private static string _redirectURI = "https://login.live.com/oauth20_desktop.srf";

        /// <summary>
        /// Both endpoints are read from application settings each time they are used. Relative
        /// paths such as "me/calendars" are appended straight onto the API base, so that base must
        /// already end with its separator.
        /// </summary>
        private static string _tokenURI { get { return Properties.Settings.Default.LiveConnectTokenURI; } }
        private static string _apiURI { get { return Properties.Settings.Default.LiveConnectApiURI; } }

        internal static string ClientID
        {
            get { return _clientID; }
        }
        internal static string RedirectURI
        {
            get { return _redirectURI; }
        }

        /// <summary>
        /// Created on the first GetInstance call and reused afterwards, so OutlookCalendars and
        /// MealPlanCalendar carry over from one sync to the next.
        /// </summary>
        private static LiveConnectCalendarConnector _me;
        private LiveConnectCalendarConnector()
        {

        }
        public static LiveConnectCalendarConnector GetInstance()
        {
            if (_me == null)
            {
                _me = new LiveConnectCalendarConnector();
            }
            return _me;
        }
        public override string Name
        {
            get { return "Outlook"; }
        }
        /// <summary>
        /// Clears AuthorizationCode first, so a code left over from an earlier login cannot be
        /// exchanged if the window closes without producing a new one. Show does not wait; the
        /// exchange happens in the Closed handler.
        /// </summary>
        public override void Login()
        {
            AuthorizationCode = null;
            LiveConnectLoginWindow liveConnectLoginWindow = new LiveConnectLoginWindow();
            liveConnectLoginWindow.Closed += new EventHandler(liveConnectLoginWindow_Closed);
            liveConnectLoginWindow.Show();
        }

        /// <summary>
        /// Nothing happens unless the window left a non-empty code. The local RestResult is
        /// discarded; success or failure reaches the UI only through CalendarListener inside
        /// GetNewAccessToken.
        /// </summary>
        void liveConnectLoginWindow_Closed(object sender, EventArgs e)
        {
            if (StringUtils.IsNotEmpty(AuthorizationCode))
            {
                RestResult result = new RestResult();
                GetNewAccessToken(result);
            }
        }

        protected override void SyncInternal(DateTime startDate, DateTime endDate, ExternalCalendarSyncResult result)
        {
            // pull outlook calendar events

            result.Success = true;
            // A failed fetch stops the sync before any database work; LastRestResult keeps the
            // error summary set by the failing call.
            if (!PopulateOutlookCalendars(startDate, endDate))
            {
                result.Success = false;
                return;
            }

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction tran = conn.BeginTransaction())
                {
                    // pull local calendars
                    ObservableCollection<CalendarBean> localCalendarList = CalendarDAO.GetCalendars(true);
                    // Local calendars are keyed by their external ID. Dictionary.Add throws on a
                    // repeated or null key, so each listed calendar needs a distinct, non-null
                    // ExternalCalendarID.
                    Dictionary<string, CalendarBean> localCalendars = new Dictionary<string, CalendarBean>();
                    foreach (CalendarBean localCalendar in localCalendarList)
                    {
                        localCalendars.Add(localCalendar.ExternalCalendarID, localCalendar);
                    }

                    // pull local events
                    ObservableCollection<CalendarEvent> localEventList = CalendarDAO.GetEvents(startDate, endDate, null, true);
                    Dictionary<string, CalendarEvent> localEvents = new Dictionary<string, CalendarEvent>();
                    foreach (CalendarEvent localEvent in localEventList)
                    {
                        string localEventKey = localEvent.ExternalEventID + "|" + localEvent.StartDate.ToString();
                        localEvents.Add(localEventKey, localEvent);
                    }

                    foreach (OutlookCalendar outlookCalendar in OutlookCalendars)
                    {
                        CalendarBean localCalendar = null;
                        // A matched calendar is removed from the map. Whatever is left after the
                        // loop exists only locally and is deleted further down.
                        if (localCalendars.TryGetValue(outlookCalendar.ID, out localCalendar))
                        {
                            localCalendars.Remove(outlookCalendar.ID);
                        }

                        // A remote calendar with no local copy gets a new row, shown by default.
                        // Events below are attached through localCalendar.ID.
                        if (localCalendar == null)
                        {
                            // create
                            localCalendar = new CalendarBean();
                            localCalendar.Name = outlookCalendar.Name;
                            localCalendar.ExternalCalendarID = outlookCalendar.ID;
                            localCalendar.IsShowEvents = true;
                            if (!CalendarDAO.InsertCalendar(tran, localCalendar))
                            {
                                result.Success = false;
                                // This break leaves the calendar loop. The later delete steps
                                // check Success and are skipped, and the transaction is rolled
                                // back.
                                break;
                            }
                            result.LocalCalendarAdds.Add(outlookCalendar.Name);
                        }
                        else if (!StringUtils.Equals(localCalendar.Name, outlookCalendar.Name))
                        {
                            // update
                            localCalendar.Name = outlookCalendar.Name;
                            // The only calendar field synced on update is the name, and only when
                            // it differs.
                            if (!CalendarDAO.UpdateCalendar(tran, localCalendar))
                            {
                                result.Success = false;
                                break;
                            }
                            result.LocalCalendarUpdates.Add(outlookCalendar.Name);
                        }

                        if (outlookCalendar.Events != null)
                        {
                            foreach (OutlookEvent outlookEvent in outlookCalendar.Events)
                            {
                                // Events are kept if any part of them falls in the range, compared
                                // by date only. For a range of day 10 to day 12, an event ending
                                // on day 9 is skipped, while one running from day 12 to day 13 is
                                // kept.
                                if (outlookEvent.EndTime.Date < startDate.Date || outlookEvent.StartTime.Date > endDate.Date)
                                {
                                    continue;
                                }

                                CalendarEvent localEvent = null;
                                string outlookEventKey = outlookEvent.ID + "|" + outlookEvent.StartTime.DateTime.ToString();
                                if (localEvents.TryGetValue(outlookEventKey, out localEvent))
                                {
                                    localEvents.Remove(outlookEventKey);
                                }

                                if (localEvent == null)
                                {
                                    // create
                                    localEvent = new CalendarEvent();
                                    localEvent.Text = outlookEvent.Name;
                                    localEvent.StartDate = outlookEvent.StartTime.DateTime;
                                    localEvent.EndDate = outlookEvent.EndTime.DateTime;
                                    localEvent.CalendarID = localCalendar.ID;
                                    localEvent.ExternalEventID = outlookEvent.ID;
                                    if (!CalendarDAO.InsertEvent(tran, localEvent))
                                    {
                                        result.Success = false;
                                        // This break only leaves the event loop. The calendar loop
                                        // keeps running, but Success stays false, so nothing is
                                        // committed.
                                        break;
                                    }
                                    result.LocalEventAdds.Add(outlookEvent.Name + " on " + outlookEvent.StartTime);
                                }
                                else
                                {
                                    // The name, the start and the end must all be equal for the
                                    // local event to be left alone; any one difference rewrites
                                    // all three.
                                    if (StringUtils.Equals(outlookEvent.Name, localEvent.Text)
                                        && outlookEvent.StartTime.DateTime.Equals(localEvent.StartDate)
                                        && outlookEvent.EndTime.DateTime.Equals(localEvent.EndDate))
                                    {
                                        continue;
                                    }

                                    // update
                                    localEvent.Text = outlookEvent.Name;
                                    localEvent.StartDate = outlookEvent.StartTime.DateTime;
                                    localEvent.EndDate = outlookEvent.EndTime.DateTime;
                                    if (!CalendarDAO.UpdateEvent(tran, localEvent))
                                    {
                                        result.Success = false;
                                        break;
                                    }
                                    result.LocalEventUpdates.Add(outlookEvent.Name + " on " + outlookEvent.StartTime);
                                }
                            }
                        }
                    }

                    // delete local events missing from outlook
                    if (result.Success)
                    {
                        // The remaining entries are local events in the range, from GetEvents with
                        // the same start and end dates, whose key matched no remote event. They
                        // are deleted.
                        foreach (CalendarEvent localEvent in localEvents.Values)
                        {
                            if (!CalendarDAO.DeleteEvent(tran, localEvent.ID))
                            {
                                result.Success = false;
                                break;
                            }
                            result.LocalEventDeletes.Add(localEvent.Text + " on " + localEvent.StartDate);
                        }
                    }

                    // delete local calendars missing from outlook
                    if (result.Success)
                    {
                        // The remaining calendars had no remote counterpart among
                        // OutlookCalendars. The meal-plan calendar is never in that list, so it is
                        // not mirrored locally.
                        foreach (CalendarBean localCalendar in localCalendars.Values)
                        {
                            if (!CalendarDAO.DeleteCalendar(tran, localCalendar))
                            {
                                result.Success = false;
                                break;
                            }
                            result.LocalCalendarDeletes.Add(localCalendar.Name);
                        }
                    }

                    // Every local change of this phase lands in one commit or none.
                    if (result.Success)
                    {
                        tran.Commit();
                    }
                    else
                    {
                        tran.Rollback();
                    }
                }
            }

            // This runs whether the first phase committed or rolled back. The meal-plan phase
            // below still runs after a rollback; with Success already false its own transaction is
            // also rolled back, although its remote calls still go out.
            Properties.Settings.Default.Save();

            // pull local meal plan meals
            ObservableCollection<PlannedMeal> localMealPlans = MealPlanDAO.GetPlannedMeals(startDate, endDate);

            // create meal plan calendar?
            if (!CheckMealPlanCalendar(result))
            {
                result.Success = false;
                return;
            }

            Dictionary<string, OutlookEvent> mealPlannedOutlookEvents = new Dictionary<string, OutlookEvent>();
            // Events is null when CheckMealPlanCalendar had to look up or create the calendar,
            // because neither path fetches events. In that case no remote meal events are
            // considered.
            if (MealPlanCalendar.Events != null)
            {
                foreach (OutlookEvent outlookEvent in MealPlanCalendar.Events)
                {
                    if (outlookEvent.EndTime.Date >= startDate.Date && outlookEvent.StartTime.Date <= endDate.Date)
                    {
                        // Remote meal events are keyed by event ID; Add requires those IDs to be
                        // distinct.
                        mealPlannedOutlookEvents.Add(outlookEvent.ID, outlookEvent);
                    }
                }
            }

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                using (SQLiteTransaction tran = conn.BeginTransaction())
                {
                    // add
                    foreach (PlannedMeal localMealPlan in localMealPlans)
                    {
                        OutlookEvent outlookEvent = null;
                        // A meal already linked to a remote event claims it by its stored ID. If
                        // that event is not among the fetched ones, outlookEvent stays null, and a
                        // new event is created and its ID written over the old link.
                        if (StringUtils.IsNotEmpty(localMealPlan.ExternalCalendarEventID))
                        {
                            if(mealPlannedOutlookEvents.TryGetValue(localMealPlan.ExternalCalendarEventID, out outlookEvent))
                            {
                                mealPlannedOutlookEvents.Remove(localMealPlan.ExternalCalendarEventID);
                            }
                        }
                        else
                        {
                            // An unlinked meal adopts the first remote event that Matches it. The
                            // adopted event is removed from the map so no second meal can claim
                            // it, and its ID is stored on the meal in this transaction.
                            string matchingKey = null;
                            foreach (KeyValuePair<string, OutlookEvent> outlookEventEntry in mealPlannedOutlookEvents)
                            {
                                if (outlookEventEntry.Value.Matches(localMealPlan))
                                {
                                    outlookEvent = outlookEventEntry.Value;
                                    matchingKey = outlookEventEntry.Key;
                                    break;
                                }
                            }

                            if (StringUtils.IsNotEmpty(matchingKey))
                            {
                                mealPlannedOutlookEvents.Remove(matchingKey);

                                // update scheduled meal with oe id
                                if (!MealPlanDAO.UpdateMealPlanExternalCalendarEventID(localMealPlan.ID, outlookEvent.ID, tran))
                                {
                                    result.Success = false;
                                    // Returning here skips Commit. Disposing an uncommitted
                                    // transaction discards the changes made so far in this phase.
                                    return;
                                }
                            }
                        }

                        // A new event spans the planned day as an all-day event, from midnight to
                        // the next midnight. A meal planned at 18:30 on day D becomes day D 00:00
                        // to day D+1 00:00.
                        if (outlookEvent == null)
                        {
                            // create
                            outlookEvent = new OutlookEvent();

                            outlookEvent.Name = localMealPlan.CalendarText;
                            outlookEvent.Description = localMealPlan.CalendarText;
                            outlookEvent.StartTime = localMealPlan.DatePlanned.Date;
                            outlookEvent.EndTime = localMealPlan.DatePlanned.Date.AddDays(1);
                            outlookEvent.IsAllDayEvent = true;
                            outlookEvent.CalendarID = MealPlanCalendar.ID;

                            // CreateCalendarEvent copies the new remote ID into outlookEvent, and
                            // that ID is then stored on the meal. The remote event stays even if
                            // this transaction is later rolled back.
                            if (!CreateCalendarEvent(outlookEvent))
                            {
                                result.Success = false;
                                return;
                            }
                            result.RemoteEventAdds.Add(outlookEvent.Name + " on " + outlookEvent.StartTime);
                            if (!MealPlanDAO.UpdateMealPlanExternalCalendarEventID(localMealPlan.ID, outlookEvent.ID, tran))
                            {
                                result.Success = false;
                                return;
                            }
                        }
                        else
                        {
                            // Only events that Matches rejects are rewritten. The why text lists
                            // the differing fields for the sync report.
                            if (!outlookEvent.Matches(localMealPlan))
                            {
                                // update
                                StringBuilder why = new StringBuilder();
                                if (!StringUtils.Equals(outlookEvent.Name, localMealPlan.CalendarText))
                                {
                                    why.Append("Updating name from [" + outlookEvent.Name + "] to [" + localMealPlan.CalendarText + "]\n");
                                }
                                if (!StringUtils.Equals(outlookEvent.Description, localMealPlan.CalendarText))
                                {
                                    why.Append("Updating description from [" + outlookEvent.Description + "] to [" + localMealPlan.CalendarText + "]\n");
                                }
                                if (!Equals(outlookEvent.StartTime.DateTime.Date, localMealPlan.DatePlanned.Date))
                                {
                                    why.Append("Updating start time from [" + outlookEvent.StartTime.DateTime.Date + "] to [" + localMealPlan.DatePlanned.Date + "]\n");
                                }
                                // The end is compared with the planned date itself, because
                                // GetCalendarEvents has already pulled a one-day all-day event's
                                // end back to its start day.
                                if (!Equals(outlookEvent.EndTime.DateTime.Date, localMealPlan.DatePlanned.Date))
                                {
                                    why.Append("Updating end time from [" + outlookEvent.EndTime.DateTime.Date + "] to [" + localMealPlan.DatePlanned.Date + "]\n");
                                }
                                // Drops the newline after the last reason. The text is empty when
                                // Matches found a difference that none of these four checks names.
                                if (why.Length > 1)
                                {
                                    why.Remove(why.Length - 1, 1);
                                }

                                outlookEvent.Name = localMealPlan.CalendarText;
                                outlookEvent.Description = localMealPlan.CalendarText;
                                outlookEvent.StartTime = localMealPlan.DatePlanned.Date;
                                // The day that GetCalendarEvents took off is added back before
                                // sending, restoring the midnight-to-midnight span.
                                outlookEvent.EndTime = localMealPlan.DatePlanned.Date.AddDays(1);
                                outlookEvent.IsAllDayEvent = true;

                                if (!UpdateCalendarEvent(outlookEvent))
                                {
                                    result.Success = false;
                                    return;
                                }
                                result.RemoteEventUpdates.Add(outlookEvent.Name + " on " + outlookEvent.StartTime + " (" + why.ToString() + ")");
                            }
                        }
                    }

                    // Commits the meal-to-event links written during this phase.
                    if (result.Success)
                    {
                        tran.Commit();
                    }
                    else
                    {
                        tran.Rollback();
                    }
                }
            }

            // delete from outlook
            foreach (OutlookEvent outlookEvent in mealPlannedOutlookEvents.Values)
            {
                if (!DeleteCalendarEvent(outlookEvent))
                {
                    result.Success = false;
                    return;
                }
                result.RemoteEventDeletes.Add(outlookEvent.Name + " on " + outlookEvent.StartTime);
            }
        }
        /// <summary>
        /// Sorts calendars by name: one named MEAL_PLAN_CALENDAR_NAME, case ignored, becomes
        /// MealPlanCalendar, and the rest are mirrored locally. Events are fetched for every
        /// calendar. A failed event fetch for any calendar makes this return false, like a failed
        /// calendar fetch.
        /// </summary>
        public bool PopulateOutlookCalendars(DateTime startDate, DateTime endDate)
        {
            // State is reset before fetching, so after a failure the lists hold only what was
            // gathered up to the failing call.
            OutlookCalendars = new List<OutlookCalendar>();
            MealPlanCalendar = null;
            List<OutlookCalendar> calendars = GetCalendars();
            if (calendars == null)
            {
                return false;
            }

            foreach (OutlookCalendar calendar in calendars)
            {
                if (StringUtils.EqualsIgnoreCase(calendar.Name, MEAL_PLAN_CALENDAR_NAME))
                {
                    MealPlanCalendar = calendar;
                }
                else
                {
                    OutlookCalendars.Add(calendar);
                }
                // Events are fetched for the meal-plan calendar too; SyncInternal later reads them
                // through MealPlanCalendar.Events.
                calendar.Events = GetCalendarEvents(calendar, startDate, endDate);
                if (calendar.Events == null)
                {
                    return false;
                }
            }
            return true;
        }

        private List<OutlookCalendar> OutlookCalendars { get; set; }
        private OutlookCalendar MealPlanCalendar { get; set; }

        private bool CheckMealPlanCalendar(ExternalCalendarSyncResult result)
        {
            if (MealPlanCalendar != null)
            {
                return true;
            }
            // GetCalendarByName makes a new calendar-list request instead of reusing earlier
            // results.
            MealPlanCalendar = GetCalendarByName(MEAL_PLAN_CALENDAR_NAME);
            if (MealPlanCalendar != null)
            {
                return true;
            }

            return CreateMealPlanCalendar(result);
        }

        /// <summary>
        /// On success the calendar carries the ID returned by the service, but its Events stays
        /// null.
        /// </summary>
        private bool CreateMealPlanCalendar(ExternalCalendarSyncResult result)
        {
            OutlookCalendar mealPlanCalendar = new OutlookCalendar();
            mealPlanCalendar.Name = MEAL_PLAN_CALENDAR_NAME;
            mealPlanCalendar.Description = "CyteRo publishes your meal plan into this calendar";

            bool created = CreateCalendar(mealPlanCalendar);
            if (created)
            {
                MealPlanCalendar = mealPlanCalendar;
                result.RemoteCalendarAdds.Add(mealPlanCalendar.Name);
            }
            return created;
        }

        /// <summary>
        /// Returns null on failure. The error summary on LastRestResult is then the only detail
        /// left for the caller.
        /// </summary>
        private List<OutlookCalendar> GetCalendars()
        {
            LastRestResult = ExecuteQueryApi("me/calendars");
            if (LastRestResult.Success)
            {
                return LastRestResult.GetAsObject<OutlookCalendarsResponse>().Calendars;
            }
            LastRestResult.ErrorSummary = "Failed to retrieve calendars from Outlook";
            return null;
        }
        private OutlookCalendar GetCalendarByName(string name)
        {
            List<OutlookCalendar> calendars = GetCalendars();

            // The name match ignores case, and the first match in service order wins.
            foreach (OutlookCalendar calendar in calendars)
            {
                if (StringUtils.EqualsIgnoreCase(calendar.Name, name))
                {
                    return calendar;
                }
            }
            return null;
        }

        private bool CreateCalendar(OutlookCalendar calendar)
        {
            LastRestResult = ExecuteUpdateApi("me/calendars", "POST", calendar);
            if (LastRestResult.Success)
            {
                OutlookCalendar newCalendar = LastRestResult.GetAsObject<OutlookCalendar>();
                // Only the ID is copied from the response, so the caller keeps working with its
                // own object.
                calendar.ID = newCalendar.ID;

                return true;
            }
            LastRestResult.ErrorSummary = "Failed to create calendar " + calendar.Name;
            return false;
        }

        /// <summary>
        /// The request path is the encoded calendar ID plus "/events", with start_time and end_time
        /// built by FormatDateDropTime. The end goes one day past endDate so the last day is
        /// covered: a range of day 10 to day 12 is asked for as day 10 through day 13.
        /// </summary>
        private List<OutlookEvent> GetCalendarEvents(OutlookCalendar calendar, DateTime startDate, DateTime endDate)
        {
            StringBuilder requestUrl = new StringBuilder();
            requestUrl.Append(HttpUtility.UrlEncode(calendar.ID));
            requestUrl.Append("/events");
            requestUrl.Append("?start_time=");
            requestUrl.Append(FormatDateDropTime(startDate));
            requestUrl.Append("&end_time=");
            requestUrl.Append(FormatDateDropTime(endDate.AddDays(1)));

            LastRestResult = ExecuteQueryApi(requestUrl.ToString());
            if (LastRestResult.Success)
            {
                OutlookCalendarEventsResponse response = LastRestResult.GetAsObject<OutlookCalendarEventsResponse>();

                foreach (OutlookEvent outlookEvent in response.Events)
                {
                    // A one-day all-day event gets its end moved back a day, so its start and end
                    // fall on the same date. That keeps the date filters and meal comparisons in
                    // SyncInternal in agreement. Longer all-day events are left as they are.
                    if (outlookEvent.IsAllDayEvent)
                    {
                        if (outlookEvent.StartTime.AddDays(1) == outlookEvent.EndTime)
                        {
                            outlookEvent.EndTime = outlookEvent.EndTime.AddDays(-1);
                        }
                    }
                }
                return response.Events;
            }
            LastRestResult.ErrorSummary = "Failed to retrieve events for calendar " + calendar.Name;
            return null;
        }

        private bool CreateCalendarEvent(OutlookEvent calendarEvent)
        {
            StringBuilder requestUrl = new StringBuilder();
            // Without a CalendarID the event is posted to the bare "events" path.
            if (StringUtils.IsNotEmpty(calendarEvent.CalendarID))
            {
                requestUrl.Append(HttpUtility.UrlEncode(calendarEvent.CalendarID));
                requestUrl.Append("/");
            }
            requestUrl.Append("events");

            LastRestResult = ExecuteUpdateApi(requestUrl.ToString(), "POST", calendarEvent);
            if (LastRestResult.Success)
            {
                OutlookEvent outlookEvent = LastRestResult.GetAsObject<OutlookEvent>();
                calendarEvent.ID = outlookEvent.ID;
                return true;
            }
            LastRestResult.ErrorSummary = "Failed to create event " + calendarEvent.Name;
            return false;
        }

        private bool UpdateCalendarEvent(OutlookEvent calendarEvent)
        {
            // The PUT goes to the encoded event ID alone, and the event's ID is then refreshed
            // from the response.
            LastRestResult = ExecuteUpdateApi(HttpUtility.UrlEncode(calendarEvent.ID), "PUT", calendarEvent);
            if (LastRestResult.Success)
            {
                OutlookEvent outlookEvent = LastRestResult.GetAsObject<OutlookEvent>();
                calendarEvent.ID = outlookEvent.ID;
                return true;
            }
            LastRestResult.ErrorSummary = "Failed to update event " + calendarEvent.Name;
            return false;
        }

        private bool DeleteCalendarEvent(OutlookEvent calendarEvent)
        {
            // With no body, ExecuteUpdateApi sends an empty string and removes the Content-Type
            // header.
            LastRestResult = ExecuteUpdateApi(HttpUtility.UrlEncode(calendarEvent.ID), "DELETE", null);
            if (!LastRestResult.Success)
            {
                LastRestResult.ErrorSummary = "Failed to delete event " + calendarEvent.Name;
            }
            return LastRestResult.Success;
        }

        protected override void GetNewAccessToken(RestResult result)
        {
            // refreshMode only controls whether the listener is told. The grant type chosen below
            // depends only on whether a refresh token is stored, so a stored token is used even
            // when the account is not marked as connected.
            bool refreshMode = ExternalCalendarUtility.IsConnectedToOutlook && StringUtils.IsNotEmpty(ExternalCalendarUtility.CalendarProviderRefreshToken);

            StringBuilder requestUrl = new StringBuilder();
            // The token request is a GET whose parameters are appended to the query string as they
            // are, without URL encoding.
            requestUrl.Append(_tokenURI);
            requestUrl.Append("?");
            requestUrl.Append("client_id=");
            requestUrl.Append(ClientID);
            requestUrl.Append("&client_secret=");
            requestUrl.Append(_clientSecret);
            requestUrl.Append("&redirect_uri=");
            requestUrl.Append(RedirectURI);
            if (StringUtils.IsNotEmpty(ExternalCalendarUtility.CalendarProviderRefreshToken))
            {
                requestUrl.Append("&grant_type=refresh_token");
                requestUrl.Append("&refresh_token=");
                requestUrl.Append(ExternalCalendarUtility.CalendarProviderRefreshToken);
            }
            else
            {
                requestUrl.Append("&grant_type=authorization_code");
                requestUrl.Append("&code=");
                requestUrl.Append(AuthorizationCode);
            }

            using (WebClient webClient = new WebClient())
            {
                try
                {
                    var jsonObject = DeserializeJson(webClient.DownloadString(requestUrl.ToString()));

                    // Success requires only that an access_token field is present. A refresh token
                    // is replaced only when the response includes one, so otherwise the stored one
                    // is kept.
                    result.Success = jsonObject.ContainsKey("access_token");
                    if (result.Success)
                    {
                        AccessToken = jsonObject["access_token"];
                        ExternalCalendarUtility.CalendarProvider = "OUTLOOK";
                        if (jsonObject.ContainsKey("refresh_token"))
                        {
                            ExternalCalendarUtility.CalendarProviderRefreshToken = jsonObject["refresh_token"];
                        }
                    }
                    else
                    {
                        result.ErrorSummary = "Live Connect refused to authorize the connection";
                    }

                    // The listener hears the outcome after an interactive login, whether it
                    // succeeded or failed. It hears nothing during a silent refresh, or when an
                    // exception is thrown.
                    if (CalendarListener != null && !refreshMode)
                    {
                        CalendarListener.CalendarConnectedChanged(result.Success);
                    }
                }
                catch (WebException wex)
                {
                    // HandleRestError records the error details on result before the exception is
                    // logged.
                    HandleRestError(result, wex);
                    LogUtility.ProcessError(wex, false);
                    result.Success = false;
                }
                catch (Exception ex)
                {
                    LogUtility.ProcessError(ex, false);
                    result.Success = false;
                }
            }

        }

        public override void Disconnect()
        {

        }

        /// <summary>
        /// Nothing is sent when CheckAccessToken fails; the result comes back as CheckAccessToken
        /// left it. The loop repeats only while ShouldTryAgain says so for a WebException. Any
        /// other exception is logged and returned with Success not set.
        /// </summary>
        private RestResult ExecuteQueryApi(string requestUrl)
        {
            RestResult result = new RestResult();

            if (CheckAccessToken(result))
            {

                InitWebClient();

                while (true)
                {
                    try
                    {
                        // The headers are set on every pass, so a retry sends the current
                        // AccessToken. Content-Type is removed because the shared _webClient may
                        // still carry it from an earlier update request.
                        _webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;
                        _webClient.Headers.Remove(HttpRequestHeader.ContentType);

                        result.ResponseString = _webClient.DownloadString(_apiURI + requestUrl);
                        result.Success = true;
                    }
                    catch (WebException wex)
                    {
                        if (ShouldTryAgain(result, wex))
                        {
                            continue;
                        }
                        HandleRestError(result, wex);
                    }
                    catch (Exception ex)
                    {
                        LogUtility.ProcessError(ex, false);
                    }
                    break;
                }
            }
            return result;
        }

        private RestResult ExecuteUpdateApi(string requestUrl, string method, object data)
        {
            RestResult result = new RestResult();

            if (CheckAccessToken(result))
            {
                InitWebClient();

                // The body is serialized once, before the retry loop, so every retry sends the
                // same payload.
                string requestBody = "";
                if (data != null)
                {
                    requestBody = JsonConvert.SerializeObject(data, jsonSerializerSettings);
                }

                while (true)
                {
                    try
                    {
                        _webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;
                        // The JSON Content-Type is set only when there is a body; a DELETE with no
                        // data sends without one.
                        if (StringUtils.IsNotEmpty(requestBody))
                        {
                            _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        }
                        else
                        {
                            _webClient.Headers.Remove(HttpRequestHeader.ContentType);
                        }

                        result.ResponseString = _webClient.UploadString(_apiURI + requestUrl, method, requestBody);
                        result.Success = true;
                    }
                    catch (WebException wex)
                    {
                        if (ShouldTryAgain(result, wex))
                        {
                            continue;
                        }
                        HandleRestError(result, wex);
                    }
                    catch (Exception ex)
                    {
                        LogUtility.ProcessError(ex, false);
                    }
                    break;
                }
            }

            return result;
        }
    }
}

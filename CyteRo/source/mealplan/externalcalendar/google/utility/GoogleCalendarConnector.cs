/*
 * Connects to Google Calendar over its REST API and syncs it both ways with the local database for
 * a date range. SyncInternal first calls PopulateGoogleCalendars, which sorts the fetched
 * calendars into the shared GoogleCalendars list and MealPlanCalendar property and loads their
 * events. It then copies those calendars and events into local tables in one SQLite transaction.
 * After that it publishes planned meals as date-only events into the calendar named
 * MEAL_PLAN_CALENDAR_NAME, creating that calendar if needed. Every calendar API call goes through
 * ExecuteQueryApi or ExecuteUpdateApi, which attach the bearer AccessToken that GetNewAccessToken
 * obtains. The calling operation keeps the outcome in LastRestResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Text;
using CyteRo.Properties;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.externalcalendar.common.beans;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.externalcalendar.google.beans;
using CyteRo.source.mealplan.externalcalendar.liveconnect.beans;
using CyteRo.source.mealplan.events.beans;
using CyteRo.ui.mealplan.externalcalendar;
using CyteRo.source.mealplan.events.dao;
using global::Calendar;
using System.Web;

namespace CyteRo.source.mealplan.externalcalendar.google.utility
{
    class GoogleCalendarConnector : BaseCalendarConnector
    {
        private static string _clientID = "YOUR_GOOGLE_CLIENT_ID";
        private static string _clientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        /// <summary>
        /// This is the out-of-band redirect from Google's installed-app OAuth flow, so the
        /// authorization code is shown to the user instead of being sent to a local listener.
        /// </summary>
        private static string _redirectURI = "urn:ietf:wg:oauth:2.0:oob";
        private static string _tokenURI { get { return Settings.Default.GoogleTokenURI; } }
        /// <summary>
        /// Both URIs are read from application settings on every access. Request paths are appended
        /// directly to the API URI, so that setting has to end with a path separator.
        /// </summary>
        private static string _apiURI { get { return Settings.Default.GoogleApiURI; } }

        /// <summary>
        /// The single shared instance, created lazily by GetInstance. Because of it,
        /// GoogleCalendars and MealPlanCalendar carry over between syncs until
        /// PopulateGoogleCalendars resets them.
        /// </summary>
        private static GoogleCalendarConnector _me;

        internal static string ClientID
        {
            get { return _clientID; }
        }

        internal static string RedirectURI
        {
            get { return _redirectURI; }
        }

        /// <summary>
        /// Holds the calendars other than the meal plan one from the last PopulateGoogleCalendars
        /// call, each with Events filled; the first sync phase copies these into the database.
        /// </summary>
        private List<GoogleCalendar> GoogleCalendars { get; set; }

        /// <summary>
        /// Holds the calendar whose name matched MEAL_PLAN_CALENDAR_NAME, or null when there was
        /// none. CheckMealPlanCalendar fills it by lookup or creation before meals are published.
        /// </summary>
        private GoogleCalendar MealPlanCalendar { get; set; }


        private GoogleCalendarConnector()
        {
        }

        public static GoogleCalendarConnector GetInstance()
        {
            if (_me == null)
            {
                _me = new GoogleCalendarConnector();
            }

            return _me;
        }

        public override string Name
        {
            get { return "Google"; }
        }

        public override void Login()
        {
            // Clearing the code first means the Closed handler can only redeem a code obtained
            // during this login. Show returns at once, so Login finishes before the user does.
            AuthorizationCode = null;
            GoogleLoginWindow loginWindow = new GoogleLoginWindow();
            loginWindow.Closed += googleLoginWindow_Closed;
            loginWindow.Show();
        }

        private void googleLoginWindow_Closed(object sender, EventArgs e)
        {
            // An empty code means the window closed without one, and no token request is made. The
            // RestResult is local and dropped; the outcome reaches the UI through CalendarListener
            // inside GetNewAccessToken.
            if (StringUtils.IsNotEmpty(AuthorizationCode))
            {
                RestResult result = new RestResult();
                GetNewAccessToken(result);
            }
        }

        #region Sync

        /// <summary>
        /// Runs in two phases, each with its own connection and transaction, so the meal phase
        /// cannot undo what the calendar phase committed. Calls to Google take effect immediately
        /// and stay in place even when a local transaction rolls back.
        /// </summary>
        protected override void SyncInternal(DateTime startDate, DateTime endDate, ExternalCalendarSyncResult result)
        {
            // Starts as true; each failing step below sets it to false, and the commit checks and
            // delete passes read it.
            result.Success = true;

            /*
             * Retrieve calendars and events from Google 
             */

            if (!PopulateGoogleCalendars(startDate, endDate))
            {
                // Nothing local has been touched yet, and LastRestResult carries the ErrorSummary
                // of the call that failed.
                result.Success = false;
                return;
            }

            /*
             * Synchronize the Corn Dogs calendars from Google with the ones in the database 
             */

            using (SQLiteConnection con = CommonUtility.GetConnection())
            {
                // Every local calendar and event change in this phase goes through this
                // transaction and is committed only if all inserts, updates and deletes succeeded.
                using (SQLiteTransaction transaction = con.BeginTransaction())
                {
                    //
                    // Get calendars and events from the database
                    //

                    ObservableCollection<CalendarBean> cornDogCalendars = CalendarDAO.GetCalendars(true);
                    // The map is keyed by ExternalCalendarID, and Dictionary.Add throws on a
                    // repeated or null key, so each local calendar needs a distinct, non-null
                    // external ID. Entries still here after the Google loop have no Google
                    // counterpart and are deleted.
                    Dictionary<string, CalendarBean> localCalendarMap = new Dictionary<string, CalendarBean>();
                    foreach (CalendarBean cornDogCalendar in cornDogCalendars)
                    {
                        localCalendarMap.Add(cornDogCalendar.ExternalCalendarID, cornDogCalendar);
                    }

                    ObservableCollection<CalendarEvent> cornDogEvents = CalendarDAO.GetEvents(startDate, endDate, null, true);
                    // Local events in the range use the same scheme, keyed by ExternalEventID
                    // across all calendars; whatever is left unclaimed is deleted after the loop.
                    Dictionary<string, CalendarEvent> localCalendarEventMap = new Dictionary<string, CalendarEvent>();
                    foreach (CalendarEvent cornDogEvent in cornDogEvents)
                    {
                        string key = cornDogEvent.ExternalEventID;
                        localCalendarEventMap.Add(key, cornDogEvent);
                    }


                    //
                    // Iterate over the Google calendars, updating, inserting into, or removing from the database
                    //

                    foreach (GoogleCalendar googleCalendar in GoogleCalendars)
                    {
                        /*
                         * Update the calendar
                         */

                        CalendarBean localCalendar = null;
                        // Removing the matched entry is what marks the local calendar as still
                        // present in Google, sparing it from the delete pass.
                        if (localCalendarMap.TryGetValue(googleCalendar.ID, out localCalendar))
                        {
                            localCalendarMap.Remove(googleCalendar.ID);
                        }

                        // A calendar with no local counterpart is inserted with events shown. If
                        // the insert fails, the whole calendar loop stops.
                        if (localCalendar == null)
                        {
                            localCalendar = new CalendarBean();
                            localCalendar.Name = googleCalendar.Name;
                            localCalendar.ExternalCalendarID = googleCalendar.ID;
                            localCalendar.IsShowEvents = true;

                            if (!CalendarDAO.InsertCalendar(transaction, localCalendar))
                            {
                                result.Success = false;
                                break;
                            }

                            result.LocalCalendarAdds.Add(googleCalendar.Name);
                        }
                        else if (!StringUtils.Equals(localCalendar.Name, googleCalendar.Name))
                        {
                            // Only a name change triggers an update; the Google description is not
                            // copied locally.
                            localCalendar.Name = googleCalendar.Name;
                            if (!CalendarDAO.UpdateCalendar(transaction, localCalendar))
                            {
                                result.Success = false;
                                break;
                            }

                            result.LocalCalendarUpdates.Add(googleCalendar.Name);
                        }



                        /*
                         * Update the calendar's events
                         */

                        if (googleCalendar.Events != null)
                        {
                            foreach (GoogleCalendarEvent googleCalendarEvent in googleCalendar.Events)
                            {
                                // Keeps events that overlap the sync range by date, ignoring time
                                // of day. With a range from day 3 to day 7, an event ending on day
                                // 2 or starting on day 8 is skipped, while one running from day 7
                                // to day 9 is kept.
                                if (googleCalendarEvent.End.Value.Date < startDate.Date || googleCalendarEvent.Start.Value.Date > endDate.Date)
                                {
                                    continue;
                                }

                                CalendarEvent localEvent = null;
                                string localEventKey = googleCalendarEvent.ID;
                                // Events are matched by Google event ID only; removing the entry
                                // spares the local event from the delete pass.
                                if (localCalendarEventMap.TryGetValue(localEventKey, out localEvent))
                                {
                                    localCalendarEventMap.Remove(localEventKey);
                                }

                                if (localEvent == null)
                                {
                                    // A new local event is attached to the local calendar found or
                                    // inserted above, and it stores the Google ID so the next sync
                                    // finds it by key.
                                    localEvent = new CalendarEvent();
                                    localEvent.Text = googleCalendarEvent.Name;
                                    localEvent.StartDate = googleCalendarEvent.Start.Value;
                                    localEvent.EndDate = googleCalendarEvent.End.Value;
                                    localEvent.CalendarID = localCalendar.ID;
                                    localEvent.ExternalEventID = googleCalendarEvent.ID;

                                    // A failed insert leaves only this event loop. Because
                                    // result.Success stays false, the delete passes are skipped
                                    // and the transaction rolls back.
                                    if (!CalendarDAO.InsertEvent(transaction, localEvent))
                                    {
                                        result.Success = false;
                                        break;
                                    }

                                    result.LocalEventAdds.Add(googleCalendarEvent.Name + " on " + googleCalendarEvent.Start.Value);
                                }
                                else
                                {
                                    // The local event is rewritten only when the title, start or
                                    // end differs; an unchanged event is neither written nor
                                    // reported.
                                    if (!(StringUtils.Equals(googleCalendarEvent.Name, localEvent.Text) &&
                                        googleCalendarEvent.Start.Value.Equals(localEvent.StartDate) &&
                                        googleCalendarEvent.End.Value.Equals(localEvent.EndDate)))
                                    {
                                        localEvent.Text = googleCalendarEvent.Name;
                                        localEvent.StartDate = googleCalendarEvent.Start.Value;
                                        localEvent.EndDate = googleCalendarEvent.End.Value;

                                        if (!CalendarDAO.UpdateEvent(transaction, localEvent))
                                        {
                                            result.Success = false;
                                            break;
                                        }

                                        result.LocalEventUpdates.Add(googleCalendarEvent.Name + " on " + googleCalendarEvent.Start.Value);
                                    }
                                }


                            }
                        }
                    }

                    /*
                     * Iterate over the Corn Dog events not found in Google
                     */

                    if (result.Success)
                    {
                        // Local events in the range that no Google event claimed are deleted, but
                        // only if nothing has failed so far. Events go before calendars.
                        foreach (CalendarEvent cornDogEvent in localCalendarEventMap.Values)
                        {
                            if (!CalendarDAO.DeleteEvent(transaction, cornDogEvent.ID))
                            {
                                result.Success = false;
                                break;
                            }

                            result.LocalEventDeletes.Add(cornDogEvent.Text + " on " + cornDogEvent.StartDate);
                        }
                    }

                    /*
                     * Iterate over the Corn Dogs calendars not found in Google
                     */

                    if (result.Success)
                    {
                        // Local calendars that Google no longer lists are deleted, again only if
                        // every earlier step succeeded.
                        foreach (CalendarBean cornDogCalendar in localCalendarMap.Values)
                        {
                            if (!CalendarDAO.DeleteCalendar(transaction, cornDogCalendar))
                            {
                                result.Success = false;
                                break;
                            }

                            result.LocalCalendarDeletes.Add(cornDogCalendar.Name);
                        }
                    }

                    // The whole first phase is committed or rolled back as one unit.
                    if (result.Success)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Rollback();
                    }
                }
            }

            Settings.Default.Save();


            /*
             * Work the published calendar (meal plan)
             */

            ObservableCollection<PlannedMeal> plannedMeals = MealPlanDAO.GetPlannedMeals(startDate, endDate);

            /*
             * Check to see if the Corn dogs calendar needs to be created. If it does not exist, 
             * create it.
             */

            if (!CheckMealPlanCalendar(result))
            {
                // Without a meal plan calendar nothing can be published. The first phase's commit
                // or rollback already stands.
                result.Success = false;
                return;
            }


            //
            // Map the calendar events into a dictionary so we can track which ones need to be deleted
            //

            Dictionary<string, GoogleCalendarEvent> externalEventMap = new Dictionary<string, GoogleCalendarEvent>();
            // Events is null when CheckMealPlanCalendar found the calendar by name or created it,
            // since neither path loads events. In that case the map stays empty and every planned
            // meal becomes a new Google event.
            if (MealPlanCalendar.Events != null)
            {
                foreach (GoogleCalendarEvent externalEvent in MealPlanCalendar.Events)
                {
                    // Uses the same overlap-by-date filter as the first phase, so out-of-range
                    // events are never matched, updated or deleted.
                    if (externalEvent.End.Value.Date < startDate.Date || externalEvent.Start.Value.Date > endDate.Date)
                    {
                        continue;
                    }

                    // Add throws on a repeated ID. Whatever remains in this map after the meal
                    // loop is deleted from Google at the end.
                    externalEventMap.Add(externalEvent.ID, externalEvent);
                }
            }


            //
            // Iterate over the meal plan items and sync them with the external calendar
            //

            using (SQLiteConnection con = CommonUtility.GetConnection())
            {
                // This transaction only holds the writes of ExternalCalendarEventID back to
                // planned meals; the Google calls inside the loop are not undone by a rollback.
                using (SQLiteTransaction transaction = con.BeginTransaction())
                {
                    foreach (PlannedMeal plannedMeal in plannedMeals)
                    {
                        /*
                         * Find the corresponding external calendar entry. The ExternalCalendarEventID is the primary means
                         * to match up the event. If it is not set, we will revert to matching the event content. 
                         */

                        GoogleCalendarEvent mealPlanEvent = null;
                        // A stored event ID is relied on exclusively. If it is set but missing
                        // from the map, for example because the event was removed in Google, no
                        // content match is tried, and a new event is created below that replaces
                        // the stored ID.
                        if (StringUtils.IsNotEmpty(plannedMeal.ExternalCalendarEventID))
                        {
                            if (externalEventMap.TryGetValue(plannedMeal.ExternalCalendarEventID, out mealPlanEvent))
                            {
                                externalEventMap.Remove(plannedMeal.ExternalCalendarEventID);
                            }
                        }
                        else
                        {
                            // Without a stored ID, the first event whose content matches the meal
                            // is adopted and its ID saved, so later syncs match it by ID.
                            string matchKey = null;
                            foreach (KeyValuePair<string, GoogleCalendarEvent> pair in externalEventMap)
                            {
                                if (pair.Value.Matches(plannedMeal))
                                {
                                    mealPlanEvent = pair.Value;
                                    matchKey = pair.Key;
                                    break;
                                }
                            }

                            if (StringUtils.IsNotEmpty(matchKey))
                            {
                                externalEventMap.Remove(matchKey);

                                if (!MealPlanDAO.UpdateMealPlanExternalCalendarEventID(plannedMeal.ID, mealPlanEvent.ID, transaction))
                                {
                                    result.Success = false;
                                    // Returning inside the using blocks skips Commit, so the ID
                                    // writes made so far in this phase are not committed. Events
                                    // already created or updated in Google remain.
                                    return;
                                }
                            }
                        }


                        //
                        // Add or update as necessary
                        //

                        if (mealPlanEvent == null)
                        {
                            // A meal with no matching event becomes a new date-only event, with
                            // CalendarText used as both title and description.
                            mealPlanEvent = new GoogleCalendarEvent();
                            mealPlanEvent.Name = plannedMeal.CalendarText;
                            mealPlanEvent.Description = plannedMeal.CalendarText;
                            mealPlanEvent.Start.DateOnly = plannedMeal.DatePlanned;
                            // Google treats the end of a date-only event as exclusive, so a meal
                            // on day 5 is sent as start day 5, end day 6. GetCalendarEvents shifts
                            // such one-day events back when fetching them.
                            mealPlanEvent.End.DateOnly = plannedMeal.DatePlanned.AddDays(1);
                            mealPlanEvent.CalendarID = MealPlanCalendar.ID;

                            // CreateCalendarEvent copies the new Google ID into mealPlanEvent,
                            // which the ID write below needs.
                            if (!CreateCalendarEvent(mealPlanEvent))
                            {
                                result.Success = false;
                                return;
                            }

                            result.RemoteEventAdds.Add(mealPlanEvent.Name + " on " + mealPlanEvent.Start.Value);

                            if (!MealPlanDAO.UpdateMealPlanExternalCalendarEventID(plannedMeal.ID, mealPlanEvent.ID, transaction))
                            {
                                result.Success = false;
                                return;
                            }
                        }
                        else
                        {
                            // Matches decides whether the remote event is out of date. The log
                            // lines below only name the fields that differ; all four fields are
                            // rewritten either way.
                            if (!mealPlanEvent.Matches(plannedMeal))
                            {
                                StringBuilder buff = new StringBuilder();
                                if (!StringUtils.Equals(mealPlanEvent.Name, plannedMeal.CalendarText))
                                {
                                    buff.Append("Updating name from [" + mealPlanEvent.Name + "] to [" + plannedMeal.CalendarText + "]\n");
                                }
                                if (!StringUtils.Equals(mealPlanEvent.Description, plannedMeal.CalendarText))
                                {
                                    buff.Append("Updating description from [" + mealPlanEvent.Description + "] to [" + plannedMeal.CalendarText + "]\n");
                                }
                                if (!mealPlanEvent.Start.Value.Date.Equals(plannedMeal.DatePlanned.Date))
                                {
                                    buff.Append("Updating start time from [" + mealPlanEvent.Start.Value.Date + "] to [" + plannedMeal.DatePlanned.Date + "]\n");
                                }
                                // The end is compared with DatePlanned itself, not the day after,
                                // because fetched one-day events already had their end moved back
                                // to the start date.
                                if (!mealPlanEvent.End.Value.Date.Equals(plannedMeal.DatePlanned.Date))
                                {
                                    buff.Append("Updating end time from [" + mealPlanEvent.End.Value.Date + "] to [" + plannedMeal.DatePlanned.Date + "]\n");
                                }
                                // Each appended reason ends with a newline, and dropping the last
                                // character removes the trailing one. A single reason, such as a
                                // renamed meal, ends up as one line with no newline.
                                if (buff.Length > 1)
                                {
                                    buff.Remove(buff.Length - 1, 1);
                                }

                                mealPlanEvent.Name = plannedMeal.CalendarText;
                                mealPlanEvent.Description = plannedMeal.CalendarText;
                                mealPlanEvent.Start.DateOnly = plannedMeal.DatePlanned;
                                // This sets the same exclusive end as for a new event, undoing the
                                // shift applied when the event was fetched.
                                mealPlanEvent.End.DateOnly = plannedMeal.DatePlanned.AddDays(1);

                                // UpdateCalendarEvent sends the whole event with PUT, so every
                                // serialized field on mealPlanEvent is written back.
                                if (!UpdateCalendarEvent(mealPlanEvent))
                                {
                                    result.Success = false;
                                    return;
                                }

                                result.RemoteEventUpdates.Add(mealPlanEvent.Name + " on " + mealPlanEvent.Start.Value + " (" + buff.ToString() + ")");
                            }
                        }

                    }

                    // Commits the stored event IDs only if no earlier step in either phase set
                    // result.Success to false.
                    if (result.Success)
                    {
                        transaction.Commit();
                    }
                    else
                    {
                        transaction.Rollback();
                    }
                }
            }

            //
            // Delete any events that were not matched on the calendar
            //
            foreach (GoogleCalendarEvent externalEvent in externalEventMap.Values)
            {
                if (!DeleteCalendarEvent(externalEvent))
                {
                    result.Success = false;
                    return;
                }

                result.RemoteEventDeletes.Add(externalEvent.Name + " on " + externalEvent.Start.Value);
            }
        }

        #endregion

        #region Calendar operations

        /// <summary>
        /// Returns false when the calendar list or the event fetch for any calendar fails.
        /// </summary>
        public bool PopulateGoogleCalendars(DateTime startDate, DateTime endDate)
        {
            //
            // Get calendars
            //

            GoogleCalendars = new List<GoogleCalendar>();
            // Resetting first means a meal plan calendar found in an earlier sync is not reused if
            // it has since disappeared.
            MealPlanCalendar = null;
            List<GoogleCalendar> googleCalendars = GetCalendars();
            if (googleCalendars == null)
            {
                return false;
            }

            foreach (GoogleCalendar googleCalendar in googleCalendars)
            {
                //
                // Set the corn dogs meal plan calendar separately
                //

                if (StringUtils.EqualsIgnoreCase(googleCalendar.Name, MEAL_PLAN_CALENDAR_NAME))
                {
                    MealPlanCalendar = googleCalendar;
                }
                else
                {
                    GoogleCalendars.Add(googleCalendar);
                }

                //
                // Get the events for the calendar
                //

                googleCalendar.Events = GetCalendarEvents(googleCalendar, startDate, endDate);
                // Events are loaded for the meal plan calendar too. One failed fetch ends the
                // method and leaves GoogleCalendars partly filled.
                if (googleCalendar.Events == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Works in three steps, in order: reuse the calendar from PopulateGoogleCalendars, look it
        /// up by name with a fresh list call, or else create it. A calendar found or created here
        /// has no Events loaded.
        /// </summary>
        private bool CheckMealPlanCalendar(ExternalCalendarSyncResult result)
        {
            //
            // If populated, then return
            //

            if (MealPlanCalendar != null)
            {
                return true;
            }

            //
            // See if the meal plan calender exists
            //

            MealPlanCalendar = GetCalendarByName(MEAL_PLAN_CALENDAR_NAME);
            if (MealPlanCalendar != null)
            {
                return true;
            }

            //
            // Meal plan calendar does not exist, so create it
            //

            return CreateMealPlanCalendar(result);
        }

        /// <summary>
        /// CreateCalendar copies Google's new ID into calendar, so it can serve as MealPlanCalendar
        /// right away. The remote add is reported only on success.
        /// </summary>
        private bool CreateMealPlanCalendar(ExternalCalendarSyncResult result)
        {
            GoogleCalendar calendar = new GoogleCalendar();
            calendar.Name = MEAL_PLAN_CALENDAR_NAME;
            calendar.Description = "CyteRo publishes your meal plan into this calendar";

            bool OK = CreateCalendar(calendar);

            if (OK)
            {
                MealPlanCalendar = calendar;
                result.RemoteCalendarAdds.Add(calendar.Name);
            }

            return OK;
        }


        private List<GoogleCalendar> GetCalendars()
        {
            // Keeps only the Calendars of the parsed response from one request. On failure it
            // returns null and leaves an ErrorSummary in LastRestResult.
            LastRestResult = ExecuteQueryApi("users/me/calendarList");
            if (LastRestResult.Success)
            {
                return LastRestResult.GetAsObject<GoogleCalendarListResponse>().Calendars;
            }

            LastRestResult.ErrorSummary = "Failed to retrieve calendars from Google";
            return null;
        }

        private GoogleCalendar GetCalendarByName(string name)
        {
            // Calls GetCalendars again rather than reading GoogleCalendars; the first
            // EqualsIgnoreCase match wins.
            foreach (GoogleCalendar calendar in GetCalendars())
            {
                if (StringUtils.EqualsIgnoreCase(calendar.Name, name))
                {
                    return calendar;
                }
            }

            return null;
        }


        private bool CreateCalendar(GoogleCalendar calendar)
        {
            // Only the ID is taken from Google's response; the rest of calendar stays as it was
            // sent. Under opt-in serialization, Events is not part of the POST body.
            LastRestResult = ExecuteUpdateApi("calendars", "POST", calendar);
            if (LastRestResult.Success)
            {
                GoogleCalendar newCalendar = LastRestResult.GetAsObject<GoogleCalendar>();
                calendar.ID = newCalendar.ID;
                return true;
            }

            LastRestResult.ErrorSummary = "Failed to create calendar " + calendar.Name;
            return false;
        }


        private List<GoogleCalendarEvent> GetCalendarEvents(GoogleCalendar calendar, DateTime startDate, DateTime endDate)
        {
            StringBuilder buff = new StringBuilder();

            buff.Append("calendars/");
            // Calendar IDs are URL-encoded so characters such as '@' or '#' stay inside the path
            // segment.
            buff.Append(HttpUtility.UrlEncode(calendar.ID));

            buff.Append("/events");

            // singleEvents=true asks Google to expand recurring events into individual instances,
            // so each instance is synced and matched on its own.
            buff.Append("?singleEvents=true");
            buff.Append("&timeMin=");
            buff.Append(FormatDateDropTime(startDate));
            buff.Append("&timeMax=");
            // Google's timeMax is exclusive, so it is set to the day after endDate to cover the
            // last day; a range ending on day 7 queries up to day 8.
            buff.Append(FormatDateDropTime(endDate.AddDays(1)));

            LastRestResult = ExecuteQueryApi(buff.ToString());
            if (LastRestResult.Success)
            {
                GoogleCalendarEventsResponse response = LastRestResult.GetAsObject<GoogleCalendarEventsResponse>();
                foreach (GoogleCalendarEvent googleCalendarEvent in response.Events)
                {
                    // An all-day event on day 5 arrives with end day 6; start plus one day equals
                    // the end, so the end becomes day 5. Multi-day all-day events keep their
                    // exclusive end, and timed events are untouched.
                    if (googleCalendarEvent.End.DateOnly.HasValue && googleCalendarEvent.Start.Value.AddDays(1) == googleCalendarEvent.End.Value)
                    {
                        // All-day end dates come back exclusive. Moving a one-day event's end back
                        // one day makes it start and end on the same date, which the comparisons
                        // rely on.
                        googleCalendarEvent.End.DateOnly = googleCalendarEvent.End.Value.AddDays(-1);
                    }

                    // Each event is stamped with its calendar's ID because the update and delete
                    // calls build their URLs from CalendarID.
                    googleCalendarEvent.CalendarID = calendar.ID;
                }

                return response.Events;
            }

            LastRestResult.ErrorSummary = "Failed to retrieve events for calendar " + calendar.Name;
            return null;
        }

        private bool CreateCalendarEvent(GoogleCalendarEvent calendarEvent)
        {
            StringBuilder buff = new StringBuilder();

            buff.Append("calendars/");
            buff.Append(HttpUtility.UrlEncode(calendarEvent.CalendarID));

            buff.Append("/events");

            // POSTs the serialized event to the calendar's events collection; only the new ID is
            // copied back from the response.
            LastRestResult = ExecuteUpdateApi(buff.ToString(), "POST", calendarEvent);
            if (LastRestResult.Success)
            {
                GoogleCalendarEvent newCalendarEvent = LastRestResult.GetAsObject<GoogleCalendarEvent>();
                calendarEvent.ID = newCalendarEvent.ID;
                return true;
            }

            LastRestResult.ErrorSummary = "Failed to create event " + calendarEvent.Name;
            return false;
        }

        private bool UpdateCalendarEvent(GoogleCalendarEvent calendarEvent)
        {
            StringBuilder buff = new StringBuilder();

            buff.Append("calendars/");
            buff.Append(HttpUtility.UrlEncode(calendarEvent.CalendarID));

            buff.Append("/events/");
            buff.Append(HttpUtility.UrlEncode(calendarEvent.ID));

            // Sequence is raised for the PUT and lowered again on failure, so a failed attempt
            // does not leave the local copy one ahead of Google.
            calendarEvent.Sequence++;

            LastRestResult = ExecuteUpdateApi(buff.ToString(), "PUT", calendarEvent);
            if (LastRestResult.Success)
            {
                GoogleCalendarEvent updatedCalendarEvent = LastRestResult.GetAsObject<GoogleCalendarEvent>();
                calendarEvent.ID = updatedCalendarEvent.ID;
                return true;
            }

            calendarEvent.Sequence--;

            LastRestResult.ErrorSummary = "Failed to update event " + calendarEvent.Name;
            return false;
        }

        public bool DeleteCalendarEvent(GoogleCalendarEvent calendarEvent)
        {
            StringBuilder buff = new StringBuilder();

            buff.Append("calendars/");
            buff.Append(HttpUtility.UrlEncode(calendarEvent.CalendarID));

            buff.Append("/events/");
            buff.Append(HttpUtility.UrlEncode(calendarEvent.ID));

            // DELETE carries no body; ExecuteUpdateApi sends an empty string when data is null.
            LastRestResult = ExecuteUpdateApi(buff.ToString(), "DELETE", null);
            if (!LastRestResult.Success)
            {
                LastRestResult.ErrorSummary = "Failed to delete event " + calendarEvent.Name;
            }

            return LastRestResult.Success;
        }

        #endregion

        #region Model operations

        public override void Disconnect()
        {
        }

        protected override void GetNewAccessToken(RestResult result)
        {
            // Computed before the request because a successful response can store a new refresh
            // token. It marks a silent renewal while already connected, which later suppresses the
            // listener call.
            bool refreshMode = ExternalCalendarUtility.IsConnectedToGoogle && StringUtils.IsNotEmpty(ExternalCalendarUtility.CalendarProviderRefreshToken);

            System.Collections.Specialized.NameValueCollection parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("client_id", ClientID);
            parameters.Add("client_secret", _clientSecret);

            // The grant depends only on whether a refresh token is stored, not on the connected
            // flag. With a stored refresh token, even a fresh login uses it and ignores
            // AuthorizationCode.
            if (StringUtils.IsNotEmpty(ExternalCalendarUtility.CalendarProviderRefreshToken))
            {
                parameters.Add("grant_type", "refresh_token");
                parameters.Add("refresh_token", ExternalCalendarUtility.CalendarProviderRefreshToken);
            }
            else
            {
                parameters.Add("grant_type", "authorization_code");
                parameters.Add("code", AuthorizationCode);
                // OAuth requires redirect_uri to equal the one used when the code was issued.
                parameters.Add("redirect_uri", RedirectURI);
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    byte[] responseBytes = client.UploadValues(_tokenURI, parameters);
                    // The response bytes are decoded as ASCII and read as a flat JSON object;
                    // success means only that it contains access_token.
                    Dictionary<string, string> responseMap = DeserializeJson(Encoding.ASCII.GetString(responseBytes));
                    result.Success = responseMap.ContainsKey("access_token");
                    if (result.Success)
                    {
                        AccessToken = responseMap["access_token"];

                        ExternalCalendarUtility.CalendarProvider = "GOOGLE";

                        // The stored refresh token is replaced only when a new one comes back;
                        // otherwise the existing one is kept for later renewals.
                        if (responseMap.ContainsKey("refresh_token"))
                        {
                            ExternalCalendarUtility.CalendarProviderRefreshToken = responseMap["refresh_token"];
                        }
                    }
                    else
                    {
                        result.ErrorSummary = "Google refused to authorize the connection";
                    }

                    // Listeners hear about connect outcomes from logins only, never from a silent
                    // renewal. An exception skips this notification.
                    if (CalendarListener != null && !refreshMode)
                    {
                        CalendarListener.CalendarConnectedChanged(result.Success);
                    }
                }
                catch (WebException we)
                {
                    // Both catch paths force Success to false; only a WebException also fills the
                    // result's error details through HandleRestError.
                    HandleRestError(result, we);
                    LogUtility.ProcessError(we, false);
                    result.Success = false;
                }
                catch (Exception ex)
                {
                    LogUtility.ProcessError(ex, false);
                    result.Success = false;
                }
            }
        }

        private RestResult ExecuteQueryApi(string requestUrl)
        {
            RestResult result = new RestResult();

            // CheckAccessToken runs before any request; if it fails, no request is sent and the
            // result it filled is returned.
            if (CheckAccessToken(result))
            {
                InitWebClient();

                // The loop repeats the request only while ShouldTryAgain returns true; success,
                // any other web error and any other exception all end it.
                do
                {
                    try
                    {
                        // Headers are set on each pass, so a retry picks up an AccessToken that
                        // changed in between.
                        _webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;
                        _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";

                        // Success is set only after the body has been read; every exit path leaves
                        // it untouched.
                        result.ResponseString = _webClient.DownloadString(_apiURI + requestUrl);
                        result.Success = true;
                        break;
                    }
                    catch (WebException we)
                    {
                        if (ShouldTryAgain(result, we))
                        {
                            continue;
                        }

                        HandleRestError(result, we);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions are logged and end the loop without setting Success.
                        LogUtility.ProcessError(ex);
                        break;
                    }
                } while (true);
            }

            return result;
        }

        private RestResult ExecuteUpdateApi(string requestUrl, string method, object data)
        {
            RestResult result = new RestResult();

            if (CheckAccessToken(result))
            {
                InitWebClient();

                string postData = "";
                if (data != null)
                {
                    // The body is serialized once, before the retry loop, with the shared
                    // jsonSerializerSettings; a null data object sends an empty body.
                    postData = Newtonsoft.Json.JsonConvert.SerializeObject(data, jsonSerializerSettings);
                }

                do
                {
                    try
                    {
                        _webClient.Headers[HttpRequestHeader.Authorization] = "Bearer " + AccessToken;
                        _webClient.Headers[HttpRequestHeader.ContentType] = "application/json";

                        // UploadString sends postData with the given method, so the same helper
                        // serves the POST, PUT and DELETE calls.
                        result.ResponseString = _webClient.UploadString(_apiURI + requestUrl, method, postData);
                        result.Success = true;
                        break;
                    }
                    catch (WebException we)
                    {
                        if (ShouldTryAgain(result, we))
                        {
                            continue;
                        }

                        HandleRestError(result, we);
                        break;
                    }
                    catch (Exception ex)
                    {
                        LogUtility.ProcessError(ex);
                        break;
                    }
                } while (true);
            }

            return result;
        }

        #endregion
    }
}

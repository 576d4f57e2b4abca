using CyteRo.source.common.dao;
using CyteRo.source.common.enums;
using CyteRo.source.common.tasks;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.events.dao;
using CyteRo.source.mealplan.externalcalendar.common.interfaces;
using CyteRo.source.mealplan.externalcalendar.google.utility;
using CyteRo.source.mealplan.externalcalendar.liveconnect.utility;
using CyteRo.ui.mealplan.externalcalendar;
using System;

namespace CyteRo.source.mealplan.externalcalendar.common.utility
{
    /// <summary>
    /// Static front end that chooses the provider connector from the saved CALENDAR_PROVIDER
    /// setting.
    /// </summary>
    class ExternalCalendarUtility
    {
        public static string CalendarProvider { 
            get {
                return CommonDAO.GetSetting(Setting.CALENDAR_PROVIDER);
            }
            set {
                // Only saves when the value changed. The third argument differs from the token
                // setter, so the two settings are saved differently.
                if (CommonDAO.GetSetting(Setting.CALENDAR_PROVIDER) != value)
                {
                    CommonDAO.SaveSetting(Setting.CALENDAR_PROVIDER, value, true);
                }
            }
        }
        public static string CalendarProviderRefreshToken
        {
            get
            {
                return CommonDAO.GetSetting(Setting.CALENDAR_PROVIDER_REFRESH_TOKEN);
            }
            set
            {
                if (CommonDAO.GetSetting(Setting.CALENDAR_PROVIDER_REFRESH_TOKEN) != value)
                {
                    CommonDAO.SaveSetting(Setting.CALENDAR_PROVIDER_REFRESH_TOKEN, value, false);
                }
            }
        }

        #region Convenience Properties
        public static bool IsConnectedToOutlook
        {
            // The match ignores case. Any other saved value means not connected.
            get { return StringUtils.EqualsIgnoreCase(CalendarProvider, "OUTLOOK"); }
        }
        public static bool IsConnectedToGoogle
        {
            get { return StringUtils.EqualsIgnoreCase(CalendarProvider, "GOOGLE"); }
        }

        public static bool IsConnected
        {
            get { return IsConnectedToOutlook || IsConnectedToGoogle; }
        }
        #endregion

        public static string CalendarProviderName
        {
            get
            {
                if (IsConnected) {
                    // Guarded by IsConnected because GetConnector throws when no provider is set.
                    return ExternalCalendarUtility.GetConnector().Name;
                }
                return null;
            }
        }

        //Connectors are singleton implementations, one for every provider
        private static BaseCalendarConnector GetConnector()
        {
            if (IsConnectedToOutlook)
            {
                return LiveConnectCalendarConnector.GetInstance();
            }
            else if (IsConnectedToGoogle)
            {
                return GoogleCalendarConnector.GetInstance();
            }
            else
            {
                throw new Exception("You are not connected to any calendar");
            }
        }

        /// <summary>
        /// Open up the target calendar provider login page
        /// </summary>
        public static void Connect(IWebCalendarListener listener)
        {
            // Local calendar data from any earlier connection is cleared before the user picks a
            // provider, so events from two providers never mix.
            RemoveExternalCalendarReferences();
            
            SelectExternalCalendarProviderWindow w = new SelectExternalCalendarProviderWindow(listener);
            w.ShowDialog();
        }

        /// <summary>
        /// Send back updates to the specified listener
        /// </summary>
        public static IWebCalendarListener CalendarListener
        {
            // Both the getter and the setter throw when not connected.
            set { ExternalCalendarUtility.GetConnector().CalendarListener = value; }
            get { return ExternalCalendarUtility.GetConnector().CalendarListener; }
        }

        /// <summary>
        /// External event management screen calls this to force a sync of external calendar.  Sync will be smart
        /// about only syncing the events for the visible months in the screen
        /// </summary>
        public static void SyncWithExternalCalendar(DateTime startDate, DateTime endDate, bool userInitiated)
        {
            GetConnector().Sync(startDate, endDate, userInitiated);
        }

        /// <summary>
        /// Take care of removing any data reference our external calendar events
        /// </summary>
        public static bool RemoveExternalCalendarReferences()
        {
            // Meal plan references are cleared only if deleting calendars and events succeeded.
            // The result is true only when both steps succeed.
            bool deleted = CalendarDAO.DeleteExternalCalendarsAndEvents();
            if (deleted)
            {
                deleted = MealPlanDAO.ClearExternalCalendarReferences();
            }
            return deleted;
        }

        /// <summary>
        /// Read before the settings are cleared, because afterwards IsConnected is always false.
        /// </summary>
        public static void Disconnect(IWebCalendarListener listener)
        {
            bool wasConnected = ExternalCalendarUtility.IsConnected;

            //Make sure we aren't syncing
            SyncExternalCalendarTask task = SyncExternalCalendarTask.GetInstance();
            // Pumps UI messages while waiting, so a sync that finishes on the UI thread can
            // complete. Otherwise this would deadlock.
            while (task != null && task.IsRunning)
            {
                CommonUtility.DoEvents();
            }

            // Must run before CalendarProvider is cleared, because GetConnector depends on that
            // setting.
            if (wasConnected)
            {
                GetConnector().Disconnect();
            }

            //clear database values
            CalendarProvider = null;
            CalendarProviderRefreshToken = null;

            bool externalCalendarReferencesRemoved = RemoveExternalCalendarReferences();

            //Notify listener
            if (listener != null) {
                //If there are no references to external calendar, we weren't able to remove the calendar stuff for
                //some reason.
                listener.CalendarConnectedChanged(externalCalendarReferencesRemoved ? false : wasConnected);
            }
        }
    }
}

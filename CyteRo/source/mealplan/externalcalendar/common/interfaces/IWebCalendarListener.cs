namespace CyteRo.source.mealplan.externalcalendar.common.interfaces {
    /// <summary>
    /// Interface so that the application can update the UI based on web calendar sync events
    /// </summary>
    internal interface IWebCalendarListener {
        /// <summary>
        /// Event that's called whenever the web calendar connectivity state changes (connected, disconnected etc.)
        /// </summary>
        /// <param name="connected">Whether it's connected or not</param>
        void CalendarConnectedChanged(bool connected);

        /// <summary>
        /// Event that's called before the sync starts, so that the user can have a notice that the app is syncing with the web calendar.
        /// </summary>
        void CalendarSyncStarting();
        
        /// <summary>
        /// Event that's called when the sync finishes, this API allows you to see what type of changes happened in the sync (COnnection problems, entries added, entries, merged, etc.)
        /// </summary>
        /// <param name="args">A bean with info on what happened in the sync</param>
        void CalendarSyncFinished(CalendarSyncFinishedArgs args);
    }
}

using CyteRo.source.mealplan.externalcalendar.common.beans;

namespace CyteRo.source.mealplan.externalcalendar.common.interfaces
{
    /// <summary>
    /// Arguments passed back to the caller when a sync has finished
    /// </summary>
    public class CalendarSyncFinishedArgs
    {
        /// <summary>
        /// False when the sync ran but failed.
        /// </summary>
        internal bool Success { get; set; }
        internal string Message { get; set; }
        /// <summary>
        /// Passed through so that listeners can tell a manual sync from an automatic one.
        /// </summary>
        internal bool UserInitiated { get; set; }
        /// <summary>
        /// Set to false when the last REST call could not reach the server.
        /// </summary>
        internal bool Ran { get; set; }
        internal ExternalCalendarSyncResult Result { get; set; }
    }
}

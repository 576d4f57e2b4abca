/*
 * Runs an external-calendar sync through one shared instance and exposes whether a sync is in
 * progress. When the calendar is connected, Sync covers one month back to two months ahead, and
 * IsRunning is cleared in a finally block even if the sync throws.
 */
using System;
using System.Windows;
using CyteRo.source.mealplan.externalcalendar.common.utility;

namespace CyteRo.source.common.tasks
{
    class SyncExternalCalendarTask
    {
        /// <summary>
        /// The only instance; the private constructor stops others from being created.
        /// </summary>
        private static SyncExternalCalendarTask _theOne = new SyncExternalCalendarTask();

        public bool IsRunning { get; private set; }

        private SyncExternalCalendarTask()
        {

        }

        public static SyncExternalCalendarTask GetInstance()
        {
            return _theOne;
        }

        public void Sync(Object state)
        {
            if (ExternalCalendarUtility.IsConnected)
            {
                try
                {
                    DateTime windowStart = DateTime.Now.AddMonths(-1);
                    DateTime windowEnd = DateTime.Now.AddMonths(2);

                    IsRunning = true;
                    ExternalCalendarUtility.SyncWithExternalCalendar(windowStart, windowEnd, false);
                }
                finally
                {
                    IsRunning = false;
                }
            }
        }
    }
}

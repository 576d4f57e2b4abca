/*
 * Collects the outcome of one calendar sync: a success flag, an error message, and twelve lists of
 * change descriptions split by side (local or remote), kind (calendar or event) and action (add,
 * update or delete). The constructor creates every list empty, so the Made*Changes properties can
 * count without null checks. GetChangeSummary turns the non-empty lists into a readable report.
 * Success stays false until it is set.
 */
using System.Collections.Generic;
using System.Text;

namespace CyteRo.source.mealplan.externalcalendar.common.beans
{
    class ExternalCalendarSyncResult
    {
        internal bool Success { get; set; }
        internal string ErrorMessage { get; set; }

        //Always we will create, update and delete local calendars and events, but we only
        //need to track what changed if the changes are significant in the UI (adds, updates, deletes)
        internal List<string> LocalCalendarAdds { get; set; }
        internal List<string> LocalCalendarUpdates { get; set; }
        internal List<string> LocalCalendarDeletes { get; set; }

        internal List<string> LocalEventAdds { get; set; }
        internal List<string> LocalEventUpdates { get; set; }
        internal List<string> LocalEventDeletes { get; set; }

        internal List<string> RemoteCalendarAdds { get; set; }
        internal List<string> RemoteCalendarUpdates { get; set; }
        internal List<string> RemoteCalendarDeletes { get; set; }

        internal List<string> RemoteEventAdds { get; set; }
        internal List<string> RemoteEventUpdates { get; set; }
        internal List<string> RemoteEventDeletes { get; set; }

        internal bool MadeLocalChanges
        {
            get
            {
                // True when any of the six local lists has an entry, because their counts are
                // summed; for example 0+2+0+0+0+1 = 3 > 0.
                return this.LocalCalendarAdds.Count + this.LocalCalendarUpdates.Count + this.LocalCalendarDeletes.Count
                    + this.LocalEventAdds.Count + this.LocalEventUpdates.Count + this.LocalEventDeletes.Count > 0;
            }
        }
        internal bool MadeRemoteChanges
        {
            get
            {
                return this.RemoteCalendarAdds.Count + this.RemoteCalendarUpdates.Count + this.RemoteCalendarDeletes.Count
                    + this.RemoteEventAdds.Count + this.RemoteEventUpdates.Count + this.RemoteEventDeletes.Count > 0;
            }
        }

        /// <summary>
        /// A change on either side is enough.
        /// </summary>
        internal bool MadeChanges { get { return MadeLocalChanges || MadeRemoteChanges; } }

        public ExternalCalendarSyncResult() : base()
        {
            this.LocalCalendarAdds = new List<string>();
            this.LocalCalendarUpdates = new List<string>();
            this.LocalCalendarDeletes = new List<string>();

            this.LocalEventAdds = new List<string>();
            this.LocalEventUpdates = new List<string>();
            this.LocalEventDeletes = new List<string>();

            this.RemoteCalendarAdds = new List<string>();
            this.RemoteCalendarUpdates = new List<string>();
            this.RemoteCalendarDeletes = new List<string>();

            this.RemoteEventAdds = new List<string>();
            this.RemoteEventUpdates = new List<string>();
            this.RemoteEventDeletes = new List<string>();
        }

        /// <summary>
        /// Sections come out in a fixed order: local calendars, local events, remote calendars,
        /// then remote events, each as adds, updates and deletes. Empty lists add nothing, so a
        /// result with no changes yields an empty string.
        /// </summary>
        public string GetChangeSummary()
        {
            StringBuilder sb = new StringBuilder();

            AddChanges("Created {0} local calendars:", this.LocalCalendarAdds,sb);
            AddChanges("Updated {0} local calendars:", this.LocalCalendarUpdates, sb);
            AddChanges("Deleted {0} local calendars:", this.LocalCalendarDeletes, sb);

            AddChanges("Created {0} local events:", this.LocalEventAdds, sb);
            AddChanges("Updated {0} local events:", this.LocalEventUpdates, sb);
            AddChanges("Deleted {0} local events:", this.LocalEventDeletes, sb);

            AddChanges("Created {0} remote calendars:", this.RemoteCalendarAdds, sb);
            AddChanges("Updated {0} remote calendars:", this.RemoteCalendarUpdates, sb);
            AddChanges("Deleted {0} remote calendars:", this.RemoteCalendarDeletes, sb);

            AddChanges("Created {0} remote events:", this.RemoteEventAdds, sb);
            AddChanges("Updated {0} remote events:", this.RemoteEventUpdates, sb);
            AddChanges("Deleted {0} remote events:", this.RemoteEventDeletes, sb);

            return sb.ToString();
        }

        private void AddChanges(string header, List<string> changeList, StringBuilder sb)
        {
            if (changeList.Count > 0)
            {
                // The count replaces {0} in the header, and each entry follows on its own line
                // indented four spaces. For example, two local event adds give "\n\nCreated 2
                // local events:\n    A\n    B\n".
                sb.AppendFormat("\n\n" + header + "\n", changeList.Count);
                foreach (string change in changeList)
                {
                    sb.Append("    " + change + "\n");
                }
            }
        }
    }
}

/*
 * Holds the sync state of one device: its identity, sync path, database, last attempt and success
 * times, and three lists of file names. The constructor sets both times to DateTime.MinValue as a
 * "never" marker and creates empty lists. LastSyncDisplay shows an empty string for that marker.
 * CanStopSyncing is false for device IDs starting with "master" in any letter case.
 */
using System;
using System.Collections.Generic;
using CyteRo.source.common.utility;

namespace CyteRo.source.admin.beans {
    public class SyncingDeviceBean {
        #region Properties

        public string Name {
            get;
            set;
        }

        public string Type {
            get;
            set;
        }

        public string DeviceID {
            get;
            set;
        }

        public string SyncPath {
            get;
            set;
        }

        public string DatabaseName {
            get;
            set;
        }

        public DateTime LastSyncAttempt {
            get;
            set;
        }

        public DateTime LastSyncSuccess {
            get;
            set;
        }

        public List<string> UnackedFiles {
            get;
            set;
        }

        public List<string> SyncFiles {
            get;
            set;
        }

        public List<string> OrphanedAckFiles {
            get;
            set;
        }
        #endregion
        #region Constructor

        public SyncingDeviceBean() {
            LastSyncAttempt = DateTime.MinValue;
            LastSyncSuccess = DateTime.MinValue;
            UnackedFiles = new List<string>();
            UnackedFiles = new List<string>();
            SyncFiles = new List<string>();
            OrphanedAckFiles = new List<string>();
        }

        #endregion

        public string LastSyncDisplay {
            get {
                // The format gives an abbreviated month, day, four-digit year and 12-hour time
                // with AM/PM.
                return (this.LastSyncSuccess == DateTime.MinValue ? "" : this.LastSyncSuccess.ToString("MMM d, yyyy h:mm tt"));
            }
        }

        public bool CanStopSyncing {
            get { return !this.DeviceID.StartsWithIgnoreCase("master"); }
        }
    }
}

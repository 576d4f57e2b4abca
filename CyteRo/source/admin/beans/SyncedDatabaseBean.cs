/*
 * Holds a database name and its sync file names; the constructor starts the list empty, so callers
 * can add to it directly.
 */
using System.Collections.Generic;

namespace CyteRo.source.admin.beans {
    public class SyncedDatabaseBean {
        #region Properties
        public string Name {
            get;
            set;
        }

        public List<string> SyncFiles {
            get;
            set;
        }
        #endregion

        public SyncedDatabaseBean() {
            SyncFiles = new List<string>();
        }
    }
}

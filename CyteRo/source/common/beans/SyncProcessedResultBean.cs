/*
 * Carries the outcome of processing sync changes: a success flag, a message and a list of action
 * beans. It starts as successful with an empty list, so only a failure needs setting.
 */
using System.Collections.Generic;

namespace CyteRo.source.common.beans {
    public class SyncProcessedResultBean {
        #region Properties

        public bool Success {
            get;
            set;
        }

        public string Message {
            get;
            set;
        }

        public List<SyncBaseActionBean> Changes {
            get;
            set;
        }
        #endregion

        public SyncProcessedResultBean() {
            Success = true;
            Changes = new List<SyncBaseActionBean>();
        }
    }
}

/*
 * Records one failed sync statement: the device, the log file name, the SQL text and the error
 * message. The parameterless constructor leaves all four null for setting through properties, and
 * the other constructor fills them in the order given.
 */
namespace CyteRo.source.common.beans {
    public class SyncErrorBean {
        #region Properties
        public string DeviceID {
            get;
            set;
        }

        public string Filename {
            get;
            set;
        }

        public string SqlStatement {
            get;
            set;
        }

        public string Error {
            get;
            set;
        }
        #endregion

        public SyncErrorBean() {
        }

        public SyncErrorBean(string DeviceID, string Filename, string SqlStatement, string Error) {
            this.DeviceID = DeviceID;
            this.Filename = Filename;
            this.SqlStatement = SqlStatement;
            this.Error = Error;
        }
    }
}

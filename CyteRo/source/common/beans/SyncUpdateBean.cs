/*
 * Wraps an UPDATE statement. Unlike insert and delete, the table is the second space-separated
 * word, as in "UPDATE recipe SET ...". Table stays null when the statement has only one word.
 */
using CyteRo.source.common.enums;

namespace CyteRo.source.common.beans {
    public class SyncUpdateBean : SyncBaseActionBean {
        public SyncUpdateBean(string sqlStatement) {
            this.SqlStatement = sqlStatement;

            string[] split = sqlStatement.Split(new char[] { ' ' });
            if (split.Length > 1) this.Table = split[1];
        }

        #region Properties
        public override SyncAction Action {
            get { return SyncAction.UPDATE; }
        }
        #endregion
    }
}

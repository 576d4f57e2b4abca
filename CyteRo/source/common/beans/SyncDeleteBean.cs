/*
 * Wraps a DELETE statement. The table is taken as the third space-separated word, as in "DELETE
 * FROM recipe", and stays null for shorter statements.
 */
using CyteRo.source.common.enums;

namespace CyteRo.source.common.beans {
    public class SyncDeleteBean : SyncBaseActionBean {
        public SyncDeleteBean(string sqlStatement) {
            this.SqlStatement = sqlStatement;

            string[] split = sqlStatement.Split(new char[] { ' ' });
            if (split.Length > 2) this.Table = split[2];
        }

        public override SyncAction Action { get { return SyncAction.DELETE; } }
    }
}

/*
 * Wraps an INSERT statement and takes the table as its third space-separated word, so "INSERT INTO
 * recipe ..." gives "recipe". Shorter statements leave Table null.
 */
using System;
using CyteRo.source.common.enums;

namespace CyteRo.source.common.beans {
    public class SyncInsertBean : SyncBaseActionBean {
        public SyncInsertBean(string sqlStatement) {
            this.SqlStatement = sqlStatement;

            string[] split = sqlStatement.Split(new char[] { ' ' });
            if(split.Length > 2) this.Table = split[2];
        }

        public override SyncAction Action { get { return SyncAction.INSERT; } }
    }
}

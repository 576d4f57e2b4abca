using System;
using CyteRo.source.common.enums;

namespace CyteRo.source.common.beans {
    /// <summary>
    /// Base for one logged SQL change, typed by its leading keyword.
    /// </summary>
    public abstract class SyncBaseActionBean {
        #region Properties
        public abstract SyncAction Action { get; }

        public string SqlStatement {
            get;
            set;
        }

        public string Table {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Creates the matching action bean from the first word of the SQL statement
        /// </summary>
        /// <param name="sqlStatement">The SQL statement to wrap</param>
        /// <returns>An insert, update or delete bean</returns>
        public static SyncBaseActionBean CreateActionBean(string sqlStatement) {
            // Splitting on single spaces means leading spaces give an empty first word and the
            // statement is rejected.
            string[] split = sqlStatement.Split(new char[] { ' ' });
            // Split always returns at least one element, so this check does not catch an empty
            // string.
            if (split.Length == 0) throw new Exception("Sync engine found a blank SQL statement!");

            string command = split[0];
            if ("INSERT".Equals(command, StringComparison.InvariantCultureIgnoreCase)) return new SyncInsertBean(sqlStatement);
            if ("UPDATE".Equals(command, StringComparison.InvariantCultureIgnoreCase)) return new SyncUpdateBean(sqlStatement);
            if ("DELETE".Equals(command, StringComparison.InvariantCultureIgnoreCase)) return new SyncDeleteBean(sqlStatement);

            throw new Exception("Sync engine could not understand SQL statement: " + sqlStatement);
        }
    }
}

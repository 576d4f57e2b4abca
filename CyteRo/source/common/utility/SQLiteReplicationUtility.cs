using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using CyteRo.source.common.tasks;

namespace CyteRo.source.common.utility
{
    /// <summary>
    /// The record of changes for cloud sync. Every INSERT, UPDATE or DELETE that a SQLiteCustomCommand
    /// runs on a cloud-synced database is written, once its transaction commits, as one line of SQL
    /// with its values in place, to a log in SyncTask.SYNC_LOCAL_OUTGOING_FOLDER named
    /// "&lt;device id&gt;-&lt;yyyyMMddHHmmss&gt;.log" that starts with "#FILE:" and "#VERSION:" headers.
    /// SyncTask moves finished logs to the cloud folder, where the other devices replay them line by line.
    /// </summary>
    static class SQLiteReplicationUtility
    {
        public const string REPLICATION_LOG_FILE_DATE_FORMAT = "yyyyMMddHHmmss";

        private static readonly object _lock = new object();
        private static readonly ConditionalWeakTable<SQLiteConnection, List<string>> _uncommitted = new ConditionalWeakTable<SQLiteConnection, List<string>>();
        private static string _currentFile;
        private static DateTime _lastFileTime = DateTime.MinValue;

        /// <summary>
        /// Ends the log being written, so the changes that follow go to a new one, and returns that new
        /// log's name: every log named before it is complete. Those logs are our own changes, so they are
        /// marked processed here before they reach the cloud folder, where this device reads its own
        /// folder too.
        /// </summary>
        public static string GetCurrentReplicationFilename()
        {
            lock (_lock)
            {
                _currentFile = null;
                if (Directory.Exists(SyncTask.SYNC_LOCAL_OUTGOING_FOLDER))
                {
                    using (SQLiteConnection conn = CommonUtility.GetConnection())
                    {
                        foreach (string file in Directory.GetFiles(SyncTask.SYNC_LOCAL_OUTGOING_FOLDER, "*.log"))
                        {
                            using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO sync_processed_files (device_id, filename, status) SELECT @device_id, @filename, 'P' WHERE NOT EXISTS (SELECT 1 FROM sync_processed_files WHERE filename = @filename)", conn))
                            {
                                cmd.Parameters.Add(new SQLiteParameter("@device_id", CommonUtility.GetDeviceID()));
                                cmd.Parameters.Add(new SQLiteParameter("@filename", Path.GetFileName(file)));
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                return GetFilename(NextFileTime());
            }
        }

        /// <summary>
        /// Called after the command ran without error. Inside a transaction the lines wait for its commit
        /// and are dropped on rollback.
        /// </summary>
        public static void Record(SQLiteCommand command)
        {
            if (!CommonUtility.IsDatabaseCloudSynced())
            {
                return;
            }
            List<string> lines = ToReplicationSql(command);
            if (lines.Count == 0)
            {
                return;
            }
            SQLiteConnection conn = command.Connection;
            if (conn.AutoCommit)
            {
                Append(lines);
                return;
            }
            lock (_lock)
            {
                _uncommitted.GetValue(conn, c =>
                {
                    c.Commit += (sender, e) => EndTransaction(c, true);
                    c.RollBack += (sender, e) => EndTransaction(c, false);
                    return new List<string>();
                }).AddRange(lines);
            }
        }

        private static void EndTransaction(SQLiteConnection conn, bool committed)
        {
            List<string> lines;
            lock (_lock)
            {
                if (!_uncommitted.TryGetValue(conn, out lines) || lines.Count == 0)
                {
                    return;
                }
                _uncommitted.Remove(conn);
            }
            if (committed)
            {
                Append(lines);
            }
        }

        private static void Append(List<string> lines)
        {
            lock (_lock)
            {
                if (_currentFile == null)
                {
                    _lastFileTime = NextFileTime();
                    _currentFile = GetFilename(_lastFileTime);
                }
                Directory.CreateDirectory(SyncTask.SYNC_LOCAL_OUTGOING_FOLDER);
                bool isNew = !File.Exists(_currentFile);
                using (StreamWriter writer = new StreamWriter(_currentFile, true))
                {
                    if (isNew)
                    {
                        writer.Write("#FILE: " + CommonUtility.GetDropboxDatabaseFilename() + "\n");
                        writer.Write("#VERSION: " + VersionUtility.APP_VERSION + "\n");
                    }
                    foreach (string line in lines)
                    {
                        writer.Write(line + "\n");
                    }
                }
            }
        }

        /// <summary>
        /// Log names sort by time, and a new log never takes the name of one already started.
        /// </summary>
        private static DateTime NextFileTime()
        {
            DateTime now = DateTime.Now;
            return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)) > _lastFileTime ? now : _lastFileTime.AddSeconds(1);
        }

        private static string GetFilename(DateTime time)
        {
            return SyncTask.SYNC_LOCAL_OUTGOING_FOLDER + "\\" + CommonUtility.GetDeviceID() + "-" + time.ToString(REPLICATION_LOG_FILE_DATE_FORMAT) + ".log";
        }

        /// <summary>
        /// Splits the command into its statements and keeps the INSERT, UPDATE and DELETE ones, each on
        /// one line with white space folded and every parameter replaced by the SQL literal SQLite makes
        /// of the bound value. Line breaks inside text become char(10) and char(13).
        /// </summary>
        public static List<string> ToReplicationSql(SQLiteCommand command)
        {
            string sql = command.CommandText;
            List<SQLiteParameter> used = new List<SQLiteParameter>();
            List<int> usedAt = new List<int>();
            List<StringBuilder> statements = new List<StringBuilder> { new StringBuilder() };
            int positional = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                StringBuilder statement = statements[statements.Count - 1];
                char c = sql[i];
                if (c == '\'' || c == '"')
                {
                    // A quoted literal or name is copied as it is; a doubled quote stays inside it.
                    int end = i + 1;
                    while (end < sql.Length && (sql[end] != c || (end + 1 < sql.Length && sql[end + 1] == c)))
                    {
                        end += sql[end] == c ? 2 : 1;
                    }
                    end = Math.Min(end, sql.Length - 1);
                    statement.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (Char.IsWhiteSpace(c))
                {
                    if (statement.Length > 0 && statement[statement.Length - 1] != ' ')
                    {
                        statement.Append(' ');
                    }
                }
                else if (c == ';')
                {
                    statements.Add(new StringBuilder());
                }
                else if (c == '?' || ((c == '@' || c == ':' || c == '$') && i + 1 < sql.Length && (Char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_')))
                {
                    SQLiteParameter parameter;
                    if (c == '?')
                    {
                        parameter = NextUnnamed(command.Parameters, ref positional);
                    }
                    else
                    {
                        int end = i + 1;
                        while (end < sql.Length && (Char.IsLetterOrDigit(sql[end]) || sql[end] == '_'))
                        {
                            end++;
                        }
                        parameter = command.Parameters[sql.Substring(i, end - i)];
                        i = end - 1;
                    }
                    // Marked with an index now and filled in below, once all values are quoted.
                    statement.Append("\u0001" + used.Count + "\u0001");
                    used.Add(parameter);
                }
                else
                {
                    statement.Append(c);
                }
            }

            List<string> literals = QuoteValues(command, used);
            List<string> result = new List<string>();
            foreach (StringBuilder statement in statements)
            {
                string line = statement.ToString().Trim();
                string command0 = line.Split(' ')[0].ToUpperInvariant();
                if (command0 == "INSERT" || command0 == "UPDATE" || command0 == "DELETE")
                {
                    for (int p = 0; p < literals.Count; p++)
                    {
                        line = line.Replace("\u0001" + p + "\u0001", literals[p]);
                    }
                    result.Add(line);
                }
            }
            return result;
        }

        private static SQLiteParameter NextUnnamed(SQLiteParameterCollection parameters, ref int positional)
        {
            while (positional < parameters.Count && !String.IsNullOrEmpty(parameters[positional].ParameterName))
            {
                positional++;
            }
            return parameters[positional++];
        }

        /// <summary>
        /// SQLite's quote() turns each value, bound the same way the command bound it, into its literal.
        /// </summary>
        private static List<string> QuoteValues(SQLiteCommand command, List<SQLiteParameter> parameters)
        {
            List<string> literals = new List<string>();
            if (parameters.Count == 0)
            {
                return literals;
            }
            StringBuilder select = new StringBuilder("SELECT ");
            for (int i = 0; i < parameters.Count; i++)
            {
                select.Append(i == 0 ? "quote(?)" : ", quote(?)");
            }
            using (SQLiteCommand quoteCommand = new SQLiteCommand(select.ToString(), command.Connection, command.Transaction))
            {
                foreach (SQLiteParameter parameter in parameters)
                {
                    SQLiteParameter copy = (SQLiteParameter)parameter.Clone();
                    copy.ParameterName = null;
                    quoteCommand.Parameters.Add(copy);
                }
                using (SQLiteDataReader reader = quoteCommand.ExecuteReader())
                {
                    reader.Read();
                    for (int i = 0; i < parameters.Count; i++)
                    {
                        literals.Add(reader.GetString(i).Replace("\r", "' || char(13) || '").Replace("\n", "' || char(10) || '"));
                    }
                }
            }
            return literals;
        }
    }
}

using System;
using System.Data.SQLite;

namespace CyteRo.source.common.utility
{
    /// <summary>
    /// A command whose successful changes are recorded for cloud sync (see SQLiteReplicationUtility).
    /// The provider's SQLiteCommand is sealed, so this wraps one.
    /// </summary>
    class SQLiteCustomCommand : IDisposable
    {
        private readonly SQLiteCommand _command;

        public SQLiteCustomCommand(String commandText, SQLiteConnection connection)
            : this(commandText, connection, null)
        {
        }

        public SQLiteCustomCommand(String commandText, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            _command = new SQLiteCommand(commandText, connection, transaction);
            WithReplication = true;
        }

        /// <summary>
        /// False keeps this command's changes on this device only.
        /// </summary>
        public bool WithReplication { get; set; }

        public SQLiteParameterCollection Parameters
        {
            get { return _command.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            int result = _command.ExecuteNonQuery();
            if (WithReplication)
            {
                SQLiteReplicationUtility.Record(_command);
            }
            return result;
        }

        public static implicit operator SQLiteCommand(SQLiteCustomCommand command)
        {
            return command._command;
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}

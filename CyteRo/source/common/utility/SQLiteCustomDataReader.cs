/*
 * Executes the command as soon as it is constructed, then lets callers step through rows with Read
 * and fetch each column by name through typed getters. Every getter goes through GetValue, and the
 * nullable numeric getters also treat empty text as missing, which the non-nullable ones turn into
 * zero. GetBoolean and GetDateTime build on GetString and GetNullableDateTime, so one conversion
 * rule serves both forms.
 */
using System;
using System.Data.SQLite;
using System.Globalization;

namespace CyteRo.source.common.utility
{
    /// <summary>
    /// Reads columns by name and converts what SQLite stored (integer, real or text) to the type
    /// asked for; a NULL gives null, or the type's default where it cannot be null.
    /// </summary>
    class SQLiteCustomDataReader : IDisposable
    {
        private readonly SQLiteDataReader _reader;

        public SQLiteCustomDataReader(SQLiteCommand command)
        {
            // The query runs here, and the reader stays open until Close or Dispose.
            _reader = command.ExecuteReader();
        }

        public bool Read()
        {
            return _reader.Read();
        }

        private object GetValue(String name)
        {
            object value = _reader[name];
            // Turning DBNull into null lets each getter test a single case.
            return DBNull.Value.Equals(value) ? null : value;
        }

        public String GetString(String name)
        {
            object value = GetValue(name);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public double? GetNullableDouble(String name)
        {
            object value = GetValue(name);
            // A stored "" gives null rather than a FormatException, and the invariant culture
            // makes "2.5" read as 2.5 whatever the machine's culture.
            return value == null || "".Equals(value) ? (double?)null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public double GetDouble(String name)
        {
            return GetNullableDouble(name) ?? 0;
        }

        public long? GetNullableLong(String name)
        {
            object value = GetValue(name);
            // A stored real is rounded by Convert, half to even, so 2.5 gives 2 and 3.5 gives 4.
            return value == null || "".Equals(value) ? (long?)null : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public long GetLong(String name)
        {
            return GetNullableLong(name) ?? 0;
        }

        public short? GetNullableInt16(String name)
        {
            object value = GetValue(name);
            // A value outside -32768 to 32767 makes Convert.ToInt16 throw OverflowException.
            return value == null || "".Equals(value) ? (short?)null : Convert.ToInt16(value, CultureInfo.InvariantCulture);
        }

        public short GetInt16(String name)
        {
            return GetNullableInt16(name) ?? 0;
        }

        /// <summary>
        /// 1, "1" and "true" (any case) are true; NULL and anything else false.
        /// </summary>
        public bool GetBoolean(String name)
        {
            String value = GetString(name);
            // Because this goes through GetString, a stored real 1.0 becomes "1" and counts as
            // true as well.
            return "1".Equals(value) || "true".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        public DateTime? GetNullableDateTime(String name)
        {
            object value = GetValue(name);
            if (value == null)
            {
                return null;
            }
            // A value the provider already returns as DateTime is used as it is; anything else is
            // parsed from its invariant text.
            return value is DateTime ? (DateTime)value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public DateTime GetDateTime(String name)
        {
            // Callers get DateTime.MinValue for a missing date and must check for it themselves.
            return GetNullableDateTime(name) ?? DateTime.MinValue;
        }

        public byte[] GetAllBytes(String name)
        {
            // Only a BLOB comes back as byte[]; text or numbers give null through the as cast.
            return GetValue(name) as byte[];
        }

        public void Close()
        {
            _reader.Close();
        }

        /// <summary>
        /// Hands over the same underlying reader, so closing either one closes both.
        /// </summary>
        public static implicit operator SQLiteDataReader(SQLiteCustomDataReader reader)
        {
            return reader._reader;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }
    }
}

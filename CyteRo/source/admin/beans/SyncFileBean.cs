/*
 * Reads one replication log file into display properties. The constructor does all the work: it
 * first checks that the file exists and returns early, leaving the properties at their defaults,
 * if it does not. The device ID and timestamp come from the file name, and the size comes from the
 * file length rounded to whole kilobytes. The text is then split into lines. Lines starting with
 * "#" supply the database and version, and all other lines are joined to form Sql.
 * TimestampDisplay renders the parsed time relative to the current date.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using CyteRo.source.common.utility;
using System.Data.SQLite;

namespace CyteRo.source.admin.beans {
    public class SyncFileBean {
        public SyncFileBean(string filepath) {
            FileInfo fileInfo = new FileInfo(filepath);
            if (!fileInfo.Exists) return;
            Filename = fileInfo.Name;

            //Convert from bytes to k
            FileSize = (Math.Round(fileInfo.Length / 1024.0)) + " K";

            DeviceID = Filename.SubstringBeforeIgnoreCase("-");

            //Get the timestamp of the file. It's at the end like so: db-20140911163755.log
            DateTime timestamp;
            // A name that doesn't match the date format leaves Timestamp at DateTime.MinValue, and
            // TimestampDisplay then prints that value in full.
            if(DateTime.TryParseExact(
                Filename.SubstringAfterIgnoreCase("-").SubstringBeforeIgnoreCase(".log"),
                SQLiteReplicationUtility.REPLICATION_LOG_FILE_DATE_FORMAT, null, DateTimeStyles.None, out timestamp)) {
                    this.Timestamp = timestamp;
            }

            //Set the database and version if they are in the file
            string contents = null;
            using (StreamReader reader = new StreamReader(filepath)) {
                contents = reader.ReadToEnd();
            }

            // Splitting on '\n' alone leaves a trailing '\r' on lines from CRLF files; the Trim
            // below removes it.
            string[] lines = contents.Split(new char[] { '\n' });
            StringBuilder builder = new StringBuilder();
            foreach (string line in lines) {
                string trimmedLine = line.Trim();
                if (!StringUtils.StartsWith(trimmedLine, "#")) {
                    builder.Append(trimmedLine);
                    builder.Append("\n");
                }
                else {
                    // Header lines other than these two prefixes are dropped and appear in no
                    // property.
                    if (StringUtils.StartsWith(trimmedLine, "#FILE: ")) Database = trimmedLine.SubstringAfterIgnoreCase("#FILE: ");
                    else if (StringUtils.StartsWith(trimmedLine, "#VERSION: ")) Version = trimmedLine.SubstringAfterIgnoreCase("#VERSION: ");
                }
            }

            Sql = builder.ToString();
            // A single Replace pass only halves a run of spaces, so four spaces become two; the
            // loop repeats until no double space remains.
            while (Sql.Contains("  ")) {
                Sql = Sql.Replace("  ", " ");
            }
        }

        #region Properties
        public string Filename {
            get;
            set;
        }

        public string Database {
            get;
            set;
        }

        public string Version {
            get;
            set;
        }

        public string Sql {
            get;
            set;
        }

        public string DeviceID {
            get;
            set;
        }

        public string DeviceName {
            get;
            set;
        }

        public DateTime Timestamp {
            get;
            set;
        }

        public string TimestampDisplay {
            get {
                string dateStr = this.Timestamp.ToShortDateString();

                // The dates are compared as short date strings, so any time on today's or
                // yesterday's date gets the relative wording.
                if (dateStr.Equals(DateTime.Now.ToShortDateString())) return "Today at " + this.Timestamp.ToShortTimeString();
                if (dateStr.Equals(DateTime.Now.AddDays(-1).ToShortDateString())) return "Yesterday at " + this.Timestamp.ToShortTimeString();

                return this.Timestamp.ToString();
            }
        }

        public string FileSize {
            get;
            set;
        }
        #endregion
    }
}

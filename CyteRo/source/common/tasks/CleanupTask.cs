/*
 * Runs a periodic maintenance pass over Dropbox-based device sync and the local SQLite database.
 * Cleanup is the entry point and calls the other steps in a fixed order: it refreshes the
 * sync_devices table from device files, pushes outgoing changes, and makes sure every row in
 * sync_processed_files has an ACK file. It then deletes sync files, ACKs and table rows that all
 * devices have acknowledged or that are stale, rewrites this device's own device file and repairs
 * sequence counters. Afterwards it may warn about devices that have gone quiet and show a
 * completion message. Any UI work is marshalled to the WPF dispatcher, so the pass itself can run
 * off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Windows;
using CyteRo.Properties;
using CyteRo.source.admin.beans;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.utility;
using CyteRo.ui.admin;
using System.Data;

namespace CyteRo.source.common.tasks
{
    internal class CleanupTask
    {
        private static string TAG = "CleanupTask";

        /// <summary>
        /// When true, Cleanup ends by showing a "Cleanup Completed!" message box on the UI thread;
        /// otherwise it finishes silently.
        /// </summary>
        public bool ShowCompleteMessage { get; set; }
        /// <summary>
        /// Static, so it is shared by every CleanupTask instance. Once Cleanup sets it, the
        /// stale-device dialog is not shown again for the rest of the process unless other code
        /// clears it.
        /// </summary>
        public static bool AskedCheckPerformanceQuestion { get; set; }

        /// <summary>
        /// The Object parameter gives this method the shape of a timer or thread-pool callback.
        /// Each step below depends on the one before it: ACK files are created before anything is
        /// purged, and the device file and sequence repair come last.
        /// </summary>
        public void Cleanup(Object state)
        {
            
            Log.d(TAG, "Running Cleanup...");

            UpdateSyncDevices();
            SyncTask.SyncOutgoingChanges(new SyncProcessedResultBean());
            // Waits three seconds after pushing outgoing changes before the ACK and purge steps
            // start.
            System.Threading.Thread.Sleep(3000);
            CreateMissingAckFiles();
            PurgeFullyAckedFiles();
            PurgeOrphanedAcks();
            PurgeLocalSyncTable();
            WriteDeviceFile();
            DbIntegrityCheck();
            
            // The finish time is recorded only if every step above returned without throwing,
            // because an exception would leave the method before this line.
            Settings.Default.LastCleanupDate = System.DateTime.Now;
            Settings.Default.Save();

            Log.d(TAG, "Cleanup complete...");
            IList<SyncingDeviceBean> deviceBeans = SyncUtility.FetchActiveSyncingDevices();
            foreach (SyncingDeviceBean bean in deviceBeans)
            {
                // DateTime.MinValue means the device has never made a sync attempt, so it is left
                // out of the staleness check.
                if (bean.LastSyncAttempt != DateTime.MinValue)
                {
                    //check for sync performance
                    if (System.DateTime.Now.Subtract(bean.LastSyncAttempt).TotalDays >= 14)
                    {
                        //we found a sync record that hasn't synced in 2 weeks
                        //and the user hasn't been asked about this issue yet...
                        //so ask.
                        if (!AskedCheckPerformanceQuestion)
                        {
                            AskedCheckPerformanceQuestion = true;
                            // Dispatcher.Invoke runs the dialog on the UI thread and blocks this
                            // thread until the user answers. The flag is set before the call, so
                            // later devices in this loop do not queue a second prompt.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (DialogUtility.Show("Sync Performance Issue", "Possible Performance Issue Found", "At least one of your mobile devices has not synced in over 2 weeks.  This can really slow down your sync process.  If you aren't actively using a mobile device with CyteRo, you should remove it.\n\nDo you want to open the Sync Manager window now and see which devices might be causing the issue?", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes)
                                    {
                                        SyncManagerWindow syncManagerWindow = new SyncManagerWindow();
                                        syncManagerWindow.Show();
                                    }
                                }));
                        }
                    }
                }
            }
            if (ShowCompleteMessage)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageBox.Show("Cleanup Completed!", "Clean Up");
                    }));
            }
        }

        /// <summary>
        /// Reads each "&lt;deviceId&gt;.txt" file in the Dropbox devices folder and merges its TYPE
        /// and NAME into sync_devices. Nothing happens if no Dropbox application folder is found or
        /// if the devices folder does not exist.
        /// </summary>
        public static void UpdateSyncDevices()
        {
            String dropboxFolder = CommonUtility.GetDropboxApplicationFolder();

            if (StringUtils.IsNotEmpty(dropboxFolder))
            {
                DirectoryInfo devicesFolder = new DirectoryInfo(dropboxFolder + "\\devices");

                if (devicesFolder.Exists)
                {
                    foreach (FileInfo deviceFile in devicesFolder.GetFiles("*.txt", SearchOption.TopDirectoryOnly))
                    {
                        // The file name minus ".txt" is the device id, so "phone7.txt" gives
                        // "phone7".
                        String deviceID = StringUtils.SubstringBeforeIgnoreCase(deviceFile.Name, ".txt");
                        String deviceType = null;
                        String deviceName = null;
                        // Splitting on both '\r' and '\n' handles CRLF and LF files alike. The
                        // empty strings produced between CR and LF match neither prefix and are
                        // skipped.
                        String[] lines = File.ReadAllText(deviceFile.FullName).Split('\r', '\n');
                        // If the file contains a prefix more than once, the last matching line
                        // wins. A prefix that never appears leaves its value null when it is
                        // passed to mergeSyncDevice.
                        foreach (String line in lines)
                        {
                            if (StringUtils.StartsWithIgnoreCase(line, "TYPE: "))
                            {
                                deviceType = StringUtils.SubstringAfterIgnoreCase(line, "TYPE: ");
                            }
                            else if (StringUtils.StartsWithIgnoreCase(line, "NAME: "))
                            {
                                deviceName = StringUtils.SubstringAfterIgnoreCase(line, "NAME: ");
                            }
                        }

                        mergeSyncDevice(deviceID, deviceType, deviceName);
                    }
                }
            }
        }

        /// <summary>
        /// For every file name recorded in sync_processed_files, makes sure a file of the same name
        /// exists in the remote processed folder. Other devices look for ACKs there, and
        /// PurgeFullyAckedFiles treats the files in that folder as this device's acknowledgements.
        /// </summary>
        private static void CreateMissingAckFiles()
        {
            Log.d(TAG, "Starting CreateMissingAckFiles to create any ACK files that don't exist for records in the sync_processed_files table...");
            DirectoryInfo processedFolder = new DirectoryInfo(SyncTask.SYNC_REMOTE_PROCESSED_FOLDER);

            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("select filename ");
                sb.Append("from sync_processed_files ");

                using (SQLiteCommand command = new SQLiteCommand(sb.ToString(), conn))
                {
                    using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(command))
                    {
                        while (reader.Read())
                        {
                            String filename = reader.GetString("filename");

                            FileInfo ackFileInfo = new FileInfo(processedFolder.FullName + "\\" + filename);

                            if (!ackFileInfo.Exists)
                            {
                                Log.d(TAG, "ACK file doesn't exist, creating it (" + ackFileInfo.FullName + ")");
                                // Only missing ACK files are written; existing ones are left as
                                // they are.
                                SyncTask.WriteAckFile(ackFileInfo);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts or replaces the sync_devices row for a device id. The delete followed by the
        /// insert means there is at most one row per id afterwards, which picks up any change of
        /// type or name.
        /// </summary>
        private static void mergeSyncDevice(String deviceID, String deviceType, String deviceName)
        {
            // Looks for a row matching all three values. Only a change in any of them causes the
            // rewrite below.
            bool exists = (long)CommonDAO.LookupSingleValue("select count(*) from sync_devices where device_id = ? and device_type = ? and device_name = ? ", deviceID, deviceType, deviceName) != 0;

            if (!exists)
            {
                try
                {
                    using (SQLiteConnection conn = CommonUtility.GetConnection())
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("delete from sync_devices ");
                        sb.Append("where device_id = @device_id; ");
                        sb.Append("insert into sync_devices ( ");
                        sb.Append("     device_id, device_type, device_name) ");
                        sb.Append("values (");
                        sb.Append("     @device_id, @device_type, @device_name) ");

                        using (SQLiteCustomCommand command = new SQLiteCustomCommand(sb.ToString(), conn))
                        {
                            command.Parameters.Add(new SQLiteParameter("@device_id", deviceID));
                            command.Parameters.Add(new SQLiteParameter("@device_type", deviceType));
                            command.Parameters.Add(new SQLiteParameter("@device_name", deviceName));

                            // Both statements run in one ExecuteNonQuery, so the delete and the
                            // insert share one command and one set of parameters.
                            command.ExecuteNonQuery();
                        };
                    }
                }
                catch (Exception e)
                {
                    // Errors are handed to LogUtility on the UI thread rather than being thrown,
                    // so one bad device file does not stop the rest of the loop or the cleanup.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        CyteRo.source.common.utility.LogUtility.ProcessError(e);
                    }));
                }
            }
        }

        //find any sync files with 'ack' files in each device for processed subfolders
        //WARNING: a device shouldn't write into another device's processed folder!
        private void PurgeFullyAckedFiles()
        {
            // Each file in this device's processed folder is an ACK for a sync file. The sync file
            // can be removed only when every other device folder's processed subfolder has a file
            // with the same name.
            Log.d(TAG, "Starting PurgeFullyAckedFiles...");
            DirectoryInfo incomingFolder = new DirectoryInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER);
            DirectoryInfo outgoingFolder = new DirectoryInfo(SyncTask.SYNC_REMOTE_OUTGOING_FOLDER);
            DirectoryInfo processedFolder = new DirectoryInfo(SyncTask.SYNC_REMOTE_PROCESSED_FOLDER);

            // If the outgoing or processed folder is missing, nothing is purged.
            if (outgoingFolder.Exists && processedFolder.Exists)
            {
                List<DirectoryInfo> folders = new List<DirectoryInfo>();

                //find all device folders
                foreach (DirectoryInfo folder in incomingFolder.EnumerateDirectories())
                {
                    // This device's own outgoing folder is one of the incoming subfolders. It is
                    // excluded so that only other devices' acknowledgements are checked.
                    if (!StringUtils.EqualsIgnoreCase(outgoingFolder.FullName, folder.FullName))
                    {
                        folders.Add(folder);
                    }
                }

                //start with our outgoing folder and scan through the files in the processed folder...
                foreach (FileInfo ackFileInfo in processedFolder.EnumerateFiles())
                {
                    // True when some device has not yet acknowledged the file. With no other device
                    // folders it stays false, and every ACK is purged.
                    bool missingAck = false;
                    List<FileInfo> ackFilesToDelete = new List<FileInfo>();

                    //make sure each device folder, has an ack file for this
                    //filename...
                    foreach (DirectoryInfo folder in folders)
                    {
                        // Another device acknowledges the file by holding a same-named file in its
                        // own "processed" subfolder.
                        FileInfo otherAckFileInfo = new FileInfo(folder.FullName + "\\processed\\" + ackFileInfo.Name);

                        if (otherAckFileInfo.Exists)
                        {
                            //yep, add to our delete list...
                            ackFilesToDelete.Add(otherAckFileInfo);
                        }
                        else
                        {
                            missingAck = true;
                            // Stops at the first device that has not acknowledged the file. The
                            // ACK files collected so far are discarded and nothing is deleted for
                            // this name.
                            break;
                        }
                    }

                    if (!missingAck)
                    {
                        //we have all the ack files, delete every thing...
                        Log.d(TAG, "  Purging: " + ackFileInfo.Name);

                        // The device id is the part of the name before the first '-', so
                        // "phone7-<stamp>.log" maps to incoming folder "phone7". Any id beginning
                        // with "master" maps to the "master" folder.
                        String deviceId = StringUtils.SubstringBeforeIgnoreCase(ackFileInfo.Name, "-");
                        if (StringUtils.StartsWithIgnoreCase(deviceId, "master"))
                        {
                            deviceId = "master";
                        }
                        FileInfo syncFileInfo = new FileInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER + "\\" + deviceId + "\\" + ackFileInfo.Name);
                        if (syncFileInfo.Exists)
                        {
                            Log.d(TAG, "  --> Deleting sync file: " + syncFileInfo.FullName);
                            syncFileInfo.Delete();
                        }

                        // Deletion order is sync file first, then every ACK including this
                        // device's own, then the table row below. If a delete throws partway, the
                        // rest is left for a later run.
                        ackFilesToDelete.Add(ackFileInfo); //add the ack file for this device to the list to be deleted...
                        foreach (FileInfo otherAckFileInfo in ackFilesToDelete)
                        {
                            Log.d(TAG, "  --> Deleting ack file: " + otherAckFileInfo.FullName);
                            otherAckFileInfo.Delete();
                        }

                        Log.d(TAG, "  --> Deleting local sync record for: " + syncFileInfo.Name);
                        using (SQLiteConnection conn = CommonUtility.GetConnection())
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append("delete ");
                            sb.Append("from sync_processed_files ");
                            sb.Append("where filename = @filename ");
                            using (SQLiteCommand command = new SQLiteCommand(sb.ToString(), conn))
                            {
                                // syncFileInfo.Name is the same as the ACK's name, so this removes
                                // the row that CreateMissingAckFiles relies on.
                                command.Parameters.Add(new SQLiteParameter("@filename", syncFileInfo.Name));
                                command.ExecuteNonQuery();
                            }
                        }

                        // Lets queued UI events run and pauses 200 ms after each purged file.
                        CommonUtility.DoEvents();
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a sync file name to its expected path in the sender's incoming folder, using the
        /// same id rule as the purge code. If no file exists there, it tries the local outgoing
        /// folder instead. When neither file exists it returns the nonexistent incoming path, so
        /// callers must check Exists.
        /// </summary>
        private FileInfo FindSyncFile(String filename)
        {
            String deviceId = StringUtils.SubstringBeforeIgnoreCase(filename, "-");
            if (StringUtils.StartsWithIgnoreCase(deviceId, "master"))
            {
                deviceId = "master";
            }
            FileInfo syncFileInfo = new FileInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER + "\\" + deviceId + "\\" + filename);

            //couldn't find it, look in the local outgoing folder as well... someimes dropbox has issues... it worries about someone adding files to an app folder???
            if (!syncFileInfo.Exists)
            {
                FileInfo localOutgoingSyncFileInfo = new FileInfo(SyncTask.SYNC_LOCAL_OUTGOING_FOLDER + "\\" + filename);
                if (localOutgoingSyncFileInfo.Exists)
                {
                    Log.d(TAG, "  Couldn't find sync file in dropbox but found it in the local outgoing folder!  " + filename);
                    syncFileInfo = localOutgoingSyncFileInfo;
                }
            }
            return syncFileInfo;
        }

        /// <summary>
        /// Removes ACK files whose sync file can no longer be found. An ACK for another device's
        /// file qualifies at once. An ACK in the folder of the device that produced the file
        /// qualifies only once the timestamp in its name is at least two days old.
        /// </summary>
        private void PurgeOrphanedAcks()
        {
            Log.d(TAG, "Starting PurgeOrphanedAcks...");
            DirectoryInfo incomingFolder = new DirectoryInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER);
            // Without the sync folder (not in Dropbox, or not synced yet) there are no ACKs to purge.
            if (!incomingFolder.Exists)
            {
                // Without the sync folder (not in Dropbox, or not synced yet) there are no ACKs to
                // purge.
                return;
            }

            foreach (DirectoryInfo subfolder in incomingFolder.EnumerateDirectories())
            {
                DirectoryInfo ackFolder = new DirectoryInfo(subfolder.FullName + "\\processed");
                if (ackFolder.Exists)
                {
                    // The subfolder name is the device that owns this processed folder, and it is
                    // compared with the device id taken from each ACK's name.
                    String folderID = subfolder.Name;
                    foreach (FileInfo ackFileInfo in ackFolder.EnumerateFiles())
                    {
                        String deviceId = StringUtils.SubstringBeforeIgnoreCase(ackFileInfo.Name, "-");
                        if (StringUtils.StartsWithIgnoreCase(deviceId, "master"))
                        {
                            deviceId = "master";
                        }
                        bool readyToDelete = false;
                        if (!StringUtils.EqualsIgnoreCase(folderID, deviceId))
                        {
                            readyToDelete = true;
                        }
                        else
                        {
                            DateTime ackDate;
                            // The timestamp is the text between the first '-' and ".log". A name
                            // that does not match the replication date format leaves readyToDelete
                            // false, so the ACK is kept.
                            if (DateTime.TryParseExact(
                                    StringUtils.SubstringBeforeIgnoreCase(StringUtils.SubstringAfterIgnoreCase(ackFileInfo.Name, "-"), ".log"),
                                    SQLiteReplicationUtility.REPLICATION_LOG_FILE_DATE_FORMAT,
                                    null,
                                    System.Globalization.DateTimeStyles.None,
                                    out ackDate))
                            {
                                // For example, an ACK stamped 50 hours ago gives about 2.08 days
                                // and qualifies; one stamped 40 hours ago does not.
                                if (System.DateTime.Now.Subtract(ackDate).TotalDays >= 2)
                                {
                                    readyToDelete = true;
                                }
                            }
                        }

                        if (readyToDelete)
                        {
                            FileInfo syncFileInfo = FindSyncFile(ackFileInfo.Name);

                            // An ACK is deleted only when FindSyncFile finds the sync file neither
                            // in Dropbox nor in the local outgoing folder.
                            if (!syncFileInfo.Exists)
                            {
                                //delete it since it's old...
                                Log.d(TAG, "  Deleting ack file: " + ackFileInfo.FullName + " (Sync File doesn't exist: " + syncFileInfo.FullName + ")");
                                ackFileInfo.Delete();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes rows from sync_processed_files whose sync file is gone. It uses the same age and
        /// ownership rules as PurgeOrphanedAcks, except that rows are judged against "master"
        /// rather than against a folder owner.
        /// </summary>
        private void PurgeLocalSyncTable()
        {
            Log.d(TAG, "Starting PurgeLocalSyncTable...");

            //make sure we have synced...            
            DirectoryInfo dropboxMasterFolder = new DirectoryInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER + "\\master");
            // If the master incoming folder is missing, the device is treated as not having synced
            // yet and no rows are removed.
            if (!dropboxMasterFolder.Exists)
            {
                return;
            }

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    // Names are collected while the reader is open, and the deletes run only after
                    // the reader has been disposed.
                    List<string> filesToDelete = new List<string>();
                    StringBuilder sb = new StringBuilder();
                    sb.Append("select filename ");
                    sb.Append("from sync_processed_files ");

                    using (SQLiteCommand command = new SQLiteCommand(sb.ToString(), conn))
                    {
                        using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(command))
                        {
                            while (reader.Read())
                            {
                                String filename = reader.GetString("filename");
                                String deviceId = StringUtils.SubstringBeforeIgnoreCase(filename, "-");
                                if (StringUtils.StartsWithIgnoreCase(deviceId, "master"))
                                {
                                    deviceId = "master";
                                }
                                bool readyToDelete = false;
                                // Rows for files from any other device qualify at once; rows for
                                // master's own files must wait for the two-day check below.
                                if (!StringUtils.EqualsIgnoreCase(deviceId, "master"))
                                {
                                    //it's not our file, who cares if it is there or not...
                                    readyToDelete = true;
                                }
                                else
                                {
                                    //it is our file, make sure it is gone before we delete it :)
                                    DateTime ackDate;
                                    // An unparsable timestamp keeps the row, in the same way as in
                                    // PurgeOrphanedAcks.
                                    if (DateTime.TryParseExact(
                                            StringUtils.SubstringBeforeIgnoreCase(StringUtils.SubstringAfterIgnoreCase(filename, "-"), ".log"),
                                            SQLiteReplicationUtility.REPLICATION_LOG_FILE_DATE_FORMAT,
                                            null,
                                            System.Globalization.DateTimeStyles.None,
                                            out ackDate))
                                    {
                                        if (System.DateTime.Now.Subtract(ackDate).TotalDays >= 2)
                                        {
                                            readyToDelete = true;
                                        }
                                    }
                                }

                                if (readyToDelete)
                                {
                                    FileInfo syncFileInfo = FindSyncFile(filename);

                                    if (!syncFileInfo.Exists)
                                    {
                                        //delete it since it's old...
                                        filesToDelete.Add(filename);
                                    }
                                }
                            }
                        }
                    }

                    // All deletes happen in one transaction. If any delete throws before Commit,
                    // disposing the transaction rolls the whole batch back and the error goes to
                    // the catch below.
                    using (SQLiteTransaction trans = conn.BeginTransaction())
                    {
                        //delete em
                        StringBuilder sb2 = new StringBuilder();
                        sb2.Append("delete ");
                        sb2.Append("from sync_processed_files ");
                        sb2.Append("where filename = @filename ");
                        using (SQLiteCommand command = new SQLiteCommand(sb2.ToString(), conn, trans))
                        {
                            // One prepared command is reused, and only the parameter value changes
                            // for each file name.
                            command.Parameters.Add(new SQLiteParameter("@filename"));

                            foreach (String nxtFile in filesToDelete)
                            {
                                Log.d(TAG, "  Deleting local sync record for: " + nxtFile);
                                command.Parameters["@filename"].Value = nxtFile;
                                command.ExecuteNonQuery();
                            }
                        }
                        trans.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        CyteRo.source.common.utility.LogUtility.ProcessError(e);
                    }));
            }
        }

        /// <summary>
        /// Writes this device's description to "&lt;deviceId&gt;.txt" in the devices folder, which
        /// is the file UpdateSyncDevices reads on each device. The format is one "KEY: value" line
        /// each for TYPE, NAME, DATABASE, LAST_SYNC_ATTEMPT and LAST_SYNC_SUCCESS.
        /// </summary>
        private void WriteDeviceFile()
        {

            Log.d(TAG, "Starting WriteDeviceFile...");
            String deviceID = CommonUtility.GetDeviceID();
            String type = CommonUtility.GetDeviceMakeAndModel();
            String name = CommonUtility.GetDeviceName();
            String databaseFilename = CommonUtility.GetDropboxDatabaseFilename();
            String dateFormat = "yyyy-MM-dd HH:mm:ss";
            // Formatting with the invariant culture keeps the timestamps the same regardless of
            // the machine's locale.
            String lastSyncAttempt = Settings.Default.LastSyncAttempt.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture);
            String lastSyncSuccess = Settings.Default.LastSyncSuccess.ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture);           
            FileInfo deviceFile = new FileInfo(SyncTask.DEVICES_FOLDER + "\\" + deviceID + ".txt");
            // Creates the devices folder if it is missing; it does nothing if the folder already
            // exists.
            Directory.CreateDirectory(deviceFile.DirectoryName);
            // The true argument opens the file for appending. An existing file keeps its earlier
            // lines and gains a new block on each run, and UpdateSyncDevices takes the last TYPE
            // and NAME it finds.
            using (StreamWriter writer = new StreamWriter(deviceFile.FullName, true))
            {
                writer.Write("TYPE: ");
                // An empty value still writes the key, so the line reads "TYPE: " with nothing
                // after it.
                if (StringUtils.IsNotEmpty(type))
                {
                    writer.Write(type);
                }
                writer.Write("\n");
                writer.Write("NAME: ");
                if (StringUtils.IsNotEmpty(name))
                {
                    writer.Write(name);
                }
                writer.Write("\n");
                writer.Write("DATABASE: ");
                if (StringUtils.IsNotEmpty(databaseFilename))
                {
                    writer.Write(databaseFilename);
                }
                writer.Write("\n");
                writer.Write("LAST_SYNC_ATTEMPT: ");
                if (StringUtils.IsNotEmpty(lastSyncAttempt))
                {
                    writer.Write(lastSyncAttempt);
                }
                writer.Write("\n");
                writer.Write("LAST_SYNC_SUCCESS: ");
                if (StringUtils.IsNotEmpty(lastSyncSuccess))
                {
                    writer.Write(lastSyncSuccess);
                }
                writer.Write("\n");
            }
        }

        /// <summary>
        /// Repairs the sequences table for this device. Rows keyed "&lt;deviceId&gt;:&lt;table&gt;"
        /// hold the last id number handed out. If the table already holds a larger number under
        /// this device's prefix, the row is raised to match. Returns a message that counts the rows
        /// it changed.
        /// </summary>
        public static String DbIntegrityCheck()
        {
            Log.d(TAG, "Starting DbIntegrityCheck...");
            int updated = 0;
            String deviceID = CommonUtility.GetDeviceID();
            using (SQLiteConnection conn = CommonUtility.GetConnection())
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("select device_table, last_value_used ");
                sb.Append("from sequences ");
                // Matches every sequence row whose key starts with this device's id followed by
                // ':'.
                sb.Append("where device_table like @device_id || ':%' ");
                using (SQLiteCommand command = new SQLiteCommand(sb.ToString(), conn))
                {
                    command.Parameters.Add(new SQLiteParameter("@device_id", deviceID));
                    using (SQLiteCustomDataReader reader = new SQLiteCustomDataReader(command))
                    {
                        while (reader.Read())
                        {
                            String deviceTable = reader.GetString("device_table");
                            long lastValueUsed = reader.GetLong("last_value_used");

                            //ok, found the record for this device looking at id's that start with the 'device_id'
                            //now, find the current max value used on the table...
                            String tableName = StringUtils.SubstringAfterIgnoreCase(deviceTable, ":");

                            //find the primary key for this table...
                            DataTable columns = conn.GetSchema("Columns");
                            String primaryKey = null;
                            if (columns.Rows.Count > 0)
                            {
                                DataTable primaryKeys = columns.Clone();
                                // Takes the first primary-key column that the provider's schema
                                // reports for this table. If the table is not found or has no
                                // primary key, the row is skipped.
                                foreach (DataRow pkRow in columns.AsEnumerable().Where(row => row.Field<String>("TABLE_NAME") == tableName && row.Field<Boolean>("PRIMARY_KEY")))
                                {
                                    primaryKeys.ImportRow(pkRow);
                                }
                                if (primaryKeys.Rows.Count > 0)
                                {
                                    primaryKey = (String)primaryKeys.Rows[0]["COLUMN_NAME"];
                                }
                            }

                            if (StringUtils.IsNotEmpty(primaryKey))
                            {
                                long? maxValueUsed = null;
                                // Identifiers are wrapped in double quotes with any embedded quote
                                // doubled, which is SQLite's quoting rule for names.
                                String quotedKey = "\"" + primaryKey.Replace("\"", "\"\"") + "\"";
                                String quotedTable = "\"" + tableName.Replace("\"", "\"\"") + "\"";
                                //find the max value on the table for this device...
                                sb = new StringBuilder();
                                // Casts the text after the first ':' of each key to a number and
                                // takes the maximum. For example, keys "phone7:5" and "phone7:12"
                                // give 12, not the text maximum "5".
                                sb.Append("SELECT max(cast(substr(" + quotedKey + ", instr(" + quotedKey + ", ':')+1) as numeric)) ");
                                sb.Append("FROM " + quotedTable + " ");
                                sb.Append("WHERE " + quotedKey + " like @device_id || ':%' ");

                                using (SQLiteCommand maxCommand = new SQLiteCommand(sb.ToString(), conn))
                                {
                                    maxCommand.Parameters.Add(new SQLiteParameter("@device_id", deviceID));
                                    Object maxValue = maxCommand.ExecuteScalar();
                                    // max() returns NULL when no key has this device's prefix, and
                                    // in that case the sequence row is left alone.
                                    if (!DBNull.Value.Equals(maxValue))
                                    {
                                        maxValueUsed = (long)maxValue;
                                    }
                                }

                                if (maxValueUsed != null)
                                {
                                    // For example, a tracked value of 9 against a real maximum of
                                    // 12 updates the row to 12 and counts one fix. A tracked value
                                    // at or above the maximum is never lowered.
                                    if (maxValueUsed > lastValueUsed)
                                    {
                                        Log.i(TAG, "Updating sequence record for " + deviceTable + " from " + lastValueUsed + " to " + maxValueUsed);

                                        //the max value is actually bigger than what we are tracking for the sequence value...
                                        //fix it...
                                        sb = new StringBuilder();
                                        sb.Append("update sequences ");
                                        sb.Append("set last_value_used = @last_value_used ");
                                        sb.Append("where device_table = @device_table ");

                                        using (SQLiteCommand updateCommand = new SQLiteCommand(sb.ToString(), conn))
                                        {
                                            updateCommand.Parameters.Add(new SQLiteParameter("@last_value_used", maxValueUsed));
                                            updateCommand.Parameters.Add(new SQLiteParameter("@device_table", deviceTable));
                                            updateCommand.ExecuteNonQuery();
                                            updated++;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }

            // Builds the result text from the count, choosing the singular form when exactly one
            // row was fixed.
            if (updated == 0)
            {
                return "No errors found";
            }
            else if (updated == 1)
            {
                return "1 error found and fixed";
            }
            else
            {
                return updated + " errors found and fixed";
            }
        }

    }
}

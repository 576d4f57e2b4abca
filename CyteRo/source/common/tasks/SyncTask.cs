/*
 * Runs one sync pass between the local SQLite database and a shared remote folder tree. Finished
 * local replication logs are acknowledged and moved into the remote master folder. Unseen .log
 * files in the remote sync subfolders are then replayed as SQL inside one transaction per file and
 * recorded in SYNC_PROCESSED_FILES. Sync is the entry point and is guarded by the static Running
 * flag. It notifies registered ISyncListener objects before starting and again, with the collected
 * SyncProcessedResultBean, when it finishes. Per-file failures are gathered in SyncErrors through
 * the UI dispatcher, and all state is static and shared behind the single GetInstance object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Data.SQLite;
using System.Text;
using System.Threading;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.enums;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.utility;
using CyteRo.Properties;

namespace CyteRo.source.common.tasks
{
    /// <summary>
    /// Static field initializers run in textual order, so _theOne is constructed before
    /// syncListeners, _creationDate and processedDateTimeFormat are assigned, and the constructor
    /// must not rely on them.
    /// </summary>
    class SyncTask : INotifyPropertyChanged
    {
        //Singleton
        private static SyncTask _theOne = new SyncTask();

        //Fields
        private static DateTime _creationDate = DateTime.Now;
        private static string TAG = "SyncTask";
        /// <summary>
        /// All of these paths are built once, when the type initializes, so a later change in the
        /// folder CommonUtility reports is not picked up.
        /// </summary>
        public static string SYNC_LOCAL_OUTGOING_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CyteRo\\sync\\outgoing";
        public static string SYNC_REMOTE_OUTGOING_FOLDER = CommonUtility.GetDropboxApplicationFolder() + "\\sync\\master";
        public static string SYNC_REMOTE_PROCESSED_FOLDER = CommonUtility.GetDropboxApplicationFolder() + "\\sync\\master\\processed";
        /// <summary>
        /// The incoming root is the parent of the master folder, so files uploaded to
        /// SYNC_REMOTE_OUTGOING_FOLDER sit in one of the subfolders that SyncIncomingChanges scans.
        /// </summary>
        public static string SYNC_REMOTE_INCOMING_FOLDER = CommonUtility.GetDropboxApplicationFolder() + "\\sync";
        public static string DEVICES_FOLDER = CommonUtility.GetDropboxApplicationFolder() + "\\devices";
        /// <summary>
        /// Running stays set for the length of one Sync call, and Ran becomes true once a pass
        /// finishes without throwing.
        /// </summary>
        internal static bool Running { get; private set; }
        internal static bool Ran { get; private set; }
        /// <summary>
        /// Assigned by the constructor, then changed only inside Application.Current.Dispatcher
        /// calls.
        /// </summary>
        public static ObservableCollection<SyncErrorBean> SyncErrors { get; private set; }
        public event PropertyChangedEventHandler PropertyChanged;
        private static List<ISyncListener> syncListeners = new List<ISyncListener>();

        //Properties
        private static bool _askedUpgradeYet = false;
        
        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        //Constructor(s)
        SyncTask()
        {
            SyncErrors = new ObservableCollection<SyncErrorBean>();
        }

        //public static methods
        public static SyncTask GetInstance() { return _theOne; }
        /// <summary>
        /// Registering a listener that is already present does nothing, so each listener gets at
        /// most one callback per event.
        /// </summary>
        public static void AddListener(ISyncListener listener)
        {
            if (!syncListeners.Contains(listener))
                syncListeners.Add(listener);
        }
        public static void RemoveListener(ISyncListener listener)
        {
            syncListeners.Remove(listener);
        }

        //Public Methods
        public void NotifySyncStarted()
        {
            // Callbacks iterate over a copy, so a listener can add or remove listeners during its
            // callback without breaking the loop. The Contains check skips any listener removed by
            // an earlier callback in the same round.
            var syncListenersCopy = new List<ISyncListener>();
            syncListenersCopy.AddRange(syncListeners);
            foreach (var syncListener in syncListenersCopy)
            {
                if (syncListeners.Contains(syncListener))
                {
                    // Each callback is isolated, so a throwing listener is logged and the
                    // remaining listeners are still notified.
                    try
                    {
                        syncListener.SyncStarted();
                    }
                    catch (Exception t)
                    {
                        Log.e(TAG, "Error in SyncTask.NotifySyncStarted()", t);
                    }
                }
            }
        }
        /// <summary>
        /// Uses the same copy-and-recheck pattern as NotifySyncStarted and passes the result of the
        /// pass.
        /// </summary>
        public void NotifySyncProcessed(SyncProcessedResultBean result)
        {
            var syncListenersCopy = new List<ISyncListener>();
            syncListenersCopy.AddRange(syncListeners);
            foreach (var syncListener in syncListenersCopy)
            {
                if (syncListeners.Contains(syncListener))
                {
                    try
                    {
                        syncListener.SyncProcessed(result);
                    }
                    catch (Exception t)
                    {
                        Log.e(TAG, "Error in SyncTask.NotifySyncProcessed()", t);
                    }
                }
            }
        }

        //Called from Timer... can short circuit
        public void Sync(object state)
        {
            // A timer call that arrives while another pass is running returns here, without
            // notifying listeners or saving settings.
            if (Running)
            {
                Log.d(TAG, "Skipping sync because task is already running...");
                return;
            }

            Running = true;

            var result = new SyncProcessedResultBean();

            try
            {
                NotifySyncStarted();

                // Create processed subfolder... if it doesn't already exist... this will put the folder structure in place.
                var processedFolderInfo = new DirectoryInfo(SYNC_REMOTE_PROCESSED_FOLDER);
                // Creating the processed folder also creates the master folder and the sync root
                // above it, so the scans and moves below find their folders.
                if (!processedFolderInfo.Exists)
                    processedFolderInfo.Create();

                // Add Outgoing changes first.  This means if the app closes down after sending our local changes, we will never see the files we just sent out.
                SyncOutgoingChanges(result);
                SyncIncomingChanges(result);
                // Cleanup waits until at least 30 seconds have passed since _creationDate, then
                // runs at most once an hour according to LastCleanupDate. For example, a pass 10
                // seconds after start skips cleanup whatever the setting holds.
                if (DateTime.Now.Subtract(_creationDate).TotalSeconds >= 30)
                {
                    // Only cleanup if we haven't in at least an hour
                    var lastCleanupDate = Settings.Default.LastCleanupDate;
                    if (DateTime.Now.Subtract(lastCleanupDate).TotalHours >= 1)
                    {
                        Log.i(TAG, "Running Cleanup since we haven't in at least an hour...");
                        var cleanupTask = new CleanupTask();
                        cleanupTask.Cleanup(null);
                    }
                }

                Ran = true;
            }
            catch (Exception e) {
                Log.e(TAG, "Error in SyncTask.Sync()", e);
            }
            finally {
                // Listeners receive the result even when a step above threw, holding whatever
                // changes were added before the failure.
                NotifySyncProcessed(result);
            }

            //Let's remember that we ran
            var now = DateTime.Now;
            // The attempt time is saved on every pass that reaches this point, while
            // LastSyncSuccess only moves when result.Success is set.
            Settings.Default.LastSyncAttempt = now;
            if (result.Success)
            {
                Settings.Default.LastSyncSuccess = now;
            }
            Settings.Default.Save();

            Running = false;
        }

        //Static Methods

        public static void SyncOutgoingChanges(SyncProcessedResultBean result)
        {
            // Without a local outgoing folder nothing is sent, and this method does not create the
            // folder.
            if (Directory.Exists(SYNC_LOCAL_OUTGOING_FOLDER))
            {
                var currentReplicationFilename = SQLiteReplicationUtility.GetCurrentReplicationFilename();
                foreach (var f in Directory.EnumerateFiles(SYNC_LOCAL_OUTGOING_FOLDER))
                {
                    // Only files whose full path sorts before the current replication filename
                    // under culture-sensitive CompareTo are sent, so the current file and any that
                    // sort after it stay local.
                    if (f.CompareTo(currentReplicationFilename) < 0)
                    {
                        Log.d(TAG, "    " + f);
                        FileInfo fileInfo = new FileInfo(f);
                        // The ack is written before the move, so if the move fails the file stays
                        // in the outgoing folder and the next pass appends a second ack line for
                        // it.
                        WriteAckFile(fileInfo);
                        UploadAndDelete(fileInfo);
                    }
                }
            }
        }

        private static bool UploadAndDelete(FileInfo syncFile)
        {
            try
            {
                Directory.CreateDirectory(SYNC_REMOTE_OUTGOING_FOLDER);
                Log.d(TAG, "      Moving " + syncFile.FullName + " to " + SYNC_REMOTE_OUTGOING_FOLDER + "\\" + syncFile.Name);
                // FileInfo.MoveTo throws if the master folder already holds a file of that name,
                // which ends in the catch below and leaves the local file in place.
                syncFile.MoveTo(SYNC_REMOTE_OUTGOING_FOLDER + "\\" + syncFile.Name);
                return true;
            }
            catch (Exception e)
            {
                Log.w(TAG, "Error copying replication file to DropBox", e);
                return false;
            }
        }

        private void SyncIncomingChanges(SyncProcessedResultBean result)
        {
            var incomingDirectory = new DirectoryInfo(SYNC_REMOTE_INCOMING_FOLDER);

            //Load up the files we need to process
            var incomingFiles = new List<FileInfo>();
            // Errors from the previous pass are cleared first, so SyncErrors reflects only the
            // files that fail in this pass.
            ClearSyncErrors();
            // Only files directly inside each immediate subfolder are considered, including the
            // master folder, while deeper folders such as master\processed are not scanned.
            foreach (DirectoryInfo incomingSubDir in incomingDirectory.EnumerateDirectories())
            {
                foreach (FileInfo maybeReplicationFile in incomingSubDir.EnumerateFiles())
                {
                    // A file is skipped once SYNC_PROCESSED_FILES has a row with its name,
                    // whichever device or status recorded it.
                    if (maybeReplicationFile.Name.EndsWithIgnoreCase(".log") && !HasBeenProcessed(maybeReplicationFile))
                    {
                        incomingFiles.Add(maybeReplicationFile);
                    }
                }
            }

            // Sort by file name order before processing
            incomingFiles.Sort(new SyncFileComparer());

            // Process all files and folders that we haven't seen before now. 
            foreach (FileInfo incomingFile in incomingFiles)
            {
                Log.d(TAG, "            " + incomingFile.Name + " [new file, starting processing...]");
                // The return value is ignored, and a failed file has no processed row, so it is
                // tried again on the next pass.
                ProcessIncomingFile(incomingFile, result);
            }
        }

        private bool ProcessIncomingFile(FileInfo file, SyncProcessedResultBean result)
        {
            // Holds the statement being run, so a failure can be reported with it in SyncErrors,
            // and is reset to null after each step that succeeds.
            string sqlStatement = null;
            var deviceId = file.Name.SubstringBeforeIgnoreCase("-");

            try
            {
                // Read the whole file in.
                string fileContents = null;
                using (StreamReader sr = new StreamReader(file.FullName))
                {
                    fileContents = sr.ReadToEnd();
                }

                // Start database transaction
                var lines = fileContents.Split('\n');
                using (var connection = CommonUtility.GetConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    var changesToTrack = new List<string>();

                    // Is this file going to the same database as us?
                    var localDatabaseFilename = CommonUtility.GetDropboxDatabaseFilename();
                    bool sameDatabase = false;
                    // Version stays 10 when the header has no #VERSION line. A #VERSION value that
                    // fails to parse makes TryParse set it to 0, which then passes the version
                    // check.
                    int version = 10;
                    String processedStatus = null;
                    foreach (string rawLine in lines)
                    {
                        // Splitting on '\n' leaves any '\r' at line ends, and Trim removes it.
                        var line = rawLine.Trim();
                        // The header is the leading run of lines starting with #, and the first
                        // other line ends header parsing.
                        if (!StringUtils.StartsWith(line, "#"))
                            break;
                        if (StringUtils.StartsWith(line, "#FILE: "))
                        {
                            var remoteDatabaseFilename = line.SubstringAfterIgnoreCase("#FILE: ");
                            if (localDatabaseFilename.EqualsIgnoreCase(remoteDatabaseFilename))
                                sameDatabase = true;
                        }
                        else if (StringUtils.StartsWith(line, "#VERSION: "))
                        {
                            int.TryParse(line.SubstringAfterIgnoreCase("#VERSION: "), out version);
                        }
                    }
                    if (sameDatabase)
                    {
                        // Returning here disposes the transaction uncommitted and writes no
                        // processed row, so the file is picked up again on each pass while its
                        // version stays above APP_VERSION.
                        if (version > VersionUtility.APP_VERSION)
                        {
                            NotifyUserNeedToUpgrade();
                            return false;
                        }

                        foreach (string rawLine in lines)
                        {
                            var sqlUpdate = rawLine.Trim();
                            // Blank lines and every line starting with # are skipped, including
                            // the header lines read above.
                            if (sqlUpdate.IsNotEmpty() && !sqlUpdate.StartsWith("#"))
                            {
                                using (var command = new SQLiteCommand(sqlUpdate, connection, transaction))
                                {
                                    sqlStatement = sqlUpdate;
                                    // A failing statement throws to the catch, and the transaction
                                    // is disposed without Commit, so none of this file's
                                    // statements or its processed row persist.
                                    command.ExecuteNonQuery();
                                    sqlStatement = null;
                                    changesToTrack.Add(sqlUpdate);
                                }
                            }
                        }
                        processedStatus = "P";
                    }
                    else
                    {
                        processedStatus = "I";
                    }
                    // This concatenated text is kept only for error reporting, and the
                    // parameterized command below is what executes.
                    sqlStatement = "INSERT into SYNC_PROCESSED_FILES(device_id, filename, status) values ('" + deviceId + "', '" + file.Name + "', '" + processedStatus + "')";
                    using (var command = new SQLiteCommand("INSERT into SYNC_PROCESSED_FILES(device_id, filename, status) values (@device_id, @filename, @sync_processed_status)", connection, transaction))
                    {
                        command.Parameters.Add(new SQLiteParameter("@device_id", deviceId));
                        command.Parameters.Add(new SQLiteParameter("@filename", file.Name));
                        command.Parameters.Add(new SQLiteParameter("@sync_processed_status", processedStatus));
                        command.ExecuteNonQuery();
                    }
                    sqlStatement = null;
                    sqlStatement = "Commit";
                    transaction.Commit();
                    sqlStatement = null;

                    // Make a note that we have processed this file! (It's in the commit... so if that fails, we will not have updated the file as processed)
                    if (sameDatabase)
                    {
                        // Changes and the ack file are produced only after a successful commit and
                        // only for applied files, so listeners never see changes that were rolled
                        // back.
                        foreach (string sqlUpdate in changesToTrack)
                        {
                            result.Changes.Add(SyncBaseActionBean.CreateActionBean(sqlUpdate));
                        }

                        WriteAckFile(file);
                    }

                    return true;
                }
            }
            catch (Exception t) {
                Log.w(TAG, "Error processing incoming sync file from DropBox (" + file.FullName + ")", t);
                AddSyncError(deviceId, file, sqlStatement, t);
                return false;
            }
        }

        private void ClearSyncErrors()
        {
            // Invoke runs the clear on the UI thread and blocks the sync thread until it is done.
            Application.Current.Dispatcher.Invoke(
                (Action)(() =>
                    {
                        SyncErrors.Clear();
                    }));

        }

        private void AddSyncError(string deviceId, FileInfo file, string sqlStatement, Exception e)
        {
            Application.Current.Dispatcher.Invoke(
                (Action)(() =>
                    {
                        // Records the file name, the statement that was running (null when the
                        // failure happened outside a statement) and the exception message.
                        SyncErrors.Add(new SyncErrorBean(deviceId, file.Name, sqlStatement, e.Message));
                    }));

        }

        private bool HasBeenProcessed(FileInfo file)
        {
            var sql = new StringBuilder();
            sql.Append("SELECT count(*) ");
            sql.Append("FROM sync_processed_files ");
            sql.Append("WHERE filename = ? ");
            var count = (long)CommonDAO.LookupSingleValue(sql.ToString(), file.Name);
            // Any count above zero counts as processed, so a file name found in two subfolders is
            // applied only once.
            return count > 0;
        }

        public static void WriteAckFile(FileInfo file)
        {
            // The ack keeps the file's name under the processed folder, and append mode adds one
            // timestamped line per call instead of replacing the file.
            var ackFile = new FileInfo(SYNC_REMOTE_PROCESSED_FOLDER + "\\" + file.Name);
            Directory.CreateDirectory(ackFile.DirectoryName);

            using (StreamWriter sw = new StreamWriter(ackFile.FullName, true))
            {
                sw.Write("PROCESSED AT ");
                sw.Write(DateTime.Now.ToString(processedDateTimeFormat));
                sw.Write("\n");
            }
        }

        private void NotifyUserNeedToUpgrade()
        {
            // _askedUpgradeYet is static and never reset, so the prompt appears at most once per
            // process, although every pass with a newer file reaches this point.
            if (!_askedUpgradeYet)
            {
                _askedUpgradeYet = true;
                // Invoke blocks the sync pass while the dialog is open, and Running stays true
                // until the user closes it.
                Application.Current.Dispatcher.Invoke(
                    (Action)(() =>
                        {
                            if (DialogUtility.Show("Upgrade Required", "Newer version of CyteRo required",
                                                   "At least one of your phones or tablets is running a newer version of CyteRo.\n\n"
                                                   + "This application needs to upgrade so that syncing continues to work.\n\n"
                                                   + "Click OK to download and install the latest version of CyteRo, or click Cancel to close this dialog without upgrading.",
                                                   DialogUtility.DialogButtons.OKCancel, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.OK)
                            {
                                var updateUtility = new UpdateUtility(Application.Current.MainWindow, true, true);
                                updateUtility.CheckForUpdates();
                            }


                        }));

            }
        }

        //Constants
        private static string processedDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
    }
}

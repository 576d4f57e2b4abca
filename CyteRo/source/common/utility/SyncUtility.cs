/*
 * Reads sync state from the file system: device details come from .txt files in a devices folder,
 * and sync activity comes from the incoming folder, where each subdirectory is one device holding
 * .log files and an optional processed subfolder of acknowledgements. PopulateSyncDevice fills
 * beans for both device listings from prefixed lines. FetchSyncedDatabases groups the same .log
 * files by the database named in their first #FILE: line, and the Remove methods delete those
 * folders or files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using CyteRo.source.admin.beans;
using CyteRo.source.common.tasks;
namespace CyteRo.source.common.utility {
	class SyncUtility {

		private SyncUtility() {
		}

		/// <summary>
		/// Keys devices by file name minus extension; Dictionary.Add throws if two files share that
		/// name, such as pc1.txt and pc1.log.
		/// </summary>
		public static Dictionary<string, SyncingDeviceBean> FetchAllSyncDevices() {
			Dictionary<string, SyncingDeviceBean> devices = new Dictionary<string,SyncingDeviceBean>();
			DirectoryInfo dir = new DirectoryInfo(CommonUtility.GetDropboxApplicationFolder() + "\\devices");
			foreach(FileInfo file in dir.GetFiles()) {
				SyncingDeviceBean device = new SyncingDeviceBean();
				// For pc1.txt the extension .txt is cut at its first match, giving pc1.
				device.DeviceID = StringUtils.SubstringBeforeIgnoreCase(file.Name, file.Extension);
				PopulateSyncDevice(device);
				devices.Add(device.DeviceID, device);
			}
			return devices;
		}

		/// <summary>
		/// A DeviceID of master, in any case, reads the file named by CommonUtility.GetDeviceID()
		/// while DeviceID itself stays master.
		/// </summary>
		public static void PopulateSyncDevice(SyncingDeviceBean device) {
			string syncId = device.DeviceID;
			if (StringUtils.EqualsIgnoreCase(device.DeviceID, "master")) {
				syncId = CommonUtility.GetDeviceID();
			}
			DirectoryInfo dir = new DirectoryInfo(CommonUtility.GetDropboxApplicationFolder() + "\\devices");
			FileInfo file = new FileInfo(dir.FullName + "\\" + syncId + ".txt");
			// With no descriptor file the bean is returned with its fields untouched.
			if (file.Exists) {
				// Splitting on both CR and LF handles either line ending; the empty entries this
				// yields on CRLF files match no field.
				string[] fileData = File.ReadAllText(file.FullName).Split('\r', '\n');
				foreach (string data in fileData) {
					// Prefixes match case-insensitively and include the trailing space; a repeated
					// prefix lets the later line win.
					if (StringUtils.StartsWithIgnoreCase(data, "TYPE: ")) {
						device.Type = StringUtils.SubstringAfterIgnoreCase(data, "TYPE: ");
					} else if (StringUtils.StartsWithIgnoreCase(data, "NAME: ")) {
						device.Name = StringUtils.SubstringAfterIgnoreCase(data, "NAME: ");
					} else if (StringUtils.StartsWithIgnoreCase(data, "DATABASE: ")) {
						device.DatabaseName = StringUtils.SubstringAfterIgnoreCase(data, "DATABASE: ");
					} else if (StringUtils.StartsWithIgnoreCase(data, "LAST_SYNC_ATTEMPT: ")) {
						string strDate = StringUtils.SubstringAfterIgnoreCase(data, "LAST_SYNC_ATTEMPT: ");
						DateTime date;
						// Only text in exactly the form yyyy-MM-dd HH:mm:ss parses; anything else
						// leaves the date unchanged instead of throwing.
						if (StringUtils.IsNotEmpty(strDate) && DateTime.TryParseExact(strDate, "yyyy-MM-dd HH:mm:ss",
							CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
							device.LastSyncAttempt = date;
						}
					} else if (StringUtils.StartsWithIgnoreCase(data, "LAST_SYNC_SUCCESS: ")) {
						string strDate = StringUtils.SubstringAfterIgnoreCase(data, "LAST_SYNC_SUCCESS: ");
						DateTime date;
						if (StringUtils.IsNotEmpty(strDate) && DateTime.TryParseExact(strDate, "yyyy-MM-dd HH:mm:ss",
							CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
							device.LastSyncSuccess = date;
						}
					}
				}
			}
		}

		public static ObservableCollection<SyncingDeviceBean> FetchActiveSyncingDevices() {
			ObservableCollection<SyncingDeviceBean> devices = new ObservableCollection<SyncingDeviceBean>();
			DirectoryInfo incoming = new DirectoryInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER);
			if (!incoming.Exists) {
				return devices;
			}
			// Holds the .log paths of every device, and the second loop checks all of them against
			// each device's processed folder.
			List<string> allFiles = new List<string>();
			foreach (DirectoryInfo directory in incoming.GetDirectories()) {
				SyncingDeviceBean device = new SyncingDeviceBean();
				// the name should be the deviceId
				device.SyncPath = directory.FullName;
				device.DeviceID = directory.Name;
				device.SyncFiles.AddRange(Directory.GetFiles(directory.FullName, "*.log", SearchOption.TopDirectoryOnly));
				allFiles.AddRange(device.SyncFiles);
				devices.Add(device);
			}
			foreach (SyncingDeviceBean device in devices) {
				PopulateSyncDevice(device);
				// Devices without a processed folder get no unacked or orphaned entries.
				DirectoryInfo processed = new DirectoryInfo(device.SyncPath + "\\processed");
				if (processed.Exists) {
					string path = processed.FullName;
					// Every acknowledgement name starts as orphaned; names matching an incoming
					// file are removed below.
					foreach (string file in Directory.GetFiles(path, "*.log", SearchOption.TopDirectoryOnly)) {
						device.OrphanedAckFiles.Add(StringUtils.SubstringAfterLastIgnoreCase(file, "\\"));
					}
					foreach (string file in allFiles) {
						string justFile = StringUtils.SubstringAfterLastIgnoreCase(file, "\\");
						// For incoming a.log with no processed\a.log, the full incoming path is
						// recorded as unacknowledged.
						if (!File.Exists(path + "\\" + justFile)) {
							device.UnackedFiles.Add(file);
						}
						device.OrphanedAckFiles.Remove(justFile);
					}
				}
			}
			return devices;
		}

		public static ObservableCollection<SyncedDatabaseBean> FetchSyncedDatabases() {
			Dictionary<string, SyncedDatabaseBean> databases = new Dictionary<string, SyncedDatabaseBean>();
			DirectoryInfo incoming = new DirectoryInfo(SyncTask.SYNC_REMOTE_INCOMING_FOLDER);
			if (!incoming.Exists) {
				return new ObservableCollection<SyncedDatabaseBean>();
			}
			foreach (DirectoryInfo directory in incoming.GetDirectories()) {
				foreach (string filePath in Directory.GetFiles(directory.FullName, "*.log", SearchOption.TopDirectoryOnly)) {
					// go through the file line by line to just get the #FILE: records
					using (StreamReader reader = new StreamReader(filePath)) {
						String line;
						while ((line = reader.ReadLine()) != null) {
							if (line.StartsWith("#FILE: ")) {
								// Lowercasing merges Main.db and main.db into one entry.
								string fileName = StringUtils.SubstringAfterIgnoreCase(line, "#FILE: ").ToLowerInvariant();
								SyncedDatabaseBean database = null;
								if (!databases.TryGetValue(fileName, out database)) {
									database = new SyncedDatabaseBean();
									database.Name = fileName;
									databases.Add(fileName, database);
								}
								database.SyncFiles.Add(filePath);
								// Stops at the first #FILE: line, so each log joins at most one
								// database and logs without one join none.
								break;
							}
						}	
					}
				}
			}
			return new ObservableCollection<SyncedDatabaseBean>(databases.Values);
		}

		public static void RemoveSyncDevice(SyncingDeviceBean syncingDevice) {
			DeleteDirectory(syncingDevice.SyncPath);
		}

		/// <summary>
		/// Depth-first: files get Normal attributes so read-only ones can be deleted, subfolders
		/// are emptied, then the empty folder is removed non-recursively.
		/// </summary>
		private static void DeleteDirectory(string directory) {
			string[] files = Directory.GetFiles(directory);
			string[] dirs = Directory.GetDirectories(directory);

			foreach (string file in files) {
				File.SetAttributes(file, FileAttributes.Normal);
				File.Delete(file);
			}

			foreach (string dir in dirs) {
				DeleteDirectory(dir);
			}

			Directory.Delete(directory, false);
		}

		/// <summary>
		/// Deletes only this database's grouped log files; folders and acknowledgements stay.
		/// </summary>
		public static void RemoveSyncedDatabase(SyncedDatabaseBean database) {
			foreach (string file in database.SyncFiles) {
				File.SetAttributes(file, FileAttributes.Normal);
				File.Delete(file);
			}
		}

	}
}

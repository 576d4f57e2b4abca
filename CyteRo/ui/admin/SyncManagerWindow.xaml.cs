/*
 * Shows which devices are syncing and which databases have sync files, and lets the user stop
 * syncing a device, clear a database's sync files, or open the file lists. The window is its own
 * DataContext. RefreshScreen, which runs at construction and on Refresh, fetches both collections
 * again through notifying setters. Each row handler finds the bean of the clicked row, confirms
 * where the action is destructive, calls SyncUtility, and then removes the row locally.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyteRo.source.admin.beans;
using CyteRo.source.common.utility;

namespace CyteRo.ui.admin
{
	/// <summary>
	/// Interaction logic for SyncManagerWindow.xaml
	/// </summary>
	public partial class SyncManagerWindow : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		private ObservableCollection<SyncingDeviceBean> _syncingDevices;
		private ObservableCollection<SyncedDatabaseBean> _syncedDatabases;

		public SyncManagerWindow()
		{
			InitializeComponent();
			// This is set after InitializeComponent, and RefreshScreen runs after that, so the
			// setters' notifications reach bindings that already exist.
			DataContext = this;
			RefreshScreen();
		}

		public ObservableCollection<SyncingDeviceBean> SyncingDevices
		{
			get { return _syncingDevices; }
			set
			{
				// This is a reference comparison, so only a different collection instance raises a
				// change; items edited inside the same instance rely on ObservableCollection's own
				// events.
				if (value != _syncingDevices)
				{
					_syncingDevices = value;
					NotifyPropertyChanged("SyncingDevices");
				}
			}
		}

		public ObservableCollection<SyncedDatabaseBean> SyncedDatabases
		{
			get { return _syncedDatabases; }
			set
			{
				if (value != _syncedDatabases)
				{
					_syncedDatabases = value;
					NotifyPropertyChanged("SyncedDatabases");
				}
			}
		}

		private void RefreshScreen()
		{
			SyncingDevices = SyncUtility.FetchActiveSyncingDevices();
			SyncedDatabases = SyncUtility.FetchSyncedDatabases();
		}

		private void stopSyncingWithDeviceButton_Click(object sender, RoutedEventArgs e)
		{
			// The bean comes from the row that holds the clicked button, not from the list's
			// selection, so a button on an unselected row acts on its own row.
			SyncingDeviceBean device = (SyncingDeviceBean)CommonUtility.GetItemFromContainer(syncingDevicesListView, (DependencyObject)e.OriginalSource);

			// When the device has no name, its DeviceID is used in the prompt instead.
			string deviceName = StringUtils.IsNotEmpty(device.Name) ? device.Name : device.DeviceID;
			if (DialogUtility.Show("Stop Syncing With Device", "Stop Syncing With " + deviceName, "Are you sure you want to stop syncing your meal plan with " + deviceName + "?",
				DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes)
			{
				SyncUtility.RemoveSyncDevice(device);
				// The row is removed right after the SyncUtility call without checking a result,
				// because none is returned here.
				SyncingDevices.Remove(device);
			}
		}

		private void clearDatabaseSyncFilesButton_Click(object sender, RoutedEventArgs e)
		{
			SyncedDatabaseBean syncedDatabase = (SyncedDatabaseBean)CommonUtility.GetItemFromContainer(syncedDatabasesListView, (DependencyObject)e.OriginalSource);

			if (DialogUtility.Show("Clear Sync Files", "Clear Sync Files For " + syncedDatabase.Name, "Are you sure you want to clear all sync files for " + syncedDatabase.Name + "?",
				DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes)
			{
				SyncUtility.RemoveSyncedDatabase(syncedDatabase);
				SyncedDatabases.Remove(syncedDatabase);
			}
		}

		private void UnackedFileCount_MouseUp(object sender, MouseButtonEventArgs e)
		{
			SyncingDeviceBean device = (SyncingDeviceBean)CommonUtility.GetItemFromContainer(syncingDevicesListView, (DependencyObject)e.OriginalSource);
			// With a count of zero, no window is opened, so the user never sees an empty file
			// list.
			if (device.UnackedFiles.Count > 0)
			{
				SyncFilesWindow window = new SyncFilesWindow(device.UnackedFiles);
				window.Show();
			}
		}

		private void RefreshButton_Click(object sender, RoutedEventArgs e)
		{
			RefreshScreen();
		}

		private void SyncFileCount_MouseUp(object sender, MouseButtonEventArgs e)
		{
			SyncingDeviceBean device = (SyncingDeviceBean)CommonUtility.GetItemFromContainer(syncingDevicesListView, (DependencyObject)e.OriginalSource);
			if (device.SyncFiles.Count > 0)
			{
				SyncFilesWindow window = new SyncFilesWindow(device.SyncFiles);
				window.Show();
			}
		}

		private void DatabaseSyncFileCount_MouseUp(object sender, MouseButtonEventArgs e)
		{
			SyncedDatabaseBean syncedDatabase = (SyncedDatabaseBean)CommonUtility.GetItemFromContainer(syncedDatabasesListView, (DependencyObject)e.OriginalSource);
			if (syncedDatabase.SyncFiles.Count > 0)
			{
				SyncFilesWindow window = new SyncFilesWindow(syncedDatabase.SyncFiles);
				window.Show();
			}
		}
	}
}

/*
 * Shows the sync files named by the given paths, oldest first, each labelled with the device that
 * produced it. The constructor wraps each path in a SyncFileBean and drops beans with an empty
 * Filename. It sorts the rest by Timestamp, then resolves a device name for each. Selecting a row
 * reveals the SQL text area.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using CyteRo.source.admin.beans;
using CyteRo.source.common.utility;

namespace CyteRo.ui.admin
{
	/// <summary>
	/// Interaction logic for SyncFilesWindow.xaml
	/// </summary>
	public partial class SyncFilesWindow : Window, INotifyPropertyChanged
	{
		public SyncFilesWindow(List<String> filepaths)
		{
			InitializeComponent();

			DataContext = this;
			List<SyncFileBean> tmpSyncFiles = new List<SyncFileBean>();
			foreach (String filepath in filepaths)
			{
				SyncFileBean syncFile = new SyncFileBean(filepath);
				if (StringUtils.IsNotEmpty(syncFile.Filename))
					tmpSyncFiles.Add(syncFile);
			}

			// Ascending order puts earlier timestamps first. List.Sort is not stable, so files
			// with equal timestamps may appear in any order.
			tmpSyncFiles.Sort(delegate(SyncFileBean a, SyncFileBean b)
			{
				return a.Timestamp.CompareTo(b.Timestamp);
			});

			Dictionary<String, SyncingDeviceBean> syncDevices = SyncUtility.FetchAllSyncDevices();
			String curDevice = CommonUtility.GetDeviceID();

			foreach (SyncFileBean syncFile in tmpSyncFiles)
			{
				// The current device is matched case-insensitively and named "This Computer".
				// Other IDs are looked up among the known sync devices.
				if (StringUtils.EqualsIgnoreCase(syncFile.DeviceID, curDevice))
				{
					syncFile.DeviceName = "This Computer";
				}
				else
				{
					SyncingDeviceBean device;
					// An unknown device ID leaves the bean's DeviceName as it was.
					if (syncDevices.TryGetValue(syncFile.DeviceID, out device))
						syncFile.DeviceName = device.Name;
				}

				// DataContext is already set, but SyncFiles is an ObservableCollection, so each
				// Add still reaches the bound list.
				this.SyncFiles.Add(syncFile);
			}
		}

		#region Fields/Properties
		private ObservableCollection<SyncFileBean> _syncFiles = new ObservableCollection<SyncFileBean>();
		private SyncFileBean _currentSyncFile = null;
		#endregion


		#region INotifyPropertyChanged Members
		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		#region Properties
		public ObservableCollection<SyncFileBean> SyncFiles
		{
			get { return _syncFiles; }
			set
			{
				if (!Object.ReferenceEquals(_syncFiles, value))
				{
					_syncFiles = value;
					NotifyPropertyChanged("SyncFiles");
				}
			}
		}

		public SyncFileBean CurrentSyncFile
		{
			get { return _currentSyncFile; }
			set
			{
				if (!Object.ReferenceEquals(_currentSyncFile, value))
				{
					_currentSyncFile = value;
					NotifyPropertyChanged("CurrentSyncFile");
				}
			}
		}
		#endregion

		private void SyncFilesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The row height switches to star sizing only on the first selection, while the text
			// block is still collapsed. Later selections just keep it visible.
			if (SqlTextBlock.Visibility == Visibility.Collapsed)
			{
				MainGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
			}
			SqlTextBlock.Visibility = Visibility.Visible;
		}
	}
}

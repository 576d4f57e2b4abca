using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using CyteRo.Properties;
using CyteRo.source.common.beans;
using CyteRo.source.recipe.common.beans;
using CyteRo.ui.home;
using Newtonsoft.Json;

namespace CyteRo.source.common.utility
{
    /// <summary>
    /// The open database, the Dropbox folders and this device, and the WPF helpers the pages share.
    /// </summary>
    static class CommonUtility
    {
        private static readonly string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\CyteRo";
        private static readonly string SaidNoToSyncFile = AppDataFolder + "\\SaidNoToSync.txt";

        #region Database

        /// <summary>
        /// True once a database file has been checked and opened (LoadApplication, OpenCornDogsFile).
        /// </summary>
        public static bool IsDatabaseAvailable { get; private set; }

        public static SQLiteConnection GetConnection()
        {
            return GetConnection(Settings.Default.DatabasePath);
        }

        public static SQLiteConnection GetConnection(String fileName)
        {
            SQLiteConnection conn = new SQLiteConnection("Data Source=" + fileName + ";Version=3;FailIfMissing=True");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Checks (and if need be upgrades) the last database file and shows the home page from the
        /// given page. False when there is no usable file.
        /// </summary>
        public static bool LoadApplication(Page page)
        {
            if (!OpenDatabase(Settings.Default.DatabasePath, Window.GetWindow(page)))
            {
                return false;
            }
            page.NavigationService.Navigate(new HomePage());
            return true;
        }

        /// <summary>
        /// Lets the user choose a database file and opens it. False when nothing was chosen or the file
        /// cannot be used.
        /// </summary>
        public static bool OpenCornDogsFile(Window owner)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = "Open Recipe Database File";
            dlg.Filter = "Recipe Database Format|*.db";
            if (File.Exists(Settings.Default.DatabasePath))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(Settings.Default.DatabasePath);
            }
            return dlg.ShowDialog(owner) == true && OpenDatabase(dlg.FileName, owner);
        }

        private static bool OpenDatabase(String filePath, Window owner)
        {
            try
            {
                if (!File.Exists(filePath) || !VersionUtility.CheckAndMaybeUpgradeFileVersion(ref filePath, owner))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                // VersionUtility has logged it.
                return false;
            }
            // The open database's change log is finished, and marked processed in it, before
            // another becomes the open one, so each goes out under its own database's name.
            if (IsDatabaseAvailable)
            {
                SQLiteReplicationUtility.GetCurrentReplicationFilename();
            }
            Settings.Default.DatabasePath = filePath;
            Settings.Default.Save();
            IsDatabaseAvailable = true;
            return true;
        }

        /// <summary>
        /// A database is cloud synced when it lies in the CyteRo folder of the user's Dropbox.
        /// </summary>
        public static bool IsDatabaseCloudSynced()
        {
            String folder = GetDropboxApplicationFolder();
            return folder != null && StringUtils.IsNotEmpty(Settings.Default.DatabasePath)
                && Settings.Default.DatabasePath.StartsWithIgnoreCase(folder + "\\");
        }

        public static String GetDropboxDatabaseFilename()
        {
            return StringUtils.IsEmpty(Settings.Default.DatabasePath) ? null : Path.GetFileName(Settings.Default.DatabasePath);
        }

        #endregion

        #region Dropbox and this device

        /// <summary>
        /// The Dropbox client names its folder in info.json, under the user's application data or local
        /// application data. Null when Dropbox is not installed.
        /// </summary>
        private static String GetDropboxFolder()
        {
            foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                FileInfo info = new FileInfo(Environment.GetFolderPath(folder) + "\\Dropbox\\info.json");
                if (info.Exists)
                {
                    try
                    {
                        String path = JsonConvert.DeserializeObject<DropboxInfoBean>(File.ReadAllText(info.FullName)).GetPath();
                        if (StringUtils.IsNotEmpty(path))
                        {
                            return path;
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            return null;
        }

        public static bool IsDropboxInstalled()
        {
            return GetDropboxFolder() != null;
        }

        public static String GetDropboxApplicationFolder()
        {
            String dropboxFolder = GetDropboxFolder();
            // Made when first asked for, so a first database can be copied or moved into it.
            return dropboxFolder == null ? null : Directory.CreateDirectory(dropboxFolder + "\\CyteRo").FullName;
        }

        public static String GetNonDropboxStorageFolder()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Remembers that the user did not want this file moved into Dropbox.
        /// </summary>
        public static void AddSaidNoToSyncFile(String filePath)
        {
            if (!IsFileAlreadySaidNoSync(filePath))
            {
                Directory.CreateDirectory(AppDataFolder);
                File.AppendAllText(SaidNoToSyncFile, filePath + "\n");
            }
        }

        public static bool IsFileAlreadySaidNoSync(String filePath)
        {
            return File.Exists(SaidNoToSyncFile)
                && File.ReadAllLines(SaidNoToSyncFile).Any(line => line.EqualsIgnoreCase(filePath));
        }

        /// <summary>
        /// The desktop is the master of the synced devices: its changes go to the sync\master folder,
        /// and the IDs it hands out start with "master:".
        /// </summary>
        public static String GetDeviceID()
        {
            return "master";
        }

        public static String GetDeviceName()
        {
            return Environment.MachineName;
        }

        public static String GetDeviceMakeAndModel()
        {
            return "Windows " + Environment.OSVersion.Version;
        }

        #endregion

        #region WPF helpers

        public static T FindAncestor<T>(this DependencyObject current) where T : DependencyObject
        {
            return Calendar.common.utility.CommonUtility.FindAncestor<T>(current);
        }

        /// <summary>
        /// Like FindAncestor, but up the logical tree, so it also starts from text elements.
        /// </summary>
        public static T FindLogicalAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null && !(current is T))
            {
                current = LogicalTreeHelper.GetParent(current);
            }
            return (T)current;
        }

        public static object GetItemFromContainer(DependencyObject originalSource)
        {
            return Calendar.common.utility.CommonUtility.GetItemFromContainer(originalSource);
        }

        public static object GetItemFromContainer(this ItemsControl sender, DependencyObject originalSource)
        {
            return Calendar.common.utility.CommonUtility.GetItemFromContainer(sender, originalSource);
        }

        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                T found = child as T ?? FindVisualChild<T>(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// The element named in the data template that shows item, or null when its container is not
        /// generated; with showError an error is shown then.
        /// </summary>
        public static FrameworkElement GetTemplatedControl(this ItemsControl itemsControl, object item, String name, bool showError = true)
        {
            DependencyObject container = itemsControl.ItemContainerGenerator.ContainerFromItem(item);
            ContentPresenter presenter = container == null ? null : container as ContentPresenter ?? FindVisualChild<ContentPresenter>(container);
            FrameworkElement element = presenter == null ? null : presenter.ContentTemplate.FindName(name, presenter) as FrameworkElement;
            if (element == null && showError)
            {
                DialogUtility.ShowError("Could not find templated control " + name);
            }
            return element;
        }

        public static T GetTreeViewItemTemplatedControl<T>(TreeViewItem treeViewItem, String name) where T : FrameworkElement
        {
            ContentPresenter header = treeViewItem.Template.FindName("PART_Header", treeViewItem) as ContentPresenter;
            return header == null ? null : header.ContentTemplate.FindName(name, header) as T;
        }

        public static RecipeTreeComposite FindByID(ObservableCollection<RecipeTreeComposite> nodes, String id)
        {
            foreach (RecipeTreeComposite node in nodes)
            {
                RecipeTreeComposite found = node.ID == id ? node : node.Children == null ? null : FindByID(node.Children, id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// False when any element under parent shows a validation error.
        /// </summary>
        public static bool IsValid(DependencyObject parent)
        {
            if (Validation.GetHasError(parent))
            {
                return false;
            }
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is DependencyObject && !IsValid((DependencyObject)child))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Pushes every two-way binding under parent to its source, as leaving the field would.
        /// </summary>
        public static void UpdateAllDataBindings(DependencyObject parent)
        {
            LocalValueEnumerator values = parent.GetLocalValueEnumerator();
            while (values.MoveNext())
            {
                BindingExpressionBase expression = BindingOperations.GetBindingExpressionBase(parent, values.Current.Property);
                if (expression != null)
                {
                    expression.UpdateSource();
                }
            }
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is DependencyObject)
                {
                    UpdateAllDataBindings((DependencyObject)child);
                }
            }
        }

        /// <summary>
        /// Lets the dispatcher run what is queued, so the screen catches up before the caller goes on.
        /// </summary>
        public static void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Opens the popup above this window only, not above every other program.
        /// </summary>
        public static void OpenPopupNonTopmost(this Popup popup)
        {
            popup.IsOpen = true;
            HwndSource source = popup.Child == null ? null : PresentationSource.FromVisual(popup.Child) as HwndSource;
            if (source != null)
            {
                // HWND_NOTOPMOST, keeping size and position and not activating: SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
                SetWindowPos(source.Handle, new IntPtr(-2), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
            }
        }

        /// <summary>
        /// Moves the popup that holds the dragged thumb.
        /// </summary>
        public static void MovePopup(Thumb thumb, DragDeltaEventArgs e)
        {
            Popup popup = FindLogicalAncestor<Popup>(thumb);
            if (popup != null)
            {
                popup.HorizontalOffset += e.HorizontalChange;
                popup.VerticalOffset += e.VerticalChange;
            }
        }

        /// <summary>
        /// Puts html on the clipboard in the Windows HTML clipboard format (a header of byte offsets
        /// into the UTF-8 text), with text for programs that take plain text only.
        /// </summary>
        public static void CopyToClipboard(String html, String text)
        {
            const String header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{0:D10}\r\nEndFragment:{1:D10}\r\n";
            int start = String.Format(header, 0, 0).Length;
            DataObject data = new DataObject();
            data.SetData(DataFormats.Html, String.Format(header, start, start + System.Text.Encoding.UTF8.GetByteCount(html)) + html);
            data.SetData(DataFormats.Text, text);
            Clipboard.SetDataObject(data);
        }

        public static Color TranslateColor(System.Drawing.KnownColor knownColor)
        {
            System.Drawing.Color color = System.Drawing.Color.FromKnownColor(knownColor);
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// A colour from its name ("Red") or "#AARRGGBB" form, as Color.ToString() writes it.
        /// </summary>
        public static Color GetColorFromName(String name)
        {
            return (Color)ColorConverter.ConvertFromString(name);
        }

        #endregion
    }
}

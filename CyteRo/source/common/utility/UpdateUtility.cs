/*
 * Checks a remote XML manifest for a newer program version and, if one is wanted, downloads the
 * named file to the temp folder and offers to run it. CheckForUpdates starts a BackgroundWorker
 * that calls WantToGetNewVersion, which reads the version and file name from the manifest and asks
 * the user on the window's dispatcher thread. A true result leads to DownloadAndInstallNewVersion.
 * The filename property is shared state: the manifest read sets it and the download uses it, so
 * the download must follow a successful read. The download finishes asynchronously in
 * client_DownloadFileCompleted, which launches the saved file and closes the main window if the
 * user agrees.
 */
using System;
using System.Windows.Threading;
using System.Xml;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Windows;
using CyteRo.Properties;

namespace CyteRo.source.common.utility
{
    class UpdateUtility
    {
        private Window MainWindow { get; set; }
        /// <summary>
        /// When false, read errors and the "up to date" message are not shown, so the only prompts
        /// are the ones about a newer version.
        /// </summary>
        private bool UserInitiated { get; set; }
        /// <summary>
        /// Skips only the "download now?" prompt. The install prompt after the download is still
        /// shown.
        /// </summary>
        private bool AutoInstall { get; set; }
        /// <summary>
        /// Set while reading the manifest. It is used as the server-side path under files/ and,
        /// through GetFileName, as the local temp file name.
        /// </summary>
        private string filename { get; set; }

        public UpdateUtility(Window mainWindow, bool userInitiated, bool autoInstall)
        {
            MainWindow = mainWindow;
            UserInitiated = userInitiated;
            AutoInstall = autoInstall;
        }

        public void CheckForUpdates()
        {
            BackgroundWorker work = new BackgroundWorker();
            work.DoWork += new DoWorkEventHandler((DoWorkEventHandler)delegate(object s, DoWorkEventArgs args)
            {
                // Runs on the worker thread. WantToGetNewVersion blocks inside Dispatcher.Invoke
                // until any dialog is answered.
                if (WantToGetNewVersion())
                {
                    DownloadAndInstallNewVersion();
                }
            });

            work.RunWorkerAsync();
        }

        private bool WantToGetNewVersion()
        {
            System.Version currentAvailableVersion = null;
            XmlTextReader xmlTextReader = null;
            try
            {
                xmlTextReader = new XmlTextReader(Settings.Default.UpdateURI + "app_version.xml");
                xmlTextReader.DtdProcessing = DtdProcessing.Ignore;
                xmlTextReader.XmlResolver = null;

                xmlTextReader.MoveToContent();
                string elementName = "";

                // Reading happens only when the root element is cytero. Otherwise the loop is
                // skipped, currentAvailableVersion stays null, and the comparison below treats it
                // as up to date.
                if ((xmlTextReader.NodeType == XmlNodeType.Element) && (xmlTextReader.Name == "cytero"))
                {
                    // Each text node belongs to the last element name seen, so
                    // <version>1.3</version> sets the version to 1.3. Text under other elements is
                    // ignored, and a repeated element overwrites the earlier value.
                    while (xmlTextReader.Read())
                    {
                        if (xmlTextReader.NodeType == XmlNodeType.Element)
                        {
                            elementName = xmlTextReader.Name;
                        }
                        else
                        {
                            if ((xmlTextReader.NodeType == XmlNodeType.Text) && (xmlTextReader.HasValue))
                            {
                                switch (elementName)
                                {
                                    case "version":
                                        // A malformed version string makes the Version constructor
                                        // throw, which lands in the catch below and returns false.
                                        currentAvailableVersion = new System.Version(xmlTextReader.Value);
                                        break;
                                    case "filename":
                                        filename = xmlTextReader.Value;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("Error checking for updates: " + ex.Message);

                if (UserInitiated)
                {
                    DialogUtility.ShowError("Error Checking for Updates", "Unable to check if an updated version of CyteRo is available", "Please ensure you are connected to the Internet and try again.\n\n" + ex.Message);
                }
                return false;
            }
            finally
            {
                if (xmlTextReader != null)
                {
                    xmlTextReader.Close();
                }
            }
            // Reached only after the manifest was read without an exception. A failed check does
            // not update LastUpdateCheck.
            Settings.Default.LastUpdateCheck = DateTime.Now;
            Settings.Default.Save();


            System.Version ourVersion = new System.Version(System.Windows.Forms.Application.ProductVersion);

            bool wantToGetNewestVersion = false;

            // popup dialogs need to be on the main thread (which originated the background thread)
            MainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // With ours 1.2.0 and available 1.3, CompareTo returns a negative value, so a
                // newer version is offered. CompareTo(null) returns a positive value, so a missing
                // version counts as current.
                if (ourVersion.CompareTo(currentAvailableVersion) < 0)
                {
                    if (AutoInstall)
                    {
                        wantToGetNewestVersion = true;

                    }
                    else
                    {
                        if (DialogUtility.Show("New Version Available", "A new version of CyteRo is available", "Would you like to download it now?\n\nAvailable Version: " + currentAvailableVersion.ToString() + "\nYour Version: " + ourVersion.ToString(), DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Information) == DialogUtility.DialogResult.Yes)
                        {
                            wantToGetNewestVersion = true;
                        }
                    }
                }
                else
                {
                    if (UserInitiated)
                    {
                        // user initiated and we are up to date
                        DialogUtility.ShowInfo("No Updates Available", "No Updates Available", "You are running the most current version of CyteRo\n\nVersion " + ourVersion.ToString());
                    }
                }

            }));


            return wantToGetNewestVersion;
        }

        private void DownloadAndInstallNewVersion()
        {
            string downloadFilename = Settings.Default.UpdateURI + "files/" + filename;
            string saveFilename = null;

            try
            {
                // GetFileName strips any folder part from the manifest value, so
                // "setup/CyteRo.msi" is saved directly in the temp folder as CyteRo.msi.
                saveFilename = Path.Combine(Path.GetTempPath(), Path.GetFileName(filename));

                var client = new WebClient();
                client.DownloadFileCompleted += client_DownloadFileCompleted;
                // The save path is also passed as the user state, which tells the completion
                // handler which file to launch.
                client.DownloadFileAsync(new Uri(downloadFilename), saveFilename, saveFilename);
            }
            catch (Exception ex)
            {
                // Removes a partly written file. If Path.Combine threw, saveFilename is still null
                // and File.Delete throws, which the empty catch swallows.
                try
                {
                    File.Delete(saveFilename);
                }
                catch { }

                LogUtility.ProcessError(ex, "An error occurred while downloading the new version of CyteRo.");
            }
        }

        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A cancelled or failed download ends without any message.
            if ((!e.Cancelled) && (e.Error == null))
            {
                // popup dialogs need to be on the main thread (which originated the background thread)
                MainWindow.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    if (DialogUtility.Show("New Version Download Complete", "Install New Version?", "The new version has been downloaded.  Do you want to quit CyteRo and install the new version now?", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None) == DialogUtility.DialogResult.Yes)
                    {
                        // Starts the downloaded file by its path, then closes the main window,
                        // matching the "quit and install" prompt.
                        Process.Start((string)e.UserState);
                        MainWindow.Close();
                    }
                }));
            }
        }
    }
}

/*
 * Wizard page that creates a new recipe database, either in the cloud sync folder or at a chosen
 * local path. The two radio buttons reveal the matching panel and the Done button, and the cloud
 * choice first shows install instructions when the sync client is missing. The Done handler checks
 * the entered name or path and resolves an existing file, then createAndLoadNewFile copies the
 * bundled template to the target, stores the path in settings and loads the application. Cancel
 * returns to the page that opened the wizard.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.IO;
using CyteRo.source.common.utility;
using System.Windows.Forms;
using CyteRo.Properties;
using System.Diagnostics;

namespace CyteRo.ui.common
{
    /// <summary>
    /// Interaction logic for CreateDbWizard.xaml
    /// </summary>
    public partial class CreateDatabaseWizard : Page
    {
        private String overwriteAccepted;
        /// <summary>
        /// Page that opened the wizard; Cancel navigates back to it.
        /// </summary>
        private Page source;
        public CreateDatabaseWizard(Page source)
        {
            this.source = source;
            InitializeComponent();
            hideWizardPanels();
        }

        /// <summary>
        /// Every step calls this first, so at most one panel is visible at a time.
        /// </summary>
        private void hideWizardPanels()
        {
            dropboxInstallNecessaryInstructionsPanel.Visibility = Visibility.Hidden;
            createCloudSyncFilePanel.Visibility = Visibility.Hidden;
            createNonCloudSyncFilePanel.Visibility = Visibility.Hidden;
            allDoneButton.Visibility = Visibility.Hidden;
        }

        private void dropboxHyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link through the shell; setting Handled keeps the hyperlink from
            // navigating this window itself.
            Process.Start(new ProcessStartInfo(dropboxHyperlink.NavigateUri.ToString()));
            e.Handled = true;
        }

        /// <summary>
        /// When the sync client is missing, only the instructions show; the continue link handled
        /// below moves on once it is installed.
        /// </summary>
        private void cloudSyncRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            hideWizardPanels();
            if (!CommonUtility.IsDropboxInstalled())
            {
                dropboxInstallNecessaryInstructionsPanel.Visibility = Visibility.Visible;
            } else {
                continueCreateCloudSyncFile();
            }
        }

        private void dontCloudSyncRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            hideWizardPanels();
            continueCreateNonCloudSyncFile();
        }

        private void dropboxInstalledContinueHyperlink_Click(object sender, RoutedEventArgs e)
        {
            hideWizardPanels();
            continueCreateCloudSyncFile();
        }

        private void continueCreateCloudSyncFile()
        {
            hideWizardPanels();
            createCloudSyncFilePanel.Visibility = Visibility.Visible;
            allDoneButton.Visibility = Visibility.Visible;
            // The default name is filled in only when the box is empty, so a name already typed
            // survives switching between the radio buttons.
            if (StringUtils.IsEmpty(cloudSyncFilenameTextBox.Text))
            {
                cloudSyncFilenameTextBox.Text = "My Meal Plan";
            }
        }

        private void continueCreateNonCloudSyncFile()
        {
            hideWizardPanels();
            createNonCloudSyncFilePanel.Visibility = Visibility.Visible;
            allDoneButton.Visibility = Visibility.Visible;
            if (StringUtils.IsEmpty(nonCloudSyncFilenameTextBox.Text))
            {
                // Defaults to a full path, the local storage folder followed by \My Meal Plan.db.
                nonCloudSyncFilenameTextBox.Text = CommonUtility.GetNonDropboxStorageFolder() + "\\My Meal Plan.db";
            }
        }

        private void browseNonCloudSyncFileLocationButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Save Recipe Database File";
            dlg.Filter = "Recipe Database Format|*.db";
            dlg.FileName = "My Meal Plan.db";
            dlg.InitialDirectory = CommonUtility.GetNonDropboxStorageFolder();
            // A cancelled dialog leaves the current path unchanged.
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                String filepath = dlg.FileName;
                nonCloudSyncFilenameTextBox.Text = filepath;
            }
        }

        private void allDoneButton_Click(object sender, RoutedEventArgs e)
        {
            // If neither radio button is checked, neither branch runs and the click does nothing.
            if (cloudSyncRadioButton.IsChecked.Value)
            {
                if (StringUtils.IsEmpty(cloudSyncFilenameTextBox.Text))
                {
                    DialogUtility.ShowError("Please enter a name for your recipe catalog");
                    cloudSyncFilenameTextBox.Focus();
                    return;
                }

                // The name becomes part of a file name, so characters such as \ or / are rejected
                // here.
                if (cloudSyncFilenameTextBox.Text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    DialogUtility.ShowError("Please enter a name for your recipe catalog that contains only characters allowed in a file name");
                    cloudSyncFilenameTextBox.Focus();
                    return;
                }

                // For example, the name Family Recipes becomes the sync folder path followed by
                // \Family Recipes.db.
                String dbFilePath = CommonUtility.GetDropboxApplicationFolder() + "\\" + cloudSyncFilenameTextBox.Text + ".db";

                FileInfo f = new FileInfo(dbFilePath);
                // An existing cloud file is never replaced; the user must pick a new name, unlike
                // the local branch, which asks.
                if (f.Exists)
                {
                    DialogUtility.ShowError("You already have a cloud synced recipe database named " + cloudSyncFilenameTextBox.Text + ", please choose another name.");
                } else {
                    createAndLoadNewFile(dbFilePath);
                }
            }
            else if (dontCloudSyncRadioButton.IsChecked.Value)
            {
                // A full path is expected here, so only invalid path characters are checked and
                // folder separators are allowed.
                if (StringUtils.IsEmpty(nonCloudSyncFilenameTextBox.Text) || nonCloudSyncFilenameTextBox.Text.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    DialogUtility.ShowError("Please select the location to save your recipe catalog");
                    nonCloudSyncFilenameTextBox.Focus();
                    return;
                }

                String dbFilePath = nonCloudSyncFilenameTextBox.Text;

                FileInfo f = new FileInfo(dbFilePath);
                // An existing file triggers a replace prompt unless the path equals
                // overwriteAccepted (compared ignoring case); answering No leaves everything as it
                // was.
                if (f.Exists && !StringUtils.EqualsIgnoreCase(dbFilePath, overwriteAccepted))
                {
                    if (System.Windows.MessageBox.Show(f.Name + " already exists.\nDo you want to replace it?", "Confirm File Overwrite", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                CommonUtility.AddSaidNoToSyncFile(dbFilePath);
                createAndLoadNewFile(dbFilePath);
            }
        }

        private void createAndLoadNewFile(String filepath)
        {
            // Looks for the template beside the executable, then falls back to source\db two
            // folders above it.
            FileInfo f = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\template\\template.db");
            if (!f.Exists)
            {
                f = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\..\\..\\source\\db\\template.db");
            }

            if (f.Exists)
            {
                // Copying with overwrite set replaces a file the user agreed to replace in the
                // local branch.
                f.CopyTo(filepath, true);

                // The open database's change log is finished first, as CommonUtility.OpenDatabase
                // does, so its changes go out under its own name.
                if (CommonUtility.IsDatabaseAvailable)
                {
                    SQLiteReplicationUtility.GetCurrentReplicationFilename();
                }
                // The new path is saved before LoadApplication runs with this page.
                Settings.Default.DatabasePath = filepath;
                Settings.Default.Save();
                CommonUtility.LoadApplication(this);
            }
            else
            {
                // Reached only when neither template location exists; no file is created and the
                // settings are not changed.
                DialogUtility.ShowError("Error Creating New File", "Could Not Create a new File", "CyteRo was unable to create a new recipe catalog."
                    + "  Please reinstall the application.");
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns to the page that opened the wizard and removes one entry from the back
            // history.
            NavigationService.Navigate(source);
            NavigationService.RemoveBackEntry();
        }
    }
}

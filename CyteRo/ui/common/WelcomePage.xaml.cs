/*
 * Start page used when no database is open or loading failed. It offers three actions: reopen the
 * database in settings (that button is hidden when that file no longer exists), open another file
 * chosen by the user, or start the creation wizard. After loading, a one-shot 10 ms timer moves to
 * the UI thread and runs the same once-a-day update check as the splash page, unless automatic
 * checks are disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyteRo.source.common.utility;
using CyteRo.Properties;
using System.IO;
using System.Timers;

namespace CyteRo.ui.common
{
    /// <summary>
    /// Interaction logic for WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : Page
    {
        public WelcomePage()
        {
            InitializeComponent();
            if (!File.Exists(Settings.Default.DatabasePath))
            {
                // The check runs once, at construction, so the button's visibility does not change
                // while the page stays open.
                openMostRecentFileButton.Visibility = Visibility.Hidden;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Timer t = new Timer(10);
            t.AutoReset = false;
            t.Elapsed += new ElapsedEventHandler(t_Elapsed);
            t.Start();
        }

        void t_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed fires on a pool thread, so the work is invoked on the page's Dispatcher
            // before touching UI objects.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
            new Action(delegate()
            {
                Page_ReallyLoaded();
            }));
        }

        private void Page_ReallyLoaded()
        {
            if (!Settings.Default.DisableAutomaticCheckForUpdates)
            {
                if (DateTime.Now.Subtract(Settings.Default.LastUpdateCheck).TotalDays > 1)
                {
                    UpdateUtility updateUtil = new UpdateUtility(Window.GetWindow(this), false, false);
                    updateUtil.CheckForUpdates();
                }
            }
        }

        private void openMostRecentFileButton_Click(object sender, RoutedEventArgs e)
        {
            CommonUtility.LoadApplication(this);
        }

        private void openOtherFileButton_Click(object sender, RoutedEventArgs e)
        {
            // The application is loaded only when OpenCornDogsFile returns true; otherwise the
            // page stays as it is.
            if (CommonUtility.OpenCornDogsFile(Window.GetWindow(this)))
            {
                CommonUtility.LoadApplication(this);
            }    
        }

        private void createNewFileButton_Click(object sender, RoutedEventArgs e)
        {
            // The wizard receives this page so its Cancel button can navigate back here.
            NavigationService.Navigate(new CreateDatabaseWizard(this));
        }
    }
}

/*
 * First page shown at startup. If the saved database path does not exist it goes straight to the
 * welcome page. Otherwise a one-shot 10 ms timer delays the work until after Loaded, then runs it
 * on the UI thread: an update check when automatic checks are enabled and the last check is over a
 * day old, then loading the application, falling back to the welcome page if loading fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Timers;
using CyteRo.source.common.utility;
using CyteRo.Properties;
using System.IO;

namespace CyteRo.ui.common
{
    /// <summary>
    /// Interaction logic for SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Page
    {
        public SplashScreen()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(Settings.Default.DatabasePath))
            {
                NavigationService.Navigate(new WelcomePage());
            } else {
                // The Elapsed event of this timer fires on a pool thread, which is why t_Elapsed
                // hands the work to the Dispatcher.
                Timer t = new Timer(10);
                t.AutoReset = false;
                t.Elapsed += new ElapsedEventHandler(t_Elapsed);
                t.Start();
            }
        }

        void t_Elapsed(object sender, ElapsedEventArgs e)
        {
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
                // Checks only when more than one day has passed, so a check 25 hours ago runs
                // again and one 23 hours ago does not.
                if (DateTime.Now.Subtract(Settings.Default.LastUpdateCheck).TotalDays > 1)
                {
                    UpdateUtility updateUtil = new UpdateUtility(Window.GetWindow(this), false, false);
                    updateUtil.CheckForUpdates();
                }
            }

            if (!CommonUtility.LoadApplication(this))
            {
                NavigationService.Navigate(new WelcomePage());
            }
        }
    }
}

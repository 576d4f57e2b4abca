/*
 * Hosts every page of the app in one navigation window and coordinates what happens around page
 * changes and shutdown. On load it hooks its own navigation events, carries settings forward after
 * an install, builds the title from the product version and opens the splash page. Each navigation
 * records the outgoing page in navigatingPage. The navigation bar is shown or hidden by page type,
 * back history is cleared at key points, and pages implementing the handler interfaces get the
 * events. On close it lets the page cancel, closes the helper windows, and for a cloud-synced
 * database stops the sync timer, waits for any running sync and runs one final sync.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using CyteRo.Properties;
using System.Windows.Forms;
using CyteRo.source.common.interfaces;
using CyteRo.ui.admin;
using CyteRo.source.common.utility;
using CyteRo.source.common.tasks;
using CyteRo.ui.home;
using System.Threading;

namespace CyteRo.ui.common
{
    public partial class Container: NavigationWindow
    {
        /// <summary>
        /// Page that was shown when the current navigation began; set in Navigating and read in
        /// Navigated, where it decides the Home-to-Home history clear and is passed on to the new
        /// page's handler.
        /// </summary>
        private Object navigatingPage;

        public Container()
        {
            InitializeComponent();
        }

        private void mainNavigationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The handlers are attached before the splash navigation at the end of this method, so
            // that first navigation already goes through them.
            Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(this.NavigationService_Navigating);
            Navigated += new System.Windows.Navigation.NavigatedEventHandler(this.NavigationService_Navigated);
            ShowsNavigationUI = false;

            // UpdateRequired is true only until this block runs; Upgrade then carries settings
            // from a previous installation into the current one.
            if (Settings.Default.UpdateRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpdateRequired = false;
            }

            Version v = new Version(System.Windows.Forms.Application.ProductVersion);
            this.Title = "CyteRo v" + v.Major + "." + v.Minor + "." + v.Build + "." + v.Revision;

            //Load splash screen...
            NavigationService.Navigate(new Uri("/ui/common/SplashScreen.xaml", UriKind.Relative));
        }

        private void NavigationService_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            navigatingPage = Content;
            if (Content is IHandlesNavigating)
            {
                ((IHandlesNavigating)Content).Navigating(sender, e);
            }
        }

        private void NavigationService_Navigated(object sender, NavigationEventArgs e)
        {
            // The splash, welcome and wizard pages come before a database is loaded, so they get
            // no back or forward buttons.
            if (Content is WelcomePage || Content is SplashScreen || Content is CreateDatabaseWizard)
            {
                //Hide the nav ui
                ShowsNavigationUI = false;
            }
            else
            {
                // The bar is still hidden only on the first page after the start pages, so that
                // page begins a fresh history.
                if (!ShowsNavigationUI)
                {
                    //Show the nav ui...
                    ShowsNavigationUI = true;

                    // Removing every back entry stops Back from returning to the splash, welcome
                    // or wizard pages.
                    while (NavigationService.CanGoBack)
                    {
                        NavigationService.RemoveBackEntry();
                    }

                }
                else
                {
                    // Going from Home to Home also empties the history, so Home is always a
                    // starting point.
                    if (Content is HomePage && navigatingPage is HomePage)
                    {
                        while (NavigationService.CanGoBack)
                        {
                            NavigationService.RemoveBackEntry();
                        }
                    }
                }
            }

            // navigatingPage is passed along so the new page knows which page it replaced.
            if (Content is IHandlesNavigated)
            {
                ((IHandlesNavigated)Content).Navigated(sender, e, navigatingPage);
            }
        }

        private void mainNavigationWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The page is asked first and can set e.Cancel; in that case none of the shutdown
            // steps below run.
            if (Content is IHandlesClosing)
            {
                ((IHandlesClosing)Content).Closing(sender, e);
            }

            if (!e.Cancel)
            {
                try
                {
                    // ReallyClose is set before Close; any exception from getting or closing the
                    // window is ignored so the later shutdown steps still run.
                    ConsoleWindow c = ConsoleWindow.GetInstance();
                    c.ReallyClose = true;
                    c.Close();
                }
                catch (Exception) { }

                try
                {
                    SyncErrorsWindow s = SyncErrorsWindow.GetInstance();
                    s.ReallyClose = true;
                    s.Close();
                }
                catch (Exception) { }

                if (CommonUtility.IsDatabaseCloudSynced())
                {
                    System.Threading.Timer syncTimer = HomePage.SyncTimer;
                    if (syncTimer != null)
                    {
                        // The popup is opened and DoEvents pumps the UI so it is drawn before this
                        // thread blocks in the wait loop below.
                        Popup pleaseWaitForSyncSavePopup = (Popup)this.FindResource("pleaseWaitForSyncSavePopup");
                        pleaseWaitForSyncSavePopup.PlacementTarget = this;
                        CommonUtility.OpenPopupNonTopmost(pleaseWaitForSyncSavePopup);
                        CommonUtility.DoEvents();

                        // Stopping the timer first means no new sync can start; the loop then
                        // polls SyncTask.Running every 200 ms and the final Sync runs on this
                        // thread, so the window closes only after it returns.
                        syncTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        SyncTask syncTask = HomePage.SyncTask;
                        while (SyncTask.Running)
                        {
                            Log.i("App", "Waiting for SyncTask to complete...");
                            Thread.Sleep(200);
                        }
                        Log.i("App", "Running SyncTask one last time before exiting...");
                        syncTask.Sync(null);
                    }
                }
            }
        }
    }
}

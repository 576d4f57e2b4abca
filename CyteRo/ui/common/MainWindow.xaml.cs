/*
 * Hosts one navigation frame and drives the menu, toolbar buttons and window-wide state around it.
 * Frame navigation events hide the menu and navigation panel for the splash and database-creation
 * screens and bring them back on the home page. On the home page they also refresh the calendar
 * bindings, and after the preferences page they reread the beta setting. Each event is then
 * forwarded to the current page if it implements the matching handler interface. On closing, the
 * current page may cancel. Otherwise the helper windows are shut and, for a cloud-synced database
 * with a sync timer, the timer is stopped, any running sync is awaited and one last sync runs. The
 * window is its own DataContext, and its computed properties reach bindings only when
 * PropertyChanged is raised for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Documents;
using System.ComponentModel;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.utility;
using CyteRo.source.common.tasks;
using System.Threading;
using System.Windows.Controls.Primitives;
using CyteRo.Properties;
using CyteRo.ui.home;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.externalcalendar.common.interfaces;
using CyteRo.ui.recipe;
using CyteRo.ui.recipe.import;
using CyteRo.ui.shopping;
using CyteRo.ui.admin;
using CyteRo.ui.mealplan;

namespace CyteRo.ui.common
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The four toolbar pages are created on their first click and then reused, so each keeps
        /// its state between visits; menu items instead build a fresh page every time.
        /// </summary>
        private HomePage homePage;
        private RecipeWebScraperPage recipeWebScraperPage;
        private ShoppingListPage shoppingListPage;
        private RecipeBrowserPage recipeBrowserPage;
        
        private bool _isPopupOpen = false;
        public bool IsPopupOpen 
        {
            get { return _isPopupOpen; }
            set
            {
                // Comparing first means bindings hear only real changes; setting false while
                // already false raises nothing.
                if (_isPopupOpen != value)
                {
                    _isPopupOpen = value;
                    NotifyPropertyChanged("IsPopupOpen");
                }
            }
        }

        /// <summary>
        /// Mirrors the EnableBetaFeatures user setting; it is read in the constructor and again
        /// only after leaving the PreferencesPage, not while preferences are edited.
        /// </summary>
        private bool _betaFeaturesEnabled = false;
        public bool BetaFeaturesEnabled
        {
            get { return _betaFeaturesEnabled; }
            set
            {
                if (_betaFeaturesEnabled != value)
                {
                    _betaFeaturesEnabled = value;
                    NotifyPropertyChanged("BetaFeaturesEnabled");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Computed on every read with no backing field, so bindings see a new value only when this
        /// name is raised, which MainFrame_Navigated does each time a HomePage is shown; true only
        /// when a database is available and a calendar is connected.
        /// </summary>
        public bool IsShowSyncWithCalendar
        {
            get
            {
                return CommonUtility.IsDatabaseAvailable && ExternalCalendarUtility.IsConnected;
            }
        }

        /// <summary>
        /// Expose the frame content to outside classes
        /// </summary>
        public object Page
        {
            // Returns whatever the frame currently holds, which is null before the first
            // navigation.
            get { return MainFrame.Content; }
        }

        /// <summary>
        /// Because DataContext is set before BetaFeaturesEnabled, a true setting raises
        /// PropertyChanged and bound elements update; a false setting equals the field default and
        /// raises nothing.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Initialize the Data Context used for binding
            DataContext = this;

            // Initialize setting(s)
            BetaFeaturesEnabled = Properties.Settings.Default.EnableBetaFeatures;
        }

        /// <summary>
        /// Bindings match by string, so the name passed must equal the property name exactly or no
        /// bound element refreshes.
        /// </summary>
        public void NotifyPropertyChanged( String propertyName )
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The frame events are hooked here, before the splash navigation at the end, so that first
        /// navigation already passes through MainFrame_Navigating and the menu is hidden for it.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigating += new System.Windows.Navigation.NavigatingCancelEventHandler(MainFrame_Navigating);
            MainFrame.Navigated += new System.Windows.Navigation.NavigatedEventHandler(MainFrame_Navigated);

            // Upgrade Settings if needed
            if (Settings.Default.UpdateRequired)
            {
                // Clearing UpdateRequired right after Upgrade makes the upgrade step run only
                // while the flag is set, not on every start.
                Settings.Default.Upgrade();
                Settings.Default.UpdateRequired = false;
            }

            // Set the window caption to the application version
            Version version = new Version(System.Windows.Forms.Application.ProductVersion);
            this.Title = "CyteRo "
                    + "v" + version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;

            // Fire up the Splash Screen
            MainFrame.Navigate(new Uri("/ui/common/SplashScreen.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Holds the content being left; Navigated runs after the frame content has already
        /// changed, so this is how it learns which page the user came from.
        /// </summary>
        private object navigatingPage;
        void MainFrame_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Save the currently displaying page for future reference
            navigatingPage = MainFrame.Content;

            // Both Content and Uri are tested because navigation may be by object or by URI; the
            // splash navigation in MainWindow_Loaded goes by URI and is matched only by the text
            // test.
            if (e.Content is SplashScreen ||
                (e.Uri != null && StringUtils.Contains(e.Uri.ToString(), "SplashScreen.xaml")) ||
                e.Content is CreateDatabaseWizard ||
                (e.Uri != null && StringUtils.Contains(e.Uri.ToString(), "CreateDatabaseWizard.xaml")))
            {
                MainMenu.Visibility = Visibility.Collapsed;
                NavigationPanel.Visibility = Visibility.Collapsed;
            }

            // Call the Navigating method for MainFrame's Content, if it implements IHandlesNavigating
            if (MainFrame.Content is IHandlesNavigating)
            {
                ((IHandlesNavigating)MainFrame.Content).Navigating(sender, e);
            }
        }

        /// <summary>
        /// Runs after the frame has replaced its content, so MainFrame.Content here is the new page
        /// and navigatingPage is the old one.
        /// </summary>
        void MainFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Show the menu again, if the user is on the HomePage
            if (MainFrame.Content is HomePage && MainMenu.Visibility != Visibility.Visible)
            {
                // The menu comes back only on a HomePage, so any page reached from the splash or
                // wizard keeps it hidden until a HomePage is shown.
                MainMenu.Visibility = Visibility.Visible;
                NavigationPanel.Visibility = Visibility.Visible;
            }

            // The calendar items depend on the database open, so they are re-read whenever a
            // HomePage (the first page of an opened database) is shown.
            if (MainFrame.Content is HomePage)
            {
                NotifyPropertyChanged("IsShowSyncWithCalendar");
                NotifyPropertyChanged("SyncWithCalendarText");
            }

            // Check for changed settings if we are navigating back from a Preferences Page
            if (navigatingPage is PreferencesPage)
            {
                // Update this setting if it was changed
                BetaFeaturesEnabled = Properties.Settings.Default.EnableBetaFeatures;
            }

            // Call the Navigated method for MainFrame's Content, if it implements IHandlesNavigated
            if (MainFrame.Content is IHandlesNavigated)
            {
                ((IHandlesNavigated)MainFrame.Content).Navigated(sender, e, navigatingPage);
            }
        }

        /// <summary>
        /// The current page gets the first chance to cancel, and cleanup and the final sync run
        /// only if it did not.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Call the Close method on the MainFrame's current Page, if it needs to do anything first
            if (MainFrame.Content is IHandlesClosing)
            {
                ((IHandlesClosing)MainFrame.Content).Closing(sender, e);
            }

            // Return if the user has canceled closing the window
            if (e.Cancel)
            {
                // Returning here leaves the helper windows and the sync timer untouched, since the
                // window stays open.
                return;
            }

            // Hide and clean up the Console Window, if it's open
            try
            {
                // Any exception while getting or closing the singleton is swallowed so shutdown
                // continues; the same pattern follows for the sync errors window.
                ConsoleWindow consoleWindow = ConsoleWindow.GetInstance();
                consoleWindow.ReallyClose = true;
                consoleWindow.Close();
            }
            catch (Exception) { }

            // Hide and clean up the Sync Errors Window, if it's open
            try
            {
                SyncErrorsWindow syncErrorsWindow = SyncErrorsWindow.GetInstance();
                syncErrorsWindow.ReallyClose = true;
                syncErrorsWindow.Close();
            }
            catch (Exception) { }

            // Bring up a Please Wait dialog if the cloud is synced, and the syncTimer is running
            if (CommonUtility.IsDatabaseCloudSynced())
            {
                // A null timer means no sync schedule is running, and closing goes ahead without
                // the popup or a final sync.
                Timer timer = HomePage.SyncTimer;
                if (timer != null)
                {
                    // The popup is opened and DoEvents lets it render before the UI thread blocks
                    // in the wait loop and the final sync below.
                    Popup popup = (Popup)this.FindResource("pleaseWaitForSyncSavePopup");
                    popup.PlacementTarget = this;
                    CommonUtility.OpenPopupNonTopmost(popup);
                    CommonUtility.DoEvents();

                    // First, interrupt any existing timer
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    SyncTask syncTask = HomePage.SyncTask;

                    // If the syncTask is currently running, let it finish before running another one
                    while (SyncTask.Running)
                    {
                        Log.i("App", "Waiting for SyncTask to complete...");
                        System.Threading.Thread.Sleep(200);
                    }

                    // Then do a final sync before closing the program, to make sure any unsaved changes are uploaded
                    Log.i("App", "Running SyncTask one last time before exiting...");
                    // Runs only after the loop, so this last sync never overlaps one started by
                    // the timer.
                    syncTask.Sync(null);
                }
            }
        }

        /// <summary>
        /// Returns null when no database is available, leaving bound text empty; like
        /// IsShowSyncWithCalendar it is re-read only when its name is raised.
        /// </summary>
        public string SyncWithCalendarText
        {
            get
            {
                // Return "Sync with your ____ calendar"
                if (CommonUtility.IsDatabaseAvailable)
                {
                    return "Sync with your " + ExternalCalendarUtility.CalendarProviderName + " calendar";
                }
                else
                {
                    return null;
                }
            }
        }

        #region Button Click event handlers

        /// <summary>
        /// BUTTON EVENT HANDLER: Plan Meals
        /// </summary>
        private void PlanMealsButton_Click(object sender, RoutedEventArgs e)
        {
            // Created once and reused, so returning here shows the same HomePage instance with its
            // earlier state.
            if (homePage == null)
            {
                homePage = new HomePage();
            }
            MainFrame.Navigate(homePage);
        }

        /// <summary>
        /// BUTTON EVENT HANDLER: Find Recipes
        /// </summary>
        private void FindRecipesButton_Click(object sender, RoutedEventArgs e)
        {
            if (recipeWebScraperPage == null)
            {
                recipeWebScraperPage = new RecipeWebScraperPage();
            }
            MainFrame.Navigate(recipeWebScraperPage);
        }

        /// <summary>
        /// BUTTON EVENT HANDLER: Current Grocery List
        /// </summary>
        private void GroceryListButton_Click(object sender, RoutedEventArgs e)
        {
            if (shoppingListPage == null)
            {
                shoppingListPage = new ShoppingListPage();
            }
            MainFrame.Navigate(shoppingListPage);
        }

        /// <summary>
        /// BUTTON EVENT HANDLER: View/Sort/Filter Recipes
        /// </summary>
        private void RecipesButton_Click(object sender, RoutedEventArgs e)
        {
            if (recipeBrowserPage == null)
            {
                recipeBrowserPage = new RecipeBrowserPage();
            }
            MainFrame.Navigate(recipeBrowserPage);
        }
        #endregion

        #region Menu Item Event Handlers

        private void newMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The wizard receives the current page, and because the new content is a
            // CreateDatabaseWizard, MainFrame_Navigating hides the menu for it.
            CreateDatabaseWizard createDatabaseWizard = new CreateDatabaseWizard((System.Windows.Controls.Page)MainFrame.Content);
            MainFrame.Navigate(createDatabaseWizard);
        }

        /// <summary>
        /// A new HomePage is created rather than the cached one, so the page shown loads from the
        /// database just opened; nothing changes if opening returns false.
        /// </summary>
        private void openMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Open a different .db file
            if (CommonUtility.OpenCornDogsFile(Window.GetWindow(this)))
            {
                // replace any current database with this new one
                MainFrame.Navigate(new HomePage());
            }
        }

        private void preferencesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Navigation by URI; when the user leaves this page, MainFrame_Navigated rereads the
            // beta setting.
            MainFrame.Navigate(new Uri("/ui/home/PreferencesPage.xaml", UriKind.Relative));
        }

        private void importRecipesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ImportRecipesWindow importWindow = new ImportRecipesWindow();
            // ShowDialog blocks until the import window closes, so the refresh below sees the
            // imported recipes.
            importWindow.ShowDialog();

            // If the home page is open, refresh it
            if (MainFrame.Content != null && MainFrame.Content is HomePage)
            {
                ((HomePage)MainFrame.Content).BuildRecipeView();
            }
        }

        private void importRecipeFromWebsiteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MainFrame.Navigate(new ImportRecipeFromWebsitePage());
        }

        private void cleanUpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Due time 10 ms with an Infinite period makes the timer fire once, running Cleanup on
            // a thread pool thread instead of the UI thread.
            new Timer(new CleanupTask { ShowCompleteMessage = true }.Cleanup, null, 10, Timeout.Infinite);
        }

        private void ingredientCatalogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            IngredientCatalogPageFunction ingredientCatalogPage = new IngredientCatalogPageFunction();
            this.MainFrame.Navigate(ingredientCatalogPage);
        }

        private void purchasingInfoCatalogMenuItem_Click(object sender, RoutedEventArgs e)
        {
            PurchasingInfoCatalogPage purchasingInfoCatalogPage = new PurchasingInfoCatalogPage();
            this.MainFrame.Navigate(purchasingInfoCatalogPage);
        }

        private void remindMeItemsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RemindMeItemsPage remindMeItemsPage = new RemindMeItemsPage();
            this.MainFrame.Navigate(remindMeItemsPage);
        }

        private void groceryStoreSetupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            GrocerySetupPage grocerySetupPage = new GrocerySetupPage();
            MainFrame.Navigate(grocerySetupPage);
        }

        private void setupLovsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetupLovsPage setupLovsPage = new SetupLovsPage();
            MainFrame.Navigate(setupLovsPage);
        }

        private void mealsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MealSetupPage mealSetupPage = new MealSetupPage();
            MainFrame.Navigate(mealSetupPage);
        }

        private void syncManagerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SyncManagerWindow syncManagerWindow = new SyncManagerWindow();
            syncManagerWindow.Show();
        }

        private void connectToExternalCalendarMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The listener stays null when the current page does not implement
            // IWebCalendarListener, and Connect receives null.
            IWebCalendarListener listener = null;
            if (MainFrame.Content != null && MainFrame.Content is IWebCalendarListener)
            {
                listener = (IWebCalendarListener)MainFrame.Content;
            }
            ExternalCalendarUtility.Connect(listener);
        }

        private void syncWithExternalCalendarMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Defaults to one month back and two ahead, e.g. on 15 March the range is 15 February
            // to 15 May; a shown HomePage replaces it with its calendar's range.
            DateTime startDate = DateTime.Now.AddMonths(-1);
            DateTime endDate = DateTime.Now.AddMonths(2);
            if (MainFrame.Content != null && MainFrame.Content is HomePage)
            {
                HomePage homePage = (HomePage)MainFrame.Content;
                startDate = homePage.mealPlanCalendar.StartDate;
                endDate = homePage.mealPlanCalendar.EndDate;
            }

            ExternalCalendarUtility.SyncWithExternalCalendar(startDate, endDate, true);
        }

        private void disconnectFromExternalCalendarMenuItem_Click(object sender, RoutedEventArgs e)
        {
            String calendarName = ExternalCalendarUtility.CalendarProviderName;
            if (DialogUtility.Show(
                "Stop Syncing",
                "Stop Syncing with your " + calendarName + " calendar?",
                "Are you sure you want to stop syncing with your " + calendarName + " calendar?",
                DialogUtility.DialogButtons.YesNo,
                DialogUtility.DialogIcon.None)
                == DialogUtility.DialogResult.Yes)
            {
                // Only reached on Yes; the listener is chosen the same way as when connecting.
                IWebCalendarListener listener = null;
                if (MainFrame.Content != null && MainFrame.Content is IWebCalendarListener)
                {
                    listener = (IWebCalendarListener)MainFrame.Content;
                }
                ExternalCalendarUtility.Disconnect(listener);
            }
        }

        private void checkForUpdatesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            UpdateUtility updateUtility = new UpdateUtility(Window.GetWindow(this), true, false);
            updateUtility.CheckForUpdates();
        }

        private void whatsNewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Passes the running product version, the same one used for the window title.
            WhatsNewWindow whatsNewWindow = new WhatsNewWindow(new Version(System.Windows.Forms.Application.ProductVersion), null);
            whatsNewWindow.ShowDialog();
        }

        private void showConsoleWindowMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // This is the same singleton that MainWindow_Closing shuts with ReallyClose set.
            ConsoleWindow consoleWindow = ConsoleWindow.GetInstance();
            consoleWindow.Show();
        }

        private void AllShoppingListsButton_Click(object sender, RoutedEventArgs e)
        {
            AllShoppingListsPage allShoppingListsPage = new AllShoppingListsPage();
            this.MainFrame.Navigate(allShoppingListsPage);
        }

        private void exitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, so exiting from the menu goes through MainWindow_Closing,
            // including the page veto and final sync.
            Close();
        }

        private void checkDatabaseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Whatever text DbIntegrityCheck returns is shown as is in an info dialog.
            string errorMessage = CleanupTask.DbIntegrityCheck();
            DialogUtility.ShowInfo("Database Error Check", errorMessage);
        }

        #endregion
    }
}

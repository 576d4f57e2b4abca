/*
 * Drives the application's main page: a recipe tree, ingredient and restaurant lists, a recipe
 * search box and a meal-plan calendar, all bound to this page through its own change-notifying
 * properties. Items dragged from the lists or search results either move within the recipe tree,
 * where the new parent is saved through RecipeDAO, or land on the calendar. There they become the
 * pending CalendarDropItem shown in the meal-plan editor popup until it is placed into a meal and
 * saved. Calendar appointments are rebuilt from planned meals and calendar events whenever data
 * changes, and sync callbacks from timer threads reach the UI through the dispatcher. The static
 * sync task and timers outlive any one page, so later pages reuse them, and each page unregisters
 * itself when navigated away from or closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Threading;
using Calendar;
using CyteRo.source.common.beans;
using CyteRo.source.common.commands;
using CyteRo.source.common.converters;
using CyteRo.source.common.dao;
using CyteRo.source.common.dragdrop;
using CyteRo.source.common.enums;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.tasks;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.externalcalendar.common.interfaces;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.events.beans;
using CyteRo.source.mealplan.events.dao;
using CyteRo.source.mealplan.interfaces;
using CyteRo.source.mealplan.shoppinglist.printing;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.common.enums;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.recipe.printing;
using CyteRo.source.recipe.search.beans;
using CyteRo.source.recipe.search.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.shoppinglist.dao;
using CyteRo.ui.admin;
using CyteRo.ui.common;
using CyteRo.ui.recipe;
using CyteRo.ui.recipe.import;
using CyteRo.ui.shopping;


namespace CyteRo.ui.home
{
	public partial class HomePage : Page, INotifyPropertyChanged, IHandlesNavigating, IHandlesClosing, IHandlesNavigated, ISyncListener, IWebCalendarListener
	{											 

		/// <summary>
		/// Attached property that any element can carry to name a DataTemplate for drag-and-drop;
		/// it defaults to null, and GetDragDropTemplate and SetDragDropTemplate are its standard
		/// accessors.
		/// </summary>
		public static readonly DependencyProperty DragDropTemplateProperty =				
			DependencyProperty.RegisterAttached("DragDropTemplate",
												typeof(DataTemplate),
												typeof(HomePage),
												new UIPropertyMetadata(null));	
		/// <summary>
		/// Custom data format whose name keys the DataObject built when a drag starts; the drop
		/// handlers read data back by the same name, so only drags started by this page's
		/// drag-source handlers yield data on drop.
		/// </summary>
		private DataFormat format = DataFormats.GetDataFormat("DragDropItemsControl");
		/// <summary>
		/// Window-relative point where the left button went down, or where a quick-view popup
		/// opened; later mouse moves are measured against it to decide when a drag starts or when
		/// the popup should close.
		/// </summary>
		private Point initialMousePosition;
		private Vector initialMouseOffset;
		private Point mouseDelta;
		/// <summary>
		/// Item under the mouse at button-down, kept until the mouse moves far enough to start a
		/// drag; null means no drag is pending, and both button-up and the end of a drag reset it.
		/// </summary>
		private object draggedData;
		private Window topWindow;
		
		/// <summary>
		/// Source and target controls are found afresh on each mouse-down and drag event; the drop
		/// handler removes from the source and inserts into the target, and both may be the same
		/// control.
		/// </summary>
		private ItemsControl sourceItemsControl;
		private FrameworkElement sourceItemContainer;
		private ItemsControl targetItemsControl;
		private FrameworkElement targetItemContainer;
		
		
		/// <summary>
		/// Computed in DecideDropTarget from the target's first container and used there to decide
		/// which half of an item the pointer is over.
		/// </summary>
		private bool hasVerticalOrientation;
		/// <summary>
		/// Index at which a dropped item will be inserted into the target; -1 marks a target that
		/// refuses the drop, 0 an empty target, and the item count the end of the list.
		/// </summary>
		private int insertionIndex;
 		private bool isInFirstHalf;

		private MainWindow _mainWindow;
		private ObservableCollection<RecipeTreeComposite> _recipeRootNodes;
		private ObservableCollection<Ingredient> _nonRecipeFood;
		private ObservableCollection<SelectItem<string>> _restaurants;
		
		private ObservableCollection<Ingredient> _recipeSearchIngredients;
		private ObservableCollection<SelectItem<string>> _recipeSearchRatings;
		private ObservableCollection<SelectItem<string>> _recipeSearchLastMadeUoms;
		private ObservableCollection<SelectItem<string>> _recipeSearchDifficulties;
		private ObservableCollection<RecipeSearchResult> _searchResults;
		
		public ObservableCollection<SelectItem<string>> Uoms { get; set; }
		
		private RecipeViewMode _recipeViewMode = RecipeViewMode.Category;
		
		private CultureInfo _cultureInfo;
		
		/// <summary>
		/// Calendar of the current UI culture, taken in the constructor from a CultureInfo built on
		/// that culture's LCID.
		/// </summary>
		System.Globalization.Calendar sysCal;
		
		/// <summary>
		/// Meal component waiting to be placed into one of the editor's meals; set when something
		/// is dropped on the calendar, and cleared when the editor is opened some other way,
		/// cancelled, or the component is added.
		/// </summary>
		private MealPlanComponent _calendarDropItem;
		private DateTime? _mealPlanEditorDate;
		
		public event PropertyChangedEventHandler PropertyChanged;  
		
		private RecipeItem _editingRecipeItem;  
		
		/// <summary>
		/// Looked up from application resources the first time a quick view is needed, then reused
		/// for every recipe shown.
		/// </summary>
		private Popup recipeQuickViewPopup = null;
		
		/// <summary>
		/// Placeholder entries labelled '--Any--' for the search filters; the select item's value
		/// is null.
		/// </summary>
		private Ingredient _recipeSearchNullIngredient;
		private SelectItem<object> _recipeSearchNullSelectItem;

		/// <summary>
		/// Static, so the sync task and both timers are shared by every HomePage instance and
		/// survive navigation, including the page rebuild done when sync is enabled.
		/// </summary>
		internal static SyncTask SyncTask { get; set; }
		internal static Timer SyncTimer { get; set; }
		internal static Timer SyncExternalCalendarTimer { get; set; }
		
		private ObservableCollection<CalendarBean> _calendars;
		
		public static DataTemplate GetDragDropTemplate(DependencyObject obj)			
 		{																				
			return (DataTemplate)obj.GetValue(DragDropTemplateProperty);				
		}																				
		
		public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)	
		{																				
			obj.SetValue(DragDropTemplateProperty, value);							
		}			
		

		/// <summary>
		/// Loads every list the page exposes before InitializeComponent, so bindings find populated
		/// collections when the controls are created. Any exception is logged and swallowed, so
		/// construction still completes even if a database read fails part way.
		/// </summary>
		public HomePage()
		{
			try
			{

				// restore the user's last recipe display mode just as a convenience
				if (StringUtils.IsNotEmpty(Properties.Settings.Default.RecipeViewModeDisplayName))
				{
					// Matches the saved display name case-insensitively against each mode; if none
					// matches, the Category default set on the field stays.
					foreach (RecipeViewMode recipeViewModeValue in Enum.GetValues(typeof(RecipeViewMode)))
					{
						if (StringUtils.EqualsIgnoreCase(Properties.Settings.Default.RecipeViewModeDisplayName, recipeViewModeValue.DisplayName()))
						{
							_recipeViewMode = recipeViewModeValue;
							break;
						}
					}
				}
	
				_cultureInfo = new CultureInfo(CultureInfo.CurrentUICulture.LCID);
				sysCal = _cultureInfo.Calendar;
				
				BuildNonRecipeFood();
				Restaurants = CommonDAO.BuildLOV<string>("SELECT restaurant_id, restaurant_name FROM restaurants ORDER BY restaurant_name");
				Uoms = CommonDAO.GetUoms();
				
				RecipeSearchNullIngredient = new Ingredient();
				RecipeSearchNullIngredient.Name = "--Any--";
				RecipeSearchNullSelectItem = new SelectItem<object>(null, "--Any--");
				RecipeSearchIngredients = IngredientDAO.GetIngredients(IngredientDAO.IngredientFilterMode.All);
				RecipeSearchRatings = RecipeDAO.GetRatings();
				RecipeSearchLastMadeUoms = RecipeSearchDAO.GetLastMadeUoms();
				RecipeSearchDifficulties = RecipeDAO.GetDifficulties();


				InitializeComponent();
				
				// this is for the quick view popup
				this.DataContext = this;
				
				// Preselects the second entry of the last-made units list, so that list must hold
				// at least two entries.
				recipeSearchLastMadeUomComboBox.SelectedItem = RecipeSearchLastMadeUoms[1];
				
				BuildRecipeView();	
				
				// expand the top row of the tree to get them started
				if (RecipeRootNodes.Count > 0)
				{
					RecipeRootNodes[0].IsExpanded = true;
				}
			}
			catch (Exception e)
			{
				Console.Write(e.StackTrace);
				LogUtility.ProcessError(e);
			}
		}
		
		/// <summary>
		/// Raises PropertyChanged for one property name; callers also pass the names of derived
		/// properties, since nothing else tells the bindings those have changed.
		/// </summary>
		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		
		/// <summary>
		/// Recomputed on every read. IsShowEnableSyncButton uses the same install check with the
		/// opposite database check, so at most one of the two is true at a time.
		/// </summary>
		public bool IsShowSyncStatus
		{
			get
			{
				return CommonUtility.IsDropboxInstalled() && CommonUtility.IsDatabaseCloudSynced();
			}
		}
		
		public bool IsShowCalendarSyncStatus
		{
			get
			{
				return ExternalCalendarUtility.IsConnected;
			}
		}
		
		public bool IsShowEnableSyncButton
		{
			get
			{
				return CommonUtility.IsDropboxInstalled() && !CommonUtility.IsDatabaseCloudSynced();
			}
		}
		
		/// <summary>
		/// Changing the mode saves its display name to settings, notifies the header text that
		/// depends on it, and rebuilds the tree. Because the tree is cleared first, the save step
		/// in BuildRecipeView finds no nodes, so expansion and selection are not carried into the
		/// new mode. Setting the mode already in use does nothing.
		/// </summary>
		public RecipeViewMode SelectedRecipeViewMode
		{
			get 
			{
				return _recipeViewMode;
			}
			set
			{
				if (_recipeViewMode != value)
				{
					_recipeViewMode = value;
					Properties.Settings.Default.RecipeViewModeDisplayName = _recipeViewMode.DisplayName();
					Properties.Settings.Default.Save();
					NotifyPropertyChanged("SelectedRecipeViewMode");
					NotifyPropertyChanged("RecipeTreeViewHeaderText");
					ClearRecipeTree();
					BuildRecipeView();
				}
			}
		}
		
		/// <summary>
		/// Example: in Category mode this reads 'Recipes Organized by ' followed by that mode's
		/// display name.
		/// </summary>
		public String RecipeTreeViewHeaderText
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				
				sb.Append("Recipes Organized by ");
				sb.Append(SelectedRecipeViewMode.DisplayName());
				
				return sb.ToString();
			}
		}
		
		public ObservableCollection<RecipeTreeComposite> RecipeRootNodes
		{
			get
			{
				return _recipeRootNodes;
			}
			set
			{
				if (_recipeRootNodes != value)
				{
					_recipeRootNodes = value;
					NotifyPropertyChanged("RecipeRootNodes");
				}
			}
		}
		
		public ObservableCollection<Ingredient> NonRecipeFood
		{
			get
			{
				return _nonRecipeFood;
			}
			set
			{
				if (_nonRecipeFood != value)
				{
					_nonRecipeFood = value;
					NotifyPropertyChanged("NonRecipeFood");
				}
			}
		}

		public ObservableCollection<SelectItem<string>> Restaurants
		{
			get
			{
				return _restaurants;
			}
			set
			{
				if (_restaurants != value)
				{
					_restaurants = value;
					NotifyPropertyChanged("Restaurants");
				}
			}
		}
		
		public Ingredient RecipeSearchNullIngredient
		{
			get
			{
				return _recipeSearchNullIngredient;
			}
			set
			{
				if (_recipeSearchNullIngredient != value)
				{
					_recipeSearchNullIngredient = value;
					NotifyPropertyChanged("RecipeSearchNullIngredient");
				}
			}
		}
		
		public SelectItem<object> RecipeSearchNullSelectItem
		{
			get
			{
				return _recipeSearchNullSelectItem;
			}
			set
			{
				if (_recipeSearchNullSelectItem != value)
				{
					_recipeSearchNullSelectItem = value;
					NotifyPropertyChanged("RecipeSearchNullSelectItem");
				}
			}
		}
		
		public ObservableCollection<Ingredient> RecipeSearchIngredients
		{
			get
			{
				return _recipeSearchIngredients;
			}
			set
			{
				if (_recipeSearchIngredients != value)
				{
					_recipeSearchIngredients = value;
					NotifyPropertyChanged("RecipeSearchIngredients");
				}
			}
		}
		
		public ObservableCollection<SelectItem<string>> RecipeSearchRatings
		{
			get
			{
				return _recipeSearchRatings;
			}
			set
			{
				if (_recipeSearchRatings != value)
				{
					_recipeSearchRatings = value;
					NotifyPropertyChanged("RecipeSearchRatings");
				}
			}
		}
		
		public ObservableCollection<SelectItem<string>> RecipeSearchLastMadeUoms
		{
			get
			{
				return _recipeSearchLastMadeUoms;
			}
			set
			{
				if (_recipeSearchLastMadeUoms != value)
				{
					_recipeSearchLastMadeUoms = value;
					NotifyPropertyChanged("RecipeSearchLastMadeUoms");
				}
			}
		}
		
		public ObservableCollection<SelectItem<string>> RecipeSearchDifficulties
		{
			get
			{
				return _recipeSearchDifficulties;
			}
			set
			{
				if (_recipeSearchDifficulties != value)
				{
					_recipeSearchDifficulties = value;
					NotifyPropertyChanged("RecipeSearchDifficulties");
				}
			}
		}
		
		public ObservableCollection<RecipeSearchResult> SearchResults
		{
			get
			{
				return _searchResults;
			}
			set
			{
				if (_searchResults != value)
				{
					_searchResults = value;
					NotifyPropertyChanged("SearchResults");
				}
			}
		}
		
		/// <summary>
		/// Besides its own name, notifies MealComponentBeingAdded and MealPlanEditorSubheader, both
		/// of which are computed from this value.
		/// </summary>
		public MealPlanComponent CalendarDropItem
		{
			get
			{
				return _calendarDropItem;
			}
			set
			{
				if (_calendarDropItem != value)
				{
					_calendarDropItem = value;
					NotifyPropertyChanged("CalendarDropItem");
					NotifyPropertyChanged("MealComponentBeingAdded");
					NotifyPropertyChanged("MealPlanEditorSubheader");
				}
			}
		}
		
		/// <summary>
		/// Also notifies MealPlanEditorHeader, which formats this date.
		/// </summary>
		public DateTime? MealPlanEditorDate
		{
			get
			{
				return _mealPlanEditorDate;
			}
			set
			{
				if (_mealPlanEditorDate != value)
				{
					_mealPlanEditorDate = value;
					NotifyPropertyChanged("MealPlanEditorDate");
					NotifyPropertyChanged("MealPlanEditorHeader");
				}
			}
		}
		
		
		/// <summary>
		/// Unlike the other setters, this one notifies even when the same collection is assigned
		/// again.
		/// </summary>
		public ObservableCollection<CalendarBean> Calendars
		{
			get
			{
				return _calendars;
			}
			set
			{
				_calendars = value;
				NotifyPropertyChanged("Calendars");
			}
		}
		
		/// <summary>
		/// Records expanded and selected nodes, replaces the root collection with nodes freshly
		/// built by RecipeDAO for the current mode, then reapplies the recorded state by matching
		/// type and ID, since the new nodes are different objects from the old ones.
		/// </summary>
		public void BuildRecipeView()
		{
			SaveRecipeTreeState();
			RecipeRootNodes = RecipeDAO.BuildRecipes(SelectedRecipeViewMode);
			RestoreRecipeTreeState();
		}
		
		private void BuildNonRecipeFood()
		{
			NonRecipeFood = IngredientDAO.GetIngredients(IngredientDAO.IngredientFilterMode.All);	
		}

		/// <summary>
		/// Empties the existing collection in place rather than replacing it, so bound controls see
		/// the removals.
		/// </summary>
		private void ClearRecipeTree()
		{
			if (RecipeRootNodes != null)
			{
				RecipeRootNodes.Clear();
			}
		}
		
		/// <summary>
		/// Snapshot filled by SaveRecipeTreeState and read by RestoreRecipeTreeState; it keeps the
		/// old nodes only so their type and ID can be compared.
		/// </summary>
		private List<RecipeTreeComposite> expandedNodes = new List<RecipeTreeComposite>();
		private RecipeTreeComposite selectedNode;
		
		private void SaveRecipeTreeState()
		{
			expandedNodes.Clear();
			selectedNode = null;
			if (RecipeRootNodes != null)
			{
				SaveRecipeTreeState(RecipeRootNodes);
			}
		}
		
		/// <summary>
		/// Depth-first walk over every node; if several nodes report IsSelected, the last one
		/// visited wins.
		/// </summary>
		private void SaveRecipeTreeState(ObservableCollection<RecipeTreeComposite> nodes)
		{
			foreach (RecipeTreeComposite node in nodes)
			{
				if (node.IsSelected)
				{
					selectedNode = node;
				}
				
				if (node.IsExpanded)
				{
					expandedNodes.Add(node);
				}
				
				if (node.Children != null)
				{
					SaveRecipeTreeState(node.Children);
				}
			}
		}
		
		private void RestoreRecipeTreeState()
		{
			if (RecipeRootNodes != null)
			{
				RestoreRecipeTreeState(RecipeRootNodes);
			}
		}
		/// <summary>
		/// For each new node, checks the saved selection and scans the saved expanded list, so
		/// restoring costs nodes times expanded nodes. Example: a category expanded with ID '7'
		/// before the rebuild expands the new category node that has the same type and ID '7'.
		/// </summary>
		private void RestoreRecipeTreeState(ObservableCollection<RecipeTreeComposite> nodes)
		{
			foreach (RecipeTreeComposite node in nodes)
			{
				if (selectedNode != null && selectedNode.IsEqualTypeAndID(node))
				{
					node.IsSelected = true;
				}
				
				foreach (RecipeTreeComposite expandedNode in expandedNodes)
				{
					if (node.IsEqualTypeAndID(expandedNode))
					{
						node.IsExpanded = true;
						break;
					}
				}
				if (node.Children != null)
				{
					RestoreRecipeTreeState(node.Children);
				}
			}
		}
		
		/// <summary>
		/// Runs when the page is shown: sets the window title, sizes the two side lists, loads the
		/// calendar and starts syncing, shows upgrade notices, records the running version, and
		/// hooks up external-calendar syncing.
		/// </summary>
		private void HomePage_Loaded(object sender, RoutedEventArgs e) 
		{
			MainWindow = (MainWindow)Window.GetWindow(this);
			
			// The title is 'CyteRo v' followed by major.minor.build.revision, then ' - ' and the
			// database path.
			Version currentVersion = new Version(System.Windows.Forms.Application.ProductVersion);
			MainWindow.Title = "CyteRo " + "v" + currentVersion.Major + "." + currentVersion.Minor + "." + currentVersion.Build + "." + currentVersion.Revision + " - " + Properties.Settings.Default.DatabasePath;			
			
			// two lists in a grid row don't share the space evenly on their own, so size them here
			nonRecipeFoodListBox.Height = LeftGrid.ActualHeight / 4;
			restaurantListBox.Height = LeftGrid.ActualHeight / 4;
			
			try
			{
				// Passing true reloads the calendar list before loading appointments; a failure
				// here is logged and does not stop the rest of the loading work.
				RefreshCalendar(true);
				SetupSyncTask();				
			}
			catch (Exception e1)
			{
				Console.Write(e1.StackTrace);
				LogUtility.ProcessError(e1);
			}
			
			// display a window telling users what's new, if this is the first time they've opened
			// this new version
			Version lastVersionRun = new Version(Properties.Settings.Default.LastVersionRun);
			
			// if they're using the cloud, display a special message if they just upgraded from any of these versions
			if (CommonUtility.IsDatabaseCloudSynced())
			{
				List<Version> versionsToCheck = new List<Version>();
				versionsToCheck.Add(new Version("3.6.0.0"));
				versionsToCheck.Add(new Version("3.7.0.0"));
				versionsToCheck.Add(new Version("3.7.3.0"));
				versionsToCheck.Add(new Version("4.0.0.0"));
				
				bool hasUpgraded = false;
				
				foreach (Version versionToCheck in versionsToCheck)
				{
					if (lastVersionRun.CompareTo(versionToCheck) < 0 && currentVersion.CompareTo(versionToCheck) >= 0)
					{
						hasUpgraded = true;
						break;
					}
				}
				
				if (hasUpgraded)
				{
					DialogUtility.ShowInfo("Update Other Devices", "Please Update All Mobile Devices", "This is the first time you have run the newest version of CyteRo.\n\nThis version includes several new syncing features.\n\nTo make sure your shopping lists continue to sync correctly with all your mobile devices, please update CyteRo on all of your mobile devices as soon as possible.\n\nOn Android devices, go to Google Play Store > My Apps, and select 'update all'.");
				}
			}
			
			// Shown only when the stored version is older; because the stored version is
			// overwritten just below, the next launch of the same version skips both notices.
			if (lastVersionRun.CompareTo(currentVersion) < 0)
			{
				WhatsNewWindow win = new WhatsNewWindow(currentVersion, lastVersionRun); 
				win.ShowIfWeWantTo();
			}
			
			Properties.Settings.Default.LastVersionRun = System.Windows.Forms.Application.ProductVersion;
			Properties.Settings.Default.Save();
		
			// This page becomes the external-calendar listener only when a connection already
			// exists at load.
			if (ExternalCalendarUtility.IsConnected)
			{
				ExternalCalendarUtility.CalendarListener = this;
			}
		
			// Created once per process: the first callback runs immediately and then every 120000
			// ms; later pages find the timer already set and leave it alone.
			if (SyncExternalCalendarTimer == null)
			{
				SyncExternalCalendarTimer = new Timer(SyncExternalCalendarTask.GetInstance().Sync, null, 0, 120000);
			}
			
			NotifyPropertyChanged("MainWindow");
		}
		
		/// <summary>
		/// For a cloud-synced database, starts or restarts the 20000 ms sync timer and registers
		/// this page for sync callbacks; for a local database it only pauses an existing timer and
		/// leaves the shared SyncTask as it was.
		/// </summary>
		private void SetupSyncTask()
		{
			// sync setup
			if (CommonUtility.IsDatabaseCloudSynced())
			{
				if (SyncTimer == null)
				{
					SyncTask = SyncTask.GetInstance();
					SyncTimer = new Timer(SyncTask.Sync, null, 0, 20000);
				}
				else
				{
					// Restarts the timer that opening a local database stopped below.
					SyncTimer.Change(0, 20000);
				}
				SyncTask.AddListener(this);
			}
			else if (SyncTimer != null)
			{
				// Timeout.Infinite for both due time and period stops callbacks without disposing
				// the timer, so the branch above can restart it.
				SyncTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}
        
		/// <summary>
		/// Clears any pending drop item first so the editor opens for the clicked date without an
		/// 'Adding' subheader.
		/// </summary>
		private void mealPlanCalendar_DayDoubleClicked(object sender, NewAppointmentEventArgs e)
		{
            CalendarDropItem = null;
			ShowMealPlanEditor(e.StartDate.Value.Date);
		}
		
		private void mealPlanCalendar_AppointmentDblClicked(object sender, AppointmentEventArgs e)
		{
            CalendarDropItem = null;
			if (e.Appointment.Tag is PlannedMeal)
			{
				// A planned meal with a recipe attached opens that recipe's view page; one without
				// a recipe opens the meal editor for its date instead.
				String recipeID = (String)CommonDAO.LookupSingleValue("select recipe_id from planned_recipes where meal_plan_id = ?", e.Appointment.AppointmentID);
				if (StringUtils.IsNotEmpty(recipeID))
				{
					ViewRecipe(recipeID);
				}
				else
				{
					PlannedMeal meal = (PlannedMeal)e.Appointment.Tag;
					ShowMealPlanEditor(meal.DatePlanned);
				}
			}
			else if (e.Appointment.Tag is CalendarEvent)
			{
				showEventEditorPopup((CalendarEvent)e.Appointment.Tag);
			}
			else
			{
				DialogUtility.ShowInfo("Not sure what to do with an appointment of type " + e.Appointment.Tag.GetType().Name);
			}
		}
		
		private void ViewRecipe(String recipeID)
		{
			RecipeViewPage recipePage = new RecipeViewPage(recipeID);
			NavigationService.Navigate(recipePage);
		}
		
        /// <summary>
        /// Persists a drag of an appointment to new dates. Planned meals store only a new date;
        /// local events store new start and end dates; events linked from the external calendar are
        /// not written, and the user is told to change them there instead.
        /// </summary>
        private void mealPlanCalendar_AppointmentChanged(object sender, AppointmentMovedEventArgs e)
        {
			if (e.Appointment.Tag is PlannedMeal)
			{
				MealPlanDAO.UpdateMealPlanDate(e.Appointment.AppointmentID, e.NewStartDate);
			}
			else if (e.Appointment.Tag is CalendarEvent)
			{
				CalendarEvent mealPlanEvent = (CalendarEvent)e.Appointment.Tag;
				
				if (StringUtils.IsNotEmpty(mealPlanEvent.ExternalEventID))
				{
					String providerName = ExternalCalendarUtility.CalendarProviderName;
					DialogUtility.ShowError("Cannot Update " + providerName + " Event", "Cannot Update " + providerName + " Event", "You cannot update '" + mealPlanEvent.Text + "' on your meal plan calendar because it is linked from your " + providerName + " calendar.\n\nPlease update it in " + providerName + " and the changes will be reflected on your meal plan.");
				}
				else
				{
					CalendarDAO.UpdateEventDates(e.Appointment.AppointmentID, e.NewStartDate, e.NewEndDate);
				}
			}
			else
			{
				DialogUtility.ShowInfo("Not quite sure what to do with an event of type " + e.Appointment.Tag.GetType().Name);
			}
        }
        
        private void mealPlanCalendar_DateRangeChanged(object sender, DateRangeChangedEventArgs e)
        {
			LoadMealPlanForDisplayedDateRange(e.NewStartDate, e.NewEndDate);
        }
        
		/// <summary>
		/// Rebuilds the calendar's whole appointment list for the shown range, calendar events
		/// first and planned meals after, and assigns it in one step so the control receives a
		/// complete new list.
		/// </summary>
		private void LoadMealPlanForDisplayedDateRange(DateTime displayedStartDate, DateTime displayedEndDate)
		{
			List<Appointment> appointments = new List<Appointment>();
			

			// Each event becomes an all-day appointment whose ID and tag point back to the event,
			// so the double-click, move and delete handlers can tell events from meals by the tag
			// type.
			foreach (CalendarEvent mealPlanEvent in CalendarDAO.GetEvents(displayedStartDate, displayedEndDate, Calendars, false))
			{
				Appointment appointment = new Appointment();
				appointment.AppointmentID = mealPlanEvent.ID;
				appointment.StartTime = mealPlanEvent.StartDate;
				appointment.EndTime = mealPlanEvent.EndDate;
				
				// the appointment end date is actually one second before the end date specified
				if (appointment.EndTime > appointment.StartTime)
				{
					// Example: an event stored from Monday 00:00 to Wednesday 00:00 ends at
					// Tuesday 23:59:59; an event whose start and end are equal is left as is.
					appointment.EndTime = appointment.EndTime.Value.AddSeconds(-1);
				}
				
				appointment.IsAllDay = true;
				appointment.Subject = mealPlanEvent.Text;
				appointment.Tag = mealPlanEvent;
				// Events that came from the external calendar are marked locked, in line with the
				// handlers that refuse to move or delete them.
				appointment.Locked = StringUtils.IsNotEmpty(mealPlanEvent.ExternalEventID);
				
				appointments.Add(appointment);
			}
			
			// Meals occupy a single point in time, the planned date, and are tagged with the
			// PlannedMeal so the handlers can recognise them.
			foreach (PlannedMeal meal in MealPlanDAO.GetPlannedMeals(displayedStartDate, displayedEndDate))
			{
				Appointment appointment = new Appointment();
				appointment.AppointmentID = meal.ID;
				appointment.StartTime = meal.DatePlanned;
				appointment.EndTime = meal.DatePlanned;
				appointment.Subject = meal.CalendarText;
				appointment.Tag = meal;
				
				// Vertical gradient from the meal's own background colour at the bottom edge to
				// white at the top.
				appointment.DisplayBrush = new LinearGradientBrush(meal.BackgroundColor, (Color)ColorConverter.ConvertFromString("white"),
				                                                  new Point(0.5, 1), new Point(0.5, 0));
                
				appointments.Add(appointment);
			}
            
            mealPlanCalendar.Appointments = appointments;
		}
		
		private void newRecipeHyperlink_Click(object sender, RoutedEventArgs e)
		{
			showRecipePopup(new RecipeItem());
		}
		
		/// <summary>
		/// Shared by the new and rename actions: the composite enters edit mode before the popup
		/// opens so Cancel can roll back anything typed, and focus goes to the name box.
		/// </summary>
		private void showRecipePopup(RecipeTreeComposite composite)
		{
			recipeEditorPopup.DataContext = composite;
			composite.BeginEdit();
			CommonUtility.OpenPopupNonTopmost(recipeEditorPopup);
			
			recipeEditorPopupNameTextBox.Focus();
		}
		

		/// <summary>
		/// Adds a placeholder restaurant with a null value in edit mode; the null value is how the
		/// Return and cancel handlers tell a new entry from a rename.
		/// </summary>
		private void newRestaurantHyperlink_Click(object sender, RoutedEventArgs e)
		{
			SelectItem<string> selectItem = new SelectItem<string>(null, "New Restaurant");
			selectItem.BeginEdit();
			
			Restaurants.Add(selectItem);
			
			// give the dataBinding a chance to setup before we check it
			CommonUtility.DoEvents();
			
			// The label box is found only if its container has been generated; without it the
			// entry stays in edit mode but gets no focus.
			TextBox textBox = (TextBox)CommonUtility.GetTemplatedControl(restaurantListBox, selectItem, "labelTextBox");
			if (textBox != null)
			{
				textBox.Focus();
				textBox.SelectAll();
			}
			
		}
		
		/// <summary>
		/// Escape cancels the edit and Return saves it. A non-empty value means an existing
		/// restaurant, which is renamed; an empty value means a new one, whose ID comes back from
		/// CreateRestaurant, and an empty returned ID counts as failure. The edit is committed only
		/// on success, so a failed save stays editable.
		/// </summary>
		private void restaurantListBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				CancelLabelEdit(restaurantListBox, e.OriginalSource);
			}
			if (e.Key == Key.Return)
			{
				SelectItem<string> selectItem = (SelectItem<string>)CommonUtility.GetItemFromContainer(restaurantListBox, (DependencyObject)e.OriginalSource);
				if (selectItem == null) 
				{ 
					DialogUtility.ShowError("Couldn't find selected restaurant in list!");
					return;
				}
				if (selectItem.IsInEditMode)
				{
					bool editSuccessful = false;
					
					if (StringUtils.IsNotEmpty(selectItem.Value))
					{
						// rename the restaurant
						editSuccessful = RestaurantDAO.RenameRestaurant(selectItem);
					}
					else
					{
						// save the new restaurant
						selectItem.Value = RestaurantDAO.CreateRestaurant(selectItem.Label);
						editSuccessful = StringUtils.IsNotEmpty(selectItem.Value);
					}
					
					if (editSuccessful)
					{
                    	selectItem.CommitEdit();
					}
				}
			}
		}
		
		/// <summary>
		/// Used for both Escape and lost focus. A renamed restaurant gets its remembered label back
		/// and leaves edit mode; a new, unsaved one is removed from the list.
		/// </summary>
		private void CancelLabelEdit(ItemsControl listBox, object originalSource)
		{
			SelectItem<string> selectItem = (SelectItem<string>)CommonUtility.GetItemFromContainer(listBox, (DependencyObject)originalSource);
			if (selectItem != null && selectItem.IsInEditMode)
			{
				// if they're editing an existing restaurant, then just revert back to the old name
				if (StringUtils.IsNotEmpty(selectItem.Value))
				{
					selectItem.Label = selectItem.OriginalLabel;
					selectItem.IsInEditMode = false;
				}
				// if it was new, then just remove it
				else if (listBox == restaurantListBox)
				{
					Restaurants.Remove(selectItem);
				}
			}
		}
		
		/// <summary>
		/// Asks for confirmation, deletes through the DAO call matching the node's type, and only
		/// then removes the node from the tree. Types other than recipe, category and source leave
		/// deleteSuccess false, so nothing changes.
		/// </summary>
		private void DeleteRecipeElement(RecipeTreeComposite composite)
		{
			if (composite != null)
			{
				bool delete = DialogUtility.Show("Delete " + composite.EntityName, "Are you sure you want to delete " + composite.EntityName + " " + composite.Text + "?", "This action cannot be undone", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes;
				if (delete)
				{
					bool deleteSuccess = false;
					if (composite is RecipeItem)
					{
						deleteSuccess = RecipeDAO.DeleteRecipe(composite.ID);
					}
					else if (composite is RecipeCategory)
					{
						deleteSuccess = RecipeDAO.DeleteCategory((RecipeCategory)composite);
					}
					else if (composite is RecipeSource)
					{
						deleteSuccess = RecipeDAO.DeleteSource((RecipeSource)composite);
					}
					
					if (deleteSuccess) 
					{
						DeleteRecipeElementFromGUI(composite);
						
						// a deleted recipe may have had planned meals, so refresh the calendar
						if (composite is RecipeItem)
						{
							RefreshCalendar(false);
						}
						// if we might have deleted one or more recipes, then rebuild the list
						else if (composite is RecipeFolder)
						{
							BuildRecipeView();
						}
					}
				}
			}
		}
		
		private bool DeleteRecipeElementFromGUI(RecipeTreeComposite composite)
		{
			return DeleteRecipeElementFromTree(RecipeRootNodes, composite);
		}
		
		/// <summary>
		/// Tries to remove the node from this collection, then recurses into each child's children
		/// in order, stopping at the first successful removal. Returns false when the node is found
		/// nowhere or the collection is null.
		/// </summary>
		private bool DeleteRecipeElementFromTree(ObservableCollection<RecipeTreeComposite> nodes, RecipeTreeComposite composite)
		{
			if (nodes == null)
			{
				return false;
			}
			
			if (nodes.Remove(composite))
			{
				return true;
			}
			
			foreach (RecipeTreeComposite childComposite in nodes)
			{
				if (DeleteRecipeElementFromTree(childComposite.Children, composite))
				{
					return true;
				}
			}
			
			return false;
		}
		
		private void restaurantLabelTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			CancelLabelEdit(restaurantListBox, e.OriginalSource);
		}

		#region -- Drag and Drop --
		
		/// <summary>
		/// Works out which ItemsControl a drag or drop concerns. Inside the recipe tree it starts
		/// from the nearest ItemsControl above the element under the mouse; with getParent, or when
		/// that element's data is a recipe, it moves one level up to the control holding it. Any
		/// other ItemsControl sender is used directly, and anything else yields null.
		/// </summary>
		private ItemsControl DecideItemsControl(object sender, object originalSource, bool getParent)
		{
			ItemsControl dropTarget = null;
			
			// are they dragging it onto a treeviewitem or into open space?
			if (sender is TreeView && originalSource is DependencyObject)
			{
				ItemsControl itemsControl = CommonUtility.FindAncestor<ItemsControl>((DependencyObject)originalSource);
				if (getParent || (itemsControl.DataContext is RecipeItem)) // recipes can't have items dropped onto themselves, so they're dropping on the parent
				{
					// get the parent
					if (itemsControl != null) 
					{
						dropTarget = CommonUtility.FindAncestor<ItemsControl>(VisualTreeHelper.GetParent(itemsControl));
					}
				}
				else
				{
					dropTarget = itemsControl;
				}
			}
			else if (sender is ItemsControl)
			{
				dropTarget = (ItemsControl)sender;
			}
			
			return dropTarget;
		}


		/// <summary>
		/// Prepares a possible drag from any of the four lists. Only recipes, ingredients,
		/// restaurants and search results qualify, so a mouse-down on a folder or anything else
		/// leaves the drag fields as they were.
		/// </summary>
		void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// only interested in recipes, nonrecipefood, restaurants and RecipeSearchResults
			object dragData = null;
			if (e.OriginalSource is FrameworkContentElement)
			{
				dragData = ((FrameworkContentElement)e.OriginalSource).DataContext;
			}
			else if (e.OriginalSource is FrameworkElement)
			{
				dragData = ((FrameworkElement)e.OriginalSource).DataContext;
			}

			if (dragData is RecipeItem || dragData is Ingredient || dragData is SelectItem<string> || dragData is RecipeSearchResult)
			{
				// getParent is true because the dragged item's own container is wanted, and it is
				// found through the control that holds it.
				sourceItemsControl = DecideItemsControl(sender, e.OriginalSource, true);
			    Visual rootItemThatWasClicked = CommonUtility.FindLogicalAncestor<Visual>((DependencyObject)e.OriginalSource);
				
				// you can only drag those that have an itemscontrol and a rootitem
				if (sourceItemsControl != null && rootItemThatWasClicked != null)
				{
					topWindow = Window.GetWindow(sourceItemsControl);
					this.initialMousePosition = e.GetPosition(topWindow);
				    draggedData = null;
				    // draggedData is set only when the clicked element maps to a container of the
				    // source control; otherwise no drag can start.
				    sourceItemContainer = sourceItemsControl.ContainerFromElement((DependencyObject)rootItemThatWasClicked) as FrameworkElement;
					if (sourceItemContainer != null)
				    {
				        draggedData = sourceItemContainer.DataContext;
                        mouseDelta = e.GetPosition(sourceItemContainer);
				    }
					
				}
			}
		}
		
		/// <summary>
		/// Starts the drag only once the pointer has moved far enough from the button-down point,
		/// so ordinary clicks and double-clicks still work.
		/// </summary>
		void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
		{
		    if (draggedData != null)
		    {
		        // Only drag when the user has moved the mouse far enough
		        if (DragDropUtilities.IsDragMovementBigEnough(this.initialMousePosition,
		            e.GetPosition(topWindow)))
		        {
		            this.initialMouseOffset = this.initialMousePosition - sourceItemContainer.TranslatePoint(new Point(0, 0), topWindow);
		            DataObject data = new DataObject(format.Name, draggedData);
		            // DoDragDrop does not return until the drop or cancel is finished, so the
		            // reset below runs after the drop handler.
		            DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);

		            // Reset the field whose value is the item that is dragged.
		            draggedData = null;
		        }
		    }
		}
		
		void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
		    // Reset the field whose value is the item that is dragged
		    // upon a mouse left button up event.  This is necessary
		    // in order to allow the user to click and release on
		    // an item without any drag and drop related events firing.
		    draggedData = null;
		}
		
		/// <summary>
		/// Enter and over both recompute the target control and insertion point for the pointer's
		/// current position and mark the event handled.
		/// </summary>
		void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
		{
 			targetItemsControl = DecideItemsControl(sender, e.OriginalSource, false);
			
			object data = e.Data.GetData(format.Name);
			DecideDropTarget(e);
			
			e.Handled = true;
		}
		
		void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
		{
			targetItemsControl = DecideItemsControl(sender, e.OriginalSource, false);

			object data = e.Data.GetData(format.Name);
			DecideDropTarget(e);

			e.Handled = true;
		}
		
		/// <summary>
		/// Completes a move: removes the item from the source, inserts it at the computed index in
		/// the target, then records and saves the new parent.
		/// </summary>
		void DropTarget_PreviewDrop(object sender, DragEventArgs e)
		{
			object data = e.Data.GetData(format.Name);

			int sourceIndex = -1;
			// Dropped data is not under ItemsControl that allows Drag operation
			if (data != null)
			{
			    // e.Effects holds None when DecideDropTarget refused the target, so no removal
			    // happens then and sourceIndex stays -1.
			    if ((e.Effects & DragDropEffects.Move) != 0)
			    {
					sourceIndex = DragDropUtilities.RemoveItemFromItemsControl(sourceItemsControl, data);
			    }
				
				// The following code performs the final inserting of an item
				// that was dropped within another item
				// When source index is larger than target index
				if (sourceIndex != -1 && ((sourceItemsControl == targetItemsControl) && (sourceIndex < this.insertionIndex)))
				{
				    this.insertionIndex--;
				}
				
				DragDropUtilities.InsertItemInItemsControl(targetItemsControl, data, this.insertionIndex);
				
				// A TreeViewItem target means the item now lives inside that folder; dropping on
				// the bare tree makes it a root item with no parent.
				RecipeTreeComposite droppedItem = (RecipeTreeComposite)data;
				if (targetItemsControl is TreeViewItem)
				{
					TreeViewItem parentTreeViewItem = (TreeViewItem)targetItemsControl;
					parentTreeViewItem.IsExpanded = true;
					
					// sounds like a lot of db code, but it'll really only affect one record.
					droppedItem.Parent = (RecipeTreeComposite)parentTreeViewItem.DataContext;
				}
				else
				{
					droppedItem.Parent = null;
				}
				
				// Writes the changed parent for this one item to the database.
				RecipeDAO.UpdateComponentParent(droppedItem);
			}

			e.Handled = true;
		}
		
		/// <summary>
		/// Reads the data and marks the event handled; leaving a target changes no drag state.
		/// </summary>
		void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
		{
			e.Data.GetData(format.Name);
			e.Handled = true;
		}
		
		/// <summary>
		/// Walks upward from the target through Parent links; meeting the dragged folder means the
		/// target is that folder or one of its descendants. Example: dragging A onto A/B/C visits
		/// C, B, then A and returns true.
		/// </summary>
		private bool IsDropNodeInDragNodeChildTree(RecipeFolder draggedFolder)
		{
			for (RecipeTreeComposite node = targetItemsControl.DataContext as RecipeTreeComposite; node != null; node = node.Parent)
			{
				if (draggedFolder == node)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Sets targetItemContainer and insertionIndex for the current pointer and sets Effects to
		/// None on refusal. Refusals, checked in order: any tree target in a range view mode, a
		/// recipe over the tree root, a folder over itself or a descendant, and data whose type the
		/// target's ItemsSource does not accept.
		/// </summary>
		private void DecideDropTarget(DragEventArgs e)
		{
			if (targetItemsControl != null)
			{
				int targetItemsControlCount = targetItemsControl.Items.Count;
				object draggedItem = e.Data.GetData(format.Name);
				
				// range views are built for you, so nothing can be dropped into the tree
				if (SelectedRecipeViewMode.IsRange())
				{
					if (targetItemsControl is TreeView || targetItemsControl is TreeViewItem)
					{
						targetItemContainer = null;
						insertionIndex = -1;
						e.Effects = DragDropEffects.None;
						return;
					}
				}
				
				// recipes can't be dropped on the root of the tree
				if (targetItemsControl is TreeView && draggedItem is RecipeItem)
				{
					targetItemContainer = null;
					insertionIndex = -1;
					e.Effects = DragDropEffects.None;
					return;
				}
				
				// a folder can't be dropped into one of its own children
				if (draggedItem is RecipeFolder && targetItemsControl.DataContext is RecipeFolder && IsDropNodeInDragNodeChildTree((RecipeFolder)draggedItem))
				{
					targetItemContainer = null;
					insertionIndex = -1;
					e.Effects = DragDropEffects.None;
					return;
				}
				
				if (DragDropUtilities.IsDropDataTypeAllowed(draggedItem, targetItemsControl.ItemsSource))
				{
					if (targetItemsControlCount > 0)
					{
						// Orientation is read from the first container only and assumed for the
						// whole list.
						hasVerticalOrientation = DragDropUtilities.HasVerticalOrientation(targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
						targetItemContainer = targetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource) as FrameworkElement;
						
						if (targetItemContainer != null)
						{
							Point positionRelativeToItemContainer = e.GetPosition(targetItemContainer);
							isInFirstHalf = DragDropUtilities.IsInFirstHalf(targetItemContainer, positionRelativeToItemContainer, hasVerticalOrientation);
							// Example: the pointer in the lower half of the item at index 2 in a
							// vertical list gives insertion index 3; in its upper half, index 2.
							insertionIndex = targetItemsControl.ItemContainerGenerator.IndexFromContainer(targetItemContainer);
							
							if (!isInFirstHalf)
							{
								insertionIndex++;
							}
						}
						else
						{
							// dropped below the last item, so add it to the end
							targetItemContainer = targetItemsControl.ItemContainerGenerator.ContainerFromIndex(targetItemsControlCount - 1) as FrameworkElement;
							// The pointer is past every item, so the index equals the item count
							// and the item is appended.
							isInFirstHalf = false;
							insertionIndex = targetItemsControlCount;
						}
					}
					else
					{
						// An empty target that accepts the type takes the item at index 0.
						targetItemContainer = null;
						insertionIndex = 0;
					}
				}
				else
				{
					targetItemContainer = null;
					insertionIndex = -1;
					e.Effects = DragDropEffects.None;
				}
			}
		}
		
        /// <summary>
        /// Turns whatever was dropped on the calendar into a meal-plan component, stores it as
        /// CalendarDropItem and opens the meal editor for the drop date, where the user picks the
        /// meal it joins. Unrecognised data leaves CalendarDropItem null and opens nothing.
        /// </summary>
        private void mealPlanCalendar_ObjectDropped(object sender, ObjectDroppedEventArgs e)
		{
			CalendarDropItem = null;
			
			object data = e.Data.GetData(format.Name);
			if (data is RecipeItem)
			{
				RecipeItem recipeItem = (RecipeItem)data;
				PlannedRecipe plannedRecipe = new PlannedRecipe();
				plannedRecipe.ID = recipeItem.ID;
				plannedRecipe.Name = recipeItem.Text;
				// Servings are read from the recipe row so the meal can take them as its default
				// when the recipe is added.
				plannedRecipe.Servings = (double?)CommonDAO.LookupSingleValue("select servings from recipes where recipe_id = ?", plannedRecipe.ID);
				CalendarDropItem = plannedRecipe;
			}
			else if (data is Ingredient)
			{
				CalendarDropItem = new PlannedNonRecipeFood((Ingredient)data);
			}
			else if (data is SelectItem<string>)
			{
				SelectItem<string> selectItem = (SelectItem<string>)data;
				Restaurant restaurant = new Restaurant();
				restaurant.ID = selectItem.Value;
				restaurant.Name = selectItem.Label;
				CalendarDropItem = restaurant;
			}	
			else if (data is RecipeSearchResult) 
			{
				RecipeSearchResult recipeSearchResult = (RecipeSearchResult)data;
				PlannedRecipe plannedRecipe = new PlannedRecipe();
				plannedRecipe.ID = recipeSearchResult.Recipe.ID;
				plannedRecipe.Name = recipeSearchResult.Recipe.Name;
				plannedRecipe.Servings = (double?)CommonDAO.LookupSingleValue("select servings from recipes where recipe_id = ?", plannedRecipe.ID);
				CalendarDropItem = plannedRecipe;
			}
			
			if (CalendarDropItem != null)
			{
				ShowMealPlanEditor(e.DropDate);
			}
		}
		
		/// <summary>
		/// Loads the editable meals for the date into the popup's data context, sets the date so
		/// the header updates, then opens the popup. Saving later relies on both that context and
		/// this date.
		/// </summary>
		private void ShowMealPlanEditor(DateTime date)
		{
			mealPlanEditorPopup.DataContext = MealPlanDAO.GetEditorMealPlan(date);
			MealPlanEditorDate = date;
			CommonUtility.OpenPopupNonTopmost(mealPlanEditorPopup);
			
			mealPlanEditorPopupSaveButton.Focus(); // just something to set the focus to to clear out the ui
		}
		
		/// <summary>
		/// Formats as weekday name, abbreviated month and day number; null when no date is set.
		/// </summary>
		public string MealPlanEditorHeader
		{
			get
			{
				String header = null;
				if (MealPlanEditorDate.HasValue)
				{
					header = "Meal Plan for " + MealPlanEditorDate.Value.Date.ToString("dddd, MMM d");
				}
				return header;
			}
		}
		
		public String MealPlanEditorSubheader
		{
			get
			{
				String subheader = null;
				if (CalendarDropItem != null)
				{
					subheader = "Adding " + CalendarDropItem.ComponentText;
				}
				return subheader;
			}
		}
		
		public bool MealComponentBeingAdded
		{
			get 
            { 
				return CalendarDropItem != null;
			}
        }
		
		/// <summary>
		/// Needs both ends of the calendar selection. It checks the saved shopping list and asks
		/// before continuing only when that list has unfinished entries and none completed; an
		/// empty list, or one with any completed entry, goes straight to a new shopping list page
		/// for the selected range.
		/// </summary>
		private void goShoppingMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (mealPlanCalendar.SelectionStart.HasValue)
			{
				if (mealPlanCalendar.SelectionEnd.HasValue)
				{
					ShoppingListPageState savedState = ShoppingListDAO.GetSavedShoppingList();
					bool hasCompleted = false;
					bool hasIncomplete = false;
					// Each loop stops early once both kinds of entry have been seen.
					foreach (ShoppingListEntry entry in savedState.Store1.Entries)
					{
						if (entry.IsCompleted)
						{
							hasCompleted = true;
						}
						else
						{
							hasIncomplete = true;
						}
						if (hasCompleted && hasIncomplete)
						{
							break;
						}
					}
					foreach (ShoppingListEntry entry in savedState.Store2.Entries)
					{
						if (entry.IsCompleted)
						{
							hasCompleted = true;
						}
						else
						{
							hasIncomplete = true;
						}
						if (hasCompleted && hasIncomplete)
						{
							break;
						}
					}
					
					bool goShopping = true;
					if (hasIncomplete && !hasCompleted)
					{
						goShopping = false;
						if (DialogUtility.Show("Shopping List", "Start a New Shopping List?", "You are about to clear your current shopping list and start a new one with the recipes you've selected.  Are you sure you want to do this?", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None) == DialogUtility.DialogResult.Yes)
						{
							goShopping = true;
						}
					}
					if (goShopping)
					{
						ShoppingListPage shoppingListPage = new ShoppingListPage(mealPlanCalendar.SelectionStart.Value, mealPlanCalendar.SelectionEnd.Value);
						NavigationService.Navigate(shoppingListPage);
					}
				}
			}
		}

		/// <summary>
		/// Deletes the selected appointment after confirmation, choosing the DAO call by its tag
		/// type, and removes it from the calendar only if the database delete succeeded. Events
		/// linked from the external calendar are never deleted here; the user is told to delete
		/// them at their source.
		/// </summary>
		private void deleteSelectedAppointment()
		{
			Appointment appointment = mealPlanCalendar.SelectedAppointment;
			if (appointment.Tag is PlannedMeal)
			{
				PlannedMeal plannedMeal = (PlannedMeal)appointment.Tag;
				if (DialogUtility.Show("Remove Planned Meal", "Remove " + plannedMeal.CalendarText, "Are you sure you want to remove this meal from your meal plan?", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None) == DialogUtility.DialogResult.Yes)
				{
					if (MealPlanDAO.DeleteMealPlan(appointment.AppointmentID))
					{
						mealPlanCalendar.RemoveAppointmentAndRebuild(appointment);
					}
				}
			}
			else if (appointment.Tag is CalendarEvent)
			{
				CalendarEvent mealPlanEvent = (CalendarEvent)appointment.Tag;
				if (StringUtils.IsNotEmpty(mealPlanEvent.ExternalEventID))
				{
					String providerName = ExternalCalendarUtility.CalendarProviderName;
					DialogUtility.ShowError("Cannot Delete " + providerName + " Event", "Cannot Delete " + providerName + " Event", "You cannot delete '" + mealPlanEvent.Text + "' from your meal plan calendar because it is linked from your " + providerName + " calendar.\n\nPlease delete it from " + providerName + " and then it will disappear from your meal plan.");
				}
				else if (DialogUtility.Show("Remove Event", "Remove " + mealPlanEvent.Text, "Are you sure you want to remove this event from your meal plan?", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None) == DialogUtility.DialogResult.Yes)
				{
					if (CalendarDAO.DeleteEvent(appointment.AppointmentID))
					{
						mealPlanCalendar.RemoveAppointmentAndRebuild(appointment);
					}
				}
			}
			else
			{
				DialogUtility.ShowInfo("Not quite sure what to do with an appointment of type " + appointment.Tag.GetType().Name);
			}
		}
		
		private void deleteAppointment_Click(object sender, RoutedEventArgs e)
		{
			deleteSelectedAppointment();
		}
		
		/// <summary>
		/// Delete acts only when an appointment is selected.
		/// </summary>
		private void mealPlanCalendar_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete && mealPlanCalendar.SelectedAppointment != null)
			{
				deleteSelectedAppointment();
			}
		}

		/// <summary>
		/// Places the pending CalendarDropItem into the meal whose link was clicked. A recipe also
		/// fills the meal's servings when none are set and brings its side dishes along as extra
		/// components: recipe sides become planned recipes, ingredient sides become non-recipe food
		/// with the side's amount and unit. Non-recipe food gets an amount of one. The pending item
		/// is then cleared, which ends the 'Adding' state.
		/// </summary>
		private void addComponentToMealPlanHyperlink_Click(object sender, RoutedEventArgs e)
		{
			Hyperlink hLink = (Hyperlink)sender;
			if (!MealComponentBeingAdded) return;
			
			MealPlanMeal meal = (MealPlanMeal)hLink.DataContext;
			if (meal != null)
			{
				MealPlanComponent component = CalendarDropItem;
				meal.Components.Add(component);
				
				if (component is PlannedRecipe)
				{
					PlannedRecipe plannedRecipe = (PlannedRecipe)component;
					
					if (meal.Servings == null)
					{
						meal.Servings = plannedRecipe.Servings;
					}
		
					// add the sides
					ObservableCollection<RecipeSideDish> sides = RecipeSideDishDAO.GetSideDishes(plannedRecipe.ID);
					foreach (RecipeSideDish side in sides)
					{
						if (side.IsRecipe)
						{
							PlannedRecipe sidePlannedRecipe = new PlannedRecipe();
							sidePlannedRecipe.ID = side.SideRecipeID;
							sidePlannedRecipe.Name = side.Name;
							meal.Components.Add(sidePlannedRecipe);
						}
						else if (side.IsIngredient)
						{
							PlannedNonRecipeFood sidePlannedNonRecipeFood = new PlannedNonRecipeFood();
							sidePlannedNonRecipeFood.IngredientID = side.SideIngredientID;
							sidePlannedNonRecipeFood.IngredientName = side.Name;
							sidePlannedNonRecipeFood.Amount = side.Amount.Copy();
							sidePlannedNonRecipeFood.UomID = side.UomID;
							sidePlannedNonRecipeFood.Uom = side.Uom;
							meal.Components.Add(sidePlannedNonRecipeFood);
						}
					}					
				}
				else if (component is PlannedNonRecipeFood)
				{
					((PlannedNonRecipeFood)component).Amount = new Quantity("1");
				}
			}
			
			CalendarDropItem = null;
			
			// give the ui something else to focus on
			mealPlanEditorPopupSaveButton.Focus();
		}
		
		/// <summary>
		/// Writes the popup's meals for the editor date; the popup closes and the calendar reloads
		/// only if saving succeeds, so a failed save keeps the edits on screen.
		/// </summary>
		private void mealPlanEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
		{
			if (MealPlanDAO.SaveMealPlan((ObservableCollection<MealPlanMeal>)mealPlanEditorPopup.DataContext, MealPlanEditorDate.Value)) 
			{
				mealPlanEditorPopup.IsOpen = false;
				RefreshCalendar(false);
			}
		}
		
		/// <summary>
		/// Discards edits by closing; the meals are loaded from the database again the next time
		/// the editor opens.
		/// </summary>
		private void mealPlanEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
		{
			mealPlanEditorPopup.IsOpen = false;
			CalendarDropItem = null;
			MealPlanEditorDate = null;
		}
		
		/// <summary>
		/// Removes the component from the list it is shown in within the editor; nothing reaches
		/// the database until the meal plan is saved.
		/// </summary>
		private void deleteMealComponentIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			MealPlanComponent component = (MealPlanComponent)((Image)sender).DataContext;
			((ObservableCollection<MealPlanComponent>)CommonUtility.FindAncestor<ItemsControl>((DependencyObject)e.OriginalSource).ItemsSource).Remove(component);
		}
		
		/// <summary>
		/// Opens the view page of a recipe double-clicked with the left button; folders are
		/// ignored.
		/// </summary>
		private void recipeTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				// it's in this if statement just in case they put it in edit mode
				TreeViewItem treeViewItem = CommonUtility.FindAncestor<TreeViewItem>((DependencyObject)e.OriginalSource);
				if (treeViewItem != null && treeViewItem.DataContext is RecipeItem)
				{
					_editingRecipeItem = (RecipeItem)treeViewItem.DataContext;
					ViewRecipe(_editingRecipeItem.ID);
				}
			}
		}
		
		/// <summary>
		/// Chooses where a new folder or recipe goes in the tree: into the selected folder, beside
		/// a selected recipe under its parent, or, with nothing selected, at the root or into the
		/// root node whose ID is null. Insertion keeps alphabetical order and selects the new node.
		/// </summary>
		private void AddRecipeCompoiteToUI(RecipeTreeComposite composite)
		{
			RecipeTreeComposite targetFolder = null;
			
			if (recipeTreeView.SelectedItem != null)
			{
				if (recipeTreeView.SelectedItem is RecipeFolder)
				{
					targetFolder = (RecipeTreeComposite)recipeTreeView.SelectedItem;
				}
				else if (recipeTreeView.SelectedItem is RecipeItem)
				{
					targetFolder = ((RecipeItem)recipeTreeView.SelectedItem).Parent;
				}
			} 
			// no recipe tree found, but we want to add to the root level
			else if (composite is RecipeFolder)
			{
				RecipeRootNodes.Add(composite);
			}
			// no recipe tree found, but we want to add a recipe
			else if (composite is RecipeItem)
			{
				// so let's find the empty folder, if it exists
				foreach (RecipeTreeComposite rootNode in RecipeRootNodes)
				{
					if (rootNode.ID == null) // need to make sure we find empty folder, if it exists
					{
						targetFolder = rootNode;
						break;
					}
				}
			}
			
			if (targetFolder == null)
			{
				AddAlphabetically(RecipeRootNodes, composite);
                composite.IsSelected = true;
			}
			else
			{
				composite.Parent = targetFolder;
                composite.IsSelected = true;
				AddAlphabetically(targetFolder.Children, composite);
				
				// open up the parent if it's closed.
				targetFolder.IsExpanded = true;
			}
			
			// the function below only works if the tree view item exists (ie more than the root node)
			TreeViewItem newNode = (TreeViewItem)recipeTreeView.ItemContainerGenerator.ContainerFromItem(composite);
			if (newNode != null) 
			{
				newNode.BringIntoView();
			}
		}
		
		/// <summary>
		/// Inserts before the first item whose text is not smaller, using string.CompareTo, which
		/// compares culture-sensitively. Example: inserting 'Cake' into 'Apple', 'Fish' passes
		/// Apple and stops at Fish, giving index 1; an equal text goes before the existing one.
		/// </summary>
		private void AddAlphabetically(ObservableCollection<RecipeTreeComposite> list, RecipeTreeComposite item)
		{
			int insertAt = 0;
			foreach (RecipeTreeComposite composite in list)
			{
				if (item.Text.CompareTo(composite.Text) <= 0)
				{
					break;
				}
				insertAt++;
			}
			list.Insert(insertAt, item);
		}
		
		/// <summary>
		/// Saves the edited folder or recipe. A composite without an ID is new: it is put into the
		/// tree first, then created in the database; one with an ID is renamed. A new recipe then
		/// opens in the recipe editor, reading its ID after creation.
		/// </summary>
		private void recipeEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
		{
			CommonUtility.UpdateAllDataBindings(this);
			RecipeTreeComposite composite = (RecipeTreeComposite)recipeEditorPopup.DataContext;

			// add the new folder/recipe to the tree
			bool insert = false;
			if (StringUtils.IsEmpty(composite.ID))
			{
				insert = true;
				AddRecipeCompoiteToUI(composite);
			}

			bool saveSuccess = false;

			// insert the guy into the db
			if (composite is RecipeItem)
			{
				RecipeItem recipeItem = (RecipeItem)composite;
				saveSuccess = insert ? RecipeDAO.CreateRecipe(recipeItem) : RecipeDAO.RenameRecipe(recipeItem);
			}
			else if (composite is RecipeCategory)
			{
				RecipeCategory recipeCategory = (RecipeCategory)composite;
				saveSuccess = insert ? RecipeDAO.CreateCategory(recipeCategory) : RecipeDAO.RenameCategory(recipeCategory);
			}
			else if (composite is RecipeSource)
			{
				RecipeSource recipeSource = (RecipeSource)composite;
				saveSuccess = insert ? RecipeDAO.CreateSource(recipeSource) : RecipeDAO.RenameSource(recipeSource);
			}

			// On failure the popup stays open for another try.
			if (saveSuccess)
			{
				// close the popup
				recipeEditorPopup.IsOpen = false;

				// open the recipe editor screen, if it's a recipe
				if (insert && composite is RecipeItem)
				{
					RecipeEditPage recipePage = new RecipeEditPage(((RecipeItem)composite).ID);
					NavigationService.Navigate(recipePage);
				}
			}
		}

		private void recipeEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
		{
			CommonUtility.UpdateAllDataBindings(this);
			RecipeTreeComposite composite = (RecipeTreeComposite)recipeEditorPopup.DataContext;
			if (composite != null)
			{
				composite.CancelEdit();
			}
			
			recipeEditorPopup.IsOpen = false;
		}

		/// <summary>
		/// Edit and print are offered only for recipes; rename and delete accept any tree node.
		/// </summary>
		private void editRecipeElement_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = recipeTreeView.SelectedItem != null && recipeTreeView.SelectedItem is RecipeItem;
			e.Handled = true;
		}

		private void editRecipeElement_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (recipeTreeView.SelectedItem is RecipeItem)
			{
				String recipeID = ((RecipeItem)recipeTreeView.SelectedItem).ID;
				if (StringUtils.IsNotEmpty(recipeID))
				{
					ViewRecipe(recipeID);
				}
			}
			
			e.Handled = true;
		}
		
		private void printRecipeElement_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = recipeTreeView.SelectedItem != null && recipeTreeView.SelectedItem is RecipeItem;
			e.Handled = true;
		}

		/// <summary>
		/// Loads the full recipe from the database and hands it to RecipePrinter.
		/// </summary>
		private void printRecipeElement_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (recipeTreeView.SelectedItem is RecipeItem)
			{
				Recipe recipe = RecipeDAO.GetRecipe(((RecipeItem)recipeTreeView.SelectedItem).ID);
				RecipePrinter printer = new RecipePrinter();
				printer.Print(recipe);
			}
			
			e.Handled = true;
		}
		
		private void renameRecipeElement_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = recipeTreeView.SelectedItem != null && recipeTreeView.SelectedItem is RecipeTreeComposite;
			e.Handled = true;
		}

		private void renameRecipeElement_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (recipeTreeView.SelectedItem is RecipeTreeComposite)
			{
				RecipeTreeComposite composite = (RecipeTreeComposite) recipeTreeView.SelectedItem;
				showRecipePopup(composite);
			}
			
			e.Handled = true;
		}
		
		private void deleteRecipeElement_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = recipeTreeView.SelectedItem != null && recipeTreeView.SelectedItem is RecipeTreeComposite;
			e.Handled = true;
		}

		private void deleteRecipeElement_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (recipeTreeView.SelectedItem is RecipeTreeComposite)
			{
				RecipeTreeComposite composite = (RecipeTreeComposite) recipeTreeView.SelectedItem;
				DeleteRecipeElement(composite);
			}
			
			e.Handled = true;
		}
		
		
		/// <summary>
		/// Creates a folder of the type matching the current view mode; in other modes the click
		/// does nothing.
		/// </summary>
		private void recipeTreeViewContextMenuNewFolderMenuItem_Click(object sender, RoutedEventArgs e)
		{
		
			if (SelectedRecipeViewMode == RecipeViewMode.Category)
			{
				showRecipePopup(new RecipeCategory());
			}
			else if (SelectedRecipeViewMode == RecipeViewMode.Source)
			{
				showRecipePopup(new RecipeSource());
			}
			
		}
		
		private void recipeTreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// This preview event is here for sole purpose of making sure
			// that mouse right click event sets as selected the appropriate item,
			// which then becomes useful in context menu related situations and beyond.
			TreeViewItem treeViewItem = CommonUtility.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (treeViewItem != null)
            {
				// Finally get to selecting the darn control
                treeViewItem.IsSelected = true;
            }
            else
            {
				// Right click outside of treeViewItem.  This way
				// we don't have to make sure at all that the right click
				// happens only on treeViewItems.

                // First check if there is a selected item.
                if (recipeTreeView.SelectedItem != null)
                {
					// Set it unselected.
                    ((RecipeTreeComposite)recipeTreeView.SelectedItem).IsSelected = false;
                }
            }
		}
		
		#endregion
		
		
		/// <summary>
		/// Called after navigation back to this page; pages that can change recipes or the
		/// ingredient list trigger a reload of the affected lists, and the recipe tree keeps its
		/// expansion and selection through BuildRecipeView.
		/// </summary>
		public void Navigated(object sender, NavigationEventArgs e, object fromPage)
		{
			if (fromPage is RecipeViewPage || fromPage is SetupLovsPage || fromPage is ImportRecipeFromWebsitePage || fromPage is RecipeWebScraperPage)
			{
				BuildRecipeView();
				BuildNonRecipeFood();
			}
			else if (fromPage is IngredientCatalogPageFunction)
			{
				BuildNonRecipeFood();
			}
		}
		
		/// <summary>
		/// Depth-first search for a node of type T by ID, checking each node before its children.
		/// Two empty IDs count as a match, so an empty id returns the first T node whose ID is also
		/// empty.
		/// </summary>
		private RecipeTreeComposite FindNodeWithID<T>(ObservableCollection<RecipeTreeComposite> nodes, String id)
		{
			if (nodes != null)
			{
				foreach (RecipeTreeComposite node in nodes)
				{
					if (node is T)
					{
						if (StringUtils.IsEmpty(node.ID) && StringUtils.IsEmpty(id))
						{
							return node;
						}
						else if (StringUtils.IsNotEmpty(node.ID) && node.ID == id)
						{
							return node;
						}
					}
					if (node.Children != null)
					{
						RecipeTreeComposite found = FindNodeWithID<T>(node.Children, id);
						if (found != null)
						{
							return found;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Replaces the recipe's tooltip with the quick-view popup and marks the tooltip event
		/// handled.
		/// </summary>
		private void recipe_ToolTipOpening(object sender, ToolTipEventArgs e)
		{
			// for whatever reason, e.OriginalSource might show up as the FrameworkElement, but we only want the stackpanel as a sender, since it has a tooltip
			if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is RecipeItem)
			{
				RecipeItem recipeItem = (RecipeItem)((FrameworkElement)sender).DataContext;
				this.recipeQuickViewShowHelper(recipeItem.ID);
				
				e.Handled = true;
			}
		}
		
		// doing popup stuff, because clicking anywhere dismisses a ToolTip
		private void recipeQuickViewShowHelper(String recipeID)
		{
			// Reuses the drag fields for the window and start position; the popup closes once the
			// mouse moves past the same threshold a drag uses.
			topWindow = Window.GetWindow(this);
			initialMousePosition = Mouse.GetPosition(topWindow);
			topWindow.PreviewMouseMove += topWindow_PreviewMouseMove;
			
			// Source and category are fetched in full only when the recipe holds IDs for them.
			Recipe recipe = RecipeDAO.GetRecipe(recipeID);
			if (StringUtils.IsNotEmpty(recipe.SourceID))
			{
				recipe.Source = RecipeDAO.GetFullSource(recipe.SourceID);
			}
			if (StringUtils.IsNotEmpty(recipe.CategoryID))
			{
				recipe.Category = RecipeDAO.GetFullCategory(recipe.CategoryID);
			}
			
			if (recipeQuickViewPopup == null)
			{
				recipeQuickViewPopup = (Popup)Application.Current.FindResource("recipeQuickViewPopup");
			}
			recipeQuickViewPopup.DataContext = recipe;
			CommonUtility.OpenPopupNonTopmost(recipeQuickViewPopup);
		}
		
		/// <summary>
		/// Unsubscribes itself as it closes the popup, so the handler does not keep running after
		/// the quick view is gone.
		/// </summary>
		private void topWindow_PreviewMouseMove(object sender, MouseEventArgs e) 
		{ 	
            if (DragDropUtilities.IsDragMovementBigEnough(this.initialMousePosition, e.GetPosition(topWindow))) 
            { 
                topWindow.PreviewMouseMove -= topWindow_PreviewMouseMove;
				recipeQuickViewPopup.IsOpen = false;
			} 
		} 

		private void recipeSearchResult_ToolTipOpening(object sender, ToolTipEventArgs e)
		{
			// for whatever reason, e.OriginalSource might show up as the FrameworkElement, but we only want the stackpanel as a sender, since it has a tooltip
			if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is RecipeSearchResult)
			{
				RecipeSearchResult recipeSearchResult = (RecipeSearchResult)((FrameworkElement)sender).DataContext;
				this.recipeQuickViewShowHelper(recipeSearchResult.Recipe.ID);
				
				e.Handled = true;
			}
		}			

		/// <summary>
		/// Rebuilds the tree's context menu from scratch on every opening to fit the selection and
		/// view mode: recipe-only actions, a new-folder item in Category or Source mode, then
		/// delete, rename and a View By submenu.
		/// </summary>
		private void recipeTreeView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			ContextMenu contextMenu = ((FrameworkElement)sender).ContextMenu;
			contextMenu.Items.Clear();
			
			// add open recipe
			if (recipeTreeView.SelectedItem is RecipeItem)
			{
				MenuItem openMenuItem = new MenuItem();
				openMenuItem.Command = CommandLibrary.Edit;
				openMenuItem.CommandBindings.Add(this.editRecipeCommandBinding);
				openMenuItem.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/CyteRo;component/ui/images/pencil.png")) };
				contextMenu.Items.Add(openMenuItem);
				
				MenuItem printMenuItem = new MenuItem();
				printMenuItem.Command = ApplicationCommands.Print;
				printMenuItem.CommandBindings.Add(this.printRecipeCommandBinding);
				printMenuItem.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/CyteRo;component/ui/images/printer.png")) };
				contextMenu.Items.Add(printMenuItem);
				
				MenuItem exportMenuItem = new MenuItem();
				exportMenuItem.Header = "Export";
				exportMenuItem.Click += exportMenuItem_Click;
				contextMenu.Items.Add(exportMenuItem);
				
				contextMenu.Items.Add(new Separator());
			}
			
			// add new folder
			String newFolderMenuItemHeaderText = null;
			switch (SelectedRecipeViewMode)
			{
				case RecipeViewMode.Category:
					newFolderMenuItemHeaderText = "New Category Folder";
					break;
				case RecipeViewMode.Source:
					newFolderMenuItemHeaderText = "New Source Folder";
					break;
				default:
					break;
			}
			if (StringUtils.IsNotEmpty(newFolderMenuItemHeaderText))
			{
				MenuItem newFolderMenuItem = new MenuItem();
				newFolderMenuItem.Header = newFolderMenuItemHeaderText;
				newFolderMenuItem.Click += new RoutedEventHandler(recipeTreeViewContextMenuNewFolderMenuItem_Click);
				contextMenu.Items.Add(newFolderMenuItem);
				
				contextMenu.Items.Add(new Separator());
			}
			
			// add delete recipe
			MenuItem deleteMenuItem = new MenuItem();
			deleteMenuItem.Command = ApplicationCommands.Delete;
			deleteMenuItem.CommandBindings.Add(this.deleteRecipeCommandBinding);
			deleteMenuItem.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/CyteRo;component/ui/images/bin.png")) };
			contextMenu.Items.Add(deleteMenuItem);
			
			// add rename
			MenuItem renameMenuItem = new MenuItem();
			renameMenuItem.Command = CommandLibrary.Rename;
			renameMenuItem.CommandBindings.Add(this.renameRecipeCommandBinding);
			contextMenu.Items.Add(renameMenuItem);
			
			contextMenu.Items.Add(new Separator());
			
			// add recipe view modes
			MenuItem viewByMenuItem = new MenuItem();
            viewByMenuItem.Header = "View By";
            contextMenu.Items.Add(viewByMenuItem);
            AddViewByMenuItems(viewByMenuItem);
		}
		
		private void exportMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (recipeTreeView.SelectedItem is RecipeItem)
			{
				CyteRo.source.recipe.export.RecipeFileExporter.ExportRecipe(RecipeDAO.GetRecipe(((RecipeItem)recipeTreeView.SelectedItem).ID));
			}
		}
		
		private void AddViewByMenuItems(MenuItem parent)
		{
            foreach (RecipeViewMode recipeViewModeValue in Enum.GetValues(typeof(RecipeViewMode)))
            {
                // None is RecipeDAO's "no folder names" mode, not a way to view the tree.
                if (recipeViewModeValue == RecipeViewMode.None)
                {
                    continue;
                }

                MenuItem recipeViewModeMenuItem = new MenuItem();
                recipeViewModeMenuItem.Header = recipeViewModeValue.DisplayName();
                recipeViewModeMenuItem.Click += new RoutedEventHandler(viewByMenuItem_Click);
                parent.Items.Add(recipeViewModeMenuItem);
            }
        }
        
		
		/// <summary>
		/// Finds the mode whose display name equals the clicked header; the property setter ignores
		/// the mode already in use.
		/// </summary>
		private void viewByMenuItem_Click(object sender, RoutedEventArgs e)
		{
			MenuItem menuItem = (MenuItem)sender;
			foreach (RecipeViewMode recipeViewModeValue in Enum.GetValues(typeof(RecipeViewMode)))
			{
				if (StringUtils.Equals((string)menuItem.Header, recipeViewModeValue.DisplayName()))
				{
					this.SelectedRecipeViewMode = recipeViewModeValue;
					break;
				}
			}
			
			e.Handled = true;
		}

		
		/// <summary>
		/// Toggles the meal's note. An empty note is filled with the 'Enter a note here' prompt,
		/// focused and selected so typing replaces it; a note still equal to that prompt is cleared
		/// again. Example: one click shows the prompt, and a second click without typing hides it
		/// and resets the note to null.
		/// </summary>
		private void addMealNoteImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			MealPlanMeal meal = (MealPlanMeal)CommonUtility.GetItemFromContainer((DependencyObject)e.OriginalSource);
			if (meal != null)
			{
				meal.IsNoteVisible = !meal.IsNoteVisible;
				
				if (StringUtils.IsEmpty(meal.Note))
				{
					meal.Note = "Enter a note here";
					TextBox textBox = (TextBox)CommonUtility.GetTemplatedControl(mealPlanMealsItemsControl, meal, "notesTextBox");
					if (textBox != null && textBox.Focus())
					{
						textBox.SelectAll();
					}
				}
				else if (StringUtils.Equals(meal.Note, "Enter a note here"))
				{
					meal.Note = null;
				}
			}
		}
		
		private void renameRestaurant_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = restaurantListBox.SelectedItem != null;
			e.Handled = true;
		}

		/// <summary>
		/// Keeps the current label in OriginalLabel so Escape or lost focus can restore it.
		/// </summary>
		private void renameRestaurant_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (restaurantListBox.SelectedItem is SelectItem<string>)
			{
				SelectItem<string> selectItem = (SelectItem<string>) restaurantListBox.SelectedItem;
				selectItem.OriginalLabel = selectItem.Label;
				selectItem.IsInEditMode = true;
				
				TextBox textBox = (TextBox)CommonUtility.GetTemplatedControl(restaurantListBox, selectItem, "labelTextBox");
				textBox.Focus();
				textBox.SelectAll();
			}
			
			e.Handled = true;
		}
		
		private void deleteRestaurant_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = restaurantListBox.SelectedItem != null;
			e.Handled = true;
		}

		/// <summary>
		/// Removes the restaurant from the list only after the database delete succeeds, then
		/// reloads the calendar's appointments.
		/// </summary>
		private void deleteRestaurant_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			if (restaurantListBox.SelectedItem is SelectItem<string>)
			{
				SelectItem<string> selectItem = (SelectItem<string>) restaurantListBox.SelectedItem;
				
				if (DialogUtility.Show("Delete Restaurant", "Are you sure you want to delete " + selectItem.Label + "?", "This action cannot be undone.", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes)
				{
					if (RestaurantDAO.DeleteRestaurant(selectItem.Value))
					{
						Restaurants.Remove(selectItem);
						RefreshCalendar(false);
					}
				}
			}
			
			e.Handled = true;
		}
		
		private void mealPlanCalendar_ViewModeChanged(object sender, EventArgs e)
		{
			RefreshCalendar(false);
		}

		private void mealPlanCalendarCopy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}

		private void mealPlanCalendarCopy_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			e.Handled = true;
		}
		
		/// <summary>
		/// Prints the selected range as a list using date parts only; both ends of the selection
		/// are required.
		/// </summary>
		private void printMealPlanMenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (mealPlanCalendar.SelectionStart.HasValue)
			{
				if (mealPlanCalendar.SelectionEnd.HasValue)
				{
					MealPlanPrinter printer = new MealPlanPrinter();
					printer.PrintAsList(mealPlanCalendar.SelectionStart.Value.Date, mealPlanCalendar.SelectionEnd.Value.Date);
				}
			}
		}
		
		private void viewMealPlanMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ShowMealPlanEditor(mealPlanCalendar.SelectionEnd.Value.Date);
		}
		
		#region events
		
		private void newEventHyperlink_Click(object sender, RoutedEventArgs e)
		{
			showEventEditorPopup(new CalendarEvent());
		}
		
		/// <summary>
		/// Event editor counterpart of showRecipePopup: the event saves its state before the popup
		/// opens, so Cancel can revert an existing event.
		/// </summary>
		private void showEventEditorPopup(CalendarEvent mealPlanEvent)
		{
			eventEditorPopup.DataContext = mealPlanEvent;
			mealPlanEvent.SaveStateForEdit();
			CommonUtility.OpenPopupNonTopmost(eventEditorPopup);
			
			eventEditorPopupNameTextBox.Focus();
		}
		
		/// <summary>
		/// Closes the popup only after a successful save, reloading appointments first so the saved
		/// event appears.
		/// </summary>
		private void eventEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
		{
			CommonUtility.UpdateAllDataBindings(this);
			if (CalendarDAO.SaveEvent((CalendarEvent)eventEditorPopup.DataContext)) 
			{
				// refresh the calendar, to ensure new/modified record shows up
				RefreshCalendar(false);
				
				eventEditorPopup.IsOpen = false;
			}
		}
		
		/// <summary>
		/// Only events with an ID are reverted; a new event is discarded by closing.
		/// </summary>
		private void eventEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
		{
			CommonUtility.UpdateAllDataBindings(this);
			CalendarEvent mealPlanEvent = (CalendarEvent)eventEditorPopup.DataContext;
			if (StringUtils.IsNotEmpty(mealPlanEvent.ID))
			{
				mealPlanEvent.RevertChanges();
			}
			eventEditorPopup.IsOpen = false;
		}
		
		/// <summary>
		/// Pre-fills a new event with the calendar's selected start and end.
		/// </summary>
		private void createEventMenuItem_Click(object sender, RoutedEventArgs e)
		{
			CalendarEvent mealPlanEvent = new CalendarEvent();
			mealPlanEvent.StartDate = mealPlanCalendar.SelectionStart;
			mealPlanEvent.EndDate = mealPlanCalendar.SelectionEnd;
			showEventEditorPopup(mealPlanEvent);
		}
		
		private void editEventMenuItem_Click(object sender, RoutedEventArgs e)
		{
			Appointment appointment = mealPlanCalendar.SelectedAppointment;
			if (appointment.Tag is CalendarEvent)
			{
				CalendarEvent mealPlanEvent = (CalendarEvent)appointment.Tag;
				showEventEditorPopup(mealPlanEvent);
			}
			else
			{
				DialogUtility.ShowInfo("Not sure what to do with an appointment of type " + appointment.Tag.GetType().Name);
			}
		}

		/// <summary>
		/// Rebuilt on each opening for the selected appointment: events get an Edit entry, or a
		/// View entry when linked from the external calendar; Delete is added for everything except
		/// linked events.
		/// </summary>
		private void mealPlanCalendarAppointmentContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			ContextMenu contextMenu = (ContextMenu)sender;
			contextMenu.Items.Clear();
			Appointment appointment = mealPlanCalendar.SelectedAppointment;
			bool addDeleteMenuItem = true;

			// add edit event
			if (appointment.Tag is CalendarEvent)
			{
				CalendarEvent mealPlanEvent = (CalendarEvent)appointment.Tag;
				
				MenuItem editEventItem = new MenuItem();
				editEventItem.Click += editEventMenuItem_Click;
				String editEventMenuItemName = null;
				String editEventMenuItemIcon = null;
				if (StringUtils.IsEmpty(mealPlanEvent.ExternalEventID))
				{
					editEventMenuItemName = "Edit Event";
					editEventMenuItemIcon = "calendar_edit.png";
				}
				else
				{
					editEventMenuItemName = "View Event";
					editEventMenuItemIcon = "calendar.png";
				}
				editEventItem.Header = editEventMenuItemName;
				editEventItem.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/CyteRo;component/ui/images/" + editEventMenuItemIcon)) };
				contextMenu.Items.Add(editEventItem);
				
				if (StringUtils.IsNotEmpty(mealPlanEvent.ExternalEventID))
				{
					addDeleteMenuItem = false;
				}
			}
			
			if (addDeleteMenuItem)
			{
				MenuItem deleteMenuItem = new MenuItem();
				deleteMenuItem.Header = "Delete";
				deleteMenuItem.Click += deleteAppointment_Click;
				deleteMenuItem.Icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/CyteRo;component/ui/images/bin.png")) };
				contextMenu.Items.Add(deleteMenuItem);
			}
		}
		
		#endregion
		
		/// <summary>
		/// Set in the Loaded handler from the page's window; the popup handlers and the
		/// external-calendar handler use it.
		/// </summary>
		public MainWindow MainWindow
		{
			get
			{
				return _mainWindow;
			}
			set
			{
				if (_mainWindow != value)
				{
					_mainWindow = value;
				}
			}
		}
		
		/// <summary>
		/// Report popup open and closed state to the main window.
		/// </summary>
		private void popup_Opened(object sender, EventArgs e)
		{
			MainWindow.IsPopupOpen = true;
		}
		
		private void popup_Closed(object sender, EventArgs e)
		{
			MainWindow.IsPopupOpen = false;
		}
		
		/// <summary>
		/// Moves the popup when its thumb is dragged.
		/// </summary>
		private void popup_DragDelta(object sender, DragDeltaEventArgs e)
		{
			CommonUtility.MovePopup((Thumb)sender, e);
		}
		

		// ---- advanced search ------
		
		private void recipeSearchTextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			ExecuteRecipeSearch();
		}
		
		/// <summary>
		/// With advanced options visible, each filled field becomes a criterion, text fields are
		/// parsed as numbers, and the last-made unit is read only when a last-made number is given;
		/// results are always shown. Otherwise it searches by the free text and shows results only
		/// when that text is non-empty.
		/// </summary>
		private void ExecuteRecipeSearch()
		{
			bool showResults = false;
			if (recipeSearchAdvancedOptionsBorder.IsVisible)
			{
				String ingredientID = null;
				String ratingID = null;
				int? prepTimeMinutes = null;
				int? lastMadeNumberAgo = null;
				String lastMadeUomID = null;
				String difficultyID = null;
				double? estimatedCost = null;
				
				if (recipeSearchIngredientComboBox.SelectedValue != null)
				{
					ingredientID = (String)recipeSearchIngredientComboBox.SelectedValue;
				}
				if (recipeSearchRatingComboBox.SelectedValue != null)
				{
					ratingID = (String)recipeSearchRatingComboBox.SelectedValue;
				}
				if (StringUtils.IsNotEmpty(recipeSearchPrepTimeTextBox.Text))
				{
					prepTimeMinutes = int.Parse(recipeSearchPrepTimeTextBox.Text);
				}
				if (StringUtils.IsNotEmpty(recipeSearchLastMadeTextBox.Text))
				{
					lastMadeNumberAgo = int.Parse(recipeSearchLastMadeTextBox.Text);
					lastMadeUomID = (String)recipeSearchLastMadeUomComboBox.SelectedValue;
				}
				if (recipeSearchDifficultyComboBox.SelectedValue != null)
				{
					difficultyID = (String)recipeSearchDifficultyComboBox.SelectedValue;
				}
				if (StringUtils.IsNotEmpty(recipeSearchPriceTextBox.Text))
				{
					estimatedCost = double.Parse(recipeSearchPriceTextBox.Text);
				}
				
				SearchResults = RecipeSearchDAO.SearchRecipes(ingredientID, ratingID, prepTimeMinutes, lastMadeNumberAgo, lastMadeUomID, difficultyID, estimatedCost);
				showResults = true;
			}
			else
			{
				SearchResults = RecipeSearchDAO.SearchRecipes(recipeSearchTextBox.Text);
				showResults = StringUtils.IsNotEmpty(recipeSearchTextBox.Text);
			}
			
			if (showResults)
			{
				recipeSearchResultsHeaderedContentControl.Visibility = Visibility.Visible;
			}
			else
			{
				recipeSearchResultsHeaderedContentControl.Visibility = Visibility.Collapsed;
			}
			
		}
		
		private void recipeSearchResultsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				RecipeSearchResult selectedItem = (RecipeSearchResult)recipeSearchResultsListBox.SelectedItem;
				if (selectedItem != null)
				{
					ViewRecipe(selectedItem.Recipe.ID);
				}
			}
		}

		/// <summary>
		/// Tab and Return run the search.
		/// </summary>
		private void recipeSearchTextBox_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Tab || e.Key == Key.Return)
			{
				ExecuteRecipeSearch();
			}
		}

		private void recipeSearchButton_Click(object sender, RoutedEventArgs e)
		{
			ExecuteRecipeSearch();
		}

		private void recipeSearchShowAdvancedToggle_Unchecked(object sender, RoutedEventArgs e)
		{
			recipeSearchResultsHeaderedContentControl.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// After confirmation, copies the database file into the cloud folder under the same name,
		/// asking before overwriting a file already there, and points the settings at the copy; the
		/// original file stays where it was. A fresh HomePage is then loaded so its Loaded handler
		/// sees the synced database and starts the sync timer.
		/// </summary>
		private void enableSyncButton_Click(object sender, RoutedEventArgs e)
		{
			if (DialogUtility.Show("Enable Sync", "Enable Mobile Sync?", "Do you want to enable sync for this file?\n\n(Saying yes will relocate the file to the CyteRo folder in your Dropbox.)", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Information) == DialogUtility.DialogResult.Yes)
			{
				FileInfo currentDbFile = new FileInfo(Properties.Settings.Default.DatabasePath);
				FileInfo dropboxDbFile = new FileInfo(CommonUtility.GetDropboxApplicationFolder() + "\\" + currentDbFile.Name);
				
				if (dropboxDbFile.Exists && MessageBox.Show(dropboxDbFile.Name + " already exists.\nDo you want to replace it?", "Confirm File Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
				{
					return;
				}
				
				currentDbFile.CopyTo(dropboxDbFile.FullName, true);
				Properties.Settings.Default.DatabasePath = dropboxDbFile.FullName;
				Properties.Settings.Default.Save();
				
				//reload the page so all settings take effect
				NavigationService.Navigate(new HomePage());
			}
		}

		#region -- sync --

		/// <summary>
		/// Sync callbacks from SyncTask, which may arrive on its timer thread; both only update the
		/// status icon.
		/// </summary>
		public void SyncStarted()
		{
			setSyncStatusImage(true);
		}
		
		public void SyncProcessed(SyncProcessedResultBean result)
		{
			setSyncStatusImage(false);
		}
		
		/// <summary>
		/// Icon choice: running shows the sync image; otherwise a task that never ran gives gray,
		/// any recorded sync error gives red, and a clean run gives green.
		/// </summary>
		private void setSyncStatusImage(bool running) 
		{
			String icon = null;
			
			if (running) 
			{
				icon = "sync_small.png";
			}
			else if (!SyncTask.Ran)
			{
				icon = "gray_dot.png";
			}
			else if (SyncTask.SyncErrors.Count > 0)
			{
				icon = "red_dot.png";
			}
			else
			{
				icon = "green_dot.png";
			}
			
			// the sync runs on a timer thread, so update the image on the UI thread
			this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
			    delegate()
			    {
					syncStatusButtonImage.Source = new BitmapImage(new Uri("/CyteRo;component/ui/images/" + icon, UriKind.Relative));
			    }
			));
		}

		/// <summary>
		/// Navigating and Closing both route to Leaving.
		/// </summary>
		public void Navigating(object sender, NavigatingCancelEventArgs e)
		{
			Leaving(sender, e);
		}

		public void Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			Leaving(sender, e);
		}
        
        private void Leaving(object sender, System.ComponentModel.CancelEventArgs e)
	    {
			// unsubscribe to make sure SyncTask doesn't call this object
			SyncTask.RemoveListener(this);
	    }
        
		/// <summary>
		/// Shows the single shared sync error window.
		/// </summary>
		private void syncStatusButton_Click(object sender, RoutedEventArgs e)
		{
			SyncErrorsWindow win = SyncErrorsWindow.GetInstance();
			win.Show();
		}
		
		#endregion
		
		#region -- paneltoolbar --
		
        /// <summary>
        /// Flips the saved setting and notifies the link text that reads it; the text says Hide
        /// while the setting is on.
        /// </summary>
        private void showHideNonRecipeFoodHyperlink_Click(object sender, RoutedEventArgs e)
        {
			Properties.Settings.Default.ShowNonRecipeFood = !Properties.Settings.Default.ShowNonRecipeFood;
			Properties.Settings.Default.Save();
			NotifyPropertyChanged("ShowHideNonRecipeFoodHyperlinkText");
        }
        
        private void showHideRestaurantsHyperlink_Click(object sender, RoutedEventArgs e)
        {
			Properties.Settings.Default.ShowRestaurants = !Properties.Settings.Default.ShowRestaurants;
			Properties.Settings.Default.Save();
			NotifyPropertyChanged("ShowHideRestaurantsHyperlinkText");
        }
        
        public String ShowHideNonRecipeFoodHyperlinkText
        {
			get
			{
				return Properties.Settings.Default.ShowNonRecipeFood ? "Hide" : "Show";
			}
        }
        
        public String ShowHideRestaurantsHyperlinkText
        {
			get
			{
				return Properties.Settings.Default.ShowRestaurants ? "Hide" : "Show";
			}
        }
        #endregion
        
        #region -- external calendar --
        
        /// <summary>
        /// On connecting, syncs the currently shown range right away and congratulates the user; on
        /// disconnecting, reloads the calendar list and appointments and grays the status icon.
        /// Either way the main window's sync menu properties are refreshed.
        /// </summary>
        public void CalendarConnectedChanged(bool connected)
        {
			if (connected)
			{
				ExternalCalendarUtility.SyncWithExternalCalendar(mealPlanCalendar.StartDate, mealPlanCalendar.EndDate, false);
				String providerName = ExternalCalendarUtility.CalendarProviderName;
				DialogUtility.ShowInfo("Calendar Connected", "Contratulations!", "You are now connected to your " + providerName + " calendar, and events you create on that calendar will show up here on your meal plan.  You can turn individual calendars on & off using the checkboxes in the upper right hand corner of your meal plan.");
			}
			else
			{
				RefreshCalendar(true);
				setSyncExternalCalendarStatusImage(false, false, false);
			}
			
			MainWindow.NotifyPropertyChanged("IsShowSyncWithCalendar");
			MainWindow.NotifyPropertyChanged("SyncWithCalendarText");
        }
        
		public void CalendarSyncStarting()
		{
			setSyncExternalCalendarStatusImage(true, true, true);
		}
		
		/// <summary>
		/// Marshals the reload onto the UI thread with Dispatcher.Invoke, which waits until the
		/// work is done. Passing true also reloads the calendar list before the appointments for
		/// the shown range are rebuilt.
		/// </summary>
		private void RefreshCalendar(bool refreshCalendars)
		{
			// may be called from a timer thread, so run on the UI thread
			this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
			    delegate()
			    {
					if (refreshCalendars)
					{
						// calendars may have changed...
						Calendars = CalendarDAO.GetCalendars(false);
					}
					LoadMealPlanForDisplayedDateRange(mealPlanCalendar.StartDate, mealPlanCalendar.EndDate);
			    }
			));
		}
        
		/// <summary>
		/// Updates the icon, reloads appointments only when the sync succeeded and changed local
		/// data, and shows a message only for syncs the user started.
		/// </summary>
		public void CalendarSyncFinished(CalendarSyncFinishedArgs args)
		{
			setSyncExternalCalendarStatusImage(false, args.Ran, args.Success);
			if (args.Success && args.Result.MadeLocalChanges)
			{
				RefreshCalendar(true);
			}
			
			if (args.UserInitiated)
			{
				if (args.Success)
				{
					DialogUtility.ShowInfo("Sync was successful!");
				}
				else
				{
					DialogUtility.ShowError("An error occurred while syncing with your calendar: " + args.Message);
				}
			}
		}
		
		/// <summary>
		/// Example: (false, true, false) while connected gives the red dot; any call that is not
		/// running while disconnected gives gray.
		/// </summary>
		private void setSyncExternalCalendarStatusImage(bool running, bool ran, bool success) 
		{
			String icon = null;
			
			if (running) 
			{
				icon = "sync_small.png";
			}
			else if (!ExternalCalendarUtility.IsConnected || !ran)
			{
				icon = "gray_dot.png";
			}
			else if (!success)
			{
				icon = "red_dot.png";
			}
			else
			{
				icon = "green_dot.png";
			}
			
			// the sync runs on a timer thread, so update the image on the UI thread
			this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(
			    delegate()
			    {
					syncExternalCalendarStatusButtonImage.Source = new BitmapImage(new Uri("/CyteRo;component/ui/images/" + icon, UriKind.Relative));
			    }
			));
		}

		/// <summary>
		/// The sender is the calendar whose visibility was toggled: it is saved, then appointments
		/// are reloaded with the existing Calendars collection.
		/// </summary>
		private void mealPlanCalendar_CalendarVisibilityChanged(object sender, EventArgs e)
		{
			CalendarDAO.UpdateCalendar((CalendarBean)sender);
			RefreshCalendar(false);
		}
		
		#endregion
	}
}

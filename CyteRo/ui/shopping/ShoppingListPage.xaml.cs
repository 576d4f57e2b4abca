/*
 * Builds, edits, saves and prints a shopping list that is split across one or two grocery stores.
 * A constructor fills Store1 from the recipes in a date range and appends the unfinished entries
 * of the saved list. The load handler adds menu items, picks stores and asks whether those
 * carried-over entries stay. Each store holds a flat Entries list and a per-department
 * EntriesByDept list, and AllStoresEntries mirrors both stores. MoveEntry, the drop handlers and
 * the entry editor keep these three collections in step. Saving keeps a clone in SavedState, which
 * the leave and close handlers compare against to decide whether to prompt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Navigation;
using CyteRo.source.shopping.grocery.beans;
using CyteRo.source.shopping.grocery.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.shoppinglist.dao;
using CyteRo.source.common.utility;
using CyteRo.source.shopping.shoppinglist.printing;
using CyteRo.source.common.beans;
using System.ComponentModel;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.tasks;
using CyteRo.source.common.dao;
using CyteRo.source.recipe.common.beans;
using System.Windows.Controls.Primitives;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.common.enums;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.ui.common;
using CyteRo.source.common.dragdrop;

namespace CyteRo.ui.shopping {
    /// <summary>
    /// Interaction logic for ShoppingListPage.xaml
    /// </summary>
    public partial class ShoppingListPage : Page, INotifyPropertyChanged, IHandlesNavigating, IHandlesClosing, ISyncListener {
        /// <summary>
        /// Date range given to the two-argument constructor, used there to fetch recipes and build
        /// the list; the parameterless constructor leaves both at the default DateTime.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        private bool _showSourceRecipes;
        private bool _groupEntriesByDepartment;
        /// <summary>
        /// Number of store columns shown; it changes only through StoreCount, whose setter rebuilds
        /// the grid columns.
        /// </summary>
        private int _storeCount;
        /// <summary>
        /// Backing field for AllStoresEntries, a flat list of Store1's entries followed by
        /// Store2's; BuildAllStoresEntries replaces it with a new collection rather than refilling
        /// it.
        /// </summary>
        private ObservableCollection<ShoppingListEntry> _allStoresEntries;
        private ObservableCollection<ShoppingListRecipe> _recipes;
        private ShoppingListStore _store1;
        private ShoppingListStore _store2;
        private ObservableCollection<GroceryStore> _groceryStores;
        private ObservableCollection<SelectItem<String>> _departments;
        /// <summary>
        /// Shared quick-view popup taken from the application resources; recipe_ToolTipOpening
        /// fills its DataContext with a full recipe before opening it.
        /// </summary>
        private Popup recipeQuickViewPopup;
        private bool _isPopupOpen;
        private ObservableCollection<RecipeTreeComposite> _recipeSelectorRootNodes;
        /// <summary>
        /// Holds the clone made by the last successful save or load. It is null before either
        /// happens and after a failed save, and IsSavedShoppingListChanged compares the live stores
        /// against it.
        /// </summary>
        private ShoppingListPageState SavedState { get; set; }
        /// <summary>
        /// Raised only while LoadShoppingListState switches to two stores, so the StoreCount setter
        /// keeps the saved split between the stores instead of recomputing it.
        /// </summary>
        private bool _suppressRedistribute;
        /// <summary>
        /// Unfinished entries carried over from the saved list by the date-range constructor. It
        /// stays null with the parameterless constructor, and the load handler offers to drop these
        /// entries.
        /// </summary>
        private List<ShoppingListEntry> _stillNeedEntries;

        /// <summary>
        /// Pointer position in window coordinates, written both when a drag starts and when the
        /// recipe quick view opens; each use compares later moves against it.
        /// </summary>
        private Point initialMousePosition;
        private Vector initialMouseOffset;
        private Point mouseDelta;
        /// <summary>
        /// DataContext of the item container pressed last. A drag starts only while this is
        /// non-null, and it is cleared on button release and after DoDragDrop returns.
        /// </summary>
        private object draggedData;
        private DraggedAdorner draggedAdorner = null;
        private InsertionAdorner insertionAdorner = null;
        private Window topWindow = null;
        private ItemsControl sourceItemsControl = null;
        private FrameworkElement sourceItemContainer;
        private ItemsControl targetItemsControl = null;
        private FrameworkElement targetItemContainer;
        private ScrollViewer targetItemsControlScrollViewer;
        /// <summary>
        /// These four fields are recomputed by SetupDragDrop on every drag enter and drag over. The
        /// adorners and the drop handler then read them; insertionIndex is -1 when the target does
        /// not accept the dragged type.
        /// </summary>
        private bool hasVerticalOrientation = false;
        private int insertionIndex;
        private bool isInFirstHalf;
        private bool reordering;
        /// <summary>
        /// Container currently marked as under the drag cursor; each place that moves or ends a
        /// drag clears its mark before it is replaced or dropped.
        /// </summary>
        private FrameworkElement highlightedDragOverElement;
        /// <summary>
        /// Attached template set on a drag source; ShowDraggedAdorner reads it from
        /// sourceItemsControl to draw the item that follows the pointer.
        /// </summary>
        public static readonly DependencyProperty DragDropTemplateProperty =
            DependencyProperty.RegisterAttached(
                "DragDropTemplate",
                typeof(DataTemplate),
                typeof(ShoppingListPage),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Custom data format under which dragged items are wrapped. The drop handlers read data
        /// only by this name, so data dragged in from elsewhere reads as null and is ignored.
        /// </summary>
        readonly DataFormat format = DataFormats.GetDataFormat("DragDropItemsControl");

        #region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for one property name; the setters below call it only when the
        /// value really changes.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public ObservableCollection<ShoppingListRecipe> Recipes {
            get { return _recipes; }
            set {
                if (_recipes != value) {
                    _recipes = value;
                    NotifyPropertyChanged("Recipes");
                }
            }
        }

        /// <summary>
        /// Store1 and Store2 are replaced as whole objects when a saved state is loaded, and the
        /// notification lets bindings switch to the new object.
        /// </summary>
        public ShoppingListStore Store1 {
            get { return _store1; }
            set {
                if (_store1 != value) {
                    _store1 = value;
                    NotifyPropertyChanged("Store1");
                }
            }
        }

        public ShoppingListStore Store2 {
            get { return _store2; }
            set {
                if (_store2 != value) {
                    _store2 = value;
                    NotifyPropertyChanged("Store2");
                }
            }
        }

        /// <summary>
        /// Stores offered in both store combo boxes; the combo SelectedItem is cast to GroceryStore
        /// in ReorderDepartmentsToStoreOrder.
        /// </summary>
        public ObservableCollection<GroceryStore> GroceryStores {
            get { return _groceryStores; }
            set {
                if (_groceryStores != value) {
                    _groceryStores = value;
                    NotifyPropertyChanged("GroceryStores");
                }
            }
        }

        /// <summary>
        /// Starts as every department (GetDepartments with a null store) and grows when the entry
        /// editor creates a department by name.
        /// </summary>
        public ObservableCollection<SelectItem<String>> Departments {
            get { return _departments; }
            set {
                if (_departments != value) {
                    _departments = value;
                    NotifyPropertyChanged("Departments");
                }
            }
        }

        /// <summary>
        /// ShowHideSourceRecipeText is derived from this flag, so its change is raised here as well
        /// for the View menu header bound to it.
        /// </summary>
        public bool ShowSourceRecipes {
            get { return _showSourceRecipes; }
            set {
                if (_showSourceRecipes != value) {
                    _showSourceRecipes = value;
                    NotifyPropertyChanged("ShowSourceRecipes");
                    NotifyPropertyChanged("ShowHideSourceRecipeText");
                }
            }
        }

        public String ShowHideSourceRecipeText {
            get {
                if (ShowSourceRecipes) {
                    return "Hide Recipes for Ingredients";
                } else {
                    return "Show Recipes for Ingredients";
                }
            }
        }

        /// <summary>
        /// Each change is written to the application settings and saved at once, and
        /// CommonInitialize reads it back when the page is next built.
        /// </summary>
        public bool GroupEntriesByDepartment {
            get { return _groupEntriesByDepartment; }
            set {
                if (_groupEntriesByDepartment != value) {
                    _groupEntriesByDepartment = value;
                    NotifyPropertyChanged("GroupEntriesByDepartment");
                    NotifyPropertyChanged("NotGroupEntriesByDepartment");
                    Properties.Settings.Default.GroupEntriesByDepartment = _groupEntriesByDepartment;
                    Properties.Settings.Default.Save();
                }
            }
        }

        /// <summary>
        /// Inverse view for bindings. Setting it sets GroupEntriesByDepartment, whose setter raises
        /// the notice for both names.
        /// </summary>
        public bool NotGroupEntriesByDepartment {
            get { return !GroupEntriesByDepartment; }
            set { GroupEntriesByDepartment = !value; }
        }

        /// <summary>
        /// The setter rebuilds the store grid columns: one star column, then an Auto column and a
        /// star column for each further store. With 2 stores this gives Star, Auto, Star (3
        /// columns); with 1 it gives a single Star column. Below two stores it clears Store2, then
        /// redistributes the entries unless _suppressRedistribute is set.
        /// </summary>
        public int StoreCount {
            get { return _storeCount; }
            set {
                if (_storeCount != value) {
                    _storeCount = value;
                    NotifyPropertyChanged("StoreCount");
                    NotifyPropertyChanged("IsStoreCount1");
                    NotifyPropertyChanged("IsStoreCount2");
                    this.StoreContainerGrid.ColumnDefinitions.Clear();
                    ColumnDefinition c = new ColumnDefinition();
                    c.Width = new GridLength(1, GridUnitType.Star);
                    this.StoreContainerGrid.ColumnDefinitions.Add(c);
                    for (int colIndex = 2; colIndex <= _storeCount; colIndex++) {
                        c = new ColumnDefinition();
                        c.Width = GridLength.Auto;
                        this.StoreContainerGrid.ColumnDefinitions.Add(c);
                        c = new ColumnDefinition();
                        c.Width = new GridLength(1, GridUnitType.Star);
                        this.StoreContainerGrid.ColumnDefinitions.Add(c);
                    }
                    // Clearing Store2 makes IsStore2InUse false, so the redistribution that
                    // follows leaves every entry in Store1.
                    if (_storeCount < 2) {
                        this.DisableStore2();
                    }
                    if (!_suppressRedistribute) {
                        this.RedistributeEntriesToStores();
                    }
                }
            }
        }

        /// <summary>
        /// Bound to a checkable View menu item. MenuItem.IsChecked binds two-way by default, so
        /// checking the item writes true here; false from unchecking is ignored, and the count
        /// changes only through SetAndSaveDefaultStoreCount.
        /// </summary>
        public bool IsStoreCount1 {
            get { return _storeCount == 1; }
            set { if (value) { this.SetAndSaveDefaultStoreCount(1); } }
        }

        public bool IsStoreCount2 {
            get { return _storeCount == 2; }
            set { if (value) { this.SetAndSaveDefaultStoreCount(2); } }
        }

        /// <summary>
        /// Entries go to store 2 only when two stores are shown and both are selected.
        /// </summary>
        private bool IsStore2InUse {
            // For example, with two stores shown, Store1 selected and Store2's ID empty, this is
            // false and redistribution keeps every entry in Store1.
            get { return StringUtils.IsNotEmpty(this.Store1.ID) && StringUtils.IsNotEmpty(this.Store2.ID) && this.IsStoreCount2; }
        }

        public ObservableCollection<ShoppingListEntry> AllStoresEntries {
            get { return _allStoresEntries; }
            set {
                if (_allStoresEntries != value) {
                    _allStoresEntries = value;
                    NotifyPropertyChanged("AllStoresEntries");
                }
            }
        }

        public bool IsPopupOpen {
            get { return _isPopupOpen; }
            set {
                if (_isPopupOpen != value) {
                    _isPopupOpen = value;
                    NotifyPropertyChanged("IsPopupOpen");
                }
            }
        }

        public ObservableCollection<RecipeTreeComposite> RecipeSelectorRootNodes {
            get { return _recipeSelectorRootNodes; }
            set {
                if (_recipeSelectorRootNodes != value) {
                    _recipeSelectorRootNodes = value;
                    NotifyPropertyChanged("RecipeSelectorRootNodes");
                }
            }
        }

        #endregion Event Handlers

        #region Constructors

        /// <summary>
        /// The collections and empty stores are set before InitializeComponent, so the XAML
        /// bindings find them. StoreCount is set after it, because the setter uses
        /// StoreContainerGrid and may call DisableStore2, which touches groceryStore2ComboBox. The
        /// StoreCount setter runs its work only when the saved number differs from the starting
        /// zero.
        /// </summary>
        private void CommonInitialize() {
            GroceryStores = GroceryStoreDAO.GetStores();
            Departments = GroceryStoreDAO.GetDepartments(null);
            Store1 = new ShoppingListStore();
            Store2 = new ShoppingListStore();
            InitializeComponent();
            // Bindings in the page's XAML resolve against the page's own properties.
            this.DataContext = this;
            this.recipeQuickViewPopup = (Popup)Application.Current.FindResource("recipeQuickViewPopup");
            this.StoreCount = Properties.Settings.Default.NumberOfStores;
            this.GroupEntriesByDepartment = Properties.Settings.Default.GroupEntriesByDepartment;
        }

        /// <summary>
        /// Builds no entries, so the load handler finds Store1 empty and shows the saved list
        /// instead.
        /// </summary>
        public ShoppingListPage() {
            this.CommonInitialize();
        }

        /// <summary>
        /// Builds the list for the date range and appends every unfinished entry from the saved
        /// list to the matching store. These entries are marked as carry-overs and recorded in
        /// _stillNeedEntries for the load handler's prompt.
        /// </summary>
        public ShoppingListPage(DateTime startDate, DateTime endDate) {
            this.StartDate = startDate;
            this.EndDate = endDate;
            this.CommonInitialize();
            ShoppingListPageState savedState = ShoppingListDAO.GetSavedShoppingList();
            this._stillNeedEntries = new List<ShoppingListEntry>();
            this.Recipes = ShoppingListDAO.GetRecipesForDateRange(startDate, endDate);
            this.Store1.Entries = ShoppingListDAO.BuildShoppingList(this.Store1, startDate, endDate);
            // LockedStoreID is set to the store the entry was saved under.
            // RedistributeEntriesToStores then keeps it in Store1 if that store is still Store1,
            // moves it if that store is now Store2, and otherwise leaves it to the store
            // preferences. Completed entries are not carried over.
            foreach (ShoppingListEntry entry in savedState.Store1.Entries) {
                if (!entry.IsCompleted) {
                    entry.Store = this.Store1;
                    entry.LockedStoreID = savedState.Store1.ID;
                    entry.IsCarryOver = true;
                    this.Store1.Entries.Add(entry);
                    this._stillNeedEntries.Add(entry);
                }
            }
            foreach (ShoppingListEntry entry in savedState.Store2.Entries) {
                if (!entry.IsCompleted) {
                    entry.Store = this.Store2;
                    entry.LockedStoreID = savedState.Store2.ID;
                    entry.IsCarryOver = true;
                    this.Store2.Entries.Add(entry);
                    this._stillNeedEntries.Add(entry);
                }
            }
            // Both stores are regrouped only after the carried-over entries are appended, so the
            // department lists include them.
            this.Store1.GroupEntriesByDepartment();
            this.Store2.GroupEntriesByDepartment();
        }

        #endregion Constructors

        /// <summary>
        /// Adds Save and Print items to the File menu and a View menu, each registered by name so
        /// Leaving can find and remove them. It then either loads the saved list or preselects
        /// stores and redistributes. It rebuilds AllStoresEntries and asks whether the carried-over
        /// entries stay.
        /// </summary>
        private void this_Loaded(object sender, RoutedEventArgs e) {
            MainWindow mainWindow = (MainWindow)Window.GetWindow(this);
            Menu mainMenu = mainWindow.MainMenu;
            MenuItem fileMenu = (MenuItem)mainMenu.FindName("FileMenu");
            MenuItem saveMenuItem = new MenuItem();
            saveMenuItem.Name = "saveShoppingListMenuItem";
            saveMenuItem.Header = "Save this shopping list";
            saveMenuItem.Command = ApplicationCommands.Save;
            saveMenuItem.CommandTarget = this;
            saveMenuItem.Icon = new Image() { Source = new BitmapImage(new System.Uri("/ui/images/disk.png", System.UriKind.Relative)) };
            fileMenu.Items.Add(saveMenuItem);
            // Registering the name is what lets FindName in Leaving locate this item later.
            fileMenu.RegisterName(saveMenuItem.Name, saveMenuItem);

            MenuItem printShoppingListMenuItem = new MenuItem();
            printShoppingListMenuItem.Name = "printShoppingListMenuItem";
            printShoppingListMenuItem.Command = ApplicationCommands.Print;
            printShoppingListMenuItem.CommandTarget = this;
            printShoppingListMenuItem.Icon = new Image() { Source = new BitmapImage(new System.Uri("/ui/images/printer.png", System.UriKind.Relative)) };
            fileMenu.Items.Add(printShoppingListMenuItem);
            fileMenu.RegisterName(printShoppingListMenuItem.Name, printShoppingListMenuItem);

            MenuItem viewMenu = new MenuItem();
            viewMenu.Name = "viewMenuItem";
            viewMenu.Header = "View";
            mainMenu.Items.Add(viewMenu);
            mainMenu.RegisterName(viewMenu.Name, viewMenu);

            MenuItem storeCountMenuItem = new MenuItem();
            storeCountMenuItem.Header = "Number of Stores";
            viewMenu.Items.Add(storeCountMenuItem);

            MenuItem storeCount1 = new MenuItem();
            storeCount1.Header = "1";
            storeCount1.IsCheckable = true;
            // The store-count items show as a pair, but selecting one does not uncheck the other
            // in code. Their checked state follows IsStoreCount1 and IsStoreCount2, which
            // StoreCount notifies on each change.
            storeCount1.SetBinding(MenuItem.IsCheckedProperty, new Binding("Page.IsStoreCount1"));
            storeCountMenuItem.Items.Add(storeCount1);

            MenuItem storeCount2 = new MenuItem();
            storeCount2.Header = "2";
            storeCount2.IsCheckable = true;
            storeCount2.SetBinding(MenuItem.IsCheckedProperty, new Binding("Page.IsStoreCount2"));
            storeCountMenuItem.Items.Add(storeCount2);

            MenuItem groupByDepartmentMenuItem = new MenuItem();
            groupByDepartmentMenuItem.Header = "Group By Department";
            groupByDepartmentMenuItem.IsCheckable = true;
            groupByDepartmentMenuItem.SetBinding(MenuItem.IsCheckedProperty, new Binding("Page.GroupEntriesByDepartment"));
            viewMenu.Items.Add(groupByDepartmentMenuItem);

            MenuItem showHideSourceRecipeLink = new MenuItem();
            // The header is bound rather than fixed, so it switches between the show and hide
            // wording as ShowSourceRecipes changes.
            showHideSourceRecipeLink.SetBinding(MenuItem.HeaderProperty, new Binding("Page.ShowHideSourceRecipeText"));
            showHideSourceRecipeLink.Click += new System.Windows.RoutedEventHandler(showHideSourceRecipeslink_Click);
            viewMenu.Items.Add(showHideSourceRecipeLink);
            // An empty Store1 means nothing was built: the parameterless constructor was used, or
            // the range had no recipes and no carry-overs. Only then is the saved list shown and
            // the sync listener added; Leaving removes the listener either way.
            if (this.Store1.Entries.Count == 0) {
                this.LoadSavedShoppingList();
                SyncTask.AddListener(this);
            } else {
                // The store with preference_order 1 becomes Store1 and the one with order 2
                // becomes Store2. With one store shown, Store2 may still get an ID, but
                // IsStore2InUse is false, so the redistribution below keeps everything in Store1.
                String defaultStoreId = (String)CommonDAO.LookupSingleValue("select store_id from grocery_stores where preference_order = 1 ");
                if (StringUtils.IsNotEmpty(defaultStoreId) && this.store1Grid.IsVisible) {
                    this.groceryStore1ComboBox.SelectedValue = defaultStoreId;
                    this.ReorderDepartmentsToStoreOrder(this.groceryStore1ComboBox);
                }
                String secondStoreId = (String)CommonDAO.LookupSingleValue("select store_id from grocery_stores where preference_order = 2 ");
                if (StringUtils.IsNotEmpty(secondStoreId)) {
                    this.groceryStore2ComboBox.SelectedValue = secondStoreId;
                    this.ReorderDepartmentsToStoreOrder(this.groceryStore2ComboBox);
                }
                // Runs after both stores are chosen, so locked store IDs and the Store2
                // preferences for this store pair apply.
                this.RedistributeEntriesToStores();
            }
            // The selection handlers are attached only after the stores are chosen in code. The
            // selections above therefore do not save preferred stores or redistribute a second
            // time.
            this.groceryStore1ComboBox.SelectionChanged += new SelectionChangedEventHandler(this.groceryStoreComboBox_SelectionChanged);
            this.groceryStore2ComboBox.SelectionChanged += new SelectionChangedEventHandler(this.groceryStoreComboBox_SelectionChanged);
            this.BuildAllStoresEntries();
            // For 23 carried-over entries the message lists the first 20 and then "3 more..."; for
            // exactly 20 it lists all 20 with no extra line. Any answer other than Yes removes
            // each carried-over entry from its store, its department and AllStoresEntries.
            if (this._stillNeedEntries != null && this._stillNeedEntries.Count > 0) {
                StringBuilder text = new StringBuilder();
                text.Append((this._stillNeedEntries.Count));
                if (this._stillNeedEntries.Count == 1) {
                    text.Append(" item was ");
                } else {
                    text.Append(" items were ");
                }
                text.Append("still on your old shopping list, do you want to carry ");
                if (this._stillNeedEntries.Count == 1) {
                    text.Append("it");
                } else {
                    text.Append("them");
                }
                text.Append(" over to your new shopping list?\n");
                int i = 0;
                int limit = 20;
                foreach (ShoppingListEntry entry in this._stillNeedEntries) {
                    text.Append("\n");
                    text.Append(entry.EntryText);
                    if (++i == limit && this._stillNeedEntries.Count > limit) {
                        text.Append("\n");
                        text.Append(this._stillNeedEntries.Count - i);
                        text.Append(" more...");
                        break;
                    }
                }
                if (DialogUtility.Show("Carry Over Items?", "Items left on your old shopping list", text.ToString(), DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None) != DialogUtility.DialogResult.Yes) {
                    foreach (ShoppingListEntry entry in this._stillNeedEntries) {
                        // A null target store makes MoveEntry only remove the entry from its
                        // department and store list.
                        this.MoveEntry(entry, entry.Store, null);
                        this.AllStoresEntries.Remove(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Store1's entries come first, then Store2's. Assigning a new collection raises the
        /// AllStoresEntries notice, so bound views pick up the rebuilt list.
        /// </summary>
        private void BuildAllStoresEntries() {
            this.AllStoresEntries = new ObservableCollection<ShoppingListEntry>();
            foreach (ShoppingListEntry entry in this.Store1.Entries) {
                this.AllStoresEntries.Add(entry);
            }
            foreach (ShoppingListEntry entry in this.Store2.Entries) {
                this.AllStoresEntries.Add(entry);
            }
        }

        /// <summary>
        /// The sender is the ListBox that owns the command binding, so the command is available
        /// only when that list has a selected entry.
        /// </summary>
        private void EntryDelete_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            ListBox list = (ListBox)sender;
            e.CanExecute = list.SelectedItem != null;
            e.Handled = true;
        }

        /// <summary>
        /// An entry whose SourceQuantity converts to a value above zero stays on the list, with its
        /// on-hand quantity set to the full source quantity. If the converted value is null or not
        /// above zero, the entry is removed from its store list, from AllStoresEntries and from the
        /// first department of its store that contains it.
        /// </summary>
        private void EntryDelete_Executed(object sender, ExecutedRoutedEventArgs e) {
            ListBox list = (ListBox)sender;
            ShoppingListEntry entry = (ShoppingListEntry)list.SelectedItem;
            if ((double?)entry.SourceQuantity > 0D) {
                entry.OnHandQuantity = entry.SourceQuantity;
            } else {
                entry.Store.Entries.Remove(entry);
                this.AllStoresEntries.Remove(entry);
                foreach (ShoppingListDepartment dept in entry.Store.EntriesByDept) {
                    if (dept.Entries.Remove(entry)) {
                        break;
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// F2 opens the editor for the entry whose container holds the key event's source; keys
        /// that come from outside an item container are ignored.
        /// </summary>
        private void shoppingListEntry_KeyDown(object sender, KeyEventArgs e) {
            ShoppingListEntry entry = (ShoppingListEntry)CommonUtility.GetItemFromContainer((ItemsControl)sender, (System.Windows.DependencyObject)e.OriginalSource);
            if (entry == null) {
                return;
            }
            if (e.Key == Key.F2) {
                this.ShowEntryEditorPopup(entry);
            }
        }

        private void showHideSourceRecipeslink_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.ShowSourceRecipes = !this.ShowSourceRecipes;
        }

        #region Edit PurchasingInfo
        /// <summary>
        /// The menu item's DataContext is the entry it was opened for; EditPurchasingInfo ignores
        /// anything that is not a ShoppingListEntry.
        /// </summary>
        private void editPurchasingInfoMenuItem_Click(object sender, RoutedEventArgs e) {
            MenuItem parent = (MenuItem)sender;
            this.EditPurchasingInfo(parent.DataContext);
        }

        private void enterPurchasingInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            Image image = (Image)e.Source;
            this.EditPurchasingInfo(image.DataContext);
        }

        /// <summary>
        /// Navigates to the purchasing info page with the entry and whether the list differs from
        /// the last save. Navigating returns early for this page, so leaving for it neither prompts
        /// nor removes the menu items and sync listener.
        /// </summary>
        private void EditPurchasingInfo(Object source) {
            if (source is ShoppingListEntry) {
                PurchasingInfoPageFunction purchasingInfoPage = new PurchasingInfoPageFunction((ShoppingListEntry)source, IsSavedShoppingListChanged());
                purchasingInfoPage.Return +=
                   new System.Windows.Navigation.ReturnEventHandler<bool>(purchasingInfoPage_Return);
                this.NavigationService.Navigate(purchasingInfoPage);
            }
        }
        #endregion Edit PurchasingInfo

        #region Tab/Page Handlers
        private void purchasingInfoPage_Return(object sender, ReturnEventArgs<bool> e) {
            if (e.Result) {
                ShoppingListEntry origEntry = ((PurchasingInfoPageFunction)sender).ShoppingListEntry;
                if (this.Store1 != null) {
                    var entries = this.Store1.Entries;
                }
            }
        }
        #endregion Tab/Page Handlers
        #region Entry Editor
        /// <summary>
        /// Finds the department whose header image was clicked and opens the editor on a new entry
        /// for that department's store. The entry joins the lists only when the editor's Save
        /// button is pressed.
        /// </summary>
        private void departmentAddEntryImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            ShoppingListDepartment dept = (ShoppingListDepartment)CommonUtility.GetItemFromContainer(
                CommonUtility.FindAncestor<ItemsControl>((DependencyObject)e.OriginalSource),
                (DependencyObject)e.OriginalSource);
            if (dept != null) {
                ShoppingListEntry entry = new ShoppingListEntry(dept.Store);
                entry.DepartmentID = dept.DepartmentID;
                entry.DepartmentName = dept.DepartmentName;
                this.ShowEntryEditorPopup(entry);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keeps a single selection across the nested lists. Selecting an entry in one department
        /// clears the outer department list's selection and the entry selection of every other
        /// department with entries to purchase. GetTemplatedControl can return null, so missing
        /// inner lists are skipped.
        /// </summary>
        private void deptEntriesItemsControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (e.AddedItems.Count > 0) {
                ListBox parentItemsControl = CommonUtility.FindAncestor<ListBox>(VisualTreeHelper.GetParent((ListBox)sender));
                parentItemsControl.SelectedItem = null;
                ShoppingListDepartment dept = (ShoppingListDepartment)CommonUtility.GetItemFromContainer(
                    (ItemsControl)parentItemsControl,
                    (DependencyObject)e.OriginalSource);
                if (dept != null) {
                    foreach (ShoppingListDepartment otherDept in (IEnumerable)parentItemsControl.ItemsSource) {
                        if (otherDept != dept && otherDept.HasEntriesToPurchase) {
                            ListBox deptEntriesItemsControl = (ListBox)CommonUtility.GetTemplatedControl((ItemsControl)parentItemsControl, otherDept, "deptEntriesItemsControl");
                            if (deptEntriesItemsControl != null) {
                                deptEntriesItemsControl.SelectedItem = null;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When a department itself becomes selected, the entry selection inside every department
        /// with entries to purchase is cleared.
        /// </summary>
        private void departmentListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            ListBox s = (ListBox)sender;
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is ShoppingListDepartment) {
                foreach (ShoppingListDepartment otherDept in (IEnumerable)s.ItemsSource) {
                    if (otherDept.HasEntriesToPurchase) {
                        ListBox deptEntriesItemsControl = (ListBox)CommonUtility.GetTemplatedControl((ItemsControl)s, otherDept, "deptEntriesItemsControl");
                        if (deptEntriesItemsControl != null) {
                            deptEntriesItemsControl.SelectedItem = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An entry added from a store's header starts in department "-1" named "Other", the same
        /// ID that the drop handlers turn into a null DepartmentID.
        /// </summary>
        private void addEntryImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            ShoppingListEntry entry = null;
            if (sender == this.addEntryStore1Image) {
                entry = new ShoppingListEntry(this.Store1);
            } else if (sender == this.addEntryStore2Image) {
                entry = new ShoppingListEntry(this.Store2);
            }

            entry.DepartmentID = "-1";
            entry.DepartmentName = "Other";
            this.ShowEntryEditorPopup(entry);
        }
        #endregion Entry Editor
        #region Close/Navigation & SavedState Handlers
        /// <summary>
        /// Navigation to the purchasing info page is treated as a round trip, so the page keeps its
        /// state and menus; any other navigation goes through Leaving.
        /// </summary>
        public void Navigating(object sender, NavigatingCancelEventArgs e) {
            if (e.Content is PurchasingInfoPageFunction) {
                return;
            }
            this.Leaving(sender, e);
        }

        public void Closing(object sender, CancelEventArgs e) {
            this.Leaving(sender, e);
        }

        /// <summary>
        /// Prompts when the list was never saved or differs from the last save. Cancel, or a failed
        /// save after Yes, keeps the page open; otherwise it removes the sync listener and the menu
        /// items added in Loaded.
        /// </summary>
        private void Leaving(object sender, CancelEventArgs e) {
            // A null SavedState means the list was never saved or loaded.
            // IsSavedShoppingListChanged returns false in that case, so the null check is what
            // makes the page prompt for a new list.
            if (SavedState == null || IsSavedShoppingListChanged()) {
                DialogUtility.DialogResult result = DialogUtility.Show(
                    "CyteRo",
                    "Do you want to save your shopping list for later?",
                    null,
                    DialogUtility.DialogButtons.YesNoCancel,
                    DialogUtility.DialogIcon.None);
                if (result == DialogUtility.DialogResult.Cancel) {
                    e.Cancel = true;
                } else if (result == DialogUtility.DialogResult.Yes) {
                    if (!this.SaveShoppingList()) {
                        e.Cancel = true;
                    }
                }
            }
            // The null checks let this cleanup run even when an item is no longer on the menu.
            if (!e.Cancel) {
                SyncTask.RemoveListener(this);
                MainWindow mainWindow = (MainWindow)Window.GetWindow(this);
                Menu mainMenu = mainWindow.MainMenu;
                MenuItem fileMenu = (MenuItem)mainMenu.FindName("FileMenu");
                MenuItem saveShoppingListMenuItem = (MenuItem)fileMenu.FindName("saveShoppingListMenuItem");
                if (saveShoppingListMenuItem != null) {
                    fileMenu.Items.Remove(saveShoppingListMenuItem);
                    fileMenu.UnregisterName(saveShoppingListMenuItem.Name);
                }
                MenuItem printShoppingListMenuItem = (MenuItem)fileMenu.FindName("printShoppingListMenuItem");
                if (printShoppingListMenuItem != null) {
                    fileMenu.Items.Remove(printShoppingListMenuItem);
                    fileMenu.UnregisterName(printShoppingListMenuItem.Name);
                }
                MenuItem viewMenuItem = (MenuItem)mainMenu.FindName("viewMenuItem");
                if (viewMenuItem != null) {
                    mainMenu.Items.Remove(viewMenuItem);
                    mainMenu.UnregisterName(viewMenuItem.Name);
                }
            }
        }

        /// <summary>
        /// Reports a difference when either store's name or entry set differs from the last saved
        /// snapshot. Store IDs are not compared directly, and with no snapshot it returns false.
        /// </summary>
        private bool IsSavedShoppingListChanged() {
            if (this.SavedState == null) {
                return false;
            }

            if (!StringUtils.Equals(this.SavedState.Store1.Name, Store1.Name)) {
                return true;
            }
            if (this.AreStoresDifferent(this.SavedState.Store1, this.Store1)) {
                return true;
            }
            if (!StringUtils.Equals(this.SavedState.Store2.Name, Store2.Name)) {
                return true;
            }
            if (this.AreStoresDifferent(this.SavedState.Store2, this.Store2)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the two stores by count and then by two-way containment, using
        /// ShoppingListEntry.Equals. For example, [x, x, y] and [x, y, y] have the same count and
        /// each entry finds a match in the other list, so they count as equal.
        /// </summary>
        private bool AreStoresDifferent(ShoppingListStore storeA, ShoppingListStore storeB) {
            if (storeA.Entries.Count != storeB.Entries.Count) {
                return true;
            }
            foreach (ShoppingListEntry entryA in storeA.Entries) {
                bool found = false;
                foreach (ShoppingListEntry entryB in storeB.Entries) {
                    if (entryA.Equals(entryB)) {
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    return true;
                }
            }
            foreach (ShoppingListEntry entryB in storeB.Entries) {
                bool found = false;
                foreach (ShoppingListEntry entryA in storeA.Entries) {
                    if (entryB.Equals(entryA)) {
                        found = true;
                        break;
                    }
                }
                if (!found) {
                    return true;
                }
            }
            return false;
        }
        #endregion Close/Navigation & SavedState Handlers
        /// <summary>
        /// A left double-click on an entry opens the editor; a double-click on empty space finds no
        /// entry and does nothing.
        /// </summary>
        private void deptEntriesItemsControl_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                ShoppingListEntry entry = (ShoppingListEntry)CommonUtility.GetItemFromContainer((ItemsControl)sender, (System.Windows.DependencyObject)e.OriginalSource);
                if (entry != null) {
                    this.ShowEntryEditorPopup(entry);
                }
            }
        }

        /// <summary>
        /// Same as the department list handler, for the list that shows entries without department
        /// grouping.
        /// </summary>
        private void buyEntriesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                ShoppingListEntry entry = (ShoppingListEntry)CommonUtility.GetItemFromContainer((ItemsControl)sender, (System.Windows.DependencyObject)e.OriginalSource);
                if (entry != null) {
                    this.ShowEntryEditorPopup(entry);
                }
            }
        }

        #region GroceryStore Change Handler
        /// <summary>
        /// Clearing the combo box raises groceryStoreComboBox_SelectionChanged once that handler is
        /// attached. Store2's ID and name are cleared directly, because the reorder step copies
        /// them only when something is selected.
        /// </summary>
        private void DisableStore2() {
            this.groceryStore2ComboBox.SelectedValue = null;
            this.Store2.ID = null;
            this.Store2.Name = null;
        }

        /// <summary>
        /// Picking the same store in both boxes first clears the second box, and that clearing
        /// raises this handler again. Then the changed store's departments are reordered, both
        /// store choices are saved and the entries are redistributed.
        /// </summary>
        void groceryStoreComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Two null selections also count as equal. For example, with store A in box 1, picking
            // A in box 2 clears box 2. The nested event then sees A and null, which differ, and
            // runs the rest of the handler; the outer call then finishes with box 2 empty.
            if(object.Equals(groceryStore1ComboBox.SelectedValue, groceryStore2ComboBox.SelectedValue)) {
                this.DisableStore2();
            }
            // When box 2 has just been cleared, its SelectedItem is null, so this call changes
            // nothing for Store2.
            this.ReorderDepartmentsToStoreOrder((ComboBox)sender);
            GroceryStoreDAO.SavePreferredStores(this.Store1, this.Store2);
            this.RedistributeEntriesToStores();
        }

        /// <summary>
        /// Copies the selected store's ID and name into the matching page store. It then rebuilds
        /// EntriesByDept in the order the store's department list returns, keeping any departments
        /// the store does not list, in their old order, at the end. For example, store order
        /// [Produce, Dairy] and current [Other, Dairy, Produce] give [Produce, Dairy, Other]. With
        /// nothing selected, nothing changes.
        /// </summary>
        private void ReorderDepartmentsToStoreOrder(ComboBox groceryStoreComboBox) {
            ShoppingListStore groceryStore = null;
            if (groceryStoreComboBox == this.groceryStore1ComboBox) {
                groceryStore = this.Store1;
            } else if (groceryStoreComboBox == this.groceryStore2ComboBox) {
                groceryStore = this.Store2;
            }
            if (groceryStoreComboBox.SelectedItem != null) {
                GroceryStore selectedGroceryStore = (GroceryStore)groceryStoreComboBox.SelectedItem;
                groceryStore.ID = selectedGroceryStore.ID;
                groceryStore.Name = selectedGroceryStore.Name;

                ObservableCollection<SelectItem<string>> departments = GroceryStoreDAO.GetDepartments(groceryStore.ID);
                ObservableCollection<ShoppingListDepartment> unSortedDepts = new ObservableCollection<ShoppingListDepartment>();
                foreach (SelectItem<string> deptSelect in departments) {
                    foreach (ShoppingListDepartment dept in groceryStore.EntriesByDept) {
                        if (dept.DepartmentID == deptSelect.Value) {
                            unSortedDepts.Add(dept);
                            break;
                        }
                    }
                }
                foreach (ShoppingListDepartment dept in unSortedDepts) {
                    groceryStore.EntriesByDept.Remove(dept);
                }
                foreach (ShoppingListDepartment dept in groceryStore.EntriesByDept) {
                    unSortedDepts.Add(dept);
                }
                // A new collection is assigned rather than the old one rearranged, so whatever
                // EntriesByDept's setter does for bindings applies to the reordered list.
                groceryStore.EntriesByDept = unSortedDepts;
            }
        }

        private void RedistributeEntriesToStores() {
            // step 1 move all entries from store 2 to store 1 because sorting is per store
            List<ShoppingListEntry> unsortedEntries = new List<ShoppingListEntry>();
            // The entries are copied first because MoveEntry removes each one from Store2.Entries,
            // which cannot change while it is being enumerated.
            foreach (ShoppingListEntry entry in this.Store2.Entries) {
                unsortedEntries.Add(entry);
            }
            foreach (ShoppingListEntry entry in unsortedEntries) {
                this.MoveEntry(entry, this.Store2, this.Store1);
            }
            // step 2 if 2 stores selected sort entries and move store 2's entries to store 2
            if (this.IsStore2InUse) {
                // Preferences are read once for the current store pair and matched against every
                // entry below.
                List<StoreIngredientPreference> preferences = GroceryStoreDAO.GetStore2Preferences(this.Store1.ID, this.Store2.ID);
                // The loop runs over a copy because MoveEntry removes entries from Store1.Entries
                // during the loop.
                foreach (ShoppingListEntry entry in new List<ShoppingListEntry>(this.Store1.Entries)) {
                    bool foundMatch = false;
                    // A locked store ID wins over preferences. An entry locked to Store1's ID
                    // stays, one locked to Store2's ID moves, and only unlocked entries, or those
                    // locked to a store that is no longer chosen, are tested against the
                    // preferences.
                    if (CyteRo.source.common.utility.StringUtils.EqualsIgnoreCase(entry.LockedStoreID, this.Store1.ID)) {
                        continue;
                    } else if (CyteRo.source.common.utility.StringUtils.EqualsIgnoreCase(entry.LockedStoreID, this.Store2.ID)) {
                        foundMatch = true;
                    } else {
                        foreach (StoreIngredientPreference preference in preferences) {
                            if (preference.Matches(entry)) {
                                foundMatch = true;
                                break;
                            }
                        }
                    }
                    if (foundMatch) {
                        this.MoveEntry(entry, this.Store1, this.Store2);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the entry from the department of sourceStore that holds it and from
        /// sourceStore's list. When targetStore is given, it adds the entry to targetStore's
        /// department with the same DepartmentID and to its list, and points the entry at it. The
        /// entry must sit in one of sourceStore's departments, and targetStore must have a
        /// department with that ID.
        /// </summary>
        private void MoveEntry(ShoppingListEntry entry, ShoppingListStore sourceStore, ShoppingListStore targetStore) {
            ShoppingListDepartment sourceDept = null;
            ShoppingListDepartment targetDept = null;
            foreach (ShoppingListDepartment dept in sourceStore.EntriesByDept) {
                if (dept.Entries.Contains(entry)) {
                    sourceDept = dept;
                    break;
                }
            }
            if (sourceDept != null && targetStore != null) {
                foreach (ShoppingListDepartment dept in targetStore.EntriesByDept) {
                    if (sourceDept.DepartmentID == dept.DepartmentID) {
                        targetDept = dept;
                        break;
                    }
                }
            }
            sourceDept.Entries.Remove(entry);
            sourceStore.Entries.Remove(entry);
            if (targetStore != null) {
                targetDept.Entries.Add(entry);
                targetStore.Entries.Add(entry);
                entry.Store = targetStore;
            }
        }
        #endregion GroceryStore Change Handler

        /// <summary>
        /// Replaces the normal tooltip with the quick-view popup, since a handled ToolTipOpening
        /// keeps the tooltip from showing. It loads the full recipe, with source and category when
        /// their IDs are set. It also records the pointer position and hooks the window's mouse
        /// moves so the popup closes once the pointer moves far enough.
        /// </summary>
        private void recipe_ToolTipOpening(object sender, ToolTipEventArgs e) {
            if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is ShoppingListRecipe) {
                ShoppingListRecipe recipe = (ShoppingListRecipe)((FrameworkElement)sender).DataContext;
                topWindow = Window.GetWindow(this);
                this.initialMousePosition = Mouse.GetPosition(topWindow);
                topWindow.PreviewMouseMove += new MouseEventHandler(topWindow_PreviewMouseMove);
                CyteRo.source.recipe.common.beans.Recipe fullRecipe = RecipeDAO.GetRecipe(recipe.RecipeID);
                if (CyteRo.source.common.utility.StringUtils.IsNotEmpty(fullRecipe.SourceID)) {
                    fullRecipe.Source = CyteRo.source.recipe.common.dao.RecipeDAO.GetFullSource(fullRecipe.SourceID);
                }
                if (CyteRo.source.common.utility.StringUtils.IsNotEmpty(fullRecipe.CategoryID)) {
                    fullRecipe.Category = CyteRo.source.recipe.common.dao.RecipeDAO.GetFullCategory(fullRecipe.CategoryID);
                }
                this.recipeQuickViewPopup.DataContext = fullRecipe;
                CommonUtility.OpenPopupNonTopmost(this.recipeQuickViewPopup);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Unhooks itself and closes the popup on the first move past the drag threshold. Removing
        /// with a new delegate works because delegates compare equal by target and method.
        /// </summary>
        private void topWindow_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (DragDropUtilities.IsDragMovementBigEnough(this.initialMousePosition, e.GetPosition(topWindow))) {
                topWindow.PreviewMouseMove -= new MouseEventHandler(topWindow_PreviewMouseMove);
                this.recipeQuickViewPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// The setting is saved only here, so counts changed by LoadShoppingListState are not
        /// written to the settings.
        /// </summary>
        private void SetAndSaveDefaultStoreCount(int storeCount) {
            this.StoreCount = storeCount;
            Properties.Settings.Default.NumberOfStores = storeCount;
            Properties.Settings.Default.Save();
        }

        private void decideToBuyEntry_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = this.dontBuyEntriesListBox.SelectedItem != null;
            e.Handled = true;
        }

        /// <summary>
        /// Sets the on-hand quantity back to zero for every entry selected in the list of entries
        /// not being bought.
        /// </summary>
        private void decideToBuyEntry_Executed(object sender, ExecutedRoutedEventArgs e) {
            foreach (Object entry in this.dontBuyEntriesListBox.SelectedItems) {
                ((ShoppingListEntry)entry).OnHandQuantity = new Quantity(0D);
            }
        }

        /// <summary>
        /// Always enabled; the checks that a save needs are made in ValidateShoppingList.
        /// </summary>
        private void Save_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (this.SaveShoppingList()) {
                DialogUtility.ShowInfo("Save Success", "Shopping List Saved Successfully");
            }
        }

        #region Save, Load State
        /// <summary>
        /// Store1 must be chosen, and Store2 too when two stores are shown. The message for a
        /// missing Store1 names the left-hand box only when two stores are shown.
        /// </summary>
        private bool ValidateShoppingList() {
            if (CyteRo.source.common.utility.StringUtils.IsEmpty(this.Store1.ID)) {
                if (this.IsStoreCount1) {
                    DialogUtility.ShowError("No Store Selected", "Please select a store from the dropdown");
                } else {
                    DialogUtility.ShowError("No Store 1 Selected", "Please select a store from the left side store dropdown");
                }
                return false;
            }
            if (this.IsStoreCount2 && CyteRo.source.common.utility.StringUtils.IsEmpty(this.Store2.ID)) {
                DialogUtility.ShowError("No Store 2 Selected", "Please select a store from the right side store dropdown");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The earlier snapshot object, or a new one, is filled with the live collections and
        /// passed to the DAO. On success SavedState becomes the DAO's clone of it; on failure
        /// SavedState becomes null, so the next Leaving prompts again.
        /// </summary>
        private bool SaveShoppingList() {
            if (!this.ValidateShoppingList()) {
                return false;
            }
            ShoppingListPageState newSavedState = this.SavedState;
            if (newSavedState == null) {
                newSavedState = new ShoppingListPageState();
            }
            newSavedState.AllStoresEntries = this.AllStoresEntries;
            newSavedState.Recipes = this.Recipes;
            newSavedState.Store1 = this.Store1;
            newSavedState.Store2 = this.Store2;
            newSavedState.GroceryStores = this.GroceryStores;
            newSavedState.Departments = this.Departments;
            if (ShoppingListDAO.SaveShoppingList(newSavedState)) {
                this.SavedState = ShoppingListDAO.Clone(newSavedState);
                return true;
            } else {
                this.SavedState = null;
                return false;
            }
        }

        /// <summary>
        /// Applies a state to the page. If the state has Store2 entries while one store is shown,
        /// it switches to two stores with redistribution suppressed, so the saved split is kept.
        /// When this runs after the load handler has attached the selection handlers, setting the
        /// combo boxes can raise groceryStoreComboBox_SelectionChanged.
        /// </summary>
        private void LoadShoppingListState(ShoppingListPageState shoppingListPageState) {
            this.AllStoresEntries = shoppingListPageState.AllStoresEntries;
            this.Recipes = shoppingListPageState.Recipes;
            this.Store1 = shoppingListPageState.Store1;
            this.Store2 = shoppingListPageState.Store2;
            this.GroceryStores = shoppingListPageState.GroceryStores;
            this.Departments = shoppingListPageState.Departments;
            if (this.Store2.Entries.Count > 0 && this.StoreCount == 1) {
                this._suppressRedistribute = true;
                this.StoreCount = 2;
                this._suppressRedistribute = false;
            }
            this.groceryStore1ComboBox.SelectedValue = this.Store1.ID;
            this.groceryStore2ComboBox.SelectedValue = this.Store2.ID;
            // Both stores are reordered explicitly because the selection handlers do not run while
            // the load handler is still setting up the page.
            this.ReorderDepartmentsToStoreOrder(this.groceryStore1ComboBox);
            this.ReorderDepartmentsToStoreOrder(this.groceryStore2ComboBox);
        }
        #endregion Save,  Load State
        #region Print shoppinglist
        private void Print_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// The layout follows the current view setting, grouped by department or loose. Any
        /// exception from printing is passed to LogUtility.ProcessError instead of leaving the
        /// command handler.
        /// </summary>
        private void Print_Executed(object sender, ExecutedRoutedEventArgs e) {
            try {
                ShoppingListPrinter printer = new ShoppingListPrinter();
                if (GroupEntriesByDepartment) {
                    printer.PrintByDepartment(this.Recipes, this.Store1, this.Store2, this.ShowSourceRecipes);
                } else {
                    printer.PrintLoose(this.Recipes, this.Store1, this.Store2, this.ShowSourceRecipes);
                }
            } catch (Exception ex) {
                LogUtility.ProcessError(ex);
            }
            e.Handled = true;
        }


        #endregion Print shoppinglist

        /// <summary>
        /// BeginEdit is called before the popup opens so that Cancel can undo the edit with
        /// CancelEdit. Focus goes to the quantity box when the entry shows a quantity editor and to
        /// the free-text box otherwise.
        /// </summary>
        private void ShowEntryEditorPopup(ShoppingListEntry entry) {
            this.entryEditorPopup.DataContext = entry;
            entry.BeginEdit();
            CommonUtility.OpenPopupNonTopmost(this.entryEditorPopup);
            this.needPurchaseQuantityTextBox.SelectAll();
            if (entry.ShowQuantityEditor) {
                this.needPurchaseQuantityTextBox.Focus();
            } else {
                this.adHocEntryTextBox.Focus();
            }
        }

        /// <summary>
        /// Both popups share these handlers, so IsPopupOpen reports whether any of them is open.
        /// </summary>
        private void popup_Opened(object sender, EventArgs e) {
            this.IsPopupOpen = true;
        }

        private void popup_Closed(object sender, EventArgs e) {
            this.IsPopupOpen = false;
        }

        /// <summary>
        /// The popup's drag thumb moves the popup by the drag delta.
        /// </summary>
        private void popup_DragDelta(object sender, DragDeltaEventArgs e) {
            CommonUtility.MovePopup((Thumb)sender, e);
        }

        /// <summary>
        /// Moving focus to the button and back makes the focused text box lose focus, so a TextBox
        /// binding that updates on lost focus pushes its value before validation. If validation
        /// fails, or pricing is shown and cannot be saved, the popup stays open with the edit still
        /// in progress.
        /// </summary>
        private void entryEditorPopupSaveButton_Click(object sender, RoutedEventArgs e) {
            IInputElement focusedControl = Keyboard.FocusedElement;
            this.entryEditorPopupSaveButton.Focus();
            if (focusedControl != null) {
                focusedControl.Focus();
            }
            if (!CommonUtility.IsValid(this.entryEditorPopup)) {
                return;
            }
            ShoppingListEntry entry = (ShoppingListEntry)this.entryEditorPopup.DataContext;
            if (entry.ShowStorePriceEditor) {
                if (!GroceryStorePricingDAO.SavePricing(entry)) {
                    return;
                }
            }
            // A new entry is added to its store's list only here, when the user saves.
            if (!entry.Store.Entries.Contains(entry)) {
                entry.Store.Entries.Add(entry);
            }
            // A department typed by name gets its ID from LookupOrCreateDepartment. For example,
            // typing "Bakery" with no ID yields an ID, and both stores and the Departments list
            // gain a Bakery department, so the entry can move between stores.
            if (StringUtils.IsNotEmpty(entry.DepartmentName) && StringUtils.IsEmpty(entry.DepartmentID)) {
                entry.DepartmentID = GroceryStoreDAO.LookupOrCreateDepartment(entry.DepartmentName);
                if (StringUtils.IsNotEmpty(entry.DepartmentID)) {
                    ShoppingListDepartment department = new ShoppingListDepartment();
                    department.DepartmentID = entry.DepartmentID;
                    department.DepartmentName = entry.DepartmentName;
                    department.Store = this.Store1;
                    this.Store1.EntriesByDept.Add(department);
                    department = new ShoppingListDepartment();
                    department.DepartmentID = entry.DepartmentID;
                    department.DepartmentName = entry.DepartmentName;
                    department.Store = this.Store2;
                    this.Store2.EntriesByDept.Add(department);
                    SelectItem<String> selectItem = new SelectItem<String>(entry.DepartmentID, entry.DepartmentName);
                    this.Departments.Add(selectItem);
                }
            }
            // Puts the entry in exactly the department of its store whose ID matches and takes it
            // out of any other, so a department change moves it.
            foreach (ShoppingListDepartment department in entry.Store.EntriesByDept) {
                if (entry.DepartmentID == department.DepartmentID) {
                    if (!department.Entries.Contains(entry)) {
                        department.Entries.Add(entry);
                    }
                } else {
                    if (department.Entries.Contains(entry)) {
                        department.Entries.Remove(entry);
                    }
                }
            }
            this.entryEditorPopup.IsOpen = false;
        }

        /// <summary>
        /// New entries were never added to any list, so cancelling discards them; existing entries
        /// are rolled back by CancelEdit.
        /// </summary>
        private void entryEditorPopupCancelButton_Click(object sender, RoutedEventArgs e) {
            ((ShoppingListEntry)this.entryEditorPopup.DataContext).CancelEdit();
            this.entryEditorPopup.IsOpen = false;
        }

        private void editPriceMenuItem_Click(object sender, RoutedEventArgs e) {
            MenuItem menuItem = (MenuItem)sender;
            if (menuItem.DataContext is ShoppingListEntry) {
                ShoppingListEntry entry = (ShoppingListEntry)menuItem.DataContext;
                this.ShowEntryEditorPopup(entry);
            }
        }

        #region ISyncListener Members

        /// <summary>
        /// Nothing needs to happen when a sync starts; the page reacts only to processed results.
        /// </summary>
        public void SyncStarted() {
        }

        public void SyncProcessed(SyncProcessedResultBean result) {
            // A shopping list changed on another device is shown again from the database. The sync
            // runs on a timer thread, so the page is reloaded on the UI thread.
            if (result.Changes.Any(change => StringUtils.StartsWithIgnoreCase(change.Table, "shopping_list"))) {
                this.Dispatcher.Invoke(new Action(() => {
                    this.LoadSavedShoppingList();
                    // LoadSavedShoppingList keeps the page's old AllStoresEntries collection, so
                    // it is rebuilt from the reloaded stores.
                    this.BuildAllStoresEntries();
                }));
            }
        }

        #endregion

        /// <summary>
        /// Reads the saved state but keeps the page's current AllStoresEntries, GroceryStores and
        /// Departments in place of the saved ones. It applies the result and keeps a clone as
        /// SavedState. Callers rebuild AllStoresEntries afterwards.
        /// </summary>
        private void LoadSavedShoppingList() {
            ShoppingListPageState savedState = ShoppingListDAO.GetSavedShoppingList();
            savedState.AllStoresEntries = this.AllStoresEntries;
            savedState.GroceryStores = this.GroceryStores;
            savedState.Departments = this.Departments;
            this.LoadShoppingListState(savedState);
            this.SavedState = ShoppingListDAO.Clone(savedState);
        }

        #region Add Recipe To Shopping List
        /// <summary>
        /// The recipe tree is rebuilt in alphabetical order each time the selector opens, so it
        /// reflects the recipes as they are then.
        /// </summary>
        private void addRecipeHyperlink_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.RecipeSelectorRootNodes = RecipeDAO.BuildRecipes(RecipeViewMode.Alphabetical, null);
            CommonUtility.OpenPopupNonTopmost(this.recipeSelectorPopup);
        }

        private void recipeSelectorPopupAddButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            RecipeTreeComposite selectedRecipeItem = (RecipeTreeComposite)this.recipeSelectorPopupTreeView.SelectedItem;
            // Only a RecipeItem can be added; any other tree node shows an error and leaves the
            // selector open.
            if (selectedRecipeItem != null && selectedRecipeItem is RecipeItem) {
                this.AddRecipeToShoppingList((RecipeItem)selectedRecipeItem);
                this.recipeSelectorPopup.IsOpen = false;
            } else {
                DialogUtility.ShowError("Please select a recipe to add to your shopping list");
            }
        }

        /// <summary>
        /// Each ingredient is merged into the first existing entry whose CanAdd accepts it. The
        /// rest become new Store1 entries, are grouped into departments, and then, only when two
        /// stores are shown and both are selected, move to Store2 when a Store2 preference matches.
        /// </summary>
        private void AddRecipeToShoppingList(RecipeItem recipeItem) {
            ShoppingListRecipe shoppingListRecipe = ShoppingListDAO.BuildShoppingListRecipe(recipeItem);
            this.Recipes.Add(shoppingListRecipe);
            List<ShoppingListRecipeIngredient> setOfIngredients = ShoppingListDAO.CompileShoppingListEntriesFromRecipe(shoppingListRecipe);
            List<ShoppingListRecipeIngredient> newIngredients = new List<ShoppingListRecipeIngredient>();
            foreach (ShoppingListRecipeIngredient ingredient in setOfIngredients) {
                bool foundMatch = false;
                // The first existing entry whose CanAdd accepts the ingredient takes it. For
                // example, if the list already has an entry that accepts the recipe's eggs,
                // AddSource adds them to it and no new entry is made.
                foreach (ShoppingListEntry existingEntry in this.AllStoresEntries) {
                    if (existingEntry.CanAdd(ingredient)) {
                        existingEntry.AddSource(ingredient);
                        foundMatch = true;
                        break;
                    }
                }
                if (!foundMatch) {
                    newIngredients.Add(ingredient);
                }
            }
            ObservableCollection<ShoppingListEntry> newEntries =
                new ObservableCollection<ShoppingListEntry>();
            foreach (ShoppingListRecipeIngredient ingredient in newIngredients) {
                ShoppingListEntry shoppingListEntry = new ShoppingListEntry(this.Store1, ingredient);
                newEntries.Add(shoppingListEntry);
                this.Store1.Entries.Add(shoppingListEntry);
                this.AllStoresEntries.Add(shoppingListEntry);
            }
            // The new entries must be placed in Store1's departments before the move below,
            // because MoveEntry looks for the department that holds each entry.
            ShoppingListDAO.GroupEntriesIntoDepartments(this.Store1.EntriesByDept, newEntries);

            // With Store2 not in use the list is empty, so every new entry stays in Store1. New
            // entries have no locked store, so only preferences decide here.
            List<StoreIngredientPreference> preferences = this.IsStore2InUse
                ? GroceryStoreDAO.GetStore2Preferences(this.Store1.ID, this.Store2.ID) : new List<StoreIngredientPreference>();
            foreach (ShoppingListEntry entry in newEntries) {
                foreach (StoreIngredientPreference preference in preferences) {
                    if (preference.Matches(entry)) {
                        this.MoveEntry(entry, this.Store1, this.Store2);
                        break;
                    }
                }
            }
        }

        private void recipeSelectorPopupCancelButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            this.recipeSelectorPopup.IsOpen = false;
        }
        #endregion Add Recipe To Shopping List

        /// <summary>
        /// Accessors for the attached template, set on drag sources in markup and read when the
        /// dragged adorner is created.
        /// </summary>
        public static DataTemplate GetDragDropTemplate(DependencyObject obj) {
            return (DataTemplate)obj.GetValue(DragDropTemplateProperty);
        }

        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value) {
            obj.SetValue(DragDropTemplateProperty, value);
        }

        /// <summary>
        /// Records the source control, its window, the start position, the pressed item container
        /// and that container's DataContext as the drag data. Preview events tunnel inward, so if
        /// nested item lists share this handler, the innermost list runs last and its item becomes
        /// the drag data.
        /// </summary>
        void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            sourceItemsControl = (ItemsControl)sender;
            Visual visual = e.OriginalSource as Visual;

            if (visual != null) {
                this.topWindow = Window.GetWindow(sourceItemsControl);

                // Get the initial mouse position and drag item
                this.initialMousePosition = e.GetPosition(this.topWindow);
                sourceItemContainer = sourceItemsControl.ContainerFromElement(visual) as FrameworkElement;

                if (sourceItemContainer != null) {
                    // Get the data for the drag item
                    draggedData = sourceItemContainer.DataContext;
                    // Remember the relative drag position, since during the drag the item will be represented within an Adorner
                    mouseDelta = e.GetPosition(sourceItemContainer);
                }
            }
        }

        /// <summary>
        /// Starts a drag once the pointer passes the drag threshold. The window is made a temporary
        /// drop target with its own handlers, so the adorner follows the pointer everywhere and
        /// areas outside the lists show no drop. DoDragDrop blocks until the drop or cancel, so all
        /// the steps after it clean up. Clearing draggedData keeps further moves from starting a
        /// second drag without a new press.
        /// </summary>
        void DragSource_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (draggedData != null && sourceItemContainer != null) {
                // Only drag when user moved the mouse by a reasonable amount.
                if (DragDropUtilities.IsDragMovementBigEnough(this.initialMousePosition, e.GetPosition(this.topWindow))) {
                    // Calculate relative initial mouse position
                    initialMouseOffset = this.initialMousePosition - sourceItemContainer.TranslatePoint(new Point(0, 0), this.topWindow);

                    // The data is wrapped under the custom format name, the only name the drop
                    // handlers read.
                    DataObject data = new DataObject(format.Name, draggedData);
                    bool savedAllowDrop = this.topWindow.AllowDrop;
                    this.topWindow.AllowDrop = true;
                    this.topWindow.DragEnter += TopWindow_DragEnter;
                    this.topWindow.DragOver += TopWindow_DragOver;
                    this.topWindow.DragLeave += TopWindow_DragLeave;

                    // Initiate the drag & drop operation
                    DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);

                    RemoveDraggedAdorner();

                    if (this.highlightedDragOverElement != null) {
                        ListBoxItemDragState.SetIsUnderDragCursor(this.highlightedDragOverElement, false);
                    }

                    this.hiddenDepartmentsListBox.Visibility = System.Windows.Visibility.Collapsed;
                    this.hiddenDepartmentsListBox2.Visibility = System.Windows.Visibility.Collapsed;

                    this.topWindow.AllowDrop = savedAllowDrop;
                    this.topWindow.DragEnter -= TopWindow_DragEnter;
                    this.topWindow.DragOver -= TopWindow_DragOver;
                    this.topWindow.DragLeave -= TopWindow_DragLeave;


                    draggedData = null;
                }
            }
        }

        void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            draggedData = null;
        }

        /// <summary>
        /// Stores the target and its scroll viewer for auto-scrolling in DragOver, then lets
        /// SetupDragDrop decide whether this is a reorder. The event is marked handled only when
        /// reordering, so an entry dragged over a department list leaves it open to other handlers
        /// on its route.
        /// </summary>
        void DropTarget_PreviewDragEnter(object sender, DragEventArgs e) {
            targetItemsControl = (ItemsControl)sender;
            targetItemsControlScrollViewer = CommonUtility.FindVisualChild<ScrollViewer>(targetItemsControl);
            object data = e.Data.GetData(format.Name);
            SetupDragDrop(e);

            if (data != null) {
                ShowDraggedAdorner(e.GetPosition(this.topWindow));

                if (reordering) {
                    CreateInsertionAdorner();
                }
            }

            if (reordering) {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Scrolls the target when the pointer is within 10 units of its top or bottom edge, moving
        /// 10 units per event. For example, in a list 300 high, a pointer at y = 295 is past 290,
        /// so the offset grows by 10.
        /// </summary>
        void DropTarget_PreviewDragOver(object sender, DragEventArgs e) {
            object data = e.Data.GetData(format.Name);
            SetupDragDrop(e);

            if (data != null) {
                // Enable auto scrolling when dragging near the top or the bottom. (Makes only sense if the item list is larger than the ListBox itself.)
                double scrollingWidth = 10;    // Size of the border where we need to scroll
                double mousePositionInTargetItemsControl = e.GetPosition(this.targetItemsControl).Y;
                double scrollOffset = 10;   // Distance to scroll
                if (mousePositionInTargetItemsControl < scrollingWidth) {
                    this.targetItemsControlScrollViewer.ScrollToVerticalOffset(this.targetItemsControlScrollViewer.VerticalOffset - scrollOffset);
                } else if (mousePositionInTargetItemsControl > this.targetItemsControl.ActualHeight - scrollingWidth) {
                    this.targetItemsControlScrollViewer.ScrollToVerticalOffset(this.targetItemsControlScrollViewer.VerticalOffset + scrollOffset);
                }

                ShowDraggedAdorner(e.GetPosition(this.topWindow));

                if (reordering) {
                    UpdateInsertionAdornerPosition();
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Handles three cases. An entry dropped on a department list moves to the department under
        /// the pointer. A department dropped on the other store's list moves all its entries to the
        /// same department there. Any other drop is a plain remove and insert at insertionIndex.
        /// Each case that changes an entry's department saves it for the ingredient or reminder,
        /// and saves a store preference when the store changes.
        /// </summary>
        void DropTarget_PreviewDrop(object sender, DragEventArgs e) {
            this.hiddenDepartmentsListBox.Visibility = System.Windows.Visibility.Collapsed;
            this.hiddenDepartmentsListBox2.Visibility = System.Windows.Visibility.Collapsed;
            object droppedData = e.Data.GetData(format.Name);
            int removeIndex = -1;

            if (droppedData != null) {
                if (droppedData is ShoppingListEntry && (this.targetItemsControl == this.buyEntriesByDeptListBox || this.targetItemsControl == this.buyEntriesByDeptListBox2 || this.targetItemsControl == this.hiddenDepartmentsListBox || this.targetItemsControl == this.hiddenDepartmentsListBox2)) {
                    ShoppingListDepartment sourceParent = (ShoppingListDepartment)this.sourceItemsControl.DataContext;
                    ShoppingListDepartment targetParent = (ShoppingListDepartment)CommonUtility.GetItemFromContainer(this.targetItemsControl, (DependencyObject)e.OriginalSource);
                    // With no department under the pointer, a visible department list falls back
                    // to the department with the source's ID, so a drop onto the other store keeps
                    // the entry's department. The hidden lists have no fallback.
                    if (targetParent == null && sourceParent != null) {
                        if(this.targetItemsControl == this.buyEntriesByDeptListBox || this.targetItemsControl == this.buyEntriesByDeptListBox2) {
                            foreach (ShoppingListDepartment targetDepartment in this.targetItemsControl.ItemsSource) {
                                if (sourceParent.DepartmentID == targetDepartment.DepartmentID) {
                                    targetParent = targetDepartment;
                                    break;
                                }
                            }
                        }
                    }
                    if (targetParent != null) {
                        ShoppingListEntry dragEntry = (ShoppingListEntry)droppedData;
                        ShoppingListStore sourceStore = sourceParent.Store;
                        ShoppingListStore targetStore = targetParent.Store;
                        // The source lists are emptied only for a Move effect; the target lists
                        // receive the entry in every case.
                        if ((e.Effects & DragDropEffects.Move) != 0) {
                            sourceParent.Entries.Remove(dragEntry);
                            sourceStore.Entries.Remove(dragEntry);
                            dragEntry.Store = null;
                        }
                        //Department list
                        targetParent.Entries.Add(dragEntry);
                        //Store list
                        targetStore.Entries.Add(dragEntry);
                        dragEntry.Store = targetStore;
                        // The "-1" department, used for "Other", is saved as a null DepartmentID.
                        dragEntry.DepartmentID = targetParent.DepartmentID == "-1" ? null : targetParent.DepartmentID;
                        dragEntry.DepartmentName = targetParent.DepartmentName;
                        if (StringUtils.IsNotEmpty(dragEntry.IngredientID)) {
                            IngredientDAO.SaveDepartment(dragEntry.IngredientID, dragEntry.DepartmentID);
                        } else if(StringUtils.IsNotEmpty(dragEntry.RemindMeID)) {
                            RemindMeItemDAO.UpdateRemindMeItemDepartment(dragEntry.RemindMeID, dragEntry.DepartmentID);
                        }
                        // A preference is saved only when both stores are chosen and differ, and
                        // these preferences drive later redistribution to Store2.
                        if (StringUtils.IsNotEmpty(sourceStore.ID) && StringUtils.IsNotEmpty(targetStore.ID) && sourceStore.ID != targetStore.ID) {
                            GroceryStoreDAO.SaveStorePreference(dragEntry, targetStore, sourceStore);
                        }
                    }
                } else if (droppedData is ShoppingListDepartment && this.sourceItemsControl != this.targetItemsControl) {
                    ShoppingListDepartment dragDepartment = (ShoppingListDepartment)droppedData;
                    ShoppingListDepartment targetDept = null;
                    foreach (ShoppingListDepartment target in this.targetItemsControl.ItemsSource) {
                        if (dragDepartment.DepartmentID == target.DepartmentID) {
                            targetDept = target;
                            break;
                        }
                    }
                    if (targetDept != null) {
                        ShoppingListStore sourceStore = dragDepartment.Store;
                        ShoppingListStore targetStore = targetDept.Store;
                        if ((e.Effects & DragDropEffects.Move) != 0) {
                            foreach (ShoppingListEntry dragEntry in dragDepartment.Entries) {
                                sourceStore.Entries.Remove(dragEntry);
                                //Department list
                                targetDept.Entries.Add(dragEntry);
                                //Store list
                                targetStore.Entries.Add(dragEntry);
                                dragEntry.Store = targetStore;
                                dragEntry.DepartmentID = targetDept.DepartmentID == "-1" ? null : targetDept.DepartmentID;
                                dragEntry.DepartmentName = targetDept.DepartmentName;
                                if (StringUtils.IsNotEmpty(dragEntry.IngredientID)) {
                                    IngredientDAO.SaveDepartment(dragEntry.IngredientID, dragEntry.DepartmentID);
                                } else if (StringUtils.IsNotEmpty(dragEntry.RemindMeID)) {
                                    RemindMeItemDAO.UpdateRemindMeItemDepartment(dragEntry.RemindMeID, dragEntry.DepartmentID);
                                }
                                if (StringUtils.IsNotEmpty(sourceStore.ID) && StringUtils.IsNotEmpty(targetStore.ID) && sourceStore.ID != targetStore.ID) {
                                    GroceryStoreDAO.SaveStorePreference(dragEntry, targetStore, sourceStore);
                                }
                            }
                            // Entries are cleared after the loop rather than removed inside it,
                            // because the loop enumerates this collection.
                            dragDepartment.Entries.Clear();
                        }
                    }
                } else {
                    if ((e.Effects & DragDropEffects.Move) != 0) {
                        removeIndex = DragDropUtilities.RemoveItemFromItemsControl(sourceItemsControl, droppedData);
                    }
                    // When a reorder stays in one list, removing the item shifts later indexes.
                    // For example, in [a, b, c, d], dragging a to before d gives insertionIndex 3,
                    // which becomes 2 after a is removed at 0, so the result is [b, c, a, d].
                    if (removeIndex != -1 && sourceItemsControl == targetItemsControl && removeIndex < insertionIndex) {
                        insertionIndex--;
                    }
                    DragDropUtilities.InsertItemInItemsControl(targetItemsControl, droppedData, insertionIndex);
                    
                    if (droppedData is ShoppingListEntry && targetItemsControl.DataContext is ShoppingListDepartment) {
                        ShoppingListEntry dragEntry = (ShoppingListEntry)droppedData;
                        ShoppingListDepartment sourceParent = (ShoppingListDepartment)this.sourceItemsControl.DataContext;
                        ShoppingListDepartment targetParent = (ShoppingListDepartment)this.targetItemsControl.DataContext;
                        ShoppingListStore sourceStore = sourceParent.Store;
                        ShoppingListStore targetStore = targetParent.Store;
                        // The store lists change only when the entry crosses stores; the
                        // department lists were already updated by the remove and insert above.
                        if (sourceStore != targetStore) {
                            sourceStore.Entries.Remove(dragEntry);
                            targetStore.Entries.Add(dragEntry);
                        }
                        dragEntry.Store = targetStore;
                        dragEntry.DepartmentID = targetParent.DepartmentID == "-1" ? null : targetParent.DepartmentID;
                        dragEntry.DepartmentName = targetParent.DepartmentName;
                        if (StringUtils.IsNotEmpty(dragEntry.IngredientID)) {
                            IngredientDAO.SaveDepartment(dragEntry.IngredientID, dragEntry.DepartmentID);
                        } else if(StringUtils.IsNotEmpty(dragEntry.RemindMeID)) {
                            RemindMeItemDAO.UpdateRemindMeItemDepartment(dragEntry.RemindMeID, dragEntry.DepartmentID);
                        }
                        if (StringUtils.IsNotEmpty(sourceStore.ID) && StringUtils.IsNotEmpty(targetStore.ID) && sourceStore.ID != targetStore.ID) {
                            GroceryStoreDAO.SaveStorePreference(dragEntry, targetStore, sourceStore);
                        }
                    }
                }
                RemoveDraggedAdorner();

                if (reordering) {
                    RemoveInsertionAdorner();
                }

                if (this.highlightedDragOverElement != null) {
                    ListBoxItemDragState.SetIsUnderDragCursor(this.highlightedDragOverElement, false);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Only the insertion marker is removed; the dragged adorner stays and is moved by the
        /// window's own drag handlers.
        /// </summary>
        void DropTarget_PreviewDragLeave(object sender, DragEventArgs e) {
            object data = e.Data.GetData(format.Name);

            if (data != null) {
                if (reordering) {
                    RemoveInsertionAdorner();
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Decides what the current drag target does. An entry over a department list only
        /// highlights the container under the pointer and returns without touching Effects or
        /// reordering. Otherwise, a target that accepts the data type becomes a reorder target, and
        /// any other target gets insertionIndex -1 and no drop effect.
        /// </summary>
        void SetupDragDrop(DragEventArgs e) {
            int targetItemCount = targetItemsControl.Items.Count;
            object data = e.Data.GetData(format.Name);
            reordering = false;
            if (data is ShoppingListEntry) {
                if (this.targetItemsControl == this.buyEntriesByDeptListBox || this.targetItemsControl == this.buyEntriesByDeptListBox2 || this.targetItemsControl == this.hiddenDepartmentsListBox || this.targetItemsControl == this.hiddenDepartmentsListBox2) {
                    if (targetItemCount > 0) {
                        if (this.highlightedDragOverElement != null) {
                            ListBoxItemDragState.SetIsUnderDragCursor(this.highlightedDragOverElement, false);
                        }
                        targetItemContainer = this.targetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource) as FrameworkElement;
                        if (targetItemContainer != null) {
                            // Highlight the ListBoxItem (or whatever the ItemContainer is) that is currently under the cursor
                            // to indicate where the dragged item would be inserted
                            this.highlightedDragOverElement = targetItemContainer;
                            ListBoxItemDragState.SetIsUnderDragCursor(this.highlightedDragOverElement, true);
                        }
                    }
                    return;
                }
            }
            // In reorder mode the pointer in the lower half of item 2 gives insertionIndex 3. A
            // pointer past the last item gives the item count, and an empty list gives 0.
            if (DragDropUtilities.IsDropDataTypeAllowed(data, targetItemsControl.ItemsSource)) {
                reordering = true;
                if (targetItemCount > 0) {
                    hasVerticalOrientation = DragDropUtilities.HasVerticalOrientation(targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
                    targetItemContainer = targetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource) as FrameworkElement;

                    if (targetItemContainer != null) {
                        Point positionRelativeToItemContainer = e.GetPosition(targetItemContainer);
                        isInFirstHalf = DragDropUtilities.IsInFirstHalf(targetItemContainer, positionRelativeToItemContainer, hasVerticalOrientation);
                        insertionIndex = targetItemsControl.ItemContainerGenerator.IndexFromContainer(targetItemContainer);
                        if (!isInFirstHalf) {
                            insertionIndex++;
                        }
                    } else {
                        targetItemContainer = targetItemsControl.ItemContainerGenerator.ContainerFromIndex(targetItemCount - 1) as FrameworkElement;
                        isInFirstHalf = false;
                        insertionIndex = targetItemCount;
                    }
                } else {
                    targetItemContainer = null;
                    insertionIndex = 0;
                }
            } else {
                targetItemContainer = null;
                insertionIndex = -1;
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// The window's handlers run only where no drop target marked the event handled, so they
        /// keep the adorner under the pointer and report no drop there.
        /// </summary>
        void TopWindow_DragEnter(object sender, DragEventArgs e) {
            ShowDraggedAdorner(e.GetPosition(this.topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        void TopWindow_DragOver(object sender, DragEventArgs e) {
            ShowDraggedAdorner(e.GetPosition(this.topWindow));
            // Over areas that are not drop targets, the first store's hidden department list is
            // collapsed again.
            this.hiddenDepartmentsListBox.Visibility = System.Windows.Visibility.Collapsed;
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the window removes the adorner and the highlight; the next DragEnter or DragOver
        /// creates the adorner again.
        /// </summary>
        void TopWindow_DragLeave(object sender, DragEventArgs e) {
            RemoveDraggedAdorner();
            if (this.highlightedDragOverElement != null) {
                ListBoxItemDragState.SetIsUnderDragCursor(this.highlightedDragOverElement, false);
            }
            e.Handled = true;
        }

        /// <summary>
        /// The adorner is created once per drag, on the adorner layer of the window content, using
        /// the source control's DragDropTemplate; later calls only move it to the pointer.
        /// </summary>
        void ShowDraggedAdorner(Point currentPosition) {
            if (this.draggedAdorner == null) {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this.topWindow.Content as Visual);
                draggedAdorner = new DraggedAdorner(this.draggedData, GetDragDropTemplate(this.sourceItemsControl), this.topWindow.Content as UIElement, adornerLayer);
            }
            draggedAdorner.SetPosition(currentPosition.X, currentPosition.Y);
        }

        void RemoveDraggedAdorner() {
            if (this.draggedAdorner != null) {
                this.draggedAdorner.Detach();
                this.draggedAdorner = null;
            }
        }

        /// <summary>
        /// An empty target list has no container, so no insertion marker is drawn.
        /// </summary>
        void CreateInsertionAdorner() {
            if (this.targetItemContainer != null) {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this.targetItemContainer);
                insertionAdorner = new InsertionAdorner(hasVerticalOrientation, isInFirstHalf, targetItemContainer, adornerLayer);
            }
        }

        /// <summary>
        /// Redraws the existing marker on the side chosen by the last SetupDragDrop.
        /// </summary>
        void UpdateInsertionAdornerPosition() {
            if (insertionAdorner != null) {
                insertionAdorner.IsInFirstHalf = isInFirstHalf;
                insertionAdorner.InvalidateVisual();
            }
        }

        void RemoveInsertionAdorner() {
            if (insertionAdorner != null) {
                insertionAdorner.Detach();
                insertionAdorner = null;
            }
        }

        /// <summary>
        /// While an entry is dragged in the grouped view, the hidden department list of the store
        /// grid under the pointer is shown and the other one is collapsed. Both are collapsed again
        /// on a drop and after the drag ends.
        /// </summary>
        private void storeGrid_PreviewDragOver(object sender, DragEventArgs e) {
            object data = e.Data.GetData(format.Name);
            if (data != null && data is ShoppingListEntry && GroupEntriesByDepartment) {
                this.hiddenDepartmentsListBox.Visibility = System.Windows.Visibility.Collapsed;
                this.hiddenDepartmentsListBox2.Visibility = System.Windows.Visibility.Collapsed;
                if (sender == store1Grid) {
                    this.hiddenDepartmentsListBox.Visibility = System.Windows.Visibility.Visible;
                } else if (sender == this.store2Grid) {
                    this.hiddenDepartmentsListBox2.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
    }
}

/*
 * Backs a recipe browsing page that binds to itself: a folder tree of recipes grouped by a chosen
 * view mode, a zoomable photo gallery of the recipes under the selected folder, a hover preview
 * and navigation to a recipe's page. Changing the view mode rebuilds the tree and then the recipe
 * list. Selecting a folder rebuilds only the list, gathering recipes from that folder and all its
 * descendants and sorting them by text. Hovering a gallery item loads the full recipe into a
 * shared popup that closes once the mouse moves past the drag threshold.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CyteRo.source.common.dragdrop;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.common.enums;

namespace CyteRo.ui.recipe
{
    /// <summary>
    /// Interaction logic for RecipeBrowserPage.xaml
    /// </summary>
    public partial class RecipeBrowserPage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Window and mouse start point captured when the preview popup opens; the PreviewMouseMove
        /// handler measures later positions against them.
        /// </summary>
        private Window topWindow;
        private Point initialMousePosition;
        /// <summary>
        /// Loaded from application resources on the first hover and reused for every later preview,
        /// with only its DataContext changing.
        /// </summary>
        private Popup recipeQuickViewPopup;

        public event PropertyChangedEventHandler PropertyChanged;

        private RecipeViewMode _recipeViewMode = RecipeViewMode.Category;

        public RecipeBrowserPage()
        {
            InitializeComponent();
            // The page is its own binding source, so the properties below feed the XAML directly.
            DataContext = this;

            // Folders are built first because BuildRecipes reads the tree's selected item and does
            // nothing while it is null.
            BuildFolders();
            BuildRecipes();

            _recipeViewModes = new List<string>();
            // Only the modes with folders are offered, since the folder tree needs a folder node type.
            foreach (RecipeViewMode e in System.Enum.GetValues(typeof(RecipeViewMode))) {
                if (e.IsGrouping()) {
                    _recipeViewModes.Add(e.DisplayName());
                }
            }
        }

        private void NotifyPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Creates a root node of the type the current view mode supplies, fills it with that
        /// mode's tree from the DAO, expands it and marks its first child, if any, as selected. A
        /// new collection replaces RootFolders so the tree binding picks up the change.
        /// </summary>
        private void BuildFolders() {
            RecipeTreeComposite rootFolder = SelectedRecipeViewMode.GetNodeInstance();
            rootFolder.Text = "All Recipes";
            rootFolder.Children = RecipeDAO.BuildRecipeTree(SelectedRecipeViewMode);
            rootFolder.IsExpanded = true;
            if (rootFolder.Children.Count > 0) {
                rootFolder.Children[0].IsSelected = true;
            }
            
            RootFolders = new ObservableCollection<RecipeTreeComposite>();
            RootFolders.Add(rootFolder);
        }

        private ObservableCollection<RecipeTreeComposite> _rootFolders;
        public ObservableCollection<RecipeTreeComposite> RootFolders {
            get { return _rootFolders; }
            set {
                if (_rootFolders != value) {
                    _rootFolders = value;
                    NotifyPropertyChanged("RootFolders");
                }
            }
        }

        private ObservableCollection<RecipeTreeComposite> _recipeList;
        public ObservableCollection<RecipeTreeComposite> RecipeList {
            get { return _recipeList; }
            set {
                if (_recipeList != value) {
                    _recipeList = value;
                    NotifyPropertyChanged("RecipeList");
                }
            }
        }

        public RecipeViewMode SelectedRecipeViewMode {
            get { return _recipeViewMode; }
            set {
                if (_recipeViewMode != value) {
                    _recipeViewMode = value;
                    NotifyPropertyChanged("SelectedRecipeViewMode");
                    // The recipe list is drawn from the folder tree, so the tree must be rebuilt
                    // first.
                    BuildFolders();
                    BuildRecipes();
                }
            }
        }

        /// <summary>
        /// Matches the name case-insensitively against every mode's display name. A match switches
        /// the mode, which rebuilds folders and recipes, and closes the popup. No match leaves the
        /// mode unchanged and shows an error.
        /// </summary>
        public string SelectedRecipeViewModeName {
            get { return SelectedRecipeViewMode.DisplayName(); }
            set {
                bool valueFound = false;
                foreach (RecipeViewMode e in System.Enum.GetValues(typeof(RecipeViewMode))) {
                    if (value.EqualsIgnoreCase(e.DisplayName())) {
                        valueFound = true;
                        SelectedRecipeViewMode = e;
                        NotifyPropertyChanged("SelectedRecipeViewModeName");
                        organizeByPopup.IsOpen = false;
                        break;
                    }
                }
                if (!valueFound) {
                    DialogUtility.ShowError("Could not find recipe view mode: " + value);
                }
            }
        }

        private List<string> _recipeViewModes;
        public List<string> RecipeViewModes {
            get { return _recipeViewModes; }
        }

        /// <summary>
        /// Items are as wide as the slider value and 20 units taller, e.g. a slider value of 100
        /// gives items 100 wide by 120 high.
        /// </summary>
        public double RecipePhotoGalleryItemHeight {
            get { return zoomSlider.Value + 20; }
        }

        public double RecipePhotoGalleryItemWidth {
            get { return zoomSlider.Value; }
        }

        private void zoomPopup_MouseLeave(object sender, RoutedEventArgs e) {
            zoomPopup.IsOpen = false;
        }

        private void zoomButton_Click(object sender, RoutedEventArgs e) {
            zoomPopup.IsOpen = true;
        }

        private void recipe_ToolTipOpening(object sender, ToolTipEventArgs e) {
            if (sender is FrameworkElement && ((FrameworkElement) sender).DataContext is RecipeItem) {
                RecipeItem recipeItem = (RecipeItem)((FrameworkElement)sender).DataContext;

                // Listening on the whole window lets movement anywhere, not just over this item,
                // close the preview.
                topWindow = Window.GetWindow(this);
                initialMousePosition = Mouse.GetPosition(topWindow);
                topWindow.PreviewMouseMove += topWindow_PreviewMouseMove;

                // The gallery item carries only the ID, so the full recipe is fetched, with its
                // source and category resolved only when their IDs are not empty.
                Recipe recipe = RecipeDAO.GetRecipe(recipeItem.ID);
                if (recipe.SourceID.IsNotEmpty()) {
                    recipe.Source = RecipeDAO.GetFullSource(recipe.SourceID);
                }
                if (recipe.CategoryID.IsNotEmpty()) {
                    recipe.Category = RecipeDAO.GetFullCategory(recipe.CategoryID);
                }

                if (recipeQuickViewPopup == null) {
                    recipeQuickViewPopup = (Popup)Application.Current.FindResource("recipeQuickViewPopup");
                }
                recipeQuickViewPopup.DataContext = recipe;
                recipeQuickViewPopup.OpenPopupNonTopmost();

                // Handling the event suppresses the standard tooltip so only the popup shows.
                e.Handled = true;
            }
        }

        void topWindow_PreviewMouseMove(object sender, MouseEventArgs e) {
            // Once the pointer has moved far enough to count as a drag, the handler detaches
            // itself and closes the preview.
            if (DragDropUtilities.IsDragMovementBigEnough(initialMousePosition, e.GetPosition(topWindow))) {
                topWindow.PreviewMouseMove -= topWindow_PreviewMouseMove;
                recipeQuickViewPopup.IsOpen = false;
            }
        }

        private void BuildRecipes() {
            if (FoldersTreeView.SelectedItem != null) {
                RecipeFolder selectedFolder = (RecipeFolder)FoldersTreeView.SelectedItem;
                RecipeList = GetFolderRecipes(selectedFolder);
                // Sorts in place by Text: each later item that sorts before position i is swapped
                // with it. Move(j, i) pulls item j forward, pushing the old item i to i + 1, and
                // Move(i + 1, j) sends that item back to j. For [C, B, A], i = 0 gives [B, C, A]
                // and then [A, C, B]; i = 1 gives [A, B, C]. Lists of fewer than two items skip
                // the loop.
                for (int i = 0; i < RecipeList.Count - 1; i++) {
                    for (int j = i + 1; j < RecipeList.Count; j++) {
                        if (RecipeList[j].Text.CompareTo(RecipeList[i].Text) < 0) {
                            RecipeList.Move(j, i);
                            RecipeList.Move(i + 1, j);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects recipes depth-first: the folder's own recipes for the current view mode,
        /// followed by each child's in order. The root has no recipes of its own and only gathers
        /// its children's, so selecting it lists every recipe in the tree.
        /// </summary>
        private ObservableCollection<RecipeTreeComposite> GetFolderRecipes(RecipeTreeComposite folder) {
            ObservableCollection<RecipeTreeComposite> retval = new ObservableCollection<RecipeTreeComposite>();
            if (folder != RootFolders[0]) {
                retval = RecipeDAO.BuildRecipes(SelectedRecipeViewMode, folder.ID);
            }
            foreach (RecipeTreeComposite child in folder.Children) {
                foreach (RecipeTreeComposite recipe in GetFolderRecipes(child)) {
                    retval.Add(recipe);
                }
            }
            return retval;
        }

        private void zoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Both sizes are computed from the slider with no backing field, so each change must
            // be announced for the gallery bindings to re-read them.
            NotifyPropertyChanged("RecipePhotoGalleryItemHeight");
            NotifyPropertyChanged("RecipePhotoGalleryItemWidth");
        }

        private void recipePhotoGallery_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {     // Only load recipe if double-clicking the left button
                // Walking up from the clicked element finds the gallery item. Clicks on empty
                // space or other parts of the list find none and are ignored.
                ListBoxItem item = ((DependencyObject)e.OriginalSource).FindAncestor<ListBoxItem>();
                if (item != null && item.DataContext is RecipeItem) {
                    RecipeItem recipeItem = (RecipeItem)item.DataContext;
                    ViewRecipe(recipeItem.ID);
                }
            }
        }

        private void ViewRecipe(string recipeID) {
            RecipeViewPage recipeViewPage = new RecipeViewPage(recipeID);
            NavigationService.Navigate(recipeViewPage);
        }

        private void FoldersTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            // A new folder selection refills the gallery with that folder's recipes and its
            // subfolders'.
            BuildRecipes();
        }

        private void organizeByButton_Click(object sender, RoutedEventArgs e) {
            organizeByPopup.IsOpen = true;
        }

        private void organizeByPopup_MouseLeave(object sender, MouseEventArgs e) {
            organizeByPopup.IsOpen = false;
        }
    }
}

/*
 * Code-behind for a WPF page that edits one recipe and hands a string result back to the page that
 * navigated to it. The page is its own DataContext and exposes the recipe and several lookup
 * collections loaded from the DAOs. Users can add, remove and reorder ingredient and instruction
 * rows, set a photo from a file or the clipboard, pick a category and a source from a popup tree,
 * and add side dishes. Drag-reordering keeps its state in fields: mouse-down records the source
 * item, mouse-move starts DoDragDrop, and the drop-target handlers compute an insertion index and
 * move the item. A snapshot taken on load and after each successful save is compared when the user
 * navigates away or closes, to decide whether to prompt about unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.common.dragdrop;
using CyteRo.source.common.interfaces;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.common.enums;
using CyteRo.source.recipe.ingredients.dao;
using System.ComponentModel;
using WindowsInput;

namespace CyteRo.ui.recipe {
    public partial class RecipeEditPage : PageFunction<string>, INotifyPropertyChanged, IHandlesNavigating, IHandlesClosing {

        /// <summary>
        /// Mouse position in window coordinates at left-button-down. Mouse-move compares it with
        /// the current position to decide whether the pointer has moved far enough to start a drag.
        /// </summary>
        private Point initialMousePosition;
        /// <summary>
        /// Distance from the dragged container's top-left corner to the mouse-down point, in window
        /// coordinates. It is computed when the drag actually starts.
        /// </summary>
        private Vector initialMouseOffset;
        /// <summary>
        /// Mouse-down position relative to the pressed item container.
        /// </summary>
        private Point mouseDelta;
        /// <summary>
        /// DataContext of the pressed item container. While this is non-null, the next large enough
        /// mouse move starts a drag. It is cleared on button-up and after DoDragDrop returns, so a
        /// single press starts at most one drag.
        /// </summary>
        private Object draggedData;
        private DraggedAdorner draggedAdorner;
        private InsertionAdorner insertionAdorner;
        /// <summary>
        /// Window that hosts the source ItemsControl. During a drag it temporarily accepts drops so
        /// the dragged adorner can follow the pointer anywhere over it.
        /// </summary>
        private Window topWindow;
        private ItemsControl sourceItemsControl;
        private FrameworkElement sourceItemContainer;
        private ItemsControl targetItemsControl;
        private FrameworkElement targetItemContainer;
        /// <summary>
        /// Scroll viewer found inside the target control on drag-enter. Drag-over scrolls it when
        /// the pointer is near the target's top or bottom edge.
        /// </summary>
        private ScrollViewer targetItemsControlScrollViewer;
        private bool hasVerticalOrientation;
        /// <summary>
        /// Index in the target's items where a drop would insert. DecideDropTarget sets it; it is
        /// -1 when the dragged data type is not allowed there.
        /// </summary>
        private int insertionIndex;
        /// <summary>
        /// True when the pointer is over the first half of the target container, so the drop goes
        /// before that item rather than after it.
        /// </summary>
        private bool isInFirstHalf;
        /// <summary>
        /// Custom clipboard format whose name keys the drag payload. Every drop handler reads data
        /// only under this name, so drags that carry other data are ignored.
        /// </summary>
        private DataFormat format = DataFormats.GetDataFormat("DragDropItemsControl");

        /// <summary>
        /// Copy of the recipe as of load or the last successful save. Leaving compares the live
        /// recipe against it to detect unsaved edits.
        /// </summary>
        private Recipe _lastSavedRecipe;
        private Recipe _recipe;
        private ObservableCollection<Ingredient> _ingredients;
        private ObservableCollection<SelectItem<String>> _uoms;
        private ObservableCollection<SelectItem<String>> _yieldUoms;
        private ObservableCollection<SelectItem<String>> _difficultyRatings;
        private ObservableCollection<SelectItem<String>> _authors;
        private ObservableCollection<RecipeTreeComposite> _recipesForSideDishes;
        /// <summary>
        /// Which tree the popup is showing, category or source. Creating a new folder uses it to
        /// build a node of the matching kind.
        /// </summary>
        private RecipeViewMode treeViewComboViewMode;
        /// <summary>
        /// Set when Ctrl+0 is pressed and consumed on key-up, which inserts a degree sign.
        /// </summary>
        private bool degreeOnDeck;

        /// <summary>
        /// Attached property holding the template used to draw the dragged item. ShowDraggedAdorner
        /// reads it from the source ItemsControl.
        /// </summary>
        public static readonly DependencyProperty DragDropTemplateProperty = DependencyProperty.RegisterAttached("DragDropTemplate", typeof(DataTemplate), typeof(RecipeEditPage), new UIPropertyMetadata(null));

        /// <summary>
        /// Loads the recipe by its ID through RecipeDAO, then runs the shared initialization.
        /// </summary>
        public RecipeEditPage(String recipeID) {
            this.Recipe = RecipeDAO.GetRecipe(recipeID);
            Initialize();
        }

        public RecipeEditPage(Recipe recipe) {
            this.Recipe = recipe;
            Initialize();
        }

        /// <summary>
        /// Sets the DataContext and fills every bound collection before InitializeComponent. The
        /// bindings created from the XAML therefore read properties that are already filled,
        /// instead of depending on later change notifications.
        /// </summary>
        private void Initialize() {
            this.DataContext = this;
            BuildLovs();
            this.RecipesForSideDishes = RecipeDAO.BuildRecipes(RecipeViewMode.Alphabetical);
            InitializeComponent();
        }

        /// <summary>
        /// Accessor for the DragDropTemplate attached property.
        /// </summary>
        public static DataTemplate GetDragDropTemplate(DependencyObject obj) {
			return (DataTemplate)obj.GetValue(DragDropTemplateProperty);
		}

		public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value) {
			obj.SetValue(DragDropTemplateProperty, value);
        }

        #region " Data Binding "

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for one property name; nothing happens if there are no
        /// subscribers.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The setter notifies only when the reference changes. Save relies on this by setting the
        /// recipe to null and then back to force every binding to re-read it.
        /// </summary>
        public Recipe Recipe {
            get {
                return _recipe;
            }
            set {
                if (_recipe != value) {
                    _recipe = value;
                    NotifyPropertyChanged("Recipe");
                }
            }
        }

        public ObservableCollection<Ingredient> Ingredients {
            get {
                return _ingredients;
            }
            set {
                if (_ingredients != value) {
                    _ingredients = value;
                    NotifyPropertyChanged("Ingredients");
                }
            }
        }

        public ObservableCollection<SelectItem<String>> Uoms {
            get {
                return _uoms;
            }
            set {
                if (_uoms != value) {
                    _uoms = value;
                    NotifyPropertyChanged("Uoms");
                }
            }
        }

        public ObservableCollection<SelectItem<String>> YieldUoms {
            get {
                return _yieldUoms;
            }
            set {
                if (_yieldUoms != value) {
                    _yieldUoms = value;
                    NotifyPropertyChanged("YieldUoms");
                }
            }
        }

        public ObservableCollection<SelectItem<String>> DifficultyRatings {
            get {
                return _difficultyRatings;
            }
            set {
                if (_difficultyRatings != value) {
                    _difficultyRatings = value;
                    NotifyPropertyChanged("DifficultyRatings");
                }
            }
        }

        public ObservableCollection<SelectItem<String>> Authors {
            get {
                return _authors;
            }
            set {
                if (_authors != value) {
                    _authors = value;
                    NotifyPropertyChanged("Authors");
                }
            }
        }

        public ObservableCollection<RecipeTreeComposite> RecipesForSideDishes {
            get {
                return _recipesForSideDishes;
            }
            set {
                if (_recipesForSideDishes != value) {
                    _recipesForSideDishes = value;
                    NotifyPropertyChanged("RecipesForSideDishes");
                }
            }
        }

        #endregion

        /// <summary>
        /// Reloads all five lookup collections that the page binds to. It runs at construction and
        /// after each successful save, so items created by the save appear in the lists.
        /// </summary>
        private void BuildLovs() {
            this.Ingredients = IngredientDAO.GetIngredients(IngredientDAO.IngredientFilterMode.All);
            this.Uoms = CommonDAO.GetUoms();
            this.YieldUoms = RecipeDAO.GetYieldUoms();
            this.DifficultyRatings = RecipeDAO.GetDifficulties();
            this.Authors = RecipeDAO.GetAuthors();
        }

        /// <summary>
        /// Runs once the page is loaded and the item controls exist, which AddIngredient and
        /// AddInstruction need to find the new row's text box.
        /// </summary>
        private void this_Loaded(object sender, RoutedEventArgs e) {
            
            // create a blank ingredient and instruction
            if (Recipe.Ingredients.Count == 0) {
                AddIngredient(null);
            }
            if (Recipe.Instructions.Count == 0) {
                AddInstruction(null);
            }
            // The snapshot is taken after the blank rows are added, so an untouched new recipe
            // does not count as changed when the user leaves.
            _lastSavedRecipe = Recipe.DeepCopy();

            // bind source combobox
            if (StringUtils.IsNotEmpty(Recipe.SourceID)) {
                // The combo box holds only the currently chosen source, not a full list. The tree
                // popup replaces this single item when the user picks another node.
                this.sourceComboBox.Items.Add(RecipeDAO.GetSource(Recipe.SourceID));
                this.sourceComboBox.SelectedIndex = 0;
            }

            // bind category combobox
            if (StringUtils.IsNotEmpty(Recipe.CategoryID)) {
                this.categoryComboBox.Items.Add(RecipeDAO.GetCategory(Recipe.CategoryID));
                this.categoryComboBox.SelectedIndex = 0;
            }

            // focus somewhere so valiation happens
            recipeIngredientsItemsControl.Focus();
        }

        /// <summary>
        /// Marks ingredient rows with manual validation errors, then checks the whole page. A row
        /// with every field empty gets an error on its grid's Tag binding. A row with some data but
        /// no ingredient name gets an error on the name combo box's Text binding. For example, a
        /// row with amount "2" and unit "cup" but no name is flagged on the name.
        /// CommonUtility.IsValid then looks at the whole page, so errors from ordinary bindings
        /// elsewhere also block the save.
        /// </summary>
        private Boolean ValidateRecipe() {

            // simulate validation errors for ingredients if left blank
            // (just to call the user's attention to them)
            foreach (RecipeIngredient recipeIngredient in Recipe.Ingredients) {
                if (recipeIngredient.Amount == null && recipeIngredient.ScaleQty == null && StringUtils.IsEmpty(recipeIngredient.ScaleUom) && StringUtils.IsEmpty(recipeIngredient.Uom) && StringUtils.IsEmpty(recipeIngredient.IngredientName) && StringUtils.IsEmpty(recipeIngredient.Preparation)) {
                    // The error is attached to the Tag binding of the row's grid so the whole row
                    // is highlighted, not any single field.
                    var exp = ((Grid)recipeIngredientsItemsControl.GetTemplatedControl(recipeIngredient, "ingredientGrid")).GetBindingExpression(Grid.TagProperty);
                    var ve = new ValidationError(new ExceptionValidationRule(), exp, "Blank ingredient rows are not allowed", null);
                    Validation.MarkInvalid(exp, ve);
                }
                else if (StringUtils.IsEmpty(recipeIngredient.IngredientName)) {
                    var exp = ((ComboBox)recipeIngredientsItemsControl.GetTemplatedControl(recipeIngredient, "recipeIngredientNameComboBox")).GetBindingExpression(ComboBox.TextProperty);
                    var ve = new ValidationError(new ExceptionValidationRule(), exp, "Ingredient must be selected", null);
                    Validation.MarkInvalid(exp, ve);
                }
            }

            // if anything is still invalid, display a message
            if (!CommonUtility.IsValid(this)) {
                DialogUtility.Show("Errors Found", "Errors Found", "Please fix all fields highlighted in red and then try saving again.", DialogUtility.DialogButtons.OK, DialogUtility.DialogIcon.None);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when validation passes and RecipeDAO.SaveRecipe reports success. On
        /// success it re-snapshots the recipe, clears PhotoChanged and reloads the lookup
        /// collections.
        /// </summary>
        private bool Save() {
            #region " Save recipe "

            // focus somewhere so valiation happens
            IInputElement keyboardFocus = Keyboard.FocusedElement;
            recipeIngredientsItemsControl.Focus();
            if (keyboardFocus != null) {
                keyboardFocus.Focus();
            }

            // check validations
            if (!ValidateRecipe()) {
                return false;
            }

            // save recipe
            String author = Recipe.Author;
            if (RecipeDAO.SaveRecipe(Recipe)) {
                // A fresh snapshot after saving means Leaving sees no changes until the user edits
                // again.
                _lastSavedRecipe = Recipe.DeepCopy();
                Recipe.PhotoChanged = false;

                // ugly hack to make screen refresh correctly, since all bindings point to the LOVs - but the LOVs have been refreshed
                // (need to refresh LOVs in case there was a change to the information that is stored within them (e.g. creating a new ingredient automatically will add the ingredient to the LOV)
                Recipe tmp = Recipe;
                // Because the setter notifies only on a reference change, passing through null is
                // what makes the bindings re-resolve against the newly built collections.
                Recipe = null;
                BuildLovs();
                Recipe = tmp;
                Recipe.Author = author;
                return true;
            } else {
                Recipe.Author = author;
                return false;
            }
            #endregion
        }

        /// <summary>
        /// Inserts a blank ingredient directly after the row that contains originalSource, or at
        /// the top when there is no source or no matching row. For example, a key press in the
        /// third row (index 2) inserts at index 3, while a null source gives -1 + 1 = 0. DoEvents
        /// lets the ItemsControl generate the new row's container before its quantity text box is
        /// looked up and focused. If the text box is not found, focus is left where it was.
        /// </summary>
        private void AddIngredient(Object originalSource) {
            int currentIndex = -1;
            if (originalSource != null && originalSource is DependencyObject) {
                var currentRecipeIngredient = (RecipeIngredient)recipeIngredientsItemsControl.GetItemFromContainer((DependencyObject)originalSource);
                if (currentRecipeIngredient != null) {
                    currentIndex = Recipe.Ingredients.IndexOf(currentRecipeIngredient);
                }
            }
            var newRecipeIngredient = new RecipeIngredient();
            Recipe.Ingredients.Insert(currentIndex + 1, newRecipeIngredient);
            CommonUtility.DoEvents();
            var firstTextBox = (TextBox)recipeIngredientsItemsControl.GetTemplatedControl(newRecipeIngredient, "recipeIngredientQuantityTextBox", false);
            if (firstTextBox != null) {
                firstTextBox.Focus();
            }
        }
        /// <summary>
        /// Removes the row whose container holds originalSource. If no item is found, the list is
        /// left unchanged.
        /// </summary>
        private void DeleteIngredient(Object originalSource) {
            var currentRecipeIngredient = (RecipeIngredient)recipeIngredientsItemsControl.GetItemFromContainer((DependencyObject)originalSource);
            if (currentRecipeIngredient != null) {
                Recipe.Ingredients.Remove(currentRecipeIngredient);
            }
        }

        /// <summary>
        /// Same insertion rule as AddIngredient, applied to instructions: after the current row, or
        /// at index 0 when there is no current row. Focus then moves to the new row's text box.
        /// </summary>
        private void AddInstruction(Object originalSource) {
            int currentIndex = -1;
            if (originalSource != null && originalSource is DependencyObject) {
                var currentRecipeInstruction = (RecipeInstruction)recipeInstructionsItemsControl.GetItemFromContainer((DependencyObject)originalSource);
                if (currentRecipeInstruction != null) {
                    currentIndex = Recipe.Instructions.IndexOf(currentRecipeInstruction);
                }
            }
            var newRecipeInstruction = new RecipeInstruction();
            Recipe.Instructions.Insert(currentIndex + 1, newRecipeInstruction);
            CommonUtility.DoEvents();
            var firstTextBox = (TextBox)recipeInstructionsItemsControl.GetTemplatedControl(newRecipeInstruction, "instructionsTextBox", false);
            if (firstTextBox != null) {
                firstTextBox.Focus();
            }
        }
        /// <summary>
        /// Removes the instruction whose container holds originalSource. Nothing is removed if no
        /// item matches.
        /// </summary>
        private void DeleteInstruction(Object originalSource) {
            var currentRecipeInstruction = (RecipeInstruction)recipeInstructionsItemsControl.GetItemFromContainer((DependencyObject)originalSource);
            if (currentRecipeInstruction != null) {
                Recipe.Instructions.Remove(currentRecipeInstruction);
            }
        }

        /// <summary>
        /// A null source always inserts the new ingredient at the top of the list.
        /// </summary>
        private void addIngredientsImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            AddIngredient(null);
        }

        private void removeIngredientHyperlink_Click(object sender, RoutedEventArgs e) {
            DeleteIngredient(e.OriginalSource);

        }

        private void addInstructionsImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            AddInstruction(null);
        }
        private void removeInstructionHyperlink_Click(object sender, RoutedEventArgs e) {
            DeleteInstruction(e.OriginalSource);

        }

        private void addPhotoImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            PickRecipePhoto();
        }

        /// <summary>
        /// Shows a file picker and loads the chosen file twice through ImageUtility, with the
        /// limits 480 and 180, into Photo and ThumbnailPhoto. PhotoChanged is set because Leaving
        /// checks that flag on its own, not through the recipe comparison. Cancelling the dialog
        /// changes nothing.
        /// </summary>
        private void PickRecipePhoto() {
            var fileDialog = new System.Windows.Forms.OpenFileDialog();
            fileDialog.Title = "Select Recipe Image";
            fileDialog.Filter = "Images|*.*";
            if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                Recipe.Photo = ImageUtility.LoadImage(fileDialog.FileName, 0, 480);
                Recipe.ThumbnailPhoto = ImageUtility.LoadImage(fileDialog.FileName, 0, 180);
                Recipe.PhotoChanged = true;
            }
        }

        /// <summary>
        /// Acts only when the clipboard holds an image. The bitmap is encoded to PNG bytes once,
        /// and both images are created from those bytes. Each size limit is capped by the image's
        /// own pixel height, so a 300-pixel-tall image gives 300 for the photo and 180 for the
        /// thumbnail.
        /// </summary>
        private void PagePaste_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (Clipboard.GetImage() != null) {
                var clipboardImage = Clipboard.GetImage();
                var clipboardBytes = ImageUtility.EncodeImage(clipboardImage, ".png");

                Recipe.Photo = ImageUtility.CreateImage(clipboardBytes, 0, Math.Min(clipboardImage.PixelHeight, 480));
                Recipe.ThumbnailPhoto = ImageUtility.CreateImage(clipboardBytes, 0, Math.Min(clipboardImage.PixelHeight, 180));
                Recipe.PhotoChanged = true;
            }
        }

        /// <summary>
        /// Clearing both images still sets PhotoChanged, so the removal counts as an unsaved change
        /// and is included in the next save.
        /// </summary>
        private void removePhotoMenuItem_Click(object sender, RoutedEventArgs e) {
            Recipe.Photo = null;
            Recipe.ThumbnailPhoto = null;
            Recipe.PhotoChanged = true;
        }

        private void changePhotoMenuItem_Click(object sender, RoutedEventArgs e) {
            PickRecipePhoto();
        }

        /// <summary>
        /// Enter or Ctrl+OemPlus inserts a row after the current one, and Ctrl+OemMinus deletes the
        /// current row. Modifiers are compared with ==, so adding Shift or Alt stops the Ctrl
        /// shortcuts from matching.
        /// </summary>
        private void ingredientGrid_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                AddIngredient(e.OriginalSource);
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemPlus) {
                AddIngredient(e.OriginalSource);
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemMinus) {
                DeleteIngredient(e.OriginalSource);
            }
        }

        /// <summary>
        /// Same key map as the ingredient grid, applied to instruction rows.
        /// </summary>
        private void instructionGrid_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                AddInstruction(e.OriginalSource);
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemPlus) {
                AddInstruction(e.OriginalSource);
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemMinus) {
                DeleteInstruction(e.OriginalSource);

            }
        }

        /// <summary>
        /// Navigating away and closing the window both go through Leaving, so either can be
        /// cancelled there.
        /// </summary>
        public void Navigating(Object sender, NavigatingCancelEventArgs e) {
            Leaving(sender, e);
        }

        public void Closing(Object sender, System.ComponentModel.CancelEventArgs e) {
            Leaving(sender, e);
        }

        /// <summary>
        /// Treats the page as dirty when any binding is invalid, when the photo changed, or when
        /// the recipe no longer equals the last snapshot. On a dirty page the user chooses: Cancel
        /// keeps the page open, Yes saves and stays if the save fails, and No leaves and discards
        /// the edits.
        /// </summary>
        private void Leaving(Object sender, System.ComponentModel.CancelEventArgs e) {
            // focus somewhere so valiation happens
            IInputElement keyboardFocus = Keyboard.FocusedElement;
            recipeIngredientsItemsControl.Focus();
            if (keyboardFocus != null) {
                keyboardFocus.Focus();
            }

            // determine if valid / dirty
            if (!CommonUtility.IsValid(this) || Recipe.PhotoChanged || !Recipe.Equals(this._lastSavedRecipe)) {
                // verify if they mean to lose changes?
                var choice = DialogUtility.Show("Unsaved Changes", "Save Changes?", "Do you want to save the changes you've made to this recipe?", DialogUtility.DialogButtons.YesNoCancel, DialogUtility.DialogIcon.None);
                // cancel so user can see the errors on the screen
                if (choice == DialogUtility.DialogResult.Cancel) {
                    e.Cancel = true;
                } // attempt to save, cancel if errors
                else if (choice == DialogUtility.DialogResult.Yes && !Save()) {
                    e.Cancel = true;
                }
            }
        }

        #region " Drag and Drop Stuff "

        /// <summary>
        /// Records the source control, the window and the pressed item's data. The drag itself
        /// starts later, on mouse-move, once the pointer has moved far enough.
        /// </summary>
        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.sourceItemsControl = (ItemsControl)sender;
			Visual visual = e.OriginalSource as Visual;

			if (visual != null) {
				this.topWindow = Window.GetWindow(this.sourceItemsControl);
				this.initialMousePosition = e.GetPosition(this.topWindow);

				this.draggedData = null;
				// The result is null when the press is not inside an item container, such as on
				// empty space. draggedData then stays null and no drag starts.
				this.sourceItemContainer = this.sourceItemsControl.ContainerFromElement(visual) as FrameworkElement;

				if (this.sourceItemContainer != null) {
					this.draggedData = this.sourceItemContainer.DataContext;
					this.mouseDelta = e.GetPosition(this.sourceItemContainer);
				}
			}
        }

        /// <summary>
        /// Starts the drag once the pointer has moved far enough from the press point. For the
        /// duration, the window temporarily accepts drops and gets handlers that keep the dragged
        /// adorner under the pointer. DoDragDrop blocks until the drop or cancel. Afterwards the
        /// adorner is removed, the window's original AllowDrop value and handlers are restored, and
        /// draggedData is cleared.
        /// </summary>
        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e) {
            if (this.draggedData != null) {
                if (DragDropUtilities.IsDragMovementBigEnough(initialMousePosition, e.GetPosition(this.topWindow))) {
                    initialMouseOffset = this.initialMousePosition - this.sourceItemContainer.TranslatePoint(new Point(0, 0), topWindow);
                    var data = new DataObject(this.format.Name, this.draggedData);
                    var topWindowAllowDrop = this.topWindow.AllowDrop;
                    this.topWindow.AllowDrop = true;
                    this.topWindow.DragEnter += new DragEventHandler(this.TopWindow_DragEnter);
                    this.topWindow.DragOver += new DragEventHandler(this.TopWindow_DragOver);
                    this.topWindow.DragLeave += new DragEventHandler(this.TopWindow_DragLeave);

                    DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);

                    this.RemoveDraggedAdorner();
                    this.topWindow.AllowDrop = topWindowAllowDrop;
                    this.topWindow.DragEnter -= new DragEventHandler(this.TopWindow_DragEnter);
                    this.topWindow.DragOver -= new DragEventHandler(this.TopWindow_DragOver);
                    this.topWindow.DragLeave -= new DragEventHandler(this.TopWindow_DragLeave);
                    this.draggedData = null;
                }
            }
        }

        private void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			this.draggedData = null;
		}

		/// <summary>
		/// Captures the target control and its scroll viewer, computes the drop position, and shows
		/// both adorners. Marking the preview event handled also marks the paired bubbling event,
		/// so the window handler that sets the effect to None does not run over a valid target.
		/// </summary>
		private void DropTarget_PreviewDragEnter(object sender, DragEventArgs e) {
			this.targetItemsControl = (ItemsControl)sender;
            this.targetItemsControlScrollViewer = CommonUtility.FindVisualChild<ScrollViewer>(this.targetItemsControl);

			var dragData = e.Data.GetData(this.format.Name);
			this.DecideDropTarget(e);

			if (dragData != null) {
				this.ShowDraggedAdorner(e.GetPosition(topWindow));
				this.CreateInsertionAdorner();
			}

			e.Handled = true;
		}

		/// <summary>
		/// Recomputes the insertion point on every move and scrolls the target near its edges. For
		/// example, with ActualHeight 300 and the pointer at Y 295 (above 300 - 10), the view
		/// scrolls down by 10. At Y 4 (below 10) it scrolls up by 10.
		/// </summary>
		private void DropTarget_PreviewDragOver(object sender, DragEventArgs e) {
			var dragData = e.Data.GetData(this.format.Name);
			this.DecideDropTarget(e);

			if (dragData != null) {
				// Magic value of 10: distance from boundary
				double scrollMargin = 10.0;
				double verticalPos = e.GetPosition(this.targetItemsControl).Y;

				// Magic value of 10: scroll amount
				double scrollAmount = 10.0;

				if (verticalPos < scrollMargin) {
                    this.targetItemsControlScrollViewer.ScrollToVerticalOffset(this.targetItemsControlScrollViewer.VerticalOffset - scrollAmount);
				} else if (verticalPos > this.targetItemsControl.ActualHeight - scrollMargin) {
                    this.targetItemsControlScrollViewer.ScrollToVerticalOffset(this.targetItemsControlScrollViewer.VerticalOffset + scrollAmount);
				}

				this.ShowDraggedAdorner(e.GetPosition(this.topWindow));
				this.UpdateInsertionAdornerPosition();
			}

			e.Handled = true;
		}

        /// <summary>
        /// Removes the dragged item from its source when a move is allowed, then inserts it at
        /// insertionIndex in the target. Within the same control, removing an item before the
        /// insertion point shifts later items up by one. Dragging index 1 so it lands before index
        /// 4 therefore inserts at 3.
        /// </summary>
        private void DropTarget_PreviewDrop(object sender, DragEventArgs e) {
            var dragData = e.Data.GetData(this.format.Name);
            var sortIndex = -1;

            if (dragData != null) {
                if ((e.Effects & DragDropEffects.Move) != 0) {
                    sortIndex = DragDropUtilities.RemoveItemFromItemsControl(this.sourceItemsControl, dragData);
                }

                if (sortIndex != -1 && this.sourceItemsControl == this.targetItemsControl && sortIndex < this.insertionIndex) {
                    this.insertionIndex--;
                }

                DragDropUtilities.InsertItemInItemsControl(this.targetItemsControl, dragData, this.insertionIndex);
                this.RemoveDraggedAdorner();
                this.RemoveInsertionAdorner();
            }

            e.Handled = true;
        }

		/// <summary>
		/// Only the insertion marker is removed here. The dragged adorner stays visible because the
		/// window handlers keep showing it outside the targets.
		/// </summary>
		private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e) {
			if (e.Data.GetData(this.format.Name) != null) {
				this.RemoveInsertionAdorner();
			}

			e.Handled = true;
		}

		/// <summary>
		/// Sets the insertion index and target container from the pointer position. If the data
		/// type is not allowed, the index is -1 and the effect is None. An empty control gives
		/// index 0 and no container, so no insertion marker is drawn. Over an item, the index is
		/// that item's index, plus one in its second half: the lower half of item 2 gives 3. Over
		/// space with no item, the drop goes after the last item, at index Count.
		/// </summary>
		private void DecideDropTarget(DragEventArgs e) {
            var itemsCount = this.targetItemsControl.Items.Count;

            if (DragDropUtilities.IsDropDataTypeAllowed(e.Data.GetData(this.format.Name), this.targetItemsControl.ItemsSource)) {
				if (itemsCount > 0) {
					this.hasVerticalOrientation = DragDropUtilities.HasVerticalOrientation(this.targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
					this.targetItemContainer = this.targetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource) as FrameworkElement;

					if (this.targetItemContainer != null) {
						Point position = e.GetPosition(this.targetItemContainer);
						this.isInFirstHalf = DragDropUtilities.IsInFirstHalf(this.targetItemContainer, position, hasVerticalOrientation);
						this.insertionIndex = this.targetItemsControl.ItemContainerGenerator.IndexFromContainer(this.targetItemContainer);

						if (!this.isInFirstHalf) {
							this.insertionIndex++;
						}
					} else {
						this.targetItemContainer = this.targetItemsControl.ItemContainerGenerator.ContainerFromIndex(itemsCount - 1) as FrameworkElement;
						this.isInFirstHalf = false;
						this.insertionIndex = itemsCount;
					}
				} else {
					this.targetItemContainer = null;
					this.insertionIndex = 0;
				}
			} else {
                this.targetItemContainer = null;
				this.insertionIndex = -1;
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Outside any drop target the adorner still follows the pointer, but the effect is None so
		/// a drop there does nothing.
		/// </summary>
		private void TopWindow_DragEnter(object sender, DragEventArgs e) {
			this.ShowDraggedAdorner(e.GetPosition(this.topWindow));
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		private void TopWindow_DragOver(object sender, DragEventArgs e) {
			this.ShowDraggedAdorner(e.GetPosition(this.topWindow));
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}

		private void TopWindow_DragLeave(object sender, DragEventArgs e) {
			this.RemoveDraggedAdorner();
			e.Handled = true;
		}

		/// <summary>
		/// Creates the dragged adorner on the window content's adorner layer the first time it is
		/// needed, using the source control's DragDropTemplate, and then moves it to the current
		/// position.
		/// </summary>
		private void ShowDraggedAdorner(Point currentPosition) {

			if (this.draggedAdorner == null) {
				var adornerLayer = AdornerLayer.GetAdornerLayer((Visual)this.topWindow.Content);
				this.draggedAdorner = new DraggedAdorner(this.draggedData, GetDragDropTemplate(this.sourceItemsControl), (UIElement)this.topWindow.Content, adornerLayer);
			}

            this.draggedAdorner.SetPosition(currentPosition.X, currentPosition.Y);
		}

		/// <summary>
		/// Detaches the dragged adorner and clears the field, so the next drag creates a new one.
		/// </summary>
		private void RemoveDraggedAdorner() {
			if (this.draggedAdorner != null) {
				this.draggedAdorner.Detach();
				this.draggedAdorner = null;
			}
		}

		/// <summary>
		/// No marker is created when the target has no container, which is the case for an empty
		/// list.
		/// </summary>
		private void CreateInsertionAdorner() {

			// Here, I need to get adorner layer from targetItemContainer and not
			// targetItemsControl. This way I insure the boundaries used to draw the
			// insertion adorner are propery constrained inside ths margins of the
			// items control. Otherwise, I had the problem of the insertion adorner
			// being potentially painted on top of the scroll viewer inside the
			// items control.
			if (this.targetItemContainer != null) {
				var adornerLayer = AdornerLayer.GetAdornerLayer(this.targetItemContainer);
				this.insertionAdorner = new InsertionAdorner(this.hasVerticalOrientation, this.isInFirstHalf, this.targetItemContainer, adornerLayer);
			}
		}

		/// <summary>
		/// Only redraws the marker for the current half. The marker stays attached to the container
		/// it was created on at drag-enter.
		/// </summary>
		private void UpdateInsertionAdornerPosition() {
			if (this.insertionAdorner != null) {
				this.insertionAdorner.IsInFirstHalf = this.isInFirstHalf;
				this.insertionAdorner.InvalidateVisual();
			}
		}

		private void RemoveInsertionAdorner() {
			if (this.insertionAdorner != null) {
				this.insertionAdorner.Detach();
				this.insertionAdorner = null;
			}
        }
        #endregion

        #region " Tree View " 

        /// <summary>
        /// Replaces the combo box's own dropdown with a popup tree. The selection handler is
        /// detached while the tree is rebuilt and preselected, so programmatic selection is not
        /// taken as a user pick, and it is reattached at the end. Clicking the same combo box while
        /// its popup is open just closes the popup. The node matching the combo box's SelectedValue
        /// is selected, and its ancestors are expanded so it is visible.
        /// </summary>
        private void treeViewComboBox_DropDownOpened(Object sender, EventArgs e) {
            treeViewPopupTreeView.SelectedItemChanged -= treeViewPopupTreeView_SelectedItemChanged; 
            ComboBox comboBox = (ComboBox)sender;
            comboBox.IsDropDownOpen = false;
            if (treeViewPopup.IsOpen) {
                treeViewPopup.IsOpen = false;
                if (comboBox == (ComboBox)treeViewPopup.PlacementTarget) {
                    return; // toggling (user clicked the same combobox button as previously opened)
                }
            }
            ObservableCollection<RecipeTreeComposite> root = null;
            if (comboBox == categoryComboBox) {
                treeViewComboViewMode = RecipeViewMode.Category;
                root = RecipeDAO.GetCategoryTree(true);
            } else if (comboBox == sourceComboBox) {
                treeViewComboViewMode = RecipeViewMode.Source;
                root = RecipeDAO.GetSourceTree(true);
            }
            treeViewPopupTreeView.ItemsSource = root;
            treeViewPopup.PlacementTarget = comboBox;
            if (treeViewPopupTreeView.SelectedItem != null) {
                ((RecipeTreeComposite)treeViewPopupTreeView.SelectedItem).IsSelected = false; // effectively de-select
            }
            if (comboBox.SelectedValue != null) {
                var selectedNode = CommonUtility.FindByID(root, (String)comboBox.SelectedValue);
                if (selectedNode != null) {
                    selectedNode.IsSelected = true;
                    var parent = selectedNode.Parent;
                    while (parent != null) {
                        parent.IsExpanded = true;
                        parent = parent.Parent;
                    }
                } 
            }
            CommonUtility.OpenPopupNonTopmost(treeViewPopup);
            treeViewPopupTreeView.SelectedItemChanged += treeViewPopupTreeView_SelectedItemChanged;
        }

        /// <summary>
        /// Right-click selects the node under the pointer so the context menu acts on it, or
        /// deselects when no node is there. The handler is suppressed so this never changes the
        /// combo box's value.
        /// </summary>
        private void treeViewPopupTreeView_PreviewMouseRightButtonDown(Object sender, MouseButtonEventArgs e) {
            treeViewPopupTreeView.SelectedItemChanged -= treeViewPopupTreeView_SelectedItemChanged; 
            TreeViewItem item = CommonUtility.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (item != null) {
                item.IsSelected = true;
            } else if (treeViewPopupTreeView.SelectedItem != null) {
                ((RecipeTreeComposite)treeViewPopupTreeView.SelectedItem).IsSelected = false; // effectively de-select if user right clicked an area without a node
            }
            treeViewPopupTreeView.SelectedItemChanged += treeViewPopupTreeView_SelectedItemChanged;
        }

        /// <summary>
        /// Adds a node named "New Folder" in edit mode, under the selected node or at the root when
        /// nothing is selected, and expands the parent so the new node shows.
        /// recipeFolderDataTemplateStackPanel_Loaded then focuses its text box.
        /// </summary>
        private void treeViewPopupCreateNewFolderMenuItem_Click(Object sender, RoutedEventArgs e) {
            RecipeTreeComposite selectedNode = (RecipeTreeComposite)treeViewPopupTreeView.SelectedItem;
            RecipeTreeComposite newNode = treeViewComboViewMode.GetNodeInstance();
            newNode.Parent = selectedNode;
            newNode.Text = "New Folder";
            newNode.BeginEdit();
            if (selectedNode == null) {
                ((ObservableCollection<RecipeTreeComposite>)treeViewPopupTreeView.ItemsSource).Add(newNode);
            } else {
                selectedNode.IsExpanded = true;
                selectedNode.Children.Add(newNode);
            }
            if (treeViewPopupTreeView.SelectedItem != null) {
                ((RecipeTreeComposite)treeViewPopupTreeView.SelectedItem).IsSelected = false; // effectively de-select
            }
        }

        /// <summary>
        /// Makes the picked node the combo box's single item, as a clone, and closes the popup. The
        /// handler stays detached until the next DropDownOpened reattaches it.
        /// </summary>
        private void treeViewPopupTreeView_SelectedItemChanged(Object sender, RoutedPropertyChangedEventArgs<Object> e) {
            if (e.NewValue is RecipeTreeComposite) {
                e.Handled = true;
                treeViewPopupTreeView.SelectedItemChanged -= treeViewPopupTreeView_SelectedItemChanged; // careful as to where this is called, we need to explicitly suppress it to prevent this firing again
                // update selected item
                var comboBox = (ComboBox)treeViewPopup.PlacementTarget;
                comboBox.Items.Clear();
                var newSelectedValue = (RecipeTreeComposite)e.NewValue;
                comboBox.Items.Add(newSelectedValue.Clone()); // clone so we don't have to deal with the second reference issue...  (simulating a separate lookup - but technically this should probably reselect the original node in the tree!)
                comboBox.SelectedIndex = 0;
                // close panel
                treeViewPopup.IsOpen = false;
            }
        }

        #endregion

        #region "INSERT DEGREE SYMBOL STUFF"

        /// <summary>
        /// Ctrl+0 arms the degree insert, which happens on key-up. Escape closes the tree popup
        /// when it is open.
        /// </summary>
        private void this_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.D0) { 
                degreeOnDeck = true;
            } else if (e.Key == Key.Escape && treeViewPopup.IsOpen) {
                treeViewPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Inserts the degree sign only once neither Control nor 0 is physically down, then clears
        /// the flag. The simulated Ctrl+V therefore starts from released keys.
        /// </summary>
        private void this_PreviewKeyUp(object sender, KeyEventArgs e) {
            if (degreeOnDeck && 
                !InputSimulator.IsKeyDown(VirtualKeyCode.CONTROL) && 
                !InputSimulator.IsKeyDown(VirtualKeyCode.VK_0)) {
                degreeOnDeck = false;
                InsertDegreeSymbol();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Pastes a degree sign into the focused control through the clipboard and then restores
        /// the previous clipboard contents. The simulated Ctrl+V goes to whatever control has
        /// keyboard focus.
        /// </summary>
        private void InsertDegreeSymbol() {
            var originalClipboard = Clipboard.GetDataObject();
            Clipboard.SetText("°");
            InputSimulator.SimulateModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V);
            CommonUtility.DoEvents(); // required so replacement of contents of "v" is completed first
            Clipboard.SetDataObject(originalClipboard);
        }

        private void insertDegreeButton_Click(Object sender, RoutedEventArgs e) {
            InsertDegreeSymbol();
        }

        #endregion

        private void addSideDishesImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            CommonUtility.OpenPopupNonTopmost(addSideDishPopup);
        }

        /// <summary>
        /// Only the first newly selected recipe is used. It is added as a side dish that refers to
        /// that recipe's ID and name, and the popup closes.
        /// </summary>
        private void addSideDishRecipesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (e.AddedItems.Count > 0) {
                RecipeTreeComposite addedItem = (RecipeTreeComposite)e.AddedItems[0];
                RecipeSideDish sideDish = new RecipeSideDish();
                sideDish.IsRecipe = true;
                sideDish.SideRecipeID = addedItem.ID;
                sideDish.Name = addedItem.Text;
                this.Recipe.SideDishes.Add(sideDish);
                this.addSideDishPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Adds the selected ingredient as a side dish with an amount of "1", then closes the
        /// popup.
        /// </summary>
        private void addSideDishIngredientsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (e.AddedItems.Count > 0) {
                Ingredient addedItem = (Ingredient)e.AddedItems[0];
                RecipeSideDish sideDish = new RecipeSideDish();
                sideDish.IsIngredient = true;
                sideDish.SideIngredientID = addedItem.ID;
                sideDish.Name = addedItem.Name;
                sideDish.Amount = new Quantity("1");
                this.Recipe.SideDishes.Add(sideDish);
                this.addSideDishPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// The side dish to delete is the DataContext of the clicked icon.
        /// </summary>
        private void deleteSideDishIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            RecipeSideDish sideDish = (RecipeSideDish)((FrameworkElement)sender).DataContext;
            this.Recipe.SideDishes.Remove(sideDish);
        }

        /// <summary>
        /// Creates a side dish from free text with no SideIngredientID set. The button does nothing
        /// when the text box is empty.
        /// </summary>
        private void addSideDishCreateIngredientButton_Click(object sender, RoutedEventArgs e) {
            if (StringUtils.IsNotEmpty(addSideDishNewIngredientTextBox.Text)) {
                RecipeSideDish sideDish = new RecipeSideDish();
                sideDish.IsIngredient = true;
                sideDish.Name = addSideDishNewIngredientTextBox.Text;
                sideDish.Amount = new Quantity("1");
                this.Recipe.SideDishes.Add(sideDish);
                this.addSideDishPopup.IsOpen = false;
            }
        }

        private void closeSideDishPopupImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            this.addSideDishPopup.IsOpen = false;
        }

        /// <summary>
        /// Escape cancels the rename. Return creates the category or source through RecipeDAO and
        /// commits the edit only if the creation succeeds; otherwise the node stays in edit mode.
        /// In both Return cases the node is then marked selected.
        /// </summary>
        private void recipeFolderDataTemplateStackPanel_PreviewKeyDown(object sender, KeyEventArgs e) {
            RecipeTreeComposite node = (RecipeTreeComposite)((FrameworkElement)e.OriginalSource).DataContext;
            if (e.Key == Key.Escape) {
                node.CancelEdit();
            } else if (e.Key == Key.Return) {
                if (node is RecipeCategory){
                    if (RecipeDAO.CreateCategory((RecipeCategory)node)) {
                        node.CommitEdit();
                    }
                } else if (node is RecipeSource) {
                    if (RecipeDAO.CreateSource((RecipeSource)node)) {
                        node.CommitEdit();
                    }
                }
                node.IsSelected = true;
            }
        }

        /// <summary>
        /// Leaving the text box while still editing discards the name, so only Return commits a new
        /// folder.
        /// </summary>
        private void editNodeTextTextBox_LostFocus(object sender, RoutedEventArgs e) {
            RecipeTreeComposite node = (RecipeTreeComposite)((FrameworkElement)e.OriginalSource).DataContext;
            if (node.IsInEditMode) {
                node.CancelEdit();
            }
        }

        /// <summary>
        /// Stores the node's TreeViewItem in its Container. For a node still in edit mode, such as
        /// a new folder, it focuses the name text box and selects all its text so typing replaces
        /// "New Folder". An error dialog appears if the item or the text box cannot be found.
        /// </summary>
        private void recipeFolderDataTemplateStackPanel_Loaded(object sender, RoutedEventArgs e) {
            StackPanel stackPanel = ((StackPanel)sender);
            RecipeTreeComposite node = (RecipeTreeComposite)stackPanel.DataContext;
            node.Container = CommonUtility.FindAncestor<TreeViewItem>(stackPanel);
            if (node.IsInEditMode) {
                if (node.Container is TreeViewItem) {
                    var textbox = CommonUtility.GetTreeViewItemTemplatedControl<TextBox>((TreeViewItem)node.Container, "editNodeTextTextBox");
                    if (textbox != null) {
                        textbox.Focus();
                        textbox.SelectAll();
                    } else {
                        DialogUtility.ShowError("Could not find edit node text textbox templated control");
                    }
                } else {
                    DialogUtility.ShowError("Could not find tree view item!");
                }
            }
        }

        /// <summary>
        /// Clears the blank-row errors that ValidateRecipe placed on each row grid's Tag binding.
        /// Errors marked on the name combo boxes are not touched here.
        /// </summary>
        private void clearRecipeIngredientValidationErrors() {
            foreach (RecipeIngredient recipeIngredient in Recipe.Ingredients) {
                Validation.ClearInvalid(((Grid)recipeIngredientsItemsControl.GetTemplatedControl(recipeIngredient, "ingredientGrid")).GetBindingExpression(Grid.TagProperty));
            }
        }

        /// <summary>
        /// Any key press or mouse press in the ingredient rows removes the blank-row highlights
        /// right away.
        /// </summary>
        private void ingredientGrid_PreviewKeyDown(object sender, KeyEventArgs e) {
            clearRecipeIngredientValidationErrors();
        }

        private void ingredientGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            clearRecipeIngredientValidationErrors();
        }

        /// <summary>
        /// Navigates back only after a successful save. Because the snapshot was just refreshed and
        /// PhotoChanged cleared, the check in Leaving compares against the saved state.
        /// </summary>
        private void PageSave_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (Save()) {
                this.NavigationService.GoBack(); 
            }
        }

        private void popup_DragDelta(object sender, DragDeltaEventArgs e) {
            CommonUtility.MovePopup((Thumb)sender, e);
        }

        /// <summary>
        /// Going back still passes through Leaving, so unsaved edits trigger the save prompt.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e) {
            this.NavigationService.GoBack();
        }
    }
}

/*
 * Lets the user pick a file, parses it into a list of importing recipes, and marks any that
 * already exist as unselected with an "Already exists" message. The save button then stores each
 * selected recipe and writes its outcome back onto it. The window binds to itself, and its setters
 * raise change notifications so the bound controls refresh as the list, the file name and the
 * completion flag change. Hovering a listed recipe opens a shared quick-view popup instead of a
 * tooltip, and that popup closes once the mouse has moved far enough from where it opened.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using CyteRo.source.recipe.import;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CyteRo.source.recipe.import.beans;
using CyteRo.source.common.utility;
using CyteRo.source.common.dragdrop;
using System.Windows.Forms;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace CyteRo.ui.recipe.import
{
    /// <summary>
    /// Interaction logic for ImportRecipesWindow.xaml.
    /// </summary>
    public partial class ImportRecipesWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced as a whole on each successful import; the per-recipe Selected, Success and
        /// Message values are what the list shows.
        /// </summary>
        private ObservableCollection<ImportingRecipe> _recipes;
        private string _importFileName;
        private bool _importComplete;
        /// <summary>
        /// Looked up once from application resources on first use, then reused for every hover.
        /// </summary>
        private Popup recipeQuickViewPopup;
        /// <summary>
        /// Window and start position are captured when the popup opens, so the mouse-move handler
        /// can measure movement in the same coordinates.
        /// </summary>
        private Window topWindow;
        private Point initialMousePosition;

        public event PropertyChangedEventHandler PropertyChanged;

        public ImportRecipesWindow()
        {
            InitializeComponent();
            // Binding the window to itself lets the XAML bindings resolve against these
            // properties, and NotifyPropertyChanged keeps those bindings current.
            DataContext = this;
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        ///////////////////////////////////////
        //Accessors/Mutators
        ///////////////////////////////////////
        public ObservableCollection<ImportingRecipe> Recipes
        {
            get { return _recipes; }
            set
            {
                if(_recipes != value)
                {
                    _recipes = value;
                    NotifyPropertyChanged("Recipes");
                }
            }
        }

        public String ImportFileName
        {
            get { return _importFileName; }
            set
            {
                if(_importFileName != value)
                {
                    _importFileName = value;
                    NotifyPropertyChanged("ImportFileName");
                    // HasImportFileName has no field of its own, so its bindings would go stale
                    // unless it is raised here too.
                    NotifyPropertyChanged("HasImportFileName");
                }
            }
        }

        public Boolean HasImportFileName
        {
            get { return StringUtils.IsNotEmpty(_importFileName); }
        }

        public Boolean ImportComplete
        {
            get { return _importComplete; }
            set
            {
                if (_importComplete != value)
                {
                    _importComplete = value;
                    NotifyPropertyChanged("ImportComplete");
                }
            }
        }

        ///////////////////////////////////////
        //Ui Action Methods
        ///////////////////////////////////////
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //HACK!!! THIS FIXES FOCUS PROBLEMS WITH THE RECIPE GRID AFTER THIS WINDOW
            //CLOSES DON'T REMOVE!!!!
            CommonUtility.DoEvents();
            // The window goes straight into the file dialog as soon as it loads.
            StartImportProcess();
        }

        private void selectImportFileButton_Click(object sender, RoutedEventArgs e)
        {
            StartImportProcess();
        }

        private void StartImportProcess()
        {
            // Clears the finished state before a new pick, so the bound controls leave the
            // completed view.
            ImportComplete = false;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Choose A File To Import";

            if(dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ImportFileName = dlg.FileName;
                Recipes = RecipeFileImporter.ImportRecipes(ImportFileName);

                foreach (ImportingRecipe ir in Recipes)
                {
                    if (RecipeDAO.ImportingRecipeAlreadyExists(ir))
                    {
                        ir.Selected = false;
                        ir.Message = "Already exists";
                    }
                }
            }
            else
            {
                // On cancel only the file name is cleared; Recipes keeps whatever list was loaded
                // before.
                ImportFileName = null;
            }
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            // Walks from last to first, so recipes are saved in reverse list order; no entries are
            // removed.
            for (int i = Recipes.Count - 1; i >= 0; i--)
            {
                ImportingRecipe ir = Recipes[i];
                if (ir.Selected)
                {
                    // SaveRecipe's boolean result decides the flag and message; unselected recipes
                    // keep their earlier message, such as "Already exists".
                    if (RecipeDAO.SaveRecipe(ir))
                    {
                        ir.Success = true;
                        ir.Message = "Success!";
                    }
                    else
                    {
                        ir.Success = false;
                        ir.Message = "Failed";
                    }
                }
            }

            // Set even when some saves failed; per-recipe results are carried by Success and
            // Message.
            ImportComplete = true;
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void foundRecipesListViewItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // Items whose DataContext is not a Recipe fall through with Handled left false, so
            // their normal tooltip still shows.
            if (sender is FrameworkElement && ((FrameworkElement)sender).DataContext is Recipe)
            {
                Recipe r = (Recipe)((FrameworkElement)sender).DataContext;

                topWindow = Window.GetWindow(this);
                initialMousePosition = Mouse.GetPosition(topWindow);
                // The handler is attached on each opening and removed only once the movement
                // threshold is crossed.
                topWindow.PreviewMouseMove += topWindow_PreviewMouseMove;

                if (recipeQuickViewPopup == null)
                {
                    recipeQuickViewPopup = (Popup)App.Current.FindResource("recipeQuickViewPopup");
                }

                recipeQuickViewPopup.DataContext = r;
                CommonUtility.OpenPopupNonTopmost(recipeQuickViewPopup);

                // Marking the event handled stops WPF's own tooltip from appearing alongside the
                // popup.
                e.Handled = true;
            }
        }

        private void topWindow_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (DragDropUtilities.IsDragMovementBigEnough(initialMousePosition, e.GetPosition(topWindow)))
            {
                // Detaching first makes the popup close at most once per opening.
                topWindow.PreviewMouseMove -= topWindow_PreviewMouseMove;
                recipeQuickViewPopup.IsOpen = false;
            }
        }
    }
}

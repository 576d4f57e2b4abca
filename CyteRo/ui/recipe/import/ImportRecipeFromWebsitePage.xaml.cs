/*
 * Builds one recipe from content copied out of a web page and then saves it. A paste puts the
 * plain clipboard text into a reference box and reads the Windows HTML clipboard header for the
 * fragment offsets and source URL. The copied fragment is parsed with HtmlAgilityPack, and its img
 * sources are downloaded on a BackgroundWorker into RecipeImages, where the user can pick a photo.
 * Text dropped on the ingredient and instruction areas becomes new rows. The category and source
 * combo boxes open a shared popup tree instead of their own list, and the node picked there is
 * copied back into the combo. Lookup lists are loaded once in the constructor, and startOver
 * clears the recipe, images and pasted text without reloading them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyteRo.source.recipe.common.beans;
using System.ComponentModel;
using CyteRo.source.common.beans;
using System.Collections.ObjectModel;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.common.dao;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Net.Sockets;
using CyteRo.source.common.utility;
using HtmlAgilityPack;
using CyteRo.source.recipe.common.enums;
using System.Windows.Documents;
using System.Windows.Media.Effects;

namespace CyteRo.ui.recipe.import
{
    /// <summary>
    /// Interaction logic for ImportRecipeFromWebsitePage.xaml
    /// </summary>
    public partial class ImportRecipeFromWebsitePage : Page, INotifyPropertyChanged
    {

        /// <summary>
        /// Candidate photos found in pasted HTML. This is a plain auto-property with no change
        /// notification, so it is filled and cleared in place and never replaced. Additions happen
        /// only in the worker's completion handler, and startOver clears it.
        /// </summary>
        public ObservableCollection<BitmapSource> RecipeImages { get; set; }

        private Recipe _recipe;
        /// <summary>
        /// The recipe being built. startOver assigns a fresh instance, and the notification makes
        /// every binding that goes through Recipe pick up the new object. The setter compares by
        /// reference, so assigning the same instance raises nothing.
        /// </summary>
        public Recipe Recipe
        {
            get { return _recipe; }
            set
            {
                if (_recipe != value)
                {
                    _recipe = value;
                    NotifyPropertyChanged("Recipe");
                }
            }
        }

        private ObservableCollection<Ingredient> _ingredients;
        /// <summary>
        /// Lookup list of known ingredients, loaded once by BuildLovs. Like the other list
        /// properties, it notifies only when a different collection instance is assigned.
        /// </summary>
        public ObservableCollection<Ingredient> Ingredients
        {
            get { return _ingredients; }
            set
            {
                if (_ingredients != value)
                {
                    _ingredients = value;
                    NotifyPropertyChanged("Ingredients");
                }
            }
        }

        private ObservableCollection<SelectItem<String>> _uoms;
        public ObservableCollection<SelectItem<String>> Uoms
        {
            get { return _uoms; }
            set
            {
                if (_uoms != value)
                {
                    _uoms = value;
                    NotifyPropertyChanged("Uoms");
                }
            }
        }

        private ObservableCollection<SelectItem<String>> _yieldUoms;
        public ObservableCollection<SelectItem<String>> YieldUoms
        {
            get { return _yieldUoms; }
            set
            {
                if (_yieldUoms != value)
                {
                    _yieldUoms = value;
                    NotifyPropertyChanged("YieldUoms");
                }
            }
        }

        private ObservableCollection<SelectItem<String>> _difficultyRatings;
        public ObservableCollection<SelectItem<String>> DifficultyRatings
        {
            get { return _difficultyRatings; }
            set
            {
                if (_difficultyRatings != value)
                {
                    _difficultyRatings = value;
                    NotifyPropertyChanged("DifficultyRatings");
                }
            }
        }

        private ObservableCollection<SelectItem<String>> _authors;
        public ObservableCollection<SelectItem<String>> Authors
        {
            get { return _authors; }
            set
            {
                if (_authors != value)
                {
                    _authors = value;
                    NotifyPropertyChanged("Authors");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The string passed here must match the property name exactly, or bindings to that
        /// property will not refresh.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// RecipeImages is created first because startOver clears it. startOver also clears
        /// pastedTextBox, so it must run after InitializeComponent has created that control.
        /// </summary>
        public ImportRecipeFromWebsitePage()
        {
            RecipeImages = new ObservableCollection<BitmapSource>();

            BuildLovs();
            InitializeComponent();
            DataContext = this;

            startOver();
        }

        /// <summary>
        /// Each list comes from its DAO once for the life of the page. Starting over does not
        /// reload them.
        /// </summary>
        private void BuildLovs()
        {
            this.Ingredients = IngredientDAO.GetIngredients(IngredientDAO.IngredientFilterMode.All);
            this.Uoms = CommonDAO.GetUoms();
            this.YieldUoms = RecipeDAO.GetYieldUoms();
            this.DifficultyRatings = RecipeDAO.GetDifficulties();
            this.Authors = RecipeDAO.GetAuthors();
        }

        /// <summary>
        /// The paste command bound to the text box and the page-level paste both run the same
        /// import.
        /// </summary>
        private void pastedTextBoxPaste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            handleRecipePaste();

        }

        private void PagePaste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            handleRecipePaste();
        }

        /// <summary>
        /// The plain text goes into the box for reference and is scrolled to its start. The HTML
        /// form of the clipboard is then read separately to find images.
        /// </summary>
        private void handleRecipePaste() {
            String text = Clipboard.GetText(TextDataFormat.Text);
            pastedTextBox.Text = text;
            pastedTextBox.ScrollToVerticalOffset(0);
            pastedTextBox.ScrollToHorizontalOffset(0);


            String html = Clipboard.GetText(TextDataFormat.Html);

            if (StringUtils.IsNotEmpty(html))
            {

                //Header
                int startSelectionHtml = -1;
                int endSelectionHtml = -1;
                String sourceUrl = null;

                // Line endings are normalised first, so CRLF, CR and LF clipboard data all split
                // into the same header lines.
                foreach (String line in html.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
                {
                    String trimmedLine = StringUtils.Trim(line);

                    // The HTML clipboard format puts Key:Value header lines before the markup.
                    // Scanning stops at the first line that begins with '<', so markup is never
                    // read as a header.
                    if (trimmedLine != null && trimmedLine.StartsWith("<"))
                    {
                        break;
                    }

                    // Keys are matched without regard to case. The offset after the colon is
                    // parsed as an integer and used below as an index into the HTML string.
                    if (StringUtils.StartsWithIgnoreCase(trimmedLine, "StartFragment:"))
                    {
                        startSelectionHtml = int.Parse(StringUtils.SubstringAfterIgnoreCase(trimmedLine, "startfragment:"));
                    }
                    else if (StringUtils.StartsWithIgnoreCase(trimmedLine, "EndFragment:"))
                    {
                        endSelectionHtml = int.Parse(StringUtils.SubstringAfterIgnoreCase(trimmedLine, "endfragment:"));
                    }
                    else if (StringUtils.StartsWithIgnoreCase(trimmedLine, "SourceURL:"))
                    {
                        sourceUrl = StringUtils.SubstringAfterIgnoreCase(trimmedLine, "sourceurl:");
                    }
                }

                // The page's source URL is kept in the recipe notes. If the header has no
                // SourceURL, this writes null over any earlier notes.
                Recipe.Notes = sourceUrl;

                // The fragment length is clamped to what remains of the string. For example, with
                // a start of 150, an end of 900 and a string 800 characters long, 750 is cut to
                // 650, so Substring stops at the end of the string.
                int length = endSelectionHtml - startSelectionHtml;
                if (length > html.Length - startSelectionHtml)
                {
                    length = html.Length - startSelectionHtml;
                }

                // Only the user's copied fragment is parsed, so images elsewhere on the page are
                // ignored.
                String excerpt = html.Substring(startSelectionHtml, length);
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(excerpt);

                if (doc.DocumentNode != null)
                {
                    System.Collections.Generic.List<String> imageUrls = new System.Collections.Generic.List<String>();
                    // HtmlAgilityPack's SelectNodes returns null rather than an empty collection
                    // when nothing matches, which is why the null check follows.
                    HtmlNodeCollection images = doc.DocumentNode.SelectNodes("//img");

                    if (images != null)
                    {

                        foreach (HtmlNode image in images.Select(n => n)) {
                            // An img tag without a src attribute is skipped.
                            HtmlAttribute srcAttribute = image.Attributes["src"];
                            if (srcAttribute == null)
                            {
                                continue;
                            }

                            String imageUrl = srcAttribute.Value;

                            // A protocol-relative source such as "//host/pic.png" gets "http:" in
                            // front so that it becomes an absolute address.
                            if (StringUtils.StartsWith(imageUrl, "//"))
                            {
                                imageUrl = "http:" + imageUrl;
                            }
                            else if (StringUtils.StartsWith(imageUrl, "/"))
                            {
                                Uri baseUri;
                                // A root-relative path is resolved against the source URL, keeping
                                // its scheme and host and replacing its path. If the source URL is
                                // not absolute, the path is simply appended to it. Other relative
                                // forms are left as they are and are later skipped when the worker
                                // fails to load them.
                                if (Uri.TryCreate(sourceUrl, UriKind.Absolute, out baseUri))
                                {
                                    imageUrl = new Uri(baseUri, imageUrl).ToString();
                                }
                                else
                                {
                                    imageUrl = sourceUrl + imageUrl;
                                }
                            }

                            // Duplicate addresses are dropped, and the first occurrence keeps its
                            // place in the order.
                            if (!imageUrls.Contains(imageUrl))
                            {
                                Console.WriteLine("Loading Image: " + imageUrl);
                                imageUrls.Add(imageUrl);
                            }
                        }

                        if (imageUrls.Count > 0)
                        {
                            // Downloads run on a worker thread so the page stays responsive. The
                            // completion handler is raised back on the thread that started the
                            // worker, which is where RecipeImages is changed.
                            BackgroundWorker imageLoader = new BackgroundWorker();
                            imageLoader.DoWork += new DoWorkEventHandler(delegate(Object sender, DoWorkEventArgs e)
                            {
                                List<BitmapSource> loadedImages = new List<BitmapSource>();

                                foreach (String imageUrl in imageUrls)
                                {
                                    // An address that fails is logged and skipped; the others
                                    // are still shown.
                                    try
                                    {
                                        BitmapSource sourceImage = ImageUtility.GetImageFromURL(new Uri(imageUrl));
                                        // Each image is re-encoded as PNG and rebuilt with a
                                        // height argument capped at 480. A 1200-pixel-tall image
                                        // is passed 480, while a 300-pixel one is passed 300.
                                        byte[] encodedImage = ImageUtility.EncodeImage(sourceImage, ".png");
                                        loadedImages.Add(ImageUtility.CreateImage(encodedImage, 0, System.Math.Min(sourceImage.PixelHeight, 480)));
                                    }
                                    catch (Exception ex)
                                    {
                                        LogUtility.ProcessError(ex, false);
                                    }
                                }

                                // Only images that loaded successfully are handed back. Failed
                                // addresses are absent from the list, not represented by null
                                // entries.
                                e.Result = loadedImages;
                            });

                            imageLoader.RunWorkerCompleted += new RunWorkerCompletedEventHandler(delegate(Object sender, RunWorkerCompletedEventArgs e)
                            {
                                // When DoWork has thrown, reading e.Result would itself throw, so
                                // the handler returns before touching it and adds nothing.
                                if (e.Error != null)
                                {
                                    return;
                                }

                                // Images are appended, so candidates from an earlier paste stay in
                                // the list until startOver clears it.
                                foreach (BitmapSource image in (List<BitmapSource>)e.Result)
                                {
                                    RecipeImages.Add(image);
                                }
                            });

                            imageLoader.RunWorkerAsync();
                        }
                    }
                }
            }
        }

        private void ingredients_Drop(object sender, DragEventArgs e)
        {
            // Each non-blank line of the dropped text is parsed by RecipeIngredient.ReadFromText
            // and appended as its own ingredient row.
            foreach (String text in ((String)e.Data.GetData(DataFormats.Text)).Split('\n')) {
                String trimmedText = StringUtils.Trim(text);
                if (StringUtils.IsNotEmpty(trimmedText))
                {
                    RecipeIngredient recipeIngredient = new RecipeIngredient();
                    recipeIngredient.ReadFromText(trimmedText);

                    Recipe.Ingredients.Add(recipeIngredient);
                }
            }
        }

        private void instructions_Drop(object sender, DragEventArgs e)
        {
            String textLines = (String)e.Data.GetData(DataFormats.Text);
            // Numbering continues after the existing steps. With 3 steps already present, two
            // dropped lines become steps 4 and 5.
            Int32 index = Recipe.Instructions.Count + 1;

            foreach (String text in textLines.Split('\n'))
            {
                String trimmedText = StringUtils.Trim(text);

                // One leading dash or bullet character is removed. A line holding only a bullet
                // then ends up empty and is skipped, so it uses no step number.
                if (StringUtils.StartsWith(trimmedText, "-") || StringUtils.StartsWith(trimmedText, "•")){
                    trimmedText = trimmedText.Substring(1);
                }

                if (StringUtils.IsNotEmpty(trimmedText))
                {                    
                    RecipeInstruction recipeInstruction = new RecipeInstruction();
                    recipeInstruction.Order = index++;
                    recipeInstruction.Text = trimmedText;

                    Recipe.Instructions.Add(recipeInstruction);
                }
            }
        }

        private void saveRecipeButton_Click(object sender, RoutedEventArgs e)
        {
            saveRecipe();
        }

        private void PageSave_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            saveRecipe();
        }

        /// <summary>
        /// A recipe name is required before anything is saved. If no photo is chosen but candidates
        /// were found, answering Yes returns so the user can pick one, and No saves without a
        /// photo.
        /// </summary>
        private void saveRecipe() { 
            if (StringUtils.IsEmpty(Recipe.Name))
            {
                DialogUtility.ShowError("Recipe Name Cannot Be Blank", "Please enter a name for this recipe");
                return;
            }

            if (Recipe.Photo == null && RecipeImages.Count > 0)
            {
                DialogUtility.DialogResult result = DialogUtility.Show("No Photo Selected", "Select Photo?", 
                    "You did not select a photo for this recipe, but several possible images were found (lower hand corner, click one to select it as the recipe image).  Would you like to select a photo before saving?",
                    DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None);

                if (result == DialogUtility.DialogResult.Yes)
                {
                    return;
                }
            }

            // When the DAO reports failure, the method ends without any further dialog here, and
            // the recipe stays on screen.
            bool success = RecipeDAO.SaveRecipe(Recipe);

            if (success)
            {
                DialogUtility.DialogResult result = DialogUtility.Show("Import Another Recipe", "Again?", 
                    "Your " + Recipe.Name + " recipe was saved successully.  Would you like to import another recipe?",
                    DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None);

                // Yes resets the page for another import and keeps the lookup lists. No navigates
                // back to the previous page.
                if (result == DialogUtility.DialogResult.Yes)
                {
                    startOver();
                }
                else
                {
                    NavigationService.GoBack();
                }
            }
        }

        private void ingredientGrid_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void instructionGrid_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void ingredientGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void ingredientGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void addIngredientsImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Adds an empty ingredient row for the user to fill in by hand.
            Recipe.Ingredients.Add(new RecipeIngredient());
        }

        private void removeIngredientHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // A Hyperlink is a FrameworkContentElement, not a FrameworkElement, so the cast goes
            // through that type to reach the row's bound item.
            Recipe.Ingredients.Remove((RecipeIngredient)((FrameworkContentElement)sender).DataContext);
        }

        private void addInstructionsImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A hand-added step is numbered one past the current count. Removing a step below does
            // not change the numbers of the steps that remain.
            Recipe.Instructions.Add(new RecipeInstruction { Order = Recipe.Instructions.Count + 1 });
        }


        private void removeInstructionHyperlink_Click(object sender, RoutedEventArgs e)
        {
            Recipe.Instructions.Remove((RecipeInstruction)((FrameworkContentElement)sender).DataContext);
        }

        private void startOverMenuItem_Click(object sender, RoutedEventArgs e)
        {
            startOver();
        }

        /// <summary>
        /// Resets to an empty recipe. Replacing Recipe through its setter is what makes the bound
        /// fields show the blank instance.
        /// </summary>
        private void startOver()
        {
            this.Recipe = new Recipe();
            RecipeImages.Clear();
            pastedTextBox.Clear();
        }

        /// <summary>
        /// Both the photo and its thumbnail are cleared, so the recipe has no image at all.
        /// </summary>
        private void unselectImageHyperlink_Click(object sender, RoutedEventArgs e)
        {
            this.Recipe.Photo = null;
            this.Recipe.ThumbnailPhoto = null;
        }

        private void RecipeImagesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads Recipe.Photo rather than the event arguments, so it relies on the photo having
            // been updated for the new selection before this runs. It then re-encodes that photo
            // as a PNG thumbnail with a height argument of 180.
            this.Recipe.ThumbnailPhoto = ImageUtility.CreateImage(ImageUtility.EncodeImage(Recipe.Photo, ".png"), 0, 180);
        }

        /// <summary>
        /// Records which tree the popup is currently showing, so that new-folder creation builds a
        /// node of the matching kind.
        /// </summary>
        private RecipeViewMode treeViewComboViewMode;
        private void treeViewComboBox_DropDownOpened(object sender, EventArgs e)
        {

            // The selection handler is detached while the tree is set up, so setting IsSelected in
            // code is not taken as a user pick. It is attached again at the end.
            treeViewPopupTreeView.SelectedItemChanged -= treeViewPopupTreeView_SelectedItemChanged;

            ComboBox sourceControl = (ComboBox)sender;
            // The combo's own drop-down is closed at once and the shared popup is shown in its
            // place. Opening the same combo again while the popup is showing just closes the
            // popup.
            sourceControl.IsDropDownOpen = false;

            if (treeViewPopup.IsOpen == true)
            {
                treeViewPopup.IsOpen = false;

                if (sourceControl == treeViewPopup.PlacementTarget)
                {
                    return;
                }
            }

            ObservableCollection<RecipeTreeComposite> tree = null;

            // Only the category and source combos are handled. For any other sender the tree is
            // null and the popup is shown empty.
            if (sourceControl == categoryComboBox)
            {
                treeViewComboViewMode = RecipeViewMode.Category;
                tree = RecipeDAO.GetCategoryTree(true);
            }
            else if (sourceControl == sourceComboBox)
            {
                treeViewComboViewMode = RecipeViewMode.Source;
                tree = RecipeDAO.GetSourceTree(true);
            }

            treeViewPopupTreeView.ItemsSource = tree;

            treeViewPopup.PlacementTarget = sourceControl;

            //First, set the default selection to be overridden by the current selection
            if (treeViewPopupTreeView.SelectedItem != null)
            {
                ((RecipeTreeComposite)treeViewPopupTreeView.SelectedItem).IsSelected = false;
            }

            //Next, set the actual selection
            if (sourceControl.SelectedValue != null)
            {
                // The combo's selected ID is looked up in the fresh tree. The matching node is
                // marked selected, and each of its ancestors is expanded so the node is visible.
                RecipeTreeComposite recipeTreeComposite = CommonUtility.FindByID(tree, (string)sourceControl.SelectedValue);

                if (recipeTreeComposite != null)
                {
                    recipeTreeComposite.IsSelected = true;

                    RecipeTreeComposite parent = recipeTreeComposite.Parent;

                    while (parent != null)
                    {
                        parent.IsExpanded = true;
                        parent = parent.Parent;
                    }
                }
            }

            // The popup is opened as non-topmost rather than by setting IsOpen directly.
            CommonUtility.OpenPopupNonTopmost(treeViewPopup);

            treeViewPopupTreeView.SelectedItemChanged += treeViewPopupTreeView_SelectedItemChanged;
        }

        /// <summary>
        /// A right-click selects the item under the pointer, so the context menu acts on that item.
        /// A right-click on empty space clears the selection, so a new folder goes at the root. The
        /// handler is detached so this selection is not treated as a pick that closes the popup.
        /// </summary>
        private void treeViewPopupTreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            treeViewPopupTreeView.SelectedItemChanged -= treeViewPopupTreeView_SelectedItemChanged;

            var treeViewItem = CommonUtility.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);

            if (treeViewItem != null)
            {
                treeViewItem.IsSelected = true;
            }
            else
            {
                if (treeViewPopupTreeView.SelectedItem != null)
                {
                    ((RecipeTreeComposite)treeViewPopupTreeView.SelectedItem).IsSelected = false;
                }
            }

            treeViewPopupTreeView.SelectedItemChanged += treeViewPopupTreeView_SelectedItemChanged;
        }

        private void treeViewPopupCreateNewFolderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            RecipeTreeComposite recipeTreeComposite = (RecipeTreeComposite)treeViewPopupTreeView.SelectedItem;
            // The new node is the kind that matches the open tree, is attached under the selected
            // node or at the root, and starts in edit mode with a default name.
            RecipeTreeComposite newRecipeTreeComposite = treeViewComboViewMode.GetNodeInstance();

            newRecipeTreeComposite.Parent = recipeTreeComposite;
            newRecipeTreeComposite.Text = "New Folder";
            newRecipeTreeComposite.BeginEdit();

            if (recipeTreeComposite == null)
            {
                ((ObservableCollection<RecipeTreeComposite>)treeViewPopupTreeView.ItemsSource).Add(newRecipeTreeComposite);
            }
            else
            {
                recipeTreeComposite.IsExpanded = true;
                recipeTreeComposite.Children.Add(newRecipeTreeComposite);
            }

            // The selection is cleared while the handler is attached. The resulting event carries
            // no node, so it does not close the popup, and the new folder stays open for naming.
            if (treeViewPopupTreeView.SelectedItem != null)
            {
                ((RecipeTreeComposite)treeViewPopupTreeView.SelectedItem).IsSelected = false;
            }
        }

        private void treeViewPopupTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

            if (e.NewValue is RecipeTreeComposite)
            {
                // The combo has no ItemsSource. Its Items holds only a copy of the picked node,
                // and its SelectedValue binding pushes that node's ID into the recipe.
                e.Handled = true;

                // The handler stays detached after a pick until the next drop-down opening
                // attaches it again.
                treeViewPopupTreeView.SelectedItemChanged -= treeViewPopupTreeView_SelectedItemChanged;

                ComboBox sourceControl = (ComboBox)treeViewPopup.PlacementTarget;
                sourceControl.Items.Clear();

                RecipeTreeComposite recipeInstance = (RecipeTreeComposite)e.NewValue;
                // A clone of the node is added rather than the node itself, so the combo holds its
                // own copy after the tree is rebuilt on the next opening.
                sourceControl.Items.Add(recipeInstance.Clone());
                sourceControl.SelectedIndex = 0;

                treeViewPopup.IsOpen = false;
            }
        }

        private void recipeFolderDataTemplateStackPanel_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var recipeTreeComposite = ((RecipeTreeComposite)((FrameworkElement)e.OriginalSource).DataContext);

            // Escape abandons the edit. Return persists the new category or source and commits the
            // edit only when the DAO reports success.
            if (e.Key == Key.Escape)
            {
                recipeTreeComposite.CancelEdit();
            }
            else if (e.Key == Key.Return)
            {
                if (recipeTreeComposite is RecipeCategory)
                {
                    if (RecipeDAO.CreateCategory((RecipeCategory)recipeTreeComposite))
                    {
                        recipeTreeComposite.CommitEdit();
                    }
                }
                else if (recipeTreeComposite is RecipeSource)
                {
                    if (RecipeDAO.CreateSource((RecipeSource)recipeTreeComposite))
                    {
                        recipeTreeComposite.CommitEdit();
                    }
                }

                // Selecting the node while the handler is attached can pick it into the combo and
                // close the popup, and this happens whether or not the create succeeded.
                recipeTreeComposite.IsSelected = true;
            }
        }

        private void editNodeTextTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            RecipeTreeComposite recipeTreeComposite = ((RecipeTreeComposite)((FrameworkElement)e.OriginalSource).DataContext);

            // Leaving the text box while still editing cancels the edit, so clicking away throws
            // away an unsaved folder name.
            if (recipeTreeComposite.IsInEditMode)
            {
                recipeTreeComposite.CancelEdit();
            }
        }

        private void recipeFolderDataTemplateStackPanel_Loaded(object sender, RoutedEventArgs e)
        {
            StackPanel stackPanel = (StackPanel)sender;
            RecipeTreeComposite recipeTreeComposite = (RecipeTreeComposite)stackPanel.DataContext;

            // The node keeps a reference to its generated TreeViewItem, found by walking up from
            // the template's panel.
            recipeTreeComposite.Container = CommonUtility.FindAncestor<TreeViewItem>(stackPanel);

            // A node that loads in edit mode has just been created. Its name box is focused with
            // all its text selected so that typing replaces the default name. A dialog is shown if
            // the tree item or its templated text box cannot be found.
            if (recipeTreeComposite.IsInEditMode)
            {

                if (recipeTreeComposite.Container is TreeViewItem)
                {
                    TextBox editNodeTextTextBox = CommonUtility.GetTreeViewItemTemplatedControl<TextBox>((TreeViewItem)recipeTreeComposite.Container, "editNodeTextTextBox");

                    if (editNodeTextTextBox != null)
                    {
                        editNodeTextTextBox.Focus();
                        editNodeTextTextBox.SelectAll();
                    }
                    else
                    {
                        DialogUtility.ShowError("Could not find edit node text textbox templated control");
                    }
                }
                else
                {
                    DialogUtility.ShowError("Could not find tree view item!");
                }

            }
        }
    }
}

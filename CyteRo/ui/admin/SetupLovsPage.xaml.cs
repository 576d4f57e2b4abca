/*
 * Maintains the application's lists of values on an admin page. The LovType picked through
 * SelectedLovType decides which collection is loaded and whether it appears as a folder tree
 * (categories, sources) or as a flat list (authors, units, yield units, difficulties, price and
 * prep-time ranges). Command handlers open an editor popup whose DataContext is the item being
 * edited. The popup's Save handler writes through RecipeDAO or CommonDAO, then commits or cancels
 * the item's edit. The folder tree and the ordered flat lists can be rearranged by drag and drop;
 * the mouse, drag and drop handlers share state kept in fields, and each drop saves the new order.
 * A one-second single-shot timer expands a folder that the cursor rests over during a drag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.common.dragdrop;
using CyteRo.source.recipe.common.enums;
using CyteRo.source.common.utility;
using CyteRo.source.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.common.dao;

namespace CyteRo.ui.admin
{
    /// <summary>
    /// Interaction logic for SetupLovsPage.xaml
    /// </summary>
    public partial class SetupLovsPage :
        PageFunction<string>, INotifyPropertyChanged
    {

        /// <summary>
        /// Raised by NotifyPropertyChanged for each bindable property, so XAML bindings against
        /// this page (it is its own DataContext) pick up new collections and the current list type.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// DataContext is set before InitializeComponent so the XAML bindings resolve against this
        /// page as they are created. BuildSelectedList touches folderTreeView and flatListView, so
        /// it must run after InitializeComponent; at that point SelectedLovType still holds the
        /// enum's default value, and that type's list is what loads first.
        /// </summary>
        public SetupLovsPage()
        {
            DataContext = this;
            InitializeComponent();

            ListTypes = BuildListTypes();
            BuildSelectedList();

            //folder auto-expand timer
            folderAutoExpandTimer = new Timer(1000);
            // Single-shot: each Start fires Elapsed once, 1000 ms later, and the timer then stays
            // stopped until it is started again.
            folderAutoExpandTimer.AutoReset = false;
            // A System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler has to
            // marshal its work onto the UI dispatcher.
            folderAutoExpandTimer.Elapsed += new ElapsedEventHandler(folderAutoExpandTimer_Elapsed);
        }

        /// <summary>
        /// Copies nothing and raises only when at least one handler is attached; the property name
        /// must match the public property exactly for bindings to refresh.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Backing fields for the bound properties. After BuildSelectedList, at most one of
        /// _folderList and _flatList is non-null, matching whichever view is visible.
        /// </summary>
        private ObservableCollection<SelectItem<LovType>> _listTypes;
        private ObservableCollection<RecipeTreeComposite> _folderList;
        private ObservableCollection<SelectItem<String>> _flatList;
        private LovType _selectedLovType;

        public ObservableCollection<SelectItem<LovType>> ListTypes
        {
            get { return _listTypes; }
            set
            {
                // Reference comparison: a notification is raised only when a different collection
                // instance is assigned. Adds and removes inside the collection are reported by
                // ObservableCollection itself.
                if (!Object.ReferenceEquals(_listTypes, value))
                {
                    _listTypes = value;
                    NotifyPropertyChanged("ListTypes");
                }
            }
        }

        public ObservableCollection<RecipeTreeComposite> FolderList
        {
            get { return _folderList; }
            set
            {
                if (!Object.ReferenceEquals(_folderList, value))
                {
                    _folderList = value;
                    NotifyPropertyChanged("FolderList");
                }
            }
        }

        public ObservableCollection<SelectItem<string>> FlatList
        {
            get { return _flatList; }
            set
            {
                if (!Object.ReferenceEquals(_flatList, value))
                {
                    _flatList = value;
                    NotifyPropertyChanged("FlatList");
                }
            }
        }

        public LovType SelectedLovType
        {
            get { return _selectedLovType; }
            set
            {
                // The list is rebuilt before the notifications are raised, so bound views already
                // see the new FolderList or FlatList. SelectedLovTypeIsRange is derived from this
                // value and has no setter of its own, so its change is announced here too.
                if (_selectedLovType != value)
                {
                    _selectedLovType = value;
                    BuildSelectedList();
                    NotifyPropertyChanged("SelectedLovType");
                    NotifyPropertyChanged("SelectedLovTypeIsRange");
                }
            }
        }

        /// <summary>
        /// Builds the entries for the list-type picker: one SelectItem per LovType value, in the
        /// order Enum.GetValues returns them, each labelled with the value's DisplayName.
        /// </summary>
        private ObservableCollection<SelectItem<LovType>> BuildListTypes()
        {
            ObservableCollection<SelectItem<LovType>> listTypes =
                new ObservableCollection<SelectItem<LovType>>();

            foreach (LovType lovType in Enum.GetValues(typeof(LovType)))
            {
                listTypes.Add(new SelectItem<LovType>(lovType, lovType.DisplayName()));
            }

            return listTypes;
        }

        /// <summary>
        /// Both collections are nulled first so the view that becomes hidden does not keep data
        /// from the previous type. The switch then loads exactly one of them from the DAO for the
        /// current type; a type not named in the switch leaves both empty.
        /// </summary>
        private void BuildSelectedList()
        {
            FolderList = null;
            FlatList = null;

            switch (SelectedLovType)
            {
                case LovType.Category:
                    FolderList = RecipeDAO.GetCategoryTree(false);
                    break;
                case LovType.Source:
                    FolderList = RecipeDAO.GetSourceTree(false);
                    break;
                case LovType.Author:
                    FlatList = RecipeDAO.GetAuthors();
                    break;
                case LovType.Uom:
                    FlatList = CommonDAO.GetUoms();
                    break;
                case LovType.YieldUom:
                    FlatList = RecipeDAO.GetYieldUoms();
                    break;
                case LovType.Difficulty:
                    FlatList = RecipeDAO.GetDifficulties();
                    break;
                case LovType.PriceRange:
                    FlatList = RecipeDAO.GetRangeList(RecipeViewMode.Price);
                    break;
                case LovType.PrepTimeRange:
                    FlatList = RecipeDAO.GetRangeList(RecipeViewMode.PrepTime);
                    break;
            }

            // The tree view is shown only for folder-grouped types and the list view only for flat
            // types. A type with neither grouping leaves both views collapsed.
            folderTreeView.Visibility =
                (SelectedLovType.GroupingType() == LovGroupingType.Folder) ?
                Visibility.Visible : Visibility.Collapsed;
            flatListView.Visibility =
                (SelectedLovType.GroupingType() == LovGroupingType.Flat) ?
                Visibility.Visible : Visibility.Collapsed;

        }

        #region folder editing methods

        #region commands

        private void folderTreeView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-clicking an item selects it first, so the context-menu commands act on the
            // clicked item, since rename and delete read folderTreeView.SelectedItem.
            TreeViewItem treeViewItem =
                    CommonUtility.FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);

            // Right-clicking empty space clears the current selection instead. With no selection,
            // New Folder creates a top-level folder.
            if (treeViewItem != null)
            {
                treeViewItem.IsSelected = true;
            }
            else if (folderTreeView.SelectedItem != null)
            {
                (folderTreeView.SelectedItem as RecipeTreeComposite).IsSelected = false;
            }
        }

        private void newFolder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The selected node, which may be null, becomes the parent of the new folder.
            RecipeTreeComposite selectedTreeItem =
                (RecipeTreeComposite)folderTreeView.SelectedItem;

            //create an empty instance

            RecipeTreeComposite newFolder = null;

            // Only the two folder-grouped types have a node factory here; each RecipeViewMode
            // value supplies an empty node of the matching folder subtype.
            switch (SelectedLovType)
            {
                case LovType.Category:
                    newFolder = RecipeViewMode.Category.GetNodeInstance();
                    break;
                case LovType.Source:
                    newFolder = RecipeViewMode.Source.GetNodeInstance();
                    break;
            }

            // A null parent means a top-level folder. The folder joins the tree once it is
            // created, before the tree's order is saved.
            newFolder.Parent = selectedTreeItem;
            // The folder is not inserted into FolderList or into the parent's Children here;
            // folderEditorPopupSaveButton_Click does that only after the DAO create succeeds.
            ShowFolderEditor(newFolder);

            e.Handled = true;
        }

        private void renameFolder_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Rename and delete are enabled only while a tree node is selected.
            e.CanExecute = (folderTreeView.SelectedItem != null);
            e.Handled = true;
        }

        private void ShowFolderEditor(RecipeTreeComposite folder)
        {
            // BeginEdit runs before the popup opens, so the Cancel button and a failed save can
            // restore the original values through CancelEdit.
            folder.BeginEdit();
            folderEditorPopup.DataContext = folder;
            CommonUtility.OpenPopupNonTopmost(folderEditorPopup);
        }

        private void renameFolder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The selected node is cast to RecipeFolder, so the tree is expected to hold
            // RecipeFolder nodes.
            RecipeFolder folder = (RecipeFolder)folderTreeView.SelectedItem;

            if (folder != null)
            {
                ShowFolderEditor(folder);
            }

            e.Handled = true;
        }

        private void deleteFolder_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (folderTreeView.SelectedItem != null);
            e.Handled = true;
        }

        private void deleteFolder_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            RecipeFolder folder = (RecipeFolder)folderTreeView.SelectedItem;

            if (folder != null)
            {
                // Nothing is deleted unless the user answers Yes.
                if (DialogUtility.Show(
                            "Delete " + folder.EntityName,
                            "Are you sure you want to delete " + folder.Text + "?",
                            "this action cannot be undone.",
                            DialogUtility.DialogButtons.YesNo,
                            DialogUtility.DialogIcon.Warning
                             )
                     == DialogUtility.DialogResult.Yes)
                {
                    bool result = false;

                    // The DAO delete is chosen by the folder's runtime subtype; any other subtype
                    // leaves result false, so the tree is left untouched.
                    if (folder is RecipeCategory)
                    {
                        result = RecipeDAO.DeleteCategory((RecipeCategory)folder);
                    }
                    else if (folder is RecipeSource)
                    {
                        result = RecipeDAO.DeleteSource((RecipeSource)folder);
                    }
                    
                    if (result)
                    {
                        // The node is removed from the UI only after the database delete reports
                        // success. A child folder is taken out of its parent's Children and a
                        // top-level folder out of FolderList.
                        if (folder.Parent != null)
                        {
                            folder.Parent.Children.Remove(folder);
                        }
                        else
                        {
                            FolderList.Remove(folder);
                        }

                        //save the folder tree
                        if (folder is RecipeCategory)
                        {
                            // The whole remaining tree is written back after the removal so the
                            // stored order matches what is displayed.
                            result = RecipeDAO.UpdateCategoryTree(FolderList);
                        }
                        else if (folder is RecipeSource)
                        {
                            result = RecipeDAO.UpdateSourceTree(FolderList);
                        }
                    }
                }
            }

            e.Handled = true;
        }

        #endregion

        #region save/cancel methods

        private void folderEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Moving focus to the Save button and then back makes a focused text box push its
            // pending text into the bound folder, because TextBox.Text updates its source on lost
            // focus by default. Validation below would otherwise check stale values.
            IInputElement focused = Keyboard.FocusedElement;
            folderEditorPopupSaveButton.Focus();

            if (focused != null)
            {
                focused.Focus();
            }

            // On invalid input the popup stays open and the edit stays pending.
            if (!CommonUtility.IsValid(folderEditorPopup))
            {
                return;
            }

            RecipeFolder folder = (RecipeFolder)folderEditorPopup.DataContext;
            bool result = false;

            // An empty ID marks a folder that has never been stored: it is created, inserted under
            // its parent (or at top level) and then the whole tree is saved. A folder with an ID
            // is only renamed.
            if (folder is RecipeCategory)
            {
                if (StringUtils.IsNotEmpty(folder.ID))
                {
                    result = RecipeDAO.RenameCategory((RecipeCategory)folder);
                }
                else
                {
                    result = RecipeDAO.CreateCategory((RecipeCategory)folder);
                    if (result)
                    {
                        //add the new folder to the tree, then save the folder tree
                        (folder.Parent == null ? FolderList : folder.Parent.Children).Add(folder);
                        // The tree is saved after the insert so the stored order includes the new
                        // folder at the end of its siblings.
                        result = RecipeDAO.UpdateCategoryTree(FolderList);
                    }
                }
            }
            else if (folder is RecipeSource)
            {
                if (StringUtils.IsNotEmpty(folder.ID))
                {
                    result = RecipeDAO.RenameSource((RecipeSource)folder);
                }
                else
                {
                    result = RecipeDAO.CreateSource((RecipeSource)folder);

                    if (result)
                    {
                        //add the new folder to the tree, then save the folder tree
                        (folder.Parent == null ? FolderList : folder.Parent.Children).Add(folder);
                        result = RecipeDAO.UpdateSourceTree(FolderList);
                    }
                }
            }

            // If both the create and the tree save succeed, result is true. If the create
            // succeeded but the tree save failed, result is false and the edit is cancelled, even
            // though the folder is already in the tree.
            if (result)
            {
                folder.CommitEdit();

                // The Contains checks stop the folder from being added a second time when it was
                // already inserted above.
                if (folder.Parent == null)
                {
                    // Renamed folders are already in the tree, and new ones were added before the tree was saved.
                    if (!FolderList.Contains(folder))
                    {
                        FolderList.Add(folder);
                    }
                }
                else
                {
                    // The parent is expanded so the new or renamed child is visible.
                    folder.Parent.IsExpanded = true;

                    if (!folder.Parent.Children.Contains(folder))
                    {
                        folder.Parent.Children.Add(folder);
                    }
                }

                // The previous selection is cleared so that selecting the edited folder below
                // leaves a single selected node.
                if (folderTreeView.SelectedItem != null)
                {
                    (folderTreeView.SelectedItem as RecipeTreeComposite).IsSelected = false;
                }
            }
            else
            {
                // CancelEdit restores the values captured by BeginEdit in ShowFolderEditor.
                folder.CancelEdit();
            }

            // The edited folder is selected and the popup is closed whether or not the save
            // succeeded.
            folder.IsSelected = true;
            folderEditorPopup.IsOpen = false;
        }

        private void folderEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
        {
            ((RecipeFolder)folderEditorPopup.DataContext).CancelEdit();
            folderEditorPopup.IsOpen = false;
        }

        #endregion

        #endregion

        #region flat item editing methods

        #region commands

        private void ShowFlatItemEditorPopup(SelectItem<String> flatItem)
        {
            // The item becomes the popup's DataContext before BeginEdit, so the editor binds
            // directly to the item and Cancel can roll it back.
            flatItemEditorPopup.DataContext = flatItem;

            flatItem.BeginEdit();

            string title;

            // An empty Value marks an item that the DAO has not yet created, because the create
            // calls return the new Value. The title therefore reads "New …" or "Edit …" followed
            // by the type's EntityName.
            if (flatItem.Value.IsNotEmpty())
            {
                title = "Edit " + SelectedLovType.EntityName();
            }
            else
            {
                title = "New " + SelectedLovType.EntityName();
            }

            flatItem.PopupTitleBarText = title;
            CommonUtility.OpenPopupNonTopmost(flatItemEditorPopup);

            // Focus goes to the label box so the user can type right away.
            flatItemEditorLabelTextBox.Focus();
        }

        private void newItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SelectItem<string> newFlatItem = null;

            // Range types get a RangeSelectItem because the range save in
            // flatItemEditorPopupSaveButton_Click casts the edited item to RangeSelectItem.
            if (SelectedLovType.IsRange())
            {
                newFlatItem = new RangeSelectItem<String>();
            }
            else
            {
                newFlatItem = new SelectItem<String>();
            }

            // As with new folders, the item is not added to FlatList until its save succeeds.
            ShowFlatItemEditorPopup(newFlatItem);

            e.Handled = true;
        }

        private void renameItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Rename and delete are enabled only while a row is selected in the flat list.
            e.CanExecute = (flatListView.SelectedItem != null);
            e.Handled = true;
        }

        private void renameItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SelectItem<string> flatItem = (SelectItem<String>)flatListView.SelectedItem;

            if (flatItem != null)
            {
                ShowFlatItemEditorPopup(flatItem);
            }

            e.Handled = true;
        }

        private void deleteItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (flatListView.SelectedItem != null);
            e.Handled = true;
        }

        private void deleteItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The item's Value is the key handed to the DAO delete; its Label is used only in the
            // confirmation text.
            SelectItem<string> lov = (SelectItem<String>)flatListView.SelectedItem;

            if (lov != null)
            {
                if (DialogUtility.Show(
                            "Delete " + SelectedLovType.EntityName(),
                            "Are you sure you want to delete " + SelectedLovType.EntityName() + " '" + lov.Label + "'?",
                            "This action cannot be undone.",
                            DialogUtility.DialogButtons.YesNo,
                            DialogUtility.DialogIcon.Warning
                             )
                     == DialogUtility.DialogResult.Yes)
                {
                    bool result = false;

                    // A type not named in this switch (including the folder types) leaves result
                    // false, so nothing is removed.
                    switch (SelectedLovType)
                    {
                        case LovType.Author:
                            result = RecipeDAO.DeleteAuthor(lov.Value);
                            break;
                        case LovType.Uom:
                            result = RecipeDAO.DeleteUom(lov.Value);
                            break;
                        case LovType.YieldUom:
                            result = RecipeDAO.DeleteYieldUom(lov.Value);
                            break;
                        case LovType.Difficulty:
                            result = RecipeDAO.DeleteDifficulty(lov.Value);
                            break;
                        case LovType.PriceRange:
                            result = RecipeDAO.DeleteRange(RecipeViewMode.Price, lov.Value);
                            break;
                        case LovType.PrepTimeRange:
                            result = RecipeDAO.DeleteRange(RecipeViewMode.PrepTime, lov.Value);
                            break;
                    }

                    if (result)
                    {
                        // The row is removed only after the database delete succeeds.
                        FlatList.Remove(lov);

                        // Only difficulties and the two range types keep a stored order, so only
                        // they write back the order of the remaining rows.
                        switch (SelectedLovType)
                        {
                            case LovType.Difficulty:
                                result = RecipeDAO.SaveDifficultiesOrder(FlatList);
                                break;
                            case LovType.PriceRange:
                                result = RecipeDAO.SaveRangesOrder(RecipeViewMode.Price, FlatList);
                                break;
                            case LovType.PrepTimeRange:
                                result = RecipeDAO.SaveRangesOrder(RecipeViewMode.PrepTime, FlatList);
                                break;
                        }
                    }
                }
            }

            e.Handled = true;
        }

        #endregion

        #region save/cancel methods

        private void flatItemEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Same focus round-trip as the folder editor, so the label text reaches the bound item
            // before it is validated.
            IInputElement focused = Keyboard.FocusedElement;
            flatItemEditorPopupSaveButton.Focus();

            if (focused != null)
            {
                focused.Focus();
            }

            if (!CommonUtility.IsValid(flatItemEditorPopup))
            {
                return;
            }

            SelectItem<string> selectItem = (SelectItem<string>)flatItemEditorPopup.DataContext;
            bool result = false;

            // For authors, units, yield units and difficulties a non-empty Value means rename.
            // Otherwise the create call returns the new key into Value, and the save counts as
            // successful only if that key is non-empty.
            if (SelectedLovType == LovType.Author)
            {
                if (selectItem.Value.IsNotEmpty())
                {
                    result = RecipeDAO.RenameAuthor(selectItem);
                }
                else
                {
                    selectItem.Value = RecipeDAO.CreateAuthor(selectItem.Label);
                    result = selectItem.Value.IsNotEmpty();
                }
            }
            else if (SelectedLovType == LovType.Uom)
            {
                if (selectItem.Value.IsNotEmpty())
                {
                    result = CommonDAO.RenameUom(selectItem);
                }
                else
                {
                    selectItem.Value = CommonDAO.CreateUom(selectItem.Label);
                    result = selectItem.Value.IsNotEmpty();
                }
            }
            else if (SelectedLovType == LovType.YieldUom)
            {
                if (selectItem.Value.IsNotEmpty())
                {
                    result = RecipeDAO.RenameYieldUom(selectItem);
                }
                else
                {
                    selectItem.Value = RecipeDAO.CreateYieldUom(selectItem.Label);
                    result = selectItem.Value.IsNotEmpty();
                }
            }
            else if (SelectedLovType == LovType.Difficulty)
            {
                if (selectItem.Value.IsNotEmpty())
                {
                    result = RecipeDAO.RenameDifficulty(selectItem);
                }
                else
                {
                    selectItem.Value = RecipeDAO.CreateDifficulty(selectItem.Label);
                    result = selectItem.Value.IsNotEmpty();

                    // A newly created difficulty is appended to the end of FlatList and the full
                    // order is saved at once, so it keeps its position.
                    if (result)
                    {
                        FlatList.Add(selectItem);
                        result = RecipeDAO.SaveDifficultiesOrder(FlatList);
                    }
                }
            }
            else if (SelectedLovType == LovType.PriceRange)
            {
                // Range saves go through SaveRange for both new and existing items. The item is
                // appended if it is not yet listed, then the full range order is saved.
                result = RecipeDAO.SaveRange(RecipeViewMode.Price, (RangeSelectItem<String>)selectItem);

                if (result)
                {
                    if (!FlatList.Contains(selectItem))
                    {
                        FlatList.Add(selectItem);
                    }

                    result = RecipeDAO.SaveRangesOrder(RecipeViewMode.Price, FlatList);
                }
            }
            else if (SelectedLovType == LovType.PrepTimeRange)
            {
                result = RecipeDAO.SaveRange(RecipeViewMode.PrepTime, (RangeSelectItem<String>)selectItem);

                if (result)
                {
                    if (!FlatList.Contains(selectItem))
                    {
                        FlatList.Add(selectItem);
                    }

                    result = RecipeDAO.SaveRangesOrder(RecipeViewMode.PrepTime, FlatList);
                }
            }

            // New authors, units and yield units were not added in their branches; the Contains
            // check adds them here and skips difficulties and ranges that were already added. A
            // failed save instead rolls the item back to the values from BeginEdit.
            if (result)
            {
                selectItem.CommitEdit();

                if (!FlatList.Contains(selectItem))
                {
                    FlatList.Add(selectItem);
                }
            }
            else
            {
                selectItem.CancelEdit();
            }

            // The popup closes whether the save succeeded or failed.
            flatItemEditorPopup.IsOpen = false;
        }

        private void flatItemEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
        {
            ((SelectItem<string>)flatItemEditorPopup.DataContext).CancelEdit();
            flatItemEditorPopup.IsOpen = false;
        }

        #endregion

        #endregion

        #region general UI methods

        private void popup_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Lets the user drag a popup by its thumb.
            CommonUtility.MovePopup((Thumb)sender, e);
        }

        private void flatListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A left double-click opens the editor for the row under the cursor.
            // GetItemFromContainer returns null when the click lands outside any row, and then
            // nothing opens.
            if (e.ChangedButton == MouseButton.Left)
            {
                SelectItem<string> row =
                    (SelectItem<string>)CommonUtility.GetItemFromContainer(
                        flatListView, (DependencyObject)e.OriginalSource);

                if (row != null)
                {
                    ShowFlatItemEditorPopup(row);
                }
            }
        }

        /// <summary>
        /// Read-only and computed from SelectedLovType; its change notification is raised by the
        /// SelectedLovType setter.
        /// </summary>
        public bool SelectedLovTypeIsRange
        {
            get { return SelectedLovType.IsRange(); }
        }

        #endregion

        #region drag-and-drop methods

        // Identifies the dependency property that indicates how each
        // item is represented visually during a drag-and-drop operation.
        public static readonly DependencyProperty DragDropTemplateProperty =
            DependencyProperty.RegisterAttached(
                "DragDropTemplate",
                typeof(DataTemplate),
                typeof(SetupLovsPage),
                new UIPropertyMetadata(null));

        /// <summary>
        /// Reads the attached DragDropTemplate that DraggedAdorner uses to draw the dragged item.
        /// </summary>
        public static DataTemplate GetDragDropTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(DragDropTemplateProperty);
        }

        /// <summary>
        /// DragSource_PreviewMouseLeftButtonDown uses this to copy the template from the sender
        /// onto the resolved source items control.
        /// </summary>
        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DragDropTemplateProperty, value);
        }

        // A specialized data format used in this drag-and-drop functionality.
        private DataFormat format =
            DataFormats.GetDataFormat("DragDropItemsControl");

        // Used to track where a drag-and-drop operation started.
        private Point initialMousePosition;
        /// <summary>
        /// Offset of the press point from the dragged container's top-left corner, in window
        /// coordinates; it is set when a drag starts.
        /// </summary>
        private Vector initialMouseOffset;
        /// <summary>
        /// Press position relative to the pressed item container, recorded when the mouse button
        /// goes down.
        /// </summary>
        private Point mouseDelta;

        // The data item that's currently being dragged.
        private object draggedData;
        // The visual element used to visually represent the dragged element during
        // a drag and drop operation.
        private DraggedAdorner draggedAdorner;
        // The visual element used to visually indicate where dragged
        // items will be inserted.
        private InsertionAdorner insertionAdorner;
        // The window currently be dragged in.
        private Window topWindow;
        // The items control that contains the dragged item.
        private ItemsControl sourceItemsControl;
        // The visual container used to display the dragged item.
        private FrameworkElement sourceItemContainer;
        // The items control that is currently being dragged over.
        private ItemsControl targetItemsControl;
        // The visual container that would be used to display the dragged item if it were dragged into its current location.
        private FrameworkElement targetItemContainer;
        // Determines whether the target items control uses oriented horizontally or vertically.
        private bool hasVerticalOrientation;
        // Position where the item will be inserted
        private int insertionIndex;
        // Determines whether the insertion adorner should appear above or below the target container
        // in a vertically-oriented items control and left or right for a horizontally-oriented control.
        private bool isInFirstHalf;

        /// <summary>
        /// Drop zones within a tree item, set by DecideDropTarget. The first part inserts before
        /// the item, the last part inserts after it, and the middle drops into the item as a child.
        /// </summary>
        private bool isInFirstPart;
        private bool isInLastPart;

        /// <summary>
        /// The tree item currently flagged through TreeViewItemDragState as the drop-into target.
        /// Every path that ends a drag or moves to another target clears the flag and resets this
        /// field.
        /// </summary>
        private FrameworkElement highlightedDragOverElement;

        /// <summary>
        /// One-second single-shot timer that expands a hovered folder during a drag; it is started
        /// in DropTarget_PreviewDragEnter and stopped on leave, on re-enter and when the drag ends.
        /// </summary>
        private Timer folderAutoExpandTimer;
        
        // -------- drag start-related event handlers --------

        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging is enabled only for the folder tree and for the flat lists that keep a
            // stored order (difficulties and ranges). Authors, units and yield units cannot be
            // dragged.
            if (sender == folderTreeView ||
                SelectedLovType == LovType.Difficulty ||
                SelectedLovType == LovType.PriceRange ||
                SelectedLovType == LovType.PrepTimeRange)
            {
                // For the tree, the resolved control can be a TreeViewItem rather than the
                // TreeView. The sender's template is therefore copied onto it, because
                // ShowDraggedAdorner reads the template from sourceItemsControl.
                sourceItemsControl = DecideItemsControl(sender, e.OriginalSource);

                if (sourceItemsControl != null)
                {
                    SetDragDropTemplate(sourceItemsControl,
                                        GetDragDropTemplate(sender as DependencyObject));

                    Visual source = e.OriginalSource as Visual;

                    if (source != null)
                    {
                        topWindow = Window.GetWindow(sourceItemsControl);
                        initialMousePosition = e.GetPosition(topWindow);
                        // draggedData is cleared first, so a press that does not land on an item
                        // container cannot start a drag in the move handler.
                        draggedData = null;
                        sourceItemContainer =
                            sourceItemsControl.ContainerFromElement(source) as FrameworkElement;

                        if (sourceItemContainer != null)
                        {
                            // The data item behind the pressed container is what gets packaged and
                            // moved.
                            draggedData = sourceItemContainer.DataContext;
                            mouseDelta = e.GetPosition(sourceItemContainer);
                        }
                    }
                }
            }
        }

        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only after a press on an item and a pointer movement large enough for
            // DragDropUtilities to treat it as a drag rather than a click.
            if (draggedData != null &&
                DragDropUtilities.IsDragMovementBigEnough(initialMousePosition,
                                                          e.GetPosition(topWindow)))
            {
                initialMouseOffset = initialMousePosition -
                                    sourceItemContainer.TranslatePoint(new Point(0, 0), topWindow);

                // Package the data for the drag-and-drop operation.
                DataObject data = new DataObject(format.Name, draggedData);

                // The window's AllowDrop value and its extra drag handlers are restored or removed
                // after DoDragDrop returns. DoDragDrop blocks until the drop completes or is
                // cancelled, so the cleanup below runs once per drag.
                Boolean allowDropOld = topWindow.AllowDrop;
                topWindow.AllowDrop = true;
                topWindow.DragEnter += TopWindow_DragEnter;
                topWindow.DragOver += TopWindow_DragOver;
                topWindow.DragLeave += TopWindow_DragLeave;

                // Initiate the drag-and-drop operation.
                DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);

                // The drag is over at this point, so the floating adorner, any drop-into highlight
                // and the pending auto-expand are cleared.
                RemoveDraggedAdorner();

                if (highlightedDragOverElement != null)
                {
                    TreeViewItemDragState.SetIsUnderDragCursor(highlightedDragOverElement, false);
                    highlightedDragOverElement = null;
                }

                topWindow.AllowDrop = allowDropOld;
                topWindow.DragEnter -= TopWindow_DragEnter;
                topWindow.DragOver -= TopWindow_DragOver;
                topWindow.DragLeave -= TopWindow_DragLeave;
                draggedData = null;
                // Stopping the timer keeps it from expanding a folder after the drag has ended.
                folderAutoExpandTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Releasing the button without moving far enough cancels the pending drag.
        /// </summary>
        private void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Reset the field used to determine whether the user is dragging the mouse
            // in a drag-and-drop operation.
            draggedData = null;
        }

        // -------- drop target-related event handlers --------

        private void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // The timer is stopped on each enter so it measures only the time spent over the newly
            // entered item.
            folderAutoExpandTimer.Enabled = false;
            targetItemsControl = DecideItemsControl(sender, e.OriginalSource);

            object data = e.Data.GetData(format.Name);
            // DecideDropTarget must run before the adorners are created, because it sets
            // targetItemContainer, insertionIndex and the zone flags that they read.
            DecideDropTarget(e);

            if (data != null)
            {
                ShowDraggedAdorner(e.GetPosition(topWindow));
                // A fresh insertion adorner is made on each enter; DropTarget_PreviewDragLeave and
                // the drop remove it.
                CreateInsertionAdorner();
            }

            // Auto-expand is armed only over folders that have children, because expanding an
            // empty folder would show nothing.
            if (targetItemContainer != null &&
                targetItemContainer.DataContext is RecipeFolder &&
                ((RecipeFolder)targetItemContainer.DataContext).Children.Count > 0)
            {
                folderAutoExpandTimer.Start();
            }

            e.Handled = true;
        }

        void folderAutoExpandTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, while WPF objects may only be touched on their
            // dispatcher thread, so the expansion is marshalled there synchronously. It expands
            // the folder behind targetItemContainer as it is when the timer fires.
            folderTreeView.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                             new Action(
                                                delegate
                                                {
                                                    folderAutoExpandTimer.Enabled = false;
                                                    ((RecipeFolder)targetItemContainer.DataContext).IsExpanded = true;
                                                }
                                              ));
        }

        private void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            // The target is recomputed on every move because the pointer can cross into another
            // item or zone; the existing insertion adorner is repositioned rather than rebuilt.
            targetItemsControl = DecideItemsControl(sender, e.OriginalSource);

            object data = e.Data.GetData(format.Name);
            DecideDropTarget(e);

            if (data != null)
            {
                ShowDraggedAdorner(e.GetPosition(topWindow));
                UpdateInsertionAdornerPosition();
            }

            e.Handled = true;
        }

        private void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            object data = e.Data.GetData(format.Name);
            int removeIndex = -1;

            if (data != null)
            {
                // A highlighted tree item means the pointer was in an item's middle zone. The
                // target becomes that item and insertionIndex becomes its item count, so the
                // dragged folder is appended as its last child.
                if (highlightedDragOverElement != null)
                {
                    if (highlightedDragOverElement is TreeViewItem)
                    {
                        targetItemsControl = highlightedDragOverElement as TreeViewItem;
                        insertionIndex = targetItemsControl.Items.Count;
                        TreeViewItemDragState.SetIsUnderDragCursor(highlightedDragOverElement, false);
                    }

                    highlightedDragOverElement = null;
                }

                // The item is first removed from where it was dragged from; removeIndex stays -1
                // if no move is reported.
                if ((e.Effects & DragDropEffects.Move) != 0)
                {
                    removeIndex = DragDropUtilities.RemoveItemFromItemsControl(sourceItemsControl, data);
                }

                // Removing an earlier item shifts later indexes down by one. For example, moving
                // index 1 to insertionIndex 4 in the same control leaves the target at 3 after the
                // removal, so it lands just before the item that was at 4.
                if (removeIndex != -1 && sourceItemsControl == targetItemsControl &&
                    removeIndex < insertionIndex)
                {
                    --insertionIndex;
                }

                DragDropUtilities.InsertItemInItemsControl(targetItemsControl, data, insertionIndex);
                
                RemoveDraggedAdorner();
                RemoveInsertionAdorner();

                // The folder's Parent follows its new container: a TreeViewItem target gives the
                // folder behind that item, while the TreeView itself means top level. The whole
                // tree is then saved so the stored hierarchy and order match the display.
                if (data is RecipeFolder)
                {
                    RecipeFolder folder = (RecipeFolder)data;

                    if (targetItemsControl is TreeViewItem)
                    {
                        TreeViewItem target = (TreeViewItem)targetItemsControl;
                        target.IsExpanded = true;
                        folder.Parent = (RecipeFolder)target.DataContext;
                    }
                    else
                    {
                        folder.Parent = null;
                    }

                    if (folder is RecipeCategory)
                    {
                        RecipeDAO.UpdateCategoryTree(FolderList);
                    }
                    else if (folder is RecipeSource)
                    {
                        RecipeDAO.UpdateSourceTree(FolderList);
                    }
                }
                else if (SelectedLovType == LovType.Difficulty)
                {
                    RecipeDAO.SaveDifficultiesOrder(FlatList);
                }
                else if (SelectedLovType == LovType.PriceRange)
                {
                    RecipeDAO.SaveRangesOrder(RecipeViewMode.Price, FlatList);
                }
                else if (SelectedLovType == LovType.PrepTimeRange)
                {
                    RecipeDAO.SaveRangesOrder(RecipeViewMode.PrepTime, FlatList);
                }
            }

            e.Handled = true;
        }

        private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // The insertion marker is removed only when the drag carries this page's data format;
            // the auto-expand timer is stopped either way.
            if (e.Data.GetData(format.Name) != null)
            {
                RemoveInsertionAdorner();
            }

            folderAutoExpandTimer.Enabled = false;
            e.Handled = true;
        }

        /// <summary>
        /// For a tree, the nearest ItemsControl above the element under the cursor is found. If
        /// that is a TreeViewItem, the control that contains it is used instead (a parent folder's
        /// item or the TreeView), so a drop reorders the item among its siblings; the item itself
        /// is the fallback when nothing contains it. For any other ItemsControl sender the sender
        /// is used, and otherwise the result is null.
        /// </summary>
        private ItemsControl DecideItemsControl(Object sender, Object originalSource)
        {
            ItemsControl target = null;

            if (sender is TreeView && originalSource is DependencyObject)
            {
                ItemsControl itemsControl = CommonUtility.FindAncestor<ItemsControl>(
                                    (DependencyObject)originalSource);

                if (itemsControl is TreeViewItem)
                {
                    if (itemsControl != null)
                    {
                        ItemsControl parent = CommonUtility.FindAncestor<ItemsControl>(
                           VisualTreeHelper.GetParent(itemsControl));

                        if (parent != null)
                        {
                            target = parent;
                        }
                        else
                        {
                            target = itemsControl;
                        }
                    }
                }
                else
                {
                    target = itemsControl;
                }
            }
            else if (sender is ItemsControl)
            {
                target = (ItemsControl)sender;
            }

            return target;
        }

        #region drag and dropped helper methods

        /// <summary>
        /// Walks from the node under the cursor up through Parent links. It returns true when the
        /// dragged folder is that node or one of its ancestors; for A &gt; B &gt; C, dragging A
        /// over C visits C, B, then A and returns true. A drop there would make a folder its own
        /// descendant.
        /// </summary>
        private bool IsDropNodeInDragNodeChildTree(RecipeFolder draggedFolder)
        {
            RecipeTreeComposite folder = targetItemContainer.DataContext as RecipeTreeComposite;
                
            while (folder != null)
            {
                if (draggedFolder == folder)
                {
                    return true;
                }

                folder = folder.Parent;
            }

            return false;
        }

        private void DecideDropTarget(DragEventArgs e)
        {
            // The previous drop-into highlight is cleared before the new position is evaluated.
            if (highlightedDragOverElement != null)
            {
                TreeViewItemDragState.SetIsUnderDragCursor(highlightedDragOverElement, false);
                highlightedDragOverElement = null;
            }

            if (targetItemsControl != null)
            {
                int itemCount = targetItemsControl.Items.Count;
                    object data = e.Data.GetData(format.Name);
                    targetItemContainer =
                            targetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource)
                                as FrameworkElement;

                    // Dropping a folder onto itself or onto one of its descendants is refused with
                    // DragDropEffects.None and no insertion position.
                    if (data is RecipeFolder && targetItemContainer != null
                            && targetItemContainer.DataContext is RecipeFolder
                            && IsDropNodeInDragNodeChildTree((RecipeFolder)data))
                    {
                        targetItemContainer = null;
                        insertionIndex = -1;
                        e.Effects = DragDropEffects.None;
                        return;
                    }

                    // Only data whose type fits the target's ItemsSource is accepted; anything
                    // else is refused below.
                    if (DragDropUtilities.IsDropDataTypeAllowed(data, targetItemsControl.ItemsSource))
                    {
                        if (itemCount > 0)
                        {
                            // The orientation is read from the first generated container and
                            // decides whether halves and parts are measured vertically or
                            // horizontally.
                            hasVerticalOrientation =
                                DragDropUtilities.HasVerticalOrientation(
                                      targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);

                            if (targetItemContainer != null)
                            {
                                // Drop in the middle of an item
                                Point position = e.GetPosition(targetItemContainer);
                                isInFirstHalf = DragDropUtilities.IsInFirstHalf(targetItemContainer, position, hasVerticalOrientation);
                                isInFirstPart = DragDropUtilities.IsInFirstPart(targetItemContainer, position, hasVerticalOrientation);
                                isInLastPart = DragDropUtilities.IsInLastPart(targetItemContainer, position, hasVerticalOrientation);
                                insertionIndex = targetItemsControl.ItemContainerGenerator.IndexFromContainer(targetItemContainer);

                                // insertionIndex starts at the hovered item's index, which means
                                // insert before it. In the list view, the second half of the item
                                // moves the index one place later. In the tree, the last part
                                // moves it one place later, and the middle part flags the item as
                                // the drop-into target. For example, over the lower half of list
                                // row 2 the index becomes 3.
                                if (!isInFirstPart)
                                {
                                    if ((flatListView.Visibility == Visibility.Visible && !isInFirstHalf) ||
                                        (folderTreeView.Visibility == Visibility.Visible && isInLastPart))
                                    {
                                        ++insertionIndex;
                                    }
                                    else
                                    {
                                        highlightedDragOverElement = targetItemContainer;
                                        TreeViewItemDragState.SetIsUnderDragCursor(highlightedDragOverElement, true);
                                    }
                                }
                            }
                            else
                            {
                                // Drop at the end of the items control
                                targetItemContainer =
                                    targetItemsControl.ItemContainerGenerator.ContainerFromIndex(itemCount - 1) as FrameworkElement;
                                // When the pointer is inside the control but over no item, the
                                // drop goes after the last item: the index equals the item count
                                // and the marker is drawn on the last container.
                                isInFirstHalf = false;
                                isInFirstPart = false;
                                isInLastPart = true;
                                insertionIndex = itemCount;
                            }
                        }
                        else
                        {
                            // Dropping into an empty Items control
                            targetItemContainer = null;
                            // In an empty control the only position is 0, and there is no
                            // container to draw a marker on.
                            insertionIndex = 0;
                        }
                    }
                    else
                    {
                        // Refused data gets no position and DragDropEffects.None.
                        targetItemContainer = null;
                        insertionIndex = -1;
                        e.Effects = DragDropEffects.None;
                    }
            }
        }

        #endregion

        // -------- top window-related event handlers --------

        private void TopWindow_DragEnter(object sender, DragEventArgs e)
        {
            // While the window is the drag target, the floating adorner follows the cursor
            // anywhere in the window. The effect is set to None so that releasing outside a drop
            // target does nothing.
            ShowDraggedAdorner(e.GetPosition(topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void TopWindow_DragOver(object sender, DragEventArgs e)
        {
            ShowDraggedAdorner(e.GetPosition(topWindow));
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void TopWindow_DragLeave(object sender, DragEventArgs e)
        {
            // Leaving the window hides the floating adorner and clears any drop-into highlight;
            // ShowDraggedAdorner recreates the adorner if the cursor comes back.
            RemoveDraggedAdorner();

            if (highlightedDragOverElement != null)
            {
                TreeViewItemDragState.SetIsUnderDragCursor(highlightedDragOverElement, false);
                highlightedDragOverElement = null;
            }

            e.Handled = true;
        }

        #endregion

        #region adorner methods

        private void ShowDraggedAdorner(Point currentPosition)
        {
            // Created lazily on the first call of each drag on the adorner layer of the window's
            // content, using the template copied onto sourceItemsControl; later calls only move it
            // to the cursor.
            if (draggedAdorner == null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(topWindow.Content as Visual);
                draggedAdorner = new DraggedAdorner(draggedData,
                                                    GetDragDropTemplate(sourceItemsControl),
                                                    (UIElement)topWindow.Content,
                                                    adornerLayer);
            }

            draggedAdorner.SetPosition(currentPosition.X, currentPosition.Y);
        }

        private void RemoveDraggedAdorner()
        {
            // Detaches and forgets the adorner so the next drag builds a new one with its own data
            // and template.
            if (draggedAdorner != null)
            {
                draggedAdorner.Detach();
                draggedAdorner = null;
            }
        }

        private void CreateInsertionAdorner()
        {
            // Without a target container (an empty control or a refused drop) no insertion marker
            // is shown.
            if (targetItemContainer != null)
            {
                AdornerLayer adornerLayer =
                    AdornerLayer.GetAdornerLayer(targetItemContainer as Visual);

                // The tree marker uses the first and last part flags, so the middle zone shows no
                // line. The flat-list marker uses only the first-half flag to draw before or after
                // the row.
                if (folderTreeView.Visibility == Visibility.Visible)
                {
                    insertionAdorner = new InsertionAdorner(hasVerticalOrientation,
                                                            targetItemContainer,
                                                            adornerLayer);
                    insertionAdorner.IsInFirstPart = isInFirstPart;
                    insertionAdorner.IsInLastPart = isInLastPart;
                }
                else
                {
                    insertionAdorner = new InsertionAdorner(hasVerticalOrientation, isInFirstHalf,
                                                        targetItemContainer, adornerLayer);
                }
            }
        }

        private void UpdateInsertionAdornerPosition()
        {
            // Pushes the zone flags computed by DecideDropTarget into the existing marker and
            // redraws it; does nothing if no marker exists.
            if (insertionAdorner != null)
            {
                insertionAdorner.IsInFirstHalf = isInFirstHalf;
                insertionAdorner.IsInFirstPart = isInFirstPart;
                insertionAdorner.IsInLastPart = isInLastPart;
                insertionAdorner.InvalidateVisual();
            }
        }

        private void RemoveInsertionAdorner()
        {
            // Detaches the marker and clears the field so the next enter creates a new one.
            if (insertionAdorner != null)
            {
                insertionAdorner.Detach();
                insertionAdorner = null;
            }
        }

        #endregion
    }
}

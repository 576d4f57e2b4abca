/*
 * Runs an admin page for grocery stores and their departments. It loads stores through
 * GroceryStoreDAO and reloads the department list whenever the store selection changes. New and
 * existing records are edited in a popup whose DataContext is the object being edited. Departments
 * are reordered by drag and drop: a press on a source list arms a drag, mouse movement starts a
 * blocking DoDragDrop, the drop target's preview handlers work out an insertion index and draw
 * adorners, and the drop moves the item and saves the new order. The private fields carry drag
 * state from press to drop, so the handlers rely on firing in that sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

using CyteRo.source.common.utility;
using CyteRo.source.common.dragdrop;
using CyteRo.source.shopping.grocery.beans;
using CyteRo.source.shopping.grocery.dao;

namespace CyteRo.ui.admin {
    /// <summary>
    /// Interaction logic for GrocerySetupPage.xaml
    /// </summary>
    public partial class GrocerySetupPage : PageFunction<string>, INotifyPropertyChanged  {

        /// <summary>
        /// Filled before InitializeComponent runs, so bindings made while the XAML loads already
        /// see the loaded stores.
        /// </summary>
        public ObservableCollection<GroceryStore> Stores { get; set; }
        /// <summary>
        /// Replaced with a new collection on every store selection change; because this is a plain
        /// auto-property, NotifyPropertyChanged("Departments") is what tells bindings about the new
        /// list.
        /// </summary>
        public ObservableCollection<GroceryStoreDepartment> Departments { get; set; }
        /// <summary>
        /// Plain auto-property with no change notification; the selection handler, deletes and
        /// saves read it as the current store.
        /// </summary>
        public GroceryStore SelectedStore { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        public GrocerySetupPage()
        {
            // The store list must be loaded before InitializeComponent so SelectedStore can point
            // at an existing item. With no stores, SelectedStore stays null.
            Stores = GroceryStoreDAO.GetStores();

            if (Stores.Count > 0)
            {
                SelectedStore = Stores[0];
            }

            InitializeComponent();
        }

        private void newStoreHyperlink_Click(object sender, RoutedEventArgs e) {
            showStorePopup(new GroceryStore());
        }

        /// <summary>
        /// Shared by "new" and "rename": a fresh GroceryStore has an empty ID, while a renamed one
        /// is the live list item, so popup edits apply straight to the bound object.
        /// </summary>
        private void showStorePopup(GroceryStore store) {
            storePopup.DataContext = store;
            CommonUtility.OpenPopupNonTopmost(storePopup);
            storePopupNameTextBox.Focus();
        }

        private void newDepartmentHyperlink_Click(object sender, RoutedEventArgs e) {
            showDepartmentPopup(new GroceryStoreDepartment());
        }

        /// <summary>
        /// Same pattern as showStorePopup; the empty ID on a new GroceryStoreDepartment is what the
        /// save handler later uses to tell it apart from an existing one.
        /// </summary>
        private void showDepartmentPopup(GroceryStoreDepartment department) {
            departmentPopup.DataContext = department;
            CommonUtility.OpenPopupNonTopmost(departmentPopup);
            departmentPopupNameTextBox.Focus();
        }

        /// <summary>
        /// Attached property that holds the DataTemplate used to draw the dragged item.
        /// ShowDraggedAdorner reads it from the source ItemsControl, so it has to be set on the
        /// list that starts the drag.
        /// </summary>
        public static readonly DependencyProperty DragDropTemplateProperty = DependencyProperty.RegisterAttached("DragDropTemplate", typeof(DataTemplate), typeof(GrocerySetupPage), new UIPropertyMetadata(null));
        public static DataTemplate GetDragDropTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(DragDropTemplateProperty);
        }
        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DragDropTemplateProperty, value);
        }

        private Point initialMousePosition;
        private Vector initialMouseOffset;
        private Point mouseDelta;
        private Object draggedData;
        private DraggedAdorner draggedAdorner;
        private InsertionAdorner insertionAdorner;
        private Window topWindow;
        /// <summary>
        /// Items are placed into the DataObject under this registered format name. GetData with the
        /// same name returns null for drags that carry other data, so the target handlers then draw
        /// no adorners and change nothing.
        /// </summary>
        private DataFormat format = DataFormats.GetDataFormat("DragDropItemsControl");
        /// <summary>
        /// The list the drag started from. PreviewDrop removes the item from it, and the dragged
        /// adorner takes its template from it.
        /// </summary>
        private ItemsControl sourceItemsControl;
        private FrameworkElement sourceItemContainer;
        private ItemsControl targetItemsControl;
        private FrameworkElement targetItemContainer;
        /// <summary>
        /// Found on drag enter and reused during drag over to auto-scroll the target list.
        /// </summary>
        private ScrollViewer targetItemsControlScrollViewer;
        private bool hasVerticalOrientation;
        /// <summary>
        /// Position in the target's Items where the dropped item goes. It is -1 when the data type
        /// is not allowed, or the item count when the pointer is past the last item.
        /// </summary>
        private int insertionIndex;
        /// <summary>
        /// True when the pointer is over the leading half of the item under it; the item then goes
        /// before that item and the insertion line is drawn on that side.
        /// </summary>
        private bool isInFirstHalf;

        #region Drag Source

        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each press resets the drag state. draggedData is non-null only when the press lands
            // on an item container, and that is what arms the move handler.
            sourceItemsControl = (ItemsControl)sender;
            Visual visual = e.OriginalSource as Visual;
            if (visual != null)
            {
                topWindow = Window.GetWindow(sourceItemsControl);

                // Stored in top-window coordinates so the move handler can measure how far the
                // pointer has travelled.
                initialMousePosition = e.GetPosition(topWindow);
                draggedData = null;
                // Null when the press is not on an item, e.g. empty space. No drag is armed then.
                sourceItemContainer = sourceItemsControl.ContainerFromElement(visual) as FrameworkElement;
                if (sourceItemContainer != null)
                {
                    draggedData = sourceItemContainer.DataContext;
                    mouseDelta = e.GetPosition(sourceItemContainer);
                }
            }
        }

        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (draggedData != null)
            {
                // The drag starts only when DragDropUtilities.IsDragMovementBigEnough returns true
                // for the press point and the current point, so an ordinary click or a small
                // jitter does not begin a drag.
                if (DragDropUtilities.IsDragMovementBigEnough(initialMousePosition, e.GetPosition(topWindow)))
                {
                    initialMouseOffset = initialMousePosition - sourceItemContainer.TranslatePoint(new Point(0, 0), topWindow);
                    DataObject data = new DataObject(format.Name, draggedData);
                    // The window must accept drops for its DragEnter, DragOver and DragLeave
                    // handlers to fire. Its earlier AllowDrop value is saved so it can be put back
                    // after the drag.
                    bool topAllowDrop = topWindow.AllowDrop;
                    topWindow.AllowDrop = true;

                    topWindow.DragEnter += TopWindow_DragEnter;
                    topWindow.DragOver += TopWindow_DragOver;
                    topWindow.DragLeave += TopWindow_DragLeave;
                    // DoDragDrop blocks until the drop or cancel finishes, and the drop target's
                    // preview handlers run in the meantime. The cleanup below therefore runs once
                    // for each drag, whatever the outcome.
                    DragDropEffects effects = DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);

                    RemoveDraggedAdorner();
                    topWindow.AllowDrop = topAllowDrop;
                    topWindow.DragEnter -= TopWindow_DragEnter;
                    topWindow.DragOver -= TopWindow_DragOver;
                    topWindow.DragLeave -= TopWindow_DragLeave;
                    // Cleared so further mouse moves do not start a second drag until a new press
                    // arms one.
                    draggedData = null;
                }
            }
        }
        /// <summary>
        /// Releasing the button before the pointer has moved far enough cancels the armed drag.
        /// </summary>
        private void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            draggedData = null;
        }

        #endregion

        #region Drop Target

        /// <summary>
        /// Setting Handled on these preview events also marks the paired bubbling events as
        /// handled. The window's DragEnter and DragOver therefore do not reach their handlers over
        /// the target, and those handlers cannot reset Effects to None there.
        /// </summary>
        private void DropTarget_PreviewDragEnter(object sender, DragEventArgs e)
        {
            targetItemsControl = (ItemsControl)sender;
            // Found on enter and kept for the auto-scroll in PreviewDragOver.
            targetItemsControlScrollViewer = CommonUtility.FindVisualChild<ScrollViewer>(targetItemsControl);
            Object data = e.Data.GetData(format.Name);
            // Runs before the adorners are created, because CreateInsertionAdorner uses the
            // container and the half that DecideDropTarget picks.
            DecideDropTarget(e);

            if (data != null)
            {
                ShowDraggedAdorner(e.GetPosition(topWindow));
                CreateInsertionAdorner();
            }

            e.Handled = true;
        }

        private void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            Object data = e.Data.GetData(format.Name);
            DecideDropTarget(e);

            if (data != null)
            {
                // auto scrolling
                double tolerance = 10;
                // Auto-scroll works in target coordinates. With a tolerance of 10 and ActualHeight
                // 300, a pointer at Y 4 scrolls up by 10 and a pointer at Y 295 (above 290)
                // scrolls down by 10. Each DragOver event moves the view one more step while the
                // pointer stays near an edge.
                double verticalPos = e.GetPosition(targetItemsControl).Y;
                double offset = 10;
                if (verticalPos < tolerance)
                {
                    // Scroll content up
                    targetItemsControlScrollViewer.ScrollToVerticalOffset(targetItemsControlScrollViewer.VerticalOffset - offset);
                }
                else if (verticalPos > targetItemsControl.ActualHeight - tolerance)
                {
                    // Scroll content down
                    targetItemsControlScrollViewer.ScrollToVerticalOffset(targetItemsControlScrollViewer.VerticalOffset + offset);
                }

                ShowDraggedAdorner(e.GetPosition(topWindow));
                // The insertion adorner is not rebuilt; only its side is refreshed from the
                // isInFirstHalf value that DecideDropTarget just computed.
                UpdateInsertionAdornerPosition();
            }

            e.Handled = true;
        }

        private void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            Object data = e.Data.GetData(format.Name);
            int oldIndex = -1;
            if (data != null)
            {
                // Remove drag source only on "Move" operation
                if ((e.Effects & DragDropEffects.Move) != 0)
                {
                    // RemoveItemFromItemsControl returns the removed item's former index, or -1 if
                    // nothing was removed.
                    oldIndex = DragDropUtilities.RemoveItemFromItemsControl(sourceItemsControl, data);
                }
                // In a reorder within one list, removing an item that sat before the insertion
                // point shifts later items down by one. Example: moving item 1 to insertionIndex 4
                // makes the index 3, so the item still lands right after what used to be item 3.
                if (oldIndex != -1 && sourceItemsControl == targetItemsControl && oldIndex < insertionIndex)
                {
                    insertionIndex--;
                }
                DragDropUtilities.InsertItemInItemsControl(targetItemsControl, data, insertionIndex);
                RemoveDraggedAdorner();
                RemoveInsertionAdorner();

                // Every successful drop saves the whole Departments order for the selected store.
                GroceryStoreDAO.SaveDepartmentOrder(SelectedStore.ID, Departments);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Only the insertion line is removed here. The dragged adorner stays and follows the
        /// pointer through the window handlers, and is removed once DoDragDrop returns.
        /// </summary>
        private void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            Object data = e.Data.GetData(format.Name);
            if (data != null)
            {
                RemoveInsertionAdorner();
            }
            e.Handled = true;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Sets targetItemContainer, hasVerticalOrientation, isInFirstHalf and insertionIndex from
        /// the pointer position. If the dragged data's type is not allowed for the target's
        /// ItemsSource, it sets Effects to None and insertionIndex to -1.
        /// </summary>
        private void DecideDropTarget(DragEventArgs e)
        {
            int itemsControlCount = targetItemsControl.Items.Count;

            if (DragDropUtilities.IsDropDataTypeAllowed(e.Data.GetData(format.Name), targetItemsControl.ItemsSource))
            {
                if (itemsControlCount > 0)
                {
                    // we need to understand whether the direction is horizontal or vertical
                    hasVerticalOrientation = DragDropUtilities.HasVerticalOrientation(targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
                    // detect target container in order to understand adorner position and index to insert element
                    targetItemContainer = targetItemsControl.ContainerFromElement((DependencyObject)e.OriginalSource) as FrameworkElement;
                    if (targetItemContainer != null)
                    {
                        // we need to check where we have to insert the new element
                        Point positionRelative2TargetItemContainer = e.GetPosition(targetItemContainer);
                        isInFirstHalf = DragDropUtilities.IsInFirstHalf(targetItemContainer, positionRelative2TargetItemContainer, hasVerticalOrientation);

                        // Example: in a vertical list of five items, a pointer over the lower half
                        // of the item at index 2 gives index 2, which then becomes 3, so the item
                        // is inserted after it.
                        insertionIndex = targetItemsControl.ItemContainerGenerator.IndexFromContainer(targetItemContainer);

                        if (!isInFirstHalf)
                        {
                            insertionIndex++;
                        }
                    }
                    else
                    {
                        // we are in this case if mouse pointer is out of target control but dragging is in progress
                        targetItemContainer = targetItemsControl.ItemContainerGenerator.ContainerFromIndex(itemsControlCount - 1) as FrameworkElement;
                        isInFirstHalf = false;
                        // When the pointer is not over any item, the drop goes after the last
                        // item, and the insertion line is drawn on the far side of the last
                        // container.
                        insertionIndex = itemsControlCount;
                    }
                }
                else
                {
                    // target container is empty so we add inside it
                    targetItemContainer = null;
                    // An empty target has no container, so CreateInsertionAdorner draws no line
                    // and the item becomes the first entry.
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

        #endregion

        #region Top Window Events

        /// <summary>
        /// These window-level handlers run only where no drop target has handled the event. They
        /// keep the dragged image under the pointer and show the no-drop cursor.
        /// </summary>
        private void TopWindow_DragEnter(object sender, DragEventArgs e)
        {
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

        /// <summary>
        /// Removes the dragged image when the pointer leaves the window; if the pointer comes back,
        /// ShowDraggedAdorner creates it again.
        /// </summary>
        private void TopWindow_DragLeave(object sender, DragEventArgs e)
        {
            RemoveDraggedAdorner();
            e.Handled = true;
        }

        #endregion

        #region Adorners

        /// <summary>
        /// Creates the adorner lazily on the first call and then only moves it. It lives on the
        /// window content's adorner layer, so positions are in top-window coordinates.
        /// </summary>
        private void ShowDraggedAdorner(Point currentPosition)
        {
            if (draggedAdorner == null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer((Visual)topWindow.Content);
                draggedAdorner = new DraggedAdorner(draggedData, GetDragDropTemplate(sourceItemsControl), (UIElement)topWindow.Content, adornerLayer);
            }
            draggedAdorner.SetPosition(currentPosition.X, currentPosition.Y);
        }

        private void RemoveDraggedAdorner()
        {
            if (draggedAdorner != null)
            {
                draggedAdorner.Detach();
                draggedAdorner = null;
            }
        }

        /// <summary>
        /// Builds the insertion adorner only when a target container exists;
        /// UpdateInsertionAdornerPosition and RemoveInsertionAdorner both allow it to be null.
        /// </summary>
        private void CreateInsertionAdorner()
        {
            if (targetItemContainer != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(targetItemContainer);
                insertionAdorner = new InsertionAdorner(hasVerticalOrientation, isInFirstHalf, targetItemContainer, adornerLayer);
            }
        }

        private void UpdateInsertionAdornerPosition()
        {
            if (insertionAdorner != null)
            {
                insertionAdorner.IsInFirstHalf = isInFirstHalf;
                insertionAdorner.InvalidateVisual();
            }
        }

        private void RemoveInsertionAdorner()
        {
            if (insertionAdorner != null)
            {
                insertionAdorner.Detach();
                insertionAdorner = null;
            }
        }

        #endregion

        /// <summary>
        /// Reads SelectedStore rather than the event arguments. With no selection, Departments is
        /// set to null.
        /// </summary>
        private void storesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (SelectedStore != null) {
                Departments = GroceryStoreDAO.GetStoreDepartments(SelectedStore.ID);
            }
            else {
                Departments = null;
            }
            NotifyPropertyChanged("Departments");
        }

        private void storePopupSaveButton_Click(object sender, RoutedEventArgs e) {
            // Moving focus to the Save button and then back makes the focused editor lose focus. A
            // binding that updates on lost focus then writes its pending text into the bound
            // object before that object is read below.
            IInputElement focusedElement = Keyboard.FocusedElement;
            storePopupSaveButton.Focus();

            if (focusedElement != null) {
                focusedElement.Focus();
            }

            GroceryStore store = (GroceryStore)storePopup.DataContext;

            // A new store has an empty ID. It is added to the visible list before saving, and the
            // popup closes only when SaveGroceryStore returns true.
            if (StringUtils.IsEmpty(store.ID)) {
                Stores.Add(store);
            }

            if (GroceryStoreDAO.SaveGroceryStore(store)) {
                storePopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Closes the popup without reverting anything. A renamed store was edited in place, so
        /// changes already pushed into it stay.
        /// </summary>
        private void storePopupCancelButton_Click(object sender, RoutedEventArgs e) {
            storePopup.IsOpen = false;
        }

        /// <summary>
        /// Gets the item under the double-clicked element rather than the selection; RenameStore
        /// ignores a null result.
        /// </summary>
        private void storesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) { 
            if (e.ChangedButton == MouseButton.Left) {
                RenameStore((GroceryStore)CommonUtility.GetItemFromContainer(storesListBox, (DependencyObject)e.OriginalSource));
            }
        }

        /// <summary>
        /// Rename is enabled only while a store is selected in the list box.
        /// </summary>
        private void renameStore_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = storesListBox.SelectedItem != null;
            e.Handled = true;
        }

        private void renameStore_Executed(object sender, ExecutedRoutedEventArgs e) {
            RenameStore((GroceryStore)storesListBox.SelectedItem);
            e.Handled = true;
        }

        private void RenameStore(GroceryStore store) {
            if (store != null) {
                showStorePopup(store);
            }
        }

        /// <summary>
        /// Uses the same focus round trip as the store popup so pending edits reach the department
        /// before it is added or saved.
        /// </summary>
        private void departmentPopupSaveButton_Click(object sender, RoutedEventArgs e) {
            IInputElement focusedElement = Keyboard.FocusedElement;
            departmentPopupSaveButton.Focus();

            if (focusedElement != null) {
                focusedElement.Focus();
            }

            GroceryStoreDepartment department = (GroceryStoreDepartment)departmentPopup.DataContext;

            // A new department has an empty ID and is added to the current Departments list before
            // saving.
            if (StringUtils.IsEmpty(department.ID)) {
                Departments.Add(department);
            }

            if (GroceryStoreDAO.SaveDepartment(department)) {
                departmentPopup.IsOpen = false;
            }
        }

        private void departmentPopupCancelButton_Click(object sender, RoutedEventArgs e) {
            departmentPopup.IsOpen = false;
        }

        private void renameDepartment_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = departmentListBox.SelectedItem != null;
            e.Handled = true;
        }

        private void renameDepartment_Executed(object sender, ExecutedRoutedEventArgs e) {
            RenameDepartment((GroceryStoreDepartment)departmentListBox.SelectedItem);
            e.Handled = true;
        }

        private void RenameDepartment(GroceryStoreDepartment department) {
            if (department != null) {
                showDepartmentPopup(department);
            }
        }

        /// <summary>
        /// Delete is enabled only while a department is selected, so the Executed handler can read
        /// SelectedItem directly.
        /// </summary>
        private void deleteDepartment_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = departmentListBox.SelectedItem != null;
            e.Handled = true;
        }

        private void deleteDepartment_Executed(object sender, ExecutedRoutedEventArgs e) {
            GroceryStoreDepartment department = (GroceryStoreDepartment)departmentListBox.SelectedItem;

            // Deletes only after the user answers Yes in the warning dialog.
            if (DialogUtility.Show("Delete Department", "Are you sure you want to delete " + department.Name + "?", "This action cannot be undone.", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning)
                    == DialogUtility.DialogResult.Yes) {
                // The department leaves the visible list only when the DAO reports that the delete
                // succeeded.
                if (GroceryStoreDAO.DeleteDepartment(department.ID)) {
                    Departments.Remove(department);
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Enabled from SelectedStore rather than from the list box selection.
        /// </summary>
        private void deleteStore_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            e.CanExecute = SelectedStore != null;
            e.Handled = true;
        }

        private void deleteStore_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (DialogUtility.Show("Delete Store", "Are you sure you want to delete " + SelectedStore.Name + "?", "This action cannot be undone.", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning)
                == DialogUtility.DialogResult.Yes) {
                    // The store is removed from the bound Stores collection only when the DAO
                    // delete returns true.
                    if (GroceryStoreDAO.DeleteGroceryStore(SelectedStore.ID)) {
                        Stores.Remove(SelectedStore);
                    }
            }

            e.Handled = true;
        }

        private void departmentListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                RenameDepartment((GroceryStoreDepartment)CommonUtility.GetItemFromContainer(departmentListBox, (DependencyObject)e.OriginalSource));
            }
        }

        /// <summary>
        /// Gets the department from the item that holds the clicked button, so the row's own item
        /// is toggled whatever the selection is.
        /// </summary>
        private void showHideDepartmentButton_Click(object sender, RoutedEventArgs e) {
            GroceryStoreDepartment department = (GroceryStoreDepartment)CommonUtility.GetItemFromContainer(departmentListBox, (DependencyObject)e.OriginalSource);
            department.IsHidden = !department.IsHidden;
            // The hidden flag is saved through the same call used after a reorder, which passes
            // the whole Departments list for the selected store.
            GroceryStoreDAO.SaveDepartmentOrder(SelectedStore.ID, Departments);
        }

        /// <summary>
        /// Lets a Thumb inside a popup move that popup by the drag distance.
        /// </summary>
        private void popup_DragDelta(object sender, DragDeltaEventArgs e) {
            CommonUtility.MovePopup((Thumb)sender, e);
        }
    }
}

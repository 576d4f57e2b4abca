using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Collections.ObjectModel;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.common.utility;
using CyteRo.source.common.dragdrop;

namespace CyteRo.ui.mealplan {

    /// <summary>
    /// Interaction logic for MealSetupPage.xaml
    /// </summary>
	public partial class MealSetupPage : PageFunction<string> {

		public ObservableCollection<MealOfDay> Meals { get; set; }

		#region GetDragDropTemplate(DependencyObject obj)

		/// <summary>
		/// Gets the DataTemplate used for converting visual representation of dragged items to the screen.
		/// </summary>
		public static DataTemplate GetDragDropTemplate(DependencyObject obj) {
			return (DataTemplate) obj.GetValue(DragDropTemplateProperty);
		}

		#endregion

		#region SetDragDropTemplate(DependencyObject target, Boolean value)

		/// <summary>
		/// Sets the data template for visual representation of dragged data.
		/// </summary>
		public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value) {
			obj.SetValue(DragDropTemplateProperty, value);
		}

		#endregion

		#region DragDropTemplateProperty

		/// <summary>
		/// Using a DependencyProperty as the backing store for DragDropTemplate.  This enables animation, styling, binding, etc...
		/// </summary>
		public static readonly DependencyProperty DragDropTemplateProperty = DependencyProperty.RegisterAttached(
			"DragDropTemplate", 
			typeof(DataTemplate), 
			typeof(MealSetupPage), 
			new UIPropertyMetadata(null)
		);

		#endregion

		#region Private Fields

		// Initial position of left mouse down (in window coordinates)
		private Point initialMousePosition;

		// Initial position of dragged item relative to initial mouse position
		private Vector initialMouseOffset;

		// Last delta between mouse move points.
		private Point mouseDelta;

		// Data being dragged
		private Object draggedData;

		// Adorner showing dragged data attached to mouse cursor
		private DraggedAdorner draggedAdorner;

		// Adorner showing insertion position of dragged data
		private InsertionAdorner insertionAdorner;

		// Top level window into which we allow drop
		private Window topWindow;

		// Visual representation of item currently being dragged
		private ItemsControl sourceItemsControl;

		// Container that embodies visual representation of item being dragged
		private FrameworkElement sourceItemContainer;

		// Visual representation of item over which dragged item is currently hovering
		private ItemsControl targetItemsControl;

		// Container that embodiees visual representation of drop target
		private FrameworkElement targetItemContainer;

		// Scroll viewer inside target items control
		private ScrollViewer targetItemsControlScrollViewer;

		// Default layout orientation of target items control
		private Boolean hasVerticalOrientation;

		// Position into which insertion should be made
		private int insertionIndex;

		// Do we insert dragged data before drop target or after it
		private Boolean isInFirstHalf;

		/// <summary>
		/// The same format name packs the data and reads it back. Drags without it are ignored by
		/// the drop handlers.
		/// </summary>
		private DataFormat format = DataFormats.GetDataFormat("DragDropItemsControl");

		#endregion

		public MealSetupPage() {
			// Meals has no change notification, so it is filled before DataContext is set, where
			// {Binding Meals} is read. Assigning a new collection later would not reach the list.
			Meals = MealDAO.GetMealsOfDay();
			InitializeComponent();
			this.DataContext = this;
		}

		private void addMealImage_MouseLeftButtonUp(Object sender, MouseButtonEventArgs e) {
			AddMeal();
		}

		private void addMealHyperlink_Click(Object sender, RoutedEventArgs e) {
			AddMeal();
		}

		private void AddMeal() {
			ShowEditPopup(new MealOfDay());
		}


		private void ShowEditPopup(MealOfDay meal) {
			editPopup.DataContext = meal;
			// The edit controls bind straight to the meal, so changes show at once. This snapshot
			// is what Cancel restores.
			meal.SaveStateForEdit();
			CommonUtility.OpenPopupNonTopmost(editPopup);
			mealNameTextBox.Focus();
		}

		private void saveButton_Click(Object sender, RoutedEventArgs e) {
			IInputElement curFocus = Keyboard.FocusedElement;
			// Moving focus to the Save button and back commits any binding that updates only on
			// lost focus, so the meal holds the latest edits before it is checked and saved.
			saveButton.Focus();
			if (curFocus != null) {
				curFocus.Focus();
			}
			MealOfDay meal = (MealOfDay) editPopup.DataContext;
			// A blank name blocks the save and keeps the popup open.
			if (StringUtils.IsEmpty(meal.Name)) {
				DialogUtility.ShowError("Please either a name for this meal");
				return;
			}
			if (MealDAO.SaveMeal(meal)) {
				// A new meal is appended before the order is saved, so the stored order includes
				// it. Any failed save leaves the popup open.
				if (!Meals.Contains(meal)) {
					Meals.Add(meal);
					if (!MealDAO.SaveMealOrder(Meals)) {
						return;
					}
				}
				editPopup.IsOpen = false;
			}
		}

		private void cancelButton_Click(Object sender, RoutedEventArgs e) {
			MealOfDay meal = (MealOfDay)editPopup.DataContext;
			// A new meal was never added to Meals, so closing the popup is enough to drop it. Only
			// existing meals need reverting.
			if (Meals.Contains(meal)) {
				meal.RevertChanges();
			}
			editPopup.IsOpen = false;
		}

		private void mealsListBox_MouseDoubleClick(Object sender, MouseButtonEventArgs e) {
			if (e.ChangedButton == MouseButton.Left) {
				// Null when the double-click is not on an item.
				MealOfDay content = (MealOfDay)CommonUtility.GetItemFromContainer(mealsListBox, (DependencyObject)e.OriginalSource);
				if (content != null) {
					ShowEditPopup(content);
				}
			}
		}


		#region Drag & Drop Methods

		#region DragSource_PreviewMouseLeftButtonDown

		/// <summary>
		/// Initiate a drag-drop operation on left mouse button on item of DragSource.
		/// </summary>
		private void DragSource_PreviewMouseLeftButtonDown(Object sender, MouseButtonEventArgs e) {

			sourceItemsControl = (ItemsControl)sender;
			Visual ov = e.OriginalSource as Visual;

			if (ov != null) {

				// Get top level window
				topWindow = Window.GetWindow(sourceItemsControl);

				// Get current mouse position
				initialMousePosition = e.GetPosition(topWindow);

				// Null when the press is not on an item, such as on the scroll bar or empty space.
				// No drag is armed then.
				sourceItemContainer = sourceItemsControl.ContainerFromElement(ov) as FrameworkElement;
				draggedData = null;

				if (sourceItemContainer != null) {

					// Get the dragged ItemViewModel
					draggedData = sourceItemContainer.DataContext;

					// Remember the relative offset of the mouse pointer
					// (needed when dragging over a tab header as in Visual Studio)
					mouseDelta = e.GetPosition(sourceItemContainer);

				}

			}

		}
		#endregion

		#region DragSource_PreviewMouseMove

		/// <summary>
		/// Start the drag-drop operation once the mouse has moved far enough
		/// </summary>
		private void DragSource_PreviewMouseMove(Object sender, MouseEventArgs e) {

			// If Data is already initialized, we're already doing drag-drop, 
			// so no need to initiate another one.
			if ((draggedData != null) && (DragDropUtilities.IsDragMovementBigEnough(initialMousePosition, e.GetPosition(topWindow)))) {

				// Remember the offset of the dragged item relative to the mouse
				initialMouseOffset = initialMousePosition - sourceItemContainer.TranslatePoint(new Point(0, 0), topWindow);

				// Package data being dragged for copying/moving
				DataObject data = new DataObject(format.Name, draggedData);

				// Allow drop on the whole window while dragging
				Boolean oldAllowDrop = topWindow.AllowDrop;
				topWindow.AllowDrop = true;

				// While we are dragging, it may be over another listbox that 
				// is at a different indentation level or it may be over no-man's land, 
				// where there are no listboxes.
				// To ensure that we keep the adorners when dragging over these types of 
				// areas, subscribe to events on the whole window.
				topWindow.DragEnter += new DragEventHandler(TopWindow_DragEnter);
				topWindow.DragOver += new DragEventHandler(TopWindow_DragOver);
				topWindow.DragLeave += new DragEventHandler(TopWindow_DragLeave);

				// DoDragDrop blocks until the drop ends or is cancelled, so everything after it is
				// cleanup that runs once per drag.
				DragDrop.DoDragDrop(sender as DependencyObject, data, DragDropEffects.Move);

				RemoveDraggedAdorner();

				topWindow.AllowDrop = oldAllowDrop;

				// A new delegate for the same method and target compares equal, so these lines
				// detach the handlers added above.
				topWindow.DragEnter -= new DragEventHandler(TopWindow_DragEnter);
				topWindow.DragOver -= new DragEventHandler(TopWindow_DragOver);
				topWindow.DragLeave -= new DragEventHandler(TopWindow_DragLeave);

				// Reset dragged data to null after done with drag-drop
				draggedData = null;

			}
		}
		#endregion

		#region DragSource_PreviewMouseLeftButtonUp

		/// <summary>
		/// Cancel a pending drag-drop operation when the left mouse button is released.
		/// </summary>
		private void DragSource_PreviewMouseLeftButtonUp(Object sender, MouseButtonEventArgs e) {

			// A click without enough movement clears the pending drag, so a later move cannot
			// start one.
			draggedData = null;

		}
		#endregion

		#region DropTarget_PreviewDragEnter

		/// <summary>
		/// Something is being dragged over a potential drop target
		/// </summary>
		private void DropTarget_PreviewDragEnter(Object sender, DragEventArgs e) {

			// DecideDropTarget reads targetItemsControl, so it must be set first.
			targetItemsControl = (ItemsControl)sender;
			targetItemsControlScrollViewer = CommonUtility.FindVisualChild<ScrollViewer>(targetItemsControl);
			Object data = e.Data.GetData(format.Name);
			DecideDropTarget(e);

			if (data != null) {

				// Show the visual representation of the data being dragged
				ShowDraggedAdorner(e.GetPosition(topWindow));

				// We need to check whether the mouse cursor is in the upper or lower half of the 
				// ListBoxItem straddled slightly before inserting.

				// Show where the insertion point is. A line is shown on either the 
				// top or bottom of the ListBoxItem hovered over, depending on which
				// half of the control the mouse is currently in.
				CreateInsertionAdorner();
			}

			// Marking the preview event handled also marks its bubbling DragEnter as handled, so
			// the window-level handlers act only where the cursor is outside the list.
			e.Handled = true;

		}
		#endregion

		#region DropTarget_PreviewDragOver

		/// <summary>
		/// Something is being dragged over a potential drop target
		/// </summary>
		private void DropTarget_PreviewDragOver(Object sender, DragEventArgs e) {

			Object data = e.Data.GetData(format.Name);
			DecideDropTarget(e);

			if (data != null) {

				double scrollMargin = 10;
				double pos = e.GetPosition(targetItemsControl).Y;
				double scrollStep = 10;

				// Auto-scroll the items control if necessary
				if (pos < scrollMargin) {
					targetItemsControlScrollViewer.ScrollToVerticalOffset(targetItemsControlScrollViewer.VerticalOffset - scrollStep);
				} else if (pos > targetItemsControl.ActualHeight - scrollMargin) {
					targetItemsControlScrollViewer.ScrollToVerticalOffset(targetItemsControlScrollViewer.VerticalOffset + scrollStep);
				}

				// Change position of visual representation of data being dragged
				ShowDraggedAdorner(e.GetPosition(topWindow));

				// Change position of insertion adorner to indicate new ghost position
				UpdateInsertionAdornerPosition();

			}

			e.Handled = true;
		}
		#endregion

		#region DropTarget_PreviewDrop

		/// <summary>
		/// Something got dropped onto a drop target
		/// </summary>
		private void DropTarget_PreviewDrop(Object sender, DragEventArgs e) {

			// Get the newly dragged item
			Object data = e.Data.GetData(format.Name);

			// Start off assuming data is not being moved
			// Move data if we can remove it from its original position
			int dataRemoveIndex = -1;
			if (data != null) {

				// Remove original item if we are performing move
				if ((e.Effects & DragDropEffects.Move) != 0) {
					// Returns the index the item was removed from, or -1 if nothing was removed.
					dataRemoveIndex = DragDropUtilities.RemoveItemFromItemsControl(sourceItemsControl, data);
				}

				// We got a valid remove index so we are doing a move
				// therefore inserting position maybe affected.
				if (dataRemoveIndex != -1) { 
					// Fix insertion index if needed
					if ((sourceItemsControl == targetItemsControl) && (dataRemoveIndex < insertionIndex)) {
						insertionIndex--;
					}
				}

				DragDropUtilities.InsertItemInItemsControl(targetItemsControl, data, insertionIndex);

				// Cleanup
				RemoveDraggedAdorner();
				RemoveInsertionAdorner();

				// Meals is the list's ItemsSource, so this saves the order after the move.
				MealDAO.SaveMealOrder(Meals);

			}

			e.Handled = true;
		}
		#endregion

		#region DropTarget_PreviewDragLeave

		/// <summary>
		/// Something is being dragged out of a potential drop target
		/// </summary>
		private void DropTarget_PreviewDragLeave(Object sender, DragEventArgs e) {

			Object data = e.Data.GetData(format.Name);

			if (data != null) {
				// Handled outside of list control; remove insertion line indicator
				RemoveInsertionAdorner();
			}

			e.Handled = true;
		}
		#endregion

		#region DecideDropTarget

		/// <summary>
		/// Evaluates where an item should be dragged depending on the position of the cursor
		/// </summary>
		private void DecideDropTarget(DragEventArgs e) {

			int numItems = targetItemsControl.Items.Count;
			if (DragDropUtilities.IsDropDataTypeAllowed(e.Data.GetData(format.Name), targetItemsControl.ItemsSource)) {
				if (numItems > 0) {
					// The layout direction is read from the first container, so the list must hold
					// at least one item.
					hasVerticalOrientation = DragDropUtilities.HasVerticalOrientation(targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);
					targetItemContainer = targetItemsControl.ContainerFromElement(e.OriginalSource as DependencyObject) as FrameworkElement;
					if (targetItemContainer != null) {
						Point positionInItem = e.GetPosition(targetItemContainer);
						isInFirstHalf = DragDropUtilities.IsInFirstHalf(targetItemContainer, positionInItem, hasVerticalOrientation);
						insertionIndex = targetItemsControl.ItemContainerGenerator.IndexFromContainer(targetItemContainer);
						// The lower half of an item inserts after it. Hovering the lower half of
						// item 2 gives insertionIndex 3.
						if (!isInFirstHalf) {
							insertionIndex++;
						}
					} else {
						// Space below the last item appends. The line is drawn under the last
						// container.
						targetItemContainer = targetItemsControl.ItemContainerGenerator.ContainerFromIndex(numItems - 1) as FrameworkElement;
						isInFirstHalf = false;
						insertionIndex = numItems;
						return;
					}
				} else {
					// An empty list has no container, so no insertion line is shown, and the item
					// goes to index 0.
					targetItemContainer = null;
					insertionIndex = 0;
					return;
				}
			} else {
				// Data of a type the list does not accept gets -1 and no drop effect.
				targetItemContainer = null;
				insertionIndex = -1;
				e.Effects = DragDropEffects.None;
			}
		}
		#endregion

		#region TopWindow_DragEnter

		/// <summary>
		/// Another drag adorner was created
		/// Occurs when dragging out of a list while still dragging
		/// </summary>
		private void TopWindow_DragEnter(Object sender, DragEventArgs e) {
			// Outside the list no drop is allowed, but the dragged image keeps following the
			// cursor.
			ShowDraggedAdorner(e.GetPosition(topWindow));
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
		#endregion

		#region TopWindow_DragOver

		/// <summary>
		/// Update the position of the visual feedback item
		/// Occurs when dragging over places where a drop is not allowed
		/// </summary>
		private void TopWindow_DragOver(Object sender, DragEventArgs e) {
			ShowDraggedAdorner(e.GetPosition(topWindow));
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
		#endregion

		#region TopWindow_DragLeave

		/// <summary>
		/// Drag got dragged outside of window
		/// Occurs when dragging out of the window where the drag started
		/// </summary>
		private void TopWindow_DragLeave(Object sender, DragEventArgs e) {
			// Leaving the window hides the dragged image. It is created again on the next enter.
			RemoveDraggedAdorner();
			e.Handled = true;
		}
		#endregion

		#region ShowDraggedAdorner

		/// <summary>
		/// Adorner for the dragged item
		/// </summary>
		private void ShowDraggedAdorner(Point currentPosition) {
			if (draggedAdorner == null) {
				// Created once per drag in the window's adorner layer, so positions are in window
				// coordinates. The template comes from the source list's attached
				// DragDropTemplate.
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(topWindow.Content as Visual);
				draggedAdorner = new DraggedAdorner(draggedData, GetDragDropTemplate(sourceItemsControl), topWindow.Content as UIElement, adornerLayer);
			}

			draggedAdorner.SetPosition(currentPosition.X, currentPosition.Y);
		}
		#endregion

		#region RemoveDraggedAdorner

		/// <summary>
		/// Removes the adorner for the dragged item
		/// </summary>
		private void RemoveDraggedAdorner() {
			if (draggedAdorner != null) {
				// Also called after DoDragDrop returns. The null check makes a second call do
				// nothing.
				draggedAdorner.Detach();
				draggedAdorner = null;
			}
		}
		#endregion

		#region CreateInsertionAdorner

		/// <summary>
		/// Adorner for the drop position
		/// </summary>
		private void CreateInsertionAdorner() {
			if (targetItemContainer != null) {

				// Here, I need to get adorner layer from target ItemsControl rather than 
				// from root visual as for the dragged adorner since this one must
				// be displayed relative to the itemsControl itself and not the whole window.
				AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(targetItemContainer as Visual);
				insertionAdorner = new InsertionAdorner(hasVerticalOrientation, isInFirstHalf, targetItemContainer, adornerLayer);
			}
		}
		#endregion

		#region UpdateInsertionAdornerPosition

		/// <summary>
		/// Updates adorner showing insertion position of dragged data
		/// </summary>
		private void UpdateInsertionAdornerPosition() {
			if (insertionAdorner != null) {
				// Only the side of the line changes here. The adorner stays on the container it
				// was created for.
				insertionAdorner.IsInFirstHalf = isInFirstHalf;
				insertionAdorner.InvalidateVisual();
			}
		}
		#endregion

		#region RemoveInsertionAdorner

		/// <summary>
		/// Removes the insertion adorner
		/// </summary>
		private void RemoveInsertionAdorner() {
			if (insertionAdorner != null) {
				insertionAdorner.Detach();
				insertionAdorner = null;
			}
		}
		#endregion

		#endregion


		private void renameMeal_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
			// Rename and Delete are disabled while nothing is selected.
			e.CanExecute = mealsListBox.SelectedItem != null;
			e.Handled = true;
		}

		private void renameMeal_Executed(object sender, ExecutedRoutedEventArgs e) {
			MealOfDay meal = (MealOfDay) mealsListBox.SelectedItem;
			ShowEditPopup(meal);
			e.Handled = true;
		}

		private void deleteMeal_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
			e.CanExecute = mealsListBox.SelectedItem != null;
			e.Handled = true;
		}

		private void deleteMeal_Executed(object sender, ExecutedRoutedEventArgs e) {
			MealOfDay meal = (MealOfDay) mealsListBox.SelectedItem;
			if (DialogUtility.Show("Delete Meal", "Are you sure you want to delete " + meal.Name + "?",
				"This action cannot be undone.", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes) {
				// The meal leaves the list only if the database delete succeeded.
				if (MealDAO.DeleteMeal(meal.ID)) {
					Meals.Remove(meal);
				}
			}
			e.Handled = true;
		}

		private void popup_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) {
			CommonUtility.MovePopup((System.Windows.Controls.Primitives.Thumb)sender, e);
		}

	}
}

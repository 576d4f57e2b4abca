/*
 * Lists the reminder items that are added to shopping lists automatically, and lets the user add,
 * edit and delete them through a popup editor. The constructor loads the reminder, ingredient and
 * department collections, and the page's controls read them. Keys, double-clicks, links and menu
 * items all lead to ShowEditPopup or DeleteItem. The popup binds to a single item: Save validates
 * and stores it, while Cancel rolls back an existing item and simply drops a new one.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyteRo.source.admin.beans;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.grocery.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.shoppinglist.dao;

namespace CyteRo.ui.admin
{
	/// <summary>
	/// Interaction logic for RemindMeItemsPage.xaml
	/// </summary>
	public partial class RemindMeItemsPage : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raised manually because the collection properties below are plain auto-properties with
		/// no change notification of their own.
		/// </summary>
		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public ObservableCollection<ShoppingListRemindMeItem> RemindMeItems { get; set; }
		public ObservableCollection<Ingredient> Ingredients { get; set; }
		public ObservableCollection<SelectItem<string>> Departments { get; set; }

		public RemindMeItemsPage()
		{
			// All three collections are filled before InitializeComponent, so bindings created
			// while the markup loads find them populated.
			RemindMeItems = RemindMeItemDAO.BuildRemindMeItems();
			Ingredients = IngredientDAO.GetIngredients(IngredientDAO.IngredientFilterMode.All);
			Departments = GroceryStoreDAO.GetDepartments(null);
			InitializeComponent();
		}

		private void AddRemindMeItem()
		{
			// The new item is not in RemindMeItems until a save succeeds, which is how Save and
			// Cancel tell new items from existing ones.
			ShowEditPopup(new ShoppingListRemindMeItem());
		}

		private void remindMeItemsListView_KeyDown(object sender, KeyEventArgs e)
		{
			ShoppingListRemindMeItem item = (ShoppingListRemindMeItem)CommonUtility.GetItemFromContainer(remindMeItemsListView, (DependencyObject) e.OriginalSource);
			// Keys pressed outside an item row are ignored, so even Insert works only while a row
			// has focus.
			if (item == null)
				return;

			if (e.Key == Key.F2)
			{
				ShowEditPopup(item);
			}
			else if (e.Key == Key.Insert)
			{
				AddRemindMeItem();
			}
			else if (e.Key == Key.Delete)
			{
				DeleteItem(item);
			}
		}

		private void ShowEditPopup(ShoppingListRemindMeItem item)
		{
			editPopup.DataContext = item;
			// Taking the snapshot before the popup opens gives cancelButton_Click a state to
			// return to.
			item.SaveStateForEdit();
			CommonUtility.OpenPopupNonTopmost(editPopup);
			itemNameTextBox.Focus();
		}

		private void DeleteItem(ShoppingListRemindMeItem item)
		{
			if (DialogUtility.Show("Remove Reminder", "Stop reminders for " + item.DisplayName + "?", "This will stop adding " + item.DisplayName + " to all your shopping lists automatically.", DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.None) == DialogUtility.DialogResult.Yes)
			{
				if (RemindMeItemDAO.DeleteRemindMeItem(item.ID))
				{
					// The row leaves the list only when the database delete reports success, so a
					// failed delete leaves the list unchanged.
					RemindMeItems.Remove(item);
				}
			}
		}

		private void AutoSizeColumns(ListView listview)
		{
			GridView gridView = listview.View as GridView;
			if (gridView != null)
			{
				foreach (GridViewColumn column in gridView.Columns)
				{
					// Fixing each column at its current width and then setting NaN forces the
					// GridView to measure again, so auto-sized columns fit the edited content.
					column.Width = column.ActualWidth;
					column.Width = Double.NaN;
				}
			}
		}

		private void saveButton_Click(object sender, RoutedEventArgs e)
		{
			IInputElement focusedElement = Keyboard.FocusedElement;
			// A TextBox binding normally updates on lost focus, so moving focus away writes the
			// pending text into the item before validation; focus then goes back to where it was.
			saveButton.Focus(); //to make bindings update
			if (focusedElement != null)
				focusedElement.Focus();

			ShoppingListRemindMeItem item = (ShoppingListRemindMeItem)editPopup.DataContext;
			if (StringUtils.IsEmpty(item.DisplayName))
			{
				DialogUtility.ShowError("Please either enter an item name or select an ingredient");
				return;
			}

			// For example, typing a name and also choosing an ingredient fails here, and the user
			// must clear one of them.
			if (StringUtils.IsNotEmpty(item.ItemName) && StringUtils.IsNotEmpty(item.IngredientID))
			{
				DialogUtility.ShowError("Please enter either an item name or select an ingredient, but not both");
				return;
			}

			// Recorded before saving so that afterwards the code can tell whether the save filled
			// in an empty department.
			bool hadDepartment = StringUtils.IsNotEmpty(item.DepartmentID);

			if (RemindMeItemDAO.SaveRemindMeItem(item))
			{
				if (!RemindMeItems.Contains(item))
				{
					RemindMeItems.Add(item);
				}

				AutoSizeColumns(remindMeItemsListView);
				editPopup.IsOpen = false;

				if (!hadDepartment && StringUtils.IsNotEmpty(item.DepartmentID))
				{
					// The department list is reloaded only in that case. Because the property does
					// not notify, the explicit notification is what makes bound controls show the
					// new collection.
					Departments = GroceryStoreDAO.GetDepartments(null);
					NotifyPropertyChanged("Departments");
				}
			}
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			ShoppingListRemindMeItem item = (ShoppingListRemindMeItem)editPopup.DataContext;

			// Only items already in the list are rolled back; a new item that was never saved is
			// discarded by closing the popup.
			if (RemindMeItems.Contains(item))
			{
				item.RevertChanges();

				AutoSizeColumns(remindMeItemsListView);
			}

			editPopup.IsOpen = false;
		}

		private void addItemImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			AddRemindMeItem();
		}

		private void addItemHyperlink_Click(object sender, RoutedEventArgs e)
		{
			AddRemindMeItem();
		}

		private void editItemMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ShoppingListRemindMeItem item = (ShoppingListRemindMeItem)((MenuItem)e.Source).DataContext;
			if (item != null)
			{
				ShowEditPopup(item);
			}
		}

		private void deleteItemMenuItem_Click(object sender, RoutedEventArgs e)
		{
			ShoppingListRemindMeItem item = (ShoppingListRemindMeItem)((MenuItem)e.Source).DataContext;
			if (item != null)
			{
				DeleteItem(item);
			}
		}

		private void remindMeItemsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				ShoppingListRemindMeItem item = (ShoppingListRemindMeItem)CommonUtility.GetItemFromContainer(remindMeItemsListView, (DependencyObject) e.OriginalSource);
				if (item != null)
				{
					ShowEditPopup(item);
				}
			}
		}

		private void popup_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			CommonUtility.MovePopup((System.Windows.Controls.Primitives.Thumb)sender, e);
		}
	}
}

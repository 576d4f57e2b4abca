/*
 * Backs an admin page for browsing the ingredient catalog through a filter on recipe usage,
 * editing or deleting ingredients in a popup, and editing the default price of the selected
 * ingredient's purchasing units in a second popup. The page is its own DataContext, and its
 * setters raise PropertyChanged so XAML bindings refresh. Changing the filter mode reloads the
 * list from IngredientDAO. Selecting a row loads that ingredient's recipe usages and purchasing
 * units. Both popups snapshot their bean with SaveStateForEdit on open, then either persist it
 * through a DAO and close, or call RevertChanges on cancel.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Data;
using CyteRo.source.recipe.ingredients.view.beans;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.common.beans;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.grocery.dao;
using CyteRo.source.common.utility;

namespace CyteRo.ui.admin
{
	/// <summary>
	/// Interaction logic for IngredientCatalogPageFunction.xaml
	/// </summary>
	public partial class IngredientCatalogPageFunction : System.Windows.Navigation.PageFunction<String>, INotifyPropertyChanged
	{
		public IngredientCatalogPageFunction()
		{
			// IngredientFilterModes is an auto-property with no change notification, so its items
			// must be in place before DataContext is assigned below.
			IngredientFilterModes = new ObservableCollection<SelectItem<IngredientDAO.IngredientFilterMode>>();
			IngredientFilterModes.Add(new SelectItem<IngredientDAO.IngredientFilterMode>(IngredientDAO.IngredientFilterMode.All, "All Ingredients"));
			IngredientFilterModes.Add(new SelectItem<IngredientDAO.IngredientFilterMode>(IngredientDAO.IngredientFilterMode.Used, "Ingredients used in recipes"));
			IngredientFilterModes.Add(new SelectItem<IngredientDAO.IngredientFilterMode>(IngredientDAO.IngredientFilterMode.Unused, "Ingredients not used in recipes"));

			InitializeComponent();

			DataContext = this;

			// Both calls must follow InitializeComponent: BuildDepartments reads the combo box's
			// XAML bindings. BuildIngredients runs while _ingredientFilterMode still holds its
			// default value, because the setter has not run yet.
			BuildDepartments();
			BuildIngredients();
		}

		#region Properties

		private IngredientDAO.IngredientFilterMode _ingredientFilterMode;
		private ObservableCollection<Ingredient> _ingredients;
		private ObservableCollection<SelectItem<String>> _departments;

		/// <summary>
		/// These two auto-properties raise no notification themselves; the selection handler raises
		/// it after replacing them.
		/// </summary>
		public ObservableCollection<IngredientRecipeUsage> IngredientRecipeUsages { get; set; }
		public ObservableCollection<PurchasingUom> IngredientPurchaseUoms { get; set; }

		public ObservableCollection<SelectItem<IngredientDAO.IngredientFilterMode>> IngredientFilterModes { get; set; }

		public ObservableCollection<Ingredient> Ingredients
		{
			get
			{
				return _ingredients;
			}
			set
			{
				// The comparison is by reference, so assigning the same collection does nothing,
				// while a new collection with equal contents still notifies.
				if (!Object.ReferenceEquals(_ingredients, value))
				{
					_ingredients = value;
					this.NotifyPropertyChanged("Ingredients");
				}
			}
		}

		public ObservableCollection<SelectItem<String>> Departments
		{
			get { return _departments; }
			set
			{
				if (!Object.ReferenceEquals(_departments, value))
				{
					_departments = value;
					NotifyPropertyChanged("Departments");
				}
			}
		}

		public IngredientDAO.IngredientFilterMode IngredientFilterMode
		{
			get { return _ingredientFilterMode; }
			set
			{
				if (_ingredientFilterMode != value)
				{
					_ingredientFilterMode = value;
					NotifyPropertyChanged("IngredientFilterMode");

					// The list is requeried only when the mode actually changes, so reselecting
					// the current mode costs no database call.
					BuildIngredients();
				}
			}
		}
		#endregion

		#region INotifyPropertyChanged Members
		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged(String propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		/// <summary>
		/// Gives the first two columns equal shares of whatever width columns 2 and 3 and a
		/// 30-pixel margin leave. Example: a 600-wide list with columns of 100 and 70 gives
		/// 600-100-70-30 = 400, so each column gets 200. Nothing changes unless the GridView has
		/// exactly four columns.
		/// </summary>
		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			GridView view = ingredientListView.View as GridView;
			if (view != null && view.Columns.Count == 4)
			{
				double width = ingredientListView.ActualWidth - view.Columns[2].ActualWidth - view.Columns[3].ActualWidth - 30;
				view.Columns[0].Width = width / 2;
				view.Columns[1].Width = width / 2;
			}
		}

		private void BuildDepartments()
		{
			// Requires both bindings to be declared in XAML. Only their paths are kept, so mode,
			// converters and other settings of the original bindings do not survive the rebinding
			// below.
			String selectedValue = BindingOperations.GetBinding((DependencyObject)ingredientEditPopupDepartmentComboBox, System.Windows.Controls.Primitives.Selector.SelectedValueProperty).Path.Path;
			String text = BindingOperations.GetBinding((DependencyObject)ingredientEditPopupDepartmentComboBox, ComboBox.TextProperty).Path.Path;

			// The bindings are detached while Departments is replaced, so a selection or text
			// reset the combo box makes as its items change is not written into the bound
			// ingredient.
			BindingOperations.ClearBinding((DependencyObject)ingredientEditPopupDepartmentComboBox, System.Windows.Controls.Primitives.Selector.SelectedValueProperty);
			BindingOperations.ClearBinding((DependencyObject)ingredientEditPopupDepartmentComboBox, ComboBox.TextProperty);

			Departments = GroceryStoreDAO.GetDepartments(null);

			ingredientEditPopupDepartmentComboBox.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new Binding(selectedValue));
			ingredientEditPopupDepartmentComboBox.SetBinding(ComboBox.TextProperty, new Binding(text));
		}

		private void BuildIngredients()
		{
			Ingredients = IngredientDAO.GetIngredients(_ingredientFilterMode);
		}

		#region Ingredients tab
		/// <summary>
		/// A null selection clears both detail collections rather than leaving the previous
		/// ingredient's data showing.
		/// </summary>
		private void ingredientListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (ingredientListView.SelectedItem != null)
			{
				Ingredient selectedIngredient = (Ingredient)ingredientListView.SelectedItem;
				IngredientRecipeUsages = IngredientDAO.GetRecipesUsingIngredient(selectedIngredient.ID);
				IngredientPurchaseUoms = IngredientDAO.GetPurchaseUomsForIngredient(selectedIngredient.ID);
			}
			else
			{
				IngredientRecipeUsages = null;
				IngredientPurchaseUoms = null;
			}

			NotifyPropertyChanged("IngredientRecipeUsages");
			NotifyPropertyChanged("IngredientPurchaseUoms");
		}

		private void ingredientEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
		{
			//Update bindings
			IInputElement currentFocus = Keyboard.FocusedElement;
			// TextBox text bindings update their source on LostFocus by default, so bouncing focus
			// off the Save button pushes any half-typed value into the ingredient before it is
			// checked.
			ingredientEditorPopupSaveButton.Focus();
			if (currentFocus != null)
				currentFocus.Focus();

			Ingredient ingredient = (Ingredient)ingredientEditorPopup.DataContext;
			// An empty name leaves the popup open so the user can correct it.
			if (StringUtils.IsEmpty(ingredient.Name))
			{
				DialogUtility.ShowError("Please either a name for this ingredient");
				return;
			}

			// A failed save leaves the popup open and the edits in place, without reverting them.
			if (IngredientDAO.SaveIngredient(ingredient))
			{
				//Rebuild departments since a new one may have been added
				BuildDepartments();

				// An ingredient already in the list is not added twice; one not yet listed is
				// appended.
				if (!Ingredients.Contains(ingredient))
				{
					Ingredients.Add(ingredient);
				}
				ingredientEditorPopup.IsOpen = false;
			}
		}

		private void ingredientEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
		{
			Ingredient ingredient = (Ingredient)ingredientEditorPopup.DataContext;
			// Only an ingredient already in the list is reverted; an unlisted one is simply
			// dropped with its edits.
			if (this.Ingredients.Contains(ingredient))
				ingredient.RevertChanges();
			ingredientEditorPopup.IsOpen = false;
		}

		private void editIngredient_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Edit and delete are enabled only while a row is selected.
			e.CanExecute = ingredientListView.SelectedItem != null;
			e.Handled = true;
		}

		private void editIngredient_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Ingredient selectedIngredient = (Ingredient)ingredientListView.SelectedItem;
			ShowIngredientEditorPopup(selectedIngredient);
			e.Handled = true;
		}

		private void deleteIngredient_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = ingredientListView.SelectedItem != null;
			e.Handled = true;
		}

		private void deleteIngredient_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Ingredient selectedIngredient = (Ingredient)ingredientListView.SelectedItem;
			if (DialogUtility.Show("Delete Ingredient", "Are you sure you want to delete " + selectedIngredient.Name + "?", "This action cannot be undone.",
				DialogUtility.DialogButtons.YesNo, DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes)
			{
				// The row leaves the list only when the DAO reports the delete succeeded.
				if (IngredientDAO.DeleteIngredient(selectedIngredient.ID))
				{
					Ingredients.Remove(selectedIngredient);
				}
			}
			e.Handled = true;
		}

		private void ShowIngredientEditorPopup(Ingredient ingredient)
		{
			ingredientEditorPopup.DataContext = ingredient;
			// The snapshot taken here is what RevertChanges restores when the user cancels.
			ingredient.SaveStateForEdit();
			CommonUtility.OpenPopupNonTopmost(ingredientEditorPopup);
			ingredientNameTextBox.Focus();
		}

		private void ingredientListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				Ingredient ingredient = (Ingredient)CommonUtility.GetItemFromContainer(ingredientListView, (DependencyObject)e.OriginalSource);
				// A double-click that does not resolve to a list item opens nothing.
				if (ingredient != null)
				{
					ShowIngredientEditorPopup(ingredient);
				}
			}
		}

		#endregion

		#region Purchasing UOMs

		private void popup_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			// Moves whichever popup owns the dragged Thumb.
			CyteRo.source.common.utility.CommonUtility.MovePopup((System.Windows.Controls.Primitives.Thumb)sender, e);
		}

		private void ShowPurchasingUomEditorPopup(PurchasingUom purchasingUom)
		{
			purchasingUomEditorPopup.DataContext = purchasingUom;
			purchasingUom.SaveStateForEdit();
			CommonUtility.OpenPopupNonTopmost(purchasingUomEditorPopup);
			purchasingUomDefaultPriceTextBox.Focus();
		}

		private void purchaseUomListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				PurchasingUom purchasingUom = (PurchasingUom)CommonUtility.GetItemFromContainer(purchaseUomListView, (DependencyObject)e.OriginalSource);
				if (purchasingUom != null)
				{
					ShowPurchasingUomEditorPopup(purchasingUom);
				}
			}
		}

		private void purchasingUomEditorPopupSaveButton_Click(object sender, RoutedEventArgs e)
		{
			//Update bindings
			IInputElement currentFocus = Keyboard.FocusedElement;
			purchasingUomEditorPopupSaveButton.Focus();
			if (currentFocus != null)
				currentFocus.Focus();

			// Validation failures in the popup stop the save and leave it open.
			if (!CommonUtility.IsValid(purchasingUomEditorPopup))
				return;

			PurchasingUom purchasingUom = (PurchasingUom)purchasingUomEditorPopup.DataContext;

			// Only the default price is persisted. On failure the popup stays open.
			if (PurchasingInfoDAO.UpdateDefaultPrice(purchasingUom))
			{
				if (!IngredientPurchaseUoms.Contains(purchasingUom))
				{
					IngredientPurchaseUoms.Add(purchasingUom);
				}
				purchasingUomEditorPopup.IsOpen = false;
			}
		}

		private void purchasingUomEditorPopupCancelButton_Click(object sender, RoutedEventArgs e)
		{
			PurchasingUom purchasingUom = (PurchasingUom)purchasingUomEditorPopup.DataContext;
			// Same cancel rule as for ingredients: only a unit already in the list is reverted.
			if (this.IngredientPurchaseUoms.Contains(purchasingUom))
				purchasingUom.RevertChanges();
			purchasingUomEditorPopup.IsOpen = false;
		}
		#endregion
	}
}

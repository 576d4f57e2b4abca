/*
 * Lists stored purchasing conversions and lets an admin edit or delete the selected one. The
 * constructor loads the collection from the DAO, and edit and delete are routed commands that are
 * enabled only while a list item is selected. Editing copies the selected line's fields into an
 * entry, a purchasing unit and a conversion, then navigates to a page function built from those
 * three objects. Deleting asks for confirmation first, and a left double-click reuses the edit
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CyteRo.source.common.utility;

using CyteRo.source.shopping.purchasinginfo.beans;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.shoppinglist.beans;

using CyteRo.ui.shopping;

namespace CyteRo.ui.admin {
    public partial class PurchasingInfoCatalogPage : System.Windows.Navigation.PageFunction<String> {
        public ObservableCollection<PurchasingInfoCatalogLine> PurchasingConversions { get; set; }

        public PurchasingInfoCatalogPage() {
            // The collection is filled and the DataContext set before InitializeComponent, so
            // bindings that point at this property find it populated when the XAML loads.
            this.PurchasingConversions = PurchasingInfoDAO.GetPurchasingConversions();
            this.DataContext = this;
            this.InitializeComponent();
        }

        // Editing
        private void editConversion_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            // The Executed handlers cast SelectedItem without a null check, so this test is what
            // keeps them from running with nothing selected.
            e.CanExecute = this.purchasingConversionsListView.SelectedItem != null;
            e.Handled = true;
        }

        private void editConversion_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            PurchasingInfoCatalogLine pill = (PurchasingInfoCatalogLine) this.purchasingConversionsListView.SelectedItem;

            // Entry
            ShoppingListEntry sle = new ShoppingListEntry(new ShoppingListStore());
            sle.IngredientID = pill.IngredientID;
            sle.IngredientName = pill.IngredientName;
            // The entry's PurchaseUomID takes the purchasing unit record's ID, while the purchase
            // unit's own UomID goes to pUOM.UomID below.
            sle.PurchaseUomID = pill.PurchasingUomID;
            sle.ScaleQty = pill.RecipeScaleQty;
            sle.ScaleUom = pill.RecipeScaleUom;
            sle.ScaleUomID = pill.RecipeScaleUomID;
            sle.Uom = pill.RecipeUom;
            sle.UomID = pill.RecipeUomID;

            // PurchasingUom
            PurchasingUom pUOM = new PurchasingUom();
            pUOM.IngredientID = pill.IngredientID;
            pUOM.IngredientName = pill.IngredientName;
            pUOM.ID = pill.PurchasingUomID;
            // Purchase-side scale values go to the purchasing unit, while the recipe-side values
            // were copied into the entry above.
            pUOM.ScaleQty = pill.PurchaseScaleQty;
            pUOM.ScaleUom = pill.PurchaseScaleUom;
            pUOM.ScaleUomID = pill.PurchaseScaleUomID;
            pUOM.Uom = pill.PurchaseUom;
            pUOM.UomID = pill.PurchaseUomID;

            // PurchasingConversion
            PurchasingConversion info = new PurchasingConversion();
            info.IsBottomless = pill.ConversionBottomless;
            info.ID = pill.PurchasingConversionID;
            info.IngredientID = pill.IngredientID;
            info.PurchasingUomID = pill.PurchasingUomID;
            info.QtyOfRecipeUomInPurchaseUom = pill.RecipeQuantityInPurchase;
            info.RecipeScaleQty = pill.RecipeScaleQty;
            info.RecipeScaleUomID = pill.RecipeScaleUomID;
            info.RecipeUomID = pill.RecipeUomID;

            // Edit
            PurchasingInfoPageFunction pipf = new PurchasingInfoPageFunction(sle, pUOM, info);
            this.NavigationService.Navigate(pipf);
        }

        private void deleteConversion_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            e.CanExecute = this.purchasingConversionsListView.SelectedItem != null;
            e.Handled = true;
        }

        private void deleteConversion_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            PurchasingInfoCatalogLine pill = (PurchasingInfoCatalogLine)this.purchasingConversionsListView.SelectedItem;

            if (DialogUtility.Show("Delete Purchasing Conversion",
                "Are you sure you want to delete this conversion for " + pill.IngredientName + "?",
                "This action cannot be undone.",
                DialogUtility.DialogButtons.YesNo,
                DialogUtility.DialogIcon.Warning) == DialogUtility.DialogResult.Yes) {
                    // The row leaves the observable collection, and so the bound list, only when
                    // the DAO reports success, so a failed delete leaves the list unchanged.
                    if (PurchasingInfoDAO.DeletePurchasingConversion(pill.PurchasingConversionID)) {
                        this.PurchasingConversions.Remove(pill);
                    }
            }

            // The event is marked handled whether the user answered Yes or No.
            e.Handled = true;
        }

        // Event Handler
        private void purchasingConversionsListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left && this.purchasingConversionsListView.SelectedItem != null) {
                // Passing nulls works because the edit handler reads neither argument, and the
                // selection check above takes the place of CanExecute on this path.
                this.editConversion_Executed(null, null);
            }
        }
	}
}

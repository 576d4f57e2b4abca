/*
 * Holds a shopping list page's data as serializable properties: entries for all stores, planned
 * recipes, two store slots, grocery stores and department choices. No constructor fills them, so
 * each starts null until set.
 */
using System;
using System.Collections.ObjectModel;
using CyteRo.source.common.beans;
using CyteRo.source.shopping.grocery.beans;

namespace CyteRo.source.shopping.shoppinglist.beans
{
    [Serializable]
    public class ShoppingListPageState
    {
        public ObservableCollection<ShoppingListEntry> AllStoresEntries { get; set; }
        public ObservableCollection<ShoppingListRecipe> Recipes { get; set; }
        public ShoppingListStore Store1 { get; set; }
        public ShoppingListStore Store2 { get; set; }
        public ObservableCollection<GroceryStore> GroceryStores { get; set; }
        public ObservableCollection<SelectItem<string>> Departments { get; set; }
    }
}

/*
 * Checks the grocery store data the shopping pages keep: stores and their preference order, each
 * store's department order and hidden departments, prices per purchase unit at each store or as a
 * default, and which of two stores an item goes to. Each test opens its own TestDatabase in a
 * using block, makes stores with Data.Store and calls the DAOs directly. Helpers make one purchase
 * unit for a new ingredient and a ShoppingListEntry tied to a store and a unit; prices and store
 * preferences are both saved from such an entry.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.grocery.beans;
using CyteRo.source.shopping.grocery.dao;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using Xunit;

namespace CyteRo.Tests
{
    public class GroceryTests
    {
        private static string[] Departments(GroceryStore store)
        {
            // Each name is followed by ":hidden" when the department is hidden, so order and
            // hidden state are checked in one array, for example "Dairy:hidden".
            return GroceryStoreDAO.GetStoreDepartments(store.ID).Select(d => d.Name + (d.IsHidden ? ":hidden" : "")).ToArray();
        }

        /// <summary>
        /// A shopping list line bought in the given purchase unit, at the given store.
        /// </summary>
        private static ShoppingListEntry Entry(GroceryStore store, string purchasingUomID)
        {
            // Only the store ID and purchase unit are set; the price test reads saved prices back
            // through fresh entries made here.
            return new ShoppingListEntry(new ShoppingListStore { ID = store.ID }) { PurchaseUomID = purchasingUomID };
        }

        private static PurchasingUom PurchaseUnit()
        {
            // The can's ID is read after the save, so the save is relied on to fill it in.
            Ingredient beans = Data.Saved(new Ingredient { Name = "Beans" });
            PurchasingUom can = new PurchasingUom { IngredientID = beans.ID, Uom = "can" };
            Assert.True(PurchasingInfoDAO.SavePurchasingInfo(can, new PurchasingConversion { IngredientID = beans.ID, RecipeScaleQty = new Quantity() }));
            return can;
        }

        /// <summary>
        /// As the shopping list page's entry editor: opened (BeginEdit), priced here, saved.
        /// </summary>
        private static ShoppingListEntry Priced(GroceryStore store, PurchasingUom unit, double price)
        {
            ShoppingListEntry entry = Entry(store, unit.ID);
            // The price is set after BeginEdit, in the order the entry editor uses.
            entry.BeginEdit();
            entry.StorePrice = price;
            return entry;
        }

        [Fact]
        public void StoresSaveRenameRankAndDeleteWithTheirPrices()
        {
            using (new TestDatabase())
            {
                GroceryStore aldi = Data.Store("Aldi");
                GroceryStore costco = Data.Store("Costco");
                aldi.Name = "Lidl";
                Assert.True(GroceryStoreDAO.SaveGroceryStore(aldi));
                // Costco is passed first and the renamed store second, giving the ranks 1 and 2
                // checked below.
                Assert.True(GroceryStoreDAO.SavePreferredStores(new ShoppingListStore { ID = costco.ID }, new ShoppingListStore { ID = aldi.ID }));
                Assert.Equal(new[] { "Costco:1", "Lidl:2" }, GroceryStoreDAO.GetStores().Select(s => s.Name + ":" + s.PreferenceOrder));

                // A price is saved for the store first, so the deletion below also has to remove
                // that pricing row.
                Assert.True(GroceryStorePricingDAO.SavePricing(Priced(aldi, PurchaseUnit(), 0.99)));
                Assert.True(GroceryStoreDAO.DeleteGroceryStore(aldi.ID));
                Assert.Equal(new[] { "Costco" }, GroceryStoreDAO.GetStores().Select(s => s.Name));
                Assert.Equal(0, Data.Count("grocery_store_pricing"));
            }
        }

        [Fact]
        public void EachStoreKeepsItsOwnDepartmentOrderAndHiddenDepartments()
        {
            using (new TestDatabase())
            {
                GroceryStoreDepartment produce = new GroceryStoreDepartment { Name = "Produce" };
                // All stops at the first save that returns false. The three departments are saved
                // as Produce, Bakery, Dairy but read back alphabetically.
                Assert.True(new[] { produce, new GroceryStoreDepartment { Name = "Bakery" }, new GroceryStoreDepartment { Name = "Dairy" } }.All(GroceryStoreDAO.SaveDepartment));
                GroceryStore store = Data.Store("Aldi");
                ObservableCollection<GroceryStoreDepartment> departments = GroceryStoreDAO.GetStoreDepartments(store.ID);
                Assert.Equal(new[] { "Bakery", "Dairy", "Produce" }, Departments(store));

                // Move(2, 0) puts Produce first, so index 2 now holds Dairy, which is the one
                // hidden.
                departments.Move(2, 0);
                departments[2].IsHidden = true;
                Assert.True(GroceryStoreDAO.SaveDepartmentOrder(store.ID, departments));
                Assert.Equal(new[] { "Produce", "Bakery", "Dairy:hidden" }, Departments(store));
                // A store made afterwards still lists all three departments alphabetically, so the
                // new order and hidden flag belong only to the first store.
                Assert.Equal(new[] { "Bakery", "Dairy", "Produce" }, GroceryStoreDAO.GetDepartments(Data.Store("Lidl").ID).Select(d => d.Label));

                Ingredient apple = Data.Saved(new Ingredient { Name = "Apple", DepartmentID = produce.ID });
                // Deleting a department clears it from the ingredient, which keeps existing, and
                // drops it from the store's order.
                Assert.True(GroceryStoreDAO.DeleteDepartment(produce.ID));
                Assert.Null(IngredientDAO.GetIngredient(apple.ID).DepartmentID);
                Assert.Equal(new[] { "Bakery", "Dairy:hidden" }, Departments(store));
            }
        }

        [Fact]
        public void PricesTypedForOtherStoresAndTheDefaultAreKept()
        {
            using (new TestDatabase())
            {
                GroceryStore aldi = Data.Store("Aldi");
                GroceryStore costco = Data.Store("Costco");
                PurchasingUom can = PurchaseUnit();
                ShoppingListEntry entry = Priced(aldi, can, 0.99);
                // The editor shows the other stores and the default price as rows.
                entry.AllStorePrices.Single(p => p.StoreID == costco.ID).Price = 0.79;
                entry.AllStorePrices.Single(p => p.StoreID == null).Price = 1.09;
                Assert.True(GroceryStorePricingDAO.SavePricing(entry));

                // Fresh entries read back each store's own price, and the default price shows up
                // on the ingredient's purchase unit.
                Assert.Equal(0.99, Entry(aldi, can.ID).StorePrice);
                Assert.Equal(0.79, Entry(costco, can.ID).StorePrice);
                Assert.Equal(1.09, IngredientDAO.GetPurchaseUomsForIngredient(can.IngredientID).Single().DefaultPrice);
            }
        }

        [Fact]
        public void AStorePreferenceForAnItemReplacesTheEarlierOne()
        {
            using (new TestDatabase())
            {
                GroceryStore aldi = Data.Store("Aldi");
                GroceryStore costco = Data.Store("Costco");
                ShoppingListEntry entry = Entry(aldi, PurchaseUnit().ID);
                ShoppingListStore first = new ShoppingListStore { ID = aldi.ID };
                ShoppingListStore second = new ShoppingListStore { ID = costco.ID };
                // The second save swaps the two stores for the same entry.
                Assert.True(GroceryStoreDAO.SaveStorePreference(entry, first, second));
                Assert.True(GroceryStoreDAO.SaveStorePreference(entry, second, first));

                // After the swap, the pair queried as (Aldi, Costco) holds the single row and
                // (Costco, Aldi) none, so the second save replaced the first rather than being
                // added beside it.
                Assert.Equal(entry.PurchaseUomID, GroceryStoreDAO.GetStore2Preferences(aldi.ID, costco.ID).Single().PurchasingUomID);
                Assert.Empty(GroceryStoreDAO.GetStore2Preferences(costco.ID, aldi.ID));
            }
        }
    }
}

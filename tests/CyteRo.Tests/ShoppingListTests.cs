/*
 * Builds shopping lists from a fresh copy of the template database for each test and checks what
 * the shopping list page would show. Build plans one recipe on consecutive days from today, each
 * day with its own planned servings, and asks ShoppingListDAO for the list over exactly those
 * days. Texts flattens the result so the tests can compare entry order and wording at once. The
 * tests cover summing amounts per ingredient and unit, scaling by planned servings, saving and
 * reading back a list, adding a recipe to the list of a new database, and remind-me items.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.enums;
using CyteRo.source.shopping.grocery.beans;
using CyteRo.source.shopping.shoppinglist.beans;
using CyteRo.source.shopping.shoppinglist.dao;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// The shopping list page's list built from the meal plan, its remind-me items, and the saved lists.
    /// </summary>
    public class ShoppingListTests
    {
        /// <summary>
        /// Read once when the class loads, so every plan and date range in these tests starts at
        /// the same midnight.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today;

        /// <summary>
        /// Copies only the ID and Name of the grocery store named Aldi, so the returned store has
        /// no entries until a caller sets them.
        /// </summary>
        private static ShoppingListStore Aldi()
        {
            GroceryStore aldi = Data.Store("Aldi");
            return new ShoppingListStore { ID = aldi.ID, Name = aldi.Name };
        }

        /// <summary>
        /// Plans recipe on each date with the planned servings given, and builds the list over those dates.
        /// </summary>
        private static ObservableCollection<ShoppingListEntry> Build(ShoppingListStore store, Recipe recipe, params double?[] servings)
        {
            // Every call makes a new Dinner meal, so the plans added below never share a meal with
            // plans a test made beforehand.
            MealOfDay dinner = Data.NewMeal("Dinner", 1);
            // Day i gets servings[i], so Build(store, cake, 1.5, null) plans 1.5 servings today
            // and a null serving count tomorrow.
            for (int i = 0; i < servings.Length; i++)
            {
                // Asserting each addition stops the test at a failed plan, where it would
                // otherwise surface later as a wrong list.
                Assert.True(MealPlanDAO.AddRecipeToMealPlan(Data.Plan(dinner, Day.AddDays(i), servings[i]), new PlannedRecipe { ID = recipe.ID }));
            }
            // The range ends at the last planned day: two servings values give today and tomorrow.
            return ShoppingListDAO.BuildShoppingList(store, Day, Day.AddDays(servings.Length - 1));
        }

        /// <summary>
        /// Keeps list order, so the assertions check the order of the entries as well as their
        /// text.
        /// </summary>
        private static string[] Texts(ObservableCollection<ShoppingListEntry> entries)
        {
            return entries.Select(e => e.EntryText).ToArray();
        }

        [Fact]
        public void ListSumsPlannedAmountsPerIngredientAndUnitIntoDepartments()
        {
            using (new TestDatabase())
            {
                // Flour has a department, stocked salt should show a zero amount, and the
                // non-purchased water should not appear at all.
                Ingredient flour = new Ingredient { Name = "Flour", DepartmentName = "Baking" };
                Ingredient salt = new Ingredient { Name = "Salt", Stocked = true };
                Ingredient water = new Ingredient { Name = "Water", NonPurchased = true };
                // All stops at the first save that returns false, and the assertion then fails.
                Assert.True(new[] { flour, salt, water }.All(IngredientDAO.SaveIngredient));
                // Foil has no quantity, and it is listed after the planned ingredients.
                Assert.True(RemindMeItemDAO.SaveRemindMeItem(new ShoppingListRemindMeItem { ItemName = "Foil" }));
                Recipe bread = Data.NewRecipe("Bread", r =>
                {
                    r.Servings = 4;
                    // Flour in two units stays as two entries, since amounts are summed per
                    // ingredient and unit.
                    r.Ingredients.Add(Data.Line("2", "cup", "Flour"));
                    r.Ingredients.Add(Data.Line("1", "tbsp", "Flour"));
                    r.Ingredients.Add(Data.Line("1", "tsp", "Salt"));
                    r.Ingredients.Add(Data.Line("1", "cup", "Water"));
                });
                ShoppingListStore store = Aldi();
                // Two servings of the four, then the recipe as written, then a cup of flour planned on its own.
                MealOfDay lunch = Data.NewMeal("Lunch", 2);
                // Lunch today also has a cup of flour as non-recipe food, which adds to the
                // recipe's cups.
                Assert.True(MealPlanDAO.AddNonRecipeFoodToMealPlan(Data.Plan(lunch, Day), new PlannedNonRecipeFood { IngredientID = flour.ID, Amount = "1", Uom = "cup" }));
                // Cups are 2 × 2/4 + 2 + 1 = 4. Tablespoons are 1 × 2/4 + 1 = 1½, which EntryText
                // shows as 2 tbsp. The next test reads exact sums through EntryTextSourceQuantity.
                store.Entries = Build(store, bread, 2, null);

                // Stocked salt is on hand; water is not bought at all.
                Assert.Equal(new[] { "4 cup Flour", "2 tbsp Flour", "0 tsp Salt", "Foil" }, Texts(store.Entries));
                // Index 2 is the salt entry, which stays on the list but does not need buying.
                Assert.False(store.Entries[2].NeedsPurchased);

                store.GroupEntriesByDepartment();
                // Baking holds both flour entries, and Other holds the salt and Foil, neither of
                // which has a department.
                Assert.Equal(new[] { "Baking:2", "Other:2" }, store.EntriesByDept.Select(d => d.DepartmentName + ":" + d.Entries.Count));
            }
        }

        [Fact]
        public void PlannedServingsScaleEvenFractionalAndDecimalAmounts()
        {
            using (new TestDatabase())
            {
                Recipe cake = Data.NewRecipe("Cake", r =>
                {
                    r.Servings = 4;
                    r.Ingredients.Add(Data.Line("2", "cup", "Sugar"));
                    r.Ingredients.Add(Data.Line("0.3", "lb", "Butter"));
                });
                // Two days are planned so that one scaled day and one day as written add up in the
                // same entry. The fractional input stays a fraction and the decimal input stays a
                // decimal.
                ObservableCollection<ShoppingListEntry> entries = Build(Aldi(), cake, 1.5, null);

                // 2 cups × 1.5/4 + 2 cups; 0.3 lb × 1.5/4 + 0.3 lb.
                Assert.Equal(new[] { "2¾ cup Sugar", "0.4125 lb Butter" }, entries.Select(e => e.EntryTextSourceQuantity));
                // A recipe dropped on the list adds its amounts as written.
                Assert.Equal(new[] { "2", "0.3" }, ShoppingListDAO.CompileShoppingListEntriesFromRecipe(new ShoppingListRecipe { RecipeID = cake.ID }).Select(i => i.Quantity.FormattedValue));
            }
        }

        [Fact]
        public void SavedListReadsBackAndIsListedWithItsCompletedEntries()
        {
            using (new TestDatabase())
            {
                Ingredient salt = new Ingredient { Name = "Salt", Stocked = true };
                Assert.True(IngredientDAO.SaveIngredient(salt));
                // No servings are set, so with null planned servings both days add 3 carrots and 1
                // tsp salt as written.
                Recipe soup = Data.NewRecipe("Soup", r =>
                {
                    r.Ingredients.Add(Data.Line("3", "each", "Carrot"));
                    r.Ingredients.Add(Data.Line("1", "tsp", "Salt"));
                });
                ShoppingListStore store = Aldi();
                store.Entries = Build(store, soup, null, null);
                store.GroupEntriesByDepartment();
                // Store2 is left as an empty store. Recipes holds what was planned over the two
                // days, and it is saved with the list.
                ShoppingListPageState state = new ShoppingListPageState { Store1 = store, Store2 = new ShoppingListStore(), Recipes = ShoppingListDAO.GetRecipesForDateRange(Day, Day.AddDays(1)) };
                Assert.True(ShoppingListDAO.SaveShoppingList(state));

                ShoppingListPageState saved = ShoppingListDAO.GetSavedShoppingList();
                // After the round trip through the database, the saved entries read back in the
                // same order and wording as the built ones.
                Assert.Equal(new[] { "6 each Carrot", "0 tsp Salt" }, Texts(saved.Store1.Entries));
                // There is one recipe row per planned day, each carrying its own planned date.
                Assert.Equal(new[] { Day, Day.AddDays(1) }, saved.Recipes.Select(r => r.DatePlanned));

                // Single requires that exactly one saved list exists. In this listing,
                // IngredientName holds the full text of the entry.
                Func<ShoppingListItemViewMode, string[]> listed = mode => ShoppingListDAO.GetAllShoppingLists(mode).Single().Entries.Select(e => e.IngredientName).ToArray();
                // Unlike the page, this listing shows the salt at its full 2 tsp, which is 1 tsp
                // on each day.
                Assert.Equal(new[] { "6 each Carrot", "2 tsp Salt" }, listed(ShoppingListItemViewMode.AllItems));
                Assert.Equal(new[] { "6 each Carrot" }, listed(ShoppingListItemViewMode.StillNeed));
                // The stocked salt, which needed no purchase, is listed under AlreadyGot rather
                // than StillNeed.
                Assert.Equal(new[] { "2 tsp Salt" }, listed(ShoppingListItemViewMode.AlreadyGot));
            }
        }

        [Fact]
        public void OnANewDatabaseAnAddedRecipeIsFiledUnderItsDepartmentsAndSaved()
        {
            using (new TestDatabase())
            {
                // Only flour is saved with a department. The egg has no saved ingredient, so it
                // should fall under Other.
                Assert.True(IngredientDAO.SaveIngredient(new Ingredient { Name = "Flour", DepartmentName = "Baking" }));
                Recipe bread = Data.NewRecipe("Bread", r =>
                {
                    r.Ingredients.Add(Data.Line("2", "cup", "Flour"));
                    r.Ingredients.Add(Data.Line("1", "each", "Egg"));
                });
                // As the page opens with no saved list, takes its store, adds the recipe and saves.
                ShoppingListPageState state = ShoppingListDAO.GetSavedShoppingList();
                // A new database's saved state comes with an empty Store1, which takes the grocery
                // store's ID and name.
                ShoppingListStore aldi = Aldi();
                state.Store1.ID = aldi.ID;
                state.Store1.Name = aldi.Name;
                ShoppingListRecipe recipe = new ShoppingListRecipe { RecipeID = bread.ID };
                state.Recipes.Add(recipe);
                // Compiles the recipe as written, with no planned servings, and wraps each item as
                // an entry of Store1.
                ObservableCollection<ShoppingListEntry> added = new ObservableCollection<ShoppingListEntry>(
                    ShoppingListDAO.CompileShoppingListEntriesFromRecipe(recipe).Select(i => new ShoppingListEntry(state.Store1, i)));
                foreach (ShoppingListEntry entry in added)
                {
                    state.Store1.Entries.Add(entry);
                }
                // Only the newly added entries are grouped, and they go into the department groups
                // Store1 already has.
                ShoppingListDAO.GroupEntriesIntoDepartments(state.Store1.EntriesByDept, added);
                Assert.True(ShoppingListDAO.SaveShoppingList(state));

                // The read-back list keeps each entry's department: flour in Baking and the egg in
                // Other.
                Assert.Equal(new[] { "Baking:2 cup Flour", "Other:1 each Egg" },
                    ShoppingListDAO.GetSavedShoppingList().Store1.Entries.Select(e => e.DepartmentName + ":" + e.EntryText));
            }
        }

        [Fact]
        public void RemindMeItemsSaveWithTheirDepartmentAndDelete()
        {
            using (new TestDatabase())
            {
                ShoppingListRemindMeItem towels = new ShoppingListRemindMeItem { ItemName = "Towels", DepartmentName = "Household" };
                // The lowercase department name is the point of this item, as the assertion below
                // shows it listed as Household.
                ShoppingListRemindMeItem batteries = new ShoppingListRemindMeItem { ItemName = "Batteries", DepartmentName = "household", DefaultPrice = 4.5 };
                Assert.True(RemindMeItemDAO.SaveRemindMeItem(towels));
                Assert.True(RemindMeItemDAO.SaveRemindMeItem(batteries));
                towels.ItemName = "Paper towels";
                // Saving the same object after the rename updates its row, so the list still has
                // two items.
                Assert.True(RemindMeItemDAO.SaveRemindMeItem(towels));

                // The items come back sorted by name. A null DefaultPrice concatenates as an empty
                // string, hence the trailing colon.
                Assert.Equal(new[] { "Batteries:Household:4.5", "Paper towels:Household:" },
                    RemindMeItemDAO.BuildRemindMeItems().Select(i => i.DisplayName + ":" + i.DepartmentName + ":" + i.DefaultPrice));
                // Passing null clears the towels' department, which then reads back as an empty
                // name.
                Assert.True(RemindMeItemDAO.UpdateRemindMeItemDepartment(towels.ID, null));
                Assert.True(RemindMeItemDAO.DeleteRemindMeItem(batteries.ID));
                Assert.Equal(new[] { "Paper towels:" }, RemindMeItemDAO.BuildRemindMeItems().Select(i => i.DisplayName + ":" + i.DepartmentName));
            }
        }
    }
}

/*
 * Exercises IngredientDAO's catalog. Recipe lines added through Data.NewRecipe make or find
 * catalog ingredients, the catalog can be filtered by whether a recipe uses an ingredient, saves
 * match departments by their typed name, and deleting removes purchasing info but is refused for
 * an ingredient a recipe uses. Each test runs in its own TestDatabase and reads results back
 * through the DAO or table row counts from Data.Count.
 */
using System;
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.purchasinginfo.dao;
using CyteRo.source.shopping.shoppinglist.beans;
using Xunit;
using Filter = CyteRo.source.recipe.ingredients.dao.IngredientDAO.IngredientFilterMode;

namespace CyteRo.Tests
{
    public class IngredientTests
    {
        private static string[] Names(Filter filter)
        {
            return IngredientDAO.GetIngredients(filter).Select(i => i.Name).ToArray();
        }

        [Fact]
        public void CatalogListsAllUsedAndUnusedIngredients()
        {
            using (new TestDatabase())
            {
                Recipe toast = Data.NewRecipe("Toast", r => r.Ingredients.Add(Data.Line("2", "slice", "Bread")));
                // A recipe line finds the catalog entry whatever its case.
                Data.NewRecipe("Sandwich", r => r.Ingredients.Add(Data.Line("3", "slice", "BREAD")));
                // Saved directly with no recipe line, so it is the one unused ingredient.
                Data.Saved(new Ingredient { Name = "butter" });

                // Only one Bread is listed: the Sandwich line's "BREAD" found the entry Toast's
                // line made.
                Assert.Equal(new[] { "Bread", "butter" }, Names(Filter.All));
                Assert.Equal(new[] { "Bread" }, Names(Filter.Used));
                Assert.Equal(new[] { "butter" }, Names(Filter.Unused));
                // Both recipes are found from the single ingredient ID that Toast's line holds.
                Assert.Equal(new[] { "Sandwich", "Toast" }, IngredientDAO.GetRecipesUsingIngredient(toast.Ingredients[0].IngredientID).Select(u => u.RecipeName));
            }
        }

        [Fact]
        public void SavingIngredientsCreatesATypedDepartmentOnce()
        {
            using (new TestDatabase())
            {
                Ingredient milk = new Ingredient { Name = "Milk", DepartmentName = "Dairy" };
                // The lowercase "dairy" matches the department Milk's save created, so both get
                // the same DepartmentID and the department keeps the name first typed, "Dairy".
                Ingredient cheese = new Ingredient { Name = "Cheese", DepartmentName = "dairy" };
                Assert.True(IngredientDAO.SaveIngredient(milk));
                Assert.True(IngredientDAO.SaveIngredient(cheese));
                Assert.Equal(milk.DepartmentID, cheese.DepartmentID);

                milk.Name = "Whole milk";
                milk.NonPurchased = true;
                Assert.True(IngredientDAO.SaveIngredient(milk));
                // Stocked is saved by its own call, not by SaveIngredient.
                Assert.True(IngredientDAO.SaveStocked(milk.ID, true));
                Ingredient read = IngredientDAO.GetIngredient(milk.ID);
                Assert.Equal(new object[] { "Whole milk", true, true, "Dairy" }, new object[] { read.Name, read.NonPurchased, read.Stocked, read.DepartmentName });
                // The rename and second save of Milk made no further department, so the table
                // holds one row.
                Assert.Equal(1, Data.Count("departments"));
            }
        }

        [Fact]
        public void DeletingTakesThePurchasingInfoAlongButKeepsAnIngredientInUse()
        {
            using (new TestDatabase())
            {
                Ingredient rice = Data.Saved(new Ingredient { Name = "Rice" });
                Assert.True(PurchasingInfoDAO.SavePurchasingInfo(new PurchasingUom { IngredientID = rice.ID, Uom = "bag" },
                    new PurchasingConversion { IngredientID = rice.ID, RecipeScaleQty = new Quantity(), QtyOfRecipeUomInPurchaseUom = 10 }));
                Assert.True(IngredientDAO.DeleteIngredient(rice.ID));
                // The ingredient row, its purchase unit and its conversion are all gone after the
                // delete.
                Assert.Equal(new long[] { 0, 0, 0 }, new[] { "ingredients", "purchasing_uoms", "purchasing_conversions" }.Select(Data.Count));

                string flour = Data.NewRecipe("Bread", r => r.Ingredients.Add(Data.Line("3", "cup", "Flour"))).Ingredients[0].IngredientID;
                // The refusal is told in a message box, which cannot open without a WPF Application.
                Assert.ThrowsAny<Exception>(() => IngredientDAO.DeleteIngredient(flour));
                // The ingredient used by the Bread recipe is still there after the refused delete.
                Assert.NotNull(IngredientDAO.GetIngredient(flour));
            }
        }
    }
}

/*
 * Checks saving, rereading and deleting recipes through RecipeDAO. A recipe with ingredient lines,
 * instructions, category, times and other fields is read back and checked field by field. A resave
 * shows that line IDs are kept and removed lines are deleted. A delete shows that the recipe's
 * rows, its plans and its uses as a side dish are gone.
 */
using System;
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using Xunit;

namespace CyteRo.Tests
{
    public class RecipeTests
    {
        [Fact]
        public void RecipeSavesWithItsLinesAndStepsAndReadsBack()
        {
            using (new TestDatabase())
            {
                Recipe saved = Data.NewRecipe("Pancakes", r =>
                {
                    r.Servings = 4;
                    r.YieldUom = "stacks";
                    // The category path uses " > " between levels, and GetFullCategory rebuilds
                    // the same text from the stored ID.
                    r.Category = "Breakfast > Griddle";
                    r.Author = "Gran";
                    r.Difficulty = "Easy";
                    // This text is split into 1.0 hours and 20.0 minutes, as checked below.
                    r.PrepTime = "1 hrs 20 mins";
                    r.Ingredients.Add(Data.Line("1 1/2", "cup", "Flour"));
                    // One 14.5 oz can; FullUom shows the size as "14½ oz can".
                    r.Ingredients.Add(new RecipeIngredient { Amount = new Quantity("1"), ScaleQty = new Quantity("14.5"), ScaleUom = "oz", Uom = "can", IngredientName = "Milk" });
                    r.Instructions.Add(new RecipeInstruction { Text = "Mix" });
                    // A whitespace-only step, which is not stored.
                    r.Instructions.Add(new RecipeInstruction { Text = " " });
                    r.Instructions.Add(new RecipeInstruction { Text = "Fry" });
                });

                Assert.Equal(new[] { "Flour", "Milk" }, saved.Ingredients.Select(i => i.IngredientName));
                // 1 1/2 compares equal to 3/2.
                Assert.Equal(new Quantity("3/2"), saved.Ingredients[0].Amount);
                Assert.Equal("14½ oz can", saved.Ingredients[1].FullUom.Trim());
                // The blank step the editor starts with is not stored; the others are numbered from 1.
                Assert.Equal(new[] { "Mix", "Fry" }, saved.Instructions.Select(i => i.Text));
                Assert.Equal(new long[] { 1, 2 }, saved.Instructions.Select(i => i.Order));
                Assert.Equal("Breakfast > Griddle", RecipeDAO.GetFullCategory(saved.CategoryID));
                Assert.Equal(new object[] { "stacks", "Gran", "Easy", 1.0, 20.0 },
                    new object[] { saved.YieldUom, saved.Author, saved.Difficulty, saved.PrepTimeHours, saved.PrepTimeMinutes });
            }
        }

        [Fact]
        public void ResavingKeepsLineIdsAndDropsRemovedLines()
        {
            using (new TestDatabase())
            {
                Recipe recipe = Data.NewRecipe("Bread", r =>
                {
                    r.Ingredients.Add(Data.Line("3", "cup", "Flour"));
                    r.Ingredients.Add(Data.Line("1", "tsp", "Salt"));
                });
                // Kept to check that the resave updates this line rather than replacing it.
                string flourLineID = recipe.Ingredients[0].ID;

                // Salt is removed and Yeast goes first, so the reread follows the new order and
                // only two ingredient lines remain.
                recipe.Ingredients.RemoveAt(1);
                recipe.Ingredients.Insert(0, Data.Line("2", "tsp", "Yeast"));
                Assert.True(RecipeDAO.SaveRecipe(recipe));

                Recipe read = RecipeDAO.GetRecipe(recipe.ID);
                Assert.Equal(new[] { "Yeast", "Flour" }, read.Ingredients.Select(i => i.IngredientName));
                // Flour moved to the second place but kept its line ID.
                Assert.Equal(flourLineID, read.Ingredients[1].ID);
                Assert.Equal(2, Data.Count("recipe_ingredients"));
            }
        }

        [Fact]
        public void DeletingARecipeRemovesItsRowsPlansAndSideDishUses()
        {
            using (new TestDatabase())
            {
                Recipe soup = Data.NewRecipe("Soup", r => r.Ingredients.Add(Data.Line("1", "l", "Stock")));
                // Roast names Soup as a side-dish recipe, so deleting Soup must remove that use.
                Data.NewRecipe("Roast", r => r.SideDishes.Add(new RecipeSideDish { IsRecipe = true, Name = "Soup" }));
                MealOfDay dinner = Data.NewMeal("Dinner", 1);
                Assert.True(MealPlanDAO.AddRecipeToMealPlan(Data.Plan(dinner, DateTime.Today), new PlannedRecipe { ID = soup.ID }));

                Assert.True(RecipeDAO.DeleteRecipe(soup.ID));

                // Only Roast remains; Soup's ingredient line, Roast's side-dish row and the
                // planned meal are gone.
                Assert.Null(RecipeDAO.GetRecipe(soup.ID));
                // The plan left empty by the delete goes with it.
                Assert.Equal(new long[] { 1, 0, 0, 0 }, new[] { "recipes", "recipe_ingredients", "recipe_side_dishes", "planned_meals" }.Select(Data.Count));
            }
        }
    }
}

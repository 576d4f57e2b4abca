/*
 * Checks RecipeSearchDAO: the name search, and the advanced search, whose seven arguments each
 * narrow the result when given and are ignored when null. Three recipes are set up with distinct
 * ratings, prep times, difficulties, prices and plans, so that each option picks out a known
 * subset. Names reduces the results to recipe names in their returned order, so the assertions
 * check order as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.search.beans;
using CyteRo.source.recipe.search.dao;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// The home page's recipe search, by name and by its advanced options.
    /// </summary>
    public class SearchTests
    {
        private static string[] Names(IEnumerable<RecipeSearchResult> results)
        {
            return results.Select(r => r.Recipe.Name).ToArray();
        }

        [Fact]
        public void SearchByNameFindsPartsIgnoringCase()
        {
            using (new TestDatabase())
            {
                Data.NewRecipe("Apple Pie", r => { });
                Data.NewRecipe("Pork Chops", r => { });
                // The capitalized "PIE" matches part of "Apple Pie".
                Assert.Equal(new[] { "Apple Pie" }, Names(RecipeSearchDAO.SearchRecipes("PIE")));
            }
        }

        [Fact]
        public void AdvancedSearchAppliesEachOptionGiven()
        {
            using (new TestDatabase())
            {
                Recipe pie = Data.NewRecipe("Pie", r =>
                {
                    // An ingredient line with no unit.
                    r.Ingredients.Add(Data.Line("2", null, "Apple"));
                    r.Rating = 5;
                    // Pie's "20" and Stew's "2:00" are set so that a limit of 30 keeps Pie and
                    // leaves Stew out.
                    r.PrepTime = "20";
                    r.Difficulty = "Easy";
                    r.EnteredPrice = 8;
                });
                Recipe stew = Data.NewRecipe("Stew", r => { r.Rating = 3; r.PrepTime = "2:00"; r.Difficulty = "Hard"; r.EnteredPrice = 20; });
                Recipe salad = Data.NewRecipe("Salad", r => { });
                MealOfDay dinner = Data.NewMeal("Dinner", 1);
                // Stew is planned three days ago and Salad two days ahead.
                Assert.True(MealPlanDAO.AddRecipeToMealPlan(Data.Plan(dinner, DateTime.Today.AddDays(-3)), new PlannedRecipe { ID = stew.ID }));
                Assert.True(MealPlanDAO.AddRecipeToMealPlan(Data.Plan(dinner, DateTime.Today.AddDays(2)), new PlannedRecipe { ID = salad.ID }));

                // The first argument is an ingredient ID, and only Pie uses Apple.
                Assert.Equal(new[] { "Pie" }, Names(RecipeSearchDAO.SearchRecipes(pie.Ingredients[0].IngredientID, null, null, null, null, null, null)));
                Assert.Equal(new[] { "Stew" }, Names(RecipeSearchDAO.SearchRecipes(null, "CONV:3", null, null, null, null, null)));
                // The limit of 30 also leaves out Salad, which has no prep time.
                Assert.Equal(new[] { "Pie" }, Names(RecipeSearchDAO.SearchRecipes(null, null, 30, null, null, null, null)));
                // Planned within the last week leaves a recipe out; a plan still to come does not.
                Assert.Equal(new[] { "Pie", "Salad" }, Names(RecipeSearchDAO.SearchRecipes(null, null, null, 1, "week", null, null)));
                // The difficulty is given by Stew's own DifficultyID.
                Assert.Equal(new[] { "Stew" }, Names(RecipeSearchDAO.SearchRecipes(null, null, null, null, null, stew.DifficultyID, null)));
                // A price limit of 10 keeps Pie at 8 and drops Stew at 20 and Salad, which has no
                // price.
                Assert.Equal(new[] { "Pie" }, Names(RecipeSearchDAO.SearchRecipes(null, null, null, null, null, null, 10)));
                // With every option null, all three recipes come back.
                Assert.Equal(new[] { "Pie", "Salad", "Stew" }, Names(RecipeSearchDAO.SearchRecipes(null, null, null, null, null, null, null)));
            }
        }
    }
}

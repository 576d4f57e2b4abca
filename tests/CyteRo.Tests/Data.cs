using System;
using System.Data.SQLite;
using CyteRo.source.common.utility;
using CyteRo.source.common.beans;
using CyteRo.source.common.dao;
using CyteRo.source.mealplan.beans;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.dao;
using CyteRo.source.recipe.ingredients.dao;
using CyteRo.source.shopping.grocery.beans;
using CyteRo.source.shopping.grocery.dao;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// Rows made the way the pages make them, for the tests of the jobs built on them.
    /// </summary>
    static class Data
    {
        public static object Scalar(string sql, params object[] args)
        {
            return CommonDAO.LookupSingleValue(sql, args);
        }

        public static long Count(string table)
        {
            return (long)Scalar("select count(*) from " + table);
        }

        public static RecipeIngredient Line(string amount, string uom, string name)
        {
            return new RecipeIngredient { Amount = new Quantity(amount), Uom = uom, IngredientName = name };
        }

        /// <summary>
        /// A recipe as the home page starts one (CreateRecipe, then the editor loads and saves it).
        /// </summary>
        public static Recipe NewRecipe(string name, Action<Recipe> fill)
        {
            RecipeItem item = new RecipeItem(name);
            Assert.True(RecipeDAO.CreateRecipe(item));
            Recipe recipe = RecipeDAO.GetRecipe(item.ID);
            fill(recipe);
            Assert.True(RecipeDAO.SaveRecipe(recipe));
            return RecipeDAO.GetRecipe(item.ID);
        }

        public static void Execute(string sql, params object[] args)
        {
            using (SQLiteConnection conn = CommonUtility.GetConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
            {
                foreach (object arg in args)
                {
                    cmd.Parameters.Add(new SQLiteParameter { Value = arg });
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// MealDAO.SaveMeal binds the meal's WPF Color, and Color.ToString needs PresentationCore's
        /// module initializer, which fails under Mono: the row is written as that save leaves it,
        /// without a colour.
        /// </summary>
        public static Ingredient Saved(Ingredient ingredient)
        {
            Assert.True(IngredientDAO.SaveIngredient(ingredient));
            return ingredient;
        }

        public static GroceryStore Store(string name)
        {
            GroceryStore store = new GroceryStore { Name = name };
            Assert.True(GroceryStoreDAO.SaveGroceryStore(store));
            return store;
        }

        public static MealOfDay NewMeal(string name, int order)
        {
            MealOfDay meal = new MealOfDay { ID = "master:" + order, Name = name, Order = order };
            Execute("insert into meals (meal_id, meal_name, meal_order) values (?, ?, ?)", meal.ID, name, order);
            return meal;
        }

        public static PlannedMeal Plan(MealOfDay meal, DateTime date, double? servings = null)
        {
            return new PlannedMeal { MealID = meal.ID, DatePlanned = date, Servings = servings };
        }
    }
}

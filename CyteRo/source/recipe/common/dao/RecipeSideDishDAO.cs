/*
 * Loads and saves the side dishes of a recipe in SQLite. GetSideDishes reads every row for one
 * main recipe and joins in the side recipe or ingredient name and the unit text. Saving runs
 * inside the caller's transaction. SaveRecipeSideDishes first deletes every existing row for the
 * recipe. For each side dish it then resolves or creates the ingredient, recipe and unit IDs and
 * inserts a row with a new ID. Each step reports failure by returning false, and saving stops at
 * the first failure, leaving the transaction to the caller.
 */
using System;
using System.Text;
using CyteRo.source.common.utility;
using System.Data.SQLite;
using CyteRo.source.recipe.common.beans;
using System.Collections.ObjectModel;
using CyteRo.source.common.dao;
using CyteRo.source.recipe.ingredients.dao;

namespace CyteRo.source.recipe.common.dao
{
  internal class RecipeSideDishDAO
  {
    /// <summary>
    /// Every member is static, and the private constructor prevents instances.
    /// </summary>
    private RecipeSideDishDAO()
    {
    }

    //
    // Get one level below the given recipe.
    public static ObservableCollection<RecipeSideDish> GetSideDishes(String recipeID)
    {
      ObservableCollection<RecipeSideDish> recipeSideDishList = new ObservableCollection<RecipeSideDish>();

      // Any exception is logged and swallowed, and the caller then receives whatever rows were
      // read before it, possibly an empty list.
      try
      {
        using (SQLiteConnection sqlite_conn = CommonUtility.GetConnection())
        {
          StringBuilder sql = new StringBuilder();

          sql.Append("select rsd.recipe_side_dish_id recipe_side_dish_id, ");
          sql.Append("       rsd.main_recipe_id main_recipe_id, ");
          sql.Append("       rsd.side_recipe_id side_recipe_id, ");
          sql.Append("       rsd.side_ingredient_id side_ingredient_id, ");
          sql.Append("       r.recipe_name recipe_name, ");
          sql.Append("       i.ingredient_name ingredient_name, ");
          sql.Append("       rsd.amount_numerator amount_numerator, ");
          sql.Append("       rsd.amount_denominator amount_denominator, ");
          sql.Append("       rsd.uom_id uom_id, ");
          sql.Append("       u.uom uom ");
          sql.Append("from recipe_side_dishes rsd ");
          // Left outer joins keep a row even when its side recipe, ingredient or unit has no
          // match, leaving that name column null.
          sql.Append("left outer join recipes r on rsd.side_recipe_id = r.recipe_id ");
          sql.Append("left outer join ingredients i on rsd.side_ingredient_id = i.ingredient_id ");
          sql.Append("left outer join uoms u on rsd.uom_id = u.uom_id ");
          sql.Append("where rsd.main_recipe_id = @recipe_id ");

          using (SQLiteCommand sqlite_cmd = new SQLiteCommand(sql.ToString(), sqlite_conn))
          {
            sqlite_cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipeID));

            using (SQLiteCustomDataReader sqlite_datareader = new SQLiteCustomDataReader(sqlite_cmd))
            {
              while (sqlite_datareader.Read())
              {
                RecipeSideDish recipeSideDish = new RecipeSideDish();

                recipeSideDish.ID = sqlite_datareader.GetString("recipe_side_dish_id");
                recipeSideDish.MainRecipeID = sqlite_datareader.GetString("main_recipe_id");

                recipeSideDish.SideRecipeID = sqlite_datareader.GetString("side_recipe_id");
                recipeSideDish.SideIngredientID = sqlite_datareader.GetString("side_ingredient_id");

                // The kind flags come from whichever ID column is filled. If both are set, the
                // name is taken from the recipe. If neither is set, Name stays unset.
                recipeSideDish.IsRecipe = StringUtils.IsNotEmpty(recipeSideDish.SideRecipeID);
                recipeSideDish.IsIngredient = StringUtils.IsNotEmpty(recipeSideDish.SideIngredientID);

                if (recipeSideDish.IsRecipe)
                {
                  recipeSideDish.Name = sqlite_datareader.GetString("recipe_name");
                }
                else if (recipeSideDish.IsIngredient)
                {
                  recipeSideDish.Name = sqlite_datareader.GetString("ingredient_name");
                }

                // Both columns are read as nullable doubles, so a null column passes null into the
                // Quantity.
                recipeSideDish.Amount = new source.common.beans.Quantity(sqlite_datareader.GetNullableDouble("amount_numerator"), sqlite_datareader.GetNullableDouble("amount_denominator"));

                recipeSideDish.UomID = sqlite_datareader.GetString("uom_id");
                recipeSideDish.Uom = sqlite_datareader.GetString("uom");

                recipeSideDishList.Add(recipeSideDish);
              }
            }
          }
        }
      }
      catch(Exception ex)
      {
        LogUtility.ProcessError(ex);
      }

      return recipeSideDishList;
    }

    /// <summary>
    /// Deletes every side-dish row for this recipe's ID inside the given transaction. If the delete
    /// throws, it logs the error and returns false.
    /// </summary>
    private static bool ClearRecipeSideDishes(SQLiteTransaction trans, Recipe recipe)
    {
      try
      {
        StringBuilder sb = new StringBuilder();

        sb.Append("delete from recipe_side_dishes ");
        sb.Append("where main_recipe_id = @recipe_id");

        using (SQLiteCustomCommand sqlite_cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
        {
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@recipe_id", recipe.ID));

          sqlite_cmd.ExecuteNonQuery();
        }
      }
      catch (Exception ex)
      {
        LogUtility.ProcessError(ex);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Replaces the whole set of side dishes: clear, then insert each item in turn. If an item
    /// fails, it returns false immediately, and the earlier delete and inserts stay pending in the
    /// transaction.
    /// </summary>
    public static bool SaveRecipeSideDishes(SQLiteTransaction trans, Recipe recipe)
    {
      if (!ClearRecipeSideDishes(trans, recipe))
      {
        return false;
      }

      foreach (RecipeSideDish recipeSideDish in recipe.SideDishes)
      {
        // Each item is re-pointed at this recipe before saving, whatever MainRecipeID it held.
        recipeSideDish.MainRecipeID = recipe.ID;

        if (!SaveRecipeSideDish(trans, recipeSideDish))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Turns the display text into database IDs before the insert. Ingredients are looked up or
    /// created by name. Recipes are only looked up, and a missing one fails. The unit is looked up
    /// or created when Uom has text, and otherwise UomID is cleared. A dish with neither flag keeps
    /// its IDs.
    /// </summary>
    private static bool AutoCreateSideDishDependencies(SQLiteTransaction trans, RecipeSideDish recipeSideDish)
    {
      // IsIngredient is tested first, so a dish with both flags set is saved as an ingredient and
      // its recipe ID is nulled.
      if (recipeSideDish.IsIngredient)
      {
        recipeSideDish.SideRecipeID = null;
        recipeSideDish.SideIngredientID = IngredientDAO.LookupOrCreateIngredient(trans, recipeSideDish.Name);

        if (StringUtils.IsEmpty(recipeSideDish.SideIngredientID))
        {
          // Failures here are shown in a dialog rather than logged, and false stops the whole
          // save.
          DialogUtility.ShowError("Could not create side dish ingredient " + recipeSideDish.Name);
          return false;
        }
      }
      else if (recipeSideDish.IsRecipe)
      {
        recipeSideDish.SideIngredientID = null;
        recipeSideDish.SideRecipeID = RecipeDAO.LookupRecipe(trans, recipeSideDish.Name);

        if (StringUtils.IsEmpty(recipeSideDish.SideRecipeID))
        {
          DialogUtility.ShowError("Could not find side dish recipe " + recipeSideDish.Name);
          return false;
        }
      }

      if (StringUtils.IsNotEmpty(recipeSideDish.Uom))
      {
        recipeSideDish.UomID = CommonDAO.LookupOrCreateUom(trans, recipeSideDish.Uom);

        if (StringUtils.IsEmpty(recipeSideDish.UomID))
        {
          DialogUtility.ShowError("Could not create side dish uom " + recipeSideDish.Uom);
          return false;
        }
      }
      else
      {
        recipeSideDish.UomID = null;
      }

      return true;
    }

    private static bool SaveRecipeSideDish(SQLiteTransaction trans, RecipeSideDish recipeSideDish)
    {
      // Dependencies are resolved first, so no row is inserted when its ingredient, recipe or unit
      // could not be resolved.
      if (!AutoCreateSideDishDependencies(trans, recipeSideDish))
      {
        return false;
      }

      return InsertRecipeSideDish(trans, recipeSideDish);
    }

    /// <summary>
    /// Inserts one row under a fresh ID from CommonDAO.GetNewID. Only the IDs and the amount are
    /// stored, because GetSideDishes recovers the names and unit text through joins.
    /// </summary>
    private static bool InsertRecipeSideDish(SQLiteTransaction trans, RecipeSideDish recipeSideDish)
    {
      try
      {
        StringBuilder sb = new StringBuilder();

        sb.Append("insert into recipe_side_dishes ( ");
        sb.Append("     recipe_side_dish_id, main_recipe_id, side_recipe_id, side_ingredient_id, ");
        sb.Append("     amount_numerator, amount_denominator, uom_id) ");

        sb.Append("values (");
        sb.Append("     @recipe_side_dish_id, @main_recipe_id, @side_recipe_id, @side_ingredient_id, ");
        sb.Append("     @amount_numerator, @amount_denominator, @uom_id) ");

        String newID = CommonDAO.GetNewID(trans, "recipe_side_dishes", "recipe_side_dish_id");

        using (SQLiteCustomCommand sqlite_cmd = new SQLiteCustomCommand(sb.ToString(), trans.Connection, trans))
        {
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@recipe_side_dish_id", newID));
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@main_recipe_id", recipeSideDish.MainRecipeID));
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@side_recipe_id", recipeSideDish.SideRecipeID));
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@side_ingredient_id", recipeSideDish.SideIngredientID));
          // The amount is split into numerator-or-value and denominator, matching the two columns
          // that GetSideDishes reads back.
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@amount_numerator", recipeSideDish.Amount.NumeratorOrValue));
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@amount_denominator", recipeSideDish.Amount.Denominator));
          sqlite_cmd.Parameters.Add(new SQLiteParameter("@uom_id", recipeSideDish.UomID));

          sqlite_cmd.ExecuteNonQuery();

          // The new ID is assigned only after the insert succeeds, so an insert that throws leaves
          // the object's previous ID in place.
          recipeSideDish.ID = newID;
        }
      }
      catch (Exception ex)
      {
        LogUtility.ProcessError(ex);
        return false;
      }

      return true;
    }
  }
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Text;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;
using CyteRo.source.recipe.common.beans;
using CyteRo.source.recipe.common.enums;
using CyteRo.source.recipe.search.beans;

namespace CyteRo.source.recipe.search.dao
{
    /// <summary>
    /// The home page's recipe search, by name or by the advanced options.
    /// </summary>
    class RecipeSearchDAO
    {
        private RecipeSearchDAO()
        {
        }

        /// <summary>
        /// The units of the "not made in the last" option; the value names the unit for
        /// SearchRecipes.
        /// </summary>
        public static ObservableCollection<SelectItem<string>> GetLastMadeUoms()
        {
            ObservableCollection<SelectItem<string>> uoms = new ObservableCollection<SelectItem<string>>();
            uoms.Add(new SelectItem<string>("day", "days"));
            uoms.Add(new SelectItem<string>("week", "weeks"));
            uoms.Add(new SelectItem<string>("month", "months"));
            return uoms;
        }

        /// <summary>
        /// Recipes whose name contains the text, ignoring case.
        /// </summary>
        public static ObservableCollection<RecipeSearchResult> SearchRecipes(String text)
        {
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            parameters.Add(new SQLiteParameter("@text", "%" + text + "%"));
            return SearchRecipes("and r.recipe_name like @text ", parameters);
        }

        /// <summary>
        /// Recipes meeting every option given; a null option is not applied. Prep time and cost
        /// are upper limits, so recipes without one are left out when it is asked for. "Not made
        /// in the last" number and unit leave out recipes planned after that many days, weeks or
        /// months ago, up to today.
        /// </summary>
        public static ObservableCollection<RecipeSearchResult> SearchRecipes(String ingredientID, String ratingID, int? prepTimeMinutes,
            int? lastMadeNumberAgo, String lastMadeUomID, String difficultyID, double? estimatedCost)
        {
            StringBuilder sql = new StringBuilder();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();

            if (ingredientID != null)
            {
                sql.Append("and exists (select 1 from recipe_ingredients ri where ri.recipe_id = r.recipe_id and ri.ingredient_id = @ingredient_id) ");
                parameters.Add(new SQLiteParameter("@ingredient_id", ingredientID));
            }
            if (ratingID != null)
            {
                // Rating folders carry 'CONV:' and the rating, as in RecipeDAO.
                sql.Append("and 'CONV:' || r.rating = @rating_id ");
                parameters.Add(new SQLiteParameter("@rating_id", ratingID));
            }
            if (prepTimeMinutes.HasValue)
            {
                sql.Append("and " + RecipeViewMode.PrepTime.RecipeFilterColumnName() + " <= @prep_time ");
                parameters.Add(new SQLiteParameter("@prep_time", prepTimeMinutes));
            }
            if (lastMadeNumberAgo.HasValue)
            {
                DateTime today = DateTime.Today;
                DateTime lastMadeDate = "month".Equals(lastMadeUomID) ? today.AddMonths(-lastMadeNumberAgo.Value)
                    : today.AddDays(-lastMadeNumberAgo.Value * ("week".Equals(lastMadeUomID) ? 7 : 1));
                sql.Append("and not exists (select 1 from planned_recipes pr ");
                sql.Append("                inner join planned_meals pm on pm.meal_plan_id = pr.meal_plan_id ");
                sql.Append("                where pr.recipe_id = r.recipe_id ");
                sql.Append("                  and date(pm.plan_date) > date(@last_made_date) ");
                sql.Append("                  and date(pm.plan_date) <= date(@today)) ");
                parameters.Add(new SQLiteParameter("@last_made_date", lastMadeDate));
                parameters.Add(new SQLiteParameter("@today", today));
            }
            if (difficultyID != null)
            {
                sql.Append("and r.difficulty_id = @difficulty_id ");
                parameters.Add(new SQLiteParameter("@difficulty_id", difficultyID));
            }
            if (estimatedCost.HasValue)
            {
                sql.Append("and " + RecipeViewMode.Price.RecipeFilterColumnName() + " <= @estimated_cost ");
                parameters.Add(new SQLiteParameter("@estimated_cost", estimatedCost));
            }

            return SearchRecipes(sql.ToString(), parameters);
        }

        /// <summary>
        /// Errors are logged and give the results read so far.
        /// </summary>
        private static ObservableCollection<RecipeSearchResult> SearchRecipes(String conditions, List<SQLiteParameter> parameters)
        {
            ObservableCollection<RecipeSearchResult> results = new ObservableCollection<RecipeSearchResult>();

            try
            {
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                {
                    StringBuilder sql = new StringBuilder();
                    sql.Append("select r.recipe_id recipe_id, r.recipe_name recipe_name ");
                    sql.Append("from recipes r ");
                    sql.Append("where 1 = 1 ");
                    sql.Append(conditions);
                    sql.Append("order by lower(r.recipe_name) ");

                    using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn))
                    {
                        cmd.Parameters.AddRange(parameters.ToArray());

                        using (SQLiteCustomDataReader rdr = new SQLiteCustomDataReader(cmd))
                        {
                            while (rdr.Read())
                            {
                                RecipeSearchResult result = new RecipeSearchResult();
                                result.Recipe = new Recipe();
                                result.Recipe.ID = rdr.GetString("recipe_id");
                                result.Recipe.Name = rdr.GetString("recipe_name");
                                results.Add(result);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtility.ProcessError(ex);
            }

            return results;
        }
    }
}

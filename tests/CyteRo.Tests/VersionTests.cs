/*
 * Checks the file version step that runs when a database opens. A new database made from the
 * template passes without being moved or upgraded. A hand-built version 7 file passes after the
 * private upgrade step runs on it. The version 7 script creates the older tables and a view
 * without department_name, and puts one list entry in them, so the test can check that the data
 * survives the upgrade.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using CyteRo.source.common.utility;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// Each test makes its own TestDatabase, which is the open database through the settings for
    /// the length of the test.
    /// </summary>
    public class VersionTests
    {
        /// <summary>
        /// The tables and columns that the step from 7 reads, and the view that the step from 6 made.
        /// </summary>
        private const string Version7 =
            "create table saved_shopping_lists (shopping_list_id); create table recipe_authors (author_id, author_name);"
            + "create table recipe_categories (category_id, category_name, parent_category_id, category_order);"
            + "create table recipe_difficulties (difficulty_id, difficulty_name, difficulty_order);"
            + "create table recipe_sources (source_id, source_name, parent_source_id, source_order);"
            + "create table restaurants (restaurant_id, restaurant_name, category_id); create table departments (department_id, department_name);"
            + "create table events (event_id, event_text, start_date, end_date);"
            + "create table ingredients (ingredient_id, ingredient_name, non_purchased, stocked, department_id);"
            + "create table grocery_stores (store_id, store_name, preference_order); create table yield_uoms (yield_uom_id, yield_uom);"
            + "create table uoms (uom_id, uom, displayed, uom_class, qty_in_primary_uom, conversion_factor);"
            + "create table purchasing_uoms (purchasing_uom_id, ingredient_id, scale_qty_numerator, scale_qty_denominator, scale_uom_id, uom_id, type, default_price);"
            + "create table recipes (recipe_id, recipe_name, yield, yield_uom_id, servings, category_id, source_id, source_page, author_id, notes, photo,"
            + " rating, prep_time_hrs, prep_time_min, difficulty_id, entered_price, calculated_price);"
            + "create table remind_me_items (remind_me_id, ingredient_id, item_name, department_id, default_price);"
            + "create table grocery_department_order (store_id, department_id, department_order, hidden);"
            + "create table grocery_shopping_preferences (grocery_ingredient_preference_id, ingredient_id, purchasing_uom_id, remind_me_id, preferred_store_id, less_preferred_store_id);"
            + "create table grocery_store_pricing (pricing_id, store_id, purchasing_uom_id, remind_me_id, price);"
            + "create table meals (meal_id, meal_name, meal_order, display_color); create table planned_meals (meal_plan_id, plan_date, meal_id, servings, note);"
            + "create table planned_non_recipe_food (planned_ingredient_id, meal_plan_id, ingredient_id, amount_numerator, amount_denominator, uom_id);"
            + "create table planned_recipes (planned_recipe_id, meal_plan_id, recipe_id);"
            + "create table planned_restaurants (planned_restaurant_id, meal_plan_id, restaurant_id);"
            + "create table purchasing_conversions (purchasing_conversion_id, ingredient_id, scale_qty_numerator, scale_qty_denominator, scale_uom_id, uom_id,"
            + " purchasing_uom_id, qty_in_purchase, bottomless);"
            + "create table recipe_ingredients (recipe_ingredient_id, recipe_id, ingredient_id, amount_numerator, amount_denominator, uom_id,"
            + " scale_qty_numerator, scale_qty_denominator, scale_uom_id, preparation, ingredient_order);"
            + "create table recipe_instructions (recipe_instruction_id, recipe_id, instruction_text, instruction_order);"
            + "create table recipe_prep_time_ranges (prep_time_range_id, prep_time_range_name, prep_time_range_low, prep_time_range_high, prep_time_range_order);"
            + "create table recipe_price_ranges (price_range_id, price_range_name, price_range_low, price_range_high, price_range_order);"
            + "create table recipe_ratings (rating_id, rating_name, rating_order);"
            + "create table recipe_side_dishes (recipe_side_dish_id, main_recipe_id, side_recipe_id, side_ingredient_id, amount_numerator, amount_denominator, uom_id);"
            + "create table sequences (device_table, last_value_used); create table sync_processed_files (device_id, filename);"
            + "create table shopping_lists (shopping_list_id, store_name, store_id, is_grocery);"
            + "create table shopping_list_entries (entry_id, shopping_list_id, title, completed, entry_order, department_name, department_id);"
            + "create view shopping_list_entries_v1 as select sle.title title, sl.store_name store_name"
            + " from shopping_list_entries sle inner join shopping_lists sl on sle.shopping_list_id = sl.shopping_list_id;"
            + "insert into shopping_lists values ('L1', 'Corner Shop', 1, 0); insert into shopping_list_entries values ('E1', 'L1', 'Milk', 0, 1, 'Dairy', 3);"
            + "PRAGMA user_version = 7;";

        [Fact]
        public void NewDatabaseIsAtTheVersionThisBuildOpens()
        {
            using (var db = new TestDatabase())
            {
                string path = db.FilePath;
                // The path is passed by ref, so the method could point the caller at another file.
                // Comparing it afterwards shows that a current file is left where it is.
                Assert.True(VersionUtility.CheckAndMaybeUpgradeFileVersion(ref path, null));
                Assert.Equal(db.FilePath, path);
            }
        }

        [Fact]
        public void AFileAtVersion7IsUpgradedAndOpens()
        {
            using (var db = new TestDatabase())
            {
                // The template copy is deleted so that the script below makes the file from
                // nothing, still at the path the settings name as open.
                File.Delete(db.FilePath);
                // With no file at the path, opening the connection creates an empty database
                // there.
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + db.FilePath + ";Version=3"))
                {
                    conn.Open();
                    new SQLiteCommand(Version7, conn).ExecuteNonQuery();
                }

                // The start's upgrade after the user says Yes, then its check again as the file opens.
                MethodInfo upgrade = typeof(VersionUtility).GetMethod("UpgradeFileToCurrentVersion", BindingFlags.NonPublic | BindingFlags.Static);
                // The upgrade is private, so it is called by reflection with the file path alone,
                // and it returns true on success.
                Assert.True((bool)upgrade.Invoke(null, new object[] { db.FilePath }));
                // Copied into a local because the check takes the path by ref.
                string path = db.FilePath;
                // Once the file is upgraded, the check at open time must pass without asking for a
                // further upgrade.
                Assert.True(VersionUtility.CheckAndMaybeUpgradeFileVersion(ref path, null));

                // SQLite returns integers as long, so the version is cast to long. A boxed int
                // would not equal the value read back.
                Assert.Equal((long)VersionUtility.APP_VERSION, Data.Scalar("PRAGMA user_version"));
                // The view at version 7 had no department_name, so reading it through the view
                // shows that the upgrade rebuilt the view and kept the Corner Shop entry.
                Assert.Equal("Milk|Corner Shop|Dairy", Data.Scalar("select title || '|' || store_name || '|' || department_name from shopping_list_entries_v1"));
            }
        }
    }
}

-- Schema of a new CyteRo database file at VersionUtility.APP_VERSION 16.
-- Each table is the end state of VersionUtility's upgrade steps (keys are text ids issued by
-- CommonDAO.GetNewID as "<device id>:<n>"); template.db is built from this script with
-- sqlite3 template.db < template.sql

BEGIN TRANSACTION;

CREATE TABLE [recipe_authors] (
    [author_id] TEXT NOT NULL PRIMARY KEY,
    [author_name] VARCHAR2(200));

CREATE TABLE [recipe_categories] (
    [category_id] TEXT NOT NULL PRIMARY KEY,
    [category_name] VARCHAR2(100) NOT NULL,
    [parent_category_id] TEXT REFERENCES [recipe_categories]([category_id]),
    [category_order] SMALLINT);

CREATE TABLE [recipe_difficulties] (
    [difficulty_id] TEXT NOT NULL PRIMARY KEY,
    [difficulty_name] VARCHAR2(50) NOT NULL,
    [difficulty_order] SMALLINT);

CREATE TABLE [recipe_sources] (
    [source_id] TEXT NOT NULL PRIMARY KEY,
    [source_name] VARCHAR2(200),
    [parent_source_id] TEXT REFERENCES [recipe_sources]([source_id]),
    [source_order] SMALLINT);

CREATE TABLE [restaurants] (
    [restaurant_id] TEXT NOT NULL PRIMARY KEY,
    [restaurant_name] VARCHAR(100) NOT NULL,
    [category_id] TEXT);

CREATE TABLE [departments] (
    [department_id] TEXT NOT NULL PRIMARY KEY,
    [department_name] VARCHAR(100) NOT NULL,
    [shopping_list_id] TEXT REFERENCES [shopping_lists]([shopping_list_id]));

CREATE TABLE [ingredients] (
    [ingredient_id] TEXT NOT NULL PRIMARY KEY,
    [ingredient_name] VARCHAR(100),
    [non_purchased] BOOLEAN,
    [stocked] BOOLEAN,
    [department_id] TEXT REFERENCES [departments]([department_id]));

CREATE TABLE [grocery_stores] (
    [store_id] TEXT NOT NULL PRIMARY KEY,
    [store_name] VARCHAR(100) NOT NULL,
    [preference_order] SMALLINT);

CREATE TABLE [uoms] (
    [uom_id] TEXT NOT NULL PRIMARY KEY,
    [uom] VARCHAR(25) NOT NULL UNIQUE,
    [displayed] BOOLEAN,
    [uom_class] VARCHAR(20),
    [qty_in_primary_uom] DOUBLE,
    [conversion_factor] DOUBLE);

CREATE TABLE [yield_uoms] (
    [yield_uom_id] TEXT NOT NULL PRIMARY KEY,
    [yield_uom] VARCHAR(25) NOT NULL UNIQUE);

CREATE TABLE [purchasing_uoms] (
    [purchasing_uom_id] TEXT NOT NULL PRIMARY KEY,
    [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]),
    [scale_qty_numerator] DOUBLE,
    [scale_qty_denominator] DOUBLE,
    [scale_uom_id] TEXT REFERENCES [uoms]([uom_id]),
    [uom_id] TEXT REFERENCES [uoms]([uom_id]),
    [type] VARCHAR(100) NOT NULL,
    [default_price] DOUBLE);

CREATE TABLE [recipes] (
    [recipe_id] TEXT NOT NULL PRIMARY KEY,
    [recipe_name] VARCHAR(100) NOT NULL,
    [yield] DOUBLE,
    [yield_uom_id] TEXT REFERENCES [yield_uoms]([yield_uom_id]),
    [servings] DOUBLE,
    [category_id] TEXT REFERENCES [recipe_categories]([category_id]),
    [source_id] TEXT REFERENCES [recipe_sources]([source_id]),
    [source_page] VARCHAR2(10),
    [author_id] TEXT REFERENCES [recipe_authors]([author_id]),
    [notes] TEXT,
    [photo] BLOB,
    [rating] SMALLINT,
    [prep_time_hrs] DOUBLE,
    [prep_time_min] DOUBLE,
    [difficulty_id] TEXT REFERENCES [recipe_difficulties]([difficulty_id]),
    [entered_price] DOUBLE,
    [calculated_price] DOUBLE,
    [url] TEXT,
    [description] TEXT,
    [cook_time_hrs] double,
    [cook_time_min] double,
    [total_time_hrs] double,
    [total_time_min] double,
    [nutrition] TEXT);

CREATE TABLE [remind_me_items] (
    [remind_me_id] TEXT NOT NULL PRIMARY KEY,
    [ingredient_id] TEXT REFERENCES [ingredients]([ingredient_id]),
    [item_name] VARCHAR(100),
    [department_id] TEXT REFERENCES [departments]([department_id]),
    [default_price] DOUBLE);

CREATE TABLE [grocery_department_order] (
    [store_id] TEXT NOT NULL REFERENCES [grocery_stores]([store_id]),
    [department_id] TEXT NOT NULL REFERENCES [departments]([department_id]),
    [department_order] SMALLINT NOT NULL,
    [hidden] BOOLEAN);

CREATE TABLE [grocery_shopping_preferences] (
    [grocery_ingredient_preference_id] TEXT NOT NULL PRIMARY KEY,
    [ingredient_id] TEXT REFERENCES [ingredients]([ingredient_id]),
    [purchasing_uom_id] TEXT REFERENCES [purchasing_uoms]([purchasing_uom_id]),
    [remind_me_id] TEXT REFERENCES [remind_me_items]([remind_me_id]),
    [preferred_store_id] TEXT REFERENCES [grocery_stores]([store_id]),
    [less_preferred_store_id] TEXT REFERENCES [grocery_stores]([store_id]));

CREATE TABLE [grocery_store_pricing] (
    [pricing_id] TEXT NOT NULL PRIMARY KEY,
    [store_id] TEXT NOT NULL REFERENCES [grocery_stores]([store_id]),
    [purchasing_uom_id] TEXT REFERENCES [purchasing_uoms]([purchasing_uom_id]),
    [remind_me_id] TEXT REFERENCES [remind_me_items]([remind_me_id]),
    [price] DOUBLE);

CREATE TABLE [meals] (
    [meal_id] TEXT NOT NULL PRIMARY KEY,
    [meal_name] VARCHAR(50) NOT NULL,
    [meal_order] SMALLINT UNIQUE,
    [display_color] VARCHAR2(150));

CREATE TABLE [planned_meals] (
    [meal_plan_id] TEXT NOT NULL PRIMARY KEY,
    [plan_date] DATE NOT NULL,
    [meal_id] TEXT NOT NULL REFERENCES [meals]([meal_id]),
    [servings] DOUBLE,
    [note] VARCHAR2(100),
    [external_calendar_event_id] TEXT);

CREATE TABLE [planned_non_recipe_food] (
    [planned_ingredient_id] TEXT NOT NULL PRIMARY KEY,
    [meal_plan_id] TEXT NOT NULL REFERENCES [planned_meals]([meal_plan_id]),
    [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]),
    [amount_numerator] DOUBLE,
    [amount_denominator] DOUBLE,
    [uom_id] TEXT REFERENCES [uoms]([uom_id]));

CREATE TABLE [planned_recipes] (
    [planned_recipe_id] TEXT NOT NULL PRIMARY KEY,
    [meal_plan_id] TEXT NOT NULL REFERENCES [planned_meals]([meal_plan_id]),
    [recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]));

CREATE TABLE [planned_restaurants] (
    [planned_restaurant_id] TEXT NOT NULL PRIMARY KEY,
    [meal_plan_id] TEXT NOT NULL REFERENCES [planned_meals]([meal_plan_id]),
    [restaurant_id] TEXT NOT NULL REFERENCES [restaurants]([restaurant_id]));

CREATE TABLE [purchasing_conversions] (
    [purchasing_conversion_id] TEXT NOT NULL PRIMARY KEY,
    [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]),
    [scale_qty_numerator] DOUBLE,
    [scale_qty_denominator] DOUBLE,
    [scale_uom_id] TEXT REFERENCES [uoms]([uom_id]),
    [uom_id] TEXT REFERENCES [uoms]([uom_id]),
    [purchasing_uom_id] TEXT NOT NULL REFERENCES [purchasing_uoms]([purchasing_uom_id]),
    [qty_in_purchase] DOUBLE,
    [bottomless] BOOLEAN);

CREATE TABLE [recipe_ingredients] (
    [recipe_ingredient_id] TEXT NOT NULL PRIMARY KEY,
    [recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]),
    [ingredient_id] TEXT NOT NULL REFERENCES [ingredients]([ingredient_id]),
    [amount_numerator] DOUBLE,
    [amount_denominator] DOUBLE,
    [uom_id] TEXT REFERENCES [uoms]([uom_id]),
    [scale_qty_numerator] DOUBLE,
    [scale_qty_denominator] DOUBLE,
    [scale_uom_id] TEXT REFERENCES [uoms]([uom_id]),
    [preparation] VARCHAR(100),
    [ingredient_order] INTEGER);

CREATE TABLE [recipe_instructions] (
    [recipe_instruction_id] TEXT NOT NULL PRIMARY KEY,
    [recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]),
    [instruction_text] TEXT,
    [instruction_order] SMALLINT);

CREATE TABLE [recipe_prep_time_ranges] (
    [prep_time_range_id] TEXT NOT NULL PRIMARY KEY,
    [prep_time_range_name] VARCHAR(50),
    [prep_time_range_low] INTEGER,
    [prep_time_range_high] INTEGER,
    [prep_time_range_order] SMALLINT);

CREATE TABLE [recipe_price_ranges] (
    [price_range_id] TEXT NOT NULL PRIMARY KEY,
    [price_range_name] VARCHAR(50),
    [price_range_low] INTEGER,
    [price_range_high] INTEGER,
    [price_range_order] SMALLINT);

CREATE TABLE [recipe_ratings] (
    [rating_id] TEXT NOT NULL PRIMARY KEY,
    [rating_name] VARCHAR(100),
    [rating_order] SMALLINT);

CREATE TABLE [recipe_side_dishes] (
    [recipe_side_dish_id] TEXT NOT NULL PRIMARY KEY,
    [main_recipe_id] TEXT NOT NULL REFERENCES [recipes]([recipe_id]),
    [side_recipe_id] TEXT REFERENCES [recipes]([recipe_id]),
    [side_ingredient_id] TEXT REFERENCES [ingredients]([ingredient_id]),
    [amount_numerator] DOUBLE,
    [amount_denominator] DOUBLE,
    [uom_id] TEXT REFERENCES [uoms]([uom_id]));

CREATE TABLE [shopping_lists] (
    [shopping_list_id] TEXT NOT NULL PRIMARY KEY,
    [store_name] text,
    [store_id] TEXT REFERENCES [grocery_stores]([store_id]),
    [is_grocery] BOOLEAN);

CREATE TABLE [shopping_list_entries] (
    [entry_id] text NOT NULL PRIMARY KEY,
    [shopping_list_id] text NOT NULL REFERENCES [shopping_lists]([shopping_list_id]),
    [title] text not null,
    [completed] integer,
    [entry_order] integer,
    [department_name] text,
    [department_id] TEXT REFERENCES [departments]([department_id]),
    [date_added] DATE,
    [added_by_device] TEXT,
    [date_completed] DATE,
    [completed_by_device] TEXT);

CREATE TABLE [shopping_list_recipes] (
    [shopping_list_recipe_id] text NOT NULL PRIMARY KEY,
    [recipe_id] text not null REFERENCES [recipes]([recipe_id]),
    [date_planned] date not null);

CREATE TABLE [shopping_list_entry_recipe_ingredients] (
    [entry_source_recipe_id] text NOT NULL PRIMARY KEY,
    [entry_id] text NOT NULL REFERENCES [shopping_list_entries]([entry_id]),
    [recipe_ingredient_id] TEXT NOT NULL REFERENCES [recipe_ingredients]([recipe_ingredient_id]),
    [plan_date] date NOT NULL,
    [orig_recipe_qty_numerator] DOUBLE,
    [orig_recipe_qty_denominator] DOUBLE);

CREATE TABLE [shopping_list_entry_remind_me_items] (
    [entry_source_remind_me_id] text NOT NULL PRIMARY KEY,
    [entry_id] text NOT NULL REFERENCES [shopping_list_entries]([entry_id]),
    [remind_me_id] text NOT NULL REFERENCES [remind_me_items]([remind_me_id]));

CREATE TABLE [sequences] (
    [device_table] text NOT NULL PRIMARY KEY,
    [last_value_used] INTEGER NOT NULL);

CREATE TABLE [sync_processed_files] (
    [device_id] text NOT NULL,
    [filename] text NOT NULL,
    [status] VARCHAR2(50));

CREATE TABLE [sync_devices] (
    [device_id] text NOT NULL PRIMARY KEY,
    [device_type] text,
    [device_name] text);

CREATE TABLE [calendars] (
    [calendar_id] text NOT NULL PRIMARY KEY,
    [calendar_name] text NOT NULL,
    [external_calendar_id] text,
    [show_events] TEXT);

CREATE TABLE [calendar_events] (
    [event_id] TEXT NOT NULL PRIMARY KEY,
    [event_text] TEXT,
    [start_date] DATE  NOT NULL,
    [end_date] DATE  NOT NULL,
    [calendar_id] TEXT REFERENCES [calendars]([calendar_id]),
    [external_event_id] TEXT);

CREATE TABLE [settings] (
    [setting_name] text NOT NULL,
    [setting_value] text);

-- As VersionUtility's step 15 re-creates it.
CREATE VIEW [shopping_list_entries_v1] AS
select sle.entry_id entry_id,
        sle.shopping_list_id shopping_list_id,
        sle.title title,
        sle.completed completed,
        sle.entry_order entry_order,
        sle.department_name department_name,
        sle.department_id department_id,
        sle.date_added date_added,
        adder.device_name added_by_device_name,
        sle.date_completed date_completed,
        completer.device_name completed_by_device_name,
        sl.store_name store_name,
        sl.is_grocery is_grocery
from shopping_list_entries sle
inner join shopping_lists sl on sle.shopping_list_id = sl.shopping_list_id
left outer join sync_devices adder on sle.added_by_device = adder.device_id
left outer join sync_devices completer on sle.completed_by_device = completer.device_id;

-- Read by ShoppingListDAO (alias riv); no upgrade step creates it, so it predates version 2.
CREATE VIEW [recipe_ingredients_v] AS
select ri.recipe_ingredient_id recipe_ingredient_id,
        ri.recipe_id recipe_id,
        ri.ingredient_id ingredient_id,
        i.ingredient_name ingredient_name,
        i.stocked ingredient_stocked,
        i.non_purchased ingredient_non_purchased,
        i.department_id department_id,
        ri.amount_numerator amount_numerator,
        ri.amount_denominator amount_denominator,
        ri.uom_id uom_id,
        u.uom uom,
        ri.scale_qty_numerator scale_qty_numerator,
        ri.scale_qty_denominator scale_qty_denominator,
        ri.scale_uom_id scale_uom_id,
        su.uom scale_uom
from recipe_ingredients ri
inner join ingredients i on ri.ingredient_id = i.ingredient_id
left outer join uoms u on ri.uom_id = u.uom_id
left outer join uoms su on ri.scale_uom_id = su.uom_id;

-- Price ranges: the rows VersionUtility's step 5 inserts, with the 'CONV:' ids step 7 gives them.
insert into recipe_price_ranges (price_range_id, price_range_name, price_range_low, price_range_high, price_range_order)
values ('CONV:1', 'Cheap', 0, 10, 1);
insert into recipe_price_ranges (price_range_id, price_range_name, price_range_low, price_range_high, price_range_order)
values ('CONV:2', 'Medium', 11, 20, 2);
insert into recipe_price_ranges (price_range_id, price_range_name, price_range_low, price_range_high, price_range_order)
values ('CONV:3', 'Expensive', 21, 10000, 3);

-- Prep time ranges (minutes): step 3 sets the lower bounds of ranges 2, 3 and 4 to 16, 31 and 46;
-- each range ends one below the next one's start and the last is open-ended, as with the price ranges.
insert into recipe_prep_time_ranges (prep_time_range_id, prep_time_range_name, prep_time_range_low, prep_time_range_high, prep_time_range_order)
values ('CONV:1', '0 - 15 minutes', 0, 15, 1);
insert into recipe_prep_time_ranges (prep_time_range_id, prep_time_range_name, prep_time_range_low, prep_time_range_high, prep_time_range_order)
values ('CONV:2', '16 - 30 minutes', 16, 30, 2);
insert into recipe_prep_time_ranges (prep_time_range_id, prep_time_range_name, prep_time_range_low, prep_time_range_high, prep_time_range_order)
values ('CONV:3', '31 - 45 minutes', 31, 45, 3);
insert into recipe_prep_time_ranges (prep_time_range_id, prep_time_range_name, prep_time_range_low, prep_time_range_high, prep_time_range_order)
values ('CONV:4', 'Over 45 minutes', 46, 10000, 4);

-- Ratings cannot be edited in the program; RecipeDAO matches a rating folder's id against
-- 'CONV:' || recipes.rating, so the id of the rating n is 'CONV:n'.
insert into recipe_ratings (rating_id, rating_name, rating_order) values ('CONV:1', '1 Star', 1);
insert into recipe_ratings (rating_id, rating_name, rating_order) values ('CONV:2', '2 Stars', 2);
insert into recipe_ratings (rating_id, rating_name, rating_order) values ('CONV:3', '3 Stars', 3);
insert into recipe_ratings (rating_id, rating_name, rating_order) values ('CONV:4', '4 Stars', 4);
insert into recipe_ratings (rating_id, rating_name, rating_order) values ('CONV:5', '5 Stars', 5);

COMMIT;

PRAGMA user_version = 16;

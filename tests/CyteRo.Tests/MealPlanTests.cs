/*
 * Checks the meal-planning DAOs against a fresh database in each test. Each test opens a
 * TestDatabase and builds meals of the day, recipes, ingredients and restaurants through the Data
 * helpers. It then drives MealPlanDAO, MealDAO, RestaurantDAO and CalendarDAO and checks what they
 * read back and which row counts remain. The tests share only the static Day, so every date is
 * relative to the day the run happens and no fixed calendar date is assumed.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using System.Linq;
using CyteRo.source.common.beans;
using CyteRo.source.common.utility;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.events.beans;
using CyteRo.source.mealplan.events.dao;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// The home page's calendar of planned meals, the meal editor, restaurants and calendar events.
    /// Meals of the day are made by Data.NewMeal: MealDAO's saves bind a WPF Color, which cannot
    /// be written under Mono.
    /// </summary>
    public class MealPlanTests
    {
        /// <summary>
        /// Set once when the class is first used, so a run that crosses midnight keeps one date and
        /// the ranges within a test stay consistent with each other.
        /// </summary>
        private static readonly DateTime Day = DateTime.Today;

        [Fact]
        public void RecipesFoodAndRestaurantsArePlannedMovedAndReadByDateRange()
        {
            // Every DAO call below runs while this TestDatabase is alive, and each test makes its
            // own, so rows and counts start from what the test itself adds.
            using (new TestDatabase())
            {
                // The second argument orders the meals: Lunch at 1 comes before Dinner at 2.
                MealOfDay lunch = Data.NewMeal("Lunch", 1);
                MealOfDay dinner = Data.NewMeal("Dinner", 2);
                string chili = Data.NewRecipe("Chili", r => { }).ID;
                // Data.Plan's third argument is the servings: 4 here is read back as Servings 4.0
                // below.
                Assert.True(MealPlanDAO.AddRecipeToMealPlan(Data.Plan(dinner, Day, 4), new PlannedRecipe { ID = chili }));
                // The food is planned for the same meal and date as the recipe, so both end up in
                // one planned meal; "2" with "each" reads back as "2 each".
                Assert.True(MealPlanDAO.AddNonRecipeFoodToMealPlan(Data.Plan(dinner, Day), new PlannedNonRecipeFood { IngredientID = Data.Saved(new Ingredient { Name = "Apple" }).ID, Amount = "2", Uom = "each" }));
                // Planned for tomorrow, so it is the second entry of the range Day to Day+1.
                Assert.True(MealPlanDAO.AddRestaurantToMealPlan(Data.Plan(lunch, Day.AddDays(1)), new Restaurant { ID = RestaurantDAO.CreateRestaurant("Luigi's") }));

                // The range includes its last day: the restaurant on Day+1 is returned.
                ObservableCollection<PlannedMeal> plan = MealPlanDAO.GetPlannedMeals(Day, Day.AddDays(1));
                // The food joins the meal the recipe made on that date (the home page's calendar text).
                Assert.Equal(new[] { "Apple\nChili", "Luigi's" }, plan.Select(m => m.CalendarText));
                Assert.Equal(new object[] { 4.0, "2 each", Day.AddDays(1) },
                    new object[] { plan[0].Servings, plan[0].NonRecipeFood[0].Amount.FormattedValue + " " + plan[0].NonRecipeFood[0].Uom, plan[1].DatePlanned });

                // Moving the restaurant a week out takes it outside Day to Day+1, so one planned
                // meal is left in range.
                Assert.True(MealPlanDAO.UpdateMealPlanDate(plan[1].ID, Day.AddDays(7)));
                Assert.Single(MealPlanDAO.GetPlannedMeals(Day, Day.AddDays(1)));
                // Deleting the recipe-and-food meal also removes its recipe and food rows, which
                // leaves one planned meal (the moved restaurant), no planned recipes or food, and
                // one planned restaurant.
                Assert.True(MealPlanDAO.DeleteMealPlan(plan[0].ID));
                Assert.Equal(new long[] { 1, 0, 0, 1 }, new[] { "planned_meals", "planned_recipes", "planned_non_recipe_food", "planned_restaurants" }.Select(Data.Count));
            }
        }

        [Fact]
        public void TheDayEditorShowsEveryMealAndSavingReplacesTheDay()
        {
            using (new TestDatabase())
            {
                // Lunch has nothing planned but the editor still lists it, first by its number 1.
                MealOfDay lunch = Data.NewMeal("Lunch", 1);
                MealOfDay dinner = Data.NewMeal("Dinner", 2);
                Assert.True(MealPlanDAO.AddRecipeToMealPlan(Data.Plan(dinner, Day), new PlannedRecipe { ID = Data.NewRecipe("Chili", r => { }).ID }));
                // The editor lists Apple before Chili, so RemoveAt(1) below drops the recipe.
                Assert.True(MealPlanDAO.AddNonRecipeFoodToMealPlan(Data.Plan(dinner, Day), new PlannedNonRecipeFood { IngredientID = Data.Saved(new Ingredient { Name = "Apple" }).ID }));

                ObservableCollection<MealPlanMeal> day = MealPlanDAO.GetEditorMealPlan(Day);
                Assert.Equal(new[] { "Lunch:", "Dinner:Apple,Chili" }, day.Select(m => m.Name + ":" + string.Join(",", m.Components.Select(c => c.ComponentText))));

                // The returned collection is edited in place and then saved whole for the date.
                day[0].Note = "Leftovers";
                day[1].Components.RemoveAt(1);
                // Saving replaces the day's stored plan: Lunch keeps its note and Dinner keeps
                // only the food.
                Assert.True(MealPlanDAO.SaveMealPlan(day, Day));

                day = MealPlanDAO.GetEditorMealPlan(Day);
                Assert.Equal(new[] { "Lunch:Leftovers:", "Dinner::Apple" }, day.Select(m => m.Name + ":" + m.Note + ":" + string.Join(",", m.Components.Select(c => c.ComponentText))));
                // No planned_recipes row survives, so the save did not just add to the old plan.
                Assert.Equal(0, Data.Count("planned_recipes"));
                // Deleting a meal of the day leaves only Dinner in the list.
                Assert.True(MealDAO.DeleteMeal(lunch.ID));
                Assert.Equal(new[] { "Dinner" }, MealDAO.GetMealsOfDay().Select(m => m.Name));
            }
        }

        [Fact]
        public void RestaurantsRenameAndDeleteWithTheMealsLeftEmpty()
        {
            using (new TestDatabase())
            {
                // CreateRestaurant returns the new ID, which is the key of the SelectItem used to
                // rename.
                string luigis = RestaurantDAO.CreateRestaurant("Luigi's");
                Assert.True(RestaurantDAO.RenameRestaurant(new SelectItem<string>(luigis, "Luigi's Pizza")));
                Assert.Equal("Luigi's Pizza", RestaurantDAO.GetRestaurant(luigis).Name);
                // This planned Dinner holds only the restaurant.
                Assert.True(MealPlanDAO.AddRestaurantToMealPlan(Data.Plan(Data.NewMeal("Dinner", 1), Day), new Restaurant { ID = luigis }));

                // Deleting the restaurant also removes the planned meal it left empty, so no
                // planned_meals row remains.
                Assert.True(RestaurantDAO.DeleteRestaurant(luigis));

                Assert.Null(RestaurantDAO.GetRestaurant(luigis));
                Assert.Equal(0, Data.Count("planned_meals"));
            }
        }

        [Fact]
        public void CalendarEventsShowByCalendarAndMoveUpdateAndDelete()
        {
            using (new TestDatabase())
            {
                // Starts with events not shown, so its events stay hidden until IsShowEvents is
                // set.
                Calendar.CalendarBean family = new Calendar.CalendarBean { Name = "Family" };
                using (SQLiteConnection conn = CommonUtility.GetConnection())
                using (SQLiteTransaction trans = conn.BeginTransaction())
                {
                    // InsertCalendar works inside the caller's transaction, so it is committed
                    // here before family.ID is used for the party's CalendarID.
                    Assert.True(CalendarDAO.InsertCalendar(trans, family));
                    trans.Commit();
                }
                // No CalendarID: this event belongs to no calendar.
                CalendarEvent dentist = new CalendarEvent { Text = "Dentist", StartDate = Day, EndDate = Day };
                // Spans two days, so it overlaps the one-day range Day to Day.
                CalendarEvent party = new CalendarEvent { Text = "Party", CalendarID = family.ID, StartDate = Day, EndDate = Day.AddDays(1) };
                Assert.True(CalendarDAO.SaveEvent(dentist));
                Assert.True(CalendarDAO.SaveEvent(party));

                // Events of no calendar always show; a calendar's own only while it is shown.
                Func<string[]> shown = () => CalendarDAO.GetEvents(Day, Day, CalendarDAO.GetCalendars(false), false).Select(e => e.Text).ToArray();
                // Family is not shown yet, so only the dentist appears.
                Assert.Equal(new[] { "Dentist" }, shown());
                family.IsShowEvents = true;
                Assert.True(CalendarDAO.UpdateCalendar(family));
                party.Text = "Birthday";
                // The party already has an ID, so this save updates it: the new text appears once,
                // not as a second event.
                Assert.True(CalendarDAO.SaveEvent(party));
                Assert.Equal(new[] { "Dentist", "Birthday" }, shown());

                // With the dentist moved three days on and the party deleted, nothing is left on
                // Day.
                Assert.True(CalendarDAO.UpdateEventDates(dentist.ID, Day.AddDays(3), Day.AddDays(3)));
                Assert.True(CalendarDAO.DeleteEvent(party.ID));
                Assert.Empty(shown());
                // With a null calendar list, the moved dentist is still found within Day to Day+3,
                // starting on its new date.
                Assert.Equal(new DateTime?[] { Day.AddDays(3) }, CalendarDAO.GetEvents(Day, Day.AddDays(3), null, false).Select(e => e.StartDate));
            }
        }
    }
}

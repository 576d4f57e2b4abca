/*
 * Runs the calendar menu's connect, sync and stop-syncing paths for both providers against a
 * CalendarServer started by each test instance, whose port is written into the token and API URI
 * settings before anything connects. The constructor also plans two dinners with notes, so a sync
 * always has meals to send out. Tests put calendars and events in the server's Store, call Connect
 * to run the connector's non-public token exchange, then call Sync. Sync starts
 * ExternalCalendarUtility.SyncWithExternalCalendar and blocks on a ManualResetEventSlim until the
 * connector reports back through this class's IWebCalendarListener methods.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalendarServer;
using CyteRo.Properties;
using CyteRo.source.mealplan.beans;
using CyteRo.source.mealplan.dao;
using CyteRo.source.mealplan.events.beans;
using CyteRo.source.mealplan.events.dao;
using CyteRo.source.mealplan.externalcalendar.common.beans;
using CyteRo.source.mealplan.externalcalendar.common.interfaces;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.externalcalendar.google.utility;
using CyteRo.source.mealplan.externalcalendar.liveconnect.utility;
using Xunit;

namespace CyteRo.Tests
{
    /// <summary>
    /// Calendar menu: Connect to a Calendar, Sync with your calendar, Stop Syncing, against the
    /// stand-in in stubs/CalendarServer, which CyteRo's settings point at. The sign-in window cannot
    /// run: each test starts from the step it ends with, the connector exchanging the code it got.
    /// </summary>
    public sealed class ExternalCalendarTests : IDisposable, IWebCalendarListener
    {
        /// <summary>
        /// Every sync, and every read of local events and meal event IDs, uses this one month, so
        /// only what falls in it is seen by the assertions.
        /// </summary>
        private static readonly DateTime Start = new DateTime(2030, 3, 1), End = new DateTime(2030, 3, 31);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database and its
        /// own server.
        /// </summary>
        private readonly TestDatabase db = new TestDatabase();
        private readonly Server server = new Server();
        /// <summary>
        /// Sync waits on this because a sync reports its end through CalendarSyncFinished rather
        /// than by returning.
        /// </summary>
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim();
        /// <summary>
        /// Written by the listener just before finished is set, so after a successful wait it holds
        /// the args of the sync just waited for.
        /// </summary>
        private CalendarSyncFinishedArgs lastSync;
        /// <summary>
        /// Stays null until the connector calls CalendarConnectedChanged; tests expect true after
        /// Connect and false after Disconnect.
        /// </summary>
        private bool? connected;

        public ExternalCalendarTests()
        {
            // One port serves all four URI settings below, so a test for either provider needs no
            // further setup.
            int port = RecipeWebScraperTests.FreePort();
            server.Start(port);
            string address = "http://127.0.0.1:" + port + "/";
            Settings.Default.GoogleTokenURI = address + "o/oauth2/token";
            Settings.Default.GoogleApiURI = address + "calendar/v3/";
            Settings.Default.LiveConnectTokenURI = address + "oauth20_token.srf";
            Settings.Default.LiveConnectApiURI = address + "v5.0/";

            // Planned as the meal plan editor does: a note on the day's dinner.
            Data.NewMeal("Dinner", 1);
            // Day 4 gets the note Tacos and day 5 Soup; these notes are the names the Meals
            // calendar is expected to hold, in that order.
            foreach (var plan in new[] { Tuple.Create(4, "Tacos"), Tuple.Create(5, "Soup") })
            {
                DateTime date = new DateTime(2030, 3, plan.Item1);
                // day[0] is taken as the Dinner meal created just above; the note set on it
                // becomes that day's event text.
                ObservableCollection<MealPlanMeal> day = MealPlanDAO.GetEditorMealPlan(date);
                day[0].Note = plan.Item2;
                // A failed save stops the test in the constructor, before any connect or sync.
                Assert.True(MealPlanDAO.SaveMealPlan(day, date));
            }
        }

        public void Dispose()
        {
            server.Stop();
            db.Dispose();
            // A sync saves the settings (Settings.Default.Save): leave no values of this test stored.
            Settings.Default.Reset();
        }

        void IWebCalendarListener.CalendarConnectedChanged(bool connected)
        {
            this.connected = connected;
        }

        /// <summary>
        /// Left empty: the tests read only what CalendarSyncFinished delivers.
        /// </summary>
        void IWebCalendarListener.CalendarSyncStarting()
        {
        }

        void IWebCalendarListener.CalendarSyncFinished(CalendarSyncFinishedArgs args)
        {
            lastSync = args;
            finished.Set();
        }

        /// <summary>
        /// What the login window's Closed handler does once it holds a code: the token exchange.
        /// </summary>
        private bool Connect(string provider)
        {
            // Any provider other than "GOOGLE" selects the Live Connect connector, which is how
            // the "OUTLOOK" cases reach it.
            BaseCalendarConnector connector = provider == "GOOGLE" ? (BaseCalendarConnector)GoogleCalendarConnector.GetInstance() : LiveConnectCalendarConnector.GetInstance();
            // Set before the exchange, so the CalendarConnectedChanged call made while connecting
            // reaches this instance.
            connector.CalendarListener = this;
            // The code the sign-in window would hand over; GetNewAccessToken trades it at the
            // token URI set in the constructor.
            connector.AuthorizationCode = "code-from-sign-in";
            RestResult result = new RestResult();
            // GetNewAccessToken is a non-public instance method of BaseCalendarConnector, so it is
            // reached by reflection; if it were renamed, GetMethod would return null and Invoke
            // would throw. The call fills result rather than returning a value.
            typeof(BaseCalendarConnector).GetMethod("GetNewAccessToken", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(connector, new object[] { result });
            return result.Success;
        }

        private CalendarSyncFinishedArgs Sync()
        {
            // Reset first, so a signal left over from an earlier sync in the same test cannot end
            // this wait early.
            finished.Reset();
            ExternalCalendarUtility.SyncWithExternalCalendar(Start, End, true);
            // Waits up to 30 seconds; a false result means the listener was never told the sync
            // finished.
            Assert.True(finished.Wait(30000), "sync did not finish");
            return lastSync;
        }

        private static DateTimeOffset At(int day, int hour)
        {
            // At(4, 9) gives 9:00 on day 4 of the test month. The DateTime has no Kind, so
            // DateTimeOffset gives it the local zone's offset, the same offset the server's events
            // get.
            return new DateTimeOffset(new DateTime(2030, 3, day, hour, 0, 0));
        }

        private static string[] MealEventIDs()
        {
            // One ID per planned meal, in the order GetPlannedMeals returns them; a meal with no
            // event in the external calendar gives null.
            return MealPlanDAO.GetPlannedMeals(Start, End).Select(m => m.ExternalCalendarEventID).ToArray();
        }

        private static ObservableCollection<CalendarEvent> LocalEvents()
        {
            return CalendarDAO.GetEvents(Start, End, null, true);
        }

        [Theory, InlineData("GOOGLE"), InlineData("OUTLOOK")]
        public void ConnectsAndSyncsBothWays(string provider)
        {
            // Two timed events in a calendar other than Meals: one to be changed on the server and
            // one to be deleted there.
            StoredCalendar work = server.Store.AddCalendar("Work");
            StoredEvent dentist = work.Add(new StoredEvent { Name = "Dentist", Start = At(4, 9), End = At(4, 10) });
            StoredEvent gym = work.Add(new StoredEvent { Name = "Gym", Start = At(6, 18), End = At(6, 19) });

            Assert.True(Connect(provider));
            Assert.True(connected);
            Assert.Equal(provider, ExternalCalendarUtility.CalendarProvider);
            // The refresh token the connector saved must be one the server issued during the
            // exchange.
            Assert.Contains(ExternalCalendarUtility.CalendarProviderRefreshToken, server.Store.RefreshTokens);

            CalendarSyncFinishedArgs sync = Sync();
            Assert.True(sync.Success, sync.Message);
            // The meals stand as all-day events in a new "Meals" calendar there; each planned meal
            // keeps its event's ID. The other calendars and their events are copied in.
            StoredCalendar meals = server.Store.Calendar("Meals");
            // The two notes planned in the constructor, in day order.
            Assert.Equal(new[] { "Tacos", "Soup" }, meals.Events.Select(e => e.Name));
            // All-day events run from midnight to the next midnight: Tacos on day 4 starts at 0:00
            // on day 4 and ends at 0:00 on day 5.
            Assert.Equal(new[] { At(4, 0), At(5, 0) }, meals.Events.Select(e => e.Start));
            Assert.Equal(new[] { At(5, 0), At(6, 0) }, meals.Events.Select(e => e.End));
            Assert.All(meals.Events, e => Assert.True(e.AllDay));
            Assert.Equal(meals.Events.Select(e => e.ID), MealEventIDs());
            // Single shows that only Work is brought in as a local calendar; the Meals calendar is
            // not.
            Assert.Equal("Work", CalendarDAO.GetCalendars(true).Single().Name);
            Assert.Equal(new[] { "Dentist", "Gym" }, LocalEvents().Select(e => e.Text));

            // Changed and deleted there.
            dentist.Name = "Dentist (moved)";
            // The event is moved to day 7 and renamed on the server, and Gym is removed, to check
            // that changes made on the server side flow in.
            dentist.Start = At(7, 9);
            dentist.End = At(7, 10);
            work.Events.Remove(gym);
            StoredEvent tacos = meals.Events[0], soup = meals.Events[1];
            tacos.Name = "Pizza";
            meals.Events.Remove(soup);

            sync = Sync();
            Assert.True(sync.Success, sync.Message);
            // Gym was deleted on the server, so its local copy is gone and Single holds just the
            // moved dentist event.
            CalendarEvent moved = LocalEvents().Single();
            Assert.Equal("Dentist (moved)", moved.Text);
            Assert.Equal(At(7, 9).DateTime, moved.StartDate);
            Assert.Equal(At(7, 10).DateTime, moved.EndDate);
            // The meal plan rules its own events: the renamed one is put back, the deleted one made
            // again under a new ID, which the planned meal now holds.
            Assert.Equal("Tacos", tacos.Name);
            StoredEvent newSoup = meals.Events.Single(e => e.Name == "Soup");
            Assert.NotEqual(soup.ID, newSoup.ID);
            Assert.Equal(new[] { tacos.ID, newSoup.ID }, MealEventIDs());
        }

        [Theory, InlineData("GOOGLE"), InlineData("OUTLOOK")]
        public void AnEventRunningPastBothEndsIsShownInAWeekAndKeptOnceOverSyncs(string provider)
        {
            // The holiday starts before the sync month and ends after it, so it crosses both ends
            // of the window.
            server.Store.AddCalendar("Holidays").Add(new StoredEvent { Name = "Holiday", Start = new DateTimeOffset(new DateTime(2030, 2, 20)), End = new DateTimeOffset(new DateTime(2030, 4, 15)) });
            Assert.True(Connect(provider));

            // Three syncs in a row must not add a second copy of an event that is already stored.
            for (int i = 0; i < 3; i++)
            {
                Assert.True(Sync().Success);
            }
            // A week inside the month: the event is found although both its start and its end lie
            // outside that week.
            Assert.Equal("Holiday", CalendarDAO.GetEvents(new DateTime(2030, 3, 10), new DateTime(2030, 3, 16), null, false).Single().Text);
        }

        [Fact]
        public void AGoogleAllDayEventOverSeveralDaysKeepsItsLastDay()
        {
            // An all-day event on the server from 0:00 on day 5 to 0:00 on day 8.
            server.Store.AddCalendar("Work").Add(new StoredEvent { Name = "Fair", Start = At(5, 0), End = At(8, 0), AllDay = true });
            Assert.True(Connect("GOOGLE"));

            Assert.True(Sync().Success);
            // The local copy ends at that same midnight on day 8.
            Assert.Equal(At(8, 0).DateTime, LocalEvents().Single().EndDate);
        }

        [Theory, InlineData("GOOGLE", "Google"), InlineData("OUTLOOK", "Outlook")]
        public void ReportsAFailedCall(string provider, string name)
        {
            Assert.True(Connect(provider));
            // Set after Connect so the token exchange still succeeds and the first call of the
            // sync gets the 503.
            server.Store.FailWith = 503;

            CalendarSyncFinishedArgs sync = Sync();
            Assert.False(sync.Success);
            Assert.True(sync.Ran);
            // The message carries the provider's display name and both the numeric status and its
            // name.
            Assert.Equal("Failed to retrieve calendars from " + name + " (Error 503 - ServiceUnavailable)", sync.Message);
            Assert.False(sync.Result.MadeChanges);
            // No Meals calendar was made and no meal was given an event ID, so the failed sync
            // changed nothing on either side.
            Assert.Null(server.Store.Calendar("Meals"));
            Assert.All(MealEventIDs(), Assert.Null);
        }

        [Theory, InlineData("GOOGLE"), InlineData("OUTLOOK")]
        public void RenewsAnExpiredTokenWithTheRefreshTokenAndRetries(string provider)
        {
            Assert.True(Connect(provider));
            // The access token from Connect is no longer known to the server, so the sync's first
            // call is refused and the connector has to renew through the refresh token.
            server.Store.AccessTokens.Clear();

            Assert.True(Sync().Success);
            // Exactly one access token was issued, by the renewal, and the retried sync went on to
            // write both meals.
            Assert.Single(server.Store.AccessTokens);
            Assert.Equal(2, server.Store.Calendar("Meals").Events.Count);
        }

        [Theory, InlineData("GOOGLE"), InlineData("OUTLOOK")]
        public void AFailedEventListLeavesBothSidesAsTheyWere(string provider)
        {
            StoredCalendar work = server.Store.AddCalendar("Work");
            work.Add(new StoredEvent { Name = "Dentist", Start = At(4, 9), End = At(4, 10) });
            Assert.True(Connect(provider));
            Assert.True(Sync().Success);
            StoredCalendar meals = server.Store.Calendar("Meals");

            // The event lists of both calendars now fail, after one good sync has filled both
            // sides.
            work.FailEventsWith = 503;
            meals.FailEventsWith = 503;
            Assert.False(Sync().Success);
            // The local dentist event and both remote meal events are still there after the failed
            // sync.
            Assert.Equal("Dentist", LocalEvents().Single().Text);
            Assert.Equal(2, meals.Events.Count);
        }

        [Fact]
        public void StopSyncingRemovesWhatTheCalendarBroughtIn()
        {
            server.Store.AddCalendar("Work").Add(new StoredEvent { Name = "Dentist", Start = At(4, 9), End = At(4, 10) });
            Assert.True(Connect("GOOGLE"));
            Assert.True(Sync().Success);

            // The test passes itself as listener, so the false value seen below comes from
            // CalendarConnectedChanged during Disconnect.
            ExternalCalendarUtility.Disconnect(this);
            Assert.False(ExternalCalendarUtility.IsConnected);
            Assert.Null(ExternalCalendarUtility.CalendarProviderRefreshToken);
            Assert.Empty(CalendarDAO.GetCalendars(true));
            Assert.Empty(LocalEvents());
            Assert.All(MealEventIDs(), Assert.Null);
            Assert.False(connected);
        }
    }
}

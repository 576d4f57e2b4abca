/*
 * Reads and writes calendar events and calendars in the SQLite tables calendar_events and
 * calendars through static methods. Overloads that take an SQLiteTransaction run their SQL on the
 * caller's connection and leave commit or rollback to the caller. SaveEvent, DeleteEvent(string)
 * and UpdateCalendar(bean) instead open a connection from CommonUtility.GetConnection, start a
 * transaction, call the matching transactional method and commit only when it returns true. Every
 * public method except SaveEvent catches exceptions, logs them through LogUtility.ProcessError and
 * reports failure as false or as the rows read so far. Events link to calendars through
 * calendar_id, and rows that came from an external source carry external_event_id or
 * external_calendar_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyteRo.source.common.utility;
using System.Collections.ObjectModel;
using System.Data.SQLite;
using CyteRo.source.mealplan.events.beans;
using CyteRo.source.common.dao;

namespace CyteRo.source.mealplan.events.dao {

	class CalendarDAO {

    #region constructor

    /// <summary>
    /// Private so the class cannot be instantiated; all its members are static.
    /// </summary>
    private CalendarDAO() {
    }

    #endregion //constructor

    #region GetEvents

    /// <summary>
    /// Returns events that overlap the range, compared by date only. Errors are logged and yield
    /// whatever rows were read so far.
    /// </summary>
    public static ObservableCollection<CalendarEvent> GetEvents(DateTime startDate, DateTime endDate,
                                                            IList<Calendar.CalendarBean> calendars, bool externalOnly) {

      // Built outside the try so the catch falls through to returning it; the caller never gets
      // null.
      ObservableCollection<CalendarEvent> list = new ObservableCollection<CalendarEvent>();             

      try {

        using (SQLiteConnection conn = CommonUtility.GetConnection()) {

          // Holds the IDs of the shown calendars in the same order as their placeholders, so index
          // k binds @calendar_idk below.
          List<string> calendarIDs = new List<string>();
          StringBuilder sql = new StringBuilder();
          sql.Append("select event_id, ");
          sql.Append("       event_text, ");
          sql.Append("       start_date, ");
          sql.Append("       end_date, ");
          sql.Append("       calendar_id, "); 
          sql.Append("       external_event_id ");
          sql.Append("from calendar_events ");
          // date() drops the time of day on both sides, so overlap is decided by whole days: an
          // event from 14:00 on the end day to 10:00 the next day still matches a range ending at
          // 09:00 that day.
          sql.Append("where date(start_date) <= date(@end_date) ");
          sql.Append("  and date(end_date) >= date(@start_date) ");
          if (externalOnly) {
            sql.Append("  and external_event_id is not null ");
          }
          // With no calendar list, events from every calendar are returned. With a list, events
          // with no calendar are always kept, and the rest must belong to a calendar whose
          // IsShowEvents is set. If no calendar is shown, the IN list is empty and only events
          // without a calendar remain.
          if (calendars != null && calendars.Count > 0) {
            sql.Append("  and (calendar_id is null or ");
            sql.Append("       calendar_id in (");
            int i = 1;
            foreach (var cal in calendars) {
              if (cal.IsShowEvents) {
                // i only decides where commas go, while placeholder numbers come from
                // calendarIDs.Count: calendars A (shown), B (hidden), C (shown) give
                // @calendar_id0,@calendar_id1 bound to A and C.
                if (i++ > 1) {
                  sql.Append(",");
                }
                sql.Append("@calendar_id" + calendarIDs.Count);
                calendarIDs.Add(cal.ID);
              }
            }
            sql.Append(")) ");
          }
          sql.Append("order by start_date ");

          using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn)) {
            cmd.Parameters.Add(new SQLiteParameter("@start_date", startDate));
            cmd.Parameters.Add(new SQLiteParameter("@end_date", endDate));
            // Binds each placeholder written in the loop above by its index; the names here must
            // match the ones built there.
            for (int k = 0; k < calendarIDs.Count; k++) {
              cmd.Parameters.Add(new SQLiteParameter("@calendar_id" + k, calendarIDs[k]));
            }

            // calendar_id and external_event_id can be null in rows that pass the filters above.
            using (SQLiteCustomDataReader dr = new SQLiteCustomDataReader(cmd)) {

              while (dr.Read()) {

                CalendarEvent ce = new CalendarEvent(); 
                ce.ID = dr.GetString("event_id");
                ce.Text = dr.GetString("event_text");
                ce.StartDate = dr.GetDateTime("start_date");
                ce.EndDate = dr.GetDateTime("end_date");
                ce.CalendarID = dr.GetString("calendar_id");
                ce.ExternalEventID = dr.GetString("external_event_id");

                list.Add(ce);
              }
            }
          }
        }
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
      }

      return list;
    }

    #endregion //GetEvents

    #region InsertEvent

    /// <summary>
    /// A non-empty ID updates the existing row; otherwise a new row is inserted and the generated
    /// ID is written back into mealPlanEvent. Commits only on success. There is no catch here, so a
    /// failure while connecting or beginning the transaction propagates to the caller.
    /// </summary>
    public static bool SaveEvent(CalendarEvent mealPlanEvent) {

      bool success = false;
      using (SQLiteConnection conn = CommonUtility.GetConnection()) {
        using (SQLiteTransaction trans = conn.BeginTransaction()) {
          if (StringUtils.IsNotEmpty(mealPlanEvent.ID)) {
            success = UpdateEvent(trans, mealPlanEvent);
          }
          else {
            success = InsertEvent(trans, mealPlanEvent);
          }
          if (success) {
            trans.Commit();
          } else {
            trans.Rollback();
          }
        }
      }
      return success;
    }

    /// <summary>
    /// Runs inside the caller's transaction, so nothing is visible until the caller commits. The ID
    /// comes from CommonDAO.GetNewID on that same transaction and is copied to calendarEvent.ID
    /// only after the insert runs, so a failed insert leaves the object's ID untouched.
    /// </summary>
    public static bool InsertEvent(SQLiteTransaction trans, CalendarEvent calendarEvent) {

      try {
        StringBuilder sql = new StringBuilder();
        sql.Append("insert into calendar_events ( ");
        sql.Append("     event_id, event_text, start_date, ");
        sql.Append("     end_date, calendar_id, external_event_id) ");
        sql.Append("values (");
        sql.Append("     @event_id, @event_text, @start_date, ");
        sql.Append("     @end_date, @calendar_id, @external_event_id) ");        

        string calendarEventID = CommonDAO.GetNewID(trans, "calendar_events", "event_id");

        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
          cmd.Parameters.Add(new SQLiteParameter("@event_id", calendarEventID));
          cmd.Parameters.Add(new SQLiteParameter("@event_text", calendarEvent.Text));
          cmd.Parameters.Add(new SQLiteParameter("@start_date", calendarEvent.StartDate));
          cmd.Parameters.Add(new SQLiteParameter("@end_date", calendarEvent.EndDate));
          cmd.Parameters.Add(new SQLiteParameter("@calendar_id", calendarEvent.CalendarID));
          cmd.Parameters.Add(new SQLiteParameter("@external_event_id", calendarEvent.ExternalEventID));
          cmd.ExecuteNonQuery();

          // set the new id
          calendarEvent.ID = calendarEventID;
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);     
        return false;
      }
    }

    #endregion //InsertEvent

    #region UpdateEvent

    /// <summary>
    /// Overwrites every column of the row matched by calendarEvent.ID with the object's values.
    /// Returns true even when no row has that ID, since the affected-row count is not checked.
    /// </summary>
    public static bool UpdateEvent(SQLiteTransaction trans, CalendarEvent calendarEvent) {

      try {

        StringBuilder sql = new StringBuilder();
        sql.Append("update calendar_events set ");
        sql.Append("     event_text = @event_text, ");
        sql.Append("     start_date = @start_date, ");
        sql.Append("     end_date = @end_date, ");
        sql.Append("     calendar_id = @calendar_id, ");
        sql.Append("     external_event_id = @external_event_id ");
        sql.Append("where event_id = @event_id ");

        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
          cmd.Parameters.Add(new SQLiteParameter("@event_text", calendarEvent.Text));
          cmd.Parameters.Add(new SQLiteParameter("@start_date", calendarEvent.StartDate));
          cmd.Parameters.Add(new SQLiteParameter("@end_date", calendarEvent.EndDate));
          cmd.Parameters.Add(new SQLiteParameter("@calendar_id", calendarEvent.CalendarID));
          cmd.Parameters.Add(new SQLiteParameter("@external_event_id", calendarEvent.ExternalEventID));
          cmd.Parameters.Add(new SQLiteParameter("@event_id", calendarEvent.ID));
          cmd.ExecuteNonQuery();
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    #endregion //UpdateEvent

    #region UpdateEventDates

    /// <summary>
    /// Changes only the two dates of one event and leaves its text and links alone. Runs on its own
    /// connection without an explicit transaction, so the update takes effect at once.
    /// </summary>
    public static bool UpdateEventDates(string eventID, DateTime newStartDate, DateTime newEndDate) {

      try {
        using (SQLiteConnection conn = CommonUtility.GetConnection()) {

          StringBuilder sql = new StringBuilder();
          sql.Append("update calendar_events ");
          sql.Append("set start_date = @start_date, ");
          sql.Append("    end_date = @end_date ");
          sql.Append("where event_id = @event_id ");

          using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), conn)) {
            cmd.Parameters.Add(new SQLiteParameter("@start_date", newStartDate));
            cmd.Parameters.Add(new SQLiteParameter("@end_date", newEndDate));
            cmd.Parameters.Add(new SQLiteParameter("@event_id", eventID));
            cmd.ExecuteNonQuery();
          }
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    #endregion //UpdateEventDates

    #region DeleteEvent

    /// <summary>
    /// Wraps the transactional overload in its own connection and transaction; the catch here also
    /// covers failures opening either.
    /// </summary>
    public static bool DeleteEvent(string eventID) {

      bool success = false;
      try {
        using (SQLiteConnection conn = CommonUtility.GetConnection()) {
          using (SQLiteTransaction trans = conn.BeginTransaction()) {

            success = DeleteEvent(trans, eventID);
            if (success) {
              trans.Commit();
            }
            else {
              trans.Rollback();
            }
          }
        }
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        success = false;
      }
      return success;
    }

    /// <summary>
    /// Deletes the rows with that event_id; when nothing matches it still returns true.
    /// </summary>
    public static bool DeleteEvent(SQLiteTransaction trans, string eventID) {

      try {
        StringBuilder sql = new StringBuilder();
        sql.Append("delete from calendar_events where event_id = @event_id "); 

        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
          cmd.Parameters.Add(new SQLiteParameter("@event_id", eventID));
          cmd.ExecuteNonQuery();
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    #endregion //DeleteEvent

    #region GetCalendar

    /// <summary>
    /// With externalOnly, only calendars linked to an external calendar are listed. Results are
    /// sorted by name.
    /// </summary>
    public static ObservableCollection<Calendar.CalendarBean> GetCalendars(bool externalOnly) {

      ObservableCollection<Calendar.CalendarBean> list = new ObservableCollection<Calendar.CalendarBean>();

      try {

        using (SQLiteConnection conn = CommonUtility.GetConnection()) {

          StringBuilder sql = new StringBuilder();
          sql.Append("select calendar_id, ");
          sql.Append("       calendar_name, ");
          sql.Append("       external_calendar_id, ");
          sql.Append("       show_events ");
          sql.Append("from calendars ");
          if (externalOnly) {
            sql.Append("where external_calendar_id is not null ");
          }
          sql.Append("order by calendar_name ");

          using (SQLiteCommand cmd = new SQLiteCommand(sql.ToString(), conn)) {

            using (SQLiteCustomDataReader dr = new SQLiteCustomDataReader(cmd)) {

              while (dr.Read()) {

                Calendar.CalendarBean cal = new Calendar.CalendarBean();
                cal.ID = dr.GetString("calendar_id");
                cal.Name = dr.GetString("calendar_name");
                cal.ExternalCalendarID = dr.GetString("external_calendar_id");
                // show_events is stored as the text "1" or "0" (see InsertCalendar); any other
                // text reads as false.
                cal.IsShowEvents = "1".Equals(dr.GetString("show_events"));

                list.Add(cal);
              }
            }
          }
        }
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
      }

      return list;
    }

    #endregion //GetCalendar

    #region InsertCalendar

    /// <summary>
    /// The caller supplies the transaction and commits it. IsShowEvents is written as "1" or "0" to
    /// match how GetCalendars reads it, and calendar.ID is set to the generated ID only after the
    /// insert runs.
    /// </summary>
    public static bool InsertCalendar(SQLiteTransaction trans, Calendar.CalendarBean calendar) {

      try {
        StringBuilder sql = new StringBuilder();
        sql.Append("insert into calendars ( ");
        sql.Append("     calendar_id, calendar_name, external_calendar_id, show_events) ");
        sql.Append("values (");
        sql.Append("     @calendar_id, @calendar_name, @external_calendar_id, @show_events) ");

        string calendarID = CommonDAO.GetNewID(trans, "calendars", "calendar_id");

        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
          cmd.Parameters.Add(new SQLiteParameter("@calendar_id", calendarID));
          cmd.Parameters.Add(new SQLiteParameter("@calendar_name", calendar.Name));
          cmd.Parameters.Add(new SQLiteParameter("@external_calendar_id", calendar.ExternalCalendarID));
          cmd.Parameters.Add(new SQLiteParameter("@show_events", calendar.IsShowEvents ? "1" : "0"));
          cmd.ExecuteNonQuery();

          // set the new id
          calendar.ID = calendarID;
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    #endregion //InsertCalendar

    #region UpdateCalendar

    /// <summary>
    /// Same wrapper pattern as DeleteEvent: its own connection and transaction around the
    /// transactional overload, committed only when that returns true.
    /// </summary>
    public static bool UpdateCalendar(Calendar.CalendarBean calendar) {

      bool success = false;
      try {
        using (SQLiteConnection conn = CommonUtility.GetConnection()) {
          using (SQLiteTransaction trans = conn.BeginTransaction()) {

            success = UpdateCalendar(trans, calendar);
            if (success) {
              trans.Commit();
            }
            else {
              trans.Rollback();
            }
          }
        }
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        success = false;
      }
      return success;
    }

    /// <summary>
    /// Changes only the name and the show flag; external_calendar_id keeps the value it was
    /// inserted with.
    /// </summary>
    public static bool UpdateCalendar(SQLiteTransaction trans, Calendar.CalendarBean calendar) {

      try {

        StringBuilder sql = new StringBuilder();
        sql.Append("update calendars set ");
        sql.Append("     calendar_name = @calendar_name, ");
        sql.Append("     show_events = @show_events ");
        sql.Append("where calendar_id = @calendar_id ");

        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
          cmd.Parameters.Add(new SQLiteParameter("@calendar_name", calendar.Name));
          cmd.Parameters.Add(new SQLiteParameter("@show_events", calendar.IsShowEvents ? "1" : "0"));
          cmd.Parameters.Add(new SQLiteParameter("@calendar_id", calendar.ID));
          cmd.ExecuteNonQuery();
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    #endregion //UpdateCalendar

    #region DeleteCalendar

    /// <summary>
    /// Removes the calendar's events before the calendar itself in one two-statement command. Both
    /// run in the caller's transaction, so a rollback restores both.
    /// </summary>
    public static bool DeleteCalendar(SQLiteTransaction trans, Calendar.CalendarBean calendar) {

      try {

        StringBuilder sql = new StringBuilder();
        sql.Append("delete from calendar_events where calendar_id = @calendar_id; ");
        sql.Append("delete from calendars where calendar_id = @calendar_id; ");

        using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), trans.Connection, trans)) {
          cmd.Parameters.Add(new SQLiteParameter("@calendar_id", calendar.ID)); 
          cmd.ExecuteNonQuery();
        }

        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    /// <summary>
    /// Clears everything imported from outside in three statements on one connection without an
    /// explicit transaction. The second statement also removes locally created events that sit in
    /// an external calendar. It must run before the third, which deletes those calendars and so
    /// would empty the subquery the second relies on.
    /// </summary>
    public static bool DeleteExternalCalendarsAndEvents() {

      try {

        using (SQLiteConnection conn = CommonUtility.GetConnection()) {

          StringBuilder sql = new StringBuilder();
          sql.Append("delete from calendar_events where external_event_id is not null; ");
          sql.Append("delete from calendar_events where calendar_id in (select calendar_id from calendars where external_calendar_id is not null); ");
          sql.Append("delete from calendars where external_calendar_id is not null; ");

          using (SQLiteCustomCommand cmd = new SQLiteCustomCommand(sql.ToString(), conn)) {
            cmd.ExecuteNonQuery();
          }
        }
        return true;
      }
      catch (Exception e) {
        LogUtility.ProcessError(e);
        return false;
      }
    }

    #endregion //DeleteCalendar

  }
}

// Part of the stand-in for the calendar services CyteRo syncs with (see Server.cs): the calendars,
// events and tokens that Google Calendar or Outlook.com would hold for the signed-in user, kept in
// memory. Tests change it directly to play the user's edits "there".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CalendarServer
{
    public class Store
    {
        private static int lastID;

        public List<StoredCalendar> Calendars = new List<StoredCalendar>();
        public HashSet<string> AccessTokens = new HashSet<string>();
        public HashSet<string> RefreshTokens = new HashSet<string>();

        /// <summary>
        /// When not 0, every API call is answered with this HTTP status and an error body.
        /// </summary>
        public int FailWith;

        internal static string NewID(string kind)
        {
            return kind + "." + Interlocked.Increment(ref lastID);
        }

        public StoredCalendar AddCalendar(string name, string description = null)
        {
            StoredCalendar calendar = new StoredCalendar { ID = NewID("calendar"), Name = name, Description = description };
            Calendars.Add(calendar);
            return calendar;
        }

        public StoredCalendar Calendar(string nameOrID)
        {
            return Calendars.FirstOrDefault(c => c.ID == nameOrID || c.Name == nameOrID);
        }

        public StoredEvent Event(string id)
        {
            return Calendars.SelectMany(c => c.Events).FirstOrDefault(e => e.ID == id);
        }
    }

    public class StoredCalendar
    {
        public string ID, Name, Description;
        public List<StoredEvent> Events = new List<StoredEvent>();

        /// <summary>
        /// When not 0, listing this calendar's events is answered with this HTTP status.
        /// </summary>
        public int FailEventsWith;

        public StoredEvent Add(StoredEvent e)
        {
            e.ID = Store.NewID("event");
            e.CalendarID = ID;
            Events.Add(e);
            return e;
        }

        /// <summary>
        /// Events overlapping [from, to); an open end is no limit.
        /// </summary>
        public IEnumerable<StoredEvent> Between(DateTimeOffset? from, DateTimeOffset? to)
        {
            return Events.Where(e => (from == null || e.End > from) && (to == null || e.Start < to)).OrderBy(e => e.Start);
        }
    }

    public class StoredEvent
    {
        public string ID, CalendarID, Name, Description;
        /// <summary>
        /// An all-day event runs from midnight to the midnight after its last day.
        /// </summary>
        public DateTimeOffset Start, End;
        public bool AllDay;
        public int Sequence;
    }
}

namespace Calendar
{
    /// <summary>
    /// A calendar whose events the CalendarView can show or hide with its checkbox.
    /// </summary>
    public class CalendarBean
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string ExternalCalendarID { get; set; }
        public bool IsShowEvents { get; set; }
    }
}

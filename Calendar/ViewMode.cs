/*
 * Lists the calendar's display modes; only a month view exists.
 */
namespace Calendar
{
    public enum ViewMode
    {
        MonthView
    }
}

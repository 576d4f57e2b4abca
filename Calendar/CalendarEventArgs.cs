using System;
using System.Windows;

namespace Calendar
{
    public class DateRangeChangedEventArgs : EventArgs
    {
        public DateTime OldStartDate { get; set; }
        public DateTime OldEndDate { get; set; }
        public DateTime NewStartDate { get; set; }
        public DateTime NewEndDate { get; set; }
    }

    /// <summary>
    /// The span a new appointment on the double-clicked day would take.
    /// </summary>
    public class NewAppointmentEventArgs : EventArgs
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }

    public class AppointmentEventArgs : EventArgs
    {
        public Appointment Appointment { get; set; }
    }

    /// <summary>
    /// The appointment's dates before and after it was dragged to another day.
    /// </summary>
    public class AppointmentMovedEventArgs : DateRangeChangedEventArgs
    {
        public Appointment Appointment { get; set; }
    }

    /// <summary>
    /// Something other than an appointment dropped on a day.
    /// </summary>
    public class ObjectDroppedEventArgs : EventArgs
    {
        public IDataObject Data { get; set; }
        public DateTime DropDate { get; set; }
    }
}

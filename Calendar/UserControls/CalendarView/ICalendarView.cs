/*
 * Defines what the CalendarView needs from any inner view: the shown range, the current selection,
 * the appointment list, and five events whose delegates carry the event-args types declared beside
 * the appointments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Calendar.UserControls.CalendarView
{
    public delegate void DateRangeChangedEventHandler(object sender, DateRangeChangedEventArgs e);
    public delegate void DayDoubleClickedEventHandler(object sender, NewAppointmentEventArgs e);
    public delegate void AppointmentDoubleClickedEventHandler(object sender, AppointmentEventArgs e);
    public delegate void AppointmentMovedEventHandler(object sender, AppointmentMovedEventArgs e);
    public delegate void ObjectDroppedEventHandler(object sender, ObjectDroppedEventArgs e);

    /// <summary>
    /// A view the CalendarView can show: it holds the appointments, the range and the selection,
    /// and raises the five events the CalendarView passes on.
    /// </summary>
    public interface ICalendarView
    {
        DateTime StartDate { get; }
        DateTime EndDate { get; }
        DateTime? SelectionStart { get; }
        DateTime? SelectionEnd { get; }
        Appointment SelectedAppointment { get; }
        List<Appointment> Appointments { get; set; }
        /// <summary>
        /// Takes one appointment out and redraws, without the caller assigning a new list.
        /// </summary>
        void RemoveAppointmentAndRebuild(Appointment appointment);
        /// <summary>
        /// Public so the CalendarView can subscribe it to each appointment's PropertyChanged when
        /// the list is set, letting the view follow AppointmentID changes.
        /// </summary>
        void Appointment_PropertyChanged(object sender, PropertyChangedEventArgs e);

        event DateRangeChangedEventHandler DateRangeChanged;
        event DayDoubleClickedEventHandler DayDoubleClicked;
        event AppointmentDoubleClickedEventHandler AppointmentDoubleClicked;
        event AppointmentMovedEventHandler AppointmentMoved;
        event ObjectDroppedEventHandler ObjectDropped;
    }
}

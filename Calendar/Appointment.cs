using System;
using System.ComponentModel;
using System.Windows.Media;

namespace Calendar
{
    /// <summary>
    /// One item on the calendar. A new AppointmentID keeps the old one in PreviousAppointmentID
    /// before it is announced, so a view can re-key the box it registered under the old ID.
    /// </summary>
    public class Appointment : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private string _appointmentID;
        public string AppointmentID
        {
            get { return _appointmentID; }
            set
            {
                if (_appointmentID != value)
                {
                    PreviousAppointmentID = _appointmentID;
                    _appointmentID = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("AppointmentID"));
                }
            }
        }

        public string PreviousAppointmentID { get; private set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public bool IsAllDay { get; set; }
        /// <summary>
        /// A locked appointment cannot be dragged to another day.
        /// </summary>
        public bool Locked { get; set; }
        public string Subject { get; set; }
        public Brush DisplayBrush { get; set; }
        /// <summary>
        /// The caller's own object behind the appointment.
        /// </summary>
        public object Tag { get; set; }
    }
}

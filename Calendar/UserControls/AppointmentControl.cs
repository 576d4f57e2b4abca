using System.Windows;
using System.Windows.Controls;

namespace Calendar.UserControls
{
    /// <summary>
    /// Base of the month and week appointment boxes: the appointment shown and whether it is the
    /// selected one. Focusable, so a selected box takes the keyboard.
    /// </summary>
    public class AppointmentControl : UserControl
    {
        public static readonly DependencyProperty AppointmentProperty =
            DependencyProperty.Register("Appointment", typeof(Appointment), typeof(AppointmentControl));
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(AppointmentControl));

        public AppointmentControl()
        {
            Focusable = true;
        }

        public Appointment Appointment
        {
            get { return (Appointment)GetValue(AppointmentProperty); }
            set { SetValue(AppointmentProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }
    }
}

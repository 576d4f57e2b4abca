/*
 * Month view appointment control that inherits all behaviour from AppointmentControl and only
 * loads its XAML layout.
 */
using System.Windows.Controls;

namespace Calendar.UserControls.MonthView
{
    /// <summary>
    /// Interaction logic for MonthViewAppointment.xaml
    /// </summary>
    public partial class MonthViewAppointment : AppointmentControl
    {
        public MonthViewAppointment()
        {
            // Builds the XAML-defined content; skipping it leaves the control without its markup.
            InitializeComponent();
        }
    }
}

using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Calendar.UserControls.WeekView
{
    /// <summary>
    /// A derivative of the AppointmentControl for the week view.
    /// </summary>
    public partial class WeekViewAppointment : AppointmentControl
    {
        public WeekViewAppointment() : base()
        {
            // Loads the XAML parts DropShadowBorder, BorderElement and DisplayText.
            InitializeComponent();
        }
    }
}

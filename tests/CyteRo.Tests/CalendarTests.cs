using Calendar;
using Xunit;

namespace CyteRo.Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// The month view finds an appointment's box by its old ID when the ID changes (a new planned
        /// meal gets its database ID once saved), so the old ID must be kept when the change is told.
        /// </summary>
        [Fact]
        public void ANewAppointmentIdIsAnnouncedWithTheOldOneKept()
        {
            Appointment appointment = new Appointment { AppointmentID = "Apt1" };
            string previousWhenTold = null;
            appointment.PropertyChanged += (sender, e) => previousWhenTold = ((Appointment)sender).PreviousAppointmentID;

            appointment.AppointmentID = "master:7";

            Assert.Equal("Apt1", previousWhenTold);
        }
    }
}

/*
 * Lets the user pick a calendar provider by clicking its image: the Outlook image picks the Live
 * Connect connector and the Google image picks the Google one. Both paths share Connect, which
 * hands over the listener given at construction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CyteRo.source.common.utility;
using CyteRo.source.mealplan.externalcalendar.common.interfaces;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.externalcalendar.liveconnect.utility;
using CyteRo.source.mealplan.externalcalendar.google.utility;


namespace CyteRo.ui.mealplan.externalcalendar
{
    /// <summary>
    /// Interaction logic for SelectExternalCalendarProviderWindow.xaml
    /// </summary>
    public partial class SelectExternalCalendarProviderWindow : Window
    {
        private IWebCalendarListener listener;

        internal SelectExternalCalendarProviderWindow(IWebCalendarListener listener)
        {
            this.listener = listener;
            InitializeComponent();
        }

        private void OutlookImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Connect(LiveConnectCalendarConnector.GetInstance());
        }

        private void GoogleCalendarImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Connect(GoogleCalendarConnector.GetInstance());
        }

        private void Connect(BaseCalendarConnector connector)
        {
            // The listener is set before Login is called, so the connector already holds it while
            // logging in; the window then closes once Login returns.
            connector.CalendarListener = listener;
            connector.Login();
            Close();
        }
    }
}

using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using CyteRo.source.common.utility;
using CyteRo.source.mealplan.externalcalendar.common.utility;
using CyteRo.source.mealplan.externalcalendar.liveconnect.utility;

namespace CyteRo.ui.mealplan.externalcalendar
{
    /// <summary>
    /// Interaction logic for LiveConnectLoginWindow.xaml
    /// </summary>
    public partial class LiveConnectLoginWindow : Window
    {
        public LiveConnectLoginWindow()
        {
            InitializeComponent();

            /* now create the login uri */
            StringBuilder sb = new StringBuilder();
            sb.Append(Properties.Settings.Default.LiveConnectAuthorizeURI);
            sb.Append("?response_type=code");
            sb.Append("&client_id=");
            sb.Append(LiveConnectCalendarConnector.ClientID);
            // Scopes are joined by a pre-encoded %20; new scopes must follow that form.
            sb.Append("&scope=wl.calendars_update%20wl.contacts_calendars%20wl.offline_access");
            sb.Append("&redirect_uri=");
            sb.Append(LiveConnectCalendarConnector.RedirectURI);

            Uri uri = new Uri(sb.ToString());

            /* navigate to the uri */
            webBrowser.Navigate(uri);
        }

        private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            // Reads the code from the redirect query rather than the page title, so pages loaded
            // before the redirect are ignored.
            if (e.Uri.Query.Contains("code="))
            {
                // The token is whatever follows the last "code=", up to the next query parameter. It
                // stays URL-encoded, as the token request puts it back into a query string.
                string token = StringUtils.SubstringBeforeIgnoreCase(StringUtils.SubstringAfterLastIgnoreCase(e.Uri.Query,
                            "code="), "&");

                LiveConnectCalendarConnector.GetInstance().AuthorizationCode = token;
                Close();
            }
            else if (e.Uri.Query.Contains("error=access_denied"))
            {
                Close();
            }
        }
    }
}

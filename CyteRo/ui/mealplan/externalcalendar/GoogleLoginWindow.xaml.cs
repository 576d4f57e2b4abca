/*
 * Builds an authorization-code request to the Google authorize address from settings, asking for
 * profile and calendar scope, and opens it in the embedded browser. After each page load it checks
 * the page title; once the title holds "code=", the text after its last "code=" becomes the Google
 * connector singleton's authorization code and the window closes.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using CyteRo.source.common.utility;
using CyteRo.source.mealplan.externalcalendar.google.utility;

namespace CyteRo.ui.mealplan.externalcalendar
{
    /// <summary>
    /// Interaction logic for GoogleLoginWindow.xaml
    /// </summary>
    public partial class GoogleLoginWindow : Window
    {
        public GoogleLoginWindow()
        {
            InitializeComponent();

            /* now create the login uri */
            StringBuilder sb = new StringBuilder();
            sb.Append(Properties.Settings.Default.GoogleAuthorizeURI);
            sb.Append("?response_type=code");
            sb.Append("&client_id=");
            sb.Append(GoogleCalendarConnector.ClientID);
            sb.Append("&scope=profile%20https://www.googleapis.com/auth/calendar");
            sb.Append("&redirect_uri=");
            sb.Append(GoogleCalendarConnector.RedirectURI);

            // The client id and redirect URI are appended as they stand, with no escaping applied
            // here.
            Uri uri = new Uri(sb.ToString());

            /* navigate to the uri */
            webBrowser.Navigate(uri);
        }

        private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (webBrowser.Document != null)
            {
                mshtml.HTMLDocument doc = (mshtml.HTMLDocument)webBrowser.Document;

                // Pages whose title lacks "code=" leave the window open, so the user can keep
                // working through the login pages.
                if (doc.title.Contains("code="))
                {
                    string token = StringUtils.SubstringAfterLastIgnoreCase(doc.title, 
                                "code=");

                    /* the authorization code is in the
                     * document title prefixed with "code=" */
                    GoogleCalendarConnector.GetInstance().AuthorizationCode = token;

                    /* close this window */
                    Close();
                }
            }
        }
    }
}

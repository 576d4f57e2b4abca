using System.Windows;
using System.Windows.Controls;
using CyteRo.Properties;
using CyteRo.source.common.utility;

namespace CyteRo.ui.home
{
    /// <summary>
    /// Edits the user settings the program has no other place to set. The fields write to
    /// Settings.Default only on Save; Cancel leaves them as they were.
    /// </summary>
    public partial class PreferencesPage : Page
    {
        public PreferencesPage()
        {
            InitializeComponent();
            DataContext = Settings.Default;
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            CommonUtility.UpdateAllDataBindings(this);
            Settings.Default.Save();
            GoBack();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            GoBack();
        }

        private void GoBack()
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}

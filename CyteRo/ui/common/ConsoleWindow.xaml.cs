using CyteRo.source.common.utility;

namespace CyteRo.ui.common
{
    /// <summary>
    /// Shows the program's log (Logger.LogEntries) as it grows.
    /// </summary>
    public partial class ConsoleWindow : HideOnCloseWindow
    {
        public ConsoleWindow()
        {
            InitializeComponent();
            logEntriesListView.ItemsSource = Logger.LogEntries;
        }

        public static ConsoleWindow GetInstance()
        {
            return GetInstance<ConsoleWindow>();
        }
    }
}

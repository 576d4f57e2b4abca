using System;
using System.Windows;

namespace CyteRo.ui.common
{
    /// <summary>
    /// Tells the user what the running version brings. The home page opens it on the first run
    /// after an upgrade, the Help menu whenever asked.
    /// </summary>
    public partial class WhatsNewWindow : Window
    {
        private readonly Version lastVersionRun;

        /// <param name="lastVersionRun">The version run before this one; null when the user asked for the window.</param>
        public WhatsNewWindow(Version currentVersion, Version lastVersionRun)
        {
            InitializeComponent();
            this.lastVersionRun = lastVersionRun;
            Owner = Application.Current.MainWindow;
            titleTextBlock.Text = "What's New in CyteRo v" + currentVersion;
        }

        /// <summary>
        /// Shows the window only after an upgrade. On the first run of a new installation no version
        /// was recorded before (0.0.0.0), so there is nothing "new" to tell.
        /// </summary>
        public void ShowIfWeWantTo()
        {
            if (lastVersionRun != null && lastVersionRun > new Version(0, 0, 0, 0))
            {
                ShowDialog();
            }
        }
    }
}

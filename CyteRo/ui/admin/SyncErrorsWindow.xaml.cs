using CyteRo.source.common.tasks;
using CyteRo.ui.common;

namespace CyteRo.ui.admin
{
    /// <summary>
    /// Shows the statements of other devices' sync files that failed in the last sync
    /// (SyncTask.SyncErrors, refilled by every sync).
    /// </summary>
    public partial class SyncErrorsWindow : HideOnCloseWindow
    {
        public SyncErrorsWindow()
        {
            InitializeComponent();
            syncErrorsListView.ItemsSource = SyncTask.SyncErrors;
        }

        public static SyncErrorsWindow GetInstance()
        {
            return GetInstance<SyncErrorsWindow>();
        }
    }
}

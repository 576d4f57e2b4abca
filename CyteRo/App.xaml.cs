using System.Windows;

namespace CyteRo
{
    /// <summary>
    /// The program's start: App.xaml opens the main window and holds the resources shared by
    /// several pages.
    /// </summary>
    public partial class App : Application
    {
    }
}

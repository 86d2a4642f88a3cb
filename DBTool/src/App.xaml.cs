/*
 * Builds and shows the main window from the startup event arguments, whose command line decides
 * which operations are offered.
 */
using System.Windows;

namespace DBTool
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        void App_Startup(object sender, StartupEventArgs e)
        {
            MainWindow wnd = new MainWindow(e);
            wnd.Show();
        }
    }
}

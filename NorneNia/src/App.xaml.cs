using System;
using System.Windows;

namespace NorneNia
{
    /// <summary>
    /// Started by the installer as NorneNia.exe -briveria2357start -msiversion V: asks for the
    /// console server first.
    /// </summary>
    public partial class App : Application
    {
        private void onStartup(object sender, StartupEventArgs e)
        {
            string version = "";
            int index = Array.IndexOf(e.Args, "-msiversion");
            if (index >= 0 && index + 1 < e.Args.Length)
            {
                version = e.Args[index + 1];
            }
            new ServerConnectCheck("Manual Deploy", true, version).Show();
        }
    }
}

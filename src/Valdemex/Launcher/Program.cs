using System;

namespace Valdemex.Launcher
{
    static class Program
    {
        /// <summary>
        /// The self-update window runs first; unless it closes the launcher to install an update,
        /// the main window follows.
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();

            AutoUpdater autoUpdater = new AutoUpdater();
            System.Windows.Forms.Application.Run(autoUpdater);
            if (autoUpdater.ForceQuit)
            {
                return;
            }

            RunMainWindow();
        }

        /// <summary>
        /// Kept apart from Main so that the WPF assemblies load only once the main window is
        /// reached.
        /// </summary>
        static void RunMainWindow()
        {
            MainWindow mainWindow = new MainWindow();
            if (mainWindow.Initialize())
            {
                new System.Windows.Application().Run(mainWindow);
            }
        }
    }
}

/*
 * Checks at startup that only one copy is running, using a named mutex, and that the parent
 * process is named "alderix". If either check fails, the app exits with code -1. The "-silent"
 * argument is read first, so it hides the warning box in both checks.
 */
using System;
using System.Linq;
using System.Windows;

namespace ElleRia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced while the app runs.
        /// </summary>
        static System.Threading.Mutex _instance;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Must come before the checks so silent mode can hide their message boxes.
            if (e.Args.Contains("-silent"))
            {
                ElleRia.MainWindow.IsHidden = true;
            }
            // ownership is false when another process already holds a mutex with this name.
            _instance = new System.Threading.Mutex(false, "BeldaLin_Updater_Instance", out bool ownership);
            if (!ownership)
            {
                if (!ElleRia.MainWindow.IsHidden)
                {
                    MessageBox.Show("X-Sec Antivirus Updater is still running!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Environment.Exit(-1);
            }

            var parent = System.Diagnostics.Process.GetCurrentProcess().Parent();

            // Lowercasing makes the match case-insensitive, and ProcessName has no ".exe" suffix.
            if (parent.ProcessName.ToLower() != "alderix")
            {
                if (!ElleRia.MainWindow.IsHidden)
                {
                    MessageBox.Show("Please run updater via X-Sec Antivirus GUI", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                Environment.Exit(-1);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace AldeRix
{
    /// <summary>
    /// Hosts the four pages and joins what runs beside them: the periodic update, the scan list
    /// that a second launch leaves behind, the file monitor and the page refresh events.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ScanPage _scanPage = new ScanPage();
        private readonly SettingsPage _settingsPage = new SettingsPage();
        private readonly ToolboxPage _toolboxPage = new ToolboxPage();
        private readonly AboutPage _aboutPage = new AboutPage();

        public MainWindow()
        {
            InitializeComponent();
            PageContent.Navigate(_scanPage);

            // Raised on a scan thread, so the label is set through the Dispatcher.
            ScanTask.SetLastScanTimeEvent += (sender, args) => Dispatcher.Invoke(_scanPage.RefreshLastScanTime);
            _settingsPage.RefreshPageContentEvent += (sender, args) =>
            {
                _scanPage.RefreshLastScanTime();
                QuarantineWindow.instanceQuarantineWindow?.RefreshDataGridHeader();
                TrustListWindow.instanceTrustListWindow?.RefreshDataGridHeader();
            };

            if (ProgramConfig.Protection_FileMon == 1)
                FilesMonitor.Start(FileMonitorAlert);

            new Thread(UpdateTimer).Start();
            new Thread(ScanListsWatcher).Start();
        }

        /// <summary>
        /// Starts ElleRia and waits for it to end. Any failure, a missing updater included, is
        /// swallowed so the caller goes on as without an update.
        /// </summary>
        public static void UpdateProcess(bool silent, Action callback)
        {
            try
            {
                using (var process = Process.Start(App.ProgramPath + "ElleRia.exe", silent ? "-silent" : string.Empty))
                {
                    process?.WaitForExit();
                }

                callback?.Invoke();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Update_Period is read on every round, so a change on the settings page takes effect
        /// without a restart; zero turns the silent update off. After it the virus DB is reloaded;
        /// the engine replaces its signatures only once the new ones are read, so scans never meet
        /// an empty engine.
        /// </summary>
        private void UpdateTimer()
        {
            var lastUpdate = DateTime.Now;
            while (!Environment.HasShutdownStarted)
            {
                Thread.Sleep(60 * 1000);
                if (ProgramConfig.Update_Period <= TimeSpan.Zero || DateTime.Now - lastUpdate < ProgramConfig.Update_Period)
                    continue;
                lastUpdate = DateTime.Now;
                UpdateProcess(true, () =>
                {
                    DBUtil.LoadDB();
                    VersionInfo.GetVersionInfo();
                    Dispatcher.Invoke(_aboutPage.UpdateInfo);
                });
            }
        }

        /// <summary>
        /// App_OnStartup appends the paths of every launch to ScanLists.dat. Once a second the file
        /// is taken and its lines become one custom scan.
        /// </summary>
        private static void ScanListsWatcher()
        {
            var scanListsPath = App.ProgramPath + "ScanLists.dat";
            while (!Environment.HasShutdownStarted)
            {
                try
                {
                    if (File.Exists(scanListsPath))
                    {
                        var targets = File.ReadAllLines(scanListsPath).Where(i => !string.IsNullOrWhiteSpace(i))
                            .Select(i => ((int)ScanTask.ScanTaskScanLocationType.Folder, i)).ToArray();
                        File.Delete(scanListsPath);
                        if (targets.Length != 0)
                            ScanTask.AddScanTask((int)ScanTask.ScanTaskType.CustomScan, targets);
                    }
                }
                catch (Exception)
                {
                    // ignored: the file is tried again next round
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Called by FilesMonitor on its scan thread. The path stays in the monitor's list until
        /// the threat is resolved here or the alert window closes.
        /// </summary>
        private void FileMonitorAlert(ItemScanInfo info, FileStream fileStream)
        {
            Dispatcher.Invoke(() =>
            {
                if (ProgramConfig.Protection_FileMonLog == 1)
                {
                    var guid = Guid.NewGuid().ToString();
                    LogsHelper.EnqueueNewEventSetTask(DateTime.Now, guid, LogEventSetType.FileMon, info.ItemPath);
                    LogsHelper.EnqueueNewEventDetailsTask(DateTime.Now, guid, LogEventDetailType.FileMon_Detect, info);
                }

                if (ProgramConfig.Protection_AutoRemove == 1)
                {
                    // The stream holds the file with FileShare.None, so it is closed first.
                    fileStream?.Close();
                    if (ProgramConfig.Protection_BackupBeforeResolve == 1)
                        Quarantine.Isolate(info.ItemPath, info.ScanResult, Quarantine.QuarantineDir);
                    else
                        FileUtil.DeleteFile(info.ItemPath);
                    FilesMonitor.RemoveFromList(info.ItemPath);
                }
                else
                {
                    var popWindow = new FileProcessMonPopWindow();
                    popWindow.SetAlert(info, fileStream);
                    popWindow.Show();
                }
            });
        }

        private void Btn_Scan_OnClick(object sender, RoutedEventArgs e) => PageContent.Navigate(_scanPage);

        private void Btn_Settings_OnClick(object sender, RoutedEventArgs e) => PageContent.Navigate(_settingsPage);

        private void Btn_Toolbox_OnClick(object sender, RoutedEventArgs e) => PageContent.Navigate(_toolboxPage);

        private void Btn_About_OnClick(object sender, RoutedEventArgs e) => PageContent.Navigate(_aboutPage);

        private void Btn_License_OnClick(object sender, RoutedEventArgs e)
        {
            // Same Show, restore, then activate order as the toolbox buttons.
            License.GetInstance().Show();
            License.GetInstance().WindowState = WindowState.Normal;
            License.GetInstance().Activate();
        }

        /// <summary>
        /// The scan queue, log queue and monitor threads are foreground loops that wait for
        /// Environment.HasShutdownStarted, so the process is ended here.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            FilesMonitor.Stop();
            Environment.Exit(0);
        }
    }
}

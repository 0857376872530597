/*
 * Hosts the scan area: a frame shows the task list page by default and swaps in a details page or
 * a new-scan page. Those pages call back to return to the same list instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AldeRix
{
    /// <summary>
    ///     ScanPage.xaml 的交互逻辑
    /// </summary>
    public partial class ScanPage : Page
    {
        private readonly ScanTaskMgr _scanList;

        public ScanPage()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes to a label that call creates. A
            // stored value of "Never" is shown as a localized string instead of as raw text.
            RefreshLastScanTime();
            _scanList = new ScanTaskMgr();
            _scanList.SetMainPageDelegate(ChangeContent);
            ScanContent.Navigate(_scanList);
        }

        public void RefreshLastScanTime()
        {
            var time = ProgramConfig.Scan_LastScanTime;
            if (time == "Never")
                lb_LastScanTime.Content = App.GetString("ScanPageNeverScan");
            else
                lb_LastScanTime.Content = ProgramConfig.Scan_LastScanTime;
        }

        /// <summary>
        /// Receives actions from the list page for the task with that Guid: 0 removes it, 1 toggles
        /// pause, 2 stops it, 3 opens its details; any other code does nothing.
        /// </summary>
        private void ChangeContent(string Guid, int Type)
        {
            switch (Type)
            {
                case 0: // remove task
                    ScanTask.RemoveScan(Guid);
                    break;
                case 1: // pause or resume
                    ScanTask.PauseOrResumeScan(Guid);
                    break;
                case 2: // stop
                    ScanTask.StopScan(Guid);
                    break;
                case 3: // details
                    var scanDetails = new ScanTaskDetails(Guid);
                    scanDetails.SetMainPageDelegate(ChangeToList);
                    ScanContent.Navigate(scanDetails);
                    break;
            }
        }

        private void ChangeToList()
        {
            // Goes through the dispatcher so the child pages may call this from any thread, and
            // reuses _scanList so the list page keeps its state.
            Dispatcher.Invoke(new Action(() => { ScanContent.Navigate(_scanList); }));
        }

        private void DP_AddTask_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var newScanPage = new NewScanPage();

            newScanPage.SetMainPageDelegate(ChangeToList);
            ScanContent.Navigate(newScanPage);
        }
    }
}

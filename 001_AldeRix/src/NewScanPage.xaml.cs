/*
 * A WPF page that turns a button click into a queued scan through ScanTask.AddScanTask and then
 * returns control through a callback the host supplies with SetMainPageDelegate. Quick and full
 * scans queue at once with no locations, while a custom scan first asks for a folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;

namespace AldeRix
{
    /// <summary>
    /// Logica di interazione per NewScanPage.xaml
    /// </summary>
    public partial class NewScanPage : Page
    {
        /// <summary>
        /// Stays null until SetMainPageDelegate is called; every handler then uses ?. and skips
        /// navigation.
        /// </summary>
        private Action _mainPageDelegate;

        public NewScanPage() => InitializeComponent();

        public void SetMainPageDelegate(Action d) => _mainPageDelegate = d;

        private void Btn_QuickScan_OnClick(object sender, RoutedEventArgs e)
        {
            // The null locations argument means a quick scan names no folder.
            ScanTask.AddScanTask((int)ScanTask.ScanTaskType.QuickScan, null);
            _mainPageDelegate?.Invoke();
        }

        private void Btn_FullScan_OnClick(object sender, RoutedEventArgs e)
        {
            ScanTask.AddScanTask((int)ScanTask.ScanTaskType.FullScan, null);
            _mainPageDelegate?.Invoke();
        }

        private void Btn_CustomScan_OnClick(object sender, RoutedEventArgs e)
        {
            var fbd = new FolderBrowserDialog
            {
                Description = App.GetString("NewScanPageSelectFolderDlgTitle"),
                ShowNewFolderButton = false
            };
            // A cancelled dialog or a blank path queues nothing, but the callback below still
            // runs, so the page is left either way.
            if (fbd.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                ScanTask.AddScanTask((int)ScanTask.ScanTaskType.CustomScan,
                    new (int, string)[] { ((int)ScanTask.ScanTaskScanLocationType.Folder, fbd.SelectedPath) });

            _mainPageDelegate?.Invoke();
        }

        private void Btn_Back_OnClick(object sender, RoutedEventArgs e) => _mainPageDelegate?.Invoke();
    }
}

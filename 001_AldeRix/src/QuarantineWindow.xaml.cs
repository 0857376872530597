/*
 * Shows the quarantined files in a data grid and lets the user recover or delete the checked
 * entries. GetInstance hands out a single window. Closing the window clears that instance, so the
 * next call builds a new one. GetQuarantineFileList fills an observable collection that is bound
 * to the grid. It changes that collection only through Dispatcher.Invoke, which lets it run on a
 * worker thread. Recover and Delete both disable the grid, work through a snapshot of the checked
 * entries on a background task while updating the progress bar, and then re-enable the grid and
 * reload the list.
 */
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;

namespace AldeRix
{
    /// <summary>
    /// QuarantineWindow.xaml 的交互逻辑
    /// </summary>
    public partial class QuarantineWindow : Window
    {
        /// <summary>
        /// 防止重入锁
        /// </summary>
        private static readonly object _object = new object();

        /// <summary>
        /// 本窗口的单例实例
        /// </summary>
        public static QuarantineWindow instanceQuarantineWindow;

        /// <summary>
        /// 隔离区数据
        /// </summary>
        private readonly ObservableCollection<QuarantineGridInfo> _objQuarantineGridInfo =
            new ObservableCollection<QuarantineGridInfo>();

        /// <summary>
        /// 构造函数
        /// </summary>
        public QuarantineWindow()
        {
            InitializeComponent();
            // The collection is bound once here, so later Clear and Add calls show up in the grid
            // without setting ItemsSource again.
            QuarantineDataGrid.ItemsSource = _objQuarantineGridInfo;
            // The list is loaded once on the constructing thread and then again on a new thread.
            // Each load starts by clearing the collection.
            GetQuarantineFileList();
            new System.Threading.Thread(GetQuarantineFileList).Start();
        }

        /// <summary>
        /// Sets the four column headers from the strings returned by App.GetString, so the headers
        /// can be applied again after those strings change.
        /// </summary>
        public void RefreshDataGridHeader()
        {
            col_FilePath.Header = App.GetString("QuarantineWindowGridHeaderFilePath");
            col_ThreatName.Header = App.GetString("QuarantineWindowGridHeaderThreatName");
            col_FileSize.Header = App.GetString("QuarantineWindowGridHeaderFileSize");
            col_QuarantineTime.Header = App.GetString("QuarantineWindowGridHeaderQuarantineTime");
        }

        /// <summary>
        /// 获取隔离区警报窗口的单例句柄
        /// </summary>
        /// <returns>隔离区警报窗口的句柄</returns>
        public static QuarantineWindow GetInstance()
        {
            // Double-checked locking: the outer test skips the lock once an instance exists, and
            // the inner test stops two threads that both saw null from each creating a window.
            if (instanceQuarantineWindow == null)
            {
                lock (_object)
                {
                    if (instanceQuarantineWindow == null) instanceQuarantineWindow = new QuarantineWindow();
                }
            }

            return instanceQuarantineWindow;
        }

        /// <summary>
        /// 防止意外情况
        /// </summary>
        /// <param name="sender">发送方</param>
        /// <param name="e">事件参数</param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Clearing the static reference makes the next GetInstance create a new window instead
            // of returning this closed one, which WPF cannot show again.
            instanceQuarantineWindow = null;
        }

        /// <summary>
        /// 获取隔离区警报信息
        /// </summary>
        private void GetQuarantineFileList()
        {
            // The collection is bound to the grid, so it is cleared on the UI thread even when
            // this method runs on a worker thread.
            Dispatcher.Invoke(() => { _objQuarantineGridInfo.Clear(); });
            try
            {
                var pInfo = new System.IO.DirectoryInfo(Quarantine.QuarantineDir);
                // Each quarantined item is a .bin file, and its name without the extension is the
                // id given to LoadFileInfo; for example "abc.bin" gives "abc".
                foreach (var fileInfo in pInfo.EnumerateFiles("*.bin"))
                {
                    var fileQuarantineInfo = Quarantine.LoadFileInfo(
                        System.IO.Path.GetFileNameWithoutExtension(fileInfo.FullName), Quarantine.QuarantineDir);
                    // Entries whose info cannot be loaded are skipped. Any exception, such as a
                    // missing quarantine directory, ends the loop silently and keeps the rows
                    // added so far.
                    if (fileQuarantineInfo == null) continue;
                    // New rows start unchecked.
                    Dispatcher.Invoke(() =>
                        _objQuarantineGridInfo.Add(new QuarantineGridInfo(fileQuarantineInfo, false)));
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void Btn_SelectAll_OnClick(object sender, RoutedEventArgs e)
        {
            // Marks every loaded entry, so the next Recover or Delete acts on all of them.
            foreach (var info in _objQuarantineGridInfo) info.IsChecked = true;
        }

        private void Btn_DeselectAll_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (var info in _objQuarantineGridInfo) info.IsChecked = false;
        }

        private async void Btn_Recover_OnClick(object sender, RoutedEventArgs e)
        {
            // Disabling the grid stops the checked set from changing while the batch runs.
            QuarantineDataGrid.IsEnabled = false;
            ProgressLabel.Content = "0 %";
            ProgressView.Value = 0.0;
            Progress.Visibility = Visibility.Visible;
            // The checked items are copied on the UI thread before the background task starts, so
            // the task never reads the bound collection.
            var list = _objQuarantineGridInfo.Where(i => i.IsChecked).Select(i => i._quarantineInfo).ToList();
            await System.Threading.Tasks.Task.Run(async () =>
            {
                for (var i = 0; i < list.Count; i++)
                {
                    // The checkbox is read through the Dispatcher for each file, because controls
                    // can only be touched on the UI thread. Ticking it mid-run affects the
                    // remaining files.
                    if (Dispatcher.Invoke(() => cb_AddTrustListWhenRecover.IsChecked) == true)
                    {
                        // This is awaited, so the file's name and SHA-1 are on the trust list
                        // before the file is restored.
                        await TrustList.AddFileTrustListItem(list[i].FileName, list[i].FileSHA1);
                    }

                    Quarantine.Recover(list[i].FileId, Quarantine.QuarantineDir);
                    Dispatcher.Invoke(() =>
                    {
                        // Progress is computed with integer division from the zero-based index
                        // after each file. With 4 files, the bar shows 0, 25, 50 and 75.
                        ProgressView.Value = i * 100 / list.Count;
                        ProgressLabel.Content =
                            $"{Math.Round((double) (i * 100 / list.Count), 1, MidpointRounding.AwayFromZero)} %";
                    });
                }
            }).ContinueWith(o =>
            {
                // ContinueWith runs whether the task finished or threw, so the grid is re-enabled
                // and the list reloaded either way, after switching back to the UI thread.
                Dispatcher.Invoke(() =>
                {
                    QuarantineDataGrid.IsEnabled = true;
                    Progress.Visibility = Visibility.Hidden;
                    GetQuarantineFileList();
                });
            });
        }

        private void Btn_Delete_OnClick(object sender, RoutedEventArgs e)
        {
            QuarantineDataGrid.IsEnabled = false;
            ProgressLabel.Content = "0 %";
            ProgressView.Value = 0.0;
            Progress.Visibility = Visibility.Visible;
            var list = _objQuarantineGridInfo.Where(i => i.IsChecked).Select(i => i._quarantineInfo).ToList();
            // The handler does not await this task. It returns at once, and the continuation
            // restores the UI when the task ends.
            System.Threading.Tasks.Task.Run(() =>
            {
                for (var i = 0; i < list.Count; i++)
                {
                    Quarantine.Delete(list[i].FileId, Quarantine.QuarantineDir);
                    Dispatcher.Invoke(() =>
                    {
                        ProgressView.Value = i * 100 / list.Count;
                        ProgressLabel.Content =
                            $"{Math.Round((double) (i * 100 / list.Count), 1, MidpointRounding.AwayFromZero)} %";
                    });
                }
            }).ContinueWith(o =>
            {
                Dispatcher.Invoke(() =>
                {
                    QuarantineDataGrid.IsEnabled = true;
                    Progress.Visibility = Visibility.Hidden;
                    GetQuarantineFileList();
                });
            });
        }
    }
}

/*
 * Shows the trust list in one window whose grid is bound to an ObservableCollection that mirrors
 * TrustList.ObjFileTrustList. The window registers Refresh as TrustList.UpdateAction, so each
 * change made through TrustList starts a background thread. That thread adds missing entries and
 * then removes entries no longer in the shared list, touching the collection only through the
 * Dispatcher. The buttons pass adding, deleting, clearing, cleaning, importing and exporting to
 * TrustList, and some report the result in a message box. Closing the window clears both the
 * instance and the callback.
 */
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AldeRix
{
    /// <inheritdoc cref="Window" />
    /// <summary>
    /// 信任列表条目窗体
    /// </summary>
    public partial class TrustListWindow
    {
        /// <summary>
        /// 是否已有信任列表窗体实例
        /// </summary>
        public static TrustListWindow instanceTrustListWindow;
        /// <summary>
        /// Lock object used only by GetInstance to guard window creation.
        /// </summary>
        private static readonly object _object = new object();

        /// <summary>
        /// Serializes LoadTrustItems, so two refreshes started close together do not interleave
        /// their add and remove passes.
        /// </summary>
        private readonly object _loadingLock = new object();

        /// <summary>
        /// Holds the same FileTrustInfo objects as the shared list, added by reference, so the grid
        /// shows the cached entries themselves.
        /// </summary>
        private readonly ObservableCollection<FileTrustInfo> _fileTrustInfos =
            new ObservableCollection<FileTrustInfo>();

        /// <summary>
        /// 信任列表条目窗体构造函数
        /// </summary>
        public TrustListWindow()
        {
            InitializeComponent();
            TrustListDataGrid.ItemsSource = _fileTrustInfos;
            // Registering here means a newer window replaces any earlier callback; Window_Closed
            // clears it again.
            TrustList.UpdateAction = Refresh;
            Refresh();
        }

        public void RefreshDataGridHeader()
        {
            col_FilePath.Header = App.GetString("TrustListWindowGridHeaderFilePath");
            col_FileSHA1.Header = App.GetString("TrustListWindowGridHeaderFileHash");
        }

        private void Refresh()
        {
            // Each refresh runs on a new thread, so the UI thread does not wait for the read lock
            // while the list is walked.
            new Thread(LoadTrustItems).Start();
        }

        private void LoadTrustItems()
        {
            lock (_loadingLock)
            {
                using (new ReaderGuard(App.TrustListLock))
                {
                    // Each entry gets its own Dispatcher.Invoke that checks path and hash, so
                    // entries already shown are not added twice. The worker holds the read lock
                    // for the whole pass while the UI thread does the adding.
                    foreach (var item in TrustList.ObjFileTrustList)
                        Dispatcher.Invoke(() =>
                        {
                            if (!_fileTrustInfos.Any(i => i.FilePath == item.FilePath && i.FileSHA1 == item.FileSHA1))
                                _fileTrustInfos.Add(item);
                        });
                }

                // Removal runs on the UI thread after the read lock is released, because
                // RemoveStaleItems changes the bound collection and takes the lock itself.
                Dispatcher.Invoke(RemoveStaleItems);
            }
        }

        private void RemoveStaleItems()
        {
            // Walking backwards keeps the remaining indexes valid after RemoveAt. Each entry takes
            // the read lock separately, so writers may run between entries.
            for (var i = _fileTrustInfos.Count - 1; i >= 0; i--)
            {
                using (new ReaderGuard(App.TrustListLock))
                {
                    if (!TrustList.ObjFileTrustList.Any(j =>
                        j.FilePath == _fileTrustInfos[i].FilePath && j.FileSHA1 == _fileTrustInfos[i].FileSHA1))
                        _fileTrustInfos.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// 获取信任列表条目窗体实例
        /// </summary>
        /// <returns></returns>
        public static TrustListWindow GetInstance()
        {
            // The outer test skips the lock once a window exists, and the inner test stops two
            // callers from both creating one.
            if (instanceTrustListWindow == null)
                lock (_object)
                {
                    if (instanceTrustListWindow == null) instanceTrustListWindow = new TrustListWindow();
                }

            return instanceTrustListWindow;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Clearing both lets GetInstance build a fresh window next time and stops TrustList
            // from refreshing a closed one.
            instanceTrustListWindow = null;
            TrustList.UpdateAction = null;
        }

        private async void Btn_Add_OnClick(object sender, RoutedEventArgs e)
        {
            var sbFileSHA1 = new StringBuilder();
            var openFileDlg = new OpenFileDialog
            {
                Title = App.GetString("TrustListWindowAddOpenFileDlgTitle"),
                Multiselect = true,
                DereferenceLinks = false,
                CheckPathExists = true,
                CheckFileExists = true,
                ValidateNames = true
            };
            var result = openFileDlg.ShowDialog();
            if (result == true)
            {
                foreach (var fileName in openFileDlg.FileNames)
                {
                    // Each selected file is hashed on a pool thread and awaited in turn, so files
                    // are added one after another. A file that cannot be hashed is skipped without
                    // a message.
                    await Task.Run(async () =>
                    {
                        if (FileUtil.GetSHA1HashFromFile(fileName, ref sbFileSHA1))
                        {
                            await TrustList.AddFileTrustListItem(fileName, sbFileSHA1.ToString());
                        }
                    });
                }
            }
        }

        private async void Btn_Delete_OnClick(object sender, RoutedEventArgs e)
        {
            // With nothing selected, SelectedItem is null and the click does nothing.
            var item = (FileTrustInfo) TrustListDataGrid.SelectedItem;
            if (item != null) await TrustList.RemoveFileTrustListItem(item.FilePath, item.FileSHA1);
        }

        private async void Btn_RemoveAll_OnClick(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the list is cleared and is enabled again from the
            // result, which is true whenever the call completes.
            btn_RemoveAll.IsEnabled = false;
            var result = await TrustList.RemoveAllFileTrustListItem();
            btn_RemoveAll.IsEnabled = result;
        }

        private async void Btn_RemoveInvalid_OnClick(object sender, RoutedEventArgs e)
        {
            var removedCount = await TrustList.RemoveInvalidFileTrustListItem();
            var builder = new StringBuilder();
            // The localized format string receives the removed count as its first argument.
            builder.AppendFormat(App.GetString("TrustListWindowRemoveInvalidResult"), removedCount);
            MessageBox.Show(builder.ToString(), App.GetString("Notice"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        private async void Btn_Import_OnClick(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = App.GetString("TrustListWindowImportOpenFileDlgTitle"),
                Multiselect = false,
                CheckPathExists = true,
                CheckFileExists = true,
                ValidateNames = true
            };
            var result = openDialog.ShowDialog();
            if (result == true)
            {
                // A result of -1 means the chosen file could not be read. Any other value,
                // including 0, is the number of rows newly added.
                var i = await Task.Run(() => TrustList.ImportTrustList(openDialog.FileName));
                if (i == -1)
                {
                    MessageBox.Show(App.GetString("TrustListWindowImportFailed"), App.GetString("Warning"),
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    var builder = new StringBuilder();
                    builder.AppendFormat(App.GetString("TrustListWindowImportSuccess"), i);
                    MessageBox.Show(builder.ToString(), App.GetString("Notice"), MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
                }
            }
        }

        private void Btn_Export_OnClick(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = App.GetString("TrustListWindowExportSaveFileDlgTitle"),
                CreatePrompt = false,
                OverwritePrompt = true,
                CheckPathExists = true,
                ValidateNames = true,
                AddExtension = true,
                DefaultExt = "db"
            };
            var result = saveDialog.ShowDialog();
            if (result == true)
            {
                if (TrustList.ExportTrustList(saveDialog.FileName))
                    MessageBox.Show(App.GetString("TrustListWindowExportSuccess"), App.GetString("Notice"),
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                else
                    MessageBox.Show(App.GetString("TrustListWindowExportFailed"), App.GetString("Warning"),
                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}

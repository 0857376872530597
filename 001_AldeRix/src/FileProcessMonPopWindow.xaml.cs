/*
 * Alert window for a threat found by real-time file or process monitoring, offering to quarantine,
 * ignore or trust the item. SetAlert stores the item's path, threat name and type, together with a
 * file stream passed in by the caller. Each button closes that stream before acting, and closing
 * the window by any means removes the path from FilesMonitor's list.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;

namespace AldeRix
{
    /// <summary>
    /// Interaction logic for FileProcessMonPopWindow.xaml
    /// </summary>
    public partial class FileProcessMonPopWindow : Window
    {
        public FileProcessMonPopWindow()
        {
            InitializeComponent();

            // Places the window near the bottom-right corner of the primary screen, 300 pixels in
            // from the right edge and 485 up from the bottom.
            Left = SystemParameters.PrimaryScreenWidth - 300;
            Top = SystemParameters.PrimaryScreenHeight - 485;
        }

        private FileStream _fileStream = null;
        /// <summary>
        /// Holds a copy of the fields SetAlert takes. ScanStatus and DetectEngine keep these
        /// initial values.
        /// </summary>
        private readonly ItemScanInfo _info = new ItemScanInfo()
        {
            ScanStatus = THREATSTATUS.THREAT_NONE,
            ItemPath = null,
            ScanResult = null,
            DetectEngine = null
        };

        public void SetAlert(ItemScanInfo info, FileStream fs)
        {
            // This stream stays open until one of the three buttons closes it.
            _fileStream = fs;

            tb_ThreatName.Text = _info.ScanResult = info.ScanResult;
            tb_FilePath.Text = _info.ItemPath = info.ItemPath;
            _info.ItemType = info.ItemType;
            switch (info.ItemType)
            {
                case ITEMTYPE.ITEM_FILE:
                    LbTitle.Content = App.GetString("FileMonPopTitle");
                    break;
                case ITEMTYPE.ITEM_PROCESS:
                    LbTitle.Content = App.GetString("ProcessMonPopTitle");
                    break;
                default:
                    break;
            }
            
        }

        private void Btn_Clean_Click(object sender, RoutedEventArgs e)
        {
            _fileStream?.Close();
            _fileStream?.Dispose();

            Quarantine.Isolate(_info.ItemPath, _info.ScanResult, Quarantine.QuarantineDir);
            Close();
        }

        private void Btn_Ignore_Click(object sender, RoutedEventArgs e)
        {
            _fileStream?.Close();
            _fileStream?.Dispose();
            Close();
        }

        private async void Btn_Trust_Click(object sender, RoutedEventArgs e)
        {
            _fileStream?.Close();
            _fileStream?.Dispose();

            StringBuilder sHA1 = new StringBuilder();
            // The item is trusted only if its SHA1 hash can be computed; otherwise the window just
            // closes.
            if (FileUtil.GetSHA1HashFromFile(_info.ItemPath, ref sHA1))
            {
                await TrustList.AddFileTrustListItem(_info.ItemPath, sHA1.ToString());
            }
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Runs on every close, including those caused by the buttons. If SetAlert was never
            // called, the path passed here is null.
            FilesMonitor.RemoveFromList(_info.ItemPath);

        }
    }
}

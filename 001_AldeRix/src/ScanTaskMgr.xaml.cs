/*
 * Lists the scans in ScanTask.ScanLists and passes the user's per-scan actions to the main page.
 * The constructor fills the collection with the current GUIDs, then starts a thread that works on
 * the UI thread every 500 ms. Each round it drops rows whose GUID has left ScanLists, adds new
 * ones, copies progress fields, and writes a threat summary back into each shared scan entry.
 * Button handlers find the clicked row's GUID by walking the visual tree, then call the delegate
 * with an action code.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AldeRix
{
    public partial class ScanTaskMgr
    {
        private Action<string, int> _mainPageDelegate;
        /// <summary>
        /// Bound to ScanTaskList; the polling thread keeps one ScanInfo in it for each GUID in
        /// ScanLists.
        /// </summary>
        public ObservableCollection<ScanInfo> ScanInfoCollection = new ObservableCollection<ScanInfo>();

        public ScanTaskMgr()
        {
            InitializeComponent();
            ScanTaskList.ItemsSource = ScanInfoCollection;
            foreach (var pair in ScanTask.ScanLists)
            {
                ScanInfoCollection.Add(new ScanInfo
                {
                    ScanGuid = pair.Key
                });
            }

            // The loop never exits; an exception in a round is swallowed, and polling resumes
            // after the sleep.
            new Thread(() =>
            {
                // noinspection InfiniteLoopStatement
                while (true)
                {
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // clear removed
                            for (var i = ScanInfoCollection.Count - 1; i >= 0; i--)
                            {
                                // Walks backwards so that RemoveAt doesn't shift indices that are
                                // still to be checked.
                                if (
                                    !ScanTask.ScanLists.Any(entry => entry.Key == ScanInfoCollection[i].ScanGuid))
                                {
                                    ScanInfoCollection.RemoveAt(i);
                                }
                            }

                            // add import
                            foreach (var pair in ScanTask.ScanLists)
                            {
                                // The per-entry try keeps one failing entry from stopping the
                                // updates of the rest.
                                try
                                {
                                    var find = ScanInfoCollection.FirstOrDefault(t => t.ScanGuid == pair.Key);
                                    if (find == null)
                                    {
                                        find = new ScanInfo {ScanGuid = pair.Key};
                                        ScanInfoCollection.Add(find);
                                    }
                                    find.CurrentFile = pair.Value.CurrentFile;
                                    find.Progress = pair.Value.Progress;
                                    if (pair.Value.ThreatList.Count == 0)
                                    {
                                        // The summary is stored on the shared scan entry itself,
                                        // so ScanTaskDetails, which copies ScanSummary, shows the
                                        // same text.
                                        pair.Value.ScanSummary = App.GetString("ScanInfoScanSummaryNoThreatFound");
                                    }
                                    else
                                    {
                                        var sb = new System.Text.StringBuilder();
                                        // The threat count is format argument 0 of the localized
                                        // string.
                                        sb.AppendFormat(App.GetString("ScanInfoScanSummaryThreatFound"), pair.Value.ThreatList.Count);
                                        pair.Value.ScanSummary = sb.ToString();
                                    }

                                    find.ScanSummary = pair.Value.ScanSummary;
                                    find.Type = pair.Value.Type;
                                    find.ScanProgressState = pair.Value.ScanProgressState;
                                }
                                catch { }
                            }

                            if (ScanInfoCollection.Count == 0)
                            {
                                // The empty-state label is visible only while no scans are listed;
                                // Hidden keeps its layout space.
                                LbNoScanTask.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                LbNoScanTask.Visibility = Visibility.Hidden;
                            }

                        });
                    }
                    catch { }

                    Thread.Sleep(500);
                }
                // ReSharper disable once FunctionNeverReturns
            }).Start();
        }

        public void SetMainPageDelegate(Action<string, int> t)
        {
            // Must be set before any button handler runs, since the handlers call it without a
            // null check.
            _mainPageDelegate = t;
        }

        private string GetScanGuid(MouseButtonEventArgs e)
        {
            // Climbs from the clicked element through its visual parents to the first DockPanel
            // that holds a TextBlock, and returns that text as the GUID. Returns null if no
            // ancestor matches.
            var source = (DependencyObject)e.OriginalSource;

            while (source != null)
            {
                if (source is DockPanel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        if (child is TextBlock textBlock)
                        {
                            return textBlock.Text;
                        }
                    }
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return null;
        }

        private void BtnRemoveClick(object sender, MouseButtonEventArgs e)
        {
            var guid = GetScanGuid(e);
            if (guid != null)
            {
                // Action codes sent to the main page are 0 for remove, 1 for pause, 2 for stop and
                // 3 for details.
                _mainPageDelegate(guid, 0);
            }
        }

        private void BtnPauseClick(object sender, MouseButtonEventArgs e)
        {
            var guid = GetScanGuid(e);
            if (guid != null)
            {
                _mainPageDelegate(guid, 1);
            }
        }

        private void BtnStopClick(object sender, MouseButtonEventArgs e)
        {
            var guid = GetScanGuid(e);
            if (guid != null)
            {
                _mainPageDelegate(guid, 2);
            }
        }

        private void BtnDetailsClick(object sender, MouseButtonEventArgs e)
        {
            var guid = GetScanGuid(e);
            if (guid != null)
            {
                _mainPageDelegate(guid, 3);
            }
        }
    }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AldeRix.Models;

namespace AldeRix
{
    /// <summary>
    /// Lists the log sets, newest first, and the details of the selected one. The shared context
    /// is read under LogsHelper.DataBaseLock, as the log queue writes through it.
    /// </summary>
    public partial class LogsViewer : Window
    {
        private static LogsViewer instanceLogsViewer;
        private static readonly object _object = new Object();

        private LogsViewer()
        {
            InitializeComponent();
            using (new ReaderGuard(LogsHelper.DataBaseLock))
            {
                LogsSummaryDataGrid.ItemsSource = LogsHelper.Log.LogsSummaries.OrderByDescending(i => i.Time).ToList();
            }
        }

        /// <summary>
        /// Same single-instance pattern as License: Window_Closed clears the field, because a
        /// closed WPF window cannot be shown again.
        /// </summary>
        public static LogsViewer GetInstance()
        {
            if (instanceLogsViewer == null)
                lock (_object)
                {
                    if (instanceLogsViewer == null)
                        instanceLogsViewer = new LogsViewer();
                }

            return instanceLogsViewer;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            instanceLogsViewer = null;
        }

        private void LogsSummaryDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(LogsSummaryDataGrid.SelectedItem is LogsSummary summary))
                return;
            using (new ReaderGuard(LogsHelper.DataBaseLock))
            {
                LogsDetailsDataGrid.ItemsSource = LogsHelper.Log.LogsDetails.Where(i => i.Guid == summary.Guid)
                    .OrderBy(i => i.Id).ToList();
            }
        }
    }
}

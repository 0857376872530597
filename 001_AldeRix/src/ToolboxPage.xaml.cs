/*
 * A page with three buttons that each open a tool window for logs, quarantine or the trust list,
 * getting it through that window's static GetInstance and bringing it forward.
 */
namespace AldeRix
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Toolbox page
    /// </summary>
    public partial class ToolboxPage : Page
    {
        /// <summary>
        /// Creates instance of <see cref="ToolboxPage"/>
        /// </summary>
        public ToolboxPage()
        {
            // Loads the page's XAML, which creates the buttons and attaches their click handlers.
            this.InitializeComponent();
        }

        /// <summary>
        /// Called when <see cref="btn_Logs"/> is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Logs_Click(object sender, RoutedEventArgs e)
        {
            // Show makes the window visible, Normal restores it if it was minimized, and Activate
            // brings it to the front with focus.
            LogsViewer.GetInstance().Show();
            LogsViewer.GetInstance().WindowState = WindowState.Normal;
            LogsViewer.GetInstance().Activate();
        }

        private void Btn_Quarantine_OnClick(object sender, RoutedEventArgs e)
        {
            // Same show, restore and activate steps as the logs button.
            QuarantineWindow.GetInstance().Show();
            QuarantineWindow.GetInstance().WindowState = WindowState.Normal;
            QuarantineWindow.GetInstance().Activate();
        }

        private void Btn_TrustList_OnClick(object sender, RoutedEventArgs e)
        {
            // Same show, restore and activate steps as the logs button.
            TrustListWindow.GetInstance().Show();
            TrustListWindow.GetInstance().WindowState = WindowState.Normal;
            TrustListWindow.GetInstance().Activate();
        }
    }
}

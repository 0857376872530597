/*
 * Shows one license window at a time, showing the current Windows user name with the free-license
 * element visible.
 */
using System;
using System.Windows;

namespace AldeRix
{
    public partial class License : Window
    {
        private static License instanceLicense;
        private static readonly object _object = new Object();

        private License()
        {
            InitializeComponent();
            User.Content = GetSystemUserName();
            FreeLicense.Visibility = Visibility.Visible;
        }

        private string GetSystemUserName()
        {
            return Environment.UserName;
        }

        /// <summary>
        /// The double-checked lock creates the window once; Window_Closed clears the field, so the
        /// next call builds a fresh window, since a closed WPF window cannot be shown again.
        /// </summary>
        public static License GetInstance()
        {
            if (instanceLicense == null)
                lock (_object)
                {
                    if (instanceLicense == null)
                        instanceLicense = new License();
                }

            return instanceLicense;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            instanceLicense = null;
        }
    }
}

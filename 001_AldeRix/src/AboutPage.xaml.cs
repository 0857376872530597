/*
 * Shows the program version and a news list read from a remote RSS feed, and opens web pages from
 * the page's links. The constructor fills the version text once. Each Page_Loaded clears the list
 * and starts a background task that downloads the feed, walks it with an XmlReader to build
 * NewsItem objects, and hands the finished list back to the UI thread. Selecting a news entry
 * opens its link only when it is an absolute http or https address, and each link handler opens a
 * URL from the resources and reports failure in a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.IO;

namespace AldeRix
{
    /// <summary>
    /// AboutPage.xaml 的交互逻辑
    /// </summary>
    public partial class AboutPage : Page
    {
        public AboutPage()
        {
            InitializeComponent();
            //初始化页面信息
            UpdateInfo();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //  标记页面为正在获取信息
            LbFetching.Content = "Fetching data...";
            LbFetching.Visibility = Visibility.Visible;
            // Page_Loaded runs again each time the page is shown, so the old list is dropped and
            // the feed is fetched anew.
            NewsList.ItemsSource = null;

            // The download and parsing run off the UI thread. WPF controls may only be touched on
            // their own thread, so results return through Dispatcher.Invoke.
            Task.Run(async () =>
            {
                List<NewsItem> items = new List<NewsItem>();
                try
                {
                    HttpClient httpClient = new HttpClient();
                    var rssData = await httpClient.GetStringAsync("http://blog.vendor-site.example/feed");
                    var reader = XmlReader.Create(new StringReader(rssData));
                    // newsItem is the item being built. inItem is true only between an <item>
                    // start tag and its end tag, so channel-level title, link and description
                    // elements are skipped.
                    NewsItem newsItem = null;
                    bool inItem = false;
                    while (reader.Read())
                    {
                        // The reader reports the name "item" for both the start tag and the end
                        // tag, so NodeType picks which one it is: the start creates a new
                        // NewsItem, and the end adds it to the list.
                        if (reader.Name == "item")
                        {
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    newsItem = new NewsItem();
                                    inItem = true;
                                    break;
                                case XmlNodeType.EndElement:
                                    items.Add(newsItem);
                                    inItem = false;
                                    break;
                            }
                        }
                        // Each child case moves one node forward to reach the element's content.
                        // An empty element yields no Text node and leaves the property null.
                        if (inItem)
                        {
                            switch (reader.Name)
                            {
                                case "title":
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text) newsItem.Title = reader.Value;
                                    break;
                                case "link":
                                    reader.Read();
                                    if (reader.NodeType == XmlNodeType.Text) newsItem.Url = reader.Value;
                                    break;
                                case "pubDate":
                                    reader.Read();
                                    // The date is parsed and written back in the current culture's
                                    // default format. A value that cannot be parsed throws, and
                                    // the catch below then shows the error text instead of any
                                    // items.
                                    if (reader.NodeType == XmlNodeType.Text) newsItem.Time = Convert.ToDateTime(reader.Value).ToString();
                                    break;
                                case "description":
                                    reader.Read();
                                    // Only a CDATA section is taken as the description, so
                                    // plain-text descriptions stay null.
                                    if (reader.NodeType == XmlNodeType.CDATA) newsItem.Description = reader.Value;
                                    break;
                            }
                        }
                    }

                    Dispatcher.Invoke(() =>
                    {
                        NewsList.ItemsSource = items;
                        LbFetching.Visibility = Visibility.Hidden;
                    });
                }
                catch
                {
                    // On any failure the label stays visible with the error text and the list
                    // stays empty.
                    Dispatcher.Invoke(() =>
                    {
                        LbFetching.Content = "Fetching error";
                    });
                }
            });
        }

        private void NewsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (NewsList.SelectedItem is NewsItem newsItem)
            {
                try
                {
                    // Links that are not absolute http or https addresses are ignored. Opening the
                    // link through Process.Start can still fail, and that failure is dropped
                    // without notice.
                    if (Uri.TryCreate(newsItem.Url, UriKind.Absolute, out Uri uri) &&
                        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                    {
                        Process.Start(uri.AbsoluteUri);
                    }
                }
                catch
                {

                }
            }
        }

        public void UpdateInfo()
        {
            tb_ProgramVersion.Text = VersionInfo.ProgramVer;
        }

        private void DP_OfficialWebsite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any exception from Process.Start is shown as a localized error message. The four
                // handlers below follow the same pattern with other resource URLs.
                Process.Start(Properties.Resources.OfficialWebsiteURL);
            }
            catch (Exception)
            {
                MessageBox.Show(App.GetString("OpenUrlError"), App.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DP_OfficialBlog_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.OfficialBlogURL);
            }
            catch (Exception)
            {
                MessageBox.Show(App.GetString("OpenUrlError"), App.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DP_OfficialForum_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.OfficialForumURL);
            }
            catch (Exception)
            {
                MessageBox.Show(App.GetString("OpenUrlError"), App.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DP_Donate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.DonateURL);
            }
            catch (Exception)
            {
                MessageBox.Show(App.GetString("OpenUrlError"), App.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DP_IconProvider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.IconProviderURL);
            }
            catch (Exception)
            {
                MessageBox.Show(App.GetString("OpenUrlError"), App.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// One feed entry as bound to the news list. Time holds an already formatted string, and any
    /// property not found in the feed stays null.
    /// </summary>
    public class NewsItem
    {
        public string Title { get; set; }
        public string Time { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
    }
}

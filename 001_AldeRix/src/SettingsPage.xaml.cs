/*
 * Settings page that shows values from ProgramConfig in combo boxes, checkboxes and a text box,
 * and saves each user change twice: once to the in-memory ProgramConfig field and once through
 * ProgramConfig.SetProgramConfig under a section and key. The constructor binds five
 * ObservableCollection lists of SettingInfo to the combo boxes and fills them with
 * RefreshListsValue. It sets the checkboxes from the config and only then subscribes the change
 * handlers, so loading the initial values does not run them. Changing the language swaps the first
 * merged resource dictionary, relabels the lists, raises RefreshPageContentEvent and rebuilds an
 * existing context menu. Four anchor buttons scroll the page, and the scroll offset decides which
 * button is highlighted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AldeRix
{
    /// <summary>
    ///     SettingsPage.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Each list is set as a combo box ItemsSource in the constructor, and the lists are never
        /// replaced. Because they are ObservableCollections, the Clear and Add calls in
        /// RefreshListsValue reach the combo boxes without rebinding.
        /// </summary>
        private readonly ObservableCollection<SettingInfo> LanguageList = new ObservableCollection<SettingInfo>();

        private readonly ObservableCollection<SettingInfo> ProtectionActionList = new ObservableCollection<SettingInfo>();

        private readonly ObservableCollection<SettingInfo> ScanActionList = new ObservableCollection<SettingInfo>();

        private readonly ObservableCollection<SettingInfo> ScanPriorityList = new ObservableCollection<SettingInfo>();

        private readonly ObservableCollection<SettingInfo> UpdateServerList = new ObservableCollection<SettingInfo>();

        public SettingsPage()
        {
            InitializeComponent();

            // Items are shown by SettingInfo.Name, the localized text. SelectedValue reads and
            // writes SettingInfo.Value, the string code that the selection handlers parse and
            // store.
            cmb_Language.ItemsSource = LanguageList;
            cmb_Language.DisplayMemberPath = "Name";
            cmb_Language.SelectedValuePath = "Value";

            cmb_ScanAction.ItemsSource = ScanActionList;
            cmb_ScanAction.DisplayMemberPath = "Name";
            cmb_ScanAction.SelectedValuePath = "Value";

            cmb_ScanPriority.ItemsSource = ScanPriorityList;
            cmb_ScanPriority.DisplayMemberPath = "Name";
            cmb_ScanPriority.SelectedValuePath = "Value";

            cmb_ProtectionAction.ItemsSource = ProtectionActionList;
            cmb_ProtectionAction.DisplayMemberPath = "Name";
            cmb_ProtectionAction.SelectedValuePath = "Value";

            cmb_UpdateServer.ItemsSource = UpdateServerList;
            cmb_UpdateServer.DisplayMemberPath = "Name";
            cmb_UpdateServer.SelectedValuePath = "Value";

            // The cast drops fractional hours, so a period of 90 minutes shows as "1" and 36 hours
            // shows as "36".
            tb_UpdatePeriod.Text = ((int)ProgramConfig.Update_Period.TotalHours).ToString();

            // Lists and checkboxes are filled before any handler below is attached, so setting
            // SelectedValue and IsChecked here writes nothing back to the config.
            RefreshListsValue();

            InitCheckboxStatus();

            // Events
            cmb_Language.SelectionChanged += Cmb_Language_OnSelectionChanged;

            cb_ScanLog.Unchecked += Cb_Scan_OnUnchecked;
            cb_ScanLog.Checked += Cb_Scan_OnChecked;

            cb_ScanHeur.Unchecked += Cb_Scan_OnUnchecked;
            cb_ScanHeur.Checked += Cb_Scan_OnChecked;

            cb_ScanCloud.Unchecked += Cb_Scan_OnUnchecked;
            cb_ScanCloud.Checked += Cb_Scan_OnChecked;

            cb_ScanEnhanced.Unchecked += Cb_Scan_OnUnchecked;
            cb_ScanEnhanced.Checked += Cb_Scan_OnChecked;

            cb_ScanBackup.Unchecked += Cb_Scan_OnUnchecked;
            cb_ScanBackup.Checked += Cb_Scan_OnChecked;

            cmb_ScanAction.SelectionChanged += Cmb_ScanAction_OnSelectionChanged;
            cmb_ScanPriority.SelectionChanged += Cmb_ScanPriority_OnSelectionChanged;

            cb_ProtectionLogFileMon.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionLogFileMon.Checked += Cb_Protection_OnChecked;

            cb_ProtectionLogProcMon.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionLogProcMon.Checked += Cb_Protection_OnChecked;

            cb_ProtectionLogRegMon.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionLogRegMon.Checked += Cb_Protection_OnChecked;

            cb_ProtectionLogBehaviorMon.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionLogBehaviorMon.Checked += Cb_Protection_OnChecked;

            cb_ProtectionHeur.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionHeur.Checked += Cb_Protection_OnChecked;

            cb_ProtectionCloud.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionCloud.Checked += Cb_Protection_OnChecked;

            cb_ProtectionBackup.Unchecked += Cb_Protection_OnUnchecked;
            cb_ProtectionBackup.Checked += Cb_Protection_OnChecked;

            cmb_ProtectionAction.SelectionChanged += Cmb_ProtectionAction_OnSelectionChanged;

            cmb_UpdateServer.SelectionChanged += Cmb_UpdateServer_OnSelectionChanged;
        }

        /// <summary>
        /// Raised only by the language handler, with a null sender and null args, so subscribers
        /// must not read either of them.
        /// </summary>
        public event EventHandler<EventArgs> RefreshPageContentEvent;

        /// <summary>
        /// Rebuilds the combo lists with text in the current language and then reapplies each
        /// stored selection. It runs from the constructor and again after each language change.
        /// </summary>
        private void RefreshListsValue()
        {
            // Clearing a bound list removes the selected item, so the selection handlers can see a
            // null SelectedValue during this method. That is why each of them returns early on
            // null.
            ScanActionList.Clear();
            ScanPriorityList.Clear();
            ProtectionActionList.Clear();
            UpdateServerList.Clear();

            // The language list is never cleared. An entry that already exists only has its Name
            // replaced, which keeps the current language selection in place while the language
            // handler is still running. Entries are added only on the first call.
            if (LanguageList.FirstOrDefault(i => i.Value == "en_US") != null)
            {
                LanguageList.FirstOrDefault(i => i.Value == "en_US").Name =
                    App.GetString("SettingsPageItemGeneralLanguageEnUs");
            }
            else
            {
                LanguageList.Add(new SettingInfo("en_US", App.GetString("SettingsPageItemGeneralLanguageEnUs")));
            }

            if (LanguageList.FirstOrDefault(i => i.Value == "zh_CN") != null)
            {
                LanguageList.FirstOrDefault(i => i.Value == "zh_CN").Name =
                    App.GetString("SettingsPageItemGeneralLanguageZhCn");
            }
            else
            {
                LanguageList.Add(new SettingInfo("zh_CN", App.GetString("SettingsPageItemGeneralLanguageZhCn")));
            }

            if (LanguageList.FirstOrDefault(i => i.Value == "zh_TW") != null)
            {
                LanguageList.FirstOrDefault(i => i.Value == "zh_TW").Name =
                    App.GetString("SettingsPageItemGeneralLanguageZhTw");
            }
            else
            {
                LanguageList.Add(new SettingInfo("zh_TW", App.GetString("SettingsPageItemGeneralLanguageZhTw")));
            }

            if (LanguageList.FirstOrDefault(i => i.Value == "fr_FR") != null)
            {
                LanguageList.FirstOrDefault(i => i.Value == "fr_FR").Name =
                    App.GetString("SettingsPageItemGeneralLanguageFrFr");
            }
            else
            {
                LanguageList.Add(new SettingInfo("fr_FR", App.GetString("SettingsPageItemGeneralLanguageFrFr")));
            }

            if (LanguageList.FirstOrDefault(i => i.Value == "ja_JP") != null)
            {
                LanguageList.FirstOrDefault(i => i.Value == "ja_JP").Name =
                    App.GetString("SettingsPageItemGeneralLanguageJaJp");
            }
            else
            {
                LanguageList.Add(new SettingInfo("ja_JP", App.GetString("SettingsPageItemGeneralLanguageJaJp")));
            }

            // The values are integer strings, so the selection handlers can use int.Parse on them.
            // For example, choosing the second scan action passes "1", and Scan_AutoRemove becomes
            // 1.
            ScanActionList.Add(new SettingInfo("0", App.GetString("SettingsPageItemScanAutoRemove0")));
            ScanActionList.Add(new SettingInfo("1", App.GetString("SettingsPageItemScanAutoRemove1")));
            ScanActionList.Add(new SettingInfo("2", App.GetString("SettingsPageItemScanAutoRemove2")));

            ScanPriorityList.Add(new SettingInfo("-2", App.GetString("SettingsPageItemScanPriority-2")));
            ScanPriorityList.Add(new SettingInfo("-1", App.GetString("SettingsPageItemScanPriority-1")));
            ScanPriorityList.Add(new SettingInfo("0", App.GetString("SettingsPageItemScanPriority0")));
            ScanPriorityList.Add(new SettingInfo("1", App.GetString("SettingsPageItemScanPriority1")));
            ScanPriorityList.Add(new SettingInfo("2", App.GetString("SettingsPageItemScanPriority2")));

            ProtectionActionList.Add(new SettingInfo("0", App.GetString("SettingsPageItemProtectionAutoRemove0")));
            ProtectionActionList.Add(new SettingInfo("1", App.GetString("SettingsPageItemProtectionAutoRemove1")));

            UpdateServerList.Add(new SettingInfo("0", App.GetString("SettingsPageItemUpdateServer0")));
            UpdateServerList.Add(new SettingInfo("1", App.GetString("SettingsPageItemUpdateServer1")));

            // Selections are reassigned here because the Clear calls above removed the items that
            // were selected before.
            cmb_Language.SelectedValue = ProgramConfig.Common_Language;

            cmb_ScanAction.SelectedValue = ProgramConfig.Scan_AutoRemove;
            cmb_ScanPriority.SelectedValue = ProgramConfig.Scan_ScanPriority;

            cmb_ProtectionAction.SelectedValue = ProgramConfig.Protection_AutoRemove;

            cmb_UpdateServer.SelectedValue = ProgramConfig.Update_Server;
        }

        /// <summary>
        /// Any nonzero stored value counts as checked; only 0 leaves a box unchecked. This runs
        /// before the Checked and Unchecked handlers are attached, so it does not write the config
        /// again.
        /// </summary>
        private void InitCheckboxStatus()
        {
            cb_ScanLog.IsChecked = ProgramConfig.Scan_Log != 0;
            cb_ScanHeur.IsChecked = ProgramConfig.Scan_Heur != 0;
            cb_ScanCloud.IsChecked = ProgramConfig.Scan_Cloud != 0;
            cb_ScanEnhanced.IsChecked = ProgramConfig.Scan_EnhancedMode != 0;
            cb_ScanBackup.IsChecked = ProgramConfig.Scan_BackupBeforeResolve != 0;

            cb_ProtectionLogFileMon.IsChecked = ProgramConfig.Protection_FileMonLog != 0;
            cb_ProtectionLogProcMon.IsChecked = ProgramConfig.Protection_ProcessMonLog != 0;
            cb_ProtectionLogRegMon.IsChecked = ProgramConfig.Protection_RegMonLog != 0;
            cb_ProtectionLogBehaviorMon.IsChecked = ProgramConfig.Protection_BehaviorMonLog != 0;

            cb_ProtectionHeur.IsChecked = ProgramConfig.Protection_Heur != 0;
            cb_ProtectionCloud.IsChecked = ProgramConfig.Protection_Cloud != 0;
            cb_ProtectionBackup.IsChecked = ProgramConfig.Protection_BackupBeforeResolve != 0;
        }

        /// <summary>
        /// Combo item that pairs a fixed code (Value) with display text (Name). The text can be
        /// changed later, when the language changes.
        /// </summary>
        public class SettingInfo : INotifyPropertyChanged
        {
            private string _name;

            public SettingInfo(string Value, string Name)
            {
                this.Value = Value;
                this.Name = Name;
            }

            public string Value { get; }

            public string Name
            {
                get => _name;
                set
                {
                    _name = value;
                    // Raising PropertyChanged lets a combo box bound through DisplayMemberPath
                    // redraw a renamed language entry without rebuilding the list.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        #region 锚点

        /// <summary>
        /// The index order General, Scan, Protection, Update is the one that the click handlers and
        /// the scroll thresholds use. An index outside 0 to 3 leaves every button as it was.
        /// </summary>
        private void HighlightButton(int index)
        {
            var buttons = new[] { General, Scan, Protection, Update };

            if (index < 0 || index >= buttons.Length)
            {
                return;
            }

            for (var i = 0; i < buttons.Length; i++)
            {
                if (i == index)
                {
                    // Exactly one button is bold and green at a time; each other button is set
                    // back to regular weight and DeepSkyBlue.
                    buttons[i].FontWeight = FontWeights.Bold;
                    buttons[i].Foreground = Brushes.Green;
                }
                else
                {
                    buttons[i].FontWeight = FontWeights.Regular;
                    buttons[i].Foreground = Brushes.DeepSkyBlue;
                }
            }
        }

        /// <summary>
        /// The thresholds 4, 12 and 22 are the same offsets the anchor buttons scroll to. An offset
        /// of 10 highlights index 1 (Scan), 12 highlights index 2 (Protection), and 22 or more
        /// highlights index 3 (Update).
        /// </summary>
        private void ScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalOffset < 4)
            {
                HighlightButton(0);
            }
            else if (e.VerticalOffset < 12)
            {
                HighlightButton(1);
            }
            else if (e.VerticalOffset < 22)
            {
                HighlightButton(2);
            }
            else
            {
                HighlightButton(3);
            }
        }

        private void General_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(0);
            // The button is highlighted before the scroll. If the offset then changes,
            // ScrollChanged runs and highlights by offset again.
            ScrollViewer.ScrollToVerticalOffset(0);
        }

        private void Scan_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(1);
            ScrollViewer.ScrollToVerticalOffset(4);
        }

        private void Protection_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(2);
            ScrollViewer.ScrollToVerticalOffset(12);
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            HighlightButton(3);
            // ScrollToVerticalOffset clamps to the scrollable range. If the content cannot scroll
            // as far as 22, the resulting ScrollChanged may highlight Protection instead of
            // Update.
            ScrollViewer.ScrollToVerticalOffset(22);
        }

        #endregion 锚点

        #region 常规

        /// <summary>
        /// The button is disabled while the cache is cleared. It is enabled again only when the
        /// call returns true; after a false result it stays disabled for as long as the page
        /// exists.
        /// </summary>
        private async void Btn_ClearFileCache_OnClick(object sender, RoutedEventArgs e)
        {
            btn_ClearFileCache.IsEnabled = false;
            var result = await FileCache.RemoveAllFileCacheListItem();
            btn_ClearFileCache.IsEnabled = result;
        }

        private void Btn_AddCtxMenu_OnClick(object sender, RoutedEventArgs e)
        {
            CtxMenuUtil.CreateCtxMenu();
        }

        private void Btn_RemoveCtxMenu_OnClick(object sender, RoutedEventArgs e)
        {
            CtxMenuUtil.RemoveCtxMenu();
        }

        #endregion 常规

        #region 扫描

        private void Cb_Scan_OnUnchecked(object sender, RoutedEventArgs e)
        {
            // Each subscribed checkbox must have a Tag, because a null Tag throws here. The Tag is
            // the config key under "Scan", and it chooses which in-memory field is updated.
            var tag = (sender as CheckBox).Tag.ToString();

            switch (tag)
            {
                case "Log":
                    ProgramConfig.Scan_Log = 0;
                    break;

                case "Heur":
                    ProgramConfig.Scan_Heur = 0;
                    break;

                case "Cloud":
                    ProgramConfig.Scan_Cloud = 0;
                    break;

                case "EnhancedMode":
                    ProgramConfig.Scan_EnhancedMode = 0;
                    break;

                case "BackupBeforeResolve":
                    ProgramConfig.Scan_BackupBeforeResolve = 0;
                    break;
            }

            // The config is written even when the tag matches no case above; in that case no
            // in-memory field changes.
            ProgramConfig.SetProgramConfig("Scan", tag, "0");
        }

        private void Cb_Scan_OnChecked(object sender, RoutedEventArgs e)
        {
            var tag = (sender as CheckBox).Tag.ToString();

            switch (tag)
            {
                case "Log":
                    ProgramConfig.Scan_Log = 1;
                    break;

                case "Heur":
                    ProgramConfig.Scan_Heur = 1;
                    break;

                case "Cloud":
                    ProgramConfig.Scan_Cloud = 1;
                    break;

                case "EnhancedMode":
                    ProgramConfig.Scan_EnhancedMode = 1;
                    break;

                case "BackupBeforeResolve":
                    ProgramConfig.Scan_BackupBeforeResolve = 1;
                    break;
            }

            // Same flow as the unchecked handler, with the value 1 in place of 0.
            ProgramConfig.SetProgramConfig("Scan", tag, "1");
        }

        #endregion 扫描

        #region 防护

        private void Cb_Protection_OnUnchecked(object sender, RoutedEventArgs e)
        {
            // The Tag is the key under the "Protection" section. "Heur", "Cloud" and
            // "BackupBeforeResolve" also appear as tags of scan checkboxes; they stay apart
            // because they are written under a different section.
            var tag = (sender as CheckBox).Tag.ToString();

            switch (tag)
            {
                case "FileMonLog":
                    ProgramConfig.Protection_FileMonLog = 0;
                    break;

                case "ProcessMonLog":
                    ProgramConfig.Protection_ProcessMonLog = 0;
                    break;

                case "RegMonLog":
                    ProgramConfig.Protection_RegMonLog = 0;
                    break;

                case "BehaviorMonLog":
                    ProgramConfig.Protection_BehaviorMonLog = 0;
                    break;

                case "Heur":
                    ProgramConfig.Protection_Heur = 0;
                    break;

                case "Cloud":
                    ProgramConfig.Protection_Cloud = 0;
                    break;

                case "BackupBeforeResolve":
                    ProgramConfig.Protection_BackupBeforeResolve = 0;
                    break;
            }

            // Written whether or not the tag matched a case, just as in the scan handlers.
            ProgramConfig.SetProgramConfig("Protection", tag, "0");
        }

        private void Cb_Protection_OnChecked(object sender, RoutedEventArgs e)
        {
            var tag = (sender as CheckBox).Tag.ToString();

            switch (tag)
            {
                case "FileMonLog":
                    ProgramConfig.Protection_FileMonLog = 1;
                    break;

                case "ProcessMonLog":
                    ProgramConfig.Protection_ProcessMonLog = 1;
                    break;

                case "RegMonLog":
                    ProgramConfig.Protection_RegMonLog = 1;
                    break;

                case "BehaviorMonLog":
                    ProgramConfig.Protection_BehaviorMonLog = 1;
                    break;

                case "Heur":
                    ProgramConfig.Protection_Heur = 1;
                    break;

                case "Cloud":
                    ProgramConfig.Protection_Cloud = 1;
                    break;

                case "BackupBeforeResolve":
                    ProgramConfig.Protection_BackupBeforeResolve = 1;
                    break;
            }

            // Mirror of the unchecked handler: the in-memory field and the stored value both
            // become 1.
            ProgramConfig.SetProgramConfig("Protection", tag, "1");
        }

        #endregion 防护

        #region 选择列表项回调

        private void Cmb_Language_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null value appears while the lists are being rebuilt, and in that case nothing is
            // saved.
            if (cmb_Language.SelectedValue == null)
            {
                return;
            }

            // The code is stored first, so the dictionary path below uses the new value.
            ProgramConfig.Common_Language = cmb_Language.SelectedValue.ToString();
            ProgramConfig.SetProgramConfig("Common", "Language", ProgramConfig.Common_Language);
            // Replaces the first merged dictionary with Languages\{code}.xaml. For example, zh_CN
            // loads Languages\zh_CN.xaml as a relative URI.
            Application.Current.Resources.MergedDictionaries[0] =
                new ResourceDictionary
                {
                    Source = new Uri(string.Format(
                        "Languages\\{0}.xaml", ProgramConfig.Common_Language), UriKind.Relative)
                };

            // This only relabels the lists after the dictionary swap. The language entries are
            // renamed in place, so this handler is not raised again for the same choice.
            RefreshListsValue();

            RefreshPageContentEvent?.Invoke(null, null);

            // The context menu is created again only when CheckCtxMenu reports that one exists;
            // otherwise no menu is added.
            if (CtxMenuUtil.CheckCtxMenu())
            {
                CtxMenuUtil.CreateCtxMenu();
            }
        }

        private void Cmb_ScanAction_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmb_ScanAction.SelectedValue == null)
            {
                return;
            }

            // int.Parse can rely on the input here, because every Value in ScanActionList is one
            // of "0", "1" or "2".
            ProgramConfig.Scan_AutoRemove =
                int.Parse(cmb_ScanAction.SelectedValue.ToString());
            ProgramConfig.SetProgramConfig("Scan", "AutoRemove", ProgramConfig.Scan_AutoRemove.ToString());
        }

        private void Cmb_ScanPriority_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmb_ScanPriority.SelectedValue == null)
            {
                return;
            }

            // The priority codes run from -2 to 2, so negative values reach the config as text
            // such as "-1".
            ProgramConfig.Scan_ScanPriority =
                int.Parse(cmb_ScanPriority.SelectedValue.ToString());
            ProgramConfig.SetProgramConfig("Scan", "ScanPriority", ProgramConfig.Scan_ScanPriority.ToString());
        }

        private void Cmb_ProtectionAction_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmb_ProtectionAction.SelectedValue == null)
            {
                return;
            }

            // ProtectionActionList holds only "0" and "1", so the stored value is one of those
            // two.
            ProgramConfig.Protection_AutoRemove =
                int.Parse(cmb_ProtectionAction.SelectedValue.ToString());
            ProgramConfig.SetProgramConfig("Protection", "AutoRemove",
                ProgramConfig.Protection_AutoRemove.ToString());
        }

        private void Cmb_UpdateServer_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmb_UpdateServer.SelectedValue == null)
            {
                return;
            }

            // The server index "0" or "1" is saved both as an int field and as its text under
            // Update/Server.
            ProgramConfig.Update_Server =
                int.Parse(cmb_UpdateServer.SelectedValue.ToString());
            ProgramConfig.SetProgramConfig("Update", "Server",
                ProgramConfig.Update_Server.ToString());
        }

        /// <summary>
        /// Text that is not a whole number is ignored, and the last valid period stays in effect.
        /// This covers empty text, "1.5" and values beyond int range. Negative numbers, which
        /// GetProgramConfig refuses at the next start, and more hours than a TimeSpan holds are
        /// ignored too; zero is stored and turns the update off. For example, "24" becomes a
        /// one-day TimeSpan and is saved as "24".
        /// </summary>
        private void Tb_UpdatePeriod_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TimeSpan.MaxValue.TotalHours is about 256,204,778. An input such as 300000000 parses
            // as an int but is rejected here, before TimeSpan.FromHours would overflow on it.
            if (!int.TryParse(tb_UpdatePeriod.Text, out var time) || time < 0 || time > TimeSpan.MaxValue.TotalHours)
            {
                return;
            }

            ProgramConfig.Update_Period = TimeSpan.FromHours(time);
            // The text saved is the whole-hour count of the new period, which equals the number
            // that was typed, so "24" is saved as "24".
            ProgramConfig.SetProgramConfig("Update", "Period",
                ((int)ProgramConfig.Update_Period.TotalHours).ToString());
        }

        #endregion 选择列表项回调
    }

    /// <summary>
    /// Process-wide list of file paths kept in a static field. It starts empty on each run, and
    /// nothing in this page fills it or saves it.
    /// </summary>
    public static class TemporaryTrustList
    {
        public static List<string> FilePath = new List<string>();
    }
}

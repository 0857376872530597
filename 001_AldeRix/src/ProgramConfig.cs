/*
 * Loads and writes the program's settings in INI files through the Windows private-profile API,
 * keeping them in static properties. GetProgramConfig first reads the last scan time and then
 * requires both config.ini and cloudcfg.ini to exist. It reads each scan, protection and update
 * integer with its default and checks it against an allowed range, then reads the cloud query
 * address from the second file. It stops at the first failed check and returns false. Properties
 * read before that point keep their new values, and later ones keep whatever they held.
 * SetProgramConfig writes one value back to config.ini.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace AldeRix
{
    public static class ProgramConfig
    {
        /// <summary>
        /// Program configure file path.
        /// </summary>
        public static string ProgramConfigPath = App.ProgramPath + "config.ini";
        /// <summary>
        /// Kept apart from config.ini; only the cloud query address is read from it.
        /// </summary>
        private static readonly string CloudConfigPath = App.ProgramPath + "cloudcfg.ini";
        /// <summary>
        /// Language resource dictionary loaded from the relative path Languages\Language.xaml when
        /// the class is first used.
        /// </summary>
        public static readonly ResourceDictionary LanguageList = new ResourceDictionary()
        {
            Source = new Uri(@"Languages\Language.xaml", UriKind.Relative)
        };

        /// <summary>
        /// Check whether a value lies within the given range.
        /// </summary>
        /// <param name="min">Minimum value.</param>
        /// <param name="max">Maximum value.</param>
        /// <param name="curvalue">Current value.</param>
        /// <returns></returns>
        private static bool VerifyConfig(int min, int max, int curvalue)
        {
            // Both bounds are inclusive: with min 0 and max 2, the values 0, 1 and 2 pass and 3
            // fails.
            if (min <= curvalue && curvalue <= max) return true;
            return false;
        }

        /// <summary>
        /// Load program configure.
        /// </summary>
        /// <returns></returns>
        public static bool GetProgramConfig()
        {
            //  部分配置项不需要检测
            StringBuilder value = new StringBuilder(32);

            // Read before the file check, so it is set even when the files are missing. The API
            // returns the default "Never" for an absent file or key, and copies at most 31
            // characters.
            WindowsNativeMethods.GetPrivateProfileString("Scan", "LastScanTime", "Never", value, 31, ProgramConfigPath);
            // A key that is present but empty gives an empty string, which is also shown as
            // "Never".
            Scan_LastScanTime = value.Length == 0 ? "Never" : value.ToString();

            // Both files must exist. Otherwise every setting below keeps its earlier value and the
            // load fails.
            if (!File.Exists(ProgramConfigPath) || !File.Exists(CloudConfigPath)) return false;

            // GetPrivateProfileInt returns the given default when the key is absent, so a missing
            // key passes its check with that default. Only values present in the file and outside
            // the range fail.
            Scan_Log = WindowsNativeMethods.GetPrivateProfileInt("Scan", "Log", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Scan_Log)) return false;
            Scan_Heur = WindowsNativeMethods.GetPrivateProfileInt("Scan", "Heur", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Scan_Heur)) return false;
            Scan_Cloud = WindowsNativeMethods.GetPrivateProfileInt("Scan", "Cloud", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Scan_Cloud)) return false;
            Scan_AutoRemove = WindowsNativeMethods.GetPrivateProfileInt("Scan", "AutoRemove", 0, ProgramConfigPath);
            // AutoRemove is the only scan flag allowed a third value, 2.
            if (!VerifyConfig(0, 2, Scan_AutoRemove)) return false;
            Scan_ScanPriority = WindowsNativeMethods.GetPrivateProfileInt("Scan", "ScanPriority", 0, ProgramConfigPath);
            // Priority runs from -2 to 2, centred on the default 0.
            if (!VerifyConfig(-2, 2, Scan_ScanPriority)) return false;
            Scan_EnhancedMode = WindowsNativeMethods.GetPrivateProfileInt("Scan", "EnhancedMode", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Scan_EnhancedMode)) return false;
            Scan_BackupBeforeResolve = WindowsNativeMethods.GetPrivateProfileInt("Scan", "BackupBeforeResolve", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Scan_BackupBeforeResolve)) return false;
            Protection_FileMon = WindowsNativeMethods.GetPrivateProfileInt("Protection", "FileMon", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_FileMon)) return false;
            Protection_ProcessMon = WindowsNativeMethods.GetPrivateProfileInt("Protection", "ProcessMon", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_ProcessMon)) return false;
            Protection_RegMon = WindowsNativeMethods.GetPrivateProfileInt("Protection", "RegMon", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_RegMon)) return false;
            Protection_BehaviorMon = WindowsNativeMethods.GetPrivateProfileInt("Protection", "BehaviorMon", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_BehaviorMon)) return false;
            Protection_FileMonLog = WindowsNativeMethods.GetPrivateProfileInt("Protection", "FileMonLog", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_FileMonLog)) return false;
            Protection_ProcessMonLog = WindowsNativeMethods.GetPrivateProfileInt("Protection", "ProcessMonLog", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_ProcessMonLog)) return false;
            Protection_RegMonLog = WindowsNativeMethods.GetPrivateProfileInt("Protection", "RegMonLog", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_RegMonLog)) return false;
            Protection_BehaviorMonLog = WindowsNativeMethods.GetPrivateProfileInt("Protection", "BehaviorMonLog", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_BehaviorMonLog)) return false;
            Protection_Heur = WindowsNativeMethods.GetPrivateProfileInt("Protection", "Heur", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_Heur)) return false;
            Protection_Cloud = WindowsNativeMethods.GetPrivateProfileInt("Protection", "Cloud", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_Cloud)) return false;
            Protection_AutoRemove = WindowsNativeMethods.GetPrivateProfileInt("Protection", "AutoRemove", 0, ProgramConfigPath);
            // Unlike Scan_AutoRemove, this setting accepts only 0 and 1.
            if (!VerifyConfig(0, 1, Protection_AutoRemove)) return false;
            Protection_BackupBeforeResolve = WindowsNativeMethods.GetPrivateProfileInt("Protection", "BackupBeforeResolve", 1, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Protection_BackupBeforeResolve)) return false;
            Update_Server = WindowsNativeMethods.GetPrivateProfileInt("Update", "Server", 0, ProgramConfigPath);
            if (!VerifyConfig(0, 1, Update_Server)) return false;
            // The INI value counts whole hours: Period=24 gives a one-day TimeSpan, and the
            // default 1 gives one hour.
            Update_Period = TimeSpan.FromHours(WindowsNativeMethods.GetPrivateProfileInt("Update", "Period", 1, ProgramConfigPath));
            // Converting back to whole hours rejects only negative values; zero passes.
            if (!VerifyConfig(0, int.MaxValue, (int)Update_Period.TotalHours)) return false;

            StringBuilder cloudValue = new StringBuilder(256);
            // The buffer holds 256 characters and 255 is passed, so longer addresses are cut
            // short. With a null default, a missing key leaves the buffer empty.
            WindowsNativeMethods.GetPrivateProfileString("Cloud", "CloudQueryBaseURL", null, cloudValue, 255, CloudConfigPath);
            Cloud_CloudQueryBaseURL = cloudValue.ToString();
            // An empty address fails the load, but the empty value is already stored in
            // Cloud_CloudQueryBaseURL.
            if (Cloud_CloudQueryBaseURL.Length == 0) return false;
            return true;
        }

        /// <summary>
        /// Setup profile.
        /// </summary>
        /// <param name="lpAppName"></param>
        /// <param name="lpKeyName"></param>
        /// <param name="lpString"></param>
        /// <returns></returns>
        public static bool SetProgramConfig(string lpAppName, string lpKeyName, string lpString)
        {
            // WritePrivateProfileString returns zero on failure. The static properties are not
            // updated here; they change only when GetProgramConfig runs again or a caller sets
            // them.
            if (WindowsNativeMethods.WritePrivateProfileString(lpAppName, lpKeyName, lpString, ProgramConfigPath) == 0)
                return false;//写入ini文件。
            return true;
        }

        /// <summary>
        /// Enable logging feature.
        /// </summary>
        public static int Scan_Log { get; set; }

        /// <summary>
        /// Enable heuristic feature when scanning.
        /// </summary>
        public static int Scan_Heur { get; set; }

        /// <summary>
        /// Enable BeldaLin Cloud engine feature.
        /// </summary>
        public static int Scan_Cloud { get; set; }

        /// <summary>
        /// Set remove strategy when scanning.
        /// </summary>
        public static int Scan_AutoRemove { get; set; }

        /// <summary>
        /// Scan task's priority.
        /// </summary>
        public static int Scan_ScanPriority { get; set; }

        /// <summary>
        /// Scan paused execuatble files.
        /// </summary>
        public static int Scan_EnhancedMode { get; set; }

        /// <summary>
        /// Flag from 0 to 1, default 1, read from the Scan section.
        /// </summary>
        public static int Scan_BackupBeforeResolve { get; set; }

        /// <summary>
        /// Enable real-time file monitor.
        /// </summary>
        public static int Protection_FileMon { get; set; }

        /// <summary>
        /// Enable real-time process monitor.
        /// </summary>
        public static int Protection_ProcessMon { get; set; }

        /// <summary>
        /// Enable real-time register monitor.
        /// </summary>
        public static int Protection_RegMon { get; set; }

        /// <summary>
        /// Enable real-time behavior monitor.
        /// </summary>
        public static int Protection_BehaviorMon { get; set; }

        /// <summary>
        /// Enable logging for file monitor.
        /// </summary>
        public static int Protection_FileMonLog { get; set; }

        /// <summary>
        /// Enable logging for process monitor.
        /// </summary>
        public static int Protection_ProcessMonLog { get; set; }

        /// <summary>
        /// Enable logging for register monitor.
        /// </summary>
        public static int Protection_RegMonLog { get; set; }

        /// <summary>
        /// Enable logging for behavior monitor.
        /// </summary>
        public static int Protection_BehaviorMonLog { get; set; }

        /// <summary>
        /// Enable heuristic feature when monitoring.
        /// </summary>
        public static int Protection_Heur { get; set; }

        /// <summary>
        /// Enable BeldaLin Cloud engine feature when monitoring.
        /// </summary>
        public static int Protection_Cloud { get; set; }

        /// <summary>
        /// Set remove strategy when monitoring.
        /// </summary>
        public static int Protection_AutoRemove { get; set; }

        /// <summary>
        /// Flag from 0 to 1, default 1, read from the Protection section.
        /// </summary>
        public static int Protection_BackupBeforeResolve { get; set; }

        /// <summary>
        /// Language setting.
        /// </summary>
        public static string Common_Language { get; set; }

        /// <summary>
        /// The last scan time text as read from the file, or "Never" when none is stored.
        /// </summary>
        public static string Scan_LastScanTime { get; set; }
        /// <summary>
        /// Read from cloudcfg.ini; a successful load leaves it non-empty.
        /// </summary>
        public static string Cloud_CloudQueryBaseURL { get; set; }
        /// <summary>
        /// Read from the Update section and limited to 0 or 1.
        /// </summary>
        public static int Update_Server { get; set; }
        /// <summary>
        /// The update interval, built from a whole number of hours.
        /// </summary>
        public static TimeSpan Update_Period { get; set; }
    }
}

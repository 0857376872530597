/*
 * Runs the WPF startup sequence. Command-line paths are appended to a scan list file, and a named
 * mutex keeps a second process from going further. It then handles a pending update script, loads
 * the language resources, trust lists, file cache and virus database, and reads the configs.
 * Finally it registers the context menu, passes basic info to the native library and starts the
 * scan queue. The static reader-writer locks are shared so other threads can guard the trust lists
 * and file cache.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Threading;

namespace AldeRix
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Ensures a trailing backslash so file paths can be built by plain concatenation.
        /// </summary>
        public static readonly string ProgramPath = AppDomain.CurrentDomain.BaseDirectory.EndsWith(@"\") ? AppDomain.CurrentDomain.BaseDirectory : AppDomain.CurrentDomain.BaseDirectory + @"\";

        /// <summary>
        /// 实现应用程序不能重复打开
        /// </summary>
        private static bool bSucceed;
        /// <summary>
        /// Static initializer runs before startup; bSucceed is false when another process already
        /// holds this mutex name.
        /// </summary>
        private static System.Threading.Mutex mutex = new System.Threading.Mutex(true, "BeldaLin_GUI_Instance", out bSucceed);

        public static string GetString(string key)
        {
            // Reads only the first merged dictionary, which startup replaces with the chosen
            // language file; an unknown key throws.
            return Current.Resources.MergedDictionaries[0][key].ToString();
        }

        /// <summary>
        /// Recursion support lets a thread re-enter a lock it already holds.
        /// </summary>
        public static ReaderWriterLockSlim TrustListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public static ReaderWriterLockSlim FileCacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public static ReaderWriterLockSlim TemporaryTrustListLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            // This runs before the instance check, so a second launch still adds its paths to the
            // list file before exiting.
            if (e.Args.Length != 0)
            {
                StringBuilder Args = new StringBuilder();
                foreach (string arg in e.Args)
                {
                    Args.AppendLine(arg);
                }

                string allScanList = string.Empty;

                // A failed read is ignored and the old list is lost on the write below, which may
                // itself throw.
                try
                {
                    if (File.Exists(ProgramPath + "ScanLists.dat"))
                        allScanList = File.ReadAllText((ProgramPath + "ScanLists.dat"));
                }
                catch { }
                File.WriteAllText(ProgramPath + "ScanLists.dat", allScanList + "\n" + Args.ToString());
            }

            if (!bSucceed)
                Environment.Exit(0);

            // When the marker exists, the marker and script are deleted. Otherwise a leftover
            // script is started and this process exits.
            if (File.Exists(ProgramPath + "update.mark"))
            {
                File.Delete(ProgramPath + "update.mark");
                File.Delete(ProgramPath + "UpdateScript.bat");
            }

            if (File.Exists(ProgramPath + "UpdateScript.bat"))
            {
                Process.Start(ProgramPath + "UpdateScript.bat");
                Environment.Exit(0);
            }

            OSUtil.GenGUID();
            OSUtil.GetOSVersion();

            //Read configs
            StringBuilder language = new StringBuilder(16);
            // The buffer takes at most 15 characters and defaults to en_US.
            WindowsNativeMethods.GetPrivateProfileString("Common", "Language", "en_US", language, 15, ProgramConfig.ProgramConfigPath);
            ProgramConfig.Common_Language = language.ToString();

            //Load Languages
            Current.Resources.MergedDictionaries.Clear();
            // Clearing first makes this dictionary index 0, which GetString relies on.
            ResourceDictionary lan = new ResourceDictionary() { Source = new Uri($@"Languages\{ProgramConfig.Common_Language}.xaml", UriKind.Relative) };
            Current.Resources.MergedDictionaries.Add(lan);

            TrustList.Init();
            FileCache.Init();

            bool bFirstLoadDB = false;
            // After the first failure, UpdateProcess runs and the load is retried once. A second
            // failure shows a localized error, which needs the language loaded above, and exits.
            while(!(DBUtil.LoadDB() == 0 && TrustList.ReadFileTrustList() != -1 && FileCache.ReadFileCacheList() != -1))
            {
                if (bFirstLoadDB)
                {
                    MessageBox.Show(GetString("VirusDbLoadError"), GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(-1);
                    return;
                }
                bFirstLoadDB = true;
                AldeRix.MainWindow.UpdateProcess(false, null);
            }

            //Read common configs
            if (!ProgramConfig.GetProgramConfig() || !VersionInfo.GetVersionInfo())
            {
                MessageBox.Show(GetString("ConfigLoadError"), GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(-1);
            }

            if (CtxMenuUtil.CheckCtxMenu())
            {
                CtxMenuUtil.CreateCtxMenu();
            }

            //初始化DLL
            BeldaLinNativeMethods.SetBasicInfo(VersionInfo.ProgramVer, OSUtil.Guid, OSUtil.OSVersion, ProgramConfig.Cloud_CloudQueryBaseURL);
            // Runs after SetBasicInfo, so the native side already has the version, GUID and cloud
            // URL.
            ScanTask.ExecuteQueue();

            LogsHelper.Init();
        }
    }
}

using System;
using Microsoft.Win32;

namespace AldeRix
{
    public static class CtxMenuUtil
    {
        /// <summary>
        /// True if either key exists, so a menu with only the file entry or only the folder entry
        /// counts as present.
        /// </summary>
        public static bool CheckCtxMenu()
        {
            RegistryKey FileSub = Registry.ClassesRoot.OpenSubKey(@"*\shell\X-Sec Antivirus");
            RegistryKey FolderSub = Registry.ClassesRoot.OpenSubKey(@"folder\shell\X-Sec Antivirus");
            if (FileSub == null && FolderSub == null) return false;
            else return true;
        }

        /// <summary>
        /// Adds the entry for all files (*) and for folders. Any exception returns false. If the
        /// folder part throws, the file entry is already written.
        /// </summary>
        public static bool CreateCtxMenu()
        {
            try
            {
                //  文件右键菜单项
                RegistryKey FileSub = Registry.ClassesRoot.CreateSubKey(@"*\shell\X-Sec Antivirus");
                FileSub.SetValue(null, App.GetString("CtxMenuDescription"));
                FileSub.SetValue(@"Icon", $@"{App.ProgramPath}AldeRix.exe");
                // The exe path and %1 are both quoted, so paths with spaces each arrive as one
                // argument.
                Registry.ClassesRoot.CreateSubKey(@"*\shell\X-Sec Antivirus\command").SetValue(null, $@"""{App.ProgramPath}AldeRix.exe"" ""%1""");
                //  文件夹右键菜单项
                RegistryKey FolderSub = Registry.ClassesRoot.CreateSubKey(@"folder\shell\X-Sec Antivirus");
                FolderSub.SetValue(null, App.GetString("CtxMenuDescription"));
                FolderSub.SetValue(@"Icon", $@"{App.ProgramPath}AldeRix.exe");
                Registry.ClassesRoot.CreateSubKey(@"folder\shell\X-Sec Antivirus\command").SetValue(null, $@"""{App.ProgramPath}AldeRix.exe"" ""%1""");
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool RemoveCtxMenu()
        {
            try
            {
                // DeleteSubKeyTree throws when the key is absent. The folder key is then not tried
                // and false is returned.
                Registry.ClassesRoot.DeleteSubKeyTree(@"*\shell\X-Sec Antivirus");
                Registry.ClassesRoot.DeleteSubKeyTree(@"folder\shell\X-Sec Antivirus");
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}

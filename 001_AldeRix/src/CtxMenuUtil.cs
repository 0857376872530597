/*
 * Adds, detects and removes a shell context-menu entry in HKEY_CLASSES_ROOT for files and folders
 * that launches this program with the selected path. Each method reports success as a bool and
 * swallows registry errors rather than throwing them.
 */
using System;
using Microsoft.Win32;

namespace AldeRix
{
    public static class CtxMenuUtil
    {
        public static bool CheckCtxMenu()
        {
            using (RegistryKey FileSub = Registry.ClassesRoot.OpenSubKey(@"*\shell\X-Sec Antivirus"),
                FolderSub = Registry.ClassesRoot.OpenSubKey(@"folder\shell\X-Sec Antivirus"))
            {
                // Returns true when either entry exists, so a menu with only one of its two keys
                // still counts as present.
                if (FileSub == null && FolderSub == null) return false;
                else return true;
            }
        }

        public static bool CreateCtxMenu()
        {
            try
            {
                //  文件右键菜单项
                // Each created key is disposed once written, so no handle stays open.
                using (RegistryKey FileSub = Registry.ClassesRoot.CreateSubKey(@"*\shell\X-Sec Antivirus"))
                {
                    // The key's default value is the menu text, and Icon points at the program's
                    // own executable. App.ProgramPath is joined directly to the file name, so it
                    // must end with a directory separator.
                    FileSub.SetValue(null, App.GetString("CtxMenuDescription"));
                    FileSub.SetValue(@"Icon", $@"{App.ProgramPath}AldeRix.exe");
                }
                using (RegistryKey FileCommand = Registry.ClassesRoot.CreateSubKey(@"*\shell\X-Sec Antivirus\command"))
                    FileCommand.SetValue(null, $@"""{App.ProgramPath}AldeRix.exe"" ""%1""");
                //  文件夹右键菜单项
                using (RegistryKey FolderSub = Registry.ClassesRoot.CreateSubKey(@"folder\shell\X-Sec Antivirus"))
                {
                    FolderSub.SetValue(null, App.GetString("CtxMenuDescription"));
                    FolderSub.SetValue(@"Icon", $@"{App.ProgramPath}AldeRix.exe");
                }
                using (RegistryKey FolderCommand = Registry.ClassesRoot.CreateSubKey(@"folder\shell\X-Sec Antivirus\command"))
                    FolderCommand.SetValue(null, $@"""{App.ProgramPath}AldeRix.exe"" ""%1""");
            }
            catch (Exception)
            {
                // A failure midway leaves any keys already written in place; RemoveCtxMenu can
                // clear them.
                return false;
            }
            return true;
        }

        public static bool RemoveCtxMenu()
        {
            try
            {
                // An absent key is passed over, so a menu with only one of its two entries is
                // still removed.
                Registry.ClassesRoot.DeleteSubKeyTree(@"*\shell\X-Sec Antivirus", false);
                Registry.ClassesRoot.DeleteSubKeyTree(@"folder\shell\X-Sec Antivirus", false);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}

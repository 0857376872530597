/*
 * Reads the program version from the running assembly and the virus database version from
 * data\vdfversion.ini. GetVersionInfo sets ProgramVer first, so it is filled even when the
 * database file is missing or empty and the method returns false.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace AldeRix
{
    /// <summary>
    /// PROGRAM AND VIRUS DATABASE INFORMATION
    /// </summary>
    public static class VersionInfo
    {
        private static readonly string VDBVerInfoPath = App.ProgramPath + @"data\vdfversion.ini";

        public static string VirusDBVer { get; set; }
        public static string ProgramVer { get; set; }

        public static bool GetVersionInfo()
        {
            ProgramVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (!File.Exists(VDBVerInfoPath)) return false;
            StringBuilder value = new StringBuilder(64);
            WindowsNativeMethods.GetPrivateProfileString("Version", "Ver", null, value, 63, VDBVerInfoPath);
            // An absent key yields an empty buffer, leaving VirusDBVer at its earlier value.
            if (value.Length == 0) return false;
            VirusDBVer = value.ToString();
            return true;
        }
    }
}

/*
 * Loads or clears the native virus database; loading first sets the current directory so the
 * relative DLL paths resolve.
 */
using System;
using System.IO;

namespace AldeRix
{
    static public class DBUtil
    {
        static public int LoadDB()
        {
            try
            {
                Directory.SetCurrentDirectory(App.ProgramPath);
                return BeldaLinNativeMethods.LoadVirusDB();
            }
            catch (Exception)
            {
                // Any exception, including a failed directory change or DLL load, becomes -1.
                return (-1);
            }
        }

        static public int ClearDB()
        {
            return BeldaLinNativeMethods.ClearVirusDB();
        }
    }
}
